// Stand-in for UnityEngine.Localization.Settings: the available and selected locales, the initialization operation and the string database over in-memory string tables.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization.Settings
{
    public interface ILocalesProvider
    {
        List<Locale> Locales { get; }

        Locale GetLocale(LocaleIdentifier id);

        void AddLocale(Locale locale);

        bool RemoveLocale(Locale locale);
    }

    public class LocalesProvider : ILocalesProvider
    {
        private readonly List<Locale> _locales = new List<Locale>();

        public List<Locale> Locales => _locales;

        public Locale GetLocale(LocaleIdentifier id) => _locales.FirstOrDefault(l => l.Identifier == id);

        public void AddLocale(Locale locale)
        {
            if (locale != null && GetLocale(locale.Identifier) == null)
            {
                _locales.Add(locale);
            }
        }

        public bool RemoveLocale(Locale locale) => _locales.Remove(locale);
    }

    public class LocalizedStringDatabase
    {
        private readonly Dictionary<(string table, string locale), StringTable> _tables = new Dictionary<(string, string), StringTable>();
        private readonly HashSet<string> _reportedMissing = new HashSet<string>();

        internal void Clear()
        {
            _tables.Clear();
            _reportedMissing.Clear();
        }

        /// <summary>The table of the collection for the locale (the selected one when null); null when there is none.</summary>
        public StringTable GetTable(TableReference tableReference, Locale locale = null)
        {
            locale ??= LocalizationSettings.SelectedLocale;
            if (locale == null)
            {
                return null;
            }

            return _tables.TryGetValue(Key(tableReference.TableCollectionName, locale.Identifier), out StringTable table) ? table : null;
        }

        public string GetLocalizedString(TableReference tableReference, TableEntryReference tableEntryReference, Locale locale = null)
        {
            StringTableEntry entry = GetTable(tableReference, locale)?.GetEntry(tableEntryReference.ReferenceType == TableEntryReference.Type.Id
                ? tableEntryReference.KeyId.ToString() : tableEntryReference.Key);
            if (entry != null)
            {
                return entry.GetLocalizedString();
            }

            string key = tableEntryReference.ReferenceType == TableEntryReference.Type.Id ? tableEntryReference.KeyId.ToString() : tableEntryReference.Key;
            string missing = $"No translation found for '{key}' in {tableReference.TableCollectionName}";
            locale ??= LocalizationSettings.SelectedLocale;
            if (_reportedMissing.Add($"{missing}/{locale?.Identifier.Code}"))
            {
                Debug.LogWarning($"{missing} ({locale?.Identifier.Code ?? "no locale"})");
            }

            return missing;
        }

        /// <summary>Done at once when localization is initialized; otherwise done when its initialization operation completes.</summary>
        public AsyncOperationHandle<string> GetLocalizedStringAsync(TableReference tableReference, TableEntryReference tableEntryReference, Locale locale = null)
            => LocalizationSettings.WhenInitialized(() => GetLocalizedString(tableReference, tableEntryReference, locale));

        internal StringTable GetOrCreateTable(string tableCollectionName, LocaleIdentifier localeIdentifier)
        {
            var key = Key(tableCollectionName, localeIdentifier);
            if (!_tables.TryGetValue(key, out StringTable table))
            {
                table = new StringTable(tableCollectionName, localeIdentifier);
                _tables[key] = table;
            }

            return table;
        }

        private static (string, string) Key(string table, LocaleIdentifier locale) => (table ?? "", locale.Code.ToLowerInvariant());
    }

    public class LocalizationSettings : ScriptableObject
    {
        private static readonly LocalizationSettings _instance = new LocalizationSettings { name = "LocalizationSettings" };
        private static readonly LocalesProvider _availableLocales = new LocalesProvider();
        private static readonly LocalizedStringDatabase _stringDatabase = new LocalizedStringDatabase();
        private static Locale _selectedLocale;
        private static ResourceOperation<LocalizationSettings> _initialization;

        public static event Action<Locale> SelectedLocaleChanged;

        /// <summary>A new player run starts without the locales and tables a run registered.</summary>
        internal static void Reset()
        {
            _availableLocales.Locales.Clear();
            _stringDatabase.Clear();
            _selectedLocale = null;
            _initialization = null;
        }

        /// <summary>True once the project's locales are registered (as the project's Localization settings asset would hold them).</summary>
        public static bool HasSettings => _availableLocales.Locales.Count > 0;

        public static ILocalesProvider AvailableLocales => _availableLocales;

        public static LocalizedStringDatabase StringDatabase => _stringDatabase;

        /// <summary>The selected locale; until one is set, the first available locale (the project's default).</summary>
        public static Locale SelectedLocale
        {
            get => _selectedLocale ?? _availableLocales.Locales.FirstOrDefault();
            set
            {
                if (ReferenceEquals(value, SelectedLocale))
                {
                    _selectedLocale = value;
                    return;
                }

                _selectedLocale = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        /// <summary>Starts on first use and completes on a later frame, as the preloading of the tables would.</summary>
        public static AsyncOperationHandle<LocalizationSettings> InitializationOperation
        {
            get
            {
                if (_initialization == null)
                {
                    var operation = new ResourceOperation<LocalizationSettings> { DebugName = "Localization Settings Initialization" };
                    _initialization = operation;
                    EngineLoop.Schedule(() => operation.Succeed(_instance));
                }

                return new AsyncOperationHandle<LocalizationSettings>(_initialization);
            }
        }

        /// <summary>Stand-in only: sets the entry's text for the locale code in the string table, as the project's string table collections hold it.</summary>
        public static void AddStringEntry(string table, string key, string localeCode, string value)
            => _stringDatabase.GetOrCreateTable(table, new LocaleIdentifier(localeCode)).AddEntry(key, value);

        internal static AsyncOperationHandle<string> WhenInitialized(Func<string> resolve)
        {
            AsyncOperationHandle<LocalizationSettings> initialization = InitializationOperation;
            var operation = new ResourceOperation<string> { DebugName = "Localized String" };
            if (initialization.IsDone)
            {
                operation.Succeed(resolve());
            }
            else
            {
                initialization.Completed += _ => operation.Succeed(resolve());
            }

            return new AsyncOperationHandle<string>(operation);
        }
    }
}
