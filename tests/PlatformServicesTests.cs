using System.Linq;
using OpenUtility.Data;
using Echo.Example;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;

namespace Echo.Tests
{
    public class PlatformServicesTests : BackendTestBase
    {
        private static GameObject SignedIn(GameObject root)
        {
            GameObject app = Start(root);
            SignIn(app.GetComponent<AuthenticationSystem>(), ANNA_TOKEN);
            return app;
        }

        [Fact]
        public void ConnectionAndLatestAppVersionAreCheckedOnline()
        {
            var connection = Start(AppRoots.BuildMyEcho()).GetComponent<ConnectionSystem>();
            bool? online = null;
            connection.ConnectionResult += result => online = result;
            connection.CheckConnection();
            DataRequestResult<string> version = default;
            connection.CheckVersion(result => version = result);

            Assert.True(EngineLoop.RunUntil(() => online.HasValue && version.success, 500));
            Assert.True(connection.HasConnection);
            Assert.Equal("1.0.0", version.data);
        }

        [Fact]
        public void AccountDetailsAreDownloadedForTheUser()
        {
            var authentication = SignedIn(AppRoots.BuildMyEcho()).GetComponent<AuthenticationSystem>();
            DataRequestResult<CustomerAccountDetails>? result = null;
            authentication.DownloadAccountDetails(authentication.currentUser, r => result = r);

            Assert.True(EngineLoop.RunUntil(() => result.HasValue, 500));
            Assert.True(result.Value.success);
        }

        [Fact]
        public void AIInteractionsAreCountedAndPostedUntilTheDailyLimit()
        {
            GameObject app = SignedIn(AppRoots.BuildExplore());
            var analytics = app.GetComponent<AnalyticsSystem>();
            UserInOrganization user = app.GetComponent<AuthenticationSystem>().currentUser;
            user.max_daily_ai_interactions = 2;
            analytics.Initialize(user);
            EngineLoop.Run(5);

            analytics.IncrementAICharacterInteraction("session-1");
            Assert.True(ExploreTestKit.WaitForBackend(() => analytics.AICharacterInteractionAmount == 1));
            analytics.IncrementAICharacterInteraction("session-1");
            Assert.False(EchoApp.GetHasReachedDailyAIInteractionLimit());
            Assert.True(ExploreTestKit.WaitForBackend(() => analytics.AICharacterInteractionAmount == 2));
            Assert.True(EchoApp.GetHasReachedDailyAIInteractionLimit());

            // The next session reads the day's count back from the backend.
            analytics.DeInitialize();
            bool initialized = false;
            analytics.Initialize(user, () => initialized = true);
            Assert.True(ExploreTestKit.WaitForBackend(() => initialized));
            Assert.True(EchoApp.GetHasReachedDailyAIInteractionLimit());
        }

        [Fact]
        public void LogLinesAreUploadedOnceSignedIn()
        {
            GameObject app = SignedIn(AppRoots.BuildGuide());
            app.GetComponent<ConnectionSystem>().CheckConnection();
            Set(app.GetComponent<LogSystem>(), "m_UploadEverySeconds", 1f);

            Debug.LogWarning("Something to report");

            Assert.True(EngineLoop.RunUntil(() => Backend.Snapshot()["systemLogs"]?.Any(log => log.ToString().Contains("Something to report")) == true, 500));
        }

        [Fact]
        public void SigningInSelectsTheUsersLanguage()
        {
            var authentication = Start(AppRoots.BuildMyEcho()).GetComponent<AuthenticationSystem>();
            SignIn(authentication, ANNA_TOKEN);

            authentication.LoginSuccess();

            Assert.True(EngineLoop.RunUntil(() => LocalizationSettings.SelectedLocale.Identifier.Code == authentication.currentUser.language, 100));
        }

        [Fact]
        public void TheRefusedLicenceCheckClearsTheImageCache()
        {
            GameObject app = SignedIn(AppRoots.BuildCreate());
            var images = app.GetComponent<ImageFileSystem>();
            var licensing = app.GetComponent<LicenseSystem>();
            string failure = null;
            licensing.LicenseCheckFail += reason => failure = reason;
            images.AddImage("poster.png", ImageType.UserUploadedImage, new byte[] { 1 });
            EngineLoop.Run(2);

            licensing.CheckNodeLicense();

            Assert.True(EngineLoop.RunUntil(() => failure != null, 500));
            Assert.Empty(images.GetCachedFileNames());
            Assert.False(EchoApp.CanUseAIFeatures());
        }
    }
}
