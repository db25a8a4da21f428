// Stand-in for the Unity engine's runtime services: Time, the frame loop, Input and KeyCode, Debug, Application, LayerMask and Resources as plain static state.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2,
        JoystickButton0 = 330,
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    // The host's and the tests' frame loop; it has no counterpart in the engine, which runs frames itself.
    public static class FrameLoop
    {
        private sealed class PendingInvoke
        {
            public MonoBehaviour Target;
            public string Method;
            public float At;
            public float Repeat;
        }

        private static readonly List<(Object obj, float at)> s_destroys = new List<(Object, float)>();
        private static readonly List<PendingInvoke> s_invokes = new List<PendingInvoke>();
        private static float s_fixedAccumulator;

        // Advances Time by one frame, then runs Start (first time), FixedUpdate (per fixed step), Update,
        // coroutines, LateUpdate and due Invoke/Destroy calls on every live, enabled MonoBehaviour of an active GameObject.
        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            Input.BeginFrame();

            foreach (MonoBehaviour mb in Running())
            {
                if (mb.m_started || !IsRunning(mb)) continue;
                mb.m_started = true;
                Lifecycle.Call(mb, "Start");
            }

            s_fixedAccumulator += Time.deltaTime;
            float scaledFixed = Time.fixedDeltaTime;
            if (scaledFixed > 0f)
            {
                float frameTime = Time.time;
                float frameDelta = Time.deltaTime;
                // Every whole fixed step in the accumulator runs, with no cap. Unity instead
                // limits the catch-up in one frame through Time.maximumDeltaTime. For example,
                // Step(1f) with the default 0.02 runs roughly 50 FixedUpdate rounds here.
                while (s_fixedAccumulator >= scaledFixed)
                {
                    s_fixedAccumulator -= scaledFixed;
                    Time.fixedTime += scaledFixed;
                    Time.deltaTime = scaledFixed;
                    Time.time = Time.fixedTime;
                    RunAll("FixedUpdate");
                }
                Time.time = frameTime;
                Time.deltaTime = frameDelta;
            }

            RunAll("Update");
            foreach (MonoBehaviour mb in Running())
                if (IsRunning(mb)) mb.TickCoroutines();
            RunAll("LateUpdate");
            RunInvokes();
            RunDestroys();
        }

        // Runs Step the given number of times.
        public static void Run(int frames, float deltaTime)
        {
            for (int i = 0; i < frames; i++) Step(deltaTime);
        }

        private static List<MonoBehaviour> Running()
        {
            var list = new List<MonoBehaviour>();
            foreach (Object o in Object.LiveObjects)
                if (o is MonoBehaviour mb) list.Add(mb);
            return list;
        }

        private static bool IsRunning(MonoBehaviour mb) =>
            Object.IsAlive(mb) && mb.m_awoken && mb.enabled && mb.gameObject is not null && mb.gameObject.activeInHierarchy;

        private static void RunAll(string method)
        {
            foreach (MonoBehaviour mb in Running())
            {
                if (!IsRunning(mb)) continue;
                if (!mb.m_started)
                {
                    mb.m_started = true;
                    Lifecycle.Call(mb, "Start");
                    if (!IsRunning(mb)) continue;
                }
                Lifecycle.Call(mb, method);
            }
        }

        internal static void ScheduleDestroy(Object obj, float at) => s_destroys.Add((obj, at));

        private static void RunDestroys()
        {
            foreach ((Object obj, float at) in s_destroys.ToArray())
            {
                if (at > Time.time) continue;
                s_destroys.Remove((obj, at));
                Object.DestroyNow(obj);
            }
        }

        internal static void ScheduleInvoke(MonoBehaviour target, string method, float at, float repeat) =>
            s_invokes.Add(new PendingInvoke { Target = target, Method = method, At = at, Repeat = repeat });

        private static void RunInvokes()
        {
            foreach (PendingInvoke p in s_invokes.ToArray())
            {
                if (!Object.IsAlive(p.Target))
                {
                    s_invokes.Remove(p);
                    continue;
                }
                if (p.At > Time.time || !p.Target.isActiveAndEnabled) continue;
                if (p.Repeat > 0f) p.At += p.Repeat;
                else s_invokes.Remove(p);
                Lifecycle.CallOn(p.Target, p.Method);
            }
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_pendingDown = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_pendingUp = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        // Stand-in only: a test or the host presses or releases a key; it shows as down/up during the next frame.
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed) { s_pendingUp.Remove(key); s_pendingDown.Add(key); }
            else { s_pendingDown.Remove(key); s_pendingUp.Add(key); }
        }

        internal static void BeginFrame()
        {
            s_down.Clear();
            s_up.Clear();
            foreach (KeyCode k in s_pendingDown)
                if (s_held.Add(k)) s_down.Add(k);
            foreach (KeyCode k in s_pendingUp)
                if (s_held.Remove(k)) s_up.Add(k);
            s_pendingDown.Clear();
            s_pendingUp.Clear();
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Writes the exception to standard error with a fixed prefix. Unity instead sends it to
        /// its Console and log as an error entry.
        /// </summary>
        public static void LogException(Exception exception) => System.Console.Error.WriteLine("Exception: " + exception);
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
    }

    public struct LayerMask
    {
        private static readonly List<string> s_names = new List<string>
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI",
        };

        private int m_mask;

        public int value
        {
            get => m_mask;
            set => m_mask = value;
        }

        // The layer names a game defines; layers named for the first time get the next free slot.
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            int index = s_names.IndexOf(layerName);
            if (index >= 0) return index;
            if (s_names.Count >= 32) return -1;
            // Unity returns -1 for any name not defined in the project's layer settings, but this
            // stub adds the unknown name. With the six built-in entries, the first new name gets
            // layer 6.
            s_names.Add(layerName);
            return s_names.Count - 1;
        }


        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }

        public static implicit operator int(LayerMask mask) => mask.m_mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_mask = intVal };
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Object.LiveObjects.OfType<T>().Where(Object.IsAlive).ToArray();
    }
}
