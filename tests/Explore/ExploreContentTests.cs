using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;
using static Echo.Tests.ExploreTestKit;

namespace Echo.Tests
{
    /// <summary>
    /// The signed-in user's content brought in before the scenario list, on the running Explore app (in VR).
    /// </summary>
    public class ExploreContentTests : BackendTestBase
    {
        [Fact]
        public void UserContentIsDownloadedAndItsCatalogLoadedWithoutAPromptWhenNothingIsNew()
        {
            StartExplore();
            SignIn(EchoExplore.authentication, ANNA_TOKEN);

            var page = new GameObject("[Content]");
            page.SetActive(false);
            var content = page.AddComponent<ExploreUserContentUIManager>();
            Set(content, "contentLoadStatusText", Child<TextMeshProUGUI>("Status", page));
            Set(content, "contentLoadStatusBar", new GameObject("Bar"));
            Set(content, "contentLoadStatusBarProgress", Child<Image>("Progress", page));
            Set(content, "contentLoadStatusBarText", Child<TextMeshProUGUI>("Bar Text", page));
            var window = new GameObject("VR Popup");
            window.SetActive(false);
            Set(content, "contentLoadStatusVRPopupWindow", window);
            Set(content, "contentLoadStatusVRPopupText", Child<TextMeshProUGUI>("VR Text", window));
            Set(content, "contentLoadStatusVRButtonConfirm", Child<Button>("Confirm", window));
            Set(content, "contentLoadStatusVRButtonCancel", Child<Button>("Cancel", window));
            Set(content, "contentStatusUpdateComplete", Localized("content.complete", "Content up to date"));
            int succeeded = 0, failed = 0;
            content.onContentLoadSuccess = new UnityEvent();
            content.onContentLoadSuccess.AddListener(() => succeeded++);
            content.onContentLoadFail = new UnityEvent();
            content.onContentLoadFail.AddListener(() => failed++);
            page.SetActive(true);

            content.LoadContent();
            Assert.True(WaitForBackend(() => succeeded == 1 || failed > 0));

            Assert.Equal(1, succeeded);
            Assert.False(window.activeSelf);
            Assert.Equal("Content up to date", Text(content, "contentLoadStatusText"));
            Assert.NotEmpty(EchoExplore.scenario.GetLoadedScenarios());
            Assert.True(OpenUtility.Data.Addressable.AddressableContent.IsContentInLoadedCatalog("hospital_ward_model"));
        }
    }
}
