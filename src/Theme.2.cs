using System;
using System.Collections.Generic;
using UnityEngine;

namespace CraftFromContainerGroups;

/// <summary>
/// The look of the mod's menus: a warm dark panel with gold for the important things.
///
/// Everything here is built the first time Ensure() runs and then handed back again. IMGUI draws from the GUIStyle objects themselves, and their textures are made so they are not unloaded underneath a style; when the window texture has gone anyway, everything is rebuilt.
/// </summary>
internal static class Theme
{
    // ---- palette -----------------------------------------------------

    public static readonly Color Panel      = Hex(0x231B13);
    public static readonly Color PanelBorder = Hex(0x5A4530);
    public static readonly Color Raised     = Hex(0x2D2318);
    public static readonly Color RaisedHover = Hex(0x372B1D);
    public static readonly Color RaisedBorder = Hex(0x3F3122);
    public static readonly Color RowFill    = Hex(0x2A2016);
    public static readonly Color Inset      = Hex(0x1A140E);

    public static readonly Color Text       = Hex(0xEFE4C8);
    public static readonly Color TitleText  = Hex(0xF3E8CC);
    public static readonly Color Muted      = Hex(0xB8A88A);
    public static readonly Color Faint      = Hex(0x9C8E74);
    public static readonly Color Gold       = Hex(0xD4AA5C);

    public static readonly Color GoldText   = Hex(0xF0C77E);
    public static readonly Color GoldFill   = Hex(0x3A2C1A);
    public static readonly Color GoldHover  = Hex(0x47361F);
    public static readonly Color GoldBorder = Hex(0x8A6A38);

    public static readonly Color On         = Hex(0x8A6428);
    public static readonly Color OnBorder   = Hex(0xC9953F);
    public static readonly Color Knob       = Hex(0xF6E3B8);
    public static readonly Color KnobOff    = Hex(0x8C7D63);

    public static readonly Color DangerFill = Hex(0x6E2A22);
    public static readonly Color DangerBorder = Hex(0xC4584A);
    public static readonly Color DangerRow  = Hex(0x3A1F19);
    public static readonly Color Waiting    = Hex(0xD8B04A);

    // ---- styles ------------------------------------------------------

    public static GUIStyle Window, Title, Sub, Section, SectionInline, Body, BodyMiddle, Hint, HintMiddle, Footer, Count;
    public static GUIStyle Primary, Secondary, Danger, Small, SmallPrimary, SegOn, SegOff, Close;
    public static GUIStyle TextField, SwitchRow, TableRow, DangerTableRow, InfoBox;
    public static GUIStyle TrackOn, TrackOff;
    public static Texture2D Check, Cross, Circle;

    private static bool _built;

    /// <summary>
    /// The game's Averia face, looked up by name when the styles are built; null when none is loaded.
    /// </summary>
    private static Font _headingFont;

