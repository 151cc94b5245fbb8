using System.Collections;
using System.Linq;
using Echo.Example;
using Echo.Scenario;
using Echo.Scenario.Progress;
using Echo.Shared.Api;
using Newtonsoft.Json.Linq;
using OpenUtility.Data;
using UnityEngine;
using Xunit;

namespace Echo.Tests.Scenario
{
    public class ScenarioSystemTests : BackendTestBase
    {
        private ScenarioSystem _scenarios;
        private UserInOrganization _user;

        private GameObject _app;

        private void SignInAs(string token)
        {
            GameObject app = _app ??= Start(AppRoots.BuildCreate());
            SignIn(app.GetComponent<AuthenticationSystem>(), token);
            _user = app.GetComponent<AuthenticationSystem>().currentUser;
            _scenarios = app.GetComponent<ScenarioSystem>();
        }

        private JArray StoredScenarios() => (JArray)Backend.Snapshot()["organizations"][0]["scenarios"];

        private void DownloadScenarios()
        {
            DataRequestUpdate<ScenarioData>? update = null;
            _scenarios.DownloadScenarios(_user, ScenarioDownloadOptions.ForUser(_user), u => update = u);
            Assert.True(EngineLoop.RunUntil(() => update?.IsDone == true, 500));
            Assert.True(update.Value.success);
        }

        private void Run(System.Func<System.Action<RequestResult>, IEnumerator> routine)
        {
            RequestResult? result = null;
            _scenarios.StartCoroutine(routine(r => result = r));
            Assert.True(EngineLoop.RunUntil(() => result.HasValue, 500));
            Assert.True(result.Value.success);
        }

        [Fact]
        public void ScenarioListsFollowTheUsersLicence()
        {
            SignInAs(ANNA_TOKEN);
            DownloadScenarios();
            Assert.Equal(StoredScenarios().Count, _scenarios.GetLoadedScenarios().Length);
            Assert.Equal("Monitor alarm", _scenarios.GetScenarioByIdentifier("b605869decac46509c8818cadf22b873").scenarioContent.meta.title);

            SignInAs(BRAM_TOKEN);
            DownloadScenarios();
            Assert.All(_scenarios.GetLoadedScenarios(), scenario => Assert.True(scenario.published));
            Assert.Equal(StoredScenarios().Count(s => (bool)s["published"]), _scenarios.GetLoadedScenarios().Length);
        }

        [Fact]
        public void DownloadedScenariosAreCachedForTheUser()
        {
            SignInAs(ANNA_TOKEN);
            DownloadScenarios();
            _scenarios.LoadAndSaveScenariosFromDownloadedJson(_user);

            DataRequestResult<ScenarioData[]>? cached = null;
            _scenarios.LoadScenariosFromFileCache(_user, result => cached = result);

            Assert.True(EngineLoop.RunUntil(() => cached.HasValue, 500));
            Assert.Equal(_scenarios.GetLoadedScenarios().Select(s => s.scenarioIdentifier), cached.Value.data.Select(s => s.scenarioIdentifier));
        }

        [Fact]
        public void ScenariosAreUploadedPublishedAndDeleted()
        {
            SignInAs(ANNA_TOKEN);
            DownloadScenarios();
            ScenarioData copy = ScenarioData.Default;
            copy.scenarioIdentifier = "new-scenario";
            copy.modelIdentifier = "hospital_ward";
            copy.scenarioContent.meta.title = "Copy";
            copy.scenarioContent.interactables = new System.Collections.Generic.List<InteractableData>();
            copy.scenarioContent.relations = new RelationData[0];

            Run(done => _scenarios.UploadScenarioRoutine(_user, copy, done));
            Assert.Equal("Copy", (string)StoredScenarios().Single(s => (string)s["scenarioIdentifier"] == "new-scenario")["scenarioContent"]["meta"]["title"]);

            Run(done => _scenarios.PublishRoutine(_user, "new-scenario", done));
            Assert.True((bool)StoredScenarios().Single(s => (string)s["scenarioIdentifier"] == "new-scenario")["published"]);
            Assert.True(_scenarios.GetScenarioByIdentifier("new-scenario").published);

            Run(done => _scenarios.DeleteScenarioRoutine(_user, "new-scenario", done));
            Assert.DoesNotContain(StoredScenarios(), s => (string)s["scenarioIdentifier"] == "new-scenario");
            Assert.DoesNotContain(_scenarios.GetLoadedScenarios(), s => s.scenarioIdentifier == "new-scenario");
        }

        [Fact]
        public void PlayThroughsAndTheirDialoguesAreUploaded()
        {
            SignInAs(ANNA_TOKEN);
            RequestResult? uploaded = null;
            _scenarios.UploadPlayThrough(_user, new PlayThroughData
            {
                playThroughDate = "2025-06-01T10:00:00",
                playerIdentifier = _user.id,
                playThroughIdentifier = "run-1",
                playThroughContent = new PlayThroughContent { scenarioIdentifier = "b605869decac46509c8818cadf22b873", timings = new PlayThroughTimingData { timePlayed = "42.00" } }
            }, result => uploaded = result);
            Assert.True(EngineLoop.RunUntil(() => uploaded.HasValue, 500));
            Assert.True(uploaded.Value.success);

            _scenarios.UploadDialogue(_user, "run-1", "Hello", ("character", "Nurse"));
            JToken PlayThrough() => Backend.Snapshot()["organizations"][0]["playthroughs"].Single(p => (string)p["playThroughIdentifier"] == "run-1");
            Assert.True(EngineLoop.RunUntil(() => PlayThrough()["dialogues"].Any(), 500));

            Assert.Equal("42.00", (string)PlayThrough()["playThroughContent"]["timings"]["timePlayed"]);
            Assert.Equal("Nurse", (string)PlayThrough()["dialogues"][0]["character"]);
        }
    }
}
