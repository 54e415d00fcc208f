// Stand-in for Unity's immediate-mode GUI (UnityEngine): drawing records its text in StandInHost.ScreenText; styles and contents hold their values.
using System;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public void Use() => type = EventType.Used;
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) =>
            GUI.matrix = Matrix4x4.TRS(pivotPoint, Quaternion.Euler(0, 0, angle), Vector3.one) * Matrix4x4.Translate(-(Vector3)pivotPoint) * GUI.matrix;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
    }

    public class GUIContent
    {
        public static GUIContent none => new("");
        public string text { get; set; }
        public GUIContent() : this("") { }
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new();
        public RectOffset padding { get; set; } = new();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; richText = other.richText;
            normal = new() { background = other.normal.background, textColor = other.normal.textColor };
            padding = new(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }
        // Text metrics from a fixed-pitch estimate: characters half the font size wide, lines 1.2 times its height.
        float Size => fontSize > 0 ? fontSize : 13;
        public Vector2 CalcSize(GUIContent content)
        {
            int longest = 0, lines = 0;
            foreach (var line in (content?.text ?? "").Split('\n')) { longest = Math.Max(longest, line.Length); lines++; }
            return new Vector2(longest * Size * 0.5f + padding.horizontal, lines * Size * 1.2f + (padding.top + padding.bottom));
        }
        public float CalcHeight(GUIContent content, float width)
        {
            if (!wordWrap) return CalcSize(content).y;
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / (Size * 0.5f))), lines = 0;
            foreach (var line in (content?.text ?? "").Split('\n')) lines += Math.Max(1, (line.Length + perLine - 1) / perLine);
            return lines * Size * 1.2f + (padding.top + padding.bottom);
        }
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new() { wordWrap = true };
    }

    public static class GUI
    {
        static GUISkin defaultSkin;
        public static GUISkin skin { get => defaultSkin ??= ScriptableObject.CreateInstance<GUISkin>(); set => defaultSkin = value; }
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        // Unity resets the GUI state before each OnGUI call.
        internal static void Begin() { color = Color.white; matrix = Matrix4x4.identity; }
        /// <summary>
        /// The rectangle and style are ignored: only the text is kept, and only during a Repaint
        /// event when it is not empty, while Unity draws it.
        /// </summary>
        internal static void Record(string text) { if (Event.current?.type == EventType.Repaint && !string.IsNullOrEmpty(text)) StandInHost.ScreenText.Add(text); }

        public static void Label(Rect position, string text, GUIStyle style) => Record(text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record(content?.text);
        /// <summary>
        /// Draws and records nothing in this stub, unlike Unity, which draws the texture into the
        /// rectangle.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
    }
}
