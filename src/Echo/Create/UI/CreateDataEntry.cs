/*
 * Base class for entries shown in the create UI. Each entry holds a thumbnail, an identifier
 * supplied by subclasses, and a title that raises TitleChanged on rename. The class also keeps one
 * shared localized label for relation links. After the first scene loads in the create app, it
 * reads that string once localization is ready and again on every locale change. Until a read
 * succeeds, RelationLinkLabel returns the English fallback.
 */
using System;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace Echo.Create.UI
{
    public abstract class CreateDataEntry
    {
        public event Action<string> TitleChanged;

        private static string _relationLinkLabel;

        public static string RelationLinkLabel => _relationLinkLabel ?? "Relation Link";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void InitializeLocalizedStrings()
        {
            // Only the create app loads the label. In other app types RelationLinkLabel keeps its
            // fallback.
            if (EchoApp.GetAppType() != EchoAppType.CREATE)
                return;
            
            SetInitialLabelValues();
            ListenForLocaleChange();
        }

        private static void SetInitialLabelValues()
        {
            // Check if localization is already initialized
            if (LocalizationSettings.InitializationOperation is { IsDone: true })
            {
                // If initialized, set localized strings right away
                SetLocalizedSpiderLabel();
                return;
            }

            // Otherwise, add a listener to wait for the initialization to complete
            LocalizationSettings.InitializationOperation.Completed += op =>
            {
                // A failed initialization only logs the error and leaves the fallback label in
                // place.
                if (op.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                {
                    SetLocalizedSpiderLabel();
                }
                else
                {
                    Debug.LogError($"Failed to initialize localization: {op.OperationException}");
                }
            };
        }

        private static void ListenForLocaleChange()
        {
            // Add a listener for future locale changes
            LocalizationSettings.SelectedLocaleChanged += _ =>
            {
                // This will be called when the locale changes, updating our strings as needed
                SetLocalizedSpiderLabel();
            };
        }

        private static void SetLocalizedSpiderLabel()
        {
            Debug.Log("Initializing localized relation link label...");

            // Get the localized string asynchronously
            var stringOperation = LocalizationSettings.StringDatabase.GetLocalizedStringAsync(
                new TableReference("EchoCreate"),
                new TableEntryReference("create_relation_link")
            );

            stringOperation.Completed += handle =>
            {
                if (handle.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                {
                    // Only the cached string changes here. Entries already created keep the title
                    // they were given.
                    _relationLinkLabel = handle.Result;
                }
                else
                {
                    Debug.LogError($"Failed to load localized string: {handle.OperationException}");
                }
            };
        }
        
        public Texture2D thumbnail;
        public abstract string Identifier { get; }

        private string _title;

        public string title
        {
            get => _title;
            set
            {
                var previous = _title;
                _title = value;

                // Rename rules, traced: null to "Bob" raises nothing, "Bob" to "Ann" raises "Ann",
                // and "Ann" to "Ann" raises nothing. "Ann" to "" raises "", and "" to "Bo" raises
                // nothing because the previous title was empty. A title set in an object
                // initializer therefore raises no event.
                if (!string.IsNullOrEmpty(previous) && previous != _title)
                {
                    TitleChanged?.Invoke(_title);
                }
            }
        }
    }
}
