// Stand-in for UnityEngine's IMGUI, screen and cursor: each frame's boxes and buttons are recorded, and a button can be clicked by its label.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum CursorLockMode { None, Locked, Confined }
    public sealed class GUIStyleState { public Color textColor; }
    public sealed class GUIStyle
    {
        public TextAnchor alignment; public int fontSize; public FontStyle fontStyle; public GUIStyleState normal = new();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; normal = new GUIStyleState { textColor = other.normal.textColor }; }
    }
    public sealed class GUISkin { public GUIStyle box = new(); }

    public static class GUI
    {
        public static GUISkin skin { get; } = new();
        static List<string> drawing = [];
        /// <summary>The last frame's boxes and buttons, as "box: text" and "button: text".</summary>
        public static IReadOnlyList<string> LastFrame { get; private set; } = [];
        /// <summary>A label prefix: the next button drawn whose label starts with it reports a click.</summary>
        public static string PendingClick;
        public static bool Clicked { get; private set; }
        internal static void Begin() { drawing = []; Clicked = false; }
        internal static void End() { LastFrame = drawing; PendingClick = null; }
        public static void Box(Rect position, string text, GUIStyle style = null) => drawing.Add("box: " + text);
        public static bool Button(Rect position, string text, GUIStyle style = null)
        {
            drawing.Add("button: " + text);
            if (PendingClick == null || !text.StartsWith(PendingClick)) return false;
            PendingClick = null; Clicked = true; return true;
        }
    }

    public static class Screen { public static int width => 1920; public static int height => 1080; }
    public static class Cursor { public static CursorLockMode lockState = CursorLockMode.Locked; public static bool visible; }
}
