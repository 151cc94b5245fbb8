// Stand-in for UnityEngine.Networking.UnityWebRequest: real HTTP through one shared HttpClient off the main thread; state and completion applied on the main thread on a later frame; the code's backend hosts routed to ECHO_BACKEND_URL when it is set.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest webRequest) => this.webRequest = webRequest;

        public UnityWebRequest webRequest { get; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        /// <summary>The environment variable holding the backend stand-in's base url (e.g. http://127.0.0.1:5123).</summary>
        internal const string BackendVariable = "ECHO_BACKEND_URL";

        /// <summary>The hosts of the code's backends; with ECHO_BACKEND_URL set they are reached at {ECHO_BACKEND_URL}/{host}{path and query}.</summary>
        internal static readonly string[] BackendHosts =
        {
            "platform-integration-dev.example",
            "platform-integration.example",
            "service-gateway.example",
            "app-backend.example",
            "storage-dev.example",
            "storage-prod.example",
            "api.licensespring.com"
        };

        private static readonly string[] SystemHeaders =
        {
            "accept-charset", "access-control-request-headers", "access-control-request-method", "connection", "content-length",
            "date", "dnt", "expect", "host", "keep-alive", "origin", "referer", "te", "trailer", "transfer-encoding", "upgrade", "via"
        };

        private static readonly Lazy<HttpClient> _client = new Lazy<HttpClient>(() => new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            UseCookies = false
        })
        {
            Timeout = Timeout.InfiniteTimeSpan
        });

        private readonly ConcurrentQueue<Action> _changes = new ConcurrentQueue<Action>();
        private readonly Dictionary<string, string> _requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> _responseHeaders;
        private string _url;
        private string _method = "GET";
        private int _timeout;
        private UploadHandler _uploadHandler;
        private DownloadHandler _downloadHandler;
        private UnityWebRequestAsyncOperation _operation;
        private CancellationTokenSource _cancellation;
        private int _sentFrame;
        private bool _receiveRefused;
        private long? _contentLength;
        private ulong _downloadedBytes;

        public UnityWebRequest(string url, string method)
        {
            _url = url;
            _method = method;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            _url = url;
            _method = method;
            _downloadHandler = downloadHandler;
            _uploadHandler = uploadHandler;
        }

        public string url
        {
            get => _url;
            set
            {
                CheckNotSent();
                _url = value;
            }
        }

        public string method
        {
            get => _method;
            set
            {
                CheckNotSent();
                _method = value;
            }
        }

        /// <summary>Seconds before the request is given up; 0 waits without limit.</summary>
        public int timeout
        {
            get => _timeout;
            set
            {
                CheckNotSent();
                _timeout = Math.Max(0, value);
            }
        }

        public UploadHandler uploadHandler
        {
            get => _uploadHandler;
            set
            {
                CheckNotSent();
                _uploadHandler = value;
            }
        }

        public DownloadHandler downloadHandler
        {
            get => _downloadHandler;
            set
            {
                CheckNotSent();
                _downloadHandler = value;
            }
        }

        public Result result { get; private set; } = Result.InProgress;

        public bool isDone { get; private set; }

        public string error { get; private set; }

        public long responseCode { get; private set; }

        public float downloadProgress
        {
            get
            {
                if (isDone)
                {
                    return 1f;
                }

                return _contentLength > 0 ? (float)_downloadedBytes / _contentLength.Value : 0f;
            }
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET", new DownloadHandlerBuffer(), null);

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var request = new UnityWebRequest(uri, "POST", new DownloadHandlerBuffer(), null);
            if (formData != null)
            {
                byte[] data = formData.data;
                if (data.Length > 0)
                {
                    request.uploadHandler = new UploadHandlerRaw(data);
                }

                foreach (KeyValuePair<string, string> header in formData.headers)
                {
                    request.SetRequestHeader(header.Key, header.Value);
                }
            }

            return request;
        }

        /// <summary>The post data is url-encoded and sent as application/x-www-form-urlencoded, as Unity's two-argument Post does.</summary>
        public static UnityWebRequest Post(string uri, string postData)
        {
            var request = new UnityWebRequest(uri, "POST", new DownloadHandlerBuffer(), null);
            if (!string.IsNullOrEmpty(postData))
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(WebUtility.UrlEncode(postData)))
                {
                    contentType = "application/x-www-form-urlencoded"
                };
            }

            return request;
        }

        public void SetRequestHeader(string name, string value)
        {
            CheckNotSent();
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            }

            if (value == null)
            {
                throw new ArgumentException("Cannot set a Request header with a null");
            }

            if (SystemHeaders.Contains(name.ToLowerInvariant()))
            {
                throw new InvalidOperationException("Cannot override system-specified headers");
            }

            _requestHeaders[name] = value;
        }

        public string GetResponseHeader(string name)
            => _responseHeaders != null && _responseHeaders.TryGetValue(name, out string value) ? value : null;

        public Dictionary<string, string> GetResponseHeaders()
            => _responseHeaders == null ? null : new Dictionary<string, string>(_responseHeaders, StringComparer.OrdinalIgnoreCase);

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent and its original operation has not been disposed");
            }

            _operation = new UnityWebRequestAsyncOperation(this);
            _sentFrame = Time.frameCount;
            _cancellation = new CancellationTokenSource();
            RequestPump.Track(this);

            HttpRequestMessage message;
            try
            {
                message = BuildMessage();
            }
            catch (Exception e) when (e is UriFormatException || e is ArgumentException || e is NotSupportedException)
            {
                string text = e is NotSupportedException ? "Unsupported Protocol" : "Malformed URL";
                Apply(() => Finish(Result.ConnectionError, text));
                return _operation;
            }

            CancellationTokenSource cancellation = _cancellation;
            int timeoutSeconds = _timeout;
            Task.Run(() => Transfer(message, cancellation, timeoutSeconds));
            return _operation;
        }

        public void Abort()
        {
            if (_operation == null || isDone)
            {
                return;
            }

            _cancellation?.Cancel();
        }

        public void Dispose()
        {
            Abort();
            _downloadHandler?.Dispose();
            _uploadHandler?.Dispose();
        }

        /// <summary>The url the request is sent to: a backend host's url rewritten to the backend stand-in when ECHO_BACKEND_URL is set; any other url unchanged.</summary>
        internal static string Route(string url)
        {
            string backend = Environment.GetEnvironmentVariable(BackendVariable);
            if (string.IsNullOrEmpty(backend) || url == null)
            {
                return url;
            }

            int schemeEnd = url.IndexOf("://", StringComparison.Ordinal);
            if (schemeEnd < 0)
            {
                return url;
            }

            int hostStart = schemeEnd + 3;
            int hostEnd = url.IndexOfAny(new[] { '/', '?', '#' }, hostStart);
            if (hostEnd < 0)
            {
                hostEnd = url.Length;
            }

            string host = url.Substring(hostStart, hostEnd - hostStart);
            host = host.Substring(host.LastIndexOf('@') + 1);
            int port = host.IndexOf(':');
            if (port >= 0)
            {
                host = host.Substring(0, port);
            }

            if (!BackendHosts.Contains(host, StringComparer.OrdinalIgnoreCase))
            {
                return url;
            }

            string rest = url.Substring(hostEnd);
            int fragment = rest.IndexOf('#');
            if (fragment >= 0)
            {
                rest = rest.Substring(0, fragment);
            }

            if (!rest.StartsWith("/", StringComparison.Ordinal))
            {
                rest = "/" + rest;
            }

            return backend.TrimEnd('/') + "/" + host.ToLowerInvariant() + rest;
        }

        private void CheckNotSent()
        {
            if (_operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; its request parameters cannot be changed");
            }
        }

        private HttpRequestMessage BuildMessage()
        {
            var uri = new Uri(Route(_url), UriKind.Absolute);
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                throw new NotSupportedException(uri.Scheme);
            }

            var message = new HttpRequestMessage(new HttpMethod(string.IsNullOrEmpty(_method) ? "GET" : _method), uri);
            byte[] body = _uploadHandler?.data;
            if (body != null)
            {
                message.Content = new ByteArrayContent(body);
                string contentType = (_requestHeaders.TryGetValue("Content-Type", out string header) ? header : null) ?? _uploadHandler.contentType ?? "application/octet-stream";
                message.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
            }

            foreach (KeyValuePair<string, string> header in _requestHeaders)
            {
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            return message;
        }

        /// <summary>Runs on a worker thread: sends, then streams the body; every state change goes back to the main thread in order.</summary>
        private async Task Transfer(HttpRequestMessage message, CancellationTokenSource cancellation, int timeoutSeconds)
        {
            using var timeout = timeoutSeconds > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)) : new CancellationTokenSource();
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token, timeout.Token);
            try
            {
                using HttpResponseMessage response = await _client.Value.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, IEnumerable<string>> header in response.Headers.Concat(response.Content.Headers))
                {
                    headers[header.Key] = string.Join(", ", header.Value);
                }

                long code = (long)response.StatusCode;
                string reason = string.IsNullOrEmpty(response.ReasonPhrase) ? ReasonOf(response.StatusCode) : response.ReasonPhrase;
                string charset = response.Content.Headers.ContentType?.CharSet;
                long? length = response.Content.Headers.ContentLength;
                Apply(() => ApplyHeaders(code, headers, charset, length));

                using Stream stream = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
                var buffer = new byte[64 * 1024];
                int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, linked.Token).ConfigureAwait(false)) > 0)
                {
                    var chunk = new byte[read];
                    Array.Copy(buffer, chunk, read);
                    Apply(() => ApplyChunk(chunk));
                }

                Apply(() =>
                {
                    if (_receiveRefused)
                    {
                        Finish(Result.DataProcessingError, "Data Processing Error, see Download Handler error");
                    }
                    else if (code >= 400)
                    {
                        Finish(Result.ProtocolError, $"HTTP/1.1 {code} {reason}");
                    }
                    else
                    {
                        Finish(Result.Success, null);
                    }
                });
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                Apply(() => Finish(_receiveRefused ? Result.DataProcessingError : Result.ConnectionError,
                    _receiveRefused ? "Data Processing Error, see Download Handler error" : "Request aborted"));
            }
            catch (OperationCanceledException) when (timeout.IsCancellationRequested)
            {
                Apply(() => Finish(Result.ConnectionError, "Request timeout"));
            }
            catch (HttpRequestException e)
            {
                string text = e.HttpRequestError switch
                {
                    HttpRequestError.NameResolutionError => "Cannot resolve destination host",
                    HttpRequestError.SecureConnectionError => "Unable to complete SSL connection",
                    HttpRequestError.ResponseEnded => "Received no data in response",
                    _ => "Cannot connect to destination host"
                };
                Apply(() => Finish(Result.ConnectionError, text));
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException)
            {
                Apply(() => Finish(Result.ConnectionError, "Cannot connect to destination host"));
            }
            finally
            {
                message.Dispose();
            }
        }

        /// <summary>Queues the change; RequestPump applies it on the main thread in the update of a frame after the one the request was sent in.</summary>
        private void Apply(Action change)
        {
            _changes.Enqueue(change);
            RequestPump.Signal();
        }

        internal bool CanApply => Time.frameCount > _sentFrame;

        internal bool HasChanges => !_changes.IsEmpty;

        internal void ApplyChanges()
        {
            while (_changes.TryDequeue(out Action change))
            {
                try
                {
                    change();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private void ApplyHeaders(long code, Dictionary<string, string> headers, string charset, long? length)
        {
            if (isDone)
            {
                return;
            }

            responseCode = code;
            _responseHeaders = headers;
            _contentLength = length;
            _downloadHandler?.BeginResponse(charset, length);
        }

        private void ApplyChunk(byte[] chunk)
        {
            if (isDone || _receiveRefused)
            {
                return;
            }

            _downloadedBytes += (ulong)chunk.Length;
            if (_downloadHandler == null)
            {
                return;
            }

            bool accepted;
            try
            {
                accepted = _downloadHandler.Receive(chunk);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                accepted = false;
            }

            if (!accepted)
            {
                _receiveRefused = true;
                _cancellation.Cancel();
            }

            _operation.SetProgress(downloadProgress);
        }

        private void Finish(Result outcome, string errorText)
        {
            if (isDone)
            {
                return;
            }

            if (_downloadHandler != null)
            {
                try
                {
                    _downloadHandler.Complete();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }

                if (outcome == Result.Success && _downloadHandler.error != null)
                {
                    outcome = Result.DataProcessingError;
                    errorText = "Data Processing Error, see Download Handler error";
                }
            }

            result = outcome;
            error = errorText;
            isDone = true;
            _operation.Complete();
        }

        private static string ReasonOf(HttpStatusCode code)
        {
            string name = code.ToString();
            var builder = new StringBuilder();
            foreach (char c in name)
            {
                if (char.IsUpper(c) && builder.Length > 0)
                {
                    builder.Append(' ');
                }

                builder.Append(c);
            }

            return builder.ToString();
        }
    }

    /// <summary>
    /// Applies the changes of requests in flight on the main thread, once per frame in the update. While a request is in flight and
    /// nothing has arrived, a frame waits up to one frame time (EngineLoop.FrameTime) of real time for the network, so a run's frame
    /// count tracks the time the network takes.
    /// </summary>
    internal static class RequestPump
    {
        private static readonly List<UnityWebRequest> _inFlight = new List<UnityWebRequest>();
        private static readonly ManualResetEventSlim _signal = new ManualResetEventSlim(false);
        private static int _scheduledFrame = -1;

        public static void Track(UnityWebRequest request)
        {
            _inFlight.Add(request);
            Ensure();
        }

        public static void Signal() => _signal.Set();

        /// <summary>A new player run tracks no request and has no pump scheduled (EngineLoop.Reset drops the scheduled one).</summary>
        internal static void Reset()
        {
            _inFlight.Clear();
            _scheduledFrame = -1;
        }

        private static void Ensure()
        {
            int frame = Time.frameCount;
            if (_scheduledFrame >= 0 && frame >= _scheduledFrame && frame <= _scheduledFrame + 1)
            {
                return;
            }

            _scheduledFrame = frame;
            EngineLoop.Schedule(Pump, EngineLoop.UpdatePhase, Ready);
        }

        private static bool Ready()
        {
            if (!_inFlight.Any(r => r.CanApply))
            {
                return false;
            }

            if (!_inFlight.Any(r => r.CanApply && r.HasChanges))
            {
                _signal.Wait(TimeSpan.FromSeconds(EngineLoop.FrameTime));
            }

            return true;
        }

        private static void Pump()
        {
            _scheduledFrame = -1;
            _signal.Reset();
            foreach (UnityWebRequest request in _inFlight.ToList())
            {
                if (request.CanApply)
                {
                    request.ApplyChanges();
                }
            }

            _inFlight.RemoveAll(r => r.isDone);
            if (_inFlight.Count > 0)
            {
                Ensure();
            }
        }
    }
}
