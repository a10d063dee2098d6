// Stand-in for the engine's runtime statics: Time (a fixed 1/60 s step), Application, Screen,
// Debug (printed as log lines) and the keyboard and mouse behind Input.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public const float Step = 1f / 60f;
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = .02f;
        /// <summary>
        /// Returns the simulated unscaled clock, unlike Unity, where this reads real time elapsed
        /// since startup.
        /// </summary>
        public static float realtimeSinceStartup { get { return unscaledTime; } }

        /// <summary>
        /// Each call advances by the fixed Step whatever real time passed, so every frame is
        /// exactly 1/60 s; Unity measures deltaTime from the real frame time.
        /// </summary>
        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = Step;
            unscaledTime += Step;
            deltaTime = Step * timeScale;
            time += deltaTime;
        }

        internal static void Restart() { frameCount = 0; time = deltaTime = unscaledTime = unscaledDeltaTime = 0f; timeScale = 1f; }
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
        public static bool isFocused { get; set; } = true;
        public static string unityVersion { get { return "stand-in"; } }
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height are settable so the host can choose a screen size; Unity's Screen.width
        /// and height can only be read.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static Rect safeArea { get { return new Rect(0, 0, width, height); } }
    }

    public static class Debug
    {
        /// <summary>Where log lines go; BepInEx's logger writes here too.</summary>
        public static Action<string> Sink = System.Console.WriteLine;

        public static void Log(object message) { Sink("[Info   : Unity Log] " + message); }
        public static void LogWarning(object message) { Sink("[Warning: Unity Log] " + message); }
        public static void LogError(object message) { Sink("[Error  : Unity Log] " + message); }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Minus = 45, Equals = 61, LeftBracket = 91, RightBracket = 93,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    /// <summary>The keyboard and mouse. The host says which keys are held for the next frame;
    /// each frame turns that into held, down and up.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Next = new HashSet<KeyCode>();
        private static HashSet<KeyCode> _held = new HashSet<KeyCode>(), _previous = new HashSet<KeyCode>();
        private static Vector2 _nextMouse, _nextScroll;

        public static Vector2 mouseDelta { get; private set; }
        public static Vector2 mouseScrollDelta { get; private set; }

        /// <summary>Host side: the keys held during the next frame, and the mouse moved in it.</summary>
        public static void SetHeld(IEnumerable<KeyCode> keys) { Next.Clear(); Next.UnionWith(keys); }
        public static void MoveMouse(Vector2 delta) { _nextMouse = delta; }
        public static void Scroll(float delta) { _nextScroll = new Vector2(0, delta); }

        internal static void BeginFrame()
        {
            _previous = _held;
            _held = new HashSet<KeyCode>(Next);
            mouseDelta = _nextMouse;
            mouseScrollDelta = _nextScroll;
            _nextMouse = _nextScroll = Vector2.zero;
        }

        internal static void Clear() { Next.Clear(); _held.Clear(); _previous.Clear(); _nextMouse = _nextScroll = Vector2.zero; mouseDelta = mouseScrollDelta = Vector2.zero; }

        public static bool GetKey(KeyCode key) { return _held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return _held.Contains(key) && !_previous.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return !_held.Contains(key) && _previous.Contains(key); }
        public static bool anyKey { get { return _held.Count > 0; } }
    }
}
