/*
 * Keeps files on disk under Unity's persistent data path, giving each user's files a subfolder
 * named after the encrypted organization. The user overloads turn a cache file name into a
 * relative path through GetCachePathForUser and then call the path-based store methods. Text can
 * be encrypted before writing, and text reads always decrypt. Store, read and delete calls do
 * nothing on WebGL, and they log failures instead of throwing: reads then return an empty string
 * or null. The static methods clear an organization's folder, keeping the license file, or remove
 * the license file from the cache root.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Echo.Shared.Api;
using UnityEngine;

namespace Echo
{
    /// <summary>
    /// Every relative path used here is resolved against cacheDirectory, so the same relative path
    /// always points to the same file.
    /// </summary>
    public class CacheSystem : EchoSystem
    {
        /// <summary>
        /// This is set once per instance, so the platform check is not repeated on each call.
        /// </summary>
        private readonly bool _cacheEnabled = Application.platform != RuntimePlatform.WebGLPlayer;
        
        public static string cacheDirectory => Application.persistentDataPath;

        /// <summary>
        /// Unlike the store and read methods, this does not check _cacheEnabled, so on WebGL it
        /// still looks at disk.
        /// </summary>
        public bool FileExists(UserInOrganization user, string cacheFileName)
        {
            var path = GetCachePathForUser(user, cacheFileName);
            string filePath = Path.Combine(cacheDirectory, path);
            bool exists = File.Exists(filePath);
            
            return exists;
        }

        /// <summary>
        /// This works the same way as FileExists but tests for a folder, for callers whose cache
        /// name is a whole subfolder.
        /// </summary>
        public bool FolderExists(UserInOrganization user, string cacheFolderName)
        {
            var path = GetCachePathForUser(user, cacheFolderName);
            string filePath = Path.Combine(cacheDirectory, path);
            bool exists = Directory.Exists(filePath); // Notice we're using Directory.Exists here
            
            return exists;
        }

        /// <summary>
        /// The result is relative, not absolute: organization "x" and path "a/b.json" give
        /// EncryptPath("x")/a/b.json, and callers add cacheDirectory themselves.
        /// </summary>
        public string GetCachePathForUser(UserInOrganization user, string path)
        {
            // Path.Combine on a one-element array returns that element unchanged, so combined is
            // just the encrypted organization folder name.
            var params_ = new[] { EncryptionUtility.EncryptPath(user.organization)};
            var combined = Path.Combine(params_);
            return Path.Combine(combined, path);
        }

        /// <summary>
        /// There is no try/catch here, so a missing user folder makes Directory.GetFiles throw to
        /// the caller.
        /// </summary>
        public string[] GetCacheFileNamesForUser(UserInOrganization user, string path)
        {
            var cachePath = GetCachePathForUser(user, path);
            // Files with the ".etag" extension are left out, so a folder holding "data.json" and
            // "data.etag" yields only the first.
            var filePaths = Directory.GetFiles(Path.Combine(cacheDirectory, cachePath)).Where(filePath => Path.GetExtension(filePath) != ".etag").ToArray();
            
            // Directory.GetFiles returns full paths; they are reduced to bare file names so that
            // callers can pass them back into the user-relative methods.
            return filePaths.Length == 0 ? filePaths : filePaths.Select(Path.GetFileName).ToArray();
        }

        public void StoreTextToCache(UserInOrganization user, string text, string cacheFileName, bool encrypt = true)
        {
            var cachePath = GetCachePathForUser(user, cacheFileName);
            // This passes a relative path, which the path-based overload then joins with
            // cacheDirectory.
            StoreTextToCache(text, cachePath, encrypt);
        }
        
        public void StoreBytesToCache(UserInOrganization user, byte[] bytes, string cacheFileName)
        {
            var cachePath = GetCachePathForUser(user, cacheFileName);
            StoreBytesToCache(bytes, cachePath);
        }

        public void StoreTextToCache(string text, string cacheFileName, bool encrypt = true)
        {
            try
            {
                // This check sits inside the try, so on WebGL the call returns before any disk
                // access or logging.
                if (!_cacheEnabled) return;
                
                string filePath = Path.Combine(cacheDirectory, cacheFileName);
                // The relative path can contain the organization subfolder, so the parent
                // directory is created first and File.WriteAllText does not fail on a first write.
                var directoryPath = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }
                Debug.Log($"[CacheSystem] Writing to: {filePath}");
                
                // When encrypt keeps its default of true, ReadTextFromCache's DecryptString
                // reverses this step.
                var fileContents = encrypt ? EncryptionUtility.EncryptString(text) : text;
                // File.WriteAllText replaces an existing file, so storing under the same name
                // overwrites the previous contents.
                File.WriteAllText(filePath, fileContents);
            }
            catch (Exception e)
            {
                Debug.Log($"[CacheSystem] StoreJsonToCache error: {e.Message}");
            }
        }
        
        public void StoreBytesToCache(byte[] bytes, string cacheFileName)
        {
            try
            {
                if (!_cacheEnabled) return;
                
                string filePath = Path.Combine(cacheDirectory, cacheFileName);
                var directoryPath = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }
                Debug.Log($"[CacheSystem] Writing to: {filePath}");
                
                // Bytes are written as given, with no encryption, which matches ReadBytesFromCache
                // returning the raw bytes.
                File.WriteAllBytes(filePath, bytes);
            }
            catch (Exception e)
            {
                Debug.Log($"[CacheSystem] StoreJsonToCache error: {e.Message}");
            }
        }
        
        public string ReadTextFromCache(string cacheFileName)
        {
            try
            {
                // On WebGL this returns the same empty string as a failed read, so callers cannot
                // tell the two cases apart.
                if (!_cacheEnabled) return string.Empty;
                string filePath = Path.Combine(cacheDirectory, cacheFileName);
                
                Debug.Log($"[CacheSystem] Reading text from: {filePath}");
                // A missing file throws FileNotFoundException, which the catch below turns into
                // string.Empty.
                string text = File.ReadAllText(filePath);
                return EncryptionUtility.DecryptString(text);
            }
            catch (Exception e)
            {
                Debug.Log($"[CacheSystem] ReadTextFromCache error: {e.Message}");
                return string.Empty;
            }
        }
        
        public async Task<string> ReadTextFromCacheAsync(string cacheFileName)
        {
            try
            {
                if (!_cacheEnabled) return string.Empty;
                
                string filePath = Path.Combine(cacheDirectory, cacheFileName);
                Debug.Log($"[CacheSystem] Reading text from: {filePath}");
                // Exceptions raised while awaiting are caught by the same try, so this async
                // version fails the same way as the synchronous one.
                var text = await File.ReadAllTextAsync(filePath);
                return EncryptionUtility.DecryptString(text);
            }
            catch (Exception e)
            {
                Debug.Log($"[CacheSystem] ReadTextFromCache error: {e.Message}");
                return string.Empty;
            }
        }
        
        public byte[] ReadBytesFromCache(string cacheFileName)
        {
            try
            {
                // The byte readers report both a disabled cache and a failed read with null, not
                // with an empty array.
                if (!_cacheEnabled) return null;
                
                string filePath = Path.Combine(cacheDirectory, cacheFileName);
                Debug.Log($"[CacheSystem] Reading bytes from: {filePath}");
                return File.ReadAllBytes(filePath);
            }
            catch (Exception e)
            {
                Debug.Log($"[CacheSystem] ReadBytesFromCache error: {e.Message}");
                return null;
            }
        }
        
        public async Task<byte[]> ReadBytesFromCacheAsync(string cacheFileName)
        {
            try
            {
                if (!_cacheEnabled) return null;
                
                string filePath = Path.Combine(cacheDirectory, cacheFileName);
                Debug.Log($"[CacheSystem] Reading bytes from: {filePath}");
                return await File.ReadAllBytesAsync(filePath);
            }
            catch (Exception e)
            {
                Debug.Log($"[CacheSystem] ReadBytesFromCache error: {e.Message}");
                return null;
            }
        }

        public void DeleteCacheFile(string cacheFileName)
        {
            try
            {
                if (!_cacheEnabled) return;
                
                string filePath = Path.Combine(cacheDirectory, cacheFileName);
                // A missing file is skipped silently, so deleting a name twice does nothing on the
                // second call.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception e)
            {
                Debug.Log($"[CacheSystem] DeleteCache error: {e.Message}");
            }
        }

        /// <summary>
        /// Deletes the cached data of the given organisation, keeping the license file
        /// </summary>
        /// <param name="organization"></param>
        public static void DeleteOrganisationCache(string organization)
        {
            // This builds the same encrypted folder name that GetCachePathForUser uses, so all
            // files written through the user overloads for this organization live under it.
            string encryptedOrganization = EncryptionUtility.EncryptPath(organization);
            string directory = Path.Combine(cacheDirectory, encryptedOrganization);

            if (!Directory.Exists(directory)) return;

            // This lookup sits outside the try, so exceptions it raises are not caught here.
            string fileName = EchoApp.GetSharedSystem<LicenseSystem>(false).GetCacheFileName();

            try
            {
                foreach (var filePath in Directory.GetFiles(directory))
                {
                    // Any top-level file whose path ends with the license file name is kept, and
                    // every other file is deleted.
                    if (filePath.EndsWith(fileName)) continue;
                    
                    File.Delete(filePath);
                }

                // Subfolders are removed recursively, together with all their contents.
                foreach (var subDirectory in Directory.GetDirectories(directory))
                {
                    Directory.Delete(subDirectory, true);
                }
                Debug.Log($"Deleted cache for organisation: {organization}");
            }
            catch (IOException)
            {
                // On an I/O error the whole organization folder, the license file included, is
                // deleted recursively.
                Directory.Delete(directory, true);
            }
            catch (UnauthorizedAccessException unauthorizedAccessException)
            {
                // An access-denied error is only logged, so whatever was already deleted stays
                // deleted and the rest stays on disk.
                Debug.LogError($"[CacheSystem] ClearCacheForUserOrganisation: Access denied to {directory}, {unauthorizedAccessException.Message}");
            }
        }
        
        /// <summary>
        /// Unlike DeleteOrganisationCache, this looks for the license file directly under
        /// cacheDirectory, not inside an organization folder.
        /// </summary>
        public static void DeleteLicenseCache()
        {
            var licenseCallbackHandler = EchoApp.GetSharedSystem<LicenseSystem>(false);
            // If the license system is missing, nothing is deleted and only a warning is logged.
            if (licenseCallbackHandler == null)
            {
                Debug.LogWarning("[LicenseSystem] LicenseSystem is not available.");
                return;
            }
            if (!Directory.Exists(cacheDirectory))
                return;
            
            // delete license file as a workaround
            string fileName = licenseCallbackHandler.GetCacheFileName();
            
            string path = Path.Combine(cacheDirectory, fileName);
            if (File.Exists(path))
            {
                File.Delete(path);
                Debug.Log($"Successfully deleted license cache file: {path}");
            }
        }
    }
}
