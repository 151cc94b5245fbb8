/*
 * Keeps a local map from assistant id to attached file names and keeps it in step with server
 * calls. Uploads and deletions are authenticated POSTs to Azure Functions run as coroutines; they
 * change the map only on success and report through RequestResult callbacks. Downloads list the
 * OpenAI "assistants" files and record the one whose name starts with the assistant id.
 * DeleteAssistantsOfAICharacters combines these steps: for each character it deletes every tracked
 * file, then the assistant.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

using OpenAI.Files;

using UnityEngine;
using UnityEngine.Networking;

using Echo.Networking;
using Echo.Scenario;
using Echo.Shared;
using Echo.Shared.Api;

using static Echo.Shared.Api.RequestResult;
using static Echo.Shared.Api.RequestUpdate;

namespace Echo
{
    public class MyEchoAISystem : AISystem
    {
        /// <summary>
        /// Both writers in this class store a one-element array, replacing any earlier names for
        /// that assistant. Deletion shrinks the array or removes the key.
        /// </summary>
        private readonly Dictionary<string, string[]> _loadedAssistantFiles = new();

        public string[] GetLoadedFilesForAssistant(string assistantId)
        {
            // Returns null for an assistant that has no entry.
            return _loadedAssistantFiles.GetValueOrDefault(assistantId);
        }

        public void DeleteLocalFileForAssistant(string assistantId, string fileName)
        {
            if (!_loadedAssistantFiles.TryGetValue(assistantId, out var fileNames))
                return;

            if (Array.IndexOf(fileNames, fileName) == -1)
                return;

            // Removing the last name drops the key itself, so later lookups get null instead of an
            // empty array.
            if (fileNames.Length == 1 && fileNames[0] == fileName)
            {
                _loadedAssistantFiles.Remove(assistantId);
                return;
            }

            // The pooled list goes back to the pool when the method exits. ToArray copies it
            // before that. Remove drops only the first matching name.
            using var pooledList = UnityEngine.Pool.CollectionPool<List<string>, string>.Get(out var list);
            list.AddRange(fileNames);
            list.Remove(fileName);

            _loadedAssistantFiles[assistantId] = list.ToArray();
        }

        public void UploadFileForAssistant(string assistantId,
                                           string fileName,
                                           byte[] data,
                                           Action<RequestResult> callback = null)
        {
            // The call does not wait for the result, which arrives through the callback. The
            // coroutine runs on this component, so it stops if the component's GameObject is
            // deactivated or destroyed.
            StartCoroutine(UploadFileForAssistantRoutine(assistantId, fileName, data, callback));
        }

        public IEnumerator UploadFileForAssistantRoutine(string assistantId, string fileName, byte[] data, Action<RequestResult> callback)
        {
            var user = MyEcho.authentication.currentUser;

            var payload = new JObject
            {
                ["assistant_id"] = assistantId,
                ["file_name"] = fileName,
                ["file_base64"] = Convert.ToBase64String(data)
            };

            using var request = AzureFunctionsRequest.Post(user, payload, "UploadFileForAICharacter");

            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"[AISystem] Failed uploading file for AI character: {request.error}");
                callback?.Invoke(CreateError(request.error));
                yield break;
            }

            // Only a successful upload records the name, and it replaces any names tracked before.
            _loadedAssistantFiles[assistantId] = new string[] { fileName };

            Debug.Log($"[AISystem] Successfully uploaded file for AI character: " +
                $"{EncryptionUtility.DecryptString(request.downloadHandler.text)}");

            callback?.Invoke(CreateSuccess());
        }

        public Coroutine DeleteFileForForAssistant(string assistantId,
                                                   string fileName,
                                                   Action<RequestResult> callback = null,
                                                   bool? deleteVectorStoreIfEmpty = null)
        {
            return StartCoroutine(DeleteFileForAssistantRoutine(assistantId, fileName, callback, deleteVectorStoreIfEmpty));
        }

        public IEnumerator DeleteFileForAssistantRoutine(string assistantId, string fileName, Action<RequestResult> callback = null, bool? deleteVectorStoreIfEmpty = null)
        {
            var user = MyEcho.authentication.currentUser;

            var payload = new JObject
            {
                ["assistant_id"] = assistantId,
                ["file_name"] = fileName,
                ["delete_vector_store_if_empty"] = deleteVectorStoreIfEmpty.GetValueOrDefault()
            };

            using var request = AzureFunctionsRequest.Post(user, payload, "DeleteFileForAICharacter");

            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"[AISystem] Failed deleting file for AI character: {request.error}");
                callback?.Invoke(CreateError(request.error));
                yield break;
            }

            Debug.Log($"[AISystem] Successfully deleted file for AI character.");

            // The local entry changes only after the server confirms the deletion, so a failed
            // request leaves the map as it was.
            DeleteLocalFileForAssistant(assistantId, fileName);

            callback?.Invoke(CreateSuccess());
        }

        public async Task DownloadFilesOfAssistant(string assistantId)
        {
            // Without OpenAI this returns quietly, with no error raised.
            if (!InitializedOpenAI)
                return;

            var files = await AzureGPT4Client.FilesEndpoint.ListFilesAsync("assistants");
            // Only the first listed file whose name starts with the id is used. If there is no
            // such file, any earlier entry for the assistant stays.
            var file = files.FirstOrDefault(f => f.FileName.StartsWith(assistantId));

            if (file == null)
            {
                return;
            }

            // Removes the id plus one following character. For example, an id of 6 characters and
            // the name "abcdef_x.pdf" leave "x.pdf".
            var fileWithoutAssistantId = file.FileName[(assistantId.Length + 1)..];
            _loadedAssistantFiles[assistantId] = new string[] { fileWithoutAssistantId };
        }

        /// <param name="callback">
        /// Receives updates with the max count of files, finished count of files, and success of the step.
        /// </param>
        public async void DownloadFilesForAssistantsInScenarios(ScenarioData[] scenarios, Action<RequestUpdate> callback)
        {
            if (!InitializedOpenAI)
            {
                Debug.Log("Cannot download assistants for scenarios, OpenAI not initialized.");
                callback?.Invoke(CreateError("OpenAI not initialized."));
                return;
            }

            if (scenarios.Length == 0)
            {
                // No scenarios means one success report with a count of 0, and no updates follow.
                callback?.Invoke(CreateSuccess(0, groupCount: false));
                return;
            }

            int completedCount = 0;
            int errorCount = 0;
            // Only INDIVIDUAL-tier scenarios count. Other scenarios are skipped later without
            // sending any update.
            var totalCount = scenarios.Count(scenario => scenario.scenarioContent.meta.subscription == SubscriptionTier.INDIVIDUAL);

            if (totalCount == 0)
            {
                callback?.Invoke(CreateSuccess(0, groupCount: false));
                return;
            }


            foreach (var scenario in scenarios)
            {
                if (scenario.scenarioContent.meta.subscription == SubscriptionTier.INDIVIDUAL)
                {
                    var scenarioData = scenario.scenarioContent;
                    // Only the first AI character of each scenario is used.
                    var characterData = scenarioData.aiCharacters[0];

                    var assistantIdentifier = characterData.assistantIdentifier;

                    if (assistantIdentifier != null)
                    {
                        try
                        {
                            // The dictionary size is compared only for logging. It grows only when
                            // an assistant that was not tracked before gets a file.
                            var lastAssistantCount = _loadedAssistantFiles.Count;

                            // Downloads are awaited one at a time, in scenario order.
                            await DownloadFilesOfAssistant(assistantIdentifier);
                            completedCount++;

                            if (_loadedAssistantFiles.Count > lastAssistantCount)
                            {
                                Debug.Log(
                                    $"[AISystem] Updated assistant file count to {_loadedAssistantFiles.Count}.");
                            }

                            // Each update reports the expected total, which shrinks by one for
                            // every failure, and the number completed so far. For three scenarios
                            // where the second has no id, the updates are (3,1), (2,1) and (2,2).
                            // The flag is passed as true in every case.
                            callback?.Invoke(CreateUpdate(totalCount - errorCount,
                                                          completedCount,
                                                          true));
                        }
                        catch (Exception e)
                        {
                            Debug.LogError($"[AISystem] Failed to download file: {e.Message}");
                            errorCount++;
                            callback?.Invoke(CreateUpdate(totalCount - errorCount,
                                                          completedCount,
                                                          true));
                            continue;
                        }
                    }
                    else
                    {
                        Debug.LogWarning($"Could not download assistant for character " +
                            $"{characterData.characterContent.name} in scenario " +
                            $"{scenarioData.meta.title} because the assistant identifier is null.");
                        errorCount++;
                        callback?.Invoke(CreateUpdate(totalCount - errorCount,
                                                      completedCount,
                                                      true));
                        continue;
                    }
                }
            }
        }

        public override IEnumerator DeleteAssistantsOfAICharacters(List<AICharacterData> aiCharacters)
        {
            if (!InitializedOpenAI)
            {
                Debug.Log("Cannot delete assistants, OpenAI not initialized.");
            }
            else
            {
                Debug.Log($"Deleting {aiCharacters.Count} assistants of AI characters");

                foreach (var character in aiCharacters)
                {
                    // Characters whose assistant is not loaded are skipped with a warning, and
                    // nothing is deleted for them.
                    var assistant = GetLoadedAssistantByCharacterId(character.characterIdentifier);

                    if (assistant == null)
                    {
                        Debug.LogWarning($"[AISystem] Failed to delete assistant for: " +
                            $"{character.characterContent.name}({character.characterIdentifier})");
                        continue;
                    }

                    if (_loadedAssistantFiles.TryGetValue(assistant.Id, out var loadedFileNames))
                    {
                        foreach (var fileName in loadedFileNames)
                        {
                            // Each file deletion runs to completion before the next starts, and
                            // may remove an emptied vector store. No callback is passed, so
                            // failures only appear in the log. DeleteLocalFileForAssistant
                            // replaces the dictionary's array instead of editing it, so this loop
                            // keeps walking the original names.
                            yield return DeleteFileForAssistantRoutine(assistant.Id,
                                                                       fileName, 
                                                                       null, 
                                                                       deleteVectorStoreIfEmpty: true);
                        }
                    }

                    var task = DeleteAssistantAsync(assistant.Id);

                    // The task is polled once per frame. Yielding a value that is not a Unity
                    // yield instruction makes the coroutine wait one frame.
                    while (!task.IsCompleted)
                    {
                        yield return Task.Yield();
                    }
                }
            }
        }
    }
}
