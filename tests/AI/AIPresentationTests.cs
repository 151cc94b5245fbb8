using Echo.Shared.AI;
using Echo.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Echo.Tests.AI
{
    public class AIPresentationTests : EngineTestBase
    {
        private static T Add<T>(string name, Transform parent = null) where T : Component
        {
            var gameObject = new GameObject(name);
            gameObject.transform.SetParent(parent);
            return gameObject.AddComponent<T>();
        }

        [Fact]
        public void SlidesOfAPresentationAreAddedAndNavigated()
        {
            var slidePrefab = Add<SlidePresentationViewer>("Slide");
            Set(slidePrefab, "_title", Add<TextMeshProUGUI>("Title", slidePrefab.transform));
            Set(slidePrefab, "_text", Add<TextMeshProUGUI>("Text", slidePrefab.transform));
            Set(slidePrefab, "_image", Add<RawImage>("Image", slidePrefab.transform));
            var presentation = Add<LayoutElement>("Presentation");
            var viewer = Add<AIPresentationViewer>("Viewer");
            var loading = new GameObject("Loading");
            var counter = Add<TextMeshProUGUI>("Counter");
            var previous = Add<Button>("Previous");
            Set(viewer, "_presentationObject", presentation.gameObject);
            var content = new GameObject("Content");
            Set(viewer, "_presentationContent", content);
            Set(viewer, "_presentationLoadingIndicator", loading);
            Set(viewer, "_presentationSlidePrefab", slidePrefab.gameObject);
            Set(viewer, "_presentationNavigation", new GameObject("Navigation"));
            Set(viewer, "_previousSlideButton", previous);
            Set(viewer, "_nextSlideButton", Add<Button>("Next"));
            Set(viewer, "_slideNavigationCounter", counter);
            EngineLoop.Step();

            viewer.PreparePresentation(CharacterPresentationFormat.bulletPoints, "Pumps");
            Assert.True(loading.activeSelf);
            viewer.SetupPresentation(CharacterPresentationFormat.bulletPoints, "- Pump A\n- Pump B");
            viewer.SetupPresentation(CharacterPresentationFormat.bulletPoints, "- Valve C");

            Assert.False(loading.activeSelf);
            Assert.Equal("2/2", counter.text);
            viewer.PreviousSlide();
            Assert.Equal("1/2", counter.text);
            Assert.False(previous.interactable);
            Transform first = content.transform.GetChild(0);
            Assert.True(first.gameObject.activeSelf);
            Assert.Equal("Pumps", first.GetChild(0).GetComponent<TMP_Text>().text);
            Assert.Equal("- Pump A\n- Pump B", first.GetChild(1).GetComponent<TMP_Text>().text);
            Assert.False(content.transform.GetChild(1).gameObject.activeSelf);
        }
    }
}
