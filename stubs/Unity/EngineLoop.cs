// Stand-in for the Unity engine (UnityEngine): the player loop that the host and the tests drive
// (EngineLoop, not in Unity), Time, and Input with keys the host sets (Input.SetKey).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class EngineLoop
    {
        /// <summary>One frame: advances Time, calls Start (once), Update and LateUpdate on every active,
        /// enabled behaviour, then runs the deferred Destroys.</summary>
        public static void Frame(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.unscaledDeltaTime = deltaTime;
            Time.s_Time += deltaTime;
            Time.frameCount++;
            var behaviours = MonoBehaviour.s_Behaviours.ToArray();
            foreach (var b in behaviours)
                if (b.Runs && !b.m_Started) { b.m_Started = true; b.Call("Start"); }
            foreach (var b in behaviours)
                if (b.Runs && b.m_Started) b.Call("Update");
            foreach (var b in behaviours)
                if (b.Runs && b.m_Started) b.Call("LateUpdate");
            Object.ProcessDestroys();
        }

        public static void Frames(int count, float deltaTime = 0.02f)
        {
            for (int i = 0; i < count; i++) Frame(deltaTime);
        }

        /// <summary>Unloads the scene: destroys every object but those kept with DontDestroyOnLoad (OnDestroy
        /// runs) and resets Input. Time goes on, as in Unity.</summary>
        public static void Reset()
        {
            foreach (var o in Object.s_All.ToArray())
                if (o is GameObject go && (object)go.transform.parent == null && !Object.IsPersistent(go)) go.DestroyNow();
            foreach (var o in Object.s_All.ToArray())
                if (!Object.IsPersistent(o)) o.DestroyNow();
            Object.s_DestroyQueue.Clear();
            Input.s_Held.Clear();
            Input.s_PressFrame.Clear();
        }
    }

    public static class Time
    {
        internal static double s_Time;

        public static float time { get { return (float)s_Time; } }

        public static float unscaledTime { get { return (float)s_Time; } }

        public static float deltaTime { get; internal set; }

        public static float unscaledDeltaTime { get; internal set; }

        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        internal static readonly Dictionary<KeyCode, int> s_PressFrame = new Dictionary<KeyCode, int>();

        /// <summary>Stand-in helper for the host and tests: presses (holds) or releases a key.
        /// GetKeyDown is true during the first frame after the press.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down && s_Held.Add(key)) s_PressFrame[key] = Time.frameCount + 1;
            if (!down) s_Held.Remove(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            int frame;
            return s_Held.Contains(key) && s_PressFrame.TryGetValue(key, out frame) && frame == Time.frameCount;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        Delete = 127, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325
    }
}
