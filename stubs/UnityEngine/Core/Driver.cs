// Stand-in for Unity's player loop (Driver: fixed 1/60 s frames for host and tests), UnityEngine.Time, Coroutine and yield instructions, AsyncOperation, ScriptableObject
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Collections.Concurrent;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// Unlike Unity's wall-clock value, this is the simulated unscaled time, which advances
        /// only by FrameTime on each Driver.Frame.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        internal static void Reset() { time = deltaTime = unscaledTime = unscaledDeltaTime = fixedTime = 0; frameCount = 0; timeScale = 1f; fixedDeltaTime = 0.02f; }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; until = -1; }
        public override bool keepWaiting { get { if (until < 0) until = Time.realtimeSinceStartup + waitTime; if (Time.realtimeSinceStartup < until - 1e-5f) return true; until = -1; return false; } }
        public override void Reset() { until = -1; }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// The base operation is done at once and has no completed event or allowSceneActivation,
        /// unlike Unity's.
        /// </summary>
        public virtual bool isDone => true;
        public virtual float progress => isDone ? 1f : 0f;
    }

    public sealed class Coroutine : YieldInstruction
    {
        enum Wait { None, Frame, Until, EndOfFrame, Fixed }
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator Routine;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        Wait wait;
        float until;
        int frame;
        object waitOn;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; Routine = routine; stack.Push(routine); }

        bool Ready(bool endOfFrame, bool fixedStep)
        {
            switch (wait)
            {
                case Wait.EndOfFrame: return endOfFrame;
                case Wait.Fixed: return fixedStep;
                case Wait.Until: return Time.time >= until - 1e-5f;
                case Wait.Frame:
                    if (endOfFrame || fixedStep || Time.frameCount < frame) return false;
                    if (waitOn is Coroutine c) return c.done;
                    if (waitOn is AsyncOperation a) return a.isDone;
                    if (waitOn is CustomYieldInstruction y) return !y.keepWaiting;
                    return true;
            }
            return true;
        }

        internal void Tick(bool endOfFrame, bool fixedStep)
        {
            if (done || !Ready(endOfFrame, fixedStep)) return;
            Step();
        }

        internal void Step()
        {
            wait = Wait.None; waitOn = null; frame = Time.frameCount + 1;
            while (!done && stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Driver.Fail(e); Finish(); return; }
                if (done) return;
                if (!more) { stack.Pop(); continue; }
                var y = top.Current;
                switch (y)
                {
                    case null: wait = Wait.Frame; return;
                    case WaitForSeconds s: wait = Wait.Until; until = Time.time + s.seconds; return;
                    case WaitForEndOfFrame _: wait = Wait.EndOfFrame; return;
                    case WaitForFixedUpdate _: wait = Wait.Fixed; return;
                    case Coroutine c: if (c.done) continue; wait = Wait.Frame; waitOn = c; return;
                    case AsyncOperation a: if (a.isDone) continue; wait = Wait.Frame; waitOn = a; return;
                    case CustomYieldInstruction ci: if (!ci.keepWaiting) continue; wait = Wait.Frame; waitOn = ci; return;
                    case IEnumerator e: stack.Push(e); continue;
                    default: wait = Wait.Frame; return;
                }
            }
            Finish();
        }
        void Finish() { done = true; stack.Clear(); owner.coroutines.Remove(this); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t)
        {
            var o = (ScriptableObject)Activator.CreateInstance(t);
            // Only Awake is called here, whereas Unity also calls OnEnable on a newly created
            // ScriptableObject.
            var m = t.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            m?.Invoke(o, null);
            return o;
        }
    }

    public static class Driver
    {
        public const float FrameTime = 1f / 60f;
        public static event Action OnReset, PreFrame, BeforeGUI, AfterGUI;
        public static readonly List<Exception> Exceptions = new List<Exception>();

        internal class Invoker { public string method; public float at, repeat; }
        struct Pending { public Object obj; public float at; }
        static readonly List<Pending> destroys = new List<Pending>();
        static readonly ConcurrentDictionary<(Type, string), MethodInfo> methods = new ConcurrentDictionary<(Type, string), MethodInfo>();

        public static void Reset()
        {
            foreach (var g in GameObject.all.ToList()) if (!g.destroyed && g.transform.parent == null) DestroyGameObject(g);
            GameObject.all.Clear();
            Object.kept.Clear();
            destroys.Clear();
            Object.ClearRegistry();
            Time.Reset();
            Random.Reset();
            Exceptions.Clear();
            OnReset?.Invoke();
        }

        public static void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }
        public static void Seconds(float s) { int n = Mathf.CeilToInt(s / FrameTime - 1e-4f); Frames(n); }

        public static void Frame()
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = FrameTime;
            Time.unscaledTime += FrameTime;
            float dt = FrameTime * Time.timeScale;
            float frameEnd = Time.time + dt;
            Raise(PreFrame);

            foreach (var mb in Behaviours()) if (!mb.started && mb.isActiveAndEnabled) { mb.started = true; var r = Call(mb, "Start"); if (r is IEnumerator e) mb.StartCoroutine(e); }

            while (Time.fixedDeltaTime > 0 && Time.fixedTime + Time.fixedDeltaTime <= frameEnd + 1e-5f)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.time = Time.fixedTime; Time.deltaTime = Time.fixedDeltaTime;
                foreach (var c in Live()) if (Runs(c))
                {
                    if (c is MonoBehaviour mb) { if (mb.started) Call(mb, "FixedUpdate"); }
                    Guard(c.StandInFixed);
                }
                foreach (var mb in Behaviours()) foreach (var co in mb.coroutines.ToArray()) co.Tick(false, true);
            }
            Time.time = frameEnd; Time.deltaTime = dt;

            foreach (var c in Live()) if (Runs(c)) Guard(c.StandInFrame);
            foreach (var mb in Behaviours()) if (mb.started && mb.isActiveAndEnabled) Call(mb, "Update");
            foreach (var mb in Behaviours()) if (mb.isActiveAndEnabled) RunInvokes(mb);
            foreach (var mb in Behaviours()) if (mb.gameObject.activeInHierarchy) foreach (var co in mb.coroutines.ToArray()) co.Tick(false, false);
            foreach (var mb in Behaviours()) if (mb.started && mb.isActiveAndEnabled) Call(mb, "LateUpdate");

            Raise(BeforeGUI);
            // OnGUI runs once per frame here, whereas Unity may call it several times per frame,
            // once per GUI event.
            foreach (var mb in Behaviours()) if (mb.started && mb.isActiveAndEnabled) Call(mb, "OnGUI");
            Raise(AfterGUI);
            foreach (var mb in Behaviours()) if (mb.gameObject.activeInHierarchy) foreach (var co in mb.coroutines.ToArray()) co.Tick(true, false);

            ProcessDestroys();
        }

        static bool Runs(Component c) => !c.destroyed && c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled);
        static List<Component> Live() { var l = new List<Component>(); foreach (var g in GameObject.all.ToArray()) if (!g.destroyed) l.AddRange(g.comps); return l; }
        static IEnumerable<MonoBehaviour> Behaviours() => Live().OfType<MonoBehaviour>().Where(m => !m.destroyed);

        static void RunInvokes(MonoBehaviour mb)
        {
            foreach (var inv in mb.invokes.ToArray())
            {
                if (Time.time < inv.at - 1e-5f || !mb.isActiveAndEnabled) continue;
                if (inv.repeat > 0) inv.at += inv.repeat; else mb.invokes.Remove(inv);
                Call(mb, inv.method);
            }
        }

        static void Raise(Action a) { if (a != null) foreach (Action h in a.GetInvocationList()) Guard(h); }
        static void Guard(Action a) { try { a(); } catch (Exception e) { Fail(e); } }
        internal static void Fail(Exception e)
        {
            if (e is TargetInvocationException t && t.InnerException != null) e = t.InnerException;
            Exceptions.Add(e);
            Debug.LogException(e);
        }

        static MethodInfo Find(Type t, string name)
        {
            return methods.GetOrAdd((t, name), k =>
            {
                for (var c = k.Item1; c != null && c != typeof(MonoBehaviour); c = c.BaseType)
                {
                    var m = c.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(x => x.Name == k.Item2 && x.GetParameters().Length <= 1 && !x.IsGenericMethodDefinition).OrderBy(x => x.GetParameters().Length).FirstOrDefault();
                    if (m != null) return m;
                }
                return null;
            });
        }
        internal static object Call(MonoBehaviour mb, string name, object arg = null)
        {
            var m = Find(mb.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(mb, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (Exception e) { Fail(e); return null; }
        }

        internal static void ActiveChanged(GameObject go, bool before)
        {
            bool now = go.activeInHierarchy;
            if (now == before) return;
            var list = new List<MonoBehaviour>();
            Collect(go, list);
            foreach (var mb in list)
            {
                if (mb.destroyed || mb.gameObject.activeInHierarchy != now) continue;
                if (now) mb.Activate(); else { mb.Deactivate(); mb.StopAllCoroutines(); }
            }
        }
        static void Collect(GameObject go, List<MonoBehaviour> list)
        {
            list.AddRange(go.comps.OfType<MonoBehaviour>());
            foreach (var c in go.transform.children.ToArray()) Collect(c.gameObject, list);
        }

        internal static void QueueDestroy(Object o, float at) => destroys.Add(new Pending { obj = o, at = at });
        static void ProcessDestroys()
        {
            var now = destroys.Where(p => p.at <= Time.time + 1e-5f).ToList();
            destroys.RemoveAll(p => p.at <= Time.time + 1e-5f);
            foreach (var p in now) if (!p.obj.destroyed) p.obj.DestroyNow();
        }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go.destroyed) return;
            bool wasActive = go.activeInHierarchy;
            var list = new List<GameObject>();
            void Walk(GameObject g) { list.Add(g); foreach (var c in g.transform.children.ToArray()) Walk(c.gameObject); }
            Walk(go);
            if (wasActive) foreach (var g in list) foreach (var mb in g.comps.OfType<MonoBehaviour>()) if (!mb.destroyed) mb.Deactivate();
            foreach (var g in list) foreach (var c in g.comps.ToArray()) if (!c.destroyed)
            {
                if (c is MonoBehaviour mb) { mb.StopAllCoroutines(); mb.invokes.Clear(); if (mb.awoken) Call(mb, "OnDestroy"); }
                c.destroyed = true;
            }
            go.transform.parentField?.children.Remove(go.transform);
            go.transform.parentField = null;
            foreach (var g in list) { g.destroyed = true; GameObject.all.Remove(g); Object.kept.Remove(g); }
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (mb.gameObject.activeInHierarchy) mb.Deactivate();
                mb.StopAllCoroutines(); mb.invokes.Clear();
                if (mb.awoken) Call(mb, "OnDestroy");
            }
            c.destroyed = true;
            c.gameObject.comps.Remove(c);
        }
    }
}
