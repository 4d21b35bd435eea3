// Plain stand-in of Unity's UnityEngine for building and running TortaVel here, not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    /// <summary>
    /// The stand-in's own simulation API (not part of Unity). Hosts drive everything through it: a simulated clock
    /// advanced in fixed 0.02 s steps (Start, FixedUpdate, Update, due Invokes and coroutines each step), the object
    /// registry, asset marking, and the log of every Debug line.
    /// </summary>
    public static class StandIn
    {
        private const float FixedStep = 0.02f;
        private const double Eps = 1e-6;

        /// <summary>Raised first by Reset, so other stand-in assemblies can clear their statics.</summary>
        public static event Action Resetting;

        /// <summary>The simulated clock in seconds.</summary>
        public static double Now { get; private set; }

        /// <summary>The fixed date of clock 0.</summary>
        public static DateTime Epoch => new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Every Debug line: "" / "Warning: " / "Error: " prefixed. Also written to Console.Out.</summary>
        public static List<string> Log { get; } = new List<string>();

        /// <summary>When true, exceptions from messages, Invokes and coroutines are rethrown instead of logged.</summary>
        public static bool ThrowOnException;

        internal static float deltaTime = FixedStep;
        internal static readonly LinkedList<Object> objects = new LinkedList<Object>();
        private static long step;
        private static readonly List<MonoBehaviour> enabledBehaviours = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> pendingStarts = new List<MonoBehaviour>();
        private static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> methods = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        private sealed class InvokeEntry
        {
            public MonoBehaviour owner;
            public string name;
            public MethodInfo method;
            public double due;
            public float rate;
            public bool repeat;
        }

        /// <summary>
        /// Advances the clock in 0.02 s steps (the last one shorter if needed). Each step: pending Starts, FixedUpdate,
        /// Update, due Invokes, due coroutines. Advance(0) runs pending Starts and due Invokes only.
        /// </summary>
        public static void Advance(float seconds)
        {
            if (seconds <= 0f)
            {
                RunStarts();
                RunInvokes();
                return;
            }
            double end = Now + seconds;
            while (end - Now > Eps)
            {
                double dt = end - Now < FixedStep + Eps ? end - Now : FixedStep;
                deltaTime = (float)dt;
                Now = end - Now < FixedStep + Eps ? end : Now + dt;
                step++;
                RunStarts();
                RunUpdates("FixedUpdate");
                RunUpdates("Update");
                RunInvokes();
                RunCoroutines();
            }
            deltaTime = FixedStep;
        }

        /// <summary>
        /// Raises Resetting, destroys every live and asset object (OnDestroy runs), clears Invokes, coroutines and
        /// pending Starts, sets the clock to 0, re-seeds Random and clears the log.
        /// </summary>
        public static void Reset()
        {
            Resetting?.Invoke();
            foreach (Object o in new List<Object>(objects))
                if (o is GameObject go && !go.destroyed && go.transform.m_parent is null) DestroyObject(go);
            foreach (Object o in new List<Object>(objects)) MarkDestroyed(o);
            objects.Clear();
            enabledBehaviours.Clear();
            pendingStarts.Clear();
            invokes.Clear();
            coroutines.Clear();
            Now = 0;
            step = 0;
            deltaTime = FixedStep;
            Random.Reseed();
            Log.Clear();
        }

        /// <summary>
        /// Marks a hierarchy as an asset (prefab): it never gets messages and its scene is invalid. Instantiate of it gives a
        /// live object. Call it before adding components.
        /// </summary>
        public static void MakeAsset(GameObject go)
        {
            go.assetFlag = true;
            Refresh(go);
        }

        internal static void Write(string line)
        {
            Log.Add(line);
            Console.Out.WriteLine(line);
        }

        // ---- messages ----

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (!methods.TryGetValue(type, out Dictionary<string, MethodInfo> byName)) methods[type] = byName = new Dictionary<string, MethodInfo>();
            if (byName.TryGetValue(name, out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            byName[name] = m;
            return m;
        }

        internal static void Send(object target, string message)
        {
            MethodInfo m = FindMethod(target.GetType(), message);
            if (m != null) Call(target, m);
        }

        // An IEnumerator result (e.g. "IEnumerator Start()") is started as a coroutine.
        private static void Call(object target, MethodInfo m)
        {
            object result;
            try { result = m.Invoke(target, null); }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                Report(ex.InnerException);
                return;
            }
            if (result is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
        }

        private static void Report(Exception ex)
        {
            if (ThrowOnException) ExceptionDispatchInfo.Capture(ex).Throw();
            Debug.LogError(ex.ToString());
        }

        /// <summary>Brings the behaviours of a subtree in line with their active state (Awake, OnEnable, OnDisable).</summary>
        internal static void Refresh(GameObject root)
        {
            foreach (GameObject go in root.Subtree(true))
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour mb) Refresh(mb);
        }

        internal static void Refresh(MonoBehaviour mb)
        {
            if (mb.destroyed || mb.dying || mb.go is null) return;
            bool live = mb.go.IsLive;
            if (live && !mb.awoken)
            {
                mb.awoken = true;
                Send(mb, "Awake");
                if (mb.destroyed || mb.dying) return;
                live = mb.go.IsLive;
            }
            bool want = live && mb.m_enabled;
            if (want == mb.onEnabled) return;
            mb.onEnabled = want;
            if (want)
            {
                enabledBehaviours.Add(mb);
                if (!mb.started && !mb.startQueued)
                {
                    mb.startQueued = true;
                    pendingStarts.Add(mb);
                }
                Send(mb, "OnEnable");
            }
            else
            {
                enabledBehaviours.Remove(mb);
                if (!live) StopCoroutines(mb);
                Send(mb, "OnDisable");
            }
        }

        private static void RunStarts()
        {
            while (pendingStarts.Count > 0)
            {
                MonoBehaviour[] batch = pendingStarts.ToArray();
                pendingStarts.Clear();
                foreach (MonoBehaviour mb in batch)
                {
                    mb.startQueued = false;
                    if (mb.started || !mb.onEnabled || mb.destroyed) continue;
                    mb.started = true;
                    Send(mb, "Start");
                }
            }
        }

        private static void RunUpdates(string message)
        {
            foreach (MonoBehaviour mb in enabledBehaviours.ToArray())
                if (mb.onEnabled && mb.started && !mb.destroyed) Send(mb, message);
        }

        // ---- destruction ----

        internal static void DestroyObject(Object obj)
        {
            if (obj is null || obj.destroyed || obj.dying) return;
            if (obj is GameObject go) DestroyGameObject(go);
            else if (obj is Transform t) Debug.LogError("Can't destroy Transform component of '" + t.name + "'. Destroy the GameObject instead.");
            else if (obj is Component c) DestroyComponent(c);
            else MarkDestroyed(obj);
        }

        private static void DestroyGameObject(GameObject go)
        {
            go.dying = true;
            foreach (Component c in go.components.ToArray())
                if (!(c is Transform)) DestroyComponent(c);
            foreach (Transform child in go.transform.m_children.ToArray()) DestroyObject(child.go);
            Transform t = go.transform;
            if (!(t.m_parent is null)) t.m_parent.m_children.Remove(t);
            t.m_parent = null;
            MarkDestroyed(t);
            MarkDestroyed(go);
        }

        private static void DestroyComponent(Component c)
        {
            c.dying = true;
            if (c is MonoBehaviour mb)
            {
                if (mb.onEnabled)
                {
                    mb.onEnabled = false;
                    enabledBehaviours.Remove(mb);
                    Send(mb, "OnDisable");
                }
                if (mb.awoken) Send(mb, "OnDestroy");
                StopCoroutines(mb);
                invokes.RemoveAll(e => ReferenceEquals(e.owner, mb));
            }
            if (!(c.go is null)) c.go.components.Remove(c);
            MarkDestroyed(c);
        }

        internal static void MarkDestroyed(Object obj)
        {
            obj.destroyed = true;
            if (obj.node != null && obj.node.List != null) objects.Remove(obj.node);
            obj.node = null;
        }

        // ---- Invoke ----

        internal static void AddInvoke(MonoBehaviour owner, string name, float time, float rate, bool repeat)
        {
            MethodInfo m = FindMethod(owner.GetType(), name);
            if (m == null)
            {
                Debug.LogError("Trying to Invoke method: " + owner.GetType().Name + "." + name + " couldn't be called.");
                return;
            }
            invokes.Add(new InvokeEntry { owner = owner, name = name, method = m, due = Now + time, rate = rate, repeat = repeat && rate > 0f });
        }

        internal static void CancelInvokes(MonoBehaviour owner, string name)
        {
            invokes.RemoveAll(e => ReferenceEquals(e.owner, owner) && (name == null || e.name == name));
        }

        // Due calls in time order; skipped while the owner is not active and enabled.
        private static void RunInvokes()
        {
            while (true)
            {
                InvokeEntry next = null;
                foreach (InvokeEntry e in invokes)
                    if (e.due <= Now + Eps && (next == null || e.due < next.due)) next = e;
                if (next == null) return;
                if (next.repeat) next.due += next.rate;
                else invokes.Remove(next);
                if (next.owner.destroyed)
                {
                    invokes.Remove(next);
                    continue;
                }
                if (!next.owner.isActiveAndEnabled) continue;
                Call(next.owner, next.method);
            }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine(owner, routine);
            coroutines.Add(co);
            Resume(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in coroutines)
                if (ReferenceEquals(co.owner, owner)) co.done = true;
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed || !co.owner.go.IsLive)
                {
                    co.done = true;
                    continue;
                }
                if (step < co.resumeStep || Now + Eps < co.resumeAt) continue;
                Resume(co);
            }
            coroutines.RemoveAll(c => c.done);
        }

        // Runs one segment. null (or any other value) waits a step, WaitForSeconds waits its time.
        private static void Resume(Coroutine co)
        {
            bool more;
            try { more = co.routine.MoveNext(); }
            catch (Exception ex)
            {
                co.done = true;
                Report(ex);
                return;
            }
            if (!more)
            {
                co.done = true;
                return;
            }
            co.resumeStep = step + 1;
            co.resumeAt = co.routine.Current is WaitForSeconds wait ? Now + wait.seconds : 0;
        }
    }
}
