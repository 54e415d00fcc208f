// Stand-in for Unity's script runtime (UnityEngine): MonoBehaviour messages, coroutines and yield instructions, Invoke, Time, Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, enableSent;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine is null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy) { Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!"); return null; }
            return Runtime.Start(this, routine);
        }
        public void StopCoroutine(Coroutine routine) { if (routine is not null && routine.owner == this) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in Runtime.Coroutines.ToArray()) if (c.owner == this && c.root == routine) c.Stop(); }
        public void StopAllCoroutines() { foreach (var c in Runtime.Coroutines.ToArray()) if (c.owner == this) c.Stop(); }

        public void Invoke(string methodName, float time) => Runtime.Invokes.Add(new Runtime.PendingInvoke { owner = this, method = methodName, at = Time.time + time });
        public void CancelInvoke() => Runtime.Invokes.RemoveAll(i => i.owner == this);
        public bool IsInvoking(string methodName) => Runtime.Invokes.Exists(i => i.owner == this && i.method == methodName);
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    /// <summary>
    /// Yielding this falls to the default case in Advance, so the coroutine resumes in the next
    /// frame after Update, like yield null, and not after FixedUpdate as in Unity.
    /// </summary>
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }

    // Like Unity's: an enumerator that the coroutine runner keeps stepping each frame while keepWaiting holds.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float waitTime;
        float until = -1;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1; return false;
            }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new();
        internal bool done, endOfFrame;
        internal int readyFrame;
        internal float resumeAt;
        internal Coroutine waitingOn;
        internal void Stop() { done = true; Runtime.Coroutines.Remove(this); }
    }

    public static class Time
    {
        static float timeScaleValue = 1f;
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// Grows only by the deltas passed to Frame, not by the wall clock as in Unity, so
        /// WaitForSecondsRealtime also waits on host-fed time.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static float timeSinceLevelLoad => time - LevelLoadTime;
        internal static float LevelLoadTime;
        public static int frameCount { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float captureDeltaTime { get; set; }
        public static float timeScale { get => timeScaleValue; set => timeScaleValue = Math.Max(0, value); }
        internal static void Advance(float realDelta)
        {
            float d = captureDeltaTime > 0 ? captureDeltaTime : realDelta;
            frameCount++; realtimeSinceStartup += realDelta;
            unscaledDeltaTime = d; unscaledTime += d;
            deltaTime = Math.Min(d, 1f / 3f) * timeScale; time += deltaTime;
        }
    }

    internal static class Runtime
    {
        internal sealed class PendingInvoke { public MonoBehaviour owner; public string method; public float at; }
        internal static readonly List<(Object obj, float time)> PendingDestroys = new();
        internal static readonly List<Coroutine> Coroutines = new();
        internal static readonly List<PendingInvoke> Invokes = new();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        // Unity finds messages on any access level, in the class or its bases.
        internal static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m is null && t is not null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                foreach (var c in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (c.Name == name && c.GetParameters().Length == 0 && !c.IsGenericMethodDefinition) { m = c; break; }
            return methods[(type, name)] = m;
        }
        internal static object Send(Object target, string name)
        {
            var m = Find(target.GetType(), name);
            try { return m?.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }
        // A message that returns an enumerator (Start, for one) runs as a coroutine.
        static void Message(MonoBehaviour mb, string name) { if (Send(mb, name) is IEnumerator routine && mb.gameObject.activeInHierarchy) Start(mb, routine); }

        internal static void ResetState(MonoBehaviour mb) { mb.awoken = mb.started = mb.enableSent = false; }
        internal static void Activate(MonoBehaviour mb)
        {
            if (!mb.awoken) { mb.awoken = true; Message(mb, "Awake"); }
            if (mb.enabled && !mb.enableSent && !mb.destroyed && mb.gameObject.activeInHierarchy) { mb.enableSent = true; Message(mb, "OnEnable"); }
        }
        internal static void Deactivate(MonoBehaviour mb)
        {
            if (!mb.gameObject.activeInHierarchy || mb.destroyed) mb.StopAllCoroutines();
            if (mb.enableSent) { mb.enableSent = false; Message(mb, "OnDisable"); }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    if (go.activeInHierarchy) { go.selfActive = false; go.ActivateTree(false); }
                    foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                    foreach (var c in go.components.ToArray()) DestroyComponent(c, true);
                    go.transform.parentTransform?.children.Remove(go.transform);
                    go.MarkDestroyed();
                    break;
                case Transform t: if (t.gameObject) Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead."); else t.MarkDestroyed(); break;
                case Component c: DestroyComponent(c, false); break;
                default: obj.MarkDestroyed(); break;
            }
            PendingDestroys.RemoveAll(p => p.obj == obj);
        }
        static void DestroyComponent(Component c, bool withObject)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                Deactivate(mb); mb.MarkDestroyed(); mb.StopAllCoroutines(); mb.CancelInvoke();
                if (mb.awoken) Message(mb, "OnDestroy");
            }
            else c.MarkDestroyed();
            if (!withObject) c.gameObject?.components.Remove(c);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner, root = routine };
            co.stack.Push(routine); Coroutines.Add(co);
            Advance(co);
            return co;
        }
        // Runs the coroutine until it yields something that makes it wait.
        static void Advance(Coroutine co)
        {
            co.endOfFrame = false; co.waitingOn = null; co.resumeAt = 0; co.readyFrame = Time.frameCount + 1;
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.Stop(); break; }
                if (co.done) break;
                if (!more) { co.stack.Pop(); if (co.stack.Count == 0) co.Stop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: co.stack.Push(nested); continue;
                    case Coroutine other when other.done: continue;
                    case Coroutine other: co.waitingOn = other; return;
                    case WaitForSeconds w: co.resumeAt = Time.time + w.seconds; return;
                    case WaitForEndOfFrame: co.endOfFrame = true; return;
                    default: return;
                }
            }
            foreach (var waiter in Coroutines.ToArray()) if (waiter.waitingOn == co) Advance(waiter);
        }
        static void StepCoroutines(bool endOfFrame)
        {
            foreach (var co in Coroutines.ToArray())
            {
                if (co.done) continue;
                if (!co.owner || !co.owner.gameObject.activeInHierarchy) { co.Stop(); continue; }
                if (co.endOfFrame != endOfFrame || co.waitingOn is not null) continue;
                if (!endOfFrame && (Time.frameCount < co.readyFrame || Time.time < co.resumeAt)) continue;
                Advance(co);
            }
        }

        static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (var o in Object.Live.ToArray()) if (o is MonoBehaviour mb && mb.isActiveAndEnabled) list.Add(mb);
            return list;
        }
        static void Each(string message) { foreach (var mb in Behaviours()) if (mb.isActiveAndEnabled && mb.started) Message(mb, message); }

        internal static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            Input.NextFrame();
            LowLevel.PlayerLoop.Run(typeof(Initialization));
            foreach (var mb in Behaviours()) if (!mb.started && mb.isActiveAndEnabled) { mb.started = true; Message(mb, "Start"); }
            // FixedUpdate runs exactly once per frame, whatever fixedDeltaTime and the frame's
            // delta are; Unity runs it zero or more times to keep pace with fixed steps.
            Each("FixedUpdate");
            Each("Update");
            foreach (var i in Invokes.ToArray())
            {
                if (Time.time < i.at) continue;
                Invokes.Remove(i);
                if (i.owner) Send(i.owner, i.method);
            }
            StepCoroutines(false);
            Each("LateUpdate");
            LowLevel.PlayerLoop.Run(typeof(PostLateUpdate), system => { if (system == typeof(PostLateUpdate.FinishFrameRendering)) { Application.BeforeRender(); Camera.RenderAll(); } });
            StepCoroutines(true);
            StandInHost.ScreenText.Clear();
            foreach (var type in new[] { EventType.Layout, EventType.Repaint })
            {
                Event.current = new Event { type = type, mousePosition = Input.mousePosition };
                foreach (var mb in Behaviours()) if (mb.started && mb.isActiveAndEnabled && Find(mb.GetType(), "OnGUI") is not null) { GUI.Begin(); Message(mb, "OnGUI"); }
            }
            Event.current = null;
            foreach (var (obj, time) in PendingDestroys.ToArray()) if (time <= Time.time) DestroyNow(obj);
        }
        internal static void Quit()
        {
            foreach (var o in Object.Live.ToArray()) if (o is MonoBehaviour { awoken: true } mb) Message(mb, "OnApplicationQuit");
            foreach (var o in Object.Live.ToArray()) if (o is MonoBehaviour mb && !mb.destroyed) DestroyComponent(mb, false);
        }
    }
}
