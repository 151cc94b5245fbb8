using System.Linq;
using Echo.Example;
using Echo.Networking;
using UnityEngine;
using Xunit;

namespace Echo.Tests
{
    public class ContentPipelineTests : BackendTestBase
    {
        private static string Run(ContentLoadOperation operation)
        {
            string failure = null;
            bool finished = false;
            operation.Failed += reason => failure = reason;
            operation.Finished += () => finished = true;
            operation.Start();
            Assert.True(EngineLoop.RunUntil(() => finished || failure != null, 3000), "the operation neither finished nor failed");
            return failure;
        }

        [Fact]
        public void CreateDownloadsTheOrganisationsDataMediaAndAddressableContent()
        {
            Start(AppRoots.BuildCreate());
            SignIn(EchoCreate.authentication, ANNA_TOKEN);
            UserInOrganization user = EchoCreate.authentication.currentUser;

            Assert.Null(Run(EchoCreate.content.DownloadOrganisationData(user)));

            Assert.Contains(EchoCreate.models.GetLoadedModels(), model => model.modelIdentifier == "hospital_ward");
            Assert.NotEmpty(EchoCreate.scenarios.GetLoadedScenarios());
            Assert.True(EchoCreate.interactables.HasLoadedInteractables);
            Assert.Contains("patient_monitor.png", EchoCreate.images.GetCachedFileNames(ImageType.InteractableImage));
            Assert.NotNull(EchoCreate.ai.CharacterSettings);
            Assert.True(EchoCreate.models.PreviewSettings.HasValue);
        }

        [Fact]
        public void ExploreDownloadsTheOrganisationThenLoadsItFromTheCacheAndLoadsItsContentCatalog()
        {
            Start(AppRoots.BuildExplore());
            SignIn(EchoExplore.authentication, ANNA_TOKEN);
            UserInOrganization user = EchoExplore.authentication.currentUser;

            Assert.Null(Run(EchoExplore.content.DownloadOrganisationData(user)));
            int scenarioCount = EchoExplore.scenario.GetLoadedScenarios().Length;
            Assert.NotEmpty(EchoExplore.scenario.GetLoadedPlayThroughData());

            EngineLoop.Reset();
            Start(AppRoots.BuildExplore());
            SignIn(EchoExplore.authentication, ANNA_TOKEN);
            user = EchoExplore.authentication.currentUser;
            Assert.Empty(EchoExplore.models.GetLoadedModels());

            Assert.Null(Run(EchoExplore.content.LoadOrganisationData(user)));
            Assert.Equal(scenarioCount, EchoExplore.scenario.GetLoadedScenarios().Length);
            Assert.Contains(EchoExplore.models.GetLoadedModels(), model => model.modelIdentifier == "hospital_ward");

            Assert.Null(Run(EchoExplore.content.DownloadAddressableContent(user)));
            Assert.Null(Run(EchoExplore.content.LoadAddressableContent(user)));
            Assert.True(ContentSystem.CheckIfOrganizationUsesLobby());
        }

        [Fact]
        public void AnUnknownOrganisationFailsTheDownloadAtItsFirstStep()
        {
            Start(AppRoots.BuildGuide());
            SignIn(EchoGuide.authentication, ANNA_TOKEN);
            UserInOrganization user = EchoGuide.authentication.currentUser;
            user.database_password = "wrong";

            Assert.NotNull(Run(EchoGuide.content.DownloadOrganisationData(user)));
            Assert.Empty(EchoGuide.models.GetLoadedModels());
        }

        [Fact]
        public void AGuestsContentMatchesOnceTheSessionsCatalogIsDownloadedButNotOfflineWithoutACache()
        {
            Start(AppRoots.BuildExplore());
            SignIn(EchoExplore.authentication, ANNA_TOKEN);
            UserInOrganization guest = UserInOrganization.Guest().SetProperties(new FileContentInfo(EchoExplore.authentication.currentUser));

            var online = new ExploreAddressableGuestContentEvaluator(guest);
            Assert.True(EngineLoop.RunUntil(() => !online.keepWaiting, 500));
            Assert.False(online.ContentMismatch);

            OpenUtility.Data.Addressable.AddressableContent.DeleteCacheFiles();
            Set(EchoExplore.connection, "_forceOffline", true);
            EchoExplore.connection.CheckConnection();
            EngineLoop.Run(2);
            var offline = new ExploreAddressableGuestContentEvaluator(guest);
            Assert.True(EngineLoop.RunUntil(() => !offline.keepWaiting, 500));
            Assert.True(offline.ContentMismatch);
        }
    }
}
