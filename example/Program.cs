using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Echo.Example
{
    /// <summary>
    /// The start: does the host's part for one app. It builds the app's root object as its scene holds it,
    /// runs the engine stand-in's player loop and ends when the app quits or after the given number of frames.
    /// Usage: dotnet run --project example -- explore|guide|create|myecho [frames] [app arguments such as -desktop]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string app = args.FirstOrDefault()?.ToLowerInvariant();
            int frames = args.Length > 1 && int.TryParse(args[1], out int count) ? count : 250;

            Func<GameObject> build = app switch
            {
                "explore" => () => BuildRoot("EchoExplore"),
                "guide" => () => BuildRoot("EchoGuide"),
                "create" => () => BuildRoot("EchoCreate"),
                "myecho" => () => BuildRoot("MyEcho"),
                _ => null
            };

            if (build == null)
            {
                Console.Error.WriteLine("Usage: dotnet run --project example -- explore|guide|create|myecho [frames] [app arguments]");
                return 2;
            }

            SceneManager.SetActiveScene(SceneManager.CreateScene(app == "explore" ? "EchoExplore" : app == "guide" ? "EchoGuide" : app == "create" ? "EchoCreate" : "MyEcho"));
            GameObject root = build();
            root.SetActive(true);
            Debug.Log($"[Example] Started {root.name}; running up to {frames} frames");

            EngineLoop.Run(frames);
            Debug.Log(EngineLoop.HasQuit ? "[Example] The app quit" : $"[Example] Stopped after {Time.frameCount} frames");
            return 0;
        }

        /// <summary>
        /// The app's root object with the parts of it that are in the build so far, inactive until it is complete,
        /// as a scene holds it before it loads.
        /// </summary>
        private static GameObject BuildRoot(string name)
        {
            var root = new GameObject(name);
            root.SetActive(false);
            return root;
        }
    }
}
