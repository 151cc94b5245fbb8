using System.Collections.Generic;
using Echo.Scenario;
using Echo.Scenario.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Xunit;
using static Echo.Tests.ExploreTestKit;

namespace Echo.Tests
{
    public class ExploreUITests : EngineTestBase
    {
        private class App : EchoApp
        {
        }

        [Fact]
        public void ScreenSystemFadesTheDesktopScreenInAndHidesTheFader()
        {
            var root = new GameObject("App");
            root.SetActive(false);
            root.AddComponent<App>();
            var screen = root.AddComponent<ScreenSystem>();
            var faderObject = new GameObject("Fader");
            faderObject.transform.SetParent(root.transform);
            faderObject.AddComponent<CanvasGroup>();
            faderObject.AddComponent<Image>();
            Set(screen, "_screenFader", faderObject.AddComponent<DesktopScreenFader>());
            root.SetActive(true);

            ScreenFader fade = EchoApp.GetSharedSystem<ScreenSystem>().Fade;
            fade.FadeScreen(false, true);
            Assert.False(fade.IsFadedIn);

            bool done = false;
            fade.FadeScreen(true, false, () => done = true);
            EngineLoop.Run(5);
            Assert.False(done);
            Assert.True(EngineLoop.RunUntil(() => done, 100));
            Assert.True(fade.IsFadedIn);
            Assert.False(faderObject.activeSelf);
        }

        [Fact]
        public void PopupOpensWithLocalizedTextConfirmsOnceAndFadesOut()
        {
            var popupObject = new GameObject("Popup");
            popupObject.SetActive(false);
            Popup popup = BuildPopup<Popup>(popupObject);
            int confirmed = 0;

            popup.OpenWithLocalizedText(Localized("quit.title", "Quit"), Localized("quit.text", "Leave Echo?"));
            popup.onButtonConfirm += () => confirmed++;
            Assert.True(EngineLoop.RunUntil(() => Text(popup, "popupText") == "Leave Echo?", 50));
            Assert.Equal("Quit", Text(popup, "titleText"));
            Assert.True(popupObject.activeSelf && popup.IsOpened);
            Assert.True(Get<GameObject>(popup, "cancelButton").activeSelf);

            popup.Confirm();
            popup.Confirm();
            Assert.Equal(1, confirmed);

            bool closed = false;
            popup.onClosed += () => closed = true;
            popup.Close();
            Assert.True(closed);
            EngineLoop.Run(20);
            Assert.False(popupObject.activeSelf);
            Assert.Equal(0f, popupObject.GetComponent<CanvasGroup>().alpha);
        }

        [Fact]
        public void MenuActionOpensAndClosesTheMainMenuPopup()
        {
            var root = new GameObject("Menu");
            var popupObject = new GameObject("Window");
            popupObject.transform.SetParent(root.transform);
            popupObject.SetActive(false);
            root.SetActive(false);
            MainMenuPopup popup = BuildPopup<MainMenuPopup>(root);
            Set(popup, "popupObject", popupObject);
            popupObject.AddComponent<CanvasGroup>();
            var action = new InputAction("Menu");
            Set(popup, "menuAction", new InputActionProperty(action));
            root.SetActive(true);

            action.Press();
            action.Release();
            Assert.True(popup.IsOpened && popupObject.activeSelf);

            action.Press();
            action.Release();
            Assert.False(popup.IsOpened);
            EngineLoop.Run(20);
            Assert.False(popupObject.activeSelf);
        }

        [Fact]
        public void VRFaderFadesTheOverlayMaterialOutAndIn()
        {
            var faderObject = new GameObject("VRFader");
            faderObject.SetActive(false);
            var material = new Material(Shader.Find("Echo/Overlay"));
            material.SetColor("_OverlayColor", Color.black);
            faderObject.AddComponent<Renderer>().sharedMaterial = material;
            VRScreenFader fader = faderObject.AddComponent<VRScreenFader>();
            faderObject.SetActive(true);

            fader.StartCoroutine(fader.FadeScreenRoutine(false));
            EngineLoop.Run(60);
            Assert.False(fader.IsFadedIn);

            bool done = false;
            fader.FadeScreen(true, false, () => done = true);
            Assert.True(EngineLoop.RunUntil(() => done, 100));
            Assert.True(fader.IsFadedIn);
            Assert.Equal(0f, faderObject.GetComponent<Renderer>().material.GetFloat("_AlphaValue"), 3);
        }