    /// <summary>
    /// Call this from inside OnGUI, because it reads GUI.skin. Calling it every frame is cheap once
    /// built, since only the first check runs.
    /// </summary>
    public static void Ensure()
    {
        // Rebuild when the window style's texture has gone, so the next draw never uses a style with nothing behind it.
        if (_built && Window != null && Window.normal.background != null) return;
        // This is set before anything is built. A second call during the same build returns early
        // only if Window already has a live background.
        _built = true;

        // Chips are rebuilt together with the rest rather than reused across a rebuild.
        Chips.Clear();
        _headingFont = FindHeadingFont();

        Window = new GUIStyle
        {
            normal = { background = RoundRect(Panel, PanelBorder, 8) },
            onNormal = { background = RoundRect(Panel, PanelBorder, 8) },
            border = Slice(8),
            padding = new RectOffset(16, 16, 14, 14)
        };

        // The title takes the game's serif face when there is one.
        Title = Label(18, TitleText, FontStyle.Bold, _headingFont);
        Title.wordWrap = false;      // one line.
        Sub = Label(11, Muted);
        Sub.wordWrap = false;        // one line.
        Section = Label(10, Gold, FontStyle.Bold, _headingFont);
        Section.margin = new RectOffset(0, 0, 10, 4);
        // The header-row variant beside the title: one line of fixed height, vertically centred, clipped to its rect.
        SectionInline = new GUIStyle(Section) { margin = new RectOffset(0, 6, 2, 2), alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip, fixedHeight = 24 };
        Body = Label(13, Text);
        BodyMiddle = Label(13, Text);
        BodyMiddle.alignment = TextAnchor.MiddleLeft;
        BodyMiddle.wordWrap = false;   // one row, one line.
        Hint = Label(11, Muted);
        // Single-line, vertically centred variant for text that shares a row with other controls.
        HintMiddle = Label(11, Muted);
        HintMiddle.alignment = TextAnchor.MiddleLeft;
        HintMiddle.wordWrap = false;
        // One line that is cut off at the edge of its rect rather than wrapping.
        HintMiddle.clipping = TextClipping.Clip;
        Footer = Label(11, Faint);
        Footer.alignment = TextAnchor.MiddleRight;
        Footer.margin = new RectOffset(0, 0, 10, 0);
        Count = Label(12, Muted);
        Count.alignment = TextAnchor.MiddleRight;
        Count.wordWrap = false;

        Primary = Button(GoldFill, GoldHover, GoldBorder, GoldText, 13, FontStyle.Bold, 28);
        Secondary = Button(Raised, RaisedHover, PanelBorder, Text, 13, FontStyle.Normal, 28);
        Danger = Button(DangerFill, Hex(0x833329), DangerBorder, Hex(0xFFE9E4), 13, FontStyle.Bold, 26);
        Small = Button(Raised, RaisedHover, PanelBorder, Text, 12, FontStyle.Normal, 24);
        SmallPrimary = Button(GoldFill, GoldHover, GoldBorder, GoldText, 12, FontStyle.Bold, 24);
        SegOn = Button(On, On, OnBorder, Hex(0xFFF4DC), 12, FontStyle.Bold, 24);
        SegOff = Button(Raised, RaisedHover, PanelBorder, Hex(0xD9CBA9), 12, FontStyle.Normal, 24);

        // The window's close control, same treatment as the other buttons.
        Close = Button(Raised, RaisedHover, RaisedBorder, Muted, 12, FontStyle.Normal, 28);
        TextField = new GUIStyle(GUI.skin.textField)
        {
            normal = { background = RoundRect(Inset, PanelBorder, 5), textColor = Text },
            hover = { background = RoundRect(Inset, GoldBorder, 5), textColor = Text },
            focused = { background = RoundRect(Inset, OnBorder, 5), textColor = Text },
            active = { background = RoundRect(Inset, OnBorder, 5), textColor = Text },
            border = Slice(5),
            padding = new RectOffset(8, 8, 5, 5),
            margin = new RectOffset(0, 6, 2, 2),
            fontSize = 13,
            fixedHeight = 28,
            alignment = TextAnchor.MiddleLeft
        };

        // Switch rows: 6px radius, 2px vertical margin so each row reads as its own capsule.
        SwitchRow = new GUIStyle
        {
            normal = { background = RoundRect(Raised, RaisedBorder, 6) },
            hover  = { background = RoundRect(RaisedHover, RaisedBorder, 6) },
            active = { background = RoundRect(RaisedHover, GoldBorder, 6) },
            border = Slice(6),
            margin = new RectOffset(0, 0, 2, 2)
        };
        TableRow = new GUIStyle
        {
            normal = { background = RoundRect(RowFill, RaisedBorder, 4) },
            border = Slice(4),
            padding = new RectOffset(10, 4, 3, 3),
            margin = new RectOffset(0, 0, 1, 1)
        };
        DangerTableRow = new GUIStyle(TableRow) { normal = { background = RoundRect(DangerRow, Hex(0x5A2A22), 4) } };
        InfoBox = new GUIStyle
        {
            normal = { background = RoundRect(Raised, Hex(0x6B5438), 6) },
            border = Slice(6),
            padding = new RectOffset(10, 10, 8, 8),
            margin = new RectOffset(0, 0, 6, 2)
        };

        // Radius 9 makes an 18px-high track fully round at both ends, which is the height
        // DrawSwitch expects for a pill.
        TrackOn = new GUIStyle { normal = { background = RoundRect(On, OnBorder, 9) }, border = Slice(9) };
        TrackOff = new GUIStyle { normal = { background = RoundRect(Inset, PanelBorder, 9) }, border = Slice(9) };

        // Drawn once in white with the shape in the alpha; the colour goes in at draw time via Tinted().
        Check = Lines(3.2f, new Vector4(0.20f, 0.53f, 0.42f, 0.74f), new Vector4(0.42f, 0.74f, 0.80f, 0.30f));
        Cross = Lines(2.6f, new Vector4(0.25f, 0.25f, 0.75f, 0.75f), new Vector4(0.75f, 0.25f, 0.25f, 0.75f));
        Circle = Disc();
    }

