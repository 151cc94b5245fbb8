using Echo.Auth;
using UnityEngine;
using Xunit;
using static Echo.Tests.ExploreTestKit;

namespace Echo.Tests
{
    /// <summary>
    /// The Explore menu on the running Explore app (in VR, as it starts without -desktop).
    /// </summary>
    public class ExploreMenuTests : BackendTestBase
    {
        private readonly GameObject _app;
        private readonly ExploreMenuManager _menu;
        private readonly ExploreMenuPage[] _pages;
        private readonly FadeableElement _userProfile;
        private readonly Auth0LoginManager _loginManager;
        private readonly FadeableElement _logo;

        public ExploreMenuTests()
        {
            _app = StartExplore();

            Set(_app.GetComponentInChildren<UserActivityManager>(), "_inactiveTimeThreshold", 1f);
            _menu = ExploreMenu(_app, out _pages, out _loginManager, "[Login]", "[Scenarios]", "[Account]");
            _pages[0].gameObject.AddComponent<ExploreLoginPageDecorator>();
            Set(_pages[2].gameObject.AddComponent<ExploreRegisteredUserPageDecorator>(), "_loginManager", _loginManager);
            Set(_loginManager, "_menuManager", _menu);
            _logo = Fadeable("Organisation Logo", _menu.gameObject);
            _logo.gameObject.AddComponent<UnityEngine.UI.Image>();
            Set(_menu, "organisationLogo", _logo);
            _userProfile = Fadeable("User Profile", _menu.gameObject);
            Set(_menu, "userProfile", _userProfile);
            _menu.gameObject.SetActive(true);
            EngineLoop.Run(30);
        }

        [Fact]
        public void LoginPageShowsTheProfileOnceSignedInAndInactivityReturnsToIt()
        {
            Assert.True(_pages[0].gameObject.activeSelf);
            Assert.False(_pages[0].showUserProfile);

            SignIn(EchoExplore.authentication, ANNA_TOKEN);
            EchoExplore.authentication.LoginSuccess();
            Assert.True(_userProfile.IsEnabled);

            _menu.OpenPageByName("[Scenarios]");
            EngineLoop.Run(30);
            Assert.True(_pages[1].gameObject.activeSelf);
            Assert.False(_pages[0].gameObject.activeSelf);

            EngineLoop.Run(60);
            Assert.True(_pages[1].gameObject.activeSelf);

            Set(_loginManager, "_currentLoginState", LoginState.stateLoggedIn);
            UnityEngine.InputSystem.Keyboard.current.allKeys[0].SetPressed(true);
            EngineLoop.Run(1);
            UnityEngine.InputSystem.Keyboard.current.allKeys[0].SetPressed(false);
            EngineLoop.Run(40);
            Assert.True(_pages[1].gameObject.activeSelf);
            EngineLoop.Run(40);
            Assert.True(_pages[0].gameObject.activeSelf);
            Assert.False(_pages[1].gameObject.activeSelf);

            _userProfile.Enable(false);
            EchoExplore.authentication.Logout();
            Assert.False(_userProfile.IsEnabled);
        }

        [Fact]
        public void TheAccountPageAsksToLogOutWhenGoingBack()
        {
            _loginManager.contentPopupLogoutText = Localized("logout.text", "Log out of Echo?");
            _menu.OpenPageByName("[Account]");
            EngineLoop.Run(30);

            _menu.PreviousPage();
            EngineLoop.Run(2);
            Assert.True(_menu.defaultPopup.IsOpened);
            Assert.Equal("Log out of Echo?", Text(_menu.defaultPopup, "popupText"));
            Assert.True(_pages[2].gameObject.activeSelf);
            _menu.defaultPopup.Cancel();

            _menu.OpenPageByName("[Scenarios]");
            EngineLoop.Run(30);
            _menu.PreviousPage();
            EngineLoop.Run(30);
            Assert.True(_pages[0].gameObject.activeSelf);
        }

        [Fact]
        public void TheHeaderShowsTheOrganisationsLogo()
        {
            SignIn(EchoExplore.authentication, ANNA_TOKEN);

            _menu.GetOrganisationLogoImage();

            var image = _logo.GetComponent<UnityEngine.UI.Image>();
            Assert.True(WaitForBackend(() => image.sprite != null));
            Assert.True(image.enabled);
            Assert.Equal(4, image.sprite.texture.width);
        }

        [Fact]
        public void InSessionMenuResumesOrLeavesTheIndividualSession()
        {
            var popupObject = new GameObject("Session Menu");
            popupObject.SetActive(false);
            var sessionMenu = BuildPopup<ExploreMainMenuPopup>(popupObject);
            var leave = Child<UnityEngine.UI.Button>("Leave", popupObject);
            var resume = Child<UnityEngine.UI.Button>("Resume", popupObject);
            Set(sessionMenu, "_leaveButton", leave);
            Set(sessionMenu, "_resumeButton", resume);
            Set(sessionMenu, "_exploreMenuManager", _menu);
            popupObject.SetActive(true);
            EchoExplore.SetSessionType(ExploreSessionType.INDIVIDUAL);
            _menu.OpenPageByName("[Scenarios]");
            EngineLoop.Run(30);
            int resumed = 0;
            sessionMenu.Resumed += () => resumed++;

            resume.onClick.Invoke();
            Assert.Equal(1, resumed);
            Assert.True(_pages[1].gameObject.activeSelf);

            leave.onClick.Invoke();
            EngineLoop.Run(30);
            Assert.True(_pages[0].gameObject.activeSelf);
            Assert.False(_pages[1].gameObject.activeSelf);
        }

        [Fact]
        public void InVRTheScreenFadesThroughTheHeadsetFader()
        {
            ScreenFader fade = EchoExplore.screen.Fade;
            Assert.IsType<VRScreenFader>(fade);

            bool covered = false;
            fade.FadeScreen(false, true, () => covered = true);
            Assert.True(covered);
            Assert.False(fade.IsFadedIn);
            fade.FadeScreen(true);
            EngineLoop.Run(100);
            Assert.True(fade.IsFadedIn);
        }

        [Fact]
        public void InVRBackAndQuitActWithoutAPopup()
        {
            bool returnedHome = false;
            _menu.onReturnHome += () => returnedHome = true;

            _menu.RequestBack();
            Assert.True(returnedHome);
            Assert.False(_menu.defaultPopup.IsOpened);

            _menu.RequestQuit();
            EngineLoop.Run(2);
            Assert.True(EngineLoop.HasQuit);
        }
    }
}
