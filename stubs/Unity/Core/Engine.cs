// Stand-in for Unity's player loop (Unity engine): messages, coroutines, Invoke, destroy queue, scenes and the
// loop's SynchronizationContext, driven by Engine (the host runs it in real time, tests step it).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static partial class Engine
    {
        public static event Action BeforeUpdate, AfterFixedUpdate, AfterUpdate, Quitting;
        public static bool QuitRequested { get; private set; }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        static readonly List<(Object obj, float due)> doomed = new List<(Object, float)>();
        static readonly List<MonoBehaviour> toStart = new List<MonoBehaviour>();
        internal static readonly List<Action> endOfFrame = new List<Action>();
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        internal static string activeScene = "", pendingScene;
        internal static GameObject assetRoot;
        static int suspend;       // >0 while a scene builds: Awake/OnEnable wait until it is complete
        static float fixedAcc;
        static readonly LoopContext context = new LoopContext();

        internal sealed class Invocation { public MonoBehaviour owner; public string method; public float due; }

        public static GameObject AssetRoot
        {
            get
            {
                if (!assetRoot)
                {
                    assetRoot = new GameObject("AssetRoot") { keep = true };
                    assetRoot.SetActive(false);
                }
                return assetRoot;
            }
        }

        public static void RegisterScene(string name, Action build) => scenes[name] = build;

        public static void Boot(Assembly game, string firstScene)
        {
            Install();
            var inits = game.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(p => p.a != null).ToList();
            void Run(bool before)
            {
                foreach (var (m, a) in inits)
                    if ((a.loadType == RuntimeInitializeLoadType.BeforeSceneLoad) == before) Guard(() => m.Invoke(null, null));
            }
            Run(true);
            LoadSceneNow(firstScene);
            Run(false);
        }

        public static void Run()
        {
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (!QuitRequested)
            {
                double now = clock.Elapsed.TotalSeconds;
                // Here a frame gap is clamped to a quarter second before Step sees it. Unity
                // clamps Time.deltaTime by Time.maximumDeltaTime, which is a third of a second by
                // default.
                Step((float)Math.Min(now - last, 0.25));
                last = now;
                double spare = 1 / 60.0 - (clock.Elapsed.TotalSeconds - now);
                // Frames stay paced at 60 a second (as vsync does) even when captureFramerate fixes the game step.
                if (spare > 0) Thread.Sleep(TimeSpan.FromSeconds(spare));
            }
            DestroyAll(false);
        }

        public static void Step(float dt)
        {
            Install();
            if (pendingScene != null) { var s = pendingScene; pendingScene = null; LoadSceneNow(s); }
            Time.Advance(dt);
            Guard(BeforeUpdate);
            RunStarts();
            fixedAcc += Time.deltaTime;
            for (int n = 0; fixedAcc >= Time.fixedDeltaTime; n++)
            {
                fixedAcc -= Time.fixedDeltaTime;
                // Once 50 fixed steps have run in one frame, the leftover fixed time is dropped.
                // Unity bounds this catch-up through Time.maximumDeltaTime rather than by a count
                // of steps.
                if (n >= 50) { fixedAcc = 0; break; }
                Time.inFixed = true;
                Each("FixedUpdate");
                Guard(AfterFixedUpdate);
                Time.inFixed = false;
            }
            Each("Update");
            ResumeCoroutines(false);
            foreach (var i in invokes.ToArray())
                if (i.due <= Time.time && invokes.Remove(i) && i.owner) Message(i.owner, i.method);
            context.Pump();
            Guard(AfterUpdate);
            Each("LateUpdate");
            ResumeCoroutines(true);
            var eof = endOfFrame.ToArray(); endOfFrame.Clear();
            foreach (var a in eof) Guard(a);
            foreach (var d in doomed.ToArray())
                if (d.due <= Time.time && doomed.Remove(d)) DestroyNow(d.obj);
        }

        public static void Reset()
        {
            Install();
            DestroyAll(true);
            coroutines.Clear(); invokes.Clear(); doomed.Clear(); toStart.Clear(); endOfFrame.Clear();
            activeScene = ""; pendingScene = null; suspend = 0; fixedAcc = 0;
            QuitRequested = false;
            Time.Reset();
            PlayerPrefs.Drop();
            context.Clear();
        }

        // Destroys every object; the prefab holder survives a test Reset so registered assets stay usable.
        static void DestroyAll(bool keepAssets)
        {
            foreach (var go in objects.ToArray())
                if (!go.destroyed && go.transform.parent is null && !(keepAssets && go == assetRoot)) DestroyNow(go);
        }

        internal static void RequestQuit()
        {
            if (QuitRequested) return;
            QuitRequested = true;
            Guard(Quitting);
            PlayerPrefs.Save();
        }

        // ---- scenes
        internal static void LoadSceneNow(string name)
        {
            foreach (var go in objects.ToArray())
                if (!go.destroyed && go.transform.parent is null && !go.keep) DestroyNow(go);
            doomed.RemoveAll(d => !d.obj);
            activeScene = name;
            // For a name that is not registered, the loop above has already destroyed the current
            // scene's roots and the active scene name is already set before the error is logged.
            // When Unity's SceneManager.LoadScene cannot load a scene, it logs an error and leaves
            // the current scene in place.
            if (!scenes.TryGetValue(name, out var build)) { Debug.LogError($"Scene '{name}' couldn't be loaded: it is not registered"); return; }
            suspend++;
            try { Guard(build); }
            finally { suspend--; }
            foreach (var go in objects.ToArray()) if (go.transform.parent is null) RefreshTree(go);
            SceneManagement.SceneManager.Loaded();
        }

        // ---- messages
        static readonly Dictionary<(Type, string, int), MethodInfo> msgCache = new Dictionary<(Type, string, int), MethodInfo>();

        static MethodInfo Find(Type type, string name, int args)
        {
            if (msgCache.TryGetValue((type, name, args), out var mi)) return mi;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && mi == null; t = t.BaseType)
                mi = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args);
            return msgCache[(type, name, args)] = mi;
        }

        // Calls a message if the object's type has it; an IEnumerator result starts as a coroutine.
        internal static void Message(Object target, string name, object arg = null, bool withArg = false)
        {
            var mi = withArg ? Find(target.GetType(), name, 1) : null;
            var args = mi != null ? new[] { arg } : null;
            mi ??= Find(target.GetType(), name, 0);
            if (mi == null) return;
            try
            {
                if (mi.Invoke(target, args) is IEnumerator e && target is MonoBehaviour mb && mb.gameObject.activeInHierarchy) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void SendMessageToAll(GameObject go, string message, object arg)
        {
            foreach (var c in go.comps.ToArray())
                if (c is MonoBehaviour m && m.enabled && !m.destroyed) Message(m, message, arg, true);
        }

        static void Each(string message)
        {
            foreach (var m in behaviours.ToArray())
                if (m.started && m.live && !m.destroyed && Find(m.GetType(), message, 0) != null) Message(m, message);
        }

        static void RunStarts()
        {
            while (toStart.Count > 0)
            {
                var batch = toStart.ToArray(); toStart.Clear();
                foreach (var m in batch)
                {
                    m.startQueued = false;
                    if (m.started || !m.live || m.destroyed) continue;
                    m.started = true;
                    Message(m, "Start");
                }
            }
        }

        // Brings a behaviour's messages in line with its state: Awake on first activation, OnEnable/OnDisable on changes.
        internal static void Refresh(MonoBehaviour m)
        {
            if (suspend > 0 || m.destroyed) return;
            bool act = m.gameObject.activeInHierarchy;
            if (act && !m.awoken)
            {
                m.awoken = true;
                Message(m, "Awake");
                if (m.destroyed) return;
                act = m.gameObject.activeInHierarchy;
            }
            bool want = act && m.enabled;
            if (want && !m.live)
            {
                m.live = true;
                Message(m, "OnEnable");
                if (!m.started && !m.startQueued) { m.startQueued = true; toStart.Add(m); }
            }
            else if (!want && m.live) { m.live = false; Message(m, "OnDisable"); }
            if (!act) StopCoroutines(c => c.owner == m);
        }

        internal static void RefreshTree(GameObject go)
        {
            if (suspend > 0 || go.destroyed) return;
            foreach (var c in go.comps.ToArray()) if (c is MonoBehaviour m) Refresh(m);
            foreach (var ch in go.transform.children.ToArray()) RefreshTree(ch.go);
        }

        // ---- destroy
        internal static void QueueDestroy(Object o, float t) => doomed.Add((o, Time.time + t));

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.destroyed) return;
            if (o is GameObject go)
            {
                Disable(go);
                Kill(go);
                go.transform.Link(null);
            }
            else if (o is Transform t) Debug.LogError($"Destroying the Transform of '{t.name}' is not allowed");
            else if (o is Component c)
            {
                if (c is MonoBehaviour m) { if (m.live) { m.live = false; Message(m, "OnDisable"); } StopCoroutines(x => x.owner == m); }
                if (c is MonoBehaviour m2 && m2.awoken) Message(m2, "OnDestroy");
                c.destroyed = true;
                c.go.comps.Remove(c);
                if (c is MonoBehaviour m3) behaviours.Remove(m3);
                invokes.RemoveAll(i => i.owner == c);
                c.OnStubDestroy();
            }
            else { o.destroyed = true; o.OnStubDestroy(); }
        }

        static void Disable(GameObject go)
        {
            foreach (var c in go.comps.ToArray())
                if (c is MonoBehaviour m && m.live) { m.live = false; Message(m, "OnDisable"); }
            foreach (var ch in go.transform.children.ToArray()) Disable(ch.go);
        }

        static void Kill(GameObject go)
        {
            if (go.destroyed) return;
            foreach (var c in go.comps.ToArray())
                if (c is MonoBehaviour m) { StopCoroutines(x => x.owner == m); if (m.awoken) Message(m, "OnDestroy"); }
            foreach (var ch in go.transform.children.ToArray()) Kill(ch.go);
            go.destroyed = true;
            foreach (var c in go.comps)
            {
                c.destroyed = true;
                if (c is MonoBehaviour m) behaviours.Remove(m);
                invokes.RemoveAll(i => i.owner == c);
                c.OnStubDestroy();
            }
            go.OnStubDestroy();
            objects.Remove(go);
        }

        // ---- finding
        internal static IEnumerable<Object> Live(Type type, bool includeInactive)
        {
            foreach (var go in objects.ToArray())
            {
                if (go.destroyed || go.transform.Root.go == assetRoot) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go.comps.ToArray())
                    if (type.IsInstanceOfType(c) && !c.destroyed) yield return c;
            }
        }

        // ---- coroutines
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, root = routine };
            c.stack.Push(routine);
            coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopCoroutines(Predicate<Coroutine> which)
        {
            foreach (var c in coroutines.ToArray()) if (which(c)) { c.done = true; coroutines.Remove(c); }
        }

        static void Finish(Coroutine c)
        {
            c.done = true;
            coroutines.Remove(c);
            var w = c.waiter;
            if (w != null && !w.done) Advance(w);
        }

        static void Advance(Coroutine c)
        {
            while (!c.done)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(c); return; }
                if (c.done) return;
                if (!more) { c.stack.Pop(); if (c.stack.Count == 0) { Finish(c); return; } continue; }
                var y = top.Current;
                c.wait = y; c.frame = Time.frameCount;
                switch (y)
                {
                    case WaitForSeconds w: c.until = Time.time + w.seconds; return;
                    case WaitUntil u: if (Ask(c, u)) continue; return;
                    case Coroutine child: if (child.done) continue; child.waiter = c; return;
                    case IEnumerator e: c.stack.Push(e); continue;
                    case AsyncOperation op: if (op.isDone) continue; return;
                    default: return;   // null, WaitForEndOfFrame and anything else
                }
            }
        }

        static bool Ask(Coroutine c, WaitUntil u)
        {
            try { return u.predicate(); }
            catch (Exception e) { Debug.LogException(e); Finish(c); return false; }
        }

        static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (var c in coroutines.ToArray())
            {
                if (c.done) continue;
                bool go = endOfFrame
                    ? c.wait is WaitForEndOfFrame
                    : c.wait switch
                    {
                        WaitForEndOfFrame _ => false,
                        Coroutine _ => false,
                        WaitForSeconds _ => Time.time >= c.until,
                        WaitUntil u => Ask(c, u),
                        AsyncOperation op => op.isDone,
                        _ => c.frame < Time.frameCount,
                    };
                if (go && !c.done) Advance(c);
            }
        }

        // ---- helpers
        static void Guard(Action a)
        {
            if (a == null) return;
            foreach (Action h in a.GetInvocationList())
            {
                try { h(); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        static void Install()
        {
            context.thread = Environment.CurrentManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(context);
        }

        // Continuations posted from any thread run on the loop thread once per frame.
        sealed class LoopContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback d, object s)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            internal int thread;
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Environment.CurrentManagedThreadId == thread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                queue.Enqueue((s => { try { d(s); } finally { done.Set(); } }, state));
                done.Wait();
            }
            public override SynchronizationContext CreateCopy() => this;
            internal void Pump()
            {
                for (int n = queue.Count; n > 0 && queue.TryDequeue(out var w); n--)
                {
                    try { w.d(w.s); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
            internal void Clear() { while (queue.TryDequeue(out _)) { } }
        }
    }
}