    /// <summary>
    /// A pill on/off chip for a group: tinted with the group's colour when on, plain when off. Styles are cached per colour and state.
    /// </summary>
    public static GUIStyle Chip(Color color, bool on)
    {
        // The key is the RGB hex plus a state digit, e.g. D4AA5C1 for gold and on. Alpha is
        // ignored, so colours that differ only in alpha share one style.
        string key = ColorUtility.ToHtmlStringRGB(color) + (on ? "1" : "0");
        // A cached style whose texture has been destroyed is rebuilt rather than returned.
        if (Chips.TryGetValue(key, out GUIStyle style) && style.normal.background != null) return style;

        // At 0.24 the fill is about a quarter of the way from Raised to the group colour, and
        // hover goes further at 0.32.
        var fill = on ? Color.Lerp(Raised, color, 0.24f) : Raised;
        var hover = on ? Color.Lerp(Raised, color, 0.32f) : RaisedHover;
        Color border = on ? color : PanelBorder;

        style = new GUIStyle
        {
            normal = { background = RoundRect(fill, border, 14), textColor = on ? Knob : Text },
            hover = { background = RoundRect(hover, on ? color : GoldBorder, 14), textColor = on ? Knob : Text },
            active = { background = RoundRect(hover, color, 14), textColor = Knob },
            border = Slice(14),
            padding = new RectOffset(24, on ? 28 : 12, 0, 0),
            alignment = TextAnchor.MiddleLeft,
            fontSize = 13,
            fixedHeight = 28,
            wordWrap = false,
        };
        Chips[key] = style;
        return style;
    }

    /// <summary>A pill switch: a track with a knob that sits hard against the on or off end.</summary>
    public static void DrawSwitch(Rect r, bool on)
    {
        GUI.Box(r, GUIContent.none, on ? TrackOn : TrackOff);
        // The knob is a square inset 2px on every side, e.g. an 18px track gives a 14px knob.
        float knob = r.height - 4;
        Tinted(new Rect(on ? r.xMax - knob - 2 : r.x + 2, r.y + 2, knob, knob), Circle, on ? Knob : KnobOff);
    }

    /// <summary>
    /// Draws a white texture in the given colour through GUI.color, keeping the alpha already in it and the current GUI alpha.
    /// </summary>
    public static void Tinted(Rect r, Texture2D tex, Color color)
    {
        Color old = GUI.color;
        // The caller's alpha is multiplied by the current GUI alpha, so a faded window fades the
        // icon as well.
        GUI.color = new Color(color.r, color.g, color.b, color.a * old.a);
        GUI.DrawTexture(r, tex);
        // GUI.color is restored, otherwise every later control would be drawn tinted.
        GUI.color = old;
    }

    // ---- construction helpers ---------------------------------------

    private static GUIStyle Label(int size, Color color, FontStyle style = FontStyle.Normal, Font font = null)
    {
        var s = new GUIStyle(GUI.skin.label)
        {
            fontSize = size,
            fontStyle = style,
            wordWrap = true,
            richText = true,
            // 1px vertical margin so stacked rows sit close together.
            margin = new RectOffset(0, 0, 1, 1),
            padding = new RectOffset(0, 0, 1, 1)
        };
        if (font != null) s.font = font;
        s.normal.textColor = color;
        // This keeps a label the same colour under the mouse.
        s.hover.textColor = color;   // labels own their colour: no hover state may repaint them as clickable.
        return s;
    }

    /// <summary>A button style built from rounded textures: fill, hover and border colours, text colour, size, weight and a fixed height.</summary>
    private static GUIStyle Button(Color fill, Color hover, Color border, Color text, int size, FontStyle fontStyle, float height)
    {
        return new GUIStyle
        {
            normal = { background = RoundRect(fill, border, 5), textColor = text },
            hover = { background = RoundRect(hover, border, 5), textColor = text },
            active = { background = RoundRect(hover, OnBorder, 5), textColor = text },
            border = Slice(5),
            padding = new RectOffset(10, 10, 0, 0),
            margin = new RectOffset(0, 6, 2, 2),
            alignment = TextAnchor.MiddleCenter,
            fontSize = size,
            fontStyle = fontStyle,
            fixedHeight = height,
            wordWrap = false,
        };
    }

    /// <summary>
    /// Each slice is radius + 2, which covers the rounded corner plus the antialiased rim. Radius 8
    /// gives 10px slices on a 22px texture, leaving a 2px centre to stretch.
    /// </summary>
    private static RectOffset Slice(int radius) => new(radius + 2, radius + 2, radius + 2, radius + 2);

