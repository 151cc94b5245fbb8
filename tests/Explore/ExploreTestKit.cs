using System.Collections;
using System.Reflection;
using System.Threading.Tasks;
using CrazyMinnow.SALSA;
using Echo.AI;
using Echo.Auth;
using Echo.Example;
using Echo.Scenario;
using Echo.Shared;
using OpenUtility.Data;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Xunit;

namespace Echo.Tests
{
    /// <summary>
    /// Builds the Explore and Guide UI pieces as their scenes hold them: serialized references set, texts and buttons as children.
    /// </summary>
    internal static class ExploreTestKit
    {
        private static FieldInfo FieldOf(object target, string field)
        {
            System.Type type = target.GetType();
            while (type.GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance) == null)
            {
                type = type.BaseType;
            }

            return type.GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        }

        /// <summary>
        /// Removes, from the type's static events, the handlers of objects destroyed by an earlier player run in this process
        /// (a player runs once per process; the tests run many).
        /// </summary>
        public static void DropHandlersOfDestroyedObjects(System.Type type)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.NonPublic | BindingFlags.Static))
            {
                if (field.GetValue(null) is System.Delegate handlers)
                {
                    System.Delegate kept = null;
                    foreach (System.Delegate handler in handlers.GetInvocationList())
                    {
                        if (!(handler.Target is Object target) || target != null)
                        {
                            kept = System.Delegate.Combine(kept, handler);
                        }
                    }

                    field.SetValue(null, kept);
                }
            }
        }

        /// <summary>The Explore app as the start builds it, started (in VR); stale static-event handlers of earlier runs dropped first.</summary>
        public static GameObject StartExplore()
        {
            DropHandlersOfDestroyedObjects(typeof(EchoExplore));
            GameObject app = Echo.Example.AppRoots.BuildExplore();
            app.SetActive(true);
            EngineLoop.Run(5);
            return app;
        }

        /// <summary>
        /// Steps the player loop until the condition holds, giving the backend stand-in's HTTP answers real time (up to ten
        /// seconds): the loop's frames pass much faster than a request.
        /// </summary>
        public static bool WaitForBackend(System.Func<bool> condition)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < System.TimeSpan.FromSeconds(10))
            {
                EngineLoop.Step();
                System.Threading.Thread.Sleep(1);
            }

            return condition();
        }

        public static T Get<T>(object target, string field) => (T)FieldOf(target, field).GetValue(target);

        public static string Text(object target, string field) => Get<TMP_Text>(target, field).text;

        public static T Child<T>(string name, GameObject parent = null) where T : Component
        {
            var go = new GameObject(name);
            if (parent != null)
            {
                go.transform.SetParent(parent.transform);
            }

            return go.AddComponent<T>();
        }

        /// <summary>A localized string whose entry holds the text in the selected locale.</summary>
        public static LocalizedString Localized(string key, string text)
        {
            LocalizationSettings.AvailableLocales.AddLocale(Locale.CreateLocale("en"));
            LocalizationSettings.AddStringEntry("Explore", key, LocalizationSettings.SelectedLocale.Identifier.Code, text);
            return new LocalizedString("Explore", key);
        }

        public static T BuildPopup<T>(GameObject popupObject) where T : Popup
        {
            popupObject.AddComponent<CanvasGroup>();
            var popup = popupObject.AddComponent<T>();
            AppRoots.Set(popup, "titleText", Child<TextMeshProUGUI>("Title", popupObject));
            AppRoots.Set(popup, "popupText", Child<TextMeshProUGUI>("Text", popupObject));
            AppRoots.Set(popup, "confirmButton", new GameObject("Confirm"));
            AppRoots.Set(popup, "cancelButton", new GameObject("Cancel"));
            return popup;
        }

        /// <summary>The logbook list with its row and empty-row prefabs; rows are created under the list's own object.</summary>
        public static ExploreLogbookTileList LogbookTileList(GameObject listObject, int fullListCount)
        {
            var rowPrefab = new GameObject("Row");
            var row = rowPrefab.AddComponent<LogbookListEntry>();
            row.toggle = rowPrefab.AddComponent<Toggle>();
            AppRoots.Set(row, "_logbookEntryDuration", rowPrefab.AddComponent<TextMeshProUGUI>());
            AppRoots.Set(row, "_logbookEntryScenario", Child<TextMeshProUGUI>("Scenario", rowPrefab));
            var emptyPrefab = new GameObject("Empty");
            var empty = emptyPrefab.AddComponent<Echo.Create.UI.EmptyLogbookListEntry>();
            AppRoots.Set(empty, "_tileText", emptyPrefab.AddComponent<TextMeshProUGUI>());
            AppRoots.Set(empty, "_nologbookentries", Localized("logbook.empty", "No sessions yet"));
            listObject.AddComponent<ToggleGroup>();
            var list = listObject.AddComponent<ExploreLogbookTileList>();
            AppRoots.Set(list, "_fullListCount", fullListCount);
            AppRoots.Set(list, "_logbookTileObject", rowPrefab);
            AppRoots.Set(list, "_emptyLogbookTileObject", emptyPrefab);
            AppRoots.Set(list, "_logbookTileParent", listObject.transform);
            return list;
        }

        /// <summary>The logbook page of the menu, inactive until opened, with a list of three rows. Returns its list.</summary>
        public static Transform LogbookPage(ExploreMenuManager menu, out GameObject page)
        {
            page = new GameObject("[Logbook]");
            page.SetActive(false);
            var logbook = page.AddComponent<ExploreLogbookUIManager>();
            var listObject = new GameObject("List");
            listObject.transform.SetParent(page.transform);
            AppRoots.Set(logbook, "_tileList", LogbookTileList(listObject, 3));
            AppRoots.Set(logbook, "_manager", menu);
            AppRoots.Set(logbook, "_emailSendFeedbackTitle", Localized("logbook.mail.title", "Sent"));
            AppRoots.Set(logbook, "_emailSendFeedbackText", Localized("logbook.mail.text", "The session is in your mailbox"));
            return listObject.transform;
        }

        /// <summary>
        /// The Explore menu, inactive, with its pages (inactive until opened), popup and login manager (not started: its state is
        /// what a run sets), listening to the app's user activity manager.
        /// </summary>
        public static ExploreMenuManager ExploreMenu(GameObject app, out ExploreMenuPage[] pages, out Auth0LoginManager loginManager, params string[] pageNames)
        {
            var root = new GameObject("Menu");
            root.SetActive(false);
            ExploreMenuManager menu = AppRoots.ExploreMenu(root, Get<ScriptableGameObject>(app.GetComponent<AuthenticationSystem>(), "_activityManager"), out pages, pageNames);
            var login = new GameObject("Login");
            login.SetActive(false);
            loginManager = login.AddComponent<Auth0LoginManager>();
            AppRoots.Set(menu, "_loginManager", loginManager);
            return menu;
        }

        /// <summary>The guide's scenario info panel, inactive, with its texts, toggles, pages and thumbnail.</summary>
        public static GuideScenarioInfoHolder GuideInfoHolder(out GameObject summaryPage, out GameObject interactablesPage)
        {
            var go = new GameObject("Info");
            go.SetActive(false);
            var holder = go.AddComponent<GuideScenarioInfoHolder>();
            foreach (string field in new[] { "_scenarioSummaryTitle", "_scenarioSummaryModelTitle", "_scenarioDescription" })
            {
                AppRoots.Set(holder, field, Child<TextMeshProUGUI>(field, go));
            }

            foreach (string field in new[] { "_scenarioSummaryToggle", "_scenarioInteractablesToggle", "_scenarioSummaryPlayerCounter" })
            {
                AppRoots.Set(holder, field, Child<Toggle>(field, go));
            }

            summaryPage = new GameObject("Summary");
            interactablesPage = new GameObject("Interactables");
            AppRoots.Set(holder, "_scenarioSummaryPage", summaryPage);
            AppRoots.Set(holder, "_scenarioInteractablesPage", interactablesPage);
            AppRoots.Set(holder, "_scenarioModelThumbnail", Child<RawImage>("Thumbnail", go));
            holder.backButton = Child<Button>("Back", go);
            return holder;
        }

        public static FadeableElement Fadeable(string name, GameObject parent = null)
        {
            var element = Child<CanvasGroup>(name, parent).gameObject.AddComponent<FadeableElement>();
            return element;
        }

        /// <summary>
        /// An AI character as its prefab holds it, inactive, tagged "AI": a skin with its animator (a "Talk" flag), SALSA
        /// and eyes, a voice, and the local character component with its conversation, lip-sync and action behaviours.
        /// </summary>
        public static AILocalCharacterComponent LocalAICharacter(string name)
        {
            var character = new GameObject(name) { tag = "AI" };
            character.SetActive(false);
            var skin = new GameObject("Skin");
            skin.transform.SetParent(character.transform);
            skin.AddComponent<Animator>().runtimeAnimatorController = RuntimeAnimatorController.Create("Character",
                new AnimatorControllerParameter { name = "Talk", type = AnimatorControllerParameterType.Bool });
            skin.AddComponent<Salsa>();
            skin.AddComponent<Eyes>();
            var voice = new GameObject("Voice");
            voice.transform.SetParent(character.transform);
            var audioSource = voice.AddComponent<AudioSource>();
            voice.AddComponent<SalsaCustomAudioProcessor>();
            var component = character.AddComponent<AILocalCharacterComponent>();
            AppRoots.Set(component, "_audioSource", audioSource);
            AppRoots.Set(component, "_skin", skin);
            character.AddComponent<AILocalConversationBehaviour>();
            character.AddComponent<AILocalLipSynchronizer>();
            character.AddComponent<AIActionBehaviour>();
            return component;
        }

        /// <summary>
        /// Behind the licence check: the AI jobs of the signed-in user's organisation download and the session's loading
        /// for the scenario (keys, voices, its characters' assistants and threads), as a licence allows them.
        /// </summary>
        public static void PrepareAI(ScenarioData scenario)
        {
            UserInOrganization user = EchoExplore.authentication.currentUser;
            AISystem ai = EchoExplore.ai;
            AICharacterVoice[] voices = null;
            ai.DownloadVoiceData(user, result => voices = result.data);
            Task openAI = ai.InitializeOpenAIAsync(user.organization_content.openAiKey);
            Task elevenLabs = ai.InitializeElevenLabsAsync(user.organization_content.elevenLabsKey);
            Assert.True(WaitForBackend(() => voices != null && openAI.IsCompleted && elevenLabs.IsCompleted));
            Task assistants = ai.DownloadAssistantsForScenariosAsync(new[] { scenario });
            Assert.True(WaitForBackend(() => assistants.IsCompleted));
            bool sessionCreated = false;
            IEnumerator CreateSession()
            {
                yield return ai.CreateSessionDataForScenarioRoutine(user, scenario);
                sessionCreated = true;
            }

            ai.StartCoroutine(CreateSession());
            Assert.True(WaitForBackend(() => sessionCreated));
        }

        /// <summary>The character, spawned as the spawn system does with a licence, in front of the player.</summary>
        public static AILocalCharacterComponent SpawnInFrontOfPlayer(AICharacterData data)
        {
            Transform eyes = TaggedGameObjects.Player.GetComponent<PlayerConversationBehaviour>().EyesTransform;
            AILocalCharacterComponent character = LocalAICharacter(data.characterContent.name);
            character.transform.position = eyes.position + eyes.forward * 2f;
            character.gameObject.SetActive(true);
            EngineLoop.Step();
            character.OnLocalInstantiate(EchoExplore.ai.GetLoadedAssistantByCharacterId(data.characterIdentifier), data,
                EchoExplore.ai.GetLoadedSessionDataByCharacterId(data.characterIdentifier));
            return character;
        }
    }
}
