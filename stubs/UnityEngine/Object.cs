// Stand-in for UnityEngine.Object: identity, Unity's null semantics once destroyed, Instantiate, Destroy and the Find functions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    public enum FindObjectsInactive
    {
        Exclude,
        Include
    }

    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        private static int _nextInstanceId;

        private int _instanceId = Interlocked.Increment(ref _nextInstanceId);
        private string _name = "";
        internal bool _destroyed;

        public virtual string name
        {
            get => _name;
            set => _name = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _instanceId;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

        public override int GetHashCode() => _instanceId;

        public override string ToString() => $"{name} ({GetType().FullName})";

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed;
            bool bNull = b is null || b._destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !(o is null) && !o._destroyed;

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Instantiate((Object)original, parent, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Instantiate((Object)original, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Instantiate((Object)original, position, rotation, parent);

        public static Object Instantiate(Object original) => Cloning.Clone(original, null, false, null, null);

        public static Object Instantiate(Object original, Transform parent) => Cloning.Clone(original, parent, false, null, null);

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
            => Cloning.Clone(original, parent, instantiateInWorldSpace, null, null);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
            => Cloning.Clone(original, null, true, position, rotation);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
            => Cloning.Clone(original, parent, true, position, rotation);

        public static AsyncInstantiateOperation<T> InstantiateAsync<T>(T original) where T : Object
            => InstantiateAsync(original, 1);

        public static AsyncInstantiateOperation<T> InstantiateAsync<T>(T original, int count) where T : Object
        {
            var results = new T[count];
            for (int i = 0; i < count; i++)
            {
                results[i] = Instantiate(original);
            }

            return new AsyncInstantiateOperation<T>(results);
        }

        public static AsyncInstantiateOperation<T> InstantiateAsync<T>(T original, Transform parent) where T : Object
        {
            return new AsyncInstantiateOperation<T>(new[] { Instantiate(original, parent) });
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!obj)
            {
                return;
            }

            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted.");
                return;
            }

            EngineLoop.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj)
            {
                EngineLoop.DestroyNow(obj);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is Component c ? c.gameObject : target as GameObject;
            if (go)
            {
                SceneManager.MoveGameObjectToScene(go.transform.root.gameObject, SceneManager.DontDestroyOnLoadScene);
            }
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include).Cast<T>().ToArray();

        public static T FindFirstObjectByType<T>() where T : Object => (T)FindAll(typeof(T), false).FirstOrDefault();

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => (T)FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();

        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => FindFirstObjectByType<T>(findObjectsInactive);

        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
            => (T)FindAll(typeof(T), includeInactive).FirstOrDefault();

        private static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (GameObject go in GameObject.AllGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }

                if (type.IsInstanceOfType(go))
                {
                    yield return go;
                    continue;
                }

                foreach (Component component in go.ComponentsSnapshot())
                {
                    if (type.IsInstanceOfType(component))
                    {
                        yield return component;
                    }
                }
            }

            foreach (ScriptableObject so in ScriptableObject.Live)
            {
                if (type.IsInstanceOfType(so))
                {
                    yield return so;
                }
            }
        }

        internal void ResetInstanceId() => _instanceId = Interlocked.Increment(ref _nextInstanceId);

        internal object CloneMemberwise() => MemberwiseClone();
    }

    public class AsyncInstantiateOperation<T> : AsyncOperation
    {
        internal AsyncInstantiateOperation(T[] result)
        {
            Result = result;
            Complete();
        }

        public T[] Result { get; }
    }
}