        private static LogbookEntry Playthrough(string scenario, string date, string seconds)
        {
            var data = new PlayThroughData { playThroughDate = date };
            data.playThroughContent.timings.timePlayed = seconds;
            return new LogbookEntry(scenario, data);
        }

        [Fact]
        public void LogbookListShowsNewestPlaythroughFirstPaddedWithEmptyRows()
        {
            var listObject = new GameObject("Logbook");
            var list = LogbookTileList(listObject, 3);
            LogbookListEntry mailed = null;
            list.EmailButtonClicked += entry => mailed = entry;

            list.FillList(new List<LogbookEntry> { Playthrough("Fire drill", "2024-01-05T10:00:00", "90"), Playthrough("Evacuation", "2024-03-01T09:00:00", "30") });

            Transform rows = listObject.transform;
            Assert.Equal(3, rows.childCount);
            Assert.Equal("Evacuation", rows.GetChild(0).GetComponent<LogbookListEntry>().logbookEntryData.scenario);
            Assert.Equal("00:01:30", rows.GetChild(1).GetComponent<TMP_Text>().text);
            Assert.Equal(string.Empty, rows.GetChild(2).GetComponent<TMP_Text>().text);
            rows.GetChild(1).GetComponent<LogbookListEntry>().MailSessionData();
            Assert.Same(rows.GetChild(1).GetComponent<LogbookListEntry>(), mailed);

            list.FillList(new List<LogbookEntry>());
            EngineLoop.Run(1);
            Assert.Equal(3, rows.childCount);
            Assert.Equal("No sessions yet", rows.GetChild(0).GetComponent<TMP_Text>().text);
            Assert.Equal(string.Empty, rows.GetChild(1).GetComponent<TMP_Text>().text);
        }

        [Fact]
        public void LocalizedDropdownFollowsTheSelectedLocaleAndKeepsItsValue()
        {
            Locale previous = LocalizationSettings.SelectedLocale;
            var english = Locale.CreateLocale("en");
            var dutch = Locale.CreateLocale("nl");
            LocalizationSettings.AvailableLocales.AddLocale(english);
            LocalizationSettings.AvailableLocales.AddLocale(dutch);
            LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.GetLocale("en");
            LocalizationSettings.AddStringEntry("Explore", "quality.low", "en", "LOW quality");
            LocalizationSettings.AddStringEntry("Explore", "quality.high", "en", "high quality");
            LocalizationSettings.AddStringEntry("Explore", "quality.low", "nl", "lage kwaliteit");
            LocalizationSettings.AddStringEntry("Explore", "quality.high", "nl", "hoge kwaliteit");
            try
            {
                var go = new GameObject("Dropdown");
                go.SetActive(false);
                var dropdown = go.AddComponent<TMP_Dropdown>();
                var localize = go.AddComponent<LocalizeDropdown>();
                Set(localize, "_dropdown", dropdown);
                Set(localize, "_options", new[] { new LocalizedString("Explore", "quality.low"), new LocalizedString("Explore", "quality.high") });
                Set(localize, "_useTitleCasing", true);
                go.SetActive(true);

                Assert.True(EngineLoop.RunUntil(() => dropdown.options.Count == 2, 50));
                Assert.Equal("Low Quality", dropdown.options[0].text);
                dropdown.SetValueWithoutNotify(1);

                LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.GetLocale("nl");
                Assert.True(EngineLoop.RunUntil(() => dropdown.options[1].text == "Hoge Kwaliteit", 50));
                Assert.Equal(2, dropdown.options.Count);
                Assert.Equal(1, dropdown.value);
            }
            finally
            {
                LocalizationSettings.SelectedLocale = previous;
            }
        }

        [Fact]
        public void ColorPresetElementsFollowTheOrganisationColour()
        {
            var root = new GameObject("App");
            root.SetActive(false);
            root.AddComponent<App>();
            var colors = root.AddComponent<ColorPresetSystem>();
            root.SetActive(true);
            var image = new GameObject("Header").AddComponent<Image>();
            image.gameObject.AddComponent<SetColorPreset>();
            Assert.Equal(colors.GetPresetColor(ColorPresetSystem.ColorTypes.OrgIdentity), image.color);

            colors.SetOrganizationColor(Color.red);

            Assert.Equal(Color.red, image.color);
        }

        private static ScenarioEntry Entry(string title, string description, int players, string lastUpdated = "")
        {
            var data = new ScenarioData { lastUpdated = lastUpdated };
            data.scenarioContent.meta.title = title;
            data.scenarioContent.meta.description = description;
            data.scenarioContent.players = players;
            return new ScenarioEntry { data = data, modelName = "Factory hall", thumbnail = new Texture2D(2, 2) };
        }

