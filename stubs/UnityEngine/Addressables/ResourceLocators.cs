// Stand-in for UnityEngine.AddressableAssets.ResourceLocators: a locator maps addresses to the assets or scenes they load (one per content catalog).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        string LocatorId { get; }

        IEnumerable<object> Keys { get; }
    }

    /// <summary>What an address loads: a scene of its name, or an asset made for the requested type.</summary>
    internal sealed class AddressEntry
    {
        public string Key;
        public bool IsScene;
        public Func<Type, object> LoadAsset;

        /// <summary>Bytes still to download before the entry can load (its bundle size until it is cached).</summary>
        public long DownloadSize;
    }

    public class ResourceLocationMap : IResourceLocator
    {
        private readonly Dictionary<string, AddressEntry> _entries = new Dictionary<string, AddressEntry>();

        public ResourceLocationMap(string id) => LocatorId = id;

        public string LocatorId { get; }

        public IEnumerable<object> Keys => _entries.Keys.Cast<object>().ToList();

        internal IEnumerable<AddressEntry> Entries => _entries.Values;

        internal void Add(AddressEntry entry) => _entries[entry.Key] = entry;

        internal void Clear() => _entries.Clear();

        internal bool Remove(string key) => _entries.Remove(key);

        internal bool TryGet(string key, out AddressEntry entry) => _entries.TryGetValue(key, out entry);
    }
}
