/*
 * Counts AI character interactions for the signed-in user, sends them in batches to a remote
 * function endpoint, and tracks the daily total against a limit. Initialize stores the user and
 * runs InitializationRoutine, which first sends any batch backed up in PlayerPrefs and then
 * fetches the remote daily total. On the first IncrementAICharacterInteraction a shared
 * CharacterInteractionData record is created and a repeating routine starts; each tick it sends
 * the pending amount and resets it. DeInitialize stops that routine and sends what is left once.
 * OnDestroy saves an unsent amount to PlayerPrefs so the next Initialize can send it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Echo.Networking;
using Echo.Shared.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Analytics;
using UnityEngine.Networking;

namespace Echo
{
    public class AnalyticsSystem : EchoSystem
    {
        /// <summary>
        /// One pending batch of interactions, together with the organization, login and session ids
        /// the server needs to credit it; the same object is reused across ticks and cleared after
        /// each send.
        /// </summary>
        private class CharacterInteractionData
        {
            public string organization;
            public string sessionId;
            public string login;
            public long unitySessionId;

            /// <summary>
            /// Interactions counted since the last send; the send routines read it, clear it and
            /// may add it back.
            /// </summary>
            public int interactionAmount;

            public CharacterInteractionData(string organization, string login, string sessionId)
            {
                this.organization = organization;
                this.sessionId = sessionId;
                this.login = login;
                this.unitySessionId = AnalyticsSessionInfo.sessionId;
            }
            
            /// <summary>
            /// Clears only the count and keeps the identifying fields, so the record can go on
            /// collecting for the same session.
            /// </summary>
            public void Reset()
            {
                interactionAmount = 0;
            }
            
            /// <summary>
            /// Builds a compact JSON body for the increment request; guide_session_id is left out
            /// when there is no guide session.
            /// </summary>
            public string ToJson()
            {
                JObject jsonObject = new JObject();

                jsonObject["organization"] = organization;
                jsonObject["login"] = login;
                
                if (sessionId != null)
                {
                    jsonObject["guide_session_id"] = sessionId;
                }

                jsonObject["unity_session_id"] = unitySessionId;
                jsonObject["interaction_amount"] = interactionAmount;
                
                return jsonObject.ToString(Formatting.None);
            }
        }
        
        [Header("Settings")]
        [SerializeField] private bool _enableAnalytics = true;

        [Header("Character interaction")]
        [SerializeField] private float _characterInteractionIncrementInterval = 30f;
        
        /// <summary>
        /// Fallback cap, used when the user's own max_daily_ai_interactions is 0.
        /// </summary>
        private const int BACKUP_MAX_DAILY_AI_INTERACTIONS = 300;
        private const string INTERACTION_BACKUP_KEY = "AICharacterInteractionBackup";
        public int AICharacterInteractionAmount { get; private set; }
        public bool Initialized { get; private set; }
        /// <summary>
        /// False until initialized; for example, with max_daily_ai_interactions 0 and 300 counted
        /// interactions, 300 &gt;= 300 gives true. Only sends that succeed raise the total, so the
        /// count still waiting to be sent is not included.
        /// </summary>
        public bool HasReachedDailyInteractionLimit
        {
            get
            {
                if (!Initialized)
                {
                    return false;
                }
                
                if (_user.max_daily_ai_interactions == 0)
                {
                    return AICharacterInteractionAmount >= BACKUP_MAX_DAILY_AI_INTERACTIONS;
                }
                
                return AICharacterInteractionAmount >= _user.max_daily_ai_interactions;
            }
        }
        
        /// <summary>
        /// Created lazily by the first increment and shared by the repeating routine, the send
        /// routines and the backup.
        /// </summary>
        private CharacterInteractionData _characterInteractionData;
        /// <summary>
        /// A non-null value means a batch is active; cleanup and backup both check it before
        /// touching _characterInteractionData.
        /// </summary>
        private Coroutine _characterInteractionIncrementRoutine;
        private WaitForSeconds _characterInteractionIncrementWait;
        
        private UserInOrganization _user;
        
        /// <summary>
        /// Caches the wait so the repeating routine does not allocate a new one each tick.
        /// </summary>
        private void Awake()
        {
            _characterInteractionIncrementWait = new WaitForSeconds(_characterInteractionIncrementInterval);
        }

        /// <summary>
        /// Rebuilds the wait when the interval is edited during play; the routine reads the field
        /// on every loop, so the new interval applies from the next wait.
        /// </summary>
        private void OnValidate()
        {
            if (Application.isPlaying)
            {
                _characterInteractionIncrementWait = new WaitForSeconds(_characterInteractionIncrementInterval);
            }
        }

        /// <summary>
        /// Saves any unsent count, because the coroutines that would post it stop with this object.
        /// </summary>
        private void OnDestroy()
        {
            BackupInteractionAmountIfNecessary();
        }

        /// <summary>
        /// Returns without invoking the callback when analytics is disabled or already initialized.
        /// Initialized is set at once, before the coroutine has finished fetching the remote total,
        /// so until then the limit check uses whatever amount is already stored.
        /// </summary>
        public void Initialize(UserInOrganization user, Action callback = null)
        {
            if (!_enableAnalytics)
            {
                return;
            }

            if (Initialized)
            {
                return;
            }
            
            _user = user;
            
            // Clearing both fields makes the next increment create a fresh record and routine for
            // this user.
            _characterInteractionData = null;
            _characterInteractionIncrementRoutine = null;
            
            Debug.Log($"[{nameof(AnalyticsSystem)}] Initializing...");
            StartCoroutine(InitializationRoutine(callback));

            Initialized = true;
        }

        /// <summary>
        /// Resets the local total to 0, so HasReachedDailyInteractionLimit is false until the next
        /// Initialize fetches it again.
        /// </summary>
        public void DeInitialize()
        {
            if (!Initialized)
            {
                return;
            }
            
            Debug.Log($"[{nameof(AnalyticsSystem)}] DeInitializing...");

            CleanupLeftoverAIInteractions();
            
            AICharacterInteractionAmount = 0;

            Initialized = false;
        }

        /// <summary>
        /// Stops the repeating routine and, if anything is pending, sends it once in a separate
        /// coroutine.
        /// </summary>
        private void CleanupLeftoverAIInteractions()
        {
            // Starting a coroutine is skipped while the object is being destroyed; the routine
            // reference stays set, so BackupInteractionAmountIfNecessary still sees the pending
            // data.
            if (destroyCancellationToken.IsCancellationRequested)
            {
                return;
            }

            if (_characterInteractionIncrementRoutine is null)
            {
                return;
            }
            
            StopCoroutine(_characterInteractionIncrementRoutine);
            _characterInteractionIncrementRoutine = null;
            
            if (_characterInteractionData.interactionAmount == 0) 
            {
                return;
            }
            
            StartCoroutine(PostInteractionAmountFromDeInitializationRoutine(_characterInteractionData));
        }

        /// <summary>
        /// Writes the whole pending record as JSON under INTERACTION_BACKUP_KEY, replacing any
        /// earlier backup, but only when a batch is active and its count is non-zero.
        /// </summary>
        private void BackupInteractionAmountIfNecessary()
        {
            if (_characterInteractionIncrementRoutine == null)
            {
                return;
            }

            if (_characterInteractionData.interactionAmount == 0)
            {
                return;
            }

            Debug.Log($"Backed up {_characterInteractionData.interactionAmount} AI character interactions to PlayerPrefs at {DateTime.Now}");
            string json = JsonConvert.SerializeObject(_characterInteractionData);
            PlayerPrefs.SetString(INTERACTION_BACKUP_KEY, json);
        }
        
        /// <summary>
        /// A no-op when analytics is disabled or there is no user, and throws when the system is
        /// not initialized.
        /// </summary>
        public void IncrementAICharacterInteraction(string guideSessionId)
        {
            if (!_enableAnalytics)
            {
                return;
            }
            
            if (!Initialized)
            {
                throw new InvalidOperationException($"{nameof(AnalyticsSystem)} is not initialized");
            }

            if (_user == null)
            {
                return;
            }
            
            Debug.Log($"[{nameof(AnalyticsSystem)}] Incrementing AI character interaction");
            if (_characterInteractionIncrementRoutine is null)
            {
                StartCharacterInteractionIncrement(guideSessionId);
                
            }

            IncrementCharacterInteraction(guideSessionId);
        }

        /// <summary>
        /// Binds the batch to the current user's organization and email and to the first guide
        /// session id it is given.
        /// </summary>
        private void StartCharacterInteractionIncrement(string guideSessionId)
        {
            _characterInteractionData = new CharacterInteractionData(
                _user.organization,
                _user.email,
                guideSessionId);
            
            _characterInteractionIncrementRoutine = StartCoroutine(IncrementAICharacterInteractionRoutine());
        }
        
        /// <summary>
        /// Drops the increment with an error log when the user's organization or the guide session
        /// id differs from the active batch; such calls are rejected until a DeInitialize and
        /// Initialize cycle starts a new batch.
        /// </summary>
        private void IncrementCharacterInteraction(string guideSessionId)
        {
            if (_characterInteractionData.organization != _user.organization)
            {
                Debug.LogError("Trying to increment AI character interaction with different organization");
                return;
            }

            if (_characterInteractionData.sessionId != guideSessionId)
            {
                Debug.LogError("Trying to increment AI character interaction with different guide session id");
                return;
            }
            
            _characterInteractionData.interactionAmount++;
        }
        
        /// <summary>
        /// Sends the pending amount every interval while initialized, skipping ticks with nothing
        /// to send; each send is awaited before the next wait, so two requests from this loop never
        /// overlap.
        /// </summary>
        private IEnumerator IncrementAICharacterInteractionRoutine()
        {
            while (Initialized)
            {
                yield return _characterInteractionIncrementWait;

                if (_characterInteractionData.interactionAmount == 0)
                {
                    Debug.Log($"[{nameof(AnalyticsSystem)}] No AI character interactions to send, waiting...");
                    continue;
                }
                
                yield return PostInteractionAmountRoutine(_characterInteractionData);
            }
            
            Debug.Log($"[{nameof(AnalyticsSystem)}] Stopping AI character interaction increment routine");
            _characterInteractionIncrementRoutine = null;
        }
        
        /// <summary>
        /// The amount is copied and the record cleared before the request, so increments made while
        /// it is in flight collect separately. On failure the copied amount is added back: 5 sent,
        /// 2 more arrive, the request fails, and 7 are pending.
        /// </summary>
        private IEnumerator PostInteractionAmountRoutine(CharacterInteractionData data)
        {
            int interactionAmountSend = data.interactionAmount;
            
            string apiUrl = _user.api_url;
            string accessToken = _user.api_access_token;
            string func = apiUrl + "IncrementAICharacterInteraction";
            string formData = data.ToJson();

            // Clears local data
            data.Reset();

            using (UnityWebRequest request = AzureFunctionsRequest.Post(func, accessToken, formData))
            {
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.Log($"[{nameof(AnalyticsSystem)}] Failed to increment AI character interaction: " + request.error);
                    data.interactionAmount += interactionAmountSend;
                    yield break;
                }
                
                // After a DeInitialize while the request was in flight, the success is not added
                // to the reset total.
                if (Initialized)
                {
                    AICharacterInteractionAmount += interactionAmountSend;
                }
                
                string responseText = EncryptionUtility.DecryptString(request.downloadHandler.text);
                Debug.Log($"[{nameof(AnalyticsSystem)}] " + responseText + ".");
                Debug.Log($"[{nameof(AnalyticsSystem)}] Incremented AI character interaction by {interactionAmountSend}. New Total: {AICharacterInteractionAmount}.");
            }
        }

        /// <summary>
        /// Sends the leftover batch once and does not retry or reset it; on failure those
        /// interactions are not sent again.
        /// </summary>
        private IEnumerator PostInteractionAmountFromDeInitializationRoutine(CharacterInteractionData data)
        {
            string apiUrl = _user.api_url;
            string accessToken = _user.api_access_token;
            string func = apiUrl + "IncrementAICharacterInteraction";
            string formData = data.ToJson();

            using (UnityWebRequest request = AzureFunctionsRequest.Post(func, accessToken, formData))
            {
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.Log($"[{nameof(AnalyticsSystem)}] Failed to increment AI character interaction from deinitialization: " + request.error);
                    yield break;
                }
                
                string responseText = EncryptionUtility.DecryptString(request.downloadHandler.text);
                
                Debug.Log($"[{nameof(AnalyticsSystem)}] " + responseText + ".");
                Debug.Log($"[{nameof(AnalyticsSystem)}] Posted {data.interactionAmount} leftover amount of interactions from deinitialization.");
            }
        }

        /// <summary>
        /// Resets the record only on success, which the caller checks to decide whether to delete
        /// the backup.
        /// </summary>
        private IEnumerator PostInteractionAmountFromBackupRoutine(CharacterInteractionData data)
        {
            string apiUrl = _user.api_url;
            string accessToken = _user.api_access_token;
            string func = apiUrl + "IncrementAICharacterInteraction";
            string formData = data.ToJson();

            using (UnityWebRequest request = AzureFunctionsRequest.Post(func, accessToken, formData))
            {
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.Log($"[{nameof(AnalyticsSystem)}] Failed to increment AI character interaction from backup: " + request.error);
                    yield break;
                }
                
                string responseText = EncryptionUtility.DecryptString(request.downloadHandler.text);
                
                Debug.Log($"[{nameof(AnalyticsSystem)}] " + responseText + ".");
                Debug.Log($"[{nameof(AnalyticsSystem)}] Posted {data.interactionAmount} leftover amount of interactions from backup.");
                data.Reset();
            }
        }
        
        /// <summary>
        /// The backup is sent before the remote total is read, so the fetched total can include
        /// those backed-up interactions; the callback runs after both steps, even when either
        /// request fails.
        /// </summary>
        private IEnumerator InitializationRoutine(Action callback)
        {
            yield return PostBackedUpInteractionAmountRoutine();
            yield return GetRemoteAICharacterInteractionAmountRoutine();
            
            callback?.Invoke();
        }
        
        private IEnumerator PostBackedUpInteractionAmountRoutine()
        {            
            if (!PlayerPrefs.HasKey(INTERACTION_BACKUP_KEY))
            {
                yield break;
            }

            CharacterInteractionData data = JsonConvert.DeserializeObject<CharacterInteractionData>(PlayerPrefs.GetString(INTERACTION_BACKUP_KEY));
            Debug.Log($"[{nameof(AnalyticsSystem)}] Posting backed up AI character interaction amount: {data.interactionAmount}");

            yield return PostInteractionAmountFromBackupRoutine(data);
            
            // A non-zero count means the send failed, so the backup stays for the next Initialize.
            if (data.interactionAmount == 0)
            {
                PlayerPrefs.DeleteKey(INTERACTION_BACKUP_KEY);
            }
        }
        
        /// <summary>
        /// Replaces the local total with the server's count for the user's organization.
        /// </summary>
        private IEnumerator GetRemoteAICharacterInteractionAmountRoutine()
        {
            Dictionary<string, object> data = new()
            {
                { "organization", _user.organization }
            };

            using (UnityWebRequest request = AzureFunctionsRequest.Get(_user, data, "GetAICharacterInteractionAmount"))
            {
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.Log($"[{nameof(AnalyticsSystem)}] Failed to get AI character interaction amount: " + request.error);
                    yield break;
                }
                
                string responseText = EncryptionUtility.DecryptString(request.downloadHandler.text);
                
                // When parsing fails, TryParse leaves amount at 0, and that 0 is still stored as
                // the total.
                if (!int.TryParse(responseText, out int amount))
                {
                    Debug.LogError("Failed to parse AI character interaction amount from response: " + responseText);
                }
                
                AICharacterInteractionAmount = amount;
                
                Debug.Log($"[{nameof(AnalyticsSystem)}] Got AI character interaction amount from database: " + AICharacterInteractionAmount);
            }
        }
    }
}
