// Stand-in for Unity's player loop: one static loop that the example and the tests step; it calls the lifecycle messages in Unity's order.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        /// <summary>Seconds of game time that pass with each frame.</summary>
        public const float FrameTime = 0.02f;

        internal const BindingFlags MessageFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal const int StartPhase = 0, FixedPhase = 1, UpdatePhase = 2, LatePhase = 3, EndPhase = 4, IdlePhase = 5;

        private static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> _pendingStart = new List<MonoBehaviour>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly List<Invocation> _invokes = new List<Invocation>();
        private static readonly List<(Object target, float time)> _destroyQueue = new List<(Object, float)>();
        private static readonly List<PendingAction> _scheduled = new List<PendingAction>();
        private static readonly ConcurrentDictionary<(Type, string, int), MethodInfo> _messages = new ConcurrentDictionary<(Type, string, int), MethodInfo>();
        private static readonly EngineSynchronizationContext _context = new EngineSynchronizationContext();
        private static bool _initialized;
        private static bool _quitRequested;

        internal static int Phase { get; private set; } = IdlePhase;

        internal static int MainThreadId { get; private set; } = Thread.CurrentThread.ManagedThreadId;

        public static bool HasQuit { get; private set; }

        public static SynchronizationContext Context => _context;

        /// <summary>Runs one frame: Start, FixedUpdate, Update, coroutines and posted continuations, LateUpdate, end of frame.</summary>
        public static void Step()
        {
            EnterMainThread();
            if (HasQuit)
            {
                return;
            }

            Time.Advance(!_initialized);
            if (!_initialized)
            {
                _initialized = true;
                RunInitializeOnLoadMethods();
            }

            Phase = StartPhase;
            RunStarts();

            Phase = FixedPhase;
            Time.inFixedTimeStep = true;
            ForEachRunning("FixedUpdate");
            Time.inFixedTimeStep = false;
            ResumeCoroutines(FixedPhase);
            RunScheduled(FixedPhase);

            Phase = UpdatePhase;
            ForEachRunning("Update");
            RunInvokes();
            ResumeCoroutines(UpdatePhase);
            RunScheduled(UpdatePhase);
            _context.Execute();

            Phase = LatePhase;
            ForEachRunning("LateUpdate");

            Phase = EndPhase;
            ResumeCoroutines(EndPhase);
            RunScheduled(EndPhase);
            ProcessDestroyQueue();

            Phase = IdlePhase;
            if (_quitRequested)
            {
                Quit();
            }
        }

        /// <summary>Runs the given number of frames, or fewer when the application quits.</summary>
        public static void Run(int frames)
        {
            for (int i = 0; i < frames && !HasQuit; i++)
            {
                Step();
            }
        }

        /// <summary>Steps frames until the condition holds; false when it still doesn't after maxFrames.</summary>
        public static bool RunUntil(Func<bool> condition, int maxFrames = 3000)
        {
            EnterMainThread();
            for (int i = 0; i < maxFrames && !HasQuit; i++)
            {
                if (condition())
                {
                    return true;
                }

                Step();
            }

            return condition();
        }

        /// <summary>Destroys every object and starts a new player run: time, scenes and PlayerPrefs start over.</summary>
        public static void Reset()
        {
            EnterMainThread();
            foreach (GameObject go in GameObject.AllGameObjects().Where(g => g.transform.parent == null))
            {
                DestroyNow(go);
            }

            foreach (ScriptableObject so in ScriptableObject.Live.ToList())
            {
                DestroyNow(so);
            }

            _behaviours.Clear();
            _pendingStart.Clear();
            _coroutines.Clear();
            _invokes.Clear();
            _destroyQueue.Clear();
            _scheduled.Clear();
            _context.Clear();
            _quitRequested = false;
            HasQuit = false;
            _initialized = false;
            Time.Reset();
            SceneManager.Reset();
            PlayerPrefs.DeleteAll();
            Application.Reset();
            InputSystem.InputSystem.Reset();
            Physics.Reset();
            Analytics.AnalyticsSessionInfo.Reset();
            Resources.Reset();
            AddressableAssets.Addressables.Reset();
            OpenUtility.Data.Addressable.AddressableContentManager.ClearRuntimeCache();
            Localization.Settings.LocalizationSettings.Reset();
            Networking.RequestPump.Reset();
        }

        private static void EnterMainThread()
        {
            MainThreadId = Thread.CurrentThread.ManagedThreadId;
            if (SynchronizationContext.Current != _context)
            {
                SynchronizationContext.SetSynchronizationContext(_context);
            }
        }

        internal static bool IsMainThread => Thread.CurrentThread.ManagedThreadId == MainThreadId;

        internal static void RequestQuit() => _quitRequested = true;

        private static void Quit()
        {
            foreach (MonoBehaviour mb in _behaviours.ToList())
            {
                SendMessage(mb, "OnApplicationQuit");
            }

            Application.RaiseQuitting();
            foreach (GameObject go in GameObject.AllGameObjects().Where(g => g.transform.parent == null))
            {
                DestroyNow(go);
            }

            HasQuit = true;
        }

        private static void RunInitializeOnLoadMethods()
        {
            var methods = new List<(MethodInfo method, RuntimeInitializeLoadType type)>();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly != typeof(Object).Assembly && !assembly.GetReferencedAssemblies().Any(a => a.Name == typeof(Object).Assembly.GetName().Name))
                {
                    continue;
                }

                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }

                foreach (Type type in types)
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attribute != null && method.GetParameters().Length == 0 && !method.ContainsGenericParameters)
                        {
                            methods.Add((method, attribute.loadType));
                        }
                    }
                }
            }

            foreach (var (method, _) in methods.OrderBy(m => m.type == RuntimeInitializeLoadType.AfterSceneLoad ? 1 : 0))
            {
                Invoke(method, null, null);
            }
        }

        // ---- messages ----

        internal static MethodInfo FindMessage(Type type, string name, int parameterCount = 0)
        {
            return _messages.GetOrAdd((type, name, parameterCount), key =>
            {
                for (Type t = key.Item1; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
                {
                    MethodInfo method = t.GetMethods(MessageFlags | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == key.Item2 && m.GetParameters().Length == key.Item3 && !m.ContainsGenericParameters);
                    if (method != null)
                    {
                        return method;
                    }
                }

                return null;
            });
        }

        /// <summary>Calls a Unity message on the target by reflection, as Unity does; exceptions are logged.</summary>
        public static object SendMessage(object target, string name, params object[] args)
        {
            MethodInfo method = FindMessage(target.GetType(), name, args.Length);
            return method == null ? null : Invoke(method, target, args);
        }

        /// <summary>Sends a message with arguments to every MonoBehaviour on the game object, as physics and particle events do.</summary>
        public static void SendMessageToGameObject(GameObject gameObject, string name, params object[] args)
        {
            foreach (Component component in gameObject.ComponentsSnapshot())
            {
                if (component is MonoBehaviour mb && mb._awoken && !mb._destroyed)
                {
                    SendMessage(mb, name, args);
                }
            }
        }

        private static object Invoke(MethodInfo method, object target, object[] args)
        {
            try
            {
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        // ---- lifecycle ----

        internal static void OnComponentAdded(Component component)
        {
            if (component is MonoBehaviour mb && component.gameObject.activeInHierarchy)
            {
                Activate(mb);
            }
        }

        internal static void PropagateActivation(GameObject go, bool active)
        {
            foreach (Component component in go.ComponentsSnapshot())
            {
                if (component is MonoBehaviour mb && !mb._destroyed)
                {
                    if (active)
                    {
                        Activate(mb);
                    }
                    else
                    {
                        Deactivate(mb);
                    }
                }
            }

            foreach (Transform child in go.transform.ChildrenSnapshot())
            {
                if (child.gameObject.activeSelf)
                {
                    PropagateActivation(child.gameObject, active);
                }
            }
        }

        private static void Activate(MonoBehaviour mb)
        {
            if (!mb.gameObject.activeInHierarchy)
            {
                return;
            }

            if (!mb._awoken)
            {
                mb._awoken = true;
                _behaviours.Add(mb);
                SendMessage(mb, "Awake");
                if (mb._destroyed || !mb.gameObject.activeInHierarchy)
                {
                    return;
                }
            }

            if (mb.enabled && !mb._onEnableCalled)
            {
                mb._onEnableCalled = true;
                SendMessage(mb, "OnEnable");
                QueueStart(mb);
            }
        }

        private static void Deactivate(MonoBehaviour mb)
        {
            if (mb._onEnableCalled)
            {
                mb._onEnableCalled = false;
                SendMessage(mb, "OnDisable");
            }

            StopAllCoroutines(mb);
        }

        internal static void OnEnabledChanged(Behaviour behaviour)
        {
            if (!(behaviour is MonoBehaviour mb) || !mb._awoken || mb._destroyed || !mb.gameObject.activeInHierarchy)
            {
                return;
            }

            if (mb.enabled && !mb._onEnableCalled)
            {
                mb._onEnableCalled = true;
                SendMessage(mb, "OnEnable");
                QueueStart(mb);
            }
            else if (!mb.enabled && mb._onEnableCalled)
            {
                mb._onEnableCalled = false;
                SendMessage(mb, "OnDisable");
            }
        }

        private static void QueueStart(MonoBehaviour mb)
        {
            if (!mb._started && !mb._startQueued)
            {
                mb._startQueued = true;
                _pendingStart.Add(mb);
            }
        }

        private static void RunStarts()
        {
            for (int round = 0; round < 100 && _pendingStart.Count > 0; round++)
            {
                List<MonoBehaviour> batch = _pendingStart.ToList();
                _pendingStart.Clear();
                foreach (MonoBehaviour mb in batch)
                {
                    mb._startQueued = false;
                    if (mb._destroyed || mb._started || !mb.isActiveAndEnabled)
                    {
                        continue;
                    }

                    mb._started = true;
                    if (SendMessage(mb, "Start") is IEnumerator routine)
                    {
                        StartCoroutine(mb, routine);
                    }
                }
            }
        }

        private static void ForEachRunning(string message)
        {
            foreach (MonoBehaviour mb in _behaviours.ToList())
            {
                if (!mb._destroyed && mb._started && mb.isActiveAndEnabled)
                {
                    SendMessage(mb, message);
                }
            }
        }

        // ---- destruction ----

        internal static void QueueDestroy(Object target, float delay)
        {
            if (!_destroyQueue.Any(d => ReferenceEquals(d.target, target)))
            {
                _destroyQueue.Add((target, Time.time + delay));
            }
        }

        private static void ProcessDestroyQueue()
        {
            foreach (var entry in _destroyQueue.ToList())
            {
                if (Time.time + 1e-4f >= entry.time)
                {
                    _destroyQueue.Remove(entry);
                    DestroyNow(entry.target);
                }
            }
        }

        internal static void DestroyNow(Object target)
        {
            if (target is null || target._destroyed)
            {
                return;
            }

            switch (target)
            {
                case GameObject go:
                    List<GameObject> tree = Flatten(go).ToList();
                    List<MonoBehaviour> scripts = tree.SelectMany(g => g._components).OfType<MonoBehaviour>().Where(m => !m._destroyed).ToList();
                    foreach (MonoBehaviour mb in scripts)
                    {
                        Deactivate(mb);
                    }

                    foreach (MonoBehaviour mb in scripts)
                    {
                        if (mb._awoken)
                        {
                            SendMessage(mb, "OnDestroy");
                        }
                    }

                    go.transform.DetachFromParent();
                    foreach (GameObject g in tree)
                    {
                        foreach (Component c in g._components)
                        {
                            MarkDestroyed(c);
                        }

                        g._destroyed = true;
                        GameObject.Forget(g);
                    }

                    break;
                case Component component:
                    if (component is MonoBehaviour script)
                    {
                        Deactivate(script);
                        if (script._awoken)
                        {
                            SendMessage(script, "OnDestroy");
                        }
                    }

                    MarkDestroyed(component);
                    component.gameObject?.RemoveComponent(component);
                    break;
                case ScriptableObject so:
                    SendMessage(so, "OnDisable");
                    SendMessage(so, "OnDestroy");
                    so._destroyed = true;
                    ScriptableObject.Live.Remove(so);
                    break;
                default:
                    target._destroyed = true;
                    break;
            }
        }

        private static void MarkDestroyed(Component component)
        {
            component._destroyed = true;
            if (component is MonoBehaviour mb)
            {
                _behaviours.Remove(mb);
                _pendingStart.Remove(mb);
                mb.CancelDestroyToken();
                CancelInvoke(mb, null);
                StopAllCoroutines(mb);
            }
        }

        private static IEnumerable<GameObject> Flatten(GameObject go)
        {
            yield return go;
            foreach (Transform child in go.transform.ChildrenSnapshot())
            {
                foreach (GameObject g in Flatten(child.gameObject))
                {
                    yield return g;
                }
            }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            _coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        internal static void StopCoroutine(Coroutine coroutine)
        {
            coroutine.done = true;
            _coroutines.Remove(coroutine);
        }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine coroutine in _coroutines.Where(c => c.owner == owner && c.root == routine).ToList())
            {
                StopCoroutine(coroutine);
            }
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine coroutine in _coroutines.Where(c => ReferenceEquals(c.owner, owner)).ToList())
            {
                StopCoroutine(coroutine);
            }
        }

        private static void Advance(Coroutine coroutine)
        {
            while (!coroutine.done)
            {
                IEnumerator top = coroutine.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    StopCoroutine(coroutine);
                    return;
                }

                if (coroutine.done)
                {
                    return;
                }

                if (!moved)
                {
                    coroutine.stack.Pop();
                    if (coroutine.stack.Count == 0)
                    {
                        StopCoroutine(coroutine);
                        return;
                    }

                    continue;
                }

                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    coroutine.stack.Push(nested);
                    continue;
                }

                coroutine.wait = yielded;
                coroutine.yieldFrame = Time.frameCount;
                coroutine.yieldPhase = Phase;
                if (yielded is WaitForSeconds seconds)
                {
                    coroutine.resumeTime = Time.time + seconds.seconds;
                }

                return;
            }
        }

        private static void ResumeCoroutines(int phase)
        {
            foreach (Coroutine coroutine in _coroutines.ToList())
            {
                if (coroutine.done)
                {
                    continue;
                }

                if (!coroutine.owner || !coroutine.owner.gameObject.activeInHierarchy)
                {
                    StopCoroutine(coroutine);
                    continue;
                }

                if (IsReady(coroutine, phase))
                {
                    Advance(coroutine);
                }
            }
        }

        private static bool IsReady(Coroutine coroutine, int phase)
        {
            bool laterFrame = Time.frameCount > coroutine.yieldFrame;
            switch (coroutine.wait)
            {
                case WaitForFixedUpdate _:
                    return phase == FixedPhase && (laterFrame || coroutine.yieldPhase < FixedPhase);
                case WaitForEndOfFrame _:
                    return phase == EndPhase && (laterFrame || coroutine.yieldPhase < EndPhase);
            }

            if (phase != UpdatePhase || !laterFrame)
            {
                return false;
            }

            switch (coroutine.wait)
            {
                case WaitForSeconds _:
                    return Time.time + 1e-4f >= coroutine.resumeTime;
                case AsyncOperation operation:
                    return operation.isDone;
                case Coroutine other:
                    return other.done;
                default:
                    return true;
            }
        }

        // ---- Invoke / InvokeRepeating ----

        private sealed class Invocation
        {
            public MonoBehaviour target;
            public string method;
            public float time;
            public float repeatRate;
        }

        internal static void AddInvoke(MonoBehaviour target, string method, float delay, float repeatRate)
        {
            _invokes.Add(new Invocation { target = target, method = method, time = Time.time + delay, repeatRate = repeatRate });
        }

        internal static void CancelInvoke(MonoBehaviour target, string method)
        {
            _invokes.RemoveAll(i => ReferenceEquals(i.target, target) && (method == null || i.method == method));
        }

        internal static bool IsInvoking(MonoBehaviour target, string method)
            => _invokes.Any(i => ReferenceEquals(i.target, target) && (method == null || i.method == method));

        private static void RunInvokes()
        {
            foreach (Invocation invocation in _invokes.ToList())
            {
                if (!invocation.target || Time.time + 1e-4f < invocation.time || !invocation.target.gameObject.activeInHierarchy)
                {
                    continue;
                }

                SendMessage(invocation.target, invocation.method);
                if (invocation.repeatRate > 0f)
                {
                    invocation.time += invocation.repeatRate;
                }
                else
                {
                    _invokes.Remove(invocation);
                }
            }
        }

        // ---- work scheduled by the other stand-ins (later frames, awaitable waits) ----

        private sealed class PendingAction
        {
            public Func<bool> ready;
            public Action action;
            public int phase;
            public int frame;
            public int phaseAdded;
        }

        /// <summary>Runs the action in the given phase of a later frame, once the condition (if any) holds.</summary>
        internal static void Schedule(Action action, int phase = UpdatePhase, Func<bool> ready = null)
        {
            lock (_scheduled)
            {
                _scheduled.Add(new PendingAction { action = action, phase = phase, frame = Time.frameCount, phaseAdded = Phase, ready = ready });
            }
        }

        private static void RunScheduled(int phase)
        {
            List<PendingAction> due;
            lock (_scheduled)
            {
                due = _scheduled.Where(p => p.phase == phase && (Time.frameCount > p.frame || p.phaseAdded < phase)).ToList();
            }

            foreach (PendingAction pending in due)
            {
                bool ready;
                try
                {
                    ready = pending.ready == null || pending.ready();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    ready = true;
                }

                if (!ready)
                {
                    continue;
                }

                lock (_scheduled)
                {
                    _scheduled.Remove(pending);
                }

                try
                {
                    pending.action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    /// <summary>
    /// The main thread's context: posted continuations run once per frame. While async void methods started on it are
    /// in flight and nothing has been posted, a frame waits up to one frame time of real time for their continuations,
    /// so that real-time waits (such as Task.Delay) pass over a number of frames as they do in the player.
    /// </summary>
    internal sealed class EngineSynchronizationContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
        private readonly ManualResetEventSlim _posted = new ManualResetEventSlim(false);
        private int _operations;

        public override void Post(SendOrPostCallback d, object state)
        {
            _queue.Enqueue((d, state));
            _posted.Set();
        }

        public override void OperationStarted() => Interlocked.Increment(ref _operations);

        public override void OperationCompleted() => Interlocked.Decrement(ref _operations);

        public override void Send(SendOrPostCallback d, object state)
        {
            if (EngineLoop.IsMainThread)
            {
                d(state);
                return;
            }

            using var done = new ManualResetEventSlim();
            _queue.Enqueue((s =>
            {
                try
                {
                    d(s);
                }
                finally
                {
                    done.Set();
                }
            }, state));
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;

        internal void Execute()
        {
            if (_queue.IsEmpty && Volatile.Read(ref _operations) > 0)
            {
                _posted.Wait(TimeSpan.FromSeconds(EngineLoop.FrameTime));
            }

            _posted.Reset();
            int count = _queue.Count;
            while (count-- > 0 && _queue.TryDequeue(out var item))
            {
                try
                {
                    item.callback(item.state);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal void Clear()
        {
            Interlocked.Exchange(ref _operations, 0);
            while (_queue.TryDequeue(out _))
            {
            }
        }
    }
}
