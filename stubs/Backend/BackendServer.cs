// Stand-in for the Echo platform backend (Azure Functions, blob storage, app services), the LicenseSpring API and Auth0's device flow and userinfo: one HTTP server on 127.0.0.1 over the in-memory store.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace EchoBackend
{
    /// <summary>
    /// Serves the code's backend hosts as <c>{BaseUrl}/{original host}{original path and query}</c> (the route the
    /// UnityWebRequest stand-in takes when ECHO_BACKEND_URL is set), and the organisation's own urls
    /// <c>{BaseUrl}/api/</c> and <c>{BaseUrl}/blob</c> directly. Requests are handled off the main thread.
    /// </summary>
    public sealed class BackendServer : IDisposable
    {
        public const string UrlVariable = "ECHO_BACKEND_URL";

        private const string DataResourceName = "EchoBackend.BackendData.json";

        private readonly HttpListener _listener;
        private readonly BackendStore _store;
        private readonly PlatformFunctions _functions;
        private readonly DeviceAuthorization _signIn;
        private readonly CancellationTokenSource _stopping = new CancellationTokenSource();
        private readonly Task _loop;
        private string _previousUrl;

        public string BaseUrl { get; }

        private BackendServer(HttpListener listener, string baseUrl, BackendStore store)
        {
            _listener = listener;
            BaseUrl = baseUrl;
            _store = store;
            _functions = new PlatformFunctions(store, baseUrl);
            _signIn = new DeviceAuthorization(store);
            _loop = Task.Run(ListenAsync);
        }

        /// <summary>Starts a server over the data file in stubs/Backend and sets ECHO_BACKEND_URL to its url.</summary>
        public static BackendServer Start()
        {
            using Stream stream = typeof(BackendServer).Assembly.GetManifestResourceStream(DataResourceName);
            using var reader = new StreamReader(stream);
            return StartWith(reader.ReadToEnd());
        }

        /// <summary>Starts a server over the given data file (same format as stubs/Backend/BackendData.json).</summary>
        public static BackendServer Start(string dataFilePath)
        {
            return StartWith(File.ReadAllText(dataFilePath));
        }

        /// <summary>Stand-in only: a copy of the current store in the data file's format, to check what the code changed.</summary>
        public JObject Snapshot()
        {
            lock (_store.Sync)
            {
                return _store.Snapshot();
            }
        }

        /// <summary>Stops the server; ECHO_BACKEND_URL gets back the value it had before Start.</summary>
        public void Dispose()
        {
            if (_stopping.IsCancellationRequested)
            {
                return;
            }

            _stopping.Cancel();
            _listener.Close();
            try
            {
                _loop.Wait(TimeSpan.FromSeconds(5));
            }
            catch (AggregateException)
            {
            }

            if (Environment.GetEnvironmentVariable(UrlVariable) == BaseUrl)
            {
                Environment.SetEnvironmentVariable(UrlVariable, _previousUrl);
            }
        }

        private static BackendServer StartWith(string json)
        {
            BackendStore store = BackendStore.Load(json);
            foreach (JObject organization in store.Organizations)
            {
                StreamingApi.SeedAssistants(organization);
            }

            for (int attempt = 0; ; attempt++)
            {
                int port = FreePort();
                string baseUrl = $"http://127.0.0.1:{port}";
                var listener = new HttpListener();
                listener.Prefixes.Add(baseUrl + "/");
                try
                {
                    listener.Start();
                }
                catch (HttpListenerException) when (attempt < 5)
                {
                    listener.Close();
                    continue;
                }

                var server = new BackendServer(listener, baseUrl, store);
                server._previousUrl = Environment.GetEnvironmentVariable(UrlVariable);
                Environment.SetEnvironmentVariable(UrlVariable, baseUrl);
                return server;
            }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task ListenAsync()
        {
            while (!_stopping.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (_stopping.IsCancellationRequested)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            BackendResponse response;
            try
            {
                BackendRequest request = Read(context.Request);
                lock (_store.Sync)
                {
                    response = Route(request);
                }
            }
            catch (Exception exception)
            {
                response = BackendResponse.Text(500, "Internal server error: " + exception.Message);
            }

            try
            {
                HttpListenerResponse output = context.Response;
                output.StatusCode = response.Status;
                foreach (var header in response.Headers)
                {
                    output.Headers[header.Key] = header.Value;
                }

                if (response.Status == 304)
                {
                    output.Close();
                    return;
                }

                output.ContentType = response.ContentType;
                output.ContentLength64 = response.Body.Length;
                output.OutputStream.Write(response.Body, 0, response.Body.Length);
                output.Close();
            }
            catch (Exception)
            {
                // The client went away; nothing to answer.
            }
        }

        private static BackendRequest Read(HttpListenerRequest input)
        {
            string path = input.Url.AbsolutePath.TrimStart('/');
            int slash = path.IndexOf('/');
            string host = slash < 0 ? path : path.Substring(0, slash);
            string rest = slash < 0 ? string.Empty : path.Substring(slash + 1);

            var request = new BackendRequest
            {
                Method = input.HttpMethod,
                Host = Uri.UnescapeDataString(host).ToLowerInvariant(),
                Path = Uri.UnescapeDataString(rest),
                Query = input.Url.Query.TrimStart('?')
            };
            request.Headers.Add(input.Headers);

            using var body = new MemoryStream();
            input.InputStream.CopyTo(body);
            request.Body = body.ToArray();
            return request;
        }

        private BackendResponse Route(BackendRequest request)
        {
            switch (request.Host)
            {
                case "platform-integration-dev.example":
                    return Function(request, "platformfunctionsdev/");
                case "platform-integration.example":
                    return Function(request, "platformfunctions/");
                case "api":
                    return Function(request, string.Empty);
                case "service-gateway.example":
                    return request.Path == "app/Authenticate" ? _functions.Authenticate(request) : NotFound();
                case "app-backend.example":
                    return request.Path == "api/GetLatestAppVersion" ? _functions.GetLatestAppVersion(request) : NotFound();
                case "blob":
                case "storage-dev.example":
                case "storage-prod.example":
                    return BlobStorage.Get(_store, request);
                case "stream":
                    return StreamingApi.Handle(request);
                case "api.licensespring.com":
                    return LicenseServer.LicenseSpringServer.Handle(request);
                default:
                    return request.Path == "userinfo" ? _functions.UserInfo(request) : _signIn.Handle(request) ?? NotFound();
            }
        }

        private BackendResponse Function(BackendRequest request, string prefix)
        {
            if (!request.Path.StartsWith(prefix, StringComparison.Ordinal) || request.Path.Length == prefix.Length)
            {
                return NotFound();
            }

            try
            {
                return _functions.Invoke(request.Path.Substring(prefix.Length), request);
            }
            catch (Exception exception)
            {
                return BackendResponse.Encrypted(500, "Internal server error: " + exception.Message);
            }
        }

        private static BackendResponse NotFound() => BackendResponse.Text(404, "Not Found");
    }
}
