using System.Collections.Generic;
using System.Net.Http;
using Auth0.Api.Credentials;
using Auth0.AuthenticationApi.Models;
using Echo.Auth;
using Echo.Example;
using Echo.Guide.Auth;
using Echo.Platform;
using OpenUtility.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Echo.Tests
{
    public class Auth0LoginTests : BackendTestBase
    {
        private const string DOMAIN = "echo.eu.auth0.example";

        private Auth0LoginManager BuildLogin()
        {
            var settings = ScriptableObject.CreateInstance<Auth0Settings>();
            settings.Domain = DOMAIN;
            settings.ClientIdNative = "echo-create-desktop";
            settings.LogOutReturnToURI = "https://echo.example/signed-out";
            var activity = ScriptableObject.CreateInstance<ScriptableGameObject>();
            activity.Value = new GameObject("UserActivity").AddComponent<UserActivityManager>().gameObject;

            var page = new GameObject("Login");
            page.SetActive(false);
            var login = page.AddComponent<Auth0LoginManager>();
            login.appAuth0Settings = settings;
            login.loginCodeText = new GameObject("Code").AddComponent<TMP_InputField>();
            login.loginURLText = new GameObject("Url").AddComponent<TMP_InputField>();
            login.loginButton = new GameObject("LoginButton").AddComponent<Button>();
            login.loggedInPanel = new GameObject("LoggedIn");
            Set(login, "loginStatusText", page.AddComponent<TextMeshProUGUI>());
            Set(login, "_activityManager", activity);
            page.SetActive(true);
            EngineLoop.Run(1);
            return login;
        }

        private void SignInOnAnotherDevice(string userCode, string email, string password)
        {
            using var http = new HttpClient();
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["user_code"] = userCode, ["username"] = email, ["password"] = password });
            Assert.True(http.PostAsync($"{Backend.BaseUrl}/{DOMAIN}/activate", form).Result.IsSuccessStatusCode);
        }

        [Fact]
        public void TheDeviceCodeSignsTheUserInWithTheOrganisation()
        {
            GameObject app = Start(AppRoots.BuildCreate());
            var authentication = app.GetComponent<AuthenticationSystem>();
            Auth0LoginManager login = BuildLogin();

            login.StartLoginFlow();
            Assert.Equal(LoginState.stateLoggedOut, login.LoginState);
            login.OnLoginButtonClick();
            Assert.True(EngineLoop.RunUntil(() => login.LoginState == LoginState.stateNeedDeviceCodeLogin, 1000));
            SignInOnAnotherDevice(login.loginCodeText.text, "anna.devries@demo-hospital.example", "Anna-Echo-2025");

            Assert.True(EngineLoop.RunUntil(() => login.LoginState == LoginState.stateLoggedIn, 1000));
            Assert.Equal("Demo Hospital", authentication.currentUser.organization);
            Assert.True(Auth0LoginManager.IsUserAuthenticated);
        }

        [Fact]
        public void TheStartsExploreSignsInFromItsLoginPageAndAnIdleTimeoutSignsTheUserOut()
        {
            GameObject explore = Start(AppRoots.BuildExplore());
            var login = explore.GetComponentInChildren<Auth0LoginManager>();
            var menu = explore.GetComponentInChildren<ExploreMenuManager>();
            Assert.True(EngineLoop.RunUntil(() => login.LoginState == LoginState.stateLoggedOut, 100));

            login.loginButton.onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => login.LoginState == LoginState.stateNeedDeviceCodeLogin, 1000));
            SignInOnAnotherDevice(login.loginCodeText.text, "anna.devries@demo-hospital.example", "Anna-Echo-2025");
            Assert.True(ExploreTestKit.WaitForBackend(() => login.LoginState == LoginState.stateLoggedIn));
            menu.OpenPageByName("[LoadingScreen]");
            Set(explore.GetComponentInChildren<UserActivityManager>(), "_inactiveTimeThreshold", 1f);
            UnityEngine.InputSystem.Keyboard.current.allKeys[0].SetPressed(true);
            EngineLoop.Run(1);
            UnityEngine.InputSystem.Keyboard.current.allKeys[0].SetPressed(false);
            EngineLoop.Run(100);

            Assert.True(login.loginButton.gameObject.activeInHierarchy);
            Assert.Equal(LoginState.stateLoggedOut, login.LoginState);
            Assert.False(EchoExplore.authentication.HasAuthenticatedUser);
            Assert.False(new PlayerPrefsCredentialsManager(null, "echo-explore-desktop").HasValidCredentials());
        }

        [Fact]
        public void AStoredSessionIsRestoredAndLoggingOutEndsIt()
        {
            GameObject app = Start(AppRoots.BuildCreate());
            var authentication = app.GetComponent<AuthenticationSystem>();
            var storedSession = new PlayerPrefsCredentialsManager(null, "echo-create-desktop");
            storedSession.SaveCredentials(new AccessTokenResponse { AccessToken = ANNA_TOKEN, IdToken = "id", ExpiresIn = 3600 }, "openid profile email offline_access");
            Auth0LoginManager login = BuildLogin();

            login.StartLoginFlow();
            Assert.True(EngineLoop.RunUntil(() => login.LoginState == LoginState.stateLoggedIn, 1000));
            Assert.True(authentication.HasAuthenticatedUser);

            login.Logout();

            Assert.Equal(LoginState.stateLoggedOut, login.LoginState);
            Assert.False(authentication.HasAuthenticatedUser);
            Assert.False(storedSession.HasValidCredentials());
            Assert.Contains($"https://{DOMAIN}/v2/logout?client_id=echo-create-desktop&returnTo=https%3A%2F%2Fecho.example%2Fsigned-out", Application.OpenedUrls);
        }

        [Fact]
        public void ASessionWithoutTheAppsRoleEndsInTheErrorState()
        {
            Start(AppRoots.BuildCreate());
            new PlayerPrefsCredentialsManager(null, "echo-create-desktop").SaveCredentials(new AccessTokenResponse { AccessToken = BRAM_TOKEN, ExpiresIn = 3600 }, "openid");
            Auth0LoginManager login = BuildLogin();
            bool failed = false;
            login.onError.AddListener(() => failed = true);

            login.StartLoginFlow();

            Assert.True(EngineLoop.RunUntil(() => failed, 1000));
            Assert.Equal(LoginState.stateError, login.LoginState);
            Assert.Equal("This account has no access role for CREATE", SomethingWentWrong.text);
        }

        private Auth0LoginManager SignedInWithStoredSession(GameObject app)
        {
            new PlayerPrefsCredentialsManager(null, "echo-create-desktop").SaveCredentials(new AccessTokenResponse { AccessToken = ANNA_TOKEN, ExpiresIn = 3600 }, "openid");
            Auth0LoginManager login = BuildLogin();
            login.StartLoginFlow();
            Assert.True(EngineLoop.RunUntil(() => login.LoginState == LoginState.stateLoggedIn, 1000));
            return login;
        }

        [Fact]
        public void TheCreateLogoutPromptLogsOutOnlyOnceConfirmed()
        {
            Auth0LoginManager login = SignedInWithStoredSession(Start(AppRoots.BuildCreate()));
            var menu = new GameObject("Create Menu").AddComponent<CreateMenuManager>();
            menu.defaultPopup = CreateEditorTestBase.BuildPopup(menu.gameObject);
            var prompt = menu.gameObject.AddComponent<Echo.Create.UI.CreateLoginUIManager>();
            Set(prompt, "_menuManager", menu);
            Set(prompt, "_auth0LoginManager", login);
            bool left = false;

            prompt.LogoutWithAction(() => left = true);
            Assert.Equal(LoginState.stateLoggedIn, login.LoginState);
            menu.defaultPopup.Confirm();

            Assert.True(left);
            Assert.Equal(LoginState.stateLoggedOut, login.LoginState);
        }

        [Fact]
        public void InVRTheExploreLogoutLeavesWithoutAPrompt()
        {
            GameObject explore = Start(AppRoots.BuildExplore());
            Auth0LoginManager login = SignedInWithStoredSession(explore);
            var menuObject = new GameObject("Explore Menu");
            menuObject.SetActive(false);
            var menu = menuObject.AddComponent<ExploreMenuManager>();
            menu.defaultPopup = CreateEditorTestBase.BuildPopup(menuObject);
            Set(menu, "_activityManager", ScriptableObject.CreateInstance<ScriptableGameObject>());
            Set(menu, "_loginManager", login);
            menuObject.SetActive(true);
            var prompt = menu.gameObject.AddComponent<Echo.UI.ExploreLoginUIManager>();
            Set(prompt, "_menuManager", menu);
            Set(prompt, "_auth0LoginManager", login);

            prompt.LogoutWithPageTransitionPrompt("[Login]");

            Assert.Equal(ExploreMode.VR, EchoExplore.CurrentExploreMode);
            Assert.Equal(LoginState.stateLoggedOut, login.LoginState);
            Assert.False(menu.defaultPopup.IsOpened);
        }
    }
}
