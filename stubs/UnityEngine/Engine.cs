// Stand-in for Unity (UnityEngine): the player loop, stepped by the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal enum Callback { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy }

    // host: the frame loop and its hooks.
    public static class Engine
    {
        public static event Action<float> PhysicsStep;
        public static event Action BeforeGUI, AfterGUI, FrameEnded;
        public static Action<string> Log = Console.WriteLine;

        internal static readonly List<MonoBehaviour> behaviours = new();
        internal static readonly List<Coroutine> coroutines = new();
        internal static readonly List<(Object obj, float at)> pendingDestroy = new();
        static readonly Dictionary<Type, MethodInfo[]> methods = new();
        static readonly int callbackCount = Enum.GetValues<Callback>().Length;

        public static void Step(float deltaTime)
        {
            // The whole deltaTime is added with no cap, so one long step runs every fixed step it
            // covers; Unity clamps a frame's time to Time.maximumDeltaTime.
            Time.Advance(deltaTime);
            RunStarts();
            while (Time.FixedDue)
            {
                Time.BeginFixed();
                Each(Callback.FixedUpdate);
                PhysicsStep?.Invoke(Time.fixedDeltaTime);
                Time.EndFixed();
            }
            RunStarts();
            Each(Callback.Update);
            RunCoroutines();
            Each(Callback.LateUpdate);
            BeforeGUI?.Invoke();
            Each(Callback.OnGUI);
            AfterGUI?.Invoke();
            FlushDestroys();
            FrameEnded?.Invoke();
            Time.frameCount++;
        }

        /// <summary>
        /// The old root objects are destroyed immediately, inside this call; Unity's
        /// SceneManager.LoadScene only completes the switch in the following frame.
        /// </summary>
        public static void LoadScene()
        {
            var roots = new List<GameObject>();
            foreach (var o in Object.Live.Values)
                if (o is GameObject g && g.transform.parentT is null && !g.asset && !g.keepOnLoad) roots.Add(g);
            foreach (var g in roots) Object.DestroyImmediate(g);
            SceneManager.Switch();
        }

        internal static void Register(MonoBehaviour mb)
        {
            var attr = mb.GetType().GetCustomAttribute<DefaultExecutionOrder>(true);
            mb.order = attr?.order ?? 0;
            int i = behaviours.Count;
            while (i > 0 && behaviours[i - 1].order > mb.order) i--;
            behaviours.Insert(i, mb);
        }

        internal static void Sync(GameObject go)
        {
            foreach (var c in go.components.ToArray()) if (c is MonoBehaviour mb) Sync(mb);
            foreach (var child in go.transform.children.ToArray()) Sync(child.gameObject);
        }

        internal static void Sync(MonoBehaviour mb)
        {
            if (mb.destroyed) return;
            if (!mb.awoken && mb.gameObject.activeInHierarchy)
            {
                mb.awoken = true;
                Call(mb, Callback.Awake);
            }
            if (mb.destroyed) return;
            if (mb.awoken && mb.enabledField && mb.gameObject.activeInHierarchy)
            {
                if (!mb.onEnabled) { mb.onEnabled = true; Call(mb, Callback.OnEnable); }
            }
            else Disable(mb);
        }

        internal static void Disable(MonoBehaviour mb)
        {
            if (mb.onEnabled) { mb.onEnabled = false; Call(mb, Callback.OnDisable); }
            if (mb.destroyed || !mb.gameObject.activeInHierarchy) mb.StopAllCoroutines();
        }

        internal static void Call(MonoBehaviour mb, Callback cb)
        {
            var m = Method(mb.GetType(), cb);
            if (m is null) return;
            try
            {
                var result = m.Invoke(mb, null);
                if (result is IEnumerator routine) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        static MethodInfo Method(Type type, Callback cb)
        {
            if (!methods.TryGetValue(type, out var table))
            {
                table = new MethodInfo[callbackCount];
                for (int i = 0; i < callbackCount; i++)
                {
                    string n = ((Callback)i).ToString();
                    for (var t = type; t != typeof(MonoBehaviour) && table[i] is null; t = t.BaseType)
                        foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (m.Name == n && m.GetParameters().Length == 0 && !m.IsAbstract) { table[i] = m; break; }
                }
                methods[type] = table;
            }
            return table[(int)cb];
        }

        static void RunStarts()
        {
            foreach (var mb in behaviours.ToArray())
                if (!mb.started && mb.isActiveAndEnabled && mb.awoken) { mb.started = true; Call(mb, Callback.Start); }
        }

        static void Each(Callback cb)
        {
            behaviours.RemoveAll(b => b.destroyed);
            foreach (var mb in behaviours.ToArray())
            {
                if (!mb.isActiveAndEnabled || !mb.awoken) continue;
                if (!mb.started)
                {
                    mb.started = true;
                    Call(mb, Callback.Start);
                    if (!mb.isActiveAndEnabled) continue;
                }
                Call(mb, cb);
            }
        }

        static void RunCoroutines()
        {
            coroutines.RemoveAll(c => c.done);
            foreach (var co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (!co.owner || !co.owner.gameObject.activeInHierarchy) { co.done = true; continue; }
                if (co.Ready) co.Advance();
            }
        }

        static void FlushDestroys()
        {
            for (int guard = 0; guard < 16 && pendingDestroy.Count > 0; guard++)
            {
                var due = pendingDestroy.FindAll(p => p.at <= Time.time);
                if (due.Count == 0) break;
                pendingDestroy.RemoveAll(p => p.at <= Time.time);
                foreach (var (obj, _) in due) if (obj) obj.DestroyNow();
            }
        }
    }

    public static class Time
    {
        static double scaledTime, unscaled, fixedT;
        static float scaledDelta, fixedDelta = 0.02f;
        static bool inFixed;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float time => inFixed ? fixedTime : (float)scaledTime;
        public static float deltaTime => inFixed ? fixedDelta : scaledDelta;
        public static float unscaledTime => (float)unscaled;
        /// <summary>
        /// Always equal to unscaledTime, the sum of host steps; in Unity realtimeSinceStartup is
        /// read from the real clock and can differ from unscaledTime.
        /// </summary>
        public static float realtimeSinceStartup => (float)unscaled;
        public static float fixedTime => (float)fixedT;
        public static float fixedDeltaTime { get => fixedDelta; set => fixedDelta = value; }

        internal static void Advance(float dt)
        {
            unscaled += dt;
            scaledDelta = dt * timeScale;
            scaledTime += scaledDelta;
        }
        internal static bool FixedDue => fixedT + fixedDelta <= scaledTime + 1e-9;
        internal static void BeginFixed() { fixedT += fixedDelta; inFixed = true; }
        internal static void EndFixed() => inFixed = false;
    }

    public static class Random
    {
        static uint x, y, z, w;
        /// <summary>
        /// Every run starts from the same seed, so the sequences repeat from run to run; Unity
        /// seeds its generator differently at each start.
        /// </summary>
        static Random() => InitState(1234);
        public static void InitState(int seed)
        {
            x = (uint)seed; y = x * 1812433253u + 1; z = y * 1812433253u + 1; w = z * 1812433253u + 1;
        }
        static uint Next()
        {
            uint t = x ^ (x << 11);
            x = y; y = z; z = w;
            return w = w ^ (w >> 19) ^ t ^ (t >> 8);
        }
        public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : minInclusive + (int)(Next() % (uint)(maxExclusive - minInclusive));
        public static Vector2 insideUnitCircle
        {
            get { float a = value * 2 * MathF.PI, r = MathF.Sqrt(value); return new(MathF.Cos(a) * r, MathF.Sin(a) * r); }
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Engine.Log(message?.ToString() ?? "Null");
        public static void LogWarning(object message) => Engine.Log("Warning: " + message);
        public static void LogError(object message) => Engine.Log("Error: " + message);
        public static void LogException(Exception exception) => Engine.Log("Exception: " + exception);
    }

    public enum UserAuthorization { Microphone = 2 }

    public static class Application
    {
        /// <summary>
        /// Always true in this stub; Unity reports whether the player window actually has focus.
        /// </summary>
        public static bool isFocused => true;
        public static bool microphoneAuthorized = true; // host: whether the user allowed the microphone
        /// <summary>
        /// The mode argument is ignored and the host-set flag is returned; Unity answers for the
        /// kind of authorization that was asked for.
        /// </summary>
        public static bool HasUserAuthorization(UserAuthorization mode) => microphoneAuthorized;
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new();
        // host: registers an asset; a GameObject becomes a prefab (not in the scene, no callbacks).
        public static void Register(string path, Object obj)
        {
            assets[path] = obj;
            if (obj is GameObject go) { go.asset = true; Engine.Sync(go); }
        }
        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out var o) && o ? o as T : null;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;
        public int order { get; }
    }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
}
