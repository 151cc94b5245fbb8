using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Echo.Tests.ExploreTestKit;

namespace Echo.Tests
{
    /// <summary>
    /// The Explore scenario page on the running Explore app: the list downloaded for the signed-in user, its tiles and the selection.
    /// </summary>
    public class ExploreScenarioListTests : BackendTestBase
    {
        private readonly ExploreScenarioUIManager _manager;
        private readonly ExploreScenarioTileList _tileList;
        private readonly RectTransform _content;
        private readonly Button _refreshButton;
        private readonly Button _startButton;

        public ExploreScenarioListTests()
        {
            StartExplore();
            SignIn(EchoExplore.authentication, ANNA_TOKEN);
            bool modelsLoaded = false;
            EchoExplore.models.DownloadModels(EchoExplore.authentication.currentUser, callback: result => modelsLoaded = result.success);
            Assert.True(WaitForBackend(() => modelsLoaded));

            var page = new GameObject("[Scenarios]");
            page.SetActive(false);
            _manager = page.AddComponent<ExploreScenarioUIManager>();

            _tileList = Child<ExploreScenarioTileList>("Tiles", page);
            var scrollView = Child<ScrollRect>("Scroll View", _tileList.gameObject);
            ((RectTransform)scrollView.transform).sizeDelta = new Vector2(400f, 600f);
            _content = (RectTransform)Child<VerticalLayoutGroup>("Content", scrollView.gameObject).transform;
            scrollView.content = _content;
            Set(_tileList, "scenarioScrollview", scrollView);
            Set(_tileList, "scenarioUIManager", _manager);
            Set(_tileList, "fullListCount", 6);
            Set(_tileList, "scenarioTileObject", TilePrefab());
            Set(_tileList, "emptyScenarioTileObject", EmptyTilePrefab());
            _manager.scenarioTileList = _tileList;

            _manager.scenarioInfoHolder = Child<ExploreScenarioInfoHolder>("Info", page);
            foreach (string field in new[] { "_scenarioSummaryTitle", "_scenarioSummaryModelTitle", "_scenarioDescription" })
            {
                Set(_manager.scenarioInfoHolder, field, Child<TextMeshProUGUI>(field, _manager.scenarioInfoHolder.gameObject));
            }

            Set(_manager.scenarioInfoHolder, "_scenarioModelThumbnail", Child<RawImage>("Thumbnail", _manager.scenarioInfoHolder.gameObject));
            var loadUI = Child<ExploreScenarioLoadUI>("Load", page);
            _startButton = Child<Button>("Start", loadUI.gameObject);
            Set(loadUI, "_startScenarioButton", _startButton);
            Set(_manager, "_scenarioLoading", loadUI);
            var feedback = Child<Echo.UI.ButtonFeedback>("Refresh", page);
            _refreshButton = feedback.gameObject.AddComponent<Button>();
            Set(feedback, "_button", _refreshButton);
            Set(feedback, "_disableButtonOnFeedback", true);
            Set(_manager, "_refreshButtonFeedback", feedback);
            page.SetActive(true);
        }

        private static GameObject TilePrefab()
        {
            var tile = new GameObject("Scenario Tile").AddComponent<ScenarioTile>();
            tile.gameObject.AddComponent<LayoutElement>();
            Set(tile, "_scenarioTitle", Child<TextMeshProUGUI>("Title", tile.gameObject));
            Set(tile, "_scenarioModelTitle", Child<TextMeshProUGUI>("Model", tile.gameObject));
            Set(tile, "_scenarioThumbnail", Child<RawImage>("Thumbnail", tile.gameObject));
            return tile.gameObject;
        }

        private static GameObject EmptyTilePrefab()
        {
            var tile = new GameObject("Empty Tile").AddComponent<EmptyScenarioTile>();
            tile.gameObject.AddComponent<LayoutElement>();
            Set(tile, "_tileText", Child<TextMeshProUGUI>("Text", tile.gameObject));
            Set(tile, "_noScenariosText", Localized("scenarios.none", "No scenarios"));
            Set(tile, "_loadingText", Localized("scenarios.loading", "Loading scenarios"));
            return tile.gameObject;
        }

        private ScenarioTile[] ShownTiles() => Enumerable.Range(0, _content.childCount)
            .Select(i => _content.GetChild(i).GetComponent<ScenarioTile>())
            .Where(tile => tile != null && tile.gameObject.activeSelf)
            .ToArray();

        private string[] EmptyTileTexts() => Enumerable.Range(0, _content.childCount)
            .Select(i => _content.GetChild(i).GetComponent<EmptyScenarioTile>())
            .Where(tile => tile != null)
            .Select(tile => Text(tile, "_tileText"))
            .ToArray();

        private void Reload()
        {
            _manager.ReloadScenarioList();
            Assert.False(_refreshButton.interactable);
            Assert.Equal("Loading scenarios", EmptyTileTexts()[0]);
            Assert.True(WaitForBackend(() => _refreshButton.interactable));
            EngineLoop.Run(30);
        }

        [Fact]
        public void ScenarioListShowsTheUsersScenariosNewestFirstAndSelectsOne()
        {
            Reload();

            ScenarioTile[] tiles = ShownTiles();
            var scenarios = EchoExplore.scenario.GetLoadedScenarios();
            Assert.Equal(scenarios.Length, tiles.Length);
            Assert.Equal(6 - tiles.Length, EmptyTileTexts().Count(text => text == string.Empty));
            var dates = tiles.Select(tile => System.DateTime.ParseExact(tile.EntryData.data.lastUpdated, "dd-MM-yyyy HH:mm", null)).ToArray();
            Assert.Equal(dates.OrderByDescending(date => date), dates);
            Assert.Equal("Hospital ward", Text(tiles[0], "_scenarioModelTitle"));
            Assert.False(_manager.scenarioInfoHolder.gameObject.activeSelf);
            Assert.False(_startButton.interactable);

            tiles[1].SelectScenario();

            Assert.True(_manager.scenarioInfoHolder.gameObject.activeSelf);
            Assert.Equal(tiles[1].EntryData.data.scenarioContent.meta.title, Text(_manager.scenarioInfoHolder, "_scenarioSummaryTitle"));
            Assert.True(_startButton.interactable);
            Assert.Equal(tiles[1].EntryData.data.scenarioIdentifier, EchoExplore.scenario.SelectedScenario.scenarioIdentifier);
        }

        [Fact]
        public void SearchShowsTheMatchingTilesFirstAndPadsTheList()
        {
            Reload();
            int all = ShownTiles().Length;

            _tileList.SortAndEnableTilesFromSearchQuery("monitr");
            EngineLoop.Run(1);

            ScenarioTile[] found = ShownTiles();
            Assert.Equal("Monitor alarm", Assert.Single(found).EntryData.data.scenarioContent.meta.title);
            Assert.Equal(0, found[0].transform.GetSiblingIndex());
            Assert.Equal(5, EmptyTileTexts().Length);

            _tileList.SortAndEnableTilesFromSearchQuery(string.Empty);
            Assert.Equal(all, ShownTiles().Length);
        }
    }
}
