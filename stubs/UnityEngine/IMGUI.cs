// Stand-in for the Unity engine: immediate-mode GUI (GUI, GUILayout, GUILayoutUtility,
// GUIUtility, Event, GUIStyle, GUISkin, GUIContent, RectOffset). No pixels: controls are laid out
// top to bottom (left to right in horizontal groups) from an estimate of their text size, each
// Repaint records what is drawn with its screen rect, and clicks and keys from Engine arrive as
// the events of the next OnGUI passes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }

    public class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; internal set; }
        public Vector2 mousePosition { get; internal set; }
        public KeyCode keyCode { get; internal set; }
        public char character { get; internal set; }

        internal bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp;

        // Taken: the controls after this one see it as Used.
        public void Use()
        {
            if (type != EventType.Repaint && type != EventType.Layout)
                type = EventType.Used;
        }
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");

        public GUIContent(string text) { this.text = text ?? ""; }

        public string text { get; }
    }

    public class RectOffset
    {
        internal RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; }
        public int right { get; }
        public int top { get; }
        public int bottom { get; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, ExpandWidth }

        internal readonly Kind kind;
        internal readonly float value;

        internal GUILayoutOption(Kind kind, float value)
        {
            this.kind = kind;
            this.value = value;
        }
    }

    public class GUIStyle
    {
        private static GUIStyle s_none;
        public static GUIStyle none => s_none ??= new GUIStyle();

        public GUIStyle() { }

        /// <summary>
        /// Copies only the states and settings listed below. Unity's copy constructor copies every
        /// field of the style, including onHover, onActive, onFocused, contentOffset, fixedWidth
        /// and the stretch flags.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            border = other.border;
            margin = other.margin;
            padding = other.padding;
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            fixedHeight = other.fixedHeight;
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public float fixedHeight { get; set; }

        // One line of text: the font size (13 when unset) plus a little leading.
        internal float lineHeight => (fontSize > 0 ? fontSize : Imgui.DefaultFontSize) + 6f;

        /// <summary>
        /// The width comes from the per-character estimate, not from the font's glyph metrics as in
        /// Unity. For example, "Inventory" (9 characters) at the default size 13 gives 9 × 7.8 =
        /// 70.2 wide plus padding, and 13 + 6 = 19 tall per line plus padding.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
            => new Vector2(Imgui.TextWidth(content.text, this) + padding.horizontal,
                fixedHeight > 0f ? fixedHeight : lineHeight * Imgui.LineCount(content.text, this) + padding.vertical);

        internal float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f)
                return fixedHeight;
            int lines = wordWrap ? Imgui.WrappedLines(content.text, this, width - padding.horizontal) : Imgui.LineCount(content.text, this);
            return lineHeight * lines + padding.vertical;
        }

        // A wrapping text can shrink to its longest word.
        internal void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth)
        {
            maxWidth = CalcSize(content).x;
            minWidth = wordWrap ? Mathf.Min(maxWidth, Imgui.LongestWord(content.text, this) + padding.horizontal) : maxWidth;
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; internal set; }
        public GUIStyle textField { get; internal set; }

        // The built-in look, in the sizes the layout works with.
        internal static GUISkin MakeDefault()
        {
            var grey = new Color(0.9f, 0.9f, 0.9f, 1f);
            GUIStyle Style(RectOffset pad, RectOffset mar, TextAnchor align) => new GUIStyle
            {
                padding = pad, margin = mar, alignment = align,
                normal = { textColor = grey }, hover = { textColor = Color.white }, active = { textColor = Color.white },
                focused = { textColor = Color.white }, onNormal = { textColor = grey },
            };
            var skin = CreateInstance<GUISkin>();
            skin.name = "GameSkin";
            skin.label = Style(new RectOffset(2, 2, 1, 2), new RectOffset(4, 4, 2, 2), TextAnchor.UpperLeft);
            skin.label.wordWrap = true;
            skin.textField = Style(new RectOffset(3, 3, 3, 3), new RectOffset(4, 4, 2, 2), TextAnchor.UpperLeft);
            skin.textField.clipping = TextClipping.Clip;
            return skin;
        }
    }

    public class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin s_skin;
        private static Matrix4x4 s_matrix = Matrix4x4.identity;

        public static GUISkin skin => s_skin ??= GUISkin.MakeDefault();

        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }

        // Everything after is drawn through it, and the mouse is read back through its inverse.
        public static Matrix4x4 matrix
        {
            get => s_matrix;
            set
            {
                s_matrix = value;
                Imgui.UpdateMouse();
            }
        }

        public static void Label(Rect position, string text, GUIStyle style) => Imgui.Draw("label", position, new GUIContent(text), style);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Imgui.Draw("box", position, content, style);
        public static void DrawTexture(Rect position, Texture image) => Imgui.DrawTexture(position, image);
        /// <summary>
        /// texCoords and alphaBlend are ignored and the whole texture is recorded for the rect.
        /// Unity draws only the given part of the texture.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) => Imgui.DrawTexture(position, image);

        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Imgui.Button(position, content, style);

        public static void SetNextControlName(string name) => Imgui.NextControlName = name;
        public static string GetNameOfFocusedControl() => Imgui.FocusedName();

        // Windows stay where they are put.
        public static void DragWindow() { }
    }

    public class GUILayout
    {
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            var content = new GUIContent(text);
            Imgui.Draw("label", Imgui.LayoutRect(content, style, options), content, style);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(new GUIContent(text), style, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => Imgui.Button(Imgui.LayoutRect(content, style, options), content, style);

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
            => Imgui.TextField(Imgui.LayoutRect(new GUIContent(text), style, options), text, maxLength, style);

        public static void Space(float pixels) => Imgui.Space(pixels);
        public static void FlexibleSpace() => Imgui.FlexibleSpace();

        public static void BeginHorizontal(params GUILayoutOption[] options) => Imgui.BeginLayoutGroup(false, GUIStyle.none, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Imgui.BeginLayoutGroup(false, style, options);
        public static void EndHorizontal() => Imgui.EndLayoutGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => Imgui.BeginLayoutGroup(true, GUIStyle.none, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Imgui.BeginLayoutGroup(true, style, options);
        public static void EndVertical() => Imgui.EndLayoutGroup();

        // The window grows down to fit what its function lays out.
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => Imgui.Window(id, screenRect, func, content, style);

        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);
    }

    public class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => Imgui.LayoutRect(width, height, GUIStyle.none, options);
        public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options) => Imgui.LayoutRect(width, height, style, options);
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Imgui.LayoutRect(content, style, options);

        // The last control's or group's rect, in the coordinates it was laid out in.
        public static Rect GetLastRect() => Imgui.LastRect;
    }

    public class GUIUtility
    {
        // The control the mouse went down on, until it comes up.
        public static int hotControl { get; set; }

        // The text field typing goes to; 0 for none.
        public static int keyboardControl
        {
            get => Imgui.KeyboardControl;
            set => Imgui.KeyboardControl = value;
        }
    }

    internal static class Imgui
    {
        internal const int DefaultFontSize = 13;

        // A container: the screen of one OnGUI call, or a window.
        private sealed class Container
        {
            public Vector2 Origin;          // in GUI space (before GUI.matrix)
            public Rect Clip;               // local
            public int Scope;               // control ids and layout caches are per scope
            public LayoutGroup Root;
            public LayoutGroup Open;        // the innermost open group
        }

        private sealed class LayoutGroup
        {
            public bool Vertical;
            public LayoutGroup Parent;
            public GUIStyle Style;
            public int Key;
            public float X, Y, Width;       // the group's rect (height known at the end)
            public float Cursor;            // next free position along the main axis
            public float Cross;             // horizontal: tallest child with its margins
            public bool Any;
            public RectOffset PrevMargin = new RectOffset();
            // horizontal distribution, from the last pass's measure of this group
            public float Lerp = 1f, Extra;
            // this pass's measure
            public float SumMin, SumMax, Weight, MaxMin, MaxMax;
            public float EntryMin, EntryMax;
            public GUILayoutOption[] Options;
        }

        private struct Measure
        {
            public float Min, Max, Weight;
        }

        private static readonly Dictionary<(int, int), Measure> Measures = new Dictionary<(int, int), Measure>();
        private static readonly List<Container> Containers = new List<Container>();
        private static readonly Dictionary<int, int> ScopeSeq = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> ScopeGroups = new Dictionary<int, int>();
        private static readonly Dictionary<int, string> ControlNames = new Dictionary<int, string>();
        private static int s_keyboardControl;

        internal static Vector2 RawMouse = new Vector2(-10000f, -10000f);
        internal static List<Engine.DrawnItem> Recording;
        internal static string NextControlName;
        internal static Rect LastRect;

        internal static int KeyboardControl
        {
            get => s_keyboardControl;
            set => s_keyboardControl = value;
        }

        private static Container Top => Containers[Containers.Count - 1];

        // ---- text size: every character is 0.6 of the font size wide ----

        private static float CharWidth(GUIStyle style) => (style.fontSize > 0 ? style.fontSize : DefaultFontSize) * 0.6f;

        private static string[] Lines(string text, GUIStyle style) => Plain(text, style).Split('\n');

        internal static float TextWidth(string text, GUIStyle style)
            => string.IsNullOrEmpty(text) ? 0f : Lines(text, style).Max(l => l.Length) * CharWidth(style);

        internal static int LineCount(string text, GUIStyle style) => string.IsNullOrEmpty(text) ? 1 : Lines(text, style).Length;

        internal static float LongestWord(string text, GUIStyle style)
            => string.IsNullOrEmpty(text) ? 0f : Plain(text, style).Split(' ', '\n').Max(w => w.Length) * CharWidth(style);

        // Lines of text when wrapped at whole words to the width.
        internal static int WrappedLines(string text, GUIStyle style, float width)
        {
            if (string.IsNullOrEmpty(text))
                return 1;
            int perLine = Math.Max(1, (int)(width / CharWidth(style)));
            int lines = 0;
            foreach (string paragraph in Lines(text, style))
            {
                int used = 0;
                lines++;
                foreach (string word in paragraph.Split(' '))
                {
                    int len = word.Length;
                    if (used > 0 && used + 1 + len > perLine)
                    {
                        lines++;
                        used = 0;
                    }
                    used += (used > 0 ? 1 : 0) + len;
                    while (used > perLine)
                    {
                        lines++;
                        used -= perLine;
                    }
                }
            }
            return lines;
        }

        internal static Vector2 Offset
        {
            get
            {
                Vector2 o = Vector2.zero;
                foreach (Container c in Containers)
                    o += c.Origin;
                return o;
            }
        }

        // ---- one OnGUI call ----

        internal static void Begin(int scope, Event e)
        {
            Event.current = e;
            Containers.Clear();
            GUI.color = Color.white;
            GUI.contentColor = Color.white;
            GUI.backgroundColor = Color.white;
            GUI.enabled = true;
            GUI.matrix = Matrix4x4.identity;
            NextControlName = null;
            ScopeSeq.Clear();
            ScopeGroups.Clear();
            // the screen itself does not clip; its layout is as wide as the screen
            PushContainer(Vector2.zero, new Rect(-1e7f, -1e7f, 2e7f, 2e7f), scope);
            Top.Root.Width = Screen.width;
        }

        internal static void End()
        {
            Containers.Clear();
            GUI.matrix = Matrix4x4.identity;
        }

        private static void PushContainer(Vector2 origin, Rect clip, int scope)
        {
            var c = new Container { Origin = origin, Clip = clip, Scope = scope };
            c.Root = new LayoutGroup
            {
                Vertical = true, Style = GUIStyle.none, Key = -1,
                X = 0f, Y = 0f, Width = clip.width, Cursor = 0f,
            };
            c.Open = c.Root;
            Containers.Add(c);
        }

        internal static void UpdateMouse()
        {
            Event e = Event.current;
            if (e == null)
                return;
            e.mousePosition = (Vector2)GUI.matrix.inverse.MultiplyPoint3x4(RawMouse) - Offset;
        }

        // ---- controls ----

        internal static int NextControlId()
        {
            int scope = Containers.Count > 0 ? Top.Scope : 0;
            ScopeSeq.TryGetValue(scope, out int seq);
            ScopeSeq[scope] = ++seq;
            int id = unchecked(scope * 7919 + seq * 104729) | 1;
            if (NextControlName != null)
            {
                ControlNames[id] = NextControlName;
                NextControlName = null;
            }
            else
                ControlNames.Remove(id);
            return id;
        }

        internal static string FocusedName()
            => s_keyboardControl != 0 && ControlNames.TryGetValue(s_keyboardControl, out string n) ? n : "";

        private static bool Hit(Rect r)
        {
            Vector2 m = Event.current.mousePosition;
            return GUI.enabled && r.Contains(m) && Top.Clip.Contains(m);
        }

        // A click: pressed down inside the rect, let go inside it.
        internal static bool Button(Rect r, GUIContent content, GUIStyle style)
        {
            int id = NextControlId();
            Event e = Event.current;
            string name = ControlNames.TryGetValue(id, out string n) ? n : null;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (Hit(r))
                    {
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        return r.Contains(e.mousePosition);
                    }
                    break;
                case EventType.Repaint:
                    // Always records the normal state, even under the mouse or while pressed.
                    // Unity draws a button in its hover or active state then.
                    Record("button", r, content, style, style.normal, name);
                    break;
            }
            return false;
        }

        internal static string TextField(Rect r, string text, int maxLength, GUIStyle style)
        {
            text ??= "";
            int id = NextControlId();
            Event e = Event.current;
            string name = ControlNames.TryGetValue(id, out string n) ? n : null;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (Hit(r))
                    {
                        s_keyboardControl = id;
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                    }
                    break;
                case EventType.KeyDown:
                    if (s_keyboardControl != id || !GUI.enabled)
                        break;
                    // Only Backspace and printable characters are handled, and always at the end
                    // of the text. Unity's field keeps a cursor and a selection and also handles
                    // the arrow keys, Delete, Home, End, and copy and paste.
                    if (e.keyCode == KeyCode.Backspace)
                    {
                        if (text.Length > 0)
                            text = text.Substring(0, text.Length - 1);
                        e.Use();
                    }
                    else if (e.character != '\0' && !char.IsControl(e.character))
                    {
                        if (maxLength < 0 || text.Length < maxLength)
                            text += e.character;
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                    Record("field", r, new GUIContent(text), style, s_keyboardControl == id ? style.focused : style.normal, name);
                    break;
            }
            return text;
        }

        internal static void Draw(string kind, Rect r, GUIContent content, GUIStyle style)
        {
            if (Event.current.type == EventType.Repaint)
                Record(kind, r, content, style, style.normal, null);
        }

        internal static void DrawTexture(Rect r, Texture image)
        {
            if (Event.current.type != EventType.Repaint || image == null)
                return;
            Add("texture", image.name, r, GUI.color, null);
        }

        private static readonly Regex Tags = new Regex(@"</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);
        private static readonly Regex LeadingColor = new Regex(@"^<color=([^>]+)>", RegexOptions.IgnoreCase);

        internal static string Plain(string text, GUIStyle style)
            => string.IsNullOrEmpty(text) || !style.richText ? text ?? "" : Tags.Replace(text, "");

        private static void Record(string kind, Rect r, GUIContent content, GUIStyle style, GUIStyleState state, string name)
        {
            string raw = content.text;
            Color text = state.textColor;
            // Only a color tag at the very start is honored, and every supported tag is stripped
            // from the recorded text. Unity renders bold, italic, size and color tags anywhere in
            // the string.
            if (style.richText)
            {
                Match m = LeadingColor.Match(raw);
                if (m.Success && ColorUtility.TryParseHtmlString(m.Groups[1].Value.Trim('"'), out Color tagged))
                    text = tagged;
            }
            Color c = text * GUI.contentColor * GUI.color;
            if (!GUI.enabled)
                c.a *= 0.5f;
            Add(kind, Plain(raw, style), r, c, name);
        }

        private static void Add(string kind, string text, Rect local, Color color, string name)
        {
            if (Recording == null || !Top.Clip.Overlaps(local) && local.width > 0f && local.height > 0f)
                return;
            Vector2 o = Offset;
            Vector3 a = GUI.matrix.MultiplyPoint3x4(new Vector3(local.xMin + o.x, local.yMin + o.y, 0f));
            Vector3 b = GUI.matrix.MultiplyPoint3x4(new Vector3(local.xMax + o.x, local.yMax + o.y, 0f));
            Rect screen = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
            Recording.Add(new Engine.DrawnItem(kind, text, screen, color, name));
        }

        // ---- windows ----

        internal static Rect Window(int id, Rect r, GUI.WindowFunction func, GUIContent title, GUIStyle style)
        {
            // The window box is recorded only when the title has text. Unity draws the window's
            // background from its style even with an empty title.
            if (title.text.Length > 0)
                Draw("box", r, title, style);
            RectOffset pad = style.padding;
            // the window grows down to fit, so only its sides clip
            Rect clip = new Rect(0f, 0f, r.width, float.MaxValue / 4f);
            PushContainer(r.position, clip, id);
            LayoutGroup root = Top.Root;
            root.X = pad.left;
            root.Y = pad.top;
            root.Width = r.width - pad.horizontal;
            root.Cursor = pad.top;
            UpdateMouse();
            Color color = GUI.color, content = GUI.contentColor, background = GUI.backgroundColor;
            bool enabled = GUI.enabled;
            try
            {
                // The window function runs right here, in call order among the caller's other
                // controls. Unity runs window functions after the OnGUI code and draws windows
                // above the normal controls.
                func?.Invoke(id);
            }
            finally
            {
                float bottom = root.Cursor + (root.Any ? root.PrevMargin.bottom : 0f) + pad.bottom;
                Containers.RemoveAt(Containers.Count - 1);
                UpdateMouse();
                GUI.color = color;
                GUI.contentColor = content;
                GUI.backgroundColor = background;
                GUI.enabled = enabled;
                // The width stays as given, and the height only grows to fit the content and never
                // drops below the rect passed in. Unity's GUILayout.Window sizes the window from
                // its content.
                r.height = Mathf.Max(r.height, bottom);
            }
            return r;
        }

        // ---- layout ----

        private static LayoutGroup Current => Top.Open;

        internal static Rect LayoutRect(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            style.CalcMinMaxWidth(content, out float min, out float max);
            Rect r = Place(min, max, -1f, style, options, content);
            // LastRect is set on every event type. Unity's GetLastRect gives a dummy rect
            // (0,0,1,1) during the Layout event.
            LastRect = r;
            return r;
        }

        internal static Rect LayoutRect(float width, float height, GUIStyle style, GUILayoutOption[] options)
        {
            Rect r = Place(width, width, height, style, options, null);
            LastRect = r;
            return r;
        }

        internal static void Space(float pixels)
        {
            LayoutGroup g = Current;
            var none = new RectOffset();
            if (g.Vertical)
                Place(0f, 0f, pixels, none, 0f, null, null);
            else
                Place(pixels, pixels, 0f, none, 0f, null, null);
        }

        internal static void FlexibleSpace()
        {
            LayoutGroup g = Current;
            var none = new RectOffset();
            // In a vertical group the weight is 0 and the height is 0, so a flexible space there
            // takes no room at all. Unity's FlexibleSpace in a vertical group pushes the following
            // controls down into any spare height.
            Place(0f, 0f, 0f, none, g.Vertical ? 0f : 10000f, null, null);
        }

        private static void Options(GUILayoutOption[] options, ref float min, ref float max, ref float weight, ref float? height)
        {
            if (options == null)
                return;
            foreach (GUILayoutOption o in options)
            {
                switch (o.kind)
                {
                    case GUILayoutOption.Kind.Width: min = max = o.value; weight = 0f; break;
                    case GUILayoutOption.Kind.Height: height = o.value; break;
                    case GUILayoutOption.Kind.ExpandWidth: weight = o.value; break;
                }
            }
        }

        private static Rect Place(float min, float max, float height, GUIStyle style, GUILayoutOption[] options, GUIContent content)
        {
            // every style stretches across, as Unity's do, unless given a width
            float weight = 1f;
            float? fixedH = style.fixedHeight > 0f ? style.fixedHeight : (float?)null;
            Options(options, ref min, ref max, ref weight, ref fixedH);
            return Place(min, max, height, style.margin, weight, fixedH, content == null ? null : (Func<float, float>)(w => style.CalcHeight(content, w)));
        }

        // One entry in the current group: where it goes and how wide it is, then how tall.
        private static Rect Place(float min, float max, float height, RectOffset margin, float weight, float? fixedH, Func<float, float> heightFor)
        {
            LayoutGroup g = Current;
            float x, y, w;
            StartEntry(g, min, max, margin, weight, out x, out y, out w);
            float h = fixedH ?? (heightFor != null ? heightFor(w) : height);
            FinishEntry(g, h, margin);
            Advance(g, w);
            return new Rect(x, y, w, h);
        }

        private static void StartEntry(LayoutGroup g, float min, float max, RectOffset margin, float weight, out float x, out float y, out float w)
        {
            if (g.Vertical)
            {
                y = g.Cursor + (g.Any ? Mathf.Max(g.PrevMargin.bottom, margin.top) : margin.top);
                x = g.X + g.Style.padding.left + margin.left;
                float avail = g.Width - g.Style.padding.horizontal - margin.horizontal;
                w = weight > 0f ? avail : Mathf.Min(Mathf.Max(min, Mathf.Min(max, avail)), max);
                g.Cursor = y;
                g.MaxMin = Mathf.Max(g.MaxMin, min + margin.horizontal);
                g.MaxMax = Mathf.Max(g.MaxMax, max + margin.horizontal);
                g.Weight = Mathf.Max(g.Weight, weight);
            }
            else
            {
                float gap = g.Any ? Mathf.Max(g.PrevMargin.right, margin.left) : margin.left;
                x = g.Cursor + gap;
                y = g.Y + g.Style.padding.top + margin.top;
                w = Mathf.Lerp(min, max, g.Lerp) + weight * g.Extra;
                g.Cursor = x;
                g.SumMin += gap + min;
                g.SumMax += gap + max;
                g.Weight += weight;
            }
            g.Any = true;
        }

        private static void FinishEntry(LayoutGroup g, float h, RectOffset margin)
        {
            if (g.Vertical)
                g.Cursor += h;
            else
                g.Cross = Mathf.Max(g.Cross, margin.top + h + margin.bottom);
            g.PrevMargin = margin;
        }

        // Horizontal entries advance by their width once it is known.
        private static void Advance(LayoutGroup g, float width)
        {
            if (!g.Vertical)
                g.Cursor += width;
        }

        // A group's own size as an entry of its parent, from the measure of its content.
        private static void GroupSize(GUIStyle style, GUILayoutOption[] options, Measure m, out float min, out float max, out float weight, out float? fixedH)
        {
            min = m.Min + style.padding.horizontal;
            max = m.Max + style.padding.horizontal;
            weight = 1f;
            fixedH = style.fixedHeight > 0f ? style.fixedHeight : (float?)null;
            Options(options, ref min, ref max, ref weight, ref fixedH);
        }

        internal static void BeginLayoutGroup(bool vertical, GUIStyle style, GUILayoutOption[] options)
        {
            LayoutGroup parent = Current;
            int scope = Top.Scope;
            ScopeGroups.TryGetValue(scope, out int index);
            ScopeGroups[scope] = index + 1;
            Measures.TryGetValue((scope, index), out Measure m);

            var g = new LayoutGroup { Vertical = vertical, Parent = parent, Style = style, Key = index, Options = options };
            GroupSize(style, options, m, out float min, out float max, out float weight, out float? fixedH);
            g.EntryMin = min;
            g.EntryMax = max;
            StartEntry(parent, min, max, style.margin, weight, out float x, out float y, out float w);
            g.X = x;
            g.Y = y;
            g.Width = w;
            g.Cursor = vertical ? y + style.padding.top : x + style.padding.left;
            if (!vertical)
            {
                // share out the width as the last pass measured this row
                float avail = w - style.padding.horizontal;
                // A row's widths come from the measure stored by the previous OnGUI call, so a row
                // whose content changes is shared out correctly only from the next call. Unity
                // instead measures in the Layout event and then positions the controls within the
                // same call. On the very first call the measure is all zero, so Lerp is 1 and
                // Extra is 0, and every entry gets its full max width with no stretch. Later, with
                // avail 300, m.Max 200 and a total weight of 2, Extra is (300 − 200) / 2 = 50 per
                // unit of weight.
                if (avail <= m.Max || m.Weight <= 0f)
                {
                    g.Lerp = m.Max > m.Min ? Mathf.Clamp01((avail - m.Min) / (m.Max - m.Min)) : 1f;
                    g.Extra = 0f;
                }
                else
                {
                    g.Lerp = 1f;
                    g.Extra = (avail - m.Max) / m.Weight;
                }
            }
            Top.Open = g;
        }

        internal static void EndLayoutGroup()
        {
            LayoutGroup g = Current;
            if (g == null || g.Parent == null)
                return;
            LayoutGroup parent = g.Parent;
            Top.Open = parent;
            float contentH = g.Vertical
                ? g.Cursor + (g.Any ? g.PrevMargin.bottom : 0f) - g.Y - g.Style.padding.top
                : g.Cross;
            var m = new Measure
            {
                Min = g.Vertical ? g.MaxMin : g.SumMin + (g.Any ? g.PrevMargin.right : 0f),
                Max = g.Vertical ? g.MaxMax : g.SumMax + (g.Any ? g.PrevMargin.right : 0f),
                Weight = g.Weight,
            };
            Measures[(Top.Scope, g.Key)] = m;
            // the parent counted this group at the size measured last pass: count it as it is now
            GroupSize(g.Style, g.Options, m, out float min, out float max, out _, out float? fixedH);
            float h = fixedH ?? contentH + g.Style.padding.vertical;
            if (parent.Vertical)
            {
                parent.MaxMin = Mathf.Max(parent.MaxMin, min + g.Style.margin.horizontal);
                parent.MaxMax = Mathf.Max(parent.MaxMax, max + g.Style.margin.horizontal);
            }
            else
            {
                parent.SumMin += min - g.EntryMin;
                parent.SumMax += max - g.EntryMax;
            }
            FinishEntry(parent, h, g.Style.margin);
            Advance(parent, g.Width);
            LastRect = new Rect(g.X, g.Y, g.Width, h);
        }
    }
}
