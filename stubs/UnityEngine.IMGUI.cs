// Stand-in for Unity's immediate-mode GUI (UnityEngine.GUI, GUILayout, GUIStyle, GUISkin). It draws nothing: each
// Label, Box, Window title and Button is recorded as a line of text for the frame (Engine.ScreenLines), and a Button
// answers true once to a click the host queued on its exact label (Engine.Click). Layout geometry is left out.

namespace UnityEngine
{
    public class GUIContent
    {
        public string text { get; set; }
        public GUIContent(string text) => this.text = text;
        public static GUIContent none => new GUIContent("");
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleRight }

    public class GUIStyle
    {
        public GUIStyleState normal = new(), hover = new(), focused = new(), active = new(), onNormal = new(), onHover = new(), onFocused = new(), onActive = new();
        public RectOffset border = new(), padding = new(), margin = new();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy(); hover = other.hover.Copy(); focused = other.focused.Copy(); active = other.active.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onFocused = other.onFocused.Copy(); onActive = other.onActive.Copy();
            border = other.border.Copy(); padding = other.padding.Copy(); margin = other.margin.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
        }

        /// <summary>Text measured as fontSize * 0.5 per character and fontSize * 1.2 high (fontSize 0 means 14).</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize == 0 ? 14f : fontSize;
            return new Vector2(size * 0.5f * (content.text ?? "").Length, size * 1.2f);
        }
    }

    public class GUISkin
    {
        public GUIStyle box { get; } = new() { alignment = TextAnchor.UpperCenter };
        public GUIStyle label { get; } = new() { wordWrap = true };
        public GUIStyle window { get; } = new() { alignment = TextAnchor.UpperCenter };
        public GUIStyle button { get; set; } = new() { alignment = TextAnchor.MiddleLeft };
    }

    public class GUI
    {
        public delegate void WindowFunction(int id);
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static GUISkin skin { get; set; } = new();

        internal static void Record(string text) { if (!string.IsNullOrEmpty(text)) Engine.recording.Add(text); }
        internal static bool Clicked(string text) => Engine.clicks.Remove(text);

        /// <summary>Records the title and calls the window function at once.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            // Unity calls window functions later, after the rest of OnGUI, and returns a rect
            // moved by dragging. In this stub the function runs within this call and the rect
            // comes back unchanged.
            Record(content.text);
            func(id);
            return clientRect;
        }

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DragWindow(Rect position) { }
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record(content.text);
        public static void Label(Rect position, string text, GUIStyle style) => Record(text);
    }

    public sealed class GUILayoutOption { }

    public class GUILayout
    {
        public static void Label(string text, GUIStyle style) => GUI.Record(text);
        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Record("[" + text + "]"); return GUI.Clicked(text); }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal() { }
        public static void EndHorizontal() { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        /// <summary>
        /// This returns the position unchanged, whereas Unity's returns it updated by the user's
        /// scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static GUILayoutOption Width(float width) => new();
        public static GUILayoutOption Height(float height) => new();
        public static GUILayoutOption ExpandWidth(bool expand) => new();
        public static GUILayoutOption ExpandHeight(bool expand) => new();
    }

    public class GUILayoutUtility
    {
        /// <summary>
        /// The rect is always at 0,0 with the requested size, whereas Unity's reserves space in the
        /// current layout and returns where that space lies.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
    }
}
