// Stand-in for UnityEngine.Localization.Tables: references to a table collection and an entry, and string tables (one per collection and locale) held in memory.
using System;
using System.Collections.Generic;

namespace UnityEngine.Localization.Tables
{
    [Serializable]
    public struct TableReference : IEquatable<TableReference>
    {
        public enum Type
        {
            Empty,
            Name
        }

        [SerializeField] private string m_TableCollectionName;

        public TableReference(string tableCollectionName) => m_TableCollectionName = tableCollectionName ?? "";

        public Type ReferenceType => string.IsNullOrEmpty(m_TableCollectionName) ? Type.Empty : Type.Name;

        public string TableCollectionName => m_TableCollectionName ?? "";

        public static implicit operator TableReference(string tableCollectionName) => new TableReference(tableCollectionName);

        public bool Equals(TableReference other) => TableCollectionName == other.TableCollectionName;

        public override bool Equals(object obj) => obj is TableReference other && Equals(other);

        public override int GetHashCode() => TableCollectionName.GetHashCode();

        public override string ToString() => ReferenceType == Type.Empty ? "TableReference(Empty)" : $"TableReference({TableCollectionName})";
    }

    [Serializable]
    public struct TableEntryReference : IEquatable<TableEntryReference>
    {
        public enum Type
        {
            Empty,
            Name,
            Id
        }

        [SerializeField] private string m_Key;
        [SerializeField] private long m_KeyId;

        public TableEntryReference(string key)
        {
            m_Key = key ?? "";
            m_KeyId = 0;
        }

        public TableEntryReference(long keyId)
        {
            m_Key = "";
            m_KeyId = keyId;
        }

        public Type ReferenceType => !string.IsNullOrEmpty(m_Key) ? Type.Name : m_KeyId != 0 ? Type.Id : Type.Empty;

        public string Key => m_Key ?? "";

        public long KeyId => m_KeyId;

        public static implicit operator TableEntryReference(string key) => new TableEntryReference(key);

        public static implicit operator TableEntryReference(long keyId) => new TableEntryReference(keyId);

        public bool Equals(TableEntryReference other) => Key == other.Key && KeyId == other.KeyId;

        public override bool Equals(object obj) => obj is TableEntryReference other && Equals(other);

        public override int GetHashCode() => Key.GetHashCode() ^ KeyId.GetHashCode();

        public override string ToString()
        {
            switch (ReferenceType)
            {
                case Type.Name:
                    return $"TableEntryReference({Key})";
                case Type.Id:
                    return $"TableEntryReference({KeyId})";
                default:
                    return "TableEntryReference(Empty)";
            }
        }
    }

    public class StringTableEntry
    {
        internal StringTableEntry(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }

        public string Value { get; set; }

        public string GetLocalizedString() => Value;
    }

    public class StringTable : ScriptableObject
    {
        private readonly Dictionary<string, StringTableEntry> _entries = new Dictionary<string, StringTableEntry>();

        internal StringTable(string tableCollectionName, LocaleIdentifier localeIdentifier)
        {
            TableCollectionName = tableCollectionName;
            LocaleIdentifier = localeIdentifier;
            name = $"{tableCollectionName}_{localeIdentifier.Code}";
        }

        public string TableCollectionName { get; }

        public LocaleIdentifier LocaleIdentifier { get; }

        public StringTableEntry GetEntry(string key) => key != null && _entries.TryGetValue(key, out StringTableEntry entry) ? entry : null;

        public StringTableEntry AddEntry(string key, string localized)
        {
            if (_entries.TryGetValue(key, out StringTableEntry entry))
            {
                entry.Value = localized;
                return entry;
            }

            entry = new StringTableEntry(key, localized);
            _entries[key] = entry;
            return entry;
        }
    }
}
