// Stand-in for UnityEngine.SceneManagement: scenes are named sets of root objects; loading a scene makes an empty one of that name.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly int handle;

        internal Scene(int handle) => this.handle = handle;

        private SceneManager.SceneData Data => SceneManager.Find(handle);

        public string name => Data?.name;

        public string path => Data == null ? null : "Assets/Scenes/" + Data.name + ".unity";

        public bool isLoaded => Data != null && Data.loaded;

        public int buildIndex => -1;

        public int rootCount => Data?.roots.Count ?? 0;

        public bool IsValid() => Data != null;

        public GameObject[] GetRootGameObjects() => Data?.roots.Where(go => go).ToArray() ?? Array.Empty<GameObject>();

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            rootGameObjects.AddRange(GetRootGameObjects());
        }

        public bool Equals(Scene other) => handle == other.handle;

        public override bool Equals(object obj) => obj is Scene other && Equals(other);

        public override int GetHashCode() => handle;

        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;

        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public int handle;
            public string name;
            public bool loaded;
            public readonly List<GameObject> roots = new List<GameObject>();
        }

        private static readonly List<SceneData> _scenes = new List<SceneData>();
        private static int _nextHandle;
        private static SceneData _active;
        private static SceneData _dontDestroyOnLoad;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        static SceneManager() => Reset();

        public static int sceneCount => _scenes.Count;

        internal static Scene DontDestroyOnLoadScene
        {
            get
            {
                _dontDestroyOnLoad ??= NewScene("DontDestroyOnLoad", false);
                return new Scene(_dontDestroyOnLoad.handle);
            }
        }

        internal static void Reset()
        {
            _scenes.Clear();
            _dontDestroyOnLoad = null;
            _active = NewScene("Untitled", true);
        }

        private static SceneData NewScene(string name, bool listed)
        {
            var data = new SceneData { handle = ++_nextHandle, name = name, loaded = true };
            if (listed)
            {
                _scenes.Add(data);
            }

            return data;
        }

        internal static SceneData Find(int handle)
        {
            if (_dontDestroyOnLoad != null && _dontDestroyOnLoad.handle == handle)
            {
                return _dontDestroyOnLoad;
            }

            return _scenes.FirstOrDefault(s => s.handle == handle);
        }

        internal static void AddRoot(GameObject go, Scene scene)
        {
            SceneData data = Find(scene.handle) ?? _active;
            go._scene = new Scene(data.handle);
            data.roots.Add(go);
        }

        internal static void RemoveRoot(GameObject go)
        {
            Find(go._scene.handle)?.roots.Remove(go);
        }

        public static Scene GetActiveScene() => new Scene(_active.handle);

        public static bool SetActiveScene(Scene scene)
        {
            SceneData data = Find(scene.handle);
            if (data == null || !data.loaded)
            {
                return false;
            }

            Scene previous = GetActiveScene();
            _active = data;
            activeSceneChanged?.Invoke(previous, scene);
            return true;
        }

        public static Scene GetSceneAt(int index) => new Scene(_scenes[index].handle);

        public static Scene GetSceneByName(string name)
        {
            SceneData data = _scenes.FirstOrDefault(s => s.name == name);
            return data == null ? default : new Scene(data.handle);
        }

        public static Scene CreateScene(string sceneName)
        {
            var scene = new Scene(NewScene(sceneName, true).handle);
            return scene;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null || Find(scene.handle) == null)
            {
                throw new ArgumentException("Gameobject is not a root in a scene or the scene is not valid.");
            }

            RemoveRoot(go);
            AddRoot(go, scene);
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Load(sceneName, mode);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var operation = new AsyncOperation();
            EngineLoop.Schedule(() =>
            {
                Load(sceneName, mode);
                operation.Complete();
            });
            return operation;
        }

        internal static Scene Load(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneData data in _scenes.ToList())
                {
                    Unload(data);
                }
            }

            Scene scene = CreateScene(sceneName);
            if (mode == LoadSceneMode.Single || _scenes.Count == 1)
            {
                SetActiveScene(scene);
            }

            sceneLoaded?.Invoke(scene, mode);
            return scene;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneData data = Find(scene.handle);
            if (data == null)
            {
                return null;
            }

            var operation = new AsyncOperation();
            EngineLoop.Schedule(() =>
            {
                Unload(data);
                operation.Complete();
            });
            return operation;
        }

        private static void Unload(SceneData data)
        {
            if (!data.loaded)
            {
                return;
            }

            foreach (GameObject root in data.roots.ToList())
            {
                EngineLoop.DestroyNow(root);
            }

            data.loaded = false;
            _scenes.Remove(data);
            if (_active == data)
            {
                _active = _scenes.FirstOrDefault() ?? NewScene("Untitled", true);
            }

            sceneUnloaded?.Invoke(new Scene(data.handle));
        }
    }
}
