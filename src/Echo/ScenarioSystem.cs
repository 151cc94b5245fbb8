/*
 * Keeps the app's in-memory lists of scenarios, scenario templates, scenario creation data and
 * playthrough data, and keeps them in step with a remote service reached through
 * AzureFunctionsRequest. Download routines fetch a list, decrypt the response with
 * EncryptionUtility.DecryptString and either replace the list whole or clear it and refill it.
 * Upload, delete and publish routines post one record through ScenarioRequestRoutine. On success
 * they change the matching local entry, so the lists match the server without a new download. The
 * scenario list alone can also be read from and written to a per-user file cache through
 * CacheSystem. Every request result is reported through the caller's callback and then through the
 * ScenarioRequestFinished event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Echo.Networking;
using Echo.Scenario;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Echo.Scenario.Progress;
using Echo.Shared;
using Echo.Shared.Api;
using UnityEngine;
using UnityEngine.Networking;
using OpenUtility.Data;

namespace Echo
{
    /// <summary>
    /// Most public entry points either start a coroutine themselves or return an IEnumerator the
    /// caller must run. The private lists stay null until something first fills them.
    /// </summary>
    public class ScenarioSystem : EchoSystem
    {
        // Scenarios
        private List<ScenarioData> _loadedScenarios;
        /// <summary>
        /// Holds creation data records, matched by scenarioIdentifier like the other lists. It is
        /// rebuilt by DownloadCreationDataRoutine and patched by the creation data upload and
        /// delete routines.
        /// </summary>
        private List<ScenarioCreationData> _loadedScenarioCreationData;
        /// <summary>
        /// Holds template records, kept apart from _loadedScenarios even though both hold
        /// ScenarioData. It is replaced whole by LoadScenarioTemplatesFromJson and patched by the
        /// template upload and delete routines.
        /// </summary>
        private List<ScenarioData> _loadedScenarioTemplates;
        /// <summary>
        /// Holds playthrough records and is set only by LoadPlayThroughDataFromJson after a
        /// download. No routine here adds to or removes from it.
        /// </summary>
        private List<PlayThroughData> _loadedPlayThroughData;

        /// <summary>
        /// Holds the last text read from the scenario cache file. LoadScenariosFromFileCache and
        /// its async version set it before parsing.
        /// </summary>
        private string _cachedScenariosJson;
        /// <summary>
        /// Holds the decrypted body of the last successful scenario list download.
        /// LoadAndSaveScenariosFromDownloadedJson reads it back, so that method only has content
        /// after DownloadScenariosRoutine has succeeded.
        /// </summary>
        private string _downloadedScenarioJson;
        private string _cachedTemplatesJson;
        /// <summary>
        /// Holds the decrypted body of the last successful template download, set just before
        /// LoadScenarioTemplatesFromJson parses it.
        /// </summary>
        private string _downloadedTemplatesJson;
        private string _cachedScenarioCreationDataJson;
        /// <summary>
        /// Holds the decrypted body of the last successful creation data download, set before it is
        /// parsed into _loadedScenarioCreationData.
        /// </summary>
        private string _downloadedScenarioCreationDataJson;
        private string _cachedPlayThroughDataJson;
        /// <summary>
        /// Holds the decrypted body of the last successful playthrough download, set before
        /// LoadPlayThroughDataFromJson parses it.
        /// </summary>
        private string _downloadedPlayThroughDataJson;

        // Scenario cache
        private const string SCENARIO_CACHE_FILE_NAME = "Scenario.cache";
        /// <summary>
        /// These are file names only. CacheSystem turns a name into a path per user, so each user
        /// gets their own copy.
        /// </summary>
        private const string TEMPLATE_CACHE_FILE_NAME = "ScenarioTemplate.cache";
        private const string CREATION_DATA_CACHE_FILE_NAME = "ScenarioCreationData.cache";

        /// <summary>
        /// Raised at the end of every ScenarioRequestRoutine run with the remote function name, the
        /// posted parameters and the outcome. It runs after the caller's callback, so the local
        /// list changes made in that callback are already in place.
        /// </summary>
        public event Action<string, JObject, RequestResult> ScenarioRequestFinished;

        /// <summary>
        /// Set only through SetSelectedScenario and RefreshSelectedScenario. It holds whatever
        /// reference or value was passed in, not an identifier.
        /// </summary>
        public ScenarioData SelectedScenario { get; private set; }

        /// <summary>
        /// False both before any load (null list) and after a load that produced no entries. It is
        /// also false for a while during DownloadScenariosRoutine, which clears the list before
        /// refilling it.
        /// </summary>
        public bool HasLoadedScenarios => _loadedScenarios != null && _loadedScenarios.Count > 0;

        #region Getters

        /// <summary>
        /// Returns a new array from List.ToArray, so callers can change the array without touching
        /// the internal list. When nothing is loaded yet it returns an empty array, not null. The
        /// three getters below follow the same rule.
        /// </summary>
        public ScenarioData[] GetLoadedScenarios()
        {
            if (_loadedScenarios == null)
                return Array.Empty<ScenarioData>();
            return _loadedScenarios.ToArray();
        }

        public PlayThroughData[] GetLoadedPlayThroughData()
        {
            if (_loadedPlayThroughData == null)
                return Array.Empty<PlayThroughData>();
            return _loadedPlayThroughData.ToArray();
        }

        public ScenarioData[] GetLoadedScenarioTemplates()
        {
            if (_loadedScenarioTemplates == null)
                return Array.Empty<ScenarioData>();
            return _loadedScenarioTemplates.ToArray();
        }

        public ScenarioCreationData[] GetLoadedScenarioCreationData()
        {
            if (_loadedScenarioCreationData == null)
                return Array.Empty<ScenarioCreationData>();
            return _loadedScenarioCreationData.ToArray();
        }

        #endregion

        #region Selections

        /// <summary>
        /// Does no lookup or check, so any ScenarioData can be selected, including one that is not
        /// in _loadedScenarios.
        /// </summary>
        public void SetSelectedScenario(ScenarioData scenarioData)
        {
            SelectedScenario = scenarioData;
        }

        #endregion

        #region Local Data Management

        /// <summary>
        /// Creates the list on first use. It appends without checking for an existing identifier,
        /// so the same identifier can appear twice. The upload routines do that check themselves
        /// before calling this.
        /// </summary>
        public void AddLocalScenarioData(ScenarioData scenarioData)
        {
            if (_loadedScenarios == null)
                _loadedScenarios = new List<ScenarioData>();
            _loadedScenarios.Add(scenarioData);
        }

        /// <summary>
        /// Private because only UploadTemplateRoutine adds templates. Like AddLocalScenarioData, it
        /// creates the list lazily and appends without checking for duplicates.
        /// </summary>
        private void AddLocalTemplateData(ScenarioData scenarioData)
        {
            if (_loadedScenarioTemplates == null)
                _loadedScenarioTemplates = new List<ScenarioData>();
            _loadedScenarioTemplates.Add(scenarioData);
        }

        /// <summary>
        /// Called by UploadCreationDataRoutine when no entry with the same identifier exists. It
        /// creates the list lazily and appends.
        /// </summary>
        public void AddLocalScenarioCreationData(ScenarioCreationData scenarioCreationData)
        {
            if (_loadedScenarioCreationData == null)
                _loadedScenarioCreationData = new List<ScenarioCreationData>();
            _loadedScenarioCreationData.Add(scenarioCreationData);
        }

        /// <summary>
        /// Unlike the Add methods, this does not create the list, so _loadedScenarios must already
        /// exist. Only the first entry with a matching identifier is removed. A missing identifier
        /// only logs a warning, so calling it twice for one identifier is harmless.
        /// </summary>
        public void RemoveLocalScenario(string scenarioIdentifier)
        {
            int index = _loadedScenarios.FindIndex(d => d.scenarioIdentifier == scenarioIdentifier);
            if (index == -1)
            {
                Debug.LogWarning(
                    $"[ScenarioSystem] Could not find scenario with identifier {scenarioIdentifier} to remove.");
                return;
            }

            _loadedScenarios.RemoveAt(index);
        }

        /// <summary>
        /// Same rules as RemoveLocalScenario, applied to the template list: the list must exist,
        /// the first match is removed, and a miss logs a warning.
        /// </summary>
        public void RemoveLocalTemplate(string scenarioIdentifier)
        {
            int index = _loadedScenarioTemplates.FindIndex(d => d.scenarioIdentifier == scenarioIdentifier);
            if (index == -1)
            {
                Debug.LogWarning(
                    $"[ScenarioSystem] Could not find scenario template with identifier {scenarioIdentifier} to remove.");
                return;
            }

            _loadedScenarioTemplates.RemoveAt(index);
        }

        /// <summary>
        /// Same rules as RemoveLocalScenario, applied to creation data. It is called from
        /// DeleteCreationDataRoutine once the server confirms the delete.
        /// </summary>
        public void RemoveLocalScenarioCreationData(string scenarioIdentifier)
        {
            int index = _loadedScenarioCreationData.FindIndex(d => d.scenarioIdentifier == scenarioIdentifier);
            if (index == -1)
            {
                Debug.LogWarning(
                    $"[ScenarioSystem] Could not find scenario creation data with identifier {scenarioIdentifier} to remove.");
                return;
            }

            _loadedScenarioCreationData.RemoveAt(index);
        }

        /// <summary>
        /// Replaces the first entry whose identifier matches scenarioData's. It never adds, so a
        /// scenario that is not loaded yet is only reported as a warning. Use AddLocalScenarioData
        /// or the upload routine's upsert for new records.
        /// </summary>
        public void UpdateLocalScenario(ScenarioData scenarioData)
        {
            int index = _loadedScenarios.FindIndex(d => d.scenarioIdentifier == scenarioData.scenarioIdentifier);
            if (index == -1)
            {
                Debug.LogWarning(
                    $"[ScenarioSystem] Could not find scenario with identifier {scenarioData.scenarioIdentifier} to update.");
                return;
            }

            _loadedScenarios[index] = scenarioData;
        }

        /// <summary>
        /// Looks the current selection's identifier up again, so that after a list reload or an
        /// upload replaces the entry, the selection points at the current one. A selection must
        /// exist. If the identifier is no longer loaded, the selection becomes default.
        /// </summary>
        public void RefreshSelectedScenario()
        {
            SelectedScenario = GetScenarioByIdentifier(SelectedScenario.scenarioIdentifier);
        }

        /// <summary>
        /// Linear scan that returns the first match, so with duplicate identifiers the earliest
        /// entry wins. Both the no-list case and the no-match case return default, so callers
        /// cannot tell them apart.
        /// </summary>
        public ScenarioData GetScenarioByIdentifier(string scenarioIdentifier)
        {
            // Guard against no scenarios loaded
            if (_loadedScenarios == null)
            {
                return default;
            }

            for (var i = 0; i < _loadedScenarios.Count; i++)
            {
                if (_loadedScenarios[i].scenarioIdentifier == scenarioIdentifier)
                {
                    return _loadedScenarios[i];
                }
            }

            return default;
        }

        /// <summary>
        /// Matches on scenarioContent.meta.title, so every loaded entry must have content and meta
        /// set. Titles are compared exactly and case-sensitively with ==, and the first match wins.
        /// </summary>
        public ScenarioData GetScenarioByTitle(string scenarioTitle)
        {
            // Guard against no scenarios loaded
            if (_loadedScenarios == null)
            {
                return default;
            }

            for (var i = 0; i < _loadedScenarios.Count; i++)
            {
                if (_loadedScenarios[i].scenarioContent.meta.title == scenarioTitle)
                {
                    return _loadedScenarios[i];
                }
            }

            return default;
        }

        /// <summary>
        /// Same lookup as GetScenarioByIdentifier, but over the creation data list.
        /// </summary>
        public ScenarioCreationData GetCreationDataByIdentifier(string scenarioIdentifier)
        {
            // Guard against no scenarios loaded
            if (_loadedScenarioCreationData == null)
            {
                return default;
            }

            for (var i = 0; i < _loadedScenarioCreationData.Count; i++)
            {
                if (_loadedScenarioCreationData[i].scenarioIdentifier == scenarioIdentifier)
                {
                    return _loadedScenarioCreationData[i];
                }
            }

            return default;
        }

        /// <summary>
        /// Searches templates by their meta title, not by identifier. The first exact match is
        /// returned, or default if none matches or no templates are loaded.
        /// </summary>
        public ScenarioData GetTemplateByTitle(string templateTitle)
        {
            // Guard against no scenarios loaded
            if (_loadedScenarioTemplates == null)
            {
                return default;
            }

            for (var i = 0; i < _loadedScenarioTemplates.Count; i++)
            {
                if (_loadedScenarioTemplates[i].scenarioContent.meta.title == templateTitle)
                {
                    return _loadedScenarioTemplates[i];
                }
            }

            return default;
        }

        #endregion

        #region Downloads

        /// <summary>
        /// Starts the routine on this system and returns at once. Results arrive through callback
        /// as DataRequestUpdate values, which may come as the list is parsed rather than once at
        /// the end.
        /// </summary>
        public void DownloadScenarios(UserInOrganization user, ScenarioDownloadOptions options,
            Action<DataRequestUpdate<ScenarioData>> callback = null)
        {
            StartCoroutine(DownloadScenariosRoutine(user, options, callback));
        }

        /// <summary>
        /// Starts DownloadCreationDataRoutine, which reports through DataRequestUpdate like the
        /// scenario download.
        /// </summary>
        public void DownloadCreationData(UserInOrganization user,
            Action<DataRequestUpdate<ScenarioCreationData>> callback = null)
        {
            StartCoroutine(DownloadCreationDataRoutine(user, callback));
        }

        /// <summary>
        /// Starts DownloadTemplatesRoutine. Unlike the scenario download, the callback gets a
        /// single DataRequestResult holding the whole array.
        /// </summary>
        public void DownloadTemplates(UserInOrganization user,
            Action<DataRequestResult<ScenarioData[]>>
                callback = null)
        {
            StartCoroutine(DownloadTemplatesRoutine(user, callback));
        }

        /// <summary>
        /// Starts DownloadPlayThroughDataRoutine, which reports once with the full array or an
        /// error.
        /// </summary>
        public void DownloadPlayThroughData(UserInOrganization user,
            Action<DataRequestResult<PlayThroughData[]>> callback = null)
        {
            StartCoroutine(DownloadPlayThroughDataRoutine(user, callback));
        }

        /// <summary>
        /// Passes no callback, so the caller learns the outcome only from ScenarioRequestFinished
        /// (function name "DeleteScenario"). On success the entry is also removed from
        /// _loadedScenarios.
        /// </summary>
        public void DeleteScenario(UserInOrganization user, string scenarioIdentifier)
        {
            StartCoroutine(DeleteScenarioRoutine(user, scenarioIdentifier));
        }

        #endregion

        #region Cache Management

        /// <summary>
        /// Reads the user's scenario cache file synchronously, stores the text in
        /// _cachedScenariosJson and replaces _loadedScenarios with its contents. A missing file and
        /// an empty read both report the same error message, and in both cases the loaded list is
        /// left unchanged.
        /// </summary>
        public void LoadScenariosFromFileCache(UserInOrganization user,
            Action<DataRequestResult<ScenarioData[]>> callback)
        {
            CacheSystem cacheSystem = EchoApp.GetSharedSystem<CacheSystem>();
            if (!cacheSystem.FileExists(user, SCENARIO_CACHE_FILE_NAME))
            {
                Debug.Log("[ScenarioSystem] No scenario list in cache");
                callback?.Invoke(DataRequestResult<ScenarioData[]>.CreateError("No scenario list in cache"));
                return;
            }

            // The existence check above takes the user and file name, while the read below needs
            // the full path, so the path is resolved separately here.
            string cachePath = cacheSystem.GetCachePathForUser(user, SCENARIO_CACHE_FILE_NAME);
            string cachedText = cacheSystem.ReadTextFromCache(cachePath);

            // Sanity check
            if (string.IsNullOrEmpty(cachedText))
            {
                Debug.LogError("[ScenarioSystem] Failed to read scenario list from cache.");
                callback?.Invoke(DataRequestResult<ScenarioData[]>.CreateError("No scenario list in cache"));
                return;
            }

            Debug.Log("[ScenarioSystem] Successfully read cached scenario list");
            _cachedScenariosJson = cachedText;
            LoadScenariosFromJson(_cachedScenariosJson, callback);
        }

        /// <summary>
        /// Same steps as LoadScenariosFromFileCache, but the file read is awaited through
        /// ReadTextFromCacheAsync. The callback and the change to _loadedScenarios happen after
        /// that await completes.
        /// </summary>
        public async Task LoadScenariosFromFileCacheAsync(UserInOrganization user,
            Action<DataRequestResult<ScenarioData[]>> callback)
        {
            CacheSystem cacheSystem = EchoApp.GetSharedSystem<CacheSystem>();
            if (!cacheSystem.FileExists(user, SCENARIO_CACHE_FILE_NAME))
            {
                Debug.Log("[ScenarioSystem] No scenario list in cache");
                callback?.Invoke(DataRequestResult<ScenarioData[]>.CreateError("No scenario list in cache"));
                return;
            }

            string cachePath = cacheSystem.GetCachePathForUser(user, SCENARIO_CACHE_FILE_NAME);
            string cachedText = await cacheSystem.ReadTextFromCacheAsync(cachePath);

            // Sanity check
            if (string.IsNullOrEmpty(cachedText))
            {
                Debug.LogError("[ScenarioSystem] Failed to read scenario list from cache.");
                callback?.Invoke(DataRequestResult<ScenarioData[]>.CreateError("No scenario list in cache"));
                return;
            }

            Debug.Log("[ScenarioSystem] Successfully read cached scenario list");
            _cachedScenariosJson = cachedText;
            LoadScenariosFromJson(_cachedScenariosJson, callback);
        }

        /// <summary>
        /// Writes _downloadedScenarioJson to the user's scenario cache file and then parses the
        /// same text into _loadedScenarios. It is meant to follow a successful
        /// DownloadScenariosRoutine, which sets that field. No callback is passed, so nothing is
        /// reported.
        /// </summary>
        public void LoadAndSaveScenariosFromDownloadedJson(UserInOrganization user)
        {
            CacheSystem cacheSystem = EchoApp.GetSharedSystem<CacheSystem>();
            cacheSystem.StoreTextToCache(user, _downloadedScenarioJson, SCENARIO_CACHE_FILE_NAME, true);
            LoadScenariosFromJson(_downloadedScenarioJson);
        }

        #endregion

        #region Routines

        /// <summary>
        /// Sends the credential fields and the user's id as player_identifier through the data
        /// overload of AzureFunctionsRequest.Get. On failure only the callback is told and
        /// _loadedPlayThroughData keeps its old contents. On success the list is replaced whole.
        /// </summary>
        public IEnumerator DownloadPlayThroughDataRoutine(UserInOrganization user,
            Action<DataRequestResult<PlayThroughData[]>> callback = null)
        {
            var postData = new Dictionary<string, object>
            {
                ["database_name"] = user.database_name,
                ["database_password"] = user.database_password,
                ["database_user"] = user.database_user,
                ["database_environment"] = user.licensetype,
                ["player_identifier"] = user.id
            };

            using UnityWebRequest request = AzureFunctionsRequest.Get(user, postData, "GetPlayThroughData");
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("[ScenarioSystem] Failed retrieving playthrough data " + request.error);
                callback?.Invoke(DataRequestResult<PlayThroughData[]>.CreateError(request.error));
            }
            else
            {
                Debug.Log("[ScenarioSystem] Successfully downloaded playthrough data");
                // The response body is encrypted text and must be decrypted before it can be
                // parsed as JSON.
                _downloadedPlayThroughDataJson = EncryptionUtility.DecryptString(request.downloadHandler.text);
                LoadPlayThroughDataFromJson(_downloadedPlayThroughDataJson, callback);
            }
        }

        /// <summary>
        /// Fetches the template list with the user-only request overload. On success
        /// _loadedScenarioTemplates is replaced by a new list. On failure the old list stays and
        /// the error text goes to the callback.
        /// </summary>
        public IEnumerator DownloadTemplatesRoutine(UserInOrganization user,
            Action<DataRequestResult<ScenarioData[]>> callback = null)
        {
            using UnityWebRequest www = AzureFunctionsRequest.Get(user, "GetScenarioTemplateList");
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("[ScenarioSystem] Failed retrieving scenario template list " + www.error);
                callback?.Invoke(DataRequestResult<ScenarioData[]>.CreateError(www.error));
            }
            else
            {
                Debug.Log("[ScenarioSystem] Successfully downloaded scenario template list");
                _downloadedTemplatesJson = EncryptionUtility.DecryptString(www.downloadHandler.text);
                LoadScenarioTemplatesFromJson(_downloadedTemplatesJson, callback);
            }
        }

        /// <summary>
        /// options.publishedOnly picks between the two remote functions, for example true calls
        /// GetPublishedScenarioList. On failure _loadedScenarios is left untouched.
        /// </summary>
        public IEnumerator DownloadScenariosRoutine(UserInOrganization user, ScenarioDownloadOptions options,
            Action<DataRequestUpdate<ScenarioData>> callback = null)
        {
            string functionName = options.publishedOnly ? "GetPublishedScenarioList" : "GetScenarioList";

            using UnityWebRequest www = AzureFunctionsRequest.Get(user, functionName);
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("[ScenarioSystem] Failed retrieving scenario list " + www.error);
                callback?.Invoke(DataRequestUpdate<ScenarioData>.CreateError(www.error));
            }
            else
            {
                Debug.Log("[ScenarioSystem] Successfully downloaded scenario list");
                _downloadedScenarioJson = EncryptionUtility.DecryptString(www.downloadHandler.text);
                // The existing list is cleared rather than replaced, and the nested routine below
                // fills it in place. While that routine runs, readers see a partly filled list.
                if (_loadedScenarios == null)
                {
                    _loadedScenarios = new List<ScenarioData>();
                }
                else
                {
                    _loadedScenarios.Clear();
                }

                // Yielding the IEnumerator runs ScenarioJsonUtility's routine inside this
                // coroutine. This routine resumes only after it finishes, and that routine is also
                // responsible for calling callback.
                yield return ScenarioJsonUtility.GetScenarioListFromJsonRoutine(_downloadedScenarioJson, _loadedScenarios,
                    callback);
            }
        }

        /// <summary>
        /// Follows the same flow as DownloadScenariosRoutine for creation data: decrypt, clear or
        /// create the list, then fill it through the nested parsing routine, which receives the
        /// callback.
        /// </summary>
        public IEnumerator DownloadCreationDataRoutine(UserInOrganization user,
            Action<DataRequestUpdate<ScenarioCreationData>> callback = null)
        {
            using UnityWebRequest www = AzureFunctionsRequest.Get(user, "GetScenarioCreationDataList");
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("[ScenarioSystem] Failed retrieving scenario creation data " + www.error);
                callback?.Invoke(DataRequestUpdate<ScenarioCreationData>.CreateError(www.error));
            }
            else
            {
                Debug.Log("[ScenarioSystem] Successfully downloaded scenario creation data");
                _downloadedScenarioCreationDataJson = EncryptionUtility.DecryptString(www.downloadHandler.text);
                if (_loadedScenarioCreationData == null)
                {
                    _loadedScenarioCreationData = new List<ScenarioCreationData>();
                }
                else
                {
                    _loadedScenarioCreationData.Clear();
                }

                yield return ScenarioJsonUtility.GetScenarioListFromJsonRoutine(_downloadedScenarioCreationDataJson,
                    _loadedScenarioCreationData, callback);
            }
        }

        /// <summary>
        /// Builds the parameters when called and posts them from a local coroutine that captures
        /// them. It copies ScenarioRequestRoutine's handling but does not raise
        /// ScenarioRequestFinished, so only the callback sees the result.
        /// </summary>
        public void EmailStoredUserPlayThroughData(UserInOrganization user, string playThroughIdentifier,
            Action<RequestResult> callback = null)
        {
            var parameters = new JObject
            {
                ["database_name"] = user.database_name,
                ["database_user"] = user.database_user,
                ["database_password"] = user.database_password,
                ["database_environment"] = user.licensetype,
                ["username"] = user.name,
                ["email"] = user.email,
                ["player_identifier"] = user.id,
                ["playthrough_identifier"] = playThroughIdentifier
            };

            IEnumerator Routine()
            {
                using UnityWebRequest request = AzureFunctionsRequest.Post(user, parameters, "EmailPlayThroughData");
                yield return request.SendWebRequest();
                
                RequestResult result;
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("[ScenarioSystem] Failed request: " + request.url + ", text " + request.error);
                    result = RequestResult.CreateError(request.error);
                }
                else
                {
                    // On success the decrypted response body is only logged; the result carries no
                    // data from it.
                    Debug.Log("[ScenarioSystem] " + EncryptionUtility.DecryptString(request.downloadHandler.text));
                    result = RequestResult.CreateSuccess();
                }
                callback?.Invoke(result);
            }

            StartCoroutine(Routine());
        }

        /// <summary>
        /// Each extra (Key, Value) pair is written into the request after the fixed fields. A pair
        /// that reuses a fixed key, such as "dialogue_content", replaces that field's value. No
        /// callback is passed, so the result is seen only through ScenarioRequestFinished.
        /// </summary>
        public void UploadDialogue(UserInOrganization user, string playThroughIdentifier, string dialogueContent,
            params (string Key, object Value)[] options)
        {
            var parameters = new JObject
            {
                ["database_name"] = user.database_name,
                ["database_user"] = user.database_user,
                ["database_password"] = user.database_password,
                ["database_environment"] = user.licensetype,
                ["playthrough_identifier"] = playThroughIdentifier,
                ["dialogue_content"] = dialogueContent
            };

            foreach ((string key, object value) in options)
            {
                parameters[key] = new JValue(value);
            }

            StartCoroutine(ScenarioRequestRoutine(user, parameters, "UploadDialogueData", null));
        }

        /// <summary>
        /// playThroughContent is sent as a JSON string inside the JSON body, not as a nested
        /// object. LoadPlayThroughDataFromJson deserializes that string back on download. The local
        /// playthrough list is not updated by an upload.
        /// </summary>
        public void UploadPlayThrough(UserInOrganization user, PlayThroughData data,
            Action<RequestResult> callback = null)
        {
            var parameters = new JObject
            {
                ["database_name"] = user.database_name,
                ["database_user"] = user.database_user,
                ["database_password"] = user.database_password,
                ["database_environment"] = user.licensetype,
                ["playthrough_date"] = data.playThroughDate,
                ["player_identifier"] = data.playerIdentifier,
                ["playthrough_identifier"] = data.playThroughIdentifier,
                ["playthrough_content"] = JsonConvert.SerializeObject(data.playThroughContent)
            };
            StartCoroutine(ScenarioRequestRoutine(user, parameters, "UploadPlayThroughData", callback));
        }

        /// <summary>
        /// On success the uploaded record is upserted into _loadedScenarios: the entry with the
        /// same scenarioIdentifier is replaced, otherwise the record is appended. scenarioContent
        /// travels as a serialized string.
        /// </summary>
        public IEnumerator UploadScenarioRoutine(UserInOrganization user, ScenarioData data,
            Action<RequestResult> callback = null)
        {
            var parameters = new JObject
            {
                ["database_name"] = user.database_name,
                ["database_user"] = user.database_user,
                ["database_password"] = user.database_password,
                ["database_environment"] = user.licensetype,
                ["scenario_identifier"] = data.scenarioIdentifier,
                ["model_identifier"] = data.modelIdentifier,
                ["scenario_content"] = JsonConvert.SerializeObject(data.scenarioContent)
            };

            // The step added here runs ahead of the caller's callback. The caller then sees the
            // local list already updated. FindIndex is called on _loadedScenarios directly, so the
            // list must exist by the time the request succeeds.
            callback = callback.AddFirst(result =>
            {
                if (!result.success)
                    return;
                int index = _loadedScenarios.FindIndex(d => d.scenarioIdentifier == data.scenarioIdentifier);
                if (index == -1)
                {
                    AddLocalScenarioData(data);
                }
                else
                {
                    _loadedScenarios[index] = data;
                }
            });

            yield return ScenarioRequestRoutine(user, parameters, "UploadScenario", callback);
        }

        /// <summary>
        /// Same upsert flow as UploadScenarioRoutine, but against the template list and the
        /// UploadScenarioTemplate function.
        /// </summary>
        public IEnumerator UploadTemplateRoutine(UserInOrganization user, ScenarioData data,
            Action<RequestResult> callback = null)
        {
            var parameters = new JObject
            {
                ["database_name"] = user.database_name,
                ["database_user"] = user.database_user,
                ["database_password"] = user.database_password,
                ["database_environment"] = user.licensetype,
                ["scenario_identifier"] = data.scenarioIdentifier,
                ["model_identifier"] = data.modelIdentifier,
                ["scenario_content"] = JsonConvert.SerializeObject(data.scenarioContent)
            };

            callback = callback.AddFirst(result =>
            {
                if (!result.success)
                    return;
                int index = _loadedScenarioTemplates.FindIndex(d => d.scenarioIdentifier == data.scenarioIdentifier);
                if (index == -1)
                {
                    AddLocalTemplateData(data);
                }
                else
                {
                    _loadedScenarioTemplates[index] = data;
                }
            });

            yield return ScenarioRequestRoutine(user, parameters, "UploadScenarioTemplate", callback);
        }

        /// <summary>
        /// Posts creation data without a model_identifier, unlike scenarios and templates. On
        /// success the record replaces the entry with the same identifier or is appended.
        /// </summary>
        public IEnumerator UploadCreationDataRoutine(UserInOrganization user, ScenarioCreationData data,
            Action<RequestResult> callback = null)
        {
            var parameters = new JObject
            {
                ["database_name"] = user.database_name,
                ["database_user"] = user.database_user,
                ["database_password"] = user.database_password,
                ["database_environment"] = user.licensetype,
                ["scenario_identifier"] = data.scenarioIdentifier,
                ["scenario_content"] = JsonConvert.SerializeObject(data.scenarioContent)
            };

            callback = callback.AddFirst(result =>
            {
                if (!result.success)
                    return;
                int index = _loadedScenarioCreationData.FindIndex(d => d.scenarioIdentifier == data.scenarioIdentifier);
                if (index == -1)
                {
                    AddLocalScenarioCreationData(data);
                }
                else
                {
                    _loadedScenarioCreationData[index] = data;
                }
            });

            yield return ScenarioRequestRoutine(user, parameters, "UploadScenarioCreationData", callback);
        }

        /// <summary>
        /// The server delete goes first. The local entry is removed only if the request succeeds,
        /// so a failed request leaves the local list as it was.
        /// </summary>
        public IEnumerator DeleteScenarioRoutine(UserInOrganization user, string scenarioIdentifier,
            Action<RequestResult> callback = null)
        {
            var parameters = new JObject
            {
                ["database_name"] = user.database_name,
                ["database_user"] = user.database_user,
                ["database_password"] = user.database_password,
                ["database_environment"] = user.licensetype,
                ["scenario_identifier"] = scenarioIdentifier
            };

            callback = callback.AddFirst(result =>
            {
                if (!result.success)
                    return;
                RemoveLocalScenario(scenarioIdentifier);
            });

            yield return ScenarioRequestRoutine(user, parameters, "DeleteScenario", callback);
        }

        /// <summary>
        /// Removes the template locally only after a successful DeleteScenarioTemplate request. An
        /// identifier that is not loaded only logs a warning.
        /// </summary>
        public IEnumerator DeleteTemplateRoutine(UserInOrganization user, string scenarioIdentifier,
            Action<RequestResult> callback = null)
        {
            var parameters = new JObject
            {
                ["database_name"] = user.database_name,
                ["database_user"] = user.database_user,
                ["database_password"] = user.database_password,
                ["database_environment"] = user.licensetype,
                ["scenario_identifier"] = scenarioIdentifier
            };

            callback = callback.AddFirst(result =>
            {
                if (!result.success)
                    return;
                RemoveLocalTemplate(scenarioIdentifier);
            });

            yield return ScenarioRequestRoutine(user, parameters, "DeleteScenarioTemplate", callback);
        }

        /// <summary>
        /// Same delete flow for creation data, ending in RemoveLocalScenarioCreationData on
        /// success.
        /// </summary>
        public IEnumerator DeleteCreationDataRoutine(UserInOrganization user, string scenarioIdentifier,
            Action<RequestResult> callback = null)
        {
            var parameters = new JObject
            {
                ["database_name"] = user.database_name,
                ["database_user"] = user.database_user,
                ["database_password"] = user.database_password,
                ["database_environment"] = user.licensetype,
                ["scenario_identifier"] = scenarioIdentifier
            };

            callback = callback.AddFirst(result =>
            {
                if (!result.success)
                    return;
                RemoveLocalScenarioCreationData(scenarioIdentifier);
            });

            yield return ScenarioRequestRoutine(user, parameters, "DeleteScenarioCreationData", callback);
        }

        /// <summary>
        /// After a successful PublishScenario request, the loaded entry's published flag is set to
        /// true and written back through UpdateLocalScenario. If the scenario is not loaded, the
        /// server change still happens and the local list is left unchanged.
        /// </summary>
        public IEnumerator PublishRoutine(UserInOrganization user, string scenarioIdentifier,
            Action<RequestResult> callback = null)
        {
            var parameters = new JObject
            {
                ["database_name"] = user.database_name,
                ["database_user"] = user.database_user,
                ["database_password"] = user.database_password,
                ["database_environment"] = user.licensetype,
                ["scenario_identifier"] = scenarioIdentifier
            };

            callback = callback.AddFirst(result =>
            {
                if (!result.success)
                    return;
                int index = _loadedScenarios.FindIndex(d => d.scenarioIdentifier == scenarioIdentifier);
                if (index == -1)
                {
                    Debug.LogWarning($"[ScenarioSystem] Could not find scenario with identifier {scenarioIdentifier} to publish.");
                    return;
                }

                // The entry is read, changed and passed back through UpdateLocalScenario, which
                // writes it into the slot found by identifier.
                ScenarioData data = _loadedScenarios[index];
                data.published = true;
                UpdateLocalScenario(data);
            });

            yield return ScenarioRequestRoutine(user, parameters, "PublishScenario", callback);
        }

        /// <summary>
        /// Mirror of PublishRoutine: on success, published is set to false on the loaded entry with
        /// that identifier.
        /// </summary>
        public IEnumerator UnPublishRoutine(UserInOrganization user, string scenarioIdentifier,
            Action<RequestResult> callback = null)
        {
            var parameters = new JObject
            {
                ["database_name"] = user.database_name,
                ["database_user"] = user.database_user,
                ["database_password"] = user.database_password,
                ["database_environment"] = user.licensetype,
                ["scenario_identifier"] = scenarioIdentifier
            };

            callback = callback.AddFirst(result =>
            {
                if (!result.success)
                    return;
                int index = _loadedScenarios.FindIndex(d => d.scenarioIdentifier == scenarioIdentifier);
                if (index == -1)
                {
                    Debug.LogWarning($"[ScenarioSystem] Could not find scenario with identifier {scenarioIdentifier} to publish.");
                    return;
                }

                ScenarioData data = _loadedScenarios[index];
                data.published = false;
                UpdateLocalScenario(data);
            });

            yield return ScenarioRequestRoutine(user, parameters, "UnPublishScenario", callback);
        }

        /// <summary>
        /// Shared POST helper for every upload, delete and publish routine. Any result other than
        /// Success becomes an error result carrying request.error. On success the decrypted
        /// response is only logged. The callback runs first and ScenarioRequestFinished second, on
        /// both paths.
        /// </summary>
        private IEnumerator ScenarioRequestRoutine(UserInOrganization user, JObject parameters, string functionName,
            Action<RequestResult> callback)
        {
            using UnityWebRequest request = AzureFunctionsRequest.Post(user, parameters, functionName);
            yield return request.SendWebRequest();

            RequestResult result;
            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("[ScenarioSystem] Failed request: " + request.url + ", text " + request.error);
                result = RequestResult.CreateError(request.error);
            }
            else
            {
                Debug.Log("[ScenarioSystem] " + EncryptionUtility.DecryptString(request.downloadHandler.text));
                result = RequestResult.CreateSuccess();
            }

            callback?.Invoke(result);
            // The event receives the same JObject that was posted, so subscribers can read fields
            // such as scenario_identifier to tell which record the request was about.
            ScenarioRequestFinished?.Invoke(functionName, parameters, result);
        }

        #endregion

        #region Json

        /// <summary>
        /// Replaces _loadedScenarios with a new list sized to the parsed array, for example 12
        /// entries for a 12-item array. The callback gets the parsed array itself, not a copy of
        /// the list.
        /// </summary>
        private void LoadScenariosFromJson(string scenarioListJson,
            Action<DataRequestResult<ScenarioData[]>> callback = null)
        {
            ScenarioData[] scenarioListFromJson = ScenarioJsonUtility.GetScenarioListFromJson(scenarioListJson);
            _loadedScenarios = new List<ScenarioData>(scenarioListFromJson.Length);
            _loadedScenarios.AddRange(scenarioListFromJson);
            callback?.Invoke(DataRequestResult<ScenarioData[]>.CreateSuccess(scenarioListFromJson));
        }

        /// <summary>
        /// Each PlayThroughDataJson record is mapped to PlayThroughData. Its playThroughContent
        /// string is deserialized a second time, undoing the serialization done in
        /// UploadPlayThrough.
        /// </summary>
        private void LoadPlayThroughDataFromJson(string playthroughListJson,
            Action<DataRequestResult<PlayThroughData[]>> callback = null)
        {
            PlayThroughData[] listFromJson =
                ScenarioJsonUtility.GetListFromJson<PlayThroughDataJson, PlayThroughData>(playthroughListJson,
                    dataJson => new PlayThroughData
                    {
                        playThroughDate = dataJson.playThroughDate,
                        playerIdentifier = dataJson.playerIdentifier,
                        playThroughIdentifier = dataJson.playThroughIdentifier,
                        playThroughContent = JsonConvert.DeserializeObject<PlayThroughContent>(
                            dataJson.playThroughContent)
                    });
            // The list is rebuilt rather than cleared, so any earlier playthrough entries are
            // dropped.
            _loadedPlayThroughData = new List<PlayThroughData>(listFromJson.Length);
            _loadedPlayThroughData.AddRange(listFromJson);
            callback?.Invoke(DataRequestResult<PlayThroughData[]>.CreateSuccess(listFromJson));
        }

        /// <summary>
        /// Parses templates with the same scenario parser used for scenarios, then swaps in a new
        /// _loadedScenarioTemplates list and reports the parsed array.
        /// </summary>
        private void LoadScenarioTemplatesFromJson(string scenarioTemplateListJson,
            Action<DataRequestResult<ScenarioData[]>> callback = null)
        {
            ScenarioData[] scenarioListFromJson = ScenarioJsonUtility.GetScenarioListFromJson(scenarioTemplateListJson);
            _loadedScenarioTemplates = new List<ScenarioData>(scenarioListFromJson.Length);
            _loadedScenarioTemplates.AddRange(scenarioListFromJson);
            callback?.Invoke(DataRequestResult<ScenarioData[]>.CreateSuccess(scenarioListFromJson));
        }

        #endregion
    }
}
