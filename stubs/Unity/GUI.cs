// Stand-in for the engine's immediate-mode GUI: labels, buttons and textures are recorded for the
// frame (in screen pixels, after GUI.matrix), and a button answers a click that the host queued
// inside its rect.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Draws nothing: in the Repaint pass each label and button becomes a text line with its screen
    /// rect in Engine.Frame.Texts, and the only click is one from QueueClick, which in the MouseUp
    /// pass goes to the first enabled button containing it.
    /// </summary>
    public enum EventType { MouseUp = 1, Repaint = 7, Layout = 8 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class Event
    {
        public static Event current { get; internal set; } = new Event { type = EventType.Layout };
        public EventType type { get; set; }
    }

    public sealed class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; alignment = other.alignment; wordWrap = other.wordWrap; fontStyle = other.fontStyle; normal.textColor = other.normal.textColor; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();

        // A plain text measure: about 0.55 em a character and 1.3 em a line.
        public Vector2 CalcSize(GUIContent content)
        {
            int size = fontSize > 0 ? fontSize : 14;
            // Newlines count as characters, unlike Unity, which measures each line with the
            // style's font.
            return new Vector2((content.text ?? "").Length * size * .55f, size * 1.3f);
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
    }

    public static class GUI
    {
        private static Vector2? _click;
        private static bool _clickTaken;
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>Host side: a click at a screen point (pixels from the top left) in the next frame.</summary>
        public static void QueueClick(float x, float y) { _click = new Vector2(x, y); }

        internal static IEnumerable<EventType> Passes()
        {
            yield return EventType.Layout;
            if (_click.HasValue) yield return EventType.MouseUp;
            yield return EventType.Repaint;
        }

        internal static void EndFrame() { _click = null; _clickTaken = false; }

        private static Rect OnScreen(Rect position)
        {
            Vector3 min = matrix.MultiplyPoint3x4(new Vector3(position.x, position.y, 0));
            Vector3 max = matrix.MultiplyPoint3x4(new Vector3(position.xMax, position.yMax, 0));
            return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
        }

        private static void Record(string kind, Rect position, string text)
        {
            if (Event.current.type != EventType.Repaint) return;
            Rect screen = OnScreen(position);
            Engine.Frame.Texts.Add("[" + kind + " at " + Mathf.RoundToInt(screen.x) + "," + Mathf.RoundToInt(screen.y) + " " +
                Mathf.RoundToInt(screen.width) + "x" + Mathf.RoundToInt(screen.height) + "] " + text);
        }

        public static void Label(Rect position, string text) { Record("label", position, text); }
        /// <summary>
        /// This overload and the next ignore the style; Unity draws with it.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) { Record("label", position, text); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { Record("label", position, content.text); }
        /// <summary>
        /// Empty body: Unity draws the texture here.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }

        public static bool Button(Rect position, string text) { return Button(position, text, skin.button); }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record("button", position, text);
            if (Event.current.type != EventType.MouseUp || !_click.HasValue || _clickTaken || !enabled) return false;
            if (!OnScreen(position).Contains(_click.Value)) return false;
            _clickTaken = true;
            return true;
        }
    }
}
