using System;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Echo.Tests.ExploreTestKit;

namespace Echo.Tests
{
    public class MenuTests : EngineTestBase
    {
        private readonly GameObject _root;
        private readonly GuideMenuManager _menu;
        private readonly GuideMenuPage[] _pages;
        private readonly FadeableElement _sessionId;
        private readonly Button _backButton;

        public MenuTests()
        {
            _root = new GameObject("Menu");
            _root.SetActive(false);
            _menu = _root.AddComponent<GuideMenuManager>();
            _pages = new[] { Page("[Login]", false, false), Page("[Loading]", true, true), Page("[Lobby]", true, false) };
            Set(_menu, "menuPages", _pages);
            _menu.defaultPopup = BuildPopup<Popup>(new GameObject("Popup"));
            _sessionId = Fadeable("SessionId", _root);
            Set(_menu, "sessionId", _sessionId);
            _backButton = Child<Button>("Back", _root);
            Set(_menu, "_backButton", _backButton);
            _root.SetActive(true);
            EngineLoop.Run(30);
        }

        private GuideMenuPage Page(string name, bool showSessionId, bool skipPageOnBack)
        {
            var page = Child<CanvasGroup>(name, _root).gameObject.AddComponent<GuideMenuPage>();
            page.gameObject.SetActive(false);
            page.showSessionId = showSessionId;
            page.skipPageOnBack = skipPageOnBack;
            return page;
        }

        private bool IsOnlyOpenPage(int index)
        {
            for (int i = 0; i < _pages.Length; i++)
            {
                if (_pages[i].gameObject.activeSelf != (i == index))
                {
                    return false;
                }
            }

            return _pages[index].GetComponent<CanvasGroup>().alpha == 1f;
        }

        [Fact]
        public void MenuOpensOnePageAtATimeWithItsHeaderElementsAndGoesBackBehindAnExitPopup()
        {
            Assert.True(IsOnlyOpenPage(0));
            Assert.False(_sessionId.IsEnabled);
            Assert.False(_backButton.interactable);

            _menu.OpenPageByName("[Lobby]");
            EngineLoop.Run(30);
            Assert.True(IsOnlyOpenPage(2));
            Assert.True(_sessionId.IsEnabled && _sessionId.gameObject.activeSelf);
            Assert.True(_backButton.interactable);

            int backs = 0;
            _menu.onPageBack += () => backs++;
            _menu.AddExitConditionCheck(() => MenuExitConditionData.CreateExitNotOk(Localized("exit.title", "Leave?"), Localized("exit.text", "Progress is lost")));
            _menu.PreviousPage();
            EngineLoop.Run(30);
            Assert.True(_menu.defaultPopup.IsOpened);
            Assert.Equal("Progress is lost", Text(_menu.defaultPopup, "popupText"));
            Assert.True(IsOnlyOpenPage(2));

            _menu.defaultPopup.Confirm();
            EngineLoop.Run(30);
            Assert.Equal(1, backs);
            Assert.True(IsOnlyOpenPage(0));
            Assert.False(_sessionId.gameObject.activeSelf);
        }

        [Fact]
        public void BackSkipsPagesMarkedSoAndAnOverrideReplacesIt()
        {
            _menu.OpenPage(1);
            EngineLoop.Run(30);
            _menu.NextPage();
            EngineLoop.Run(30);
            Assert.True(IsOnlyOpenPage(2));

            int overridden = 0;
            _menu.AddPreviousPageOverride(() => overridden++);
            _menu.PreviousPage();
            EngineLoop.Run(30);
            Assert.Equal(1, overridden);
            Assert.True(IsOnlyOpenPage(2));

            _menu.ResetPreviousPageOverride();
            _menu.PreviousPage();
            EngineLoop.Run(30);
            Assert.True(IsOnlyOpenPage(0));

            _menu.OpenPage(7);
            _menu.OpenPageByName("[Missing]");
            EngineLoop.Run(30);
            Assert.True(IsOnlyOpenPage(0));
        }

        [Fact]
        public void BackQuitAndTryAgainAskFirstThenAct()
        {
            _menu.OpenPage(2);
            EngineLoop.Run(30);
            bool returnedHome = false;
            _menu.onReturnHome += () => returnedHome = true;

            _menu.RequestBack();
            Assert.True(_menu.defaultPopup.IsOpened);
            Assert.False(returnedHome);
            _menu.defaultPopup.Confirm();
            Assert.True(returnedHome);

            _menu.RequestTryAgain();
            EngineLoop.Run(30);
            Assert.True(IsOnlyOpenPage(0));

            _menu.RequestQuit();
            EngineLoop.Run(2);
            Assert.False(EngineLoop.HasQuit);
            _menu.defaultPopup.Confirm();
            EngineLoop.Run(2);
            Assert.True(EngineLoop.HasQuit);
        }
    }
}