    private static Texture2D RoundRect(Color fill, Color border, int radius)
    {
        // Radius 8 gives a 22px texture with c = 11 and inner = 3, so the corners sit 3px from the
        // centre and 3px of margin surround the shape.
        int size = radius * 2 + 6;
        float c = size / 2f, inner = c - radius;
        var px = new Color[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Signed distance to the rounded rectangle's edge.
                float dx = Mathf.Max(Mathf.Abs(x + 0.5f - c) - inner, 0);
                float dy = Mathf.Max(Mathf.Abs(y + 0.5f - c) - inner, 0);
                // dist is negative inside the shape, zero on the edge and positive outside.
                float dist = Mathf.Sqrt(dx * dx + dy * dy) - radius;
                // Pixels more than half a pixel outside are fully transparent, and pixels half a
                // pixel inside are fully opaque.
                float coverage = Mathf.Clamp01(0.5f - dist);            // antialias the outer edge.
                // At dist -1.5 or deeper the pixel is pure fill, and from -0.5 outward it is pure
                // border, so the border is about 1px with a 1px blend.
                float rim = Mathf.Clamp01(dist + 1.5f);                  // border band, fading to the fill.
                var col = Color.Lerp(fill, border, rim);
                col.a *= coverage;
                px[y * size + x] = col;
            }
        return Make(size, px);
    }

    /// <summary>A smooth white round blob (antialiased), tinted per use: white with the disc's coverage in alpha.</summary>
    private static Texture2D Disc()
    {
        const int size = 32;
        var px = new Color[size * size];
        float c = size / 2f;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // The radius is c - 1 = 15, which leaves a pixel of room for the antialiased edge
                // inside the 32px texture.
                float d = Mathf.Sqrt((x + 0.5f - c) * (x + 0.5f - c) + (y + 0.5f - c) * (y + 0.5f - c)) - (c - 1);
                px[y * size + x] = new Color(1, 1, 1, Mathf.Clamp01(0.5f - d));
            }
        return Make(size, px);
    }

    /// <summary>A mark made of straight antialiased strokes: white with the stroke's coverage in alpha, so tinting carries the shape.</summary>
    private static Texture2D Lines(float thickness, params Vector4[] segments)
    {
        const int size = 32;
        var px = new Color[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // SetPixels fills rows from the bottom, so y is flipped here to match segment
                // coordinates that are measured from the top.
                var p = new Vector2(x + 0.5f, size - y - 0.5f);
                float best = float.MaxValue;
                foreach (var s in segments)
                {
                    var a = new Vector2(s.x * size, s.y * size);
                    var ab = new Vector2(s.z * size, s.w * size) - a;
                    // The floor on the divisor keeps a zero-length segment from dividing by zero;
                    // such a segment acts as a dot.
                    float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-4f));
                    best = Mathf.Min(best, Vector2.Distance(p, a + ab * t));
                }
                // With thickness 3.2, a pixel is fully opaque within 1.1px of a stroke and fades
                // out to 2.1px.
                px[y * size + x] = new Color(1, 1, 1, Mathf.Clamp01(thickness / 2 + 0.5f - best));
            }
        return Make(size, px);
    }

    private static Texture2D Make(int size, Color[] px)
    {
        var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;
        // Without these flags Unity could unload the texture while a static style still points at
        // it.
        t.hideFlags = HideFlags.HideAndDontSave;   // not unloaded with unused assets, so a style does not end up holding a dead texture.
        t.SetPixels(px);
        t.Apply();
        return t;
    }

    /// <summary>
    /// The game's Averia face, found among the loaded fonts: a bold cut if there is one, else the first Averia face, else null.
    /// </summary>
    private static Font FindHeadingFont()
    {
        try
        {
            // Bold cut first; whatever Averia face turns up failing that.
            Font face = null;
            foreach (var f in Resources.FindObjectsOfTypeAll<Font>())
            {
                // Static fonts are skipped.
                if (f == null || !f.dynamic) continue;   // only dynamic fonts are used.
                string n = f.name.ToLowerInvariant();
                if (n.Contains("averia") && n.Contains("bold")) return f;
                if (face == null && n.Contains("averia")) face = f;
            }
            return face;
        }
        catch
        {
            return null;   // heading falls back to the default font: wrong face, never a crash.
        }
    }

    /// <summary>
    /// Alpha is always 1, e.g. 0xD4AA5C becomes (212, 170, 92) / 255.
    /// </summary>
    private static Color Hex(int rgb) => new(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);

    // Chip(color, on) is called often; this caches the styles it hands back, keyed by colour and state. Cleared whenever Ensure() rebuilds.
    private static readonly Dictionary<string, GUIStyle> Chips = new();
}
