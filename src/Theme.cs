/*
 * Builds the window's IMGUI styles and generated textures, and provides small drawing helpers that
 * use them. Ensure has to run before any style or glyph field is read, and it reads GUI.skin, so
 * it belongs inside OnGUI. Every background comes from RoundRect and is drawn nine-sliced with a
 * border from Slice. Glyphs come from Lines and Disc, and all textures pass through Make. Chip
 * styles are built on demand and cached, and that cache is cleared whenever Ensure rebuilds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CraftFromContainerGroups
{
    // The window look: dark panel, warm chrome, gold accents, soft-rounded controls. Corners and borders
    // are generated anti-aliased rounded-rect textures drawn nine-sliced, glyphs are generated textures,
    // and headings use a loaded Averia font when one is found.
    internal static class Theme
    {
        /// <summary>
        /// Palette entries come from 24-bit RGB values through Hex, so every one is fully opaque.
        /// </summary>
        public static readonly Color Panel = Hex(0x231b13);
        public static readonly Color PanelBorder = Hex(0x5a4530);
        public static readonly Color Raised = Hex(0x2d2318);
        public static readonly Color RaisedHover = Hex(0x372b1d);
        public static readonly Color RaisedBorder = Hex(0x3f3122);
        public static readonly Color RowFill = Hex(0x2a2016);
        public static readonly Color Inset = Hex(0x1a140e);
        public static readonly Color Text = Hex(0xefe4c8);
        public static readonly Color TitleText = Hex(0xf3e8cc);
        public static readonly Color Muted = Hex(0xb8a88a);
        public static readonly Color Faint = Hex(0x9c8e74);
        public static readonly Color Gold = Hex(0xd4aa5c);
        public static readonly Color GoldText = Hex(0xf0c77e);
        public static readonly Color GoldFill = Hex(0x3a2c1a);
        public static readonly Color GoldHover = Hex(0x47361f);
        public static readonly Color GoldBorder = Hex(0x8a6a38);
        public static readonly Color On = Hex(0x8a6428);
        public static readonly Color OnBorder = Hex(0xc9953f);
        public static readonly Color Knob = Hex(0xf6e3b8);
        public static readonly Color KnobOff = Hex(0x8c7d63);
        public static readonly Color DangerFill = Hex(0x6e2a22);
        public static readonly Color DangerBorder = Hex(0xc4584a);
        public static readonly Color DangerRow = Hex(0x3a1f19);
        public static readonly Color Waiting = Hex(0xd8b04a);

        /// <summary>
        /// These stay null until Ensure has run; drawing code that reads them earlier would pass
        /// null styles.
        /// </summary>
        public static GUIStyle Window, Title, Sub, Section, SectionInline,
            Body, BodyMiddle, Hint, HintMiddle, Footer, Count, Primary, Secondary, Danger, Small, SmallPrimary,
            SegOn, SegOff, Close, TextField, SwitchRow, TableRow, DangerTableRow, InfoBox, TrackOn, TrackOff,
            Slot, SlotOn, Badge, Popup;

        // Vector glyphs
        public static Texture2D Check, Cross, Circle, ChevronDown, ChevronUp;

        /// <summary>
        /// This flag alone does not prevent a rebuild; Ensure also needs Window's background
        /// texture to still be alive.
        /// </summary>
        private static bool _built;
        private static Font _headingFont;
        /// <summary>
        /// Keyed by the color's RGB hex plus an on/off digit, so colors that differ only in alpha
        /// share one cached style.
        /// </summary>
        private static readonly Dictionary<string, GUIStyle> Chips = new Dictionary<string, GUIStyle>();

        public static void Ensure()
        {
            // A destroyed Unity texture compares equal to null, so a lost Window background forces
            // every style and texture to be rebuilt.
            if (_built && Window != null && Window.normal.background != null) return;
            _built = true;
            Chips.Clear(); // textures may have been destroyed by a scene change
            _headingFont = FindHeadingFont();

            // Radius 8 gives a 22px texture; Slice(8) trims 10px from each side, which leaves a
            // 2px stretchable center.
            Window = new GUIStyle
            {
                normal = { background = RoundRect(Panel, PanelBorder, 8) },
                onNormal = { background = RoundRect(Panel, PanelBorder, 8) },
                border = Slice(8),
                padding = new RectOffset(16, 16, 14, 14),
            };
            // Title and Section get the Averia heading font when one was found; otherwise they
            // keep the skin's label font.
            Title = Label(18, TitleText, FontStyle.Bold, _headingFont);
            Title.wordWrap = false;
            Sub = Label(11, Muted);
            Sub.wordWrap = false;
            Section = Label(10, Gold, FontStyle.Bold, _headingFont);
            Section.margin = new RectOffset(0, 0, 10, 4);
            // left-aligned with a fixed row height for a section that shares its row with controls on
            // its right (the checkboxes table)
            SectionInline = new GUIStyle(Section) { margin = new RectOffset(0, 6, 2, 2), alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip, fixedHeight = 24f };
            Body = Label(13, Text);
            BodyMiddle = Label(13, Text);
            BodyMiddle.alignment = TextAnchor.MiddleLeft;
            BodyMiddle.wordWrap = false;
            Hint = Label(11, Muted);
            HintMiddle = Label(11, Muted);
            HintMiddle.alignment = TextAnchor.MiddleLeft;
            HintMiddle.wordWrap = false;
            HintMiddle.clipping = TextClipping.Clip;
            Footer = Label(11, Faint, FontStyle.Normal);
            Footer.alignment = TextAnchor.MiddleRight;
            Footer.margin = new RectOffset(0, 0, 10, 0);
            Count = Label(12, Muted);
            Count.alignment = TextAnchor.MiddleRight;
            Count.wordWrap = false;

            // Buttons differ only in colors, font size, weight and fixed height; all of them share
            // the 5px corner radius from Button.
            Primary = Button(GoldFill, GoldHover, GoldBorder, GoldText, 13, FontStyle.Bold, 28f);
            Secondary = Button(Raised, RaisedHover, PanelBorder, Text, 13, FontStyle.Normal, 28f);
            Danger = Button(DangerFill, Hex(0x833329), DangerBorder, Hex(0xffe9e4), 13, FontStyle.Bold, 26f);
            Small = Button(Raised, RaisedHover, PanelBorder, Text, 12, FontStyle.Normal, 24f);
            SmallPrimary = Button(GoldFill, GoldHover, GoldBorder, GoldText, 12, FontStyle.Bold, 24f);
            SegOn = Button(On, On, OnBorder, Hex(0xfff4dc), 12, FontStyle.Bold, 24f);
            SegOff = Button(Raised, RaisedHover, PanelBorder, Hex(0xd9cba9), 12, FontStyle.Normal, 24f);
            Close = Button(Raised, RaisedHover, RaisedBorder, Muted, 12, FontStyle.Normal, 28f);

            // Copying the skin's text field keeps every property not overridden here, such as font
            // and clipping.
            TextField = new GUIStyle(GUI.skin.textField)
            {
                normal = { background = RoundRect(Inset, PanelBorder, 5), textColor = Text },
                hover = { background = RoundRect(Inset, GoldBorder, 5), textColor = Text },
                focused = { background = RoundRect(Inset, OnBorder, 5), textColor = Text },
                active = { background = RoundRect(Inset, OnBorder, 5), textColor = Text },
                border = Slice(5),
                padding = new RectOffset(8, 8, 5, 5),
                margin = new RectOffset(0, 6, 2, 2),
                fontSize = 13, fixedHeight = 28f, alignment = TextAnchor.MiddleLeft,
            };

            SwitchRow = new GUIStyle
            {
                normal = { background = RoundRect(Raised, RaisedBorder, 6) },
                hover = { background = RoundRect(RaisedHover, RaisedBorder, 6) },
                active = { background = RoundRect(RaisedHover, GoldBorder, 6) },
                border = Slice(6),
                margin = new RectOffset(0, 0, 2, 2),
            };
            TableRow = new GUIStyle
            {
                normal = { background = RoundRect(RowFill, RaisedBorder, 4) },
                border = Slice(4),
                padding = new RectOffset(10, 4, 3, 3),
                margin = new RectOffset(0, 0, 1, 1),
            };
            // The copy keeps TableRow's padding, margin and border, and only the normal background
            // is replaced.
            DangerTableRow = new GUIStyle(TableRow) { normal = { background = RoundRect(DangerRow, Hex(0x5a2a22), 4) } };
            InfoBox = new GUIStyle
            {
                normal = { background = RoundRect(Raised, Hex(0x6b5438), 6) },
                border = Slice(6),
                padding = new RectOffset(10, 10, 8, 8),
                margin = new RectOffset(0, 0, 6, 2),
            };

            // Radius 9 makes a 24px texture; DrawSwitch places the knob inside whatever rect it is
            // given.
            TrackOn = new GUIStyle { normal = { background = RoundRect(On, OnBorder, 9) }, border = Slice(9) };
            TrackOff = new GUIStyle { normal = { background = RoundRect(Inset, PanelBorder, 9) }, border = Slice(9) };

            // Segment coordinates run 0..1 with y measured from the top, so these points give a
            // check mark and chevrons pointing down and up.
            Check = Lines(3.2f, new Vector4(0.20f, 0.53f, 0.42f, 0.74f), new Vector4(0.42f, 0.74f, 0.80f, 0.30f));
            Cross = Lines(2.6f, new Vector4(0.25f, 0.25f, 0.75f, 0.75f), new Vector4(0.75f, 0.25f, 0.25f, 0.75f));
            Circle = Disc();
            ChevronDown = Lines(2.6f, new Vector4(0.28f, 0.40f, 0.50f, 0.62f), new Vector4(0.50f, 0.62f, 0.72f, 0.40f));
            ChevronUp = Lines(2.6f, new Vector4(0.28f, 0.60f, 0.50f, 0.38f), new Vector4(0.50f, 0.38f, 0.72f, 0.60f));

            Slot = new GUIStyle
            {
                normal = { background = RoundRect(Inset, PanelBorder, 5) },
                hover = { background = RoundRect(Inset, GoldBorder, 5) },
                active = { background = RoundRect(Inset, OnBorder, 5) },
                border = Slice(5),
            };
            SlotOn = new GUIStyle
            {
                normal = { background = RoundRect(GoldFill, OnBorder, 5) },
                hover = { background = RoundRect(GoldHover, OnBorder, 5) },
                active = { background = RoundRect(GoldHover, Knob, 5) },
                border = Slice(5),
            };
            Badge = Label(10, Knob, FontStyle.Bold);
            Badge.wordWrap = false;
            Badge.alignment = TextAnchor.LowerRight;
            // sit in the slot's lower right corner
            Badge.margin = new RectOffset(0, 0, 0, 0);
            // Right and bottom padding keep the count a few pixels clear of the slot's rounded
            // border.
            Badge.padding = new RectOffset(0, 3, 0, 1);
            Badge.clipping = TextClipping.Overflow;

            // Popup keeps Window's rounded backgrounds and slicing and only tightens the padding.
            Popup = new GUIStyle(Window) { padding = new RectOffset(10, 10, 8, 10) };
        }

        /// <summary>
        /// Draws only the sprite's own region of its texture, which may be an atlas, by turning the
        /// pixel rect into UV fractions. For example, a 32px-wide sprite at x=64 in a 256px texture
        /// gives a uv x of 0.25 and a width of 0.125.
        /// </summary>
        public static void Icon(Rect r, Sprite sprite, float alpha)
        {
            if (sprite == null || sprite.texture == null) return;
            Texture2D tex = sprite.texture;
            Rect spriteRect;
            // textureRect can throw for a tightly packed sprite; the sprite's rect is then used
            // instead.
            try { spriteRect = sprite.textureRect; }
            catch { spriteRect = sprite.rect; }
            Rect uv = new Rect(spriteRect.x / tex.width, spriteRect.y / tex.height, spriteRect.width / tex.width, spriteRect.height / tex.height);
            Color prev = GUI.color;
            // Only alpha is scaled, so the icon fades with the caller's GUI.color.
            GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * alpha);
            GUI.DrawTextureWithTexCoords(r, tex, uv, true);
            // Restoring the color stops the fade from leaking into controls drawn later.
            GUI.color = prev;
        }

        // Inventory-style stack count: shadowed so it reads over any icon.
        public static void BadgeText(Rect r, string text)
        {
            // The black shadow is drawn first, 1px down and right at 90% of the current alpha, and
            // the real text goes over it in Badge's own color.
            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.9f * prev.a);
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), text, Badge);
            GUI.color = prev;
            GUI.Label(r, text, Badge);
        }

        // Rounded chip tinted by a color, with room on the left for a dot
        public static GUIStyle Chip(Color color, bool on)
        {
            // The cache key covers the color and the on flag, so each color/state pair builds its
            // textures once per Ensure.
            string key = ColorUtility.ToHtmlStringRGB(color) + (on ? "1" : "0");
            // A cached style whose texture was destroyed is rebuilt, not returned.
            if (Chips.TryGetValue(key, out var cached) && cached.normal.background != null) return cached;
            // An on chip blends 24% of its color into the raised fill, rising to 32% on hover; an
            // off chip uses the plain raised colors.
            Color fill = on ? Color.Lerp(Raised, color, 0.24f) : Raised;
            Color hover = on ? Color.Lerp(Raised, color, 0.32f) : RaisedHover;
            Color border = on ? color : PanelBorder;
            var s = new GUIStyle
            {
                normal = { background = RoundRect(fill, border, 14), textColor = on ? Knob : Text },
                hover = { background = RoundRect(hover, on ? color : GoldBorder, 14), textColor = on ? Knob : Text },
                active = { background = RoundRect(hover, color, 14), textColor = Knob },
                border = Slice(14),
                padding = new RectOffset(24, on ? 28 : 12, 0, 0),
                alignment = TextAnchor.MiddleLeft, fontSize = 13, fixedHeight = 28f, wordWrap = false,
            };
            Chips[key] = s;
            return s;
        }

        /// <summary>
        /// The knob diameter is the track height minus 4, and the knob is inset 2px. For a 40×20
        /// track at x=0, the knob is 16px and sits at x=22 when on or x=2 when off.
        /// </summary>
        public static void DrawSwitch(Rect r, bool on)
        {
            GUI.Box(r, GUIContent.none, on ? TrackOn : TrackOff);
            float d = r.height - 4f;
            Tinted(new Rect(on ? r.xMax - d - 2f : r.x + 2f, r.y + 2f, d, d), Circle, on ? Knob : KnobOff);
        }

        // A texture drawn in a flat color, keeping the current GUI alpha
        public static void Tinted(Rect r, Texture2D tex, Color color)
        {
            Color prev = GUI.color;
            // The tint's RGB replaces the current color, and its alpha is multiplied by the
            // current GUI alpha.
            GUI.color = new Color(color.r, color.g, color.b, color.a * prev.a);
            GUI.DrawTexture(r, tex);
            GUI.color = prev;
        }

        private static GUIStyle Label(int size, Color color, FontStyle style = FontStyle.Normal, Font font = null)
        {
            // start from the skin's label so the game's UI font is kept unless a font is given
            var s = new GUIStyle(GUI.skin.label)
            {
                fontSize = size, fontStyle = style, wordWrap = true, richText = true,
                margin = new RectOffset(0, 0, 1, 1),
                padding = new RectOffset(0, 0, 1, 1),
            };
            if (font != null) s.font = font;
            // Setting hover to the same color keeps the label from changing color under the mouse.
            s.normal.textColor = color;
            s.hover.textColor = color;
            return s;
        }

        /// <summary>
        /// The pressed state switches the border to OnBorder while keeping the hover fill.
        /// </summary>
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
                fontSize = size, fontStyle = fontStyle, fixedHeight = height, wordWrap = false,
            };
        }

        /// <summary>
        /// The inset is radius+2, matching RoundRect's size of 2·radius+6. For radius 5 that is a
        /// 16px texture with 7px on each side and a 2px stretchable center.
        /// </summary>
        private static RectOffset Slice(int radius) { return new RectOffset(radius + 2, radius + 2, radius + 2, radius + 2); }

        // One anti-aliased rounded rect with a 1px border, sized so Slice(radius) leaves a small
        // stretchable center.
        private static Texture2D RoundRect(Color fill, Color border, int radius)
        {
            // half is always 3, so the flat inner square spans 6px around the center, and the
            // corners are quarter circles of the given radius.
            int size = radius * 2 + 6;
            float c = size / 2f;
            float half = c - radius;
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // dx and dy measure how far the pixel center lies outside the inner square,
                    // and dist is the signed distance past the rounded edge.
                    float dx = Mathf.Max(Mathf.Abs(x + 0.5f - c) - half, 0f);
                    float dy = Mathf.Max(Mathf.Abs(y + 0.5f - c) - half, 0f);
                    float dist = Mathf.Sqrt(dx * dx + dy * dy) - radius;
                    // Fill is fully opaque up to half a pixel inside the edge and fades to zero
                    // half a pixel outside it.
                    float fillCov = Mathf.Clamp01(0.5f - dist);
                    // The border color takes over between 1.5 and 0.5 pixels inside the edge. With
                    // radius 5, the outermost column has dist -0.5 and is pure border, while the
                    // next column in has dist -1.5 and is pure fill.
                    float borderCov = Mathf.Clamp01(dist + 1.5f);
                    Color col = Color.Lerp(fill, border, borderCov);
                    // This multiplies the blended color's own alpha, so translucent fill or border
                    // colors stay translucent.
                    col.a *= fillCov;
                    px[y * size + x] = col;
                }
            }
            return Make(size, px);
        }

        private static Texture2D Disc()
        {
            const int S = 32;
            Color[] px = new Color[S * S];
            float c = S / 2f;
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    // The circle's radius is 15px in a 32px texture, and its edge is anti-aliased
                    // across about one pixel.
                    float dist = Mathf.Sqrt((x + 0.5f - c) * (x + 0.5f - c) + (y + 0.5f - c) * (y + 0.5f - c)) - (c - 1f);
                    px[y * S + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(0.5f - dist));
                }
            }
            return Make(S, px);
        }

        // Anti-aliased bold line strokes in texture space: segments are (x0, y0, x1, y1) in 0..1 units
        private static Texture2D Lines(float thickness, params Vector4[] segments)
        {
            const int S = 32;
            Color[] px = new Color[S * S];
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    // Texture rows start at the bottom, so y is flipped so that segment
                    // coordinates count from the top as GUI rects do.
                    Vector2 p = new Vector2(x + 0.5f, S - y - 0.5f);
                    float best = float.MaxValue;
                    foreach (Vector4 seg in segments)
                    {
                        Vector2 a = new Vector2(seg.x * S, seg.y * S);
                        Vector2 b = new Vector2(seg.z * S, seg.w * S) - a;
                        // The pixel is projected onto the segment and clamped to its ends; the Max
                        // guard avoids dividing by zero for a zero-length segment.
                        float t = Mathf.Clamp01(Vector2.Dot(p - a, b) / Mathf.Max(b.sqrMagnitude, 0.0001f));
                        best = Mathf.Min(best, Vector2.Distance(p, a + b * t));
                    }
                    // Alpha is 1 within thickness/2−0.5 of the nearest segment and 0 beyond
                    // thickness/2+0.5. At thickness 2.6, that is solid to 0.8px and gone by 1.8px.
                    px[y * S + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(thickness / 2f + 0.5f - best));
                }
            }
            return Make(S, px);
        }

        private static Texture2D Make(int size, Color[] px)
        {
            // Clamp stops bilinear sampling from bleeding opposite edges together, and there are
            // no mipmaps. HideAndDontSave keeps the texture out of the hierarchy and out of saves.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave
            };
            tex.SetPixels(px);
            // Apply uploads the pixels to the GPU; without it the texture would draw without them.
            tex.Apply();
            return tex;
        }

        // Looks for a loaded dynamic Averia font, preferring a bold one.
        // Returns null on any failure (the styles then keep the default skin font).
        private static Font FindHeadingFont()
        {
            try
            {
                Font fallback = null;
                // FindObjectsOfTypeAll also sees loaded fonts that no scene object uses. Only
                // dynamic fonts are accepted, because the styles set their own font sizes.
                foreach (var f in Resources.FindObjectsOfTypeAll<Font>())
                {
                    if (f == null || !f.dynamic) continue;
                    string n = f.name.ToLowerInvariant();
                    if (n.Contains("averia") && n.Contains("bold")) return f;
                    // When there is no bold match, the first Averia font seen is used.
                    if (fallback == null && n.Contains("averia")) fallback = f;
                }
                return fallback;
            }
            catch { return null; }
        }

        private static Color Hex(int rgb)
        {
            // Each byte becomes one channel in 0..1; for example, 0x102030 gives 16/255, 32/255
            // and 48/255.
            return new Color((rgb >> 16 & 0xff) / 255f, (rgb >> 8 & 0xff) / 255f, (rgb & 0xff) / 255f, 1f);
        }
    }
}
