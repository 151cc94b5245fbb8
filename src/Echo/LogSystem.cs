/*
 * Captures Unity log messages while the component is enabled, trims each message and stack trace
 * to 2000 characters, and queues them as Log records stamped with session and local time. A
 * coroutine started in Start waits for the connection check and then for an authenticated user,
 * copies that user's identity fields, and then loops once per second. Every m_UploadEverySeconds
 * passes it posts the queued entries one request at a time as JSON, encrypted unless
 * skipEncryption is set. Each entry is removed on success, and the batch stops at the first
 * failure. When there is no connection it stops capturing and ends, and nothing is uploaded.
 */
using UnityEngine;
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Analytics;
using Echo.Shared.Api;

namespace Echo
{
    /// <summary>
    /// In-memory record of one captured message; it stays in LogEntries until its upload succeeds.
    /// </summary>
    public class Log
    {
        public string Type;
        public string TimeStamp;
        public string Session_Id;
        public string Module;
        public string LogData;
        public string Stack;
    }

    /// <summary>
    /// JsonUtility writes field names as they are, so these lowercase names become the JSON keys of
    /// the upload body, together with the identity fields of the user.
    /// </summary>
    public class LogToUpload
    {
        public string type;
        public string timestamp;
        public string session_id;
        public string module;
        public string logdata;
        public string stack;
        public string login;
        public string organization;
        public string environment;
    }

    public class LogSystem : EchoSystem
    {
        [SerializeField]
        List<Echo.Log> LogEntries = new List<Echo.Log>();
        /// <summary>
        /// Counts loop passes, not measured time; each pass waits one second, and uploads add their
        /// own time on top.
        /// </summary>
        [SerializeField]
        float m_CounterForNextUpload = 0;
        /// <summary>
        /// Set to the queue size after each new entry and reset to 0 after each successful upload
        /// request, so it is only a rough count.
        /// </summary>
        [SerializeField]
        int m_NrOfLogrecords = 0;
        [SerializeField]
        float m_UploadEverySeconds = 60;

        /// <summary>
        /// Filled once after authentication and not refreshed afterwards, even though the user
        /// object is re-read before each upload.
        /// </summary>
        string login = "";
        string organization = "";
        string environment = "";
        [SerializeField] string applicationName;

        /// <summary>
        /// Scratch fields reused by every Log call.
        /// </summary>
        string output;
        string stack;

        [Header("Debug Options")]
        [SerializeField] bool skipEncryption;

        /// <summary>
        /// Subscribing here and removing in OnDisable means messages are captured only while the
        /// component is enabled.
        /// </summary>
        private void OnEnable()
        {
            Application.logMessageReceived += Log;
        }

        private void OnDisable()
        {
            Application.logMessageReceived -= Log;
        }

        public void Log(string logString, string stackTrace, LogType type)
        {
            output = logString;
            stack = stackTrace;

            // A 3500-character message is stored as its first 2000 characters; the stack trace is
            // trimmed the same way.
            if (output.Length > 2000)
            {
                output = output.Substring(0, 2000);
            }

            if (stack.Length > 2000)
            {
                stack = stack.Substring(0, 2000);
            }

            CreateLogEntry(output, type.ToString(), stack, applicationName);
        }

        public void CreateLogEntry(string logData, string typeData, string stack, string module)
        {
            Echo.Log log = new Echo.Log();
            log.Type = typeData;
            log.LogData = logData;
            log.Module = module;
            // Combines the analytics session id and the application version, joined by an
            // underscore.
            log.Session_Id = AnalyticsSessionInfo.sessionId.ToString() + "_" + Application.version.ToString();
            DateTime myTime = DateTime.Now;
            // Uses local time on a 24-hour clock; FFF drops trailing zeros, so 120 ms is written
            // as "12".
            string format = "yyyy-MM-dd HH:mm:ss:FFF";
            string myTimeString = myTime.ToString(format);
            log.TimeStamp = myTimeString;
            log.Stack = stack;
            LogEntries.Add(log);

            m_NrOfLogrecords = LogEntries.Count;
        }

