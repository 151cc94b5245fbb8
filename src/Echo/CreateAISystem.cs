/*
 * Tracks, for each assistant id, which files are attached to that assistant, and changes that
 * record only after the matching backend call succeeds. Uploads and deletes of knowledge-base
 * files go to backend functions as JSON posts. DownloadFilesOfAssistant rebuilds one assistant's
 * entry from an OpenAI file listing and the character's mail template URL. The bulk methods run
 * that rebuild for each individual-tier scenario and delete characters' files and assistants. The
 * record lives only in memory, is cleared whenever OpenAI is initialized, and most entry points do
 * nothing until InitializedOpenAI is true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Echo.Networking;
using Echo.Scenario;
using Echo.Shared.Api;
using Newtonsoft.Json.Linq;
using OpenAI;
using OpenAI.Assistants;
using OpenAI.Files;
using UnityEngine;
using UnityEngine.Networking;
using OpenUtility.Data;

namespace Echo
{
    /// <summary>
    /// A file name counts as known here only after a successful upload, a download refresh or a
    /// call to AddLocalFileForAssistant.
    /// </summary>
    public class CreateAISystem : AISystem
    {
        // Stores assistant id to list of loaded files
        private readonly Dictionary<string, List<AssistantFileInfo>> _loadedAssistantFiles = new();
        
        /// <summary>
        /// Clearing on each OpenAI initialization keeps file records from an earlier session from
        /// surviving a re-initialization.
        /// </summary>
        protected override void OnInitializeOpenAI()
        {
            _loadedAssistantFiles.Clear();
        }

        /// <summary>
        /// An unknown assistant gives null, not an empty array.
        /// </summary>
        public string[] GetLoadedFilesForAssistant(string assistantId)
        {
            var list = _loadedAssistantFiles.GetValueOrDefault(assistantId);
            return list?.Select((f) => f.fileName).ToArray();
        }
        
        /// <summary>
        /// This returns the first file with the given purpose, so if several share a purpose, the
        /// earliest added wins.
        /// </summary>
        public string GetLoadedFileForAssistant(string assistantId, AssistantFilePurpose purpose)
        {
            if (!_loadedAssistantFiles.TryGetValue(assistantId, out var list))
                return null;
            for (int i = 0; i < list.Count; i++)
            {
                var fileInfo = list[i];
                if (fileInfo.purpose == purpose)
                    return fileInfo.fileName;
            }

            return null;
        }

        /// <summary>
        /// Add a local file that is already loaded into the remote storage to the cached of loaded files.
        /// Useful to keep track of existing files in the file management.
        /// </summary>
        /// <param name="assistantId"></param>
        /// <param name="fileName"></param>
        /// <param name="source"></param>
        /// <param name="purpose"></param>
        public void AddLocalFileForAssistant(string assistantId, string fileName, AssistantFileSource source, AssistantFilePurpose purpose)
        {
            // The list is created on first use, and duplicates are not checked, so adding the same
            // name twice stores two entries.
            if (!_loadedAssistantFiles.TryGetValue(assistantId, out var list))
            {
                list = new List<AssistantFileInfo>();
                _loadedAssistantFiles[assistantId] = list;
            }
            list.Add(new AssistantFileInfo { fileName = fileName, source = source, purpose = purpose });
        }
        
        /// <summary>
        /// Remove a local file that is already loaded into the remote storage to the cached of loaded files.
        /// Useful to keep track of existing files in the file management.
        /// </summary>
        /// <param name="assistantId"></param>
        /// <param name="fileName"></param>
        public void DeleteLocalFileForAssistant(string assistantId, string fileName)
        {
            // Only the first entry with a matching name is removed, and an unknown id or name is
            // ignored.
            if (!_loadedAssistantFiles.TryGetValue(assistantId, out var list))
                return;
            if (list.Count == 0)
                return;
            // When the only entry matches, the whole key is dropped, so GetLoadedFilesForAssistant
            // then returns null, not an empty array.
            if (list.Count == 1 && list[0].fileName == fileName)
            {
                _loadedAssistantFiles.Remove(assistantId);
                return;
            }
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].fileName != fileName)
                    continue;
                
                // ReSharper disable once PossibleNullReferenceException
                _loadedAssistantFiles[assistantId].RemoveAt(i);
                return;
            }
        }

        /// <summary>
        /// This starts the upload without waiting for it, and the callback is the only way to learn
        /// the outcome.
        /// </summary>
        public void UploadVectorStoreFileForAssistant(string assistantId, string fileName, byte[] data, Action<RequestResult> callback = null)
        {
            StartCoroutine(UploadVectorStoreFileForAssistantRoutine(assistantId, fileName, data, callback));
        }
        
        public IEnumerator UploadVectorStoreFileForAssistantRoutine(string assistantId, string fileName, byte[] data, Action<RequestResult> callback)
        {
            // The current user is read when the coroutine starts and is passed to
            // AzureFunctionsRequest.Post.
            UserInOrganization user = EchoApp.GetSharedSystem<AuthenticationSystem>().currentUser;

            // The file goes inline as base64 inside the JSON, which makes the payload about a
            // third bigger: 3 MB of data becomes 4 MB of text.
            JObject parameters = new JObject
            {
                ["assistant_id"] = assistantId,
                ["file_name"] = fileName,
                ["file_base64"] = Convert.ToBase64String(data)
            };

            using var request = AzureFunctionsRequest.Post(user, parameters, "UploadFileForAICharacter");
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("[AISystem] Failed uploading file for AI character: " + request.error);
                callback?.Invoke(RequestResult.CreateError(request.error));
                yield break;
            }
            
            // The local record is updated only after the request succeeds, so a failed upload
            // leaves it unchanged.
            if (!_loadedAssistantFiles.TryGetValue(assistantId, out var files))
            {
                files = new List<AssistantFileInfo>();
                _loadedAssistantFiles[assistantId] = files;
            }
            files.Add(AssistantFileInfo.VectorStore(fileName));
            // The response is decrypted only to be logged; nothing from it is stored.
            Debug.Log("[AISystem] Successfully uploaded file for AI character: " + request.downloadHandler.text.DecryptString());
            callback?.Invoke(RequestResult.CreateSuccess());
        }
        
        /// <summary>
        /// Returning the Coroutine lets callers yield on the deletion.
        /// </summary>
        public Coroutine DeleteVectorStoreFileForForAssistant(string assistantId, string fileName, Action<RequestResult> callback = null, bool? deleteVectorStoreIfEmpty = null)
        {
            return StartCoroutine(DeleteVectorStoreFileForAssistantRoutine(assistantId, fileName, callback, deleteVectorStoreIfEmpty));
        }

        public IEnumerator DeleteVectorStoreFileForAssistantRoutine(string assistantId, string fileName, Action<RequestResult> callback = null, bool? deleteVectorStoreIfEmpty = null)
        {
            UserInOrganization user = EchoApp.GetSharedSystem<AuthenticationSystem>().currentUser;
            // A null deleteVectorStoreIfEmpty becomes false through GetValueOrDefault.
            JObject parameters = new()
            {
                ["assistant_id"] = assistantId,
                ["file_name"] = fileName,
                ["delete_vector_store_if_empty"] = deleteVectorStoreIfEmpty.GetValueOrDefault()
            };

            using var request = AzureFunctionsRequest.Post(user, parameters, "DeleteFileForAICharacter");
            yield return request.SendWebRequest();
            
            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("[AISystem] Failed deleting file for AI character: " + request.error);
                callback?.Invoke(RequestResult.CreateError(request.error));
                yield break;
            }

            Debug.Log("[AISystem] Successfully deleted file for AI character.");
            // The local entry is removed only after the backend confirms the deletion.
            DeleteLocalFileForAssistant(assistantId, fileName);
            callback?.Invoke(RequestResult.CreateSuccess());
        }
        
        public async Task DownloadFilesOfAssistant(AICharacterData character)
        {
            // When OpenAI is not initialized, this returns without touching the existing record
            // for the assistant.
            if (!InitializedOpenAI)
            {
                return;
            }

            var assistantId = character.assistantIdentifier;
            // Any earlier entry is replaced, so files added locally before this refresh are
            // dropped.
            _loadedAssistantFiles[assistantId] = new List<AssistantFileInfo>();
            
            // Download files used in vector store
            var vectorStore = await AzureGPT4Client.FilesEndpoint.ListFilesAsync("assistants");
            // Only the first listed file whose name starts with the assistant id is recorded, so
            // at most one vector store file is tracked per assistant.
            var vectorStoreFile = vectorStore.FirstOrDefault((f) => f.FileName.StartsWith(assistantId));
            if (vectorStoreFile != null)
            {
                // This cuts off the id and one separator character: for id "asst_1", the file
                // "asst_1_notes.pdf" becomes "notes.pdf".
                string idSuffix = vectorStoreFile.FileName[(assistantId.Length + 1)..];
                _loadedAssistantFiles[assistantId].Add(AssistantFileInfo.VectorStore(idSuffix));
            }
            
            // Download template files
            string templateUrl = character.characterContent.mail.templateUrl;
            if (!string.IsNullOrEmpty(templateUrl))
            {
                // Only the last segment of the URL is kept: ".../templates/offer.html" is stored
                // as "offer.html".
                string fileName = Path.GetFileName(templateUrl);
                _loadedAssistantFiles[assistantId].Add(AssistantFileInfo.MailTemplate(fileName));
            }
        }
        
        /// <summary>
        /// Because this method is async void, callers cannot await it and follow progress only
        /// through the callback.
        /// </summary>
        public async void DownloadFilesForAssistantsInScenarios(ScenarioData[] scenarios, Action<RequestUpdate> callback)
        {
            if (!InitializedOpenAI)
            {
                Debug.Log("Cannot download assistants for scenarios, OpenAI not initialized.");
                callback?.Invoke(RequestUpdate.CreateError("OpenAI not initialized."));
                return;
            }

            if (scenarios.Length == 0)
            {
                callback?.Invoke(RequestUpdate.CreateSuccess(0));
                return;
            }
            
            int completedCount = 0;
            int errorCount = 0;
            // Only individual-tier scenarios are counted, since each of them is expected to own
            // one assistant.
            int totalCount = scenarios.Count(scenario => scenario.scenarioContent.meta.subscription == Shared.SubscriptionTier.INDIVIDUAL); // 1 assistant per scenario
            if (totalCount == 0)
            {
                callback?.Invoke(RequestUpdate.CreateSuccess(0));
                return;
            }

            foreach (var scenario in scenarios)
            {
                if (scenario.scenarioContent.meta.subscription != Shared.SubscriptionTier.INDIVIDUAL)
                    continue;

                // Only the first AI character of a scenario is handled.
                var aiCharacter = scenario.scenarioContent.aiCharacters[0];
                if (aiCharacter.assistantIdentifier == null)
                {
                    Debug.LogWarning($"Could not download assistant for character {aiCharacter.characterContent.name} in scenario {scenario.scenarioContent.meta.title} because the assistant identifier is null.");
                    ++errorCount;
                    // Each failure lowers the reported total: with 3 scenarios and a missing id in
                    // the first, the updates are (2,0), then (2,1) and (2,2).
                    callback?.Invoke(RequestUpdate.CreateUpdate(totalCount - errorCount, completedCount, true));
                    continue;
                }
                
                try
                {
                    // The count grows only when a new assistant id is added, so the log below does
                    // not fire for assistants that were already tracked.
                    var lastAssistantCount = _loadedAssistantFiles.Count;
                    await DownloadFilesOfAssistant(aiCharacter);
                    ++completedCount;
                    if (_loadedAssistantFiles.Count > lastAssistantCount)
                    {
                        Debug.Log($"[AISystem] Updated assistant file count to {_loadedAssistantFiles.Count}.");
                    }
                    callback?.Invoke(RequestUpdate.CreateUpdate(totalCount - errorCount, completedCount, true ));
                }
                catch (Exception e)
                {
                    Debug.LogError("[AISystem] Failed to download file: " + e.Message);
                    ++errorCount;
                    callback?.Invoke(RequestUpdate.CreateUpdate(totalCount - errorCount, completedCount, true ));
                }
            }
        }

        /// <summary>
        /// Each character's vector store files are deleted one after another, and then its
        /// assistant is deleted; characters without a loaded assistant are skipped with a warning.
        /// </summary>
        public override IEnumerator DeleteAssistantsOfAICharacters(List<AICharacterData> aiCharacters)
        {
            if (!InitializedOpenAI)
            {
                Debug.Log("Cannot delete assistants, OpenAI not initialized.");
                yield break;
            }

            Debug.Log($"Deleting {aiCharacters.Count} assistants of AI characters");
            foreach (var aiCharacter in aiCharacters)
            {
                var assistant = GetLoadedAssistantByCharacterId(aiCharacter.characterIdentifier);
                if (assistant == null)
                {
                    Debug.LogWarning("[AISystem] Failed to delete assistant for: " + aiCharacter.characterContent.name + "(" + aiCharacter.characterIdentifier + ")");
                    continue;
                }
                List<AssistantFileInfo> files;
                if (_loadedAssistantFiles.TryGetValue(assistant.Id, out files))
                {
                    Debug.Log($"Deleting {files.Count} vector store files linked to assistant {assistant.Id} from vector storage.");
                    // The loop runs backwards because each successful delete removes that entry
                    // from this same list through DeleteLocalFileForAssistant, and going from the
                    // end keeps the indexes still to visit valid.
                    for (int i = files.Count - 1; i >= 0; i--)
                    {
                        var fileInfo = files[i];
                        // Only vector store files are deleted here
                        if (fileInfo.source != AssistantFileSource.VectorStore)
                            continue;
                        
                        // Passing true lets the backend drop the vector store once its last file
                        // is gone.
                        yield return DeleteVectorStoreFileForAssistantRoutine(assistant.Id, fileInfo.fileName, deleteVectorStoreIfEmpty: true);
                    }

                    // Clearing afterwards also drops the mail template entries, along with any
                    // vector store entries whose deletion failed.
                    files.Clear();
                }
                // The task's result or exception is not inspected; the loop only waits, checking
                // once each time the coroutine resumes, until it finishes.
                var deleteAssistantTask = DeleteAssistantAsync(assistant.Id);
                while (!deleteAssistantTask.IsCompleted)
                {
                    yield return Task.Yield();
                }
            }
        }

        /// <summary>
        /// Each entry records where a file is stored (its source) and what it is used for (its
        /// purpose), so lookups can filter by either.
        /// </summary>
        public struct AssistantFileInfo
        {
            public string fileName;
            public AssistantFileSource source;
            public AssistantFilePurpose purpose;

            /// <summary>
            /// Vector store files are always recorded as knowledge-base files.
            /// </summary>
            public static AssistantFileInfo VectorStore(string filename)
            {
                return new AssistantFileInfo
                {
                    fileName = filename,
                    source = AssistantFileSource.VectorStore,
                    purpose = AssistantFilePurpose.KnowledgeBase,
                };
            }
            
            /// <summary>
            /// Mail templates are recorded as blob-storage files, so the vector-store deletion loop
            /// leaves them alone.
            /// </summary>
            public static AssistantFileInfo MailTemplate(string fileName)
            {
                return new AssistantFileInfo
                {
                    fileName = fileName,
                    source = AssistantFileSource.BlobStorage,
                    purpose = AssistantFilePurpose.MailTemplate,
                };
            }
        }
    }
}
