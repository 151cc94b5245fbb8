using System;
using System.Linq;
using EchoBackend;
using UnityEngine;

namespace Echo.Example
{
    /// <summary>
    /// The start: does the host's part for one app. It starts the backend stand-in, builds the app's root object as
    /// its scene holds it, runs the engine stand-in's player loop and ends when the app quits or after the given
    /// number of frames. The log goes to the console.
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
                "explore" => AppRoots.BuildExplore,
                "guide" => AppRoots.BuildGuide,
                "create" => AppRoots.BuildCreate,
                "myecho" => AppRoots.BuildMyEcho,
                _ => null
            };

            if (build == null)
            {
                Console.Error.WriteLine("Usage: dotnet run --project example -- explore|guide|create|myecho [frames] [app arguments]");
                return 2;
            }

            using (BackendServer.Start())
            {
                GameObject root = build();
                root.SetActive(true);
                Debug.Log($"[Example] Started {root.name}; running up to {frames} frames");

                EngineLoop.Run(frames);
                Debug.Log(EngineLoop.HasQuit ? "[Example] The app quit" : $"[Example] Stopped after {Time.frameCount} frames");
            }

            return 0;
        }
    }
}
