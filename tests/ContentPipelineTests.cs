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
    }
}
