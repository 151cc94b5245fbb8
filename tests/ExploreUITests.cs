using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Echo.Tests
{
    public class ExploreUITests : EngineTestBase
    {
        private class App : EchoApp
        {
        }

        private static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).SetValue(target, value);
        }

        [Fact]
        public void ScreenSystemFadesTheDesktopScreenInAndHidesTheFader()
        {
            var root = new GameObject("App");
            root.SetActive(false);
            root.AddComponent<App>();
            var screen = root.AddComponent<ScreenSystem>();
            var faderObject = new GameObject("Fader");
            faderObject.transform.SetParent(root.transform);
            faderObject.AddComponent<CanvasGroup>();
            faderObject.AddComponent<Image>();
            Set(screen, "_screenFader", faderObject.AddComponent<DesktopScreenFader>());
            root.SetActive(true);

            ScreenFader fade = EchoApp.GetSharedSystem<ScreenSystem>().Fade;
            fade.FadeScreen(false, true);
            Assert.False(fade.IsFadedIn);

            bool done = false;
            fade.FadeScreen(true, false, () => done = true);
            EngineLoop.Run(5);
            Assert.False(done);
            Assert.True(EngineLoop.RunUntil(() => done, 100));
            Assert.True(fade.IsFadedIn);
            Assert.False(faderObject.activeSelf);
        }

        [Fact]
        public void BillboardTurnsTowardsTheMainCameraAroundTheLockedAxis()
        {
            var cameraObject = new GameObject("Camera") { tag = "MainCamera" };
            cameraObject.AddComponent<Camera>();
            cameraObject.transform.position = new Vector3(10f, 5f, 0f);
            var billboard = new GameObject("Billboard").AddComponent<BillboardObject>();

            EngineLoop.Run(1);

            Vector3 forward = billboard.transform.forward;
            Assert.Equal(1f, forward.x, 3);
            Assert.Equal(0f, forward.y, 3);
        }
    }
}
