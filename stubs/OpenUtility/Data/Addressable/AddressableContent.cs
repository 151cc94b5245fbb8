// Stand-in for OpenUtility.Data.Addressable.AddressableContent: questions about the loaded catalogs and the cache folder of downloaded content.
using System.Linq;

namespace OpenUtility.Data.Addressable
{
    public static class AddressableContent
    {
        public static bool IsContentCatalogLoaded(string catalogPath) => AddressableContentManager.HasLoadedCatalog(catalogPath);

        public static bool IsContentInLoadedCatalog(string key) => AddressableContentManager.LoadedCatalogs.Any(c => c.Contains(key));

        /// <summary>True when content has been downloaded into the cache folder under Application.persistentDataPath.</summary>
        public static bool CacheExists() => ContentCache.Exists();

        /// <summary>Deletes the cache folder; the loaded catalogs' content has to be downloaded again.</summary>
        public static void DeleteCacheFiles()
        {
            ContentCache.Delete();
            AddressableContentManager.Reregister();
        }
    }
}
