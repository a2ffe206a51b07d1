using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CraftFromContainerGroups
{
    // The in-game menu for groups: it edits the one thing being looked at (a chest, a station
    // or another player), or shows an overview of all groups when nothing is looked at.
    internal static class GroupMenu
    {
        public static bool IsOpen { get; private set; }

        // Eat the ESC that closes us (and other presses until the next frame), so one ESC is
        // "close the menu" and nothing else.
        public static bool BlockingInput => IsOpen || Time.frameCount <= _closedFrame + 1;

        private const int WindowId = 1262700103;
        private const float Width = 420f;
        /// <summary>
        /// This starts far enough back that BlockingInput is false before the menu has ever been
        /// closed.
        /// </summary>
        private static int _closedFrame = -10;

        private static Rect _rect = new Rect(0, 0, Width, 10f);
        private static bool _needsCenter = true;
        private static bool _closeRequested;
        private static string _newGroup = "";
        private static readonly float[] Radii = { 3f, 6f, 10f };
        private static int _radiusIndex = 1;
        private static readonly Dictionary<string, KeyValuePair<bool, float>> Optimistic =
            new Dictionary<string, KeyValuePair<bool, float>>(StringComparer.OrdinalIgnoreCase);

        private static ZNetView _target;
        private static Component _targetComp;
        private static string _targetName;
        private static Player _player;             // a shared player is the target instead of a chest
        private static string _playerName;
        private static bool _hadPlayer;
        private static bool _hadTarget;

        private static MethodInfo _localizeMethod;
        private static Func<object> _localizationInstance;
        private static bool _localizeLookedUp;
        private static float _designHeight;   // how tall the menu is at scale 1, as last measured
        private static float _loggedScale;
        private static CanvasScaler _gameScaler;

        private static bool _typingName;     // our own box has focus: the game mustn't see global keys

        private static string _renaming;
        private static string _deleting;
        private static string _renameText = "";

        // ---- Update --------------------------------------------------------------------------

        public static void Update()
        {
            Player p = Player.m_localPlayer;

            if (IsOpen)
            {
                // the thing it was about is gone: close instead of editing for nobody
                bool gone = (_hadTarget && (_target == null || !_target.IsValid()))
                            || (_hadPlayer && _player == null);
                // and you can walk away: close the moment you're out of reach
                bool walkedAway =
                    _target != null && p != null
                    && Vector3.Distance(p.transform.position, _target.transform.position)
                        > p.m_maxInteractDistance + 2f
                    || (_player != null && p != null
                        && Vector3.Distance(p.transform.position, _player.transform.position) > 10f);
                // ESC, a lost target, walking away or the close button all close the menu even
                // while typing. Only the menu key is held back while a text box has focus, so its
                // letter can be typed.
                if (p == null || Input.GetKeyDown(KeyCode.Escape) || gone || walkedAway || _closeRequested)
                    Close();
                else if (Plugin.MenuKey.Value.IsDown() && !_typingName)
                    Close();
                // While the menu is open, the menu key never reopens it on the same frame it
                // closed.
                return;
            }

            // The menu doesn't open over chat, the console, text input, the inventory, the map,
            // the game menu or a store.
            if (p == null || !Plugin.ModEnabled.Value || IsTypingOrInMenu())
                return;
            if (Plugin.MenuKey.Value.IsDown())
                Open(p);
        }

        // never compete with typing or an open panel
        private static bool IsTypingOrInMenu()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible() || TextInput.IsVisible() || InventoryGui.IsVisible()
                || Minimap.IsOpen() || Menu.IsVisible() || StoreGui.IsVisible())
                return true;
            return false;
        }

        private static void Open(Player p)
        {
            _target = null;
            _targetComp = null;
            _targetName = null;
            _player = null;

            // Another player under the crosshair, or the hovered creature when it is a player
            // close by, is the target instead of a piece.
            GameObject hover = p.GetHoverObject();
            // A hit on another player's collider is resolved upward to the Player that owns it.
            Player sharee = hover != null ? hover.GetComponentInParent<Player>() : null;
            if (sharee == null)
            {
                Player near = p.GetHoverCreature() as Player;
                // The hovered creature is only used when it is a player within 8 of us.
                if (near != null && Vector3.Distance(p.transform.position, near.transform.position) < 8f)
                    sharee = near;
            }
            // Your own player is never a sharing target.
            if (sharee != null && sharee != p)
            {
                _player = sharee;
                _playerName = sharee.GetPlayerName();
                // With hover cleared, no piece is searched for, so a player standing in front of a
                // chest wins over the chest.
                hover = null; // the player is the target, not what was hit
            }

            if (hover != null)
            {
                Component c = FindTaggable(hover);
                if (c != null)
                {
                    _target = Util.NView(c);
                    _targetComp = c;
                    Piece piece = c.GetComponentInParent<Piece>();
                    _targetName = piece != null ? Localize(piece.m_name)
                                                : c.gameObject.name.Replace("(Clone)", "");
                }
                else
                {
                    // When this menu has nothing to offer, say what we DID find: people who report
                    // "the button does nothing" can now send the log.
                    Plugin.Log.LogInfo($"[Menu] Looking at something with no chest/station/smelter: {Describe(hover)}");
                }
            }

            // A view that is already invalid falls back to the overview, instead of opening on a
            // dead object.
            if (_target != null && !_target.IsValid())
            {
                _target = null;
            }

            // These flags remember what the menu was opened on. If that target later disappears,
            // Update closes the menu rather than switching to the overview.
            _hadTarget = _target != null;
            _hadPlayer = _player != null;
            // Pending values and rows being edited belong to one opening and are all reset here,
            // including the optimistic timers of every switch.
            Optimistic.Clear();
            _autoOptimisticTime = _orderOptimisticTime = _keepOneOptimisticTime = _dropOptimisticTime = _planOptimisticTime = -10f;
            _orderText = "";
            _renaming = null;
            _deleting = null;
            _newGroup = "";
            _closeRequested = false;
            _needsCenter = true;
            IsOpen = true;
        }

        // What counts as taggable: the things we know are groupable. EpicLoot's enchanting
        // table is looked up by name so a missing or renamed plugin costs us nothing.
        internal static Component FindTaggable(GameObject hover)
        {
            if (hover == null)
                return null;

            // In the parent search a Container wins over everything else. In the whole-object
            // search below, a Container comes last, so a machine that also holds a container is
            // taken as the machine.
            Component c = hover.GetComponentInParent<Container>()
                ?? hover.GetComponentInParent<Smelter>()
                ?? hover.GetComponentInParent<CraftingStation>()
                ?? hover.GetComponentInParent<CookingStation>()
                ?? hover.GetComponentInParent<Fermenter>()
                ?? hover.GetComponentInParent<Fireplace>()
                ?? (Component)hover.GetComponentInParent<ShieldGenerator>()
                ?? hover.GetComponentInParent<Turret>();
            System.Type table = EpicLootCompat.GroupableTable;
            // The table type is only tried when nothing else matched, and only when its plugin is
            // loaded.
            if (c == null && table != null)
                c = hover.GetComponentInParent(table);
            if (c != null)
                return c;

            // Second chance: the collider that was hit may sit beside the component, so search
            // the whole networked object.
            ZNetView view = hover.GetComponentInParent<ZNetView>();
            if (view == null)
                return null;
            // Passing true includes inactive children, so a component on a disabled child is still
            // found.
            c = view.GetComponentInChildren<Smelter>(true)
                ?? view.GetComponentInChildren<CraftingStation>(true)
                ?? view.GetComponentInChildren<CookingStation>(true)
                ?? view.GetComponentInChildren<Fermenter>(true)
                ?? view.GetComponentInChildren<Fireplace>(true)
                ?? (Component)view.GetComponentInChildren<ShieldGenerator>(true)
                ?? view.GetComponentInChildren<Turret>(true);
            if (c == null && table != null)
                c = view.GetComponentInChildren(table, true);
            if (c == null)
                c = view.GetComponentInChildren<Container>(true);
            return c;
        }

        private static string Describe(GameObject go)
        {
            StringBuilder sb = new StringBuilder();
            Transform t = go.transform;
            // The description walks at most 6 levels up the hierarchy, to keep the log line short.
            for (int depth = 0; t != null && depth < 6; depth++, t = t.parent)
            {
                if (depth > 0) sb.Append(" <- ");
                sb.Append(t.name).Append(" [");
                foreach (Component c in t.GetComponents<Component>())
                {
                    // Null entries are skipped, and Transform is left out because every level has
                    // one.
                    if (c == null || c is Transform) continue;
                    sb.Append(c.GetType().Name).Append(' ');
                }
                sb.Append(']');
            }
            return sb.ToString();
        }

        private static void Close()
        {
            IsOpen = false;
            _closedFrame = Time.frameCount;
            // drop the references: a closed menu must not pin a destroyed structure's ZNetView
            _target = null;
            _targetComp = null;
            _player = null;
            _typingName = false;
            _closeRequested = false;
            Picker.Reset();
            // let go of the text box so the next keypress doesn't land in it
            GUIUtility.keyboardControl = 0;
        }

        internal static string Localize(string token)
        {
            try
            {
                // The flag is set before the lookup, so a failed lookup is never retried. Every
                // later call then returns the trimmed token.
                if (!_localizeLookedUp)
                {
                    _localizeLookedUp = true;
                    Type t = AccessTools.TypeByName("Localization");
                    if (t != null)
                    {
                        _localizeMethod = AccessTools.Method(t, "Localize", new[] { typeof(string) });
                        PropertyInfo prop = AccessTools.Property(t, "instance");
                        FieldInfo field = AccessTools.Field(t, "m_instance");
                        // Either an "instance" property or an "m_instance" field is accepted, with
                        // the property tried first.
                        if (prop != null)
                            _localizationInstance = () => prop.GetValue(null, null);
                        else if (field != null)
                            _localizationInstance = () => field.GetValue(null);
                    }
                }

                object inst = _localizationInstance?.Invoke();
                if (_localizeMethod != null && inst != null)
                    return (string)_localizeMethod.Invoke(inst, new object[] { token });
            }
            catch { /* fall through to the trimmed token below */ }
            // This is also reached when the lookup found nothing, and it returns the token without
            // its leading "$" markers.
            return token.TrimStart('$');
        }

        // The size the menu is drawn at. With UiScale left on auto it tracks the game's own UI
        // scale. It is also capped so the menu always fits the screen it is actually on.
        private static float Scale
        {
            get
            {
                // bias below the bare game scale: this menu fills with several panels and rows,
                // so at the bare scale it comes out taller than the screen it is drawn on
                float s = Plugin.UiScale.Value > 0.01f ? Plugin.UiScale.Value : GameUiScale() * 0.85f;
                s = Mathf.Clamp(s, 0.5f, 4f);

                // fit the screen's height
                if (_designHeight > 20f)
                    s = Mathf.Min(s, (Screen.height * 0.95f) / _designHeight);
                // and its width
                s = Mathf.Max(0.4f, Mathf.Min(s, (Screen.width * 0.95f) / Width));

                // The size is logged only when it moves by more than 0.01. This keeps the log from
                // filling up once per frame.
                if (Mathf.Abs(s - _loggedScale) > 0.01f)
                {
                    _loggedScale = s;
                    Plugin.Log.LogInfo($"Menu size {s:0.00} (game menus {GameUiScale():0.00}, UiScale {Plugin.UiScale.Value:0.##})");
                }
                return s;
            }
        }

        // The game's canvas scale factor, which is what the game's own menus are drawn at.
        private static float GameUiScale()
        {
            // The scaler is looked up lazily and only once found, because Hud may not exist yet
            // when the menu first draws.
            if (_gameScaler == null && Hud.instance != null)
                _gameScaler = Hud.instance.GetComponentInParent<CanvasScaler>();

            float f = _gameScaler != null ? _gameScaler.scaleFactor : 0f;
            // Without a canvas scaler, the screen height sets the scale, with 1080 as 1. For
            // example, a 1440-high screen gives 1.33.
            return f > 0.01f ? f : Screen.height / 1080f;
        }

        // ---- OnGUI ----------------------------------------------------------------------------

        public static void OnGUI()
        {
            if (!IsOpen)
                return;

            // The cursor is unlocked on every GUI pass while open, because the game can lock it
            // again between frames.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            Theme.Ensure();

            // Float above other overlays, and bring our own colour state along so a tint
            // another overlay left behind can't wash the window out.
            GUI.depth = -100;
            // The caller's colour, matrix and enabled state are saved here and put back at the
            // end, so overlays drawn after this one see what they left.
            Color oldColor = GUI.color, oldBackground = GUI.backgroundColor, oldContent = GUI.contentColor;
            Matrix4x4 oldMatrix = GUI.matrix;
            bool enabled = GUI.enabled;
            var white = Color.white;
            GUI.contentColor = white;
            GUI.backgroundColor = white;
            GUI.color = white;
            GUI.enabled = true;
            float s = Scale;
            // Everything in the window is laid out at scale 1 and magnified by this matrix. So
            // Width and all the pixel sizes below are in unscaled units.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f));
            // These are in scaled units. For example, a 1920×1080 screen at scale 2 lays out as
            // 960×540.
            float vw = Screen.width / s;
            float vh = Screen.height / s;
            if (_needsCenter)
            {
                // centered, a little above the middle
                _rect = new Rect(vw / 2f - Width / 2f, vh * 0.2f, Width, 10f);
                _needsCenter = false;
            }
            _rect.width = Width;
            // The height is reset every frame so the window can shrink again when its content gets
            // shorter. GUILayout.Window only grows it to fit.
            _rect.height = 10f; // the window grows to fit its content, but starts tiny
            _rect = GUILayout.Window(WindowId, _rect, Draw, GUIContent.none, Theme.Window);
            // The height is only taken from a repaint, the pass where the window has been laid out
            // to its content. The 20 to 4000 range keeps the starting height of 10 and any runaway
            // value out of the scale sum.
            if (Event.current.type == EventType.Repaint && _rect.height > 20f && _rect.height < 4000f)
            {
                _designHeight = _rect.height;
                // keep the whole window on the screen
                _rect.y = Mathf.Clamp(_rect.y, 0f, Mathf.Max(0f, vh - _rect.height));
            }
            // The x clamp needs no measured size, because the width is fixed at Width.
            _rect.x = Mathf.Clamp(_rect.x, 0f, Mathf.Max(0f, vw - _rect.width));
            // This clamp runs on every event, unlike the repaint-only one above. It keeps at least
            // 40 units of the window's top on screen, so the title bar can always be reached for
            // dragging.
            _rect.y = Mathf.Clamp(_rect.y, 0f, Mathf.Max(0f, vh - 40f));
            Picker.DrawPanel(_rect, vw, vh);
            GUI.matrix = oldMatrix;
            GUI.color = oldColor;
            GUI.backgroundColor = oldBackground;
            GUI.contentColor = oldContent;
            GUI.enabled = enabled;
        }

        /// <summary>
        /// A padding of 32 is assumed until the theme's window style exists.
        /// </summary>
        private static float ContentWidth => Width - (Theme.Window != null ? Theme.Window.padding.horizontal : 32f);

        private static void Draw(int id)
        {
            // Start from IMGUI's neutral colour state: an overlay that ran just before us may
            // have left a tint behind.
            Color white = Color.white;
            GUI.contentColor = white;
            GUI.backgroundColor = white;
            GUI.color = white;
            GUI.enabled = true;
            if (_player != null)
                DrawPlayer();
            else if (_target != null)
                DrawObject();
            else
                DrawOverview();

            GUILayout.Label(Plugin.MenuKey.Value + " or Esc to close", Theme.Footer);

            // our own text box has the keyboard: say so, or the whole game eats the keys
            string focused = GUI.GetNameOfFocusedControl();
            // These are the names set with SetNextControlName on the two name boxes. The
            // pull-amount box ("cfcg_order") isn't in this list, so the menu key still closes the
            // menu while it has focus.
            _typingName = focused == "cfcg_new" || focused == "cfcg_rename";

            GUI.DragWindow();
        }

        private static void Header(string title, string sub)
        {
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical();
            GUILayout.Label(title, Theme.Title);
            if (!string.IsNullOrEmpty(sub))
                GUILayout.Label(sub, Theme.Sub);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(GUIContent.none, Theme.Close, GUILayout.Width(28f)))
                _closeRequested = true;
            Rect last = GUILayoutUtility.GetLastRect();
            if (Event.current.type == EventType.Repaint)
                Theme.Tinted(new Rect(last.center.x - 7f, last.center.y - 7f, 14f, 14f), Theme.Cross, Theme.Muted);
            GUILayout.EndHorizontal();
        }

        private static void Section(string text)
        {
            GUILayout.Label(text.ToUpperInvariant(), Theme.Section);
        }

        // Group chips, wrapped under a fixed width; returns the group toggled this frame.
        private static string Chips(List<string> groups, Func<string, bool> isOn, Func<string, bool> canEdit)
        {
            string toggled = null;
            // the chips are different lengths: measure each one and break the row by the
            // width that is actually left
            float rowW = ContentWidth;
            float used = 0f;
            bool paint = Event.current.type == EventType.Repaint;
            GUILayout.BeginHorizontal();
            foreach (string group in groups)
            {
                bool on = isOn(group);
                // Brighten the group's colour so the chip stays readable; the checkmark marks
                // the on state.
                Color tint = Brighten(Visuals.ColorFor(group));
                GUIStyle style = Theme.Chip(tint, on);

                GUIContent label = new GUIContent(Groups.Name(group));
                // A chip is never wider than a row. A name too long for one row gets a row of its
                // own and is clipped.
                float chipW = Mathf.Min(style.CalcSize(label).x, rowW);
                // The used > 0 test means the first chip of a row never causes a break, so no
                // empty row is made.
                if (used > 0f && used + chipW > rowW)
                {
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                    GUILayout.Space(6f);
                    GUILayout.BeginHorizontal();
                    used = 0f;
                }
                // A null canEdit means every chip can be pressed. Otherwise chips that can't be
                // edited are drawn disabled but still shown.
                GUI.enabled = canEdit == null || canEdit(group);
                Rect btn = GUILayoutUtility.GetRect(label, style, GUILayout.Width(chipW));
                if (GUI.Button(btn, label, style))
                    toggled = group;
                // drawn on top of the button
                if (paint)
                {
                    // The dot and the checkmark are drawn over the button on repaint only. The
                    // button's own hit area is unchanged.
                    Theme.Tinted(new Rect(btn.x + 10f, btn.center.y - 4f, 8f, 8f), Theme.Circle, tint);
                    if (on)
                        Theme.Tinted(new Rect(btn.xMax - 22f, btn.center.y - 7f, 14f, 14f), Theme.Check, Theme.Knob);
                }
                GUI.enabled = true;
                GUILayout.Space(6f);
                // This counts the 6-unit gap after each chip, so it matches the Space call above.
                used += chipW + 6f;
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            return toggled;
        }

        private static string NewGroupRow(string placeholder)
        {
            string created = null;
            GUILayout.BeginHorizontal();
            GUI.SetNextControlName("cfcg_new");
            // The name box takes at most 24 characters.
            _newGroup = GUILayout.TextField(_newGroup, 24, Theme.TextField, GUILayout.ExpandWidth(true));
            // The placeholder only shows in an empty box that doesn't have focus, so it disappears
            // the moment the player starts typing.
            if (_newGroup.Length == 0 && GUI.GetNameOfFocusedControl() != "cfcg_new"
                && Event.current.type == EventType.Repaint)
            {
                // a placeholder inside the empty box
                Rect r = GUILayoutUtility.GetLastRect();
                GUI.Label(new Rect(r.x + 9f, r.y, r.width - 12f, r.height), placeholder, Theme.HintMiddle);
            }
            bool atEnter = Event.current.type == EventType.KeyDown
                && Event.current.keyCode == KeyCode.Return
                && GUI.GetNameOfFocusedControl() == "cfcg_new";
            if (GUILayout.Button("Add", Theme.Primary, GUILayout.Width(60f)) || atEnter)
            {
                // A name that is empty or only spaces is ignored, and the box keeps its text.
                if (_newGroup.Trim().Length > 0)
                {
                    created = _newGroup.Trim();
                    _newGroup = "";
                    // Focus is dropped so the next keys go back to the game.
                    GUIUtility.keyboardControl = 0;
                }
            }
            GUILayout.EndHorizontal();
            return created;
        }

        // A full-width row with its switch on the right; the whole row toggles it.
        private static bool SwitchRow(string label, string hint, bool on)
        {
            bool twoLines = !string.IsNullOrEmpty(hint);
            Rect r = GUILayoutUtility.GetRect(ContentWidth, twoLines ? 44f : 34f, Theme.SwitchRow, GUILayout.ExpandWidth(true));
            // The whole row is one invisible button. Text and the switch are painted over it on
            // repaint only.
            bool clicked = GUI.Button(r, GUIContent.none, Theme.SwitchRow);
            if (Event.current.type == EventType.Repaint)
            {
                float textW = r.width - 66f;
                if (twoLines)
                {
                    GUI.Label(new Rect(r.x + 12f, r.y + 4f, textW, 20f), label, Theme.BodyMiddle);
                    GUI.Label(new Rect(r.x + 12f, r.y + 22f, textW, 18f), hint, Theme.HintMiddle);
                }
                else
                    GUI.Label(new Rect(r.x + 12f, r.y, textW, r.height), label, Theme.BodyMiddle);
                Theme.DrawSwitch(new Rect(r.xMax - 50f, r.center.y - 10f, 36f, 20f), on);
            }
            // The value after this frame is returned, so the caller compares it with what it
            // passed in to see a press.
            return clicked ? !on : on;
        }

        // Sits after other options on the same row (the menu's "only things I built" toggle),
        // so it can't use SwitchRow's full-width row. Returns the value.
        private static bool InlineSwitch(string label, bool on)
        {
            float width = 48f + Theme.BodyMiddle.CalcSize(new GUIContent(label)).x;
            Rect r = GUILayoutUtility.GetRect(width, 30f, GUILayout.Width(width));
            bool clicked = GUI.Button(r, GUIContent.none, GUIStyle.none);
            if (Event.current.type == EventType.Repaint)
            {
                Theme.DrawSwitch(new Rect(r.x, r.center.y - 10f, 36f, 20f), on);
                GUI.Label(new Rect(r.x + 46f, r.y, width - 46f, r.height), label, Theme.BodyMiddle);
            }
            return clicked ? !on : on;
        }

        // Rows for hidden groups: the same body style with muted text.
        private static GUIStyle _mutedRow;
        private static GUIStyle _mutedRowBase;

        private static GUIStyle MutedRow()
        {
            // The muted style is rebuilt whenever the theme replaces its BodyMiddle style, so it
            // never keeps the colours of an old style.
            if (_mutedRow == null || _mutedRowBase != Theme.BodyMiddle)
            {
                _mutedRowBase = Theme.BodyMiddle;
                _mutedRow = new GUIStyle(Theme.BodyMiddle);
                _mutedRow.normal.textColor = Theme.Muted;
            }
            return _mutedRow;
        }

        private static void Swatch(Color color)
        {
            Rect r = GUILayoutUtility.GetRect(18f, 26f, GUILayout.Width(18f));
            if (Event.current.type == EventType.Repaint)
                Theme.Tinted(new Rect(r.x, r.center.y - 5f, 10f, 10f), Theme.Circle, color);
        }

        // ---- Sections -------------------------------------------------------------------------

        private static string KindName(Component c)
        {
            if (c is Container) return Util.OnVehicle(c) ? "Storage" : "Chest";
            if (c is CraftingStation) return "Crafting station";
            if (c is Smelter) return "Machine";
            if (c is CookingStation) return "Cooking station";
            if (c is Fermenter) return "Fermenter";
            if (c is Fireplace) return "Fire";
            if (c is ShieldGenerator) return "Shield generator";
            if (c is Turret) return "Ballista";
            if (EpicLootCompat.TableType != null && EpicLootCompat.TableType.IsInstanceOfType(c)) return "Enchanting table";
            return "Station";
        }

        private static void DrawOverview()
        {
            Header("Your groups", $"Look at a chest, station or player and press {Plugin.MenuKey.Value} to change it");

            Section("Show");
            bool markers = SwitchRow("Group markers on chests and stations", null, Plugin.ShowMarkers.Value);
            if (markers != Plugin.ShowMarkers.Value) { Plugin.ShowMarkers.Value = markers; Visuals.ForceRefresh(); }
            bool links = SwitchRow("Lines showing what pulls from what", null, Plugin.ShowLinks.Value);
            if (links != Plugin.ShowLinks.Value) { Plugin.ShowLinks.Value = links; Visuals.ForceRefresh(); }
            bool pickup = SwitchRow("Chests pick up matching items nearby", null, Plugin.GroundPickupEnabled.Value);
            if (pickup != Plugin.GroundPickupEnabled.Value) Plugin.GroundPickupEnabled.Value = pickup;

            // Hidden groups stay hidden from the chip lists too, unless one of them is one you chose
            // as a default.
            Section("New chests I build go in");
            List<string> known = Groups.Known();
            HashSet<string> defaults = Groups.Parse(Plugin.DefaultGroups.Value);
            // A default group is listed even when hidden, so it can still be switched off here.
            string defToggled = Chips(known.Where(g => !Groups.IsHidden(g) || defaults.Contains(g)).ToList(), defaults.Contains, null);
            GUILayout.Space(4f);
            string created = NewGroupRow("New group for new chests");
            // The defaults only apply to new chests: offer to add the loaded chests you built
            // that are missing some of them.
            if (defaults.Count > 0)
            {
                List<Container> mine = new List<Container>();
                foreach (Container c in Chests.AllLoaded())
                    if (Groups.BuiltByMe(c) && !Groups.Of(c).IsSupersetOf(defaults))
                        mine.Add(c);
                string which = string.Join(", ", known.Where(defaults.Contains).Select(Groups.Name).ToArray());
                GUI.enabled = mine.Count > 0;
                if (GUILayout.Button($"Add my {mine.Count} loaded chests to {which}", Theme.Primary))
                {
                    int n = Groups.Bulk(mine, defaults, true);
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"Updated {n} chests");
                    Chests.InvalidateCache();
                    Visuals.ForceRefresh();
                }
                GUI.enabled = true;
            }

            Section("Manage groups");
            DrawManage();

            if (defToggled != null || created != null)
            {
                // The toggle runs case-insensitively. If Remove finds nothing, the group was off,
                // so it is added.
                HashSet<string> next = new HashSet<string>(defaults, StringComparer.OrdinalIgnoreCase);
                if (defToggled != null && !next.Remove(defToggled))
                    next.Add(defToggled);
                if (created != null)
                {
                    string name = Groups.Create(created);
                    // Create can return an empty name, and then nothing is added to the defaults.
                    if (name.Length > 0)
                        next.Add(name);
                }
                // The defaults are saved as a comma-separated list.
                Plugin.DefaultGroups.Value = string.Join(",", next.ToArray());
            }
        }

        private static void DrawManage()
        {
            List<string> known = Groups.Known();
            if (known.Count == 0)
            {
                GUILayout.Label("No groups yet.", Theme.Hint);
                return;
            }

            // one pending action at a time, applied after the rows are drawn
            string renameDone = null;
            string deletedGroup = null;
            string hideToggled = null;

            foreach (string group in known)
            {
                string name = Groups.Name(group);
                string sharer = Groups.SharedBy(group);
                // Only groups of your own can be deleted. A shared group's row never shows the
                // delete prompt, even if _deleting names it.
                bool deleting = _deleting == group && sharer == null;
                bool isHidden = Groups.IsHidden(group);

                GUILayout.BeginHorizontal(deleting ? Theme.DangerTableRow : Theme.TableRow);
                Color dot = Brighten(Visuals.ColorFor(group));
                if (isHidden)
                    dot.a = 0.4f; // the group's colour, fainter, like the rest of a hidden row
                Swatch(dot);
                if (sharer != null)
                {
                    GUILayout.Label(name, isHidden ? MutedRow() : Theme.BodyMiddle, GUILayout.ExpandWidth(true), GUILayout.Height(26f));
                    GUILayout.Label(isHidden ? "from " + sharer + " · hidden" : "from " + sharer, Theme.Count, GUILayout.Height(26f));
                    GUILayout.Space(10f);
                    if (GUILayout.Button(isHidden ? "Show" : "Hide", Theme.Small, GUILayout.Width(56f)))
                        hideToggled = group;
                }
                else if (_renaming == group)
                {
                    GUI.SetNextControlName("cfcg_rename");
                    _renameText = GUILayout.TextField(_renameText, 24, Theme.TextField, GUILayout.ExpandWidth(true));
                    bool enter = Event.current.type == EventType.KeyDown
                        && Event.current.keyCode == KeyCode.Return
                        && GUI.GetNameOfFocusedControl() == "cfcg_rename";
                    if (GUILayout.Button("OK", Theme.SmallPrimary, GUILayout.Width(44f)) || enter)
                        renameDone = group;
                    if (GUILayout.Button("Cancel", Theme.Small, GUILayout.Width(60f)))
                        _renaming = null;
                }
                else if (deleting)
                {
                    GUILayout.Label("Delete " + name + "?", Theme.BodyMiddle, GUILayout.ExpandWidth(true), GUILayout.Height(26f));
                    if (GUILayout.Button("Delete", Theme.Danger, GUILayout.Width(64f)))
                        deletedGroup = group;
                    if (GUILayout.Button("Keep", Theme.Small, GUILayout.Width(52f)))
                        _deleting = null;
                }
                else
                {
                    GUILayout.Label(name, isHidden ? MutedRow() : Theme.BodyMiddle, GUILayout.ExpandWidth(true), GUILayout.Height(26f));
                    GUILayout.Label((Groups.IsPrivate(group) ? "private" : "public") + (isHidden ? " · hidden" : ""), Theme.Count, GUILayout.Height(26f));
                    GUILayout.Space(10f);
                    if (Groups.CanHide(group) && GUILayout.Button(isHidden ? "Show" : "Hide", Theme.Small, GUILayout.Width(52f)))
                        hideToggled = group;
                    if (GUILayout.Button("Rename", Theme.Small, GUILayout.Width(66f)))
                    {
                        _renaming = group;
                        _renameText = name;
                        _deleting = null;
                    }
                    if (GUILayout.Button("Delete", Theme.Small, GUILayout.Width(58f)))
                    {
                        _deleting = group;
                        _renaming = null;
                    }
                }
                GUILayout.EndHorizontal();
            }

            // Public groups are visible to everyone: say so here, and offer one press that
            // makes them private.
            if (Groups.HasPublicGroups())
            {
                GUILayout.BeginHorizontal(Theme.InfoBox);
                GUILayout.Label("Public groups can be seen and used by everyone with this mod.", Theme.Hint, GUILayout.ExpandWidth(true));
                if (GUILayout.Button("Make private", Theme.SmallPrimary, GUILayout.Width(100f)))
                {
                    int n = Groups.MakePublicGroupsPrivate();
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"Made {n} groups private");
                }
                GUILayout.EndHorizontal();
            }

            // applied after the rows: flipping the flag mid-draw would have the rest of the
            // list lose or regain its row in that same frame
            if (hideToggled != null)
            {
                bool next = !Groups.IsHidden(hideToggled);
                Groups.SetHidden(hideToggled, next);
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    next ? "Hid " + Groups.Name(hideToggled) : "Showing " + Groups.Name(hideToggled) + " again");
            }

            if (renameDone != null)
            {
                string name = _renameText.Trim();
                // never rename to nothing, or to the name it already has
                if (name.Length > 0 && !name.Equals(Groups.Name(renameDone), StringComparison.OrdinalIgnoreCase))
                {
                    bool mine = Groups.IsMine(renameDone);
                    int n = Groups.Rename(renameDone, name);
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        mine ? "Renamed to " + name : $"Renamed on {n} things nearby");
                }
                _renaming = null;
                GUIUtility.keyboardControl = 0;
            }

            if (deletedGroup != null)
            {
                // Deleting is a rename to an empty name, which takes the group off the things
                // nearby.
                int changed = Groups.Rename(deletedGroup, "");
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"Deleted from {changed} things nearby");
                _deleting = null;
            }
        }

        // ---- Bulk: give or take a group from everything nearby ---------------------------------

        private enum Kind { Containers, Stations, Smelters, Cooking, Fires }

        private static readonly KeyValuePair<Kind, string>[] Kinds =
        {
            new KeyValuePair<Kind, string>(Kind.Containers, "Containers"),
            new KeyValuePair<Kind, string>(Kind.Stations, "Crafting stations"),
            new KeyValuePair<Kind, string>(Kind.Smelters, "Smelters & machines"),
            new KeyValuePair<Kind, string>(Kind.Cooking, "Cooking & brewing"),
            new KeyValuePair<Kind, string>(Kind.Fires, "Fires & lights"),
        };

        private static int _nearbyFrame = -1;
        private static readonly Dictionary<Kind, List<Component>> _nearby = new Dictionary<Kind, List<Component>>();

        // Gives every nearby thing of one kind the groups the target is in, or takes them away.
        private static void DrawNearbyRow(HashSet<string> current)
        {
            HashSet<string> groups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string g in Groups.Known())
                if (IsIn(current, g))
                    groups.Add(g);

            if (groups.Count == 0)
            {
                Section("Add nearby");
                GUILayout.Label("Give this a group to add nearby things to it.", Theme.Hint);
                return;
            }

            GUILayout.Space(10f);
            GUILayout.BeginHorizontal();
            string names = string.Join(", ", groups.Select(Groups.Name).ToArray());
            GUILayout.Label("ADD NEARBY TO " + names.ToUpperInvariant(), Theme.SectionInline, GUILayout.ExpandWidth(true));
            for (int i = 0; i < Radii.Length; i++)
            {
                if (GUILayout.Button($"{Radii[i]:0} m", i == _radiusIndex ? Theme.SegOn : Theme.SegOff, GUILayout.Width(46f)))
                    _radiusIndex = i;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);

            foreach (KeyValuePair<Kind, string> entry in Kinds)
            {
                List<Component> list = Nearby(entry.Key);
                int missing = 0;
                int having = 0;
                foreach (Component c in list)
                {
                    HashSet<string> itsGroups = Groups.Of(c);
                    // "Missing" counts things that lack at least one of the target's groups.
                    // "Having" counts things in any of them. So one thing can add to both counts,
                    // and the + and − totals need not add up to the row count.
                    if (!itsGroups.IsSupersetOf(groups))
                        missing++;
                    if (itsGroups.Overlaps(groups))
                        having++;
                }

                GUILayout.BeginHorizontal(Theme.TableRow);
                GUILayout.Label(entry.Value, Theme.BodyMiddle, GUILayout.ExpandWidth(true), GUILayout.Height(24f));
                GUILayout.Label(list.Count.ToString(), Theme.Count, GUILayout.Width(30f), GUILayout.Height(24f));
                GUILayout.Space(10f);
                // A button with nothing to do is disabled, so +0 and −0 can never be pressed.
                GUI.enabled = missing > 0;
                if (GUILayout.Button($"+{missing}", Theme.SmallPrimary, GUILayout.Width(44f)))
                    Report(Groups.Bulk(list, groups, true), "Added", entry.Value);
                GUI.enabled = having > 0;
                if (GUILayout.Button($"−{having}", Theme.Small, GUILayout.Width(44f)))
                    Report(Groups.Bulk(list, groups, false), "Removed", entry.Value);
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }

            bool onlyMine = InlineSwitch("Only things I built", Plugin.BulkOnlyMine.Value);
            if (onlyMine != Plugin.BulkOnlyMine.Value)
                Plugin.BulkOnlyMine.Value = onlyMine;
        }

        // The bulk list of this frame, so the count that was drawn and the press act on the
        // same things. Cached per frame (the menu is drawn fresh at every event: layout, then
        // repaint, then press).
        private static List<Component> Nearby(Kind kind)
        {
            // The first call in a new frame drops every kind's list. Later calls in the same
            // frame, during layout, repaint or the press, get the same list objects back.
            if (_nearbyFrame != Time.frameCount)
            {
                _nearbyFrame = Time.frameCount;
                _nearby.Clear();
            }
            if (_nearby.TryGetValue(kind, out var hit))
                return hit;
            List<Component> list = new List<Component>();
            // The list is stored before it is filled, so an early return with no target still
            // caches the empty list for this frame.
            _nearby[kind] = list;
            if (_target == null)
                return list;

            IEnumerable<Component> all;
            switch (kind)
            {
                case Kind.Containers: all = Chests.AllLoaded(); break;
                // Destroyed entries are pruned from the shared registry here. Otherwise they would
                // pile up across scans, since destroyed objects compare equal to null.
                case Kind.Stations: Registry.Stations.RemoveWhere(x => x == null); all = Registry.Stations; break;
                case Kind.Smelters: Registry.Smelters.RemoveWhere(x => x == null); all = Registry.Smelters; break;
                case Kind.Cooking: Registry.Cooking.RemoveWhere(x => x == null); all = Registry.Cooking; break;
                default: Registry.Fires.RemoveWhere(x => x == null); all = Registry.Fires; break;
            }

            // Judge a destroyed object by identity first: it compares equal to null without
            // being touched.
            Vector3 origin = _target.transform.position;
            // The index is clamped so a radius index that is out of range can't throw here.
            float radius = Radii[Mathf.Clamp(_radiusIndex, 0, Radii.Length - 1)];
            foreach (Component c in all)
            {
                // The target itself is never part of its own bulk list. It is compared by its
                // ZNetView because the component found may sit on a child.
                if (c == null || Util.NView(c) == _target)
                    continue;
                if (Vector3.Distance(origin, c.transform.position) > radius)
                    continue;
                // Only built pieces count, so a matching component on something that isn't a piece
                // is left out.
                if (Util.PieceOf(c) == null)
                    continue;
                // with "only things I built" on, leave other players' things alone
                if (Plugin.BulkOnlyMine.Value && !Groups.BuiltByMe(c))
                    continue;
                list.Add(c);
            }
            return list;
        }

        private static void Report(int n, string verb, string what)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"{verb}: {n} {what.ToLowerInvariant()}");
            Chests.InvalidateCache();
            Visuals.ForceRefresh();
            // Setting this to -1 forces a rescan on the next Nearby call, even within the same
            // frame, so the counts drawn after a bulk change reflect the new groups.
            _nearbyFrame = -1; // the numbers, and the clicks of this frame, were of the old groups
        }

        // ---- Object view ---------------------------------------------------------------------

        private static void DrawObject()
        {
            // The object's own group list is read once per draw. IsIn lays any pending chip
            // presses over it.
            HashSet<string> current = Groups.Of(_target);
            List<string> known = Groups.Known();
            int inGroups = 0;
            foreach (string g in known)
                if (IsIn(current, g)) inGroups++;

            Header(_targetName, KindName(_targetComp) + " · in " + inGroups + " " + (inGroups == 1 ? "group" : "groups"));

            Section("Groups");
            // hidden groups leave this list, unless the target is in them
            List<string> shown = known.Where(g => !Groups.IsHidden(g) || IsIn(current, g)).ToList();
            if (shown.Count == 0)
                GUILayout.Label(known.Count == 0
                    ? "No groups yet: name one below."
                    : "Groups you hid are listed under Manage groups.", Theme.Hint);
            string toggled = Chips(shown, g => IsIn(current, g), g => Groups.CanEdit(g, _targetComp));

            // The save waits on the game that owns it: say whose.
            if (Groups.IsWaiting(_target))
            {
                // The name shown is the player whose game owns the object's data.
                string byWho = Chests.PlayerName(_target.GetZDO().GetOwner());
                GUILayout.Label($"<color=#{ColorUtility.ToHtmlStringRGB(Theme.Waiting)}>Saves when {byWho} leaves</color>", Theme.Hint);
            }

            GUILayout.Space(4f);
            string created = NewGroupRow("New group name");

            DrawKeepFilled();
            DrawChestOptions();
            DrawDropFood();
            DrawNearbyRow(current);

            // Membership changes are applied after the whole view has been drawn, for the same
            // reason as in DrawManage.
            if (toggled != null)
                SetMembership(toggled, !IsIn(current, toggled));
            if (created != null)
            {
                // put what we're looking at in the new group straight away
                string name = Groups.Create(created);
                if (name.Length > 0)
                    SetMembership(name, true);
            }
        }

        // ---- Player view ---------------------------------------------------------------------

        // The target is someone else's player: the groups we can share with them are the ones
        // WE own and keep to ourselves.
        private static void DrawPlayer()
        {
            long id = _player.GetPlayerID();
            List<string> mine = Groups.MyPrivate();

            Header(_playerName, "Choose which of your private groups they can use");

            Section("Shared with " + _playerName);
            if (mine.Count == 0)
                GUILayout.Label("No private groups yet: name one below.", Theme.Hint);
            string toggled = Chips(mine, g => Groups.IsSharedWith(g, id), null);

            GUILayout.Space(4f);
            string created = NewGroupRow("New group to share with " + _playerName);

            GUILayout.BeginVertical(Theme.InfoBox);
            if (Groups.HasPublicGroups())
                GUILayout.Label("Public groups are already shared with everyone. To share them one by one, make them private " +
                    $"under Manage groups ({Plugin.MenuKey.Value} while looking at nothing).", Theme.Hint);
            GUILayout.Label($"{_playerName} needs this mod to use shared groups.", Theme.Hint);
            GUILayout.EndVertical();

            // A shared group has no members of its own, so there is nothing else to show and
            // nothing else to toggle here: the player IS the membership.
            if (toggled != null)
            {
                // Sharing is read fresh from Groups here. It has no optimistic memory.
                bool on = !Groups.IsSharedWith(toggled, id);
                Sharing.SetShared(_player, toggled, on);
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    on ? "Shared " + Groups.Name(toggled) + " with " + _playerName : "Stopped sharing " + Groups.Name(toggled) + " with " + _playerName);
            }
            if (created != null)
            {
                string name = Groups.Create(created);
                // A new group is only shared when it is ours and not already shared with this
                // player.
                if (name != null && Groups.IsMine(name) && !Groups.IsSharedWith(name, id))
                {
                    Sharing.SetShared(_player, name, true);
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Shared " + Groups.Name(name) + " with " + _playerName);
                }
            }
        }

        // Optimistic memory for each switch and order row: the save can take a moment to come
        // back when another game owns the object, so for three seconds the row shows what the
        // player asked, then goes back to reading the object itself.
        private static bool _autoOptimistic;
        private static float _autoOptimisticTime = -10f;
        private static string _orderText = "";
        private static int _orderOptimistic = -1;
        private static float _orderOptimisticTime = -10f;

        private static void DrawKeepFilled()
        {
            if (!Machines.CanKeepFilled(_target))
                return;

            Section("Fill from chests");
            // For three seconds after a press, the switch shows what was asked. After that it
            // reads the object again.
            bool now = Time.time - _autoOptimisticTime < 3f ? _autoOptimistic : Groups.AutoFill(_target);
            bool next = SwitchRow("Keep filled", "Tops it up from chests in its groups as it makes room", now);
            if (next != now)
            {
                // A true result means the change was saved at once, so the optimistic value is
                // dropped straight away.
                if (Groups.SetAutoFill(_target, next))
                    _autoOptimisticTime = -10f;
                else
                {
                    _autoOptimistic = next;
                    _autoOptimisticTime = Time.time;
                }
            }

            // The order row uses its own three-second window, separate from the switch's.
            int left = Time.time - _orderOptimisticTime < 3f ? _orderOptimistic : Machines.OrderLeft(_target);
            GUILayout.BeginHorizontal(Theme.TableRow);
            if (left > 0)
            {
                GUILayout.Label($"Pulling {left} more", Theme.BodyMiddle,
                    GUILayout.ExpandWidth(true), GUILayout.Height(28f));
                if (GUILayout.Button("Cancel", Theme.Small, GUILayout.Width(64f)))
                    SetOrder(0);
            }
            else
            {
                GUILayout.Label("Pull amount", Theme.BodyMiddle, GUILayout.Width(96f), GUILayout.Height(28f));
                GUI.SetNextControlName("cfcg_order");
                // The box takes at most 4 characters. Non-digits are removed after every edit, so
                // the field only ever holds 0 to 9999.
                _orderText = GUILayout.TextField(_orderText, 4, Theme.TextField, GUILayout.Width(64f));
                _orderText = new string(_orderText.Where(char.IsDigit).ToArray());
                bool enter = Event.current.type == EventType.KeyDown
                    && Event.current.keyCode == KeyCode.Return
                    && GUI.GetNameOfFocusedControl() == "cfcg_order";
                if ((GUILayout.Button("Pull", Theme.Primary, GUILayout.Width(56f)) || enter)
                    && int.TryParse(_orderText, out int wanted) && wanted > 0)
                {
                    SetOrder(Mathf.Min(wanted, 9999));
                    _orderText = "";
                    GUIUtility.keyboardControl = 0;
                }
                GUILayout.FlexibleSpace();
                if (Picker.Has(_target)) Picker.DrawQuick(_target, _targetComp);
            }
            GUILayout.EndHorizontal();
            Picker.RememberRow();
            GUILayout.Label(Picker.Hint(_target) ?? (Groups.Of(_target).Count == 0
                    ? "Put it in a group to pull from chests."
                    : "E with nothing to add takes one from its groups · Shift+E fills it"),
                Theme.Hint);
        }

        private static void SetOrder(int amount)
        {
            Machines.SetOrder(_target, amount);
            // SetOrder stamps the asked amount whether or not the save went through, so a Cancel
            // shows 0 at once.
            _orderOptimistic = amount;
            _orderOptimisticTime = Time.time;
        }

        // Chest toggles, optimistic like the rest: the switch should answer at once even when
        // the chest is somebody else's.
        private static bool _keepOneOptimistic;
        private static float _keepOneOptimisticTime = -10f;
        private static bool _planOptimistic;
        private static float _planOptimisticTime = -10f;
        private static void DrawChestOptions()
        {
            if (_target.GetComponent<Container>() == null)
                return;
            Section("This chest");
            // "cfcg_keep1" is stored as an int on the object, where any value other than 0 means
            // on.
            bool now = Time.time - _keepOneOptimisticTime < 3f ? _keepOneOptimistic : Groups.GetInt(_target, Groups.Keep1Key) != 0;
            bool next = SwitchRow("Leave 1 of each item", "Keeps one of everything, so ground pickup still matches", now);
            if (next != now)
            {
                if (Groups.SetInt(_target, Groups.Keep1Key, next ? 1 : 0))
                    _keepOneOptimisticTime = -10f;
                else
                {
                    _keepOneOptimistic = next;
                    _keepOneOptimisticTime = Time.time;
                }
                // The chest cache is invalidated whether the save went through or is still
                // pending.
                Chests.InvalidateCache();
            }

            // The PlanBuild switch is only offered when that plugin is active.
            if (!PlanBuildCompat.Active)
                return;
            bool planNow = Time.time - _planOptimisticTime < 3f ? _planOptimistic : Groups.GetInt(_target, Groups.PlanBuildKey) != 0;
            bool planNext = SwitchRow("Pullable from PlanBuild", "Plan pieces may take what they still need from here", planNow);
            if (planNext == planNow)
                return;
            if (Groups.SetInt(_target, Groups.PlanBuildKey, planNext ? 1 : 0))
                _planOptimisticTime = -10f;
            else
            {
                _planOptimistic = planNext;
                _planOptimisticTime = Time.time;
            }
        }

        private static bool _dropOptimistic;
        private static float _dropOptimisticTime = -10f;

        // Only for things with a cooking station.
        private static void DrawDropFood()
        {
            // The search includes inactive children, so a cooking station on a disabled child
            // still counts.
            if (_target.GetComponentInChildren<CookingStation>(true) == null)
                return;

            Section("Cooking");
            bool now = Time.time - _dropOptimisticTime < 3f ? _dropOptimistic : Groups.GetInt(_target, Groups.DropFoodKey) != 0;
            bool next = SwitchRow("Drop food when done", "Pushes finished food off, so it doesn't burn", now);
            if (next == now)
                return;

            bool applied = Groups.SetInt(_target, Groups.DropFoodKey, next ? 1 : 0);
            if (applied)
                _dropOptimisticTime = -10f;
            else
            {
                _dropOptimistic = next;
                _dropOptimisticTime = Time.time;
            }
            if (Plugin.LogTransfers.Value)
                Plugin.Log.LogInfo($"[Machine] {Util.At(_targetComp)}: Drop food when done " + (next ? "on" : "off")
                    + (applied ? "" : " (asked " + Chests.PlayerName(_target.GetZDO().GetOwner()) + "'s game to save it)"));
        }

        // A little more saturated and always bright, so every group colour reads on the dark
        // buttons.
        private static Color Brighten(Color c)
        {
            Color.RGBToHSV(c, out float h, out float s, out _);
            // Brightness is fixed at 0.95 and saturation is raised by 0.1, up to 1. For example, a
            // saturation of 0.5 at brightness 0.3 becomes 0.6 at 0.95.
            return Color.HSVToRGB(h, Mathf.Min(1.0f, s + 0.1f), 0.95f);
        }

        // ---- Membership ----------------------------------------------------------------------

        // A change still on its way counts for three seconds; after that the object decides.
        private static bool IsIn(HashSet<string> current, string g)
        {
            // A pending entry counts while it is younger than three seconds, and is then ignored
            // without being removed.
            if (Optimistic.TryGetValue(g, out var hit) && Time.time - hit.Value < 3f)
                return hit.Key;
            return current.Contains(g);
        }

        // Sets one group on or off for the object we opened the menu on. Groups are
        // independent of each other, so this just edits that object's own group list.
        private static void SetMembership(string group, bool on)
        {
            Player p = Player.m_localPlayer;

            // The same rule greys out the chip in Chips. This check also covers a press that gets
            // through on a frame where that state changed.
            if (!Groups.CanEdit(group, _targetComp))
            {
                p?.Message(MessageHud.MessageType.Center, "Only on things you built");
                return;
            }

            Container chest = _target.GetComponent<Container>();
            // This is checked before anything is written. A change made while the chest is open
            // would be overwritten when its user closes it.
            if (chest != null && Chests.InUse(chest))
            {
                // their inventory gets rewritten the frame they close it: a change now would
                // be lost
                p?.Message(MessageHud.MessageType.Center, "Someone has that chest open");
                return;
            }

            var next = new List<string>();
            foreach (string g in Groups.Known())
            {
                // Every other group keeps its pending value through IsIn, so a second chip pressed
                // within three seconds of the first doesn't undo the first one before its save
                // comes back.
                bool wanted = g.Equals(group, StringComparison.OrdinalIgnoreCase) ? on : IsIn(Groups.Of(_target), g);
                if (wanted)
                    next.Add(g);
            }
            // Saved at once: forget the pending values. Otherwise remember what was asked until
            // the save comes back.
            if (Groups.SetAll(_target, next))
                Optimistic.Clear();
            else
                Optimistic[group] = new KeyValuePair<bool, float>(on, Time.time);
            Chests.InvalidateCache();
            Visuals.ForceRefresh();
        }
    }
}
