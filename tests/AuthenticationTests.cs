using System.Collections.Generic;
using System.Threading.Tasks;
using Auth0.AuthenticationApi;
using Auth0.AuthenticationApi.Models;
using Echo.Example;
using UnityEngine;
using Xunit;

namespace Echo.Tests
{
    public class AuthenticationTests : BackendTestBase
    {
        [Fact]
        public void SignInStoresTheUserWithTheOrganisationDetails()
        {
            var authentication = Start(AppRoots.BuildCreate()).GetComponent<AuthenticationSystem>();

            Assert.Equal("Success", SignIn(authentication, ANNA_TOKEN));

            UserInOrganization user = authentication.currentUser;
            Assert.Equal("Demo Hospital", user.organization);
            Assert.Equal("dev", user.licensetype);
            Assert.StartsWith(Backend.BaseUrl, user.api_url);
            Assert.Equal(ANNA_TOKEN, user.api_access_token);
            Assert.True(user.organization_content.SupportsPlayMode(Echo.Scenario.ScenarioPlayMode.INDIVIDUAL));
        }

        [Fact]
        public void SignInIsRefusedWithoutTheRoleTheAppNeeds()
        {
            var authentication = Start(AppRoots.BuildGuide()).GetComponent<AuthenticationSystem>();
            string failure = null;
            authentication.OnAuthFail += reason => failure = reason;

            Assert.Equal("This account has no access role for GUIDE", SignIn(authentication, BRAM_TOKEN));
            Assert.Equal("This account has no access role for GUIDE", failure);
        }

        [Fact]
        public void SignInIsRefusedAndNoUserStoredWhenTheProfileHasNoRoles()
        {
            var authentication = Start(AppRoots.BuildExplore()).GetComponent<AuthenticationSystem>();
            Task<UserInfo> userInfo = new AuthenticationApiClient("echo.eu.auth0.example").GetUserInfoAsync(BRAM_TOKEN);
            ExploreTestKit.WaitForBackend(() => userInfo.IsCompleted);
            userInfo.Result.AdditionalClaims.Remove("https://echoplatform.app/roles");
            var answers = new List<string>();

            authentication.StoreDetails(userInfo.Result, BRAM_TOKEN, answers.Add);

            Assert.Equal(new[] { "No role data linked to login" }, answers);
            Assert.False(authentication.HasAuthenticatedUser);
        }

        [Fact]
        public void ChangingOrganisationClearsTheRuntimeCacheAndLogoutForgetsTheUser()
        {
            GameObject app = Start(AppRoots.BuildMyEcho());
            var authentication = app.GetComponent<AuthenticationSystem>();
            var colors = app.GetComponent<ColorPresetSystem>();
            PlayerPrefs.SetString(AuthenticationSystem.LATEST_LOGGED_IN_ORGANISATION_KEY, "Another Organisation");
            colors.SetOrganizationColor(Color.red);
            bool loggedOut = false;
            authentication.LoggedOut += () => loggedOut = true;

            SignIn(authentication, ANNA_TOKEN);
            Assert.NotEqual(Color.red, colors.GetPresetColor(ColorPresetSystem.ColorTypes.OrgIdentity));

            authentication.Logout();
            Assert.True(loggedOut);
            Assert.False(authentication.HasAuthenticatedUser);
        }
    }
}
