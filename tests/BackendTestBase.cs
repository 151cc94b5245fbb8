using System;
using System.IO;
using System.Threading.Tasks;
using Auth0.AuthenticationApi;
using Auth0.AuthenticationApi.Models;
using EchoBackend;
using UnityEngine;

namespace Echo.Tests
{
    /// <summary>
    /// Tests against the backend stand-in: each test has its own backend and persistent data folder.
    /// </summary>
    public abstract class BackendTestBase : EngineTestBase
    {
        public const string ANNA_TOKEN = "demo-hospital.anna.9f3c2b7e51d84a06";
        public const string BRAM_TOKEN = "demo-hospital.bram.4d7a19c0e2b35f88";

        private readonly string _dataPath = Path.Combine(Path.GetTempPath(), "echo-tests", Guid.NewGuid().ToString("N"));
        protected readonly BackendServer Backend;

        protected BackendTestBase()
        {
            Environment.SetEnvironmentVariable("ECHO_PERSISTENT_DATA_PATH", _dataPath);
            Backend = BackendServer.Start();
        }

        public override void Dispose()
        {
            base.Dispose();
            Backend.Dispose();
            Environment.SetEnvironmentVariable("ECHO_PERSISTENT_DATA_PATH", null);
            if (Directory.Exists(_dataPath))
            {
                Directory.Delete(_dataPath, true);
            }
        }

        /// <summary>
        /// Activates an app root built as the start builds it (Echo.Example.AppRoots), as its scene loads.
        /// </summary>
        protected static GameObject Start(GameObject root)
        {
            root.SetActive(true);
            EngineLoop.Run(5);
            return root;
        }

        /// <summary>
        /// Signs in as Auth0 would hand the user over, and stores the user and its organisation.
        /// </summary>
        protected static string SignIn(AuthenticationSystem authentication, string token)
        {
            Task<UserInfo> userInfo = new AuthenticationApiClient("echo.eu.auth0.example").GetUserInfoAsync(token);
            ExploreTestKit.WaitForBackend(() => userInfo.IsCompleted);
            string answer = null;
            authentication.StoreDetails(userInfo.Result, token, result => answer = result);
            ExploreTestKit.WaitForBackend(() => answer != null);
            return answer;
        }
    }
}
