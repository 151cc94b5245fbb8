// Stand-in for UnityEngine.Localization's LocalizedString and LocalizedStringTable: references into the in-memory string tables, resolved for the selected (or overriding) locale.
using System;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization
{
    [Serializable]
    public class LocalizedString
    {
        public delegate void ChangeHandler(string value);

        [SerializeField] private TableReference m_TableReference;
        [SerializeField] private TableEntryReference m_TableEntryReference;
        private ChangeHandler _stringChanged;
        private Locale _localeOverride;

        public LocalizedString()
        {
        }

        public LocalizedString(TableReference tableReference, TableEntryReference entryReference)
        {
            m_TableReference = tableReference;
            m_TableEntryReference = entryReference;
        }

        public TableReference TableReference
        {
            get => m_TableReference;
            set
            {
                m_TableReference = value;
                RefreshString();
            }
        }

        public TableEntryReference TableEntryReference
        {
            get => m_TableEntryReference;
            set
            {
                m_TableEntryReference = value;
                RefreshString();
            }
        }

        public bool IsEmpty => m_TableReference.ReferenceType == TableReference.Type.Empty || m_TableEntryReference.ReferenceType == TableEntryReference.Type.Empty;

        /// <summary>The locale to use instead of the selected one; null follows the selected locale.</summary>
        public Locale LocaleOverride
        {
            get => _localeOverride;
            set
            {
                _localeOverride = value;
                RefreshString();
            }
        }

        /// <summary>Called with the current text when a handler is added, and again whenever the locale or the reference changes (not while the reference is empty).</summary>
        public event ChangeHandler StringChanged
        {
            add
            {
                if (_stringChanged == null)
                {
                    LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
                }

                _stringChanged += value;
                if (!IsEmpty)
                {
                    value(GetLocalizedString());
                }
            }
            remove
            {
                _stringChanged -= value;
                if (_stringChanged == null)
                {
                    LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
                }
            }
        }

        public string GetLocalizedString() => LocalizationSettings.StringDatabase.GetLocalizedString(m_TableReference, m_TableEntryReference, _localeOverride);

        public AsyncOperationHandle<string> GetLocalizedStringAsync() => LocalizationSettings.WhenInitialized(GetLocalizedString);

        public void SetReference(TableReference table, TableEntryReference entry)
        {
            m_TableReference = table;
            m_TableEntryReference = entry;
            RefreshString();
        }

        /// <summary>Raises StringChanged with the current text; false when nothing listens or the reference is empty.</summary>
        public bool RefreshString()
        {
            if (_stringChanged == null || IsEmpty)
            {
                return false;
            }

            _stringChanged(GetLocalizedString());
            return true;
        }

        public override string ToString() => $"{m_TableReference}/{m_TableEntryReference}";

        private void OnSelectedLocaleChanged(Locale locale)
        {
            if (_localeOverride == null)
            {
                RefreshString();
            }
        }
    }

    [Serializable]
    public class LocalizedStringTable
    {
        [SerializeField] private TableReference m_TableReference;

        public LocalizedStringTable()
        {
        }

        public LocalizedStringTable(TableReference tableReference) => m_TableReference = tableReference;

        public TableReference TableReference
        {
            get => m_TableReference;
            set => m_TableReference = value;
        }

        public bool IsEmpty => m_TableReference.ReferenceType == TableReference.Type.Empty;

        /// <summary>The table for the selected locale; null when the collection has no table for it.</summary>
        public StringTable GetTable() => LocalizationSettings.StringDatabase.GetTable(m_TableReference);
    }
}