        void Start()
        {
            StartCoroutine(SaveLogEntries());
        }

        IEnumerator SaveLogEntries()
        {
            Debug.Log("[LogSystem] Checking connection parameters");
            var connection = EchoApp.GetSharedSystem<ConnectionSystem>();
            var authentication = EchoApp.GetSharedSystem<AuthenticationSystem>();

            // Polls once per frame until ConnectionSystem has finished its check.
            while (!connection.CheckedConnection)
            {
                yield return null;
            }

            // Capture stops here and the coroutine ends, so entries already queued remain in
            // memory and are never sent.
            if (!connection.HasConnection)
            {
                Debug.Log("[LogSystem] No connection, disabling logging");
                Application.logMessageReceived -= Log;
                yield break;
            }

            // Waits for as long as needed; there is no timeout.
            while (!authentication.HasAuthenticatedUser)
            {
                yield return null;
            }

            var user = authentication.currentUser;
            login = user.username;
            organization = user.organization;
            environment = user.licensetype;

            Debug.Log("[LogSystem] Succesfully retrieved connection parameters from AuthenticationSystem, starting log timer");

            while (true)
            {
                //Upload logs
                m_CounterForNextUpload++;

                // The counter is reset before the user check, so if the user has logged out, the
                // next attempt comes after another full interval.
                if (m_UploadEverySeconds <= m_CounterForNextUpload)
                {
                    m_CounterForNextUpload = 0;

                    if (!authentication.HasAuthenticatedUser)
                    {
                        yield return new WaitForSeconds(1);
                        continue;
                    }
                    user = authentication.currentUser;

                    if (LogEntries.Count > 0)
                    {
                        Debug.Log("[LogSystem] Uploading " + LogEntries.Count + " logs for session: " + AnalyticsSessionInfo.sessionId.ToString() + "_" + Application.version.ToString());

                        // Count is read again on every step, so entries logged during the yields
                        // are sent in the same pass; after a success, RemoveAt plus i-- keeps i on
                        // the entry that moved down, e.g. three successes leave i at 0 and the
                        // list empty.
                        for (int i = 0; i < LogEntries.Count; i++)
                        {
                            // The empty form only produces a POST request; its body is replaced by
                            // the raw upload handler below.
                            WWWForm form = new WWWForm();

                            using (UnityEngine.Networking.UnityWebRequest www =
                                UnityEngine.Networking.UnityWebRequest.Post(
                                    user.api_url + "UploadSystemLog", form))
                            {
                                var dataToUpload = new LogToUpload()
                                {
                                    type = LogEntries[i].Type,
                                    timestamp = LogEntries[i].TimeStamp,
                                    session_id = LogEntries[i].Session_Id,
                                    module = LogEntries[i].Module,
                                    logdata = LogEntries[i].LogData,
                                    stack = LogEntries[i].Stack,
                                    login = login,
                                    organization = organization,
                                    environment = environment
                                };

                                var dataString = JsonUtility.ToJson(dataToUpload);
                                if (!skipEncryption)
                                {
                                    dataString = EncryptionUtility.EncryptString(dataString);
                                }

                                UTF8Encoding encoding = new UTF8Encoding();
                                byte[] bytes = encoding.GetBytes(dataString);

                                www.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(bytes);
                                // The user's API access token goes in a custom header with each
                                // request.
                                www.SetRequestHeader("Auth0-Token", user.api_access_token);

                                yield return www.SendWebRequest();

                                if (www.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                                {
                                    Debug.Log("[LogSystem] " + www.error);
                                    // The failed entry and all later ones stay queued for the next
                                    // interval.
                                    break;
                                }
                                else
                                {
                                    LogEntries.RemoveAt(i);
                                    i--;
                                }

                                m_NrOfLogrecords = 0;
                            }
                        }
                    }
                }

                yield return new WaitForSeconds(1);
            }
        }
    }
}