        [Fact]
        public void GuideInfoPanelShowsTheScenarioAndFallsBackToTheNoDescriptionText()
        {
            GuideScenarioInfoHolder holder = GuideInfoHolder(out GameObject summaryPage, out GameObject interactablesPage);
            Set(holder, "_scenarioNoDescription", Localized("scenario.nodescription", "No description yet"));
            holder.gameObject.SetActive(true);
            ScenarioEntry entry = Entry("Fire drill", "", 3);

            holder.SetInfo(entry);

            Assert.Same(entry, holder.ScenarioInfo);
            Assert.Equal("Fire drill", Text(holder, "_scenarioSummaryTitle"));
            Assert.Equal("Factory hall", Text(holder, "_scenarioSummaryModelTitle"));
            Assert.Equal("No description yet", Text(holder, "_scenarioDescription"));
            Assert.True(Get<Toggle>(holder, "_scenarioSummaryPlayerCounter").isOn);
            Assert.Same(entry.thumbnail, Get<RawImage>(holder, "_scenarioModelThumbnail").texture);

            holder.ShowScenarioInteractables(true);
            Assert.False(summaryPage.activeSelf);
            Assert.True(interactablesPage.activeSelf);
        }

        [Fact]
        public void ControllerButtonTogglesTheVRMenuWhichShowsOnePageAtATime()
        {
            var root = new GameObject("VRMenu");
            root.SetActive(false);
            var menu = root.AddComponent<VRMenu>();
            var menuObject = Child<CanvasGroup>("Window", root).gameObject;
            menuObject.SetActive(false);
            FadeableElement[] pages = { Fadeable("Main", menuObject), Fadeable("Settings", menuObject) };
            Set(menu, "menuObject", menuObject);
            Set(menu, "menuPages", pages);
            Set(menu, "_leaveButton", Child<Button>("Leave", menuObject));
            Set(menu, "_logoutButton", Child<Button>("Logout", menuObject));
            Set(menu, "controllerBinding", BNG.ControllerBinding.LeftGrip);
            root.SetActive(true);

            BNG.InputBridge.Instance.LeftGrip = 1f;
            EngineLoop.Run(1);
            BNG.InputBridge.Instance.LeftGrip = 0f;
            EngineLoop.Run(20);
            Assert.True(menu.IsOpened && menuObject.activeSelf);
            Assert.True(pages[0].IsEnabled);
            Assert.False(pages[1].IsEnabled);

            menu.OpenPageByName("Settings");
            Assert.False(pages[0].IsEnabled);
            Assert.True(pages[1].IsEnabled);

            BNG.InputBridge.Instance.LeftGrip = 1f;
            EngineLoop.Run(1);
            BNG.InputBridge.Instance.LeftGrip = 0f;
            EngineLoop.Run(20);
            Assert.False(menu.IsOpened);
            Assert.False(menuObject.activeSelf);
        }

        [Fact]
        public void RefreshFeedbackSpinsItsIconAndHoldsTheButtonUntilDone()
        {
            var go = new GameObject("Refresh");
            go.SetActive(false);
            var feedback = go.AddComponent<Echo.UI.OscillatingRotationApplier>();
            var icon = new GameObject("Icon").transform;
            var button = go.AddComponent<Button>();
            Set(feedback, "_target", icon);
            Set(feedback, "_button", button);
            Set(feedback, "_disableButtonOnFeedback", true);
            go.SetActive(true);

            feedback.Enable(true);
            EngineLoop.Run(10);
            Assert.False(button.interactable);
            Assert.NotEqual(0f, icon.eulerAngles.z);

            feedback.Enable(false);
            Assert.True(button.interactable);
            Assert.Equal(0f, icon.eulerAngles.z);
        }

        [Fact]
        public void BillboardTurnsTowardsTheMainCameraAroundTheLockedAxis()
        {
            var cameraObject = new GameObject("Camera") { tag = "MainCamera" };
            cameraObject.AddComponent<Camera>();
            cameraObject.transform.position = new Vector3(10f, 5f, 0f);
            var billboard = new GameObject("Billboard").AddComponent<BillboardObject>();

            EngineLoop.Run(1);

            Vector3 forward = billboard.transform.forward;
            Assert.Equal(1f, forward.x, 3);
            Assert.Equal(0f, forward.y, 3);
        }
    }
}
