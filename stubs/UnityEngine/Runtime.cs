// Stand-in for Unity's runtime statics: Debug (to the console), Application, Time, PlayerPrefs, SystemInfo, Screen, Cursor, Random and Resources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Debug
    {
        private static readonly object _lock = new object();

        public static bool isDebugBuild => true;

        public static void Log(object message) => Write(LogType.Log, message);

        public static void Log(object message, Object context) => Write(LogType.Log, message);

        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));

        public static void LogWarning(object message) => Write(LogType.Warning, message);

        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);

        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));

        public static void LogError(object message) => Write(LogType.Error, message);

        public static void LogError(object message, Object context) => Write(LogType.Error, message);

        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));

        public static void LogException(Exception exception) => Write(LogType.Exception, exception, exception.StackTrace ?? "");

        public static void LogException(Exception exception, Object context) => LogException(exception);

        public static void Assert(bool condition, object message = null)
        {
            if (!condition)
            {
                Write(LogType.Assert, message ?? "Assertion failed");
            }
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f)
        {
        }

        private static void Write(LogType type, object message, string stackTrace = "")
        {
            string text = message is Exception e ? $"{e.GetType().Name}: {e.Message}" : message?.ToString() ?? "Null";
            lock (_lock)
            {
                Console.WriteLine(type == LogType.Log ? text : $"{type}: {text}");
            }

            Application.RaiseLog(text, stackTrace, type);
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WebGLPlayer = 17
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork
    }

    public enum SystemLanguage
    {
        Dutch = 6,
        English = 10,
        Unknown = 42
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        private static readonly List<string> _openedUrls = new List<string>();

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool isMobilePlatform => false;
        public static bool runInBackground { get; set; } = true;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string version => "1.0.0";
        public static string productName { get; set; } = "Echo";
        public static string companyName => "Echo";
        public static string identifier => "com.echo.app";
        public static string unityVersion => "6000.0.0f1";
        public static int targetFrameRate { get; set; } = -1;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;

        /// <summary>The folder set by ECHO_PERSISTENT_DATA_PATH, else a folder under the system's temporary path.</summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("ECHO_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                {
                    path = Path.Combine(Path.GetTempPath(), "Echo", "PersistentData");
                }

                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string temporaryCachePath
        {
            get
            {
                string path = Path.Combine(persistentDataPath, "Cache");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string dataPath => AppContext.BaseDirectory;

        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        /// <summary>The URLs OpenURL was asked to open, in order (the stand-in opens no browser).</summary>
        public static IReadOnlyList<string> OpenedUrls => _openedUrls;

        public static void OpenURL(string url)
        {
            _openedUrls.Add(url);
            Debug.Log($"[Application] OpenURL {url}");
        }

        public static void Quit() => EngineLoop.RequestQuit();

        public static void Quit(int exitCode) => EngineLoop.RequestQuit();

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
            if (EngineLoop.IsMainThread)
            {
                logMessageReceived?.Invoke(condition, stackTrace, type);
            }
            else
            {
                EngineLoop.Context.Post(_ => logMessageReceived?.Invoke(condition, stackTrace, type), null);
            }
        }

        internal static void RaiseQuitting() => quitting?.Invoke();

        internal static void Reset() => _openedUrls.Clear();
    }

    public static class Time
    {
        private static double _time;
        private static double _fixedTime;

        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = EngineLoop.FrameTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static bool inFixedTimeStep { get; internal set; }
        public static float deltaTime => inFixedTimeStep ? fixedDeltaTime : EngineLoop.FrameTime * timeScale;
        public static float unscaledDeltaTime => EngineLoop.FrameTime;
        public static float smoothDeltaTime => deltaTime;
        public static float time => (float)_time;
        public static double timeAsDouble => _time;
        public static float fixedTime => (float)_fixedTime;
        public static float unscaledTime => Math.Max(0, frameCount - 1) * EngineLoop.FrameTime;
        public static float realtimeSinceStartup => unscaledTime;
        public static double realtimeSinceStartupAsDouble => unscaledTime;
        public static float timeSinceLevelLoad => time;

        internal static void Advance(bool firstFrame)
        {
            frameCount++;
            if (!firstFrame)
            {
                _time += EngineLoop.FrameTime * timeScale;
                _fixedTime += fixedDeltaTime;
            }
        }

        internal static void Reset()
        {
            frameCount = 0;
            _time = 0;
            _fixedTime = 0;
            timeScale = 1f;
            fixedDeltaTime = EngineLoop.FrameTime;
        }
    }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public static void SetString(string key, string value) => _values[key] = value;
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => _values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => _values[key] = value;
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => _values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static void SetFloat(string key, float value) => _values[key] = value;
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) => _values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static bool HasKey(string key) => _values.ContainsKey(key);
        public static void DeleteKey(string key) => _values.Remove(key);
        public static void DeleteAll() => _values.Clear();

        public static void Save()
        {
        }
    }

    public enum DeviceType
    {
        Unknown,
        Handheld,
        Console,
        Desktop
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier
        {
            get
            {
                using var sha = SHA1.Create();
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }

        public static string deviceName => Environment.MachineName;
        public static string deviceModel => "PC";
        public static DeviceType deviceType => DeviceType.Desktop;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static string processorType => "x86_64";
        public static int processorCount => Environment.ProcessorCount;
        public static int systemMemorySize => 16384;
        public static string graphicsDeviceName => "Null Device";
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen,
        FullScreenWindow,
        MaximizedWindow,
        Windowed
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Random
    {
        private static System.Random _random = new System.Random(12345);

        public static float value => (float)_random.NextDouble();

        public static void InitState(int seed) => _random = new System.Random(seed);

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)_random.NextDouble() * (maxInclusive - minInclusive);

        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : _random.Next(minInclusive, maxExclusive);

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = _random.NextDouble() * Math.PI * 2;
                double radius = Math.Sqrt(_random.NextDouble());
                return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
            }
        }

        public static Vector3 onUnitSphere => new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)).normalized;

        public static Vector3 insideUnitSphere => onUnitSphere * (float)Math.Pow(_random.NextDouble(), 1.0 / 3.0);
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>();

        /// <summary>Stand-in only: makes an asset loadable under its Resources path, as the Resources folder would.</summary>
        public static void Register(string path, Object asset) => _assets[path] = asset;

        public static T Load<T>(string path) where T : Object => _assets.TryGetValue(path, out Object asset) ? asset as T : null;

        public static Object Load(string path) => Load<Object>(path);

        public static T[] LoadAll<T>(string path) where T : Object
            => _assets.Where(a => a.Key == path || a.Key.StartsWith(path.TrimEnd('/') + "/")).Select(a => a.Value).OfType<T>().ToArray();

        internal static void Reset() => _assets.Clear();

        public static AsyncOperation UnloadUnusedAssets()
        {
            var operation = new AsyncOperation();
            operation.Complete();
            return operation;
        }
    }
}
