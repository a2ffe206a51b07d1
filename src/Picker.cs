using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CraftFromContainerGroups
{
    /// <summary>
    /// The pull-amount settings for one station, kept in its own window.
    ///
    /// The panel sits beside the card with its top edge at the 'Pull amount'
    /// row, and its width is fixed by the number of columns.
    /// </summary>
    internal static class Picker
    {
        /// <summary>
        /// A fixed id, so Unity treats the panel as the same window from one frame to the next.
        /// </summary>
        private const int PanelId = 1262700104;
        private const float QuickSize = 28f, CellSize = 40f, CellGap = 6f;
        private const int Columns = 2;

        private static ZNetView _for;
        private static List<ItemDrop> _choices = new List<ItemDrop>();
        private static List<ItemDrop> _quick = new List<ItemDrop>();
        private static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        /// <summary>
        /// Starts in the past, so the first Layout pass counts straight away. Reset and Toggle set
        /// it back here to force a recount.
        /// </summary>
        private static float _nextCountAt = -10f;

        /// Cursor text: set while painting, shown after the next layout pass.
        private static string _hover, _hoverNext;
        private static bool _painted;

        private static Rect _row;   // last window-local rect of the 'Pull amount' row
        private static Rect _panel; // where the panel was last drawn

        /// Whether the amount panel is open for the station being edited.
        public static bool PanelOpen;

        /// <summary>
        /// Load calls this whenever the station changes, so no counts, quick slots, hover text or
        /// open panel carry over from the last one.
        /// </summary>
        public static void Reset()
        {
            PanelOpen = false;
            _for = null;
            _choices = new List<ItemDrop>();
            _quick = new List<ItemDrop>();
            Counts.Clear();
            _nextCountAt = -10f;
            _hoverNext = null;
            _hover = null;
            _painted = false;
        }

        /// Whether the station has recipes of its own to choose between.
        public static bool Has(ZNetView nview)
        {
            Load(nview);
            // A station with only one choice has nothing to pick between.
            return _choices.Count > 1;
        }

        /// What it's set to pull, or null for "whatever it can".
        public static ItemDrop Picked(ZNetView nview)
        {
            Load(nview);
            // 0 means no pick. A stored hash that matches none of the current choices also gives
            // null, the same as "whatever it can".
            int want = Groups.GetInt(nview, Groups.PickKey);
            if (want == 0)
                return null;
            foreach (ItemDrop d in _choices)
                if (Machines.PickHash(d) == want)
                    return d;
            return null;
        }

        public static string Name(ItemDrop d) => GroupMenu.Localize(d.m_itemData.m_shared.m_name);

        /// The one the menu is open for, caught the instant it opens.
        private static void Load(ZNetView nview)
        {
            // Compared by reference. The same view keeps its cached counts and quick slots; any
            // other view wipes them.
            if (nview == _for)
                return;

            Reset();
            _for = nview;
            _choices = Machines.OrderChoices(nview);
        }

        private static int Count(ItemDrop d)
        {
            return Counts.TryGetValue(d.m_itemData.m_shared.m_name, out int n) ? n : 0;
        }

        /// Notices when the window has been painted, and once a second while it
        /// is, counts what's there and picks the three likeliest.
        private static void Refresh(ZNetView nview, Component machine)
        {
            // The quick list and hover text only change on Layout, so Layout and the Repaint after
            // it see the same controls. If they saw different ones, GUILayout would find the rects
            // out of step.
            if (Event.current.type != EventType.Layout)
                return;

            // Hover text gathered during the last repaint takes effect now. If no slot set it, the
            // hint goes back to null.
            if (_painted)
            {
                _hover = _hoverNext;
                _hoverNext = null;
                _painted = false;
            }

            if (Time.time < _nextCountAt)
                return;
            // At most one count a second: counted at 12.3 s, next at 13.3 s.
            _nextCountAt = Time.time + 1f;

            Counts.Clear();
            HashSet<string> groups = Groups.Of(nview);
            Vector3 centre = machine.transform.position;
            foreach (ItemDrop d in _choices)
                Counts[d.m_itemData.m_shared.m_name] = groups.Count > 0
                    ? Chests.Count(centre, groups, d.m_itemData.m_shared.m_name)
                    : 0;

            // Only items in stock are ranked, most first. The picked one goes to the front even at
            // 0. Counts A 50, B 0, C 20, D 5 with B picked give B, A, C.
            ItemDrop chosen = Picked(nview);
            List<ItemDrop> ranked = _choices.Where(d => Count(d) > 0)
                .OrderByDescending(Count).ToList();
            if (chosen != null)
            {
                ranked.Remove(chosen);
                ranked.Insert(0, chosen);
            }
            _quick = ranked.Take(3).ToList();
        }

        /// The cursor's text: what the slot under it means, or what it's set to.
        public static string Hint(ZNetView nview)
        {
            if (_hover != null)
                return _hover;

            ItemDrop chosen = Picked(nview);
            return chosen != null ? "Pulls only " + Name(chosen) + " · click it again to pull anything" : null;
        }

        // --- the three quick slots, drawn inside the card ------------------

        public static void DrawQuick(ZNetView nview, Component machine)
        {
            Load(nview);
            Refresh(nview, machine);

            // Read once, so every slot this pass compares against the same pick.
            int pickedHash = Groups.GetInt(nview, Groups.PickKey);
            ItemDrop toggled = null;
            foreach (ItemDrop d in _quick)
            {
                Rect r = GUILayoutUtility.GetRect(QuickSize, QuickSize,
                    GUILayout.Width(QuickSize), GUILayout.Height(QuickSize));
                if (Slot(r, d, Machines.PickHash(d) == pickedHash))
                    toggled = d;
                GUILayout.Space(3f);
            }

            GUILayout.Space(3f);
            Rect more = GUILayoutUtility.GetRect(QuickSize + 6f, QuickSize,
                GUILayout.Width(QuickSize + 6f), GUILayout.Height(QuickSize));
            bool clicked = GUI.Button(more, GUIContent.none, PanelOpen ? Theme.SlotOn : Theme.Slot);
            if (Event.current.type == EventType.Repaint)
            {
                Theme.Tinted(new Rect(more.center.x - 8f, more.center.y - 8f, 16f, 16f),
                    PanelOpen ? Theme.ChevronUp : Theme.ChevronDown, Theme.GoldText);
                if (more.Contains(Event.current.mousePosition))
                    _hoverNext = "Every item it takes";
            }
            // Tells the next Layout pass that this repaint's hover text is ready to show.
            if (Event.current.type == EventType.Repaint)
                _painted = true;
            if (clicked)
                PanelOpen = !PanelOpen;

            // Applied after the loop, so no slot drawn this pass sees the pick change halfway.
            if (toggled != null)
                Toggle(nview, toggled);
        }

        /// Where the 'Pull amount' row is now, so the panel can stand by it.
        public static void RememberRow()
        {
            // Only read on Repaint, because GetLastRect gives no real rect while laying out.
            if (Event.current.type == EventType.Repaint)
                _row = GUILayoutUtility.GetLastRect();
        }

        // --- the panel itself, a window of its own --------------------------

        public static void DrawPanel(Rect menu, float viewWidth, float viewHeight)
        {
            // The panel needs a live view and at least two choices.
            if (!PanelOpen || _for == null || !_for.IsValid() || _choices.Count < 2)
                return;

            // With two 40 px columns and a 6 px gap, this is the padding plus 86.
            float width = Theme.Popup.padding.horizontal
                + Columns * CellSize + (Columns - 1) * CellGap;

            // Just to the right of the card; to its left if it doesn't fit.
            float x = menu.xMax + 6f;
            if (x + width > viewWidth)
                x = menu.x - width - 6f;

            // _row is local to the card's window, so adding menu.y puts it in screen space.
            float top = menu.y + _row.y;
            // The panel's height is only known after its first repaint. Until then there is no
            // clamp; after that its bottom is kept on screen.
            if (_panel.height > 20f)
                top = Mathf.Clamp(top, 0f, Mathf.Max(0f, viewHeight - _panel.height));

            // 10 is only a starting height; GUILayout.Window grows it to fit the slots.
            Rect r = GUILayout.Window(PanelId, new Rect(x, top, width, 10f), DrawPanelContents,
                GUIContent.none, Theme.Popup);
            if (Event.current.type == EventType.Repaint)
                _panel = r;
        }

        private static void DrawPanelContents(int id)
        {
            // Set so the slots draw untinted and clickable, whatever colour or enabled state was
            // left before.
            Color white = Color.white;
            GUI.contentColor = white;
            GUI.backgroundColor = white;
            GUI.color = white;
            GUI.enabled = true;

            ZNetView nview = _for;
            if (nview == null || !nview.IsValid())
                return;

            int pickedHash = Groups.GetInt(nview, Groups.PickKey);

            GUILayout.Label("PULL ONLY", Theme.Section);

            ItemDrop toggled = null;
            // Rows of Columns choices, and the last row may be short: 5 choices give rows of 2, 2
            // and 1.
            for (int i = 0; i < _choices.Count; i += Columns)
            {
                if (i > 0)
                    GUILayout.Space(CellGap);
                GUILayout.BeginHorizontal();
                for (int c = i; c < Mathf.Min(i + Columns, _choices.Count); c++)
                {
                    if (c > i)
                        GUILayout.Space(CellGap);
                    ItemDrop d = _choices[c];
                    Rect r = GUILayoutUtility.GetRect(CellSize, CellSize,
                        GUILayout.Width(CellSize), GUILayout.Height(CellSize));
                    if (Slot(r, d, Machines.PickHash(d) == pickedHash))
                        toggled = d;
                }
                GUILayout.EndHorizontal();
            }

            if (toggled != null)
            {
                Toggle(nview, toggled);
                // Picking from the panel closes it. The quick slots leave it as it is.
                PanelOpen = false;
            }
        }

        /// One square: the item, how many its chests hold right now, and whether
        /// this is the one fixed. True when clicked.
        private static bool Slot(Rect r, ItemDrop d, bool picked)
        {
            bool clicked = GUI.Button(r, GUIContent.none, picked ? Theme.SlotOn : Theme.Slot);
            if (Event.current.type != EventType.Repaint)
                return clicked;

            int n = Count(d);
            // A 12% inset on each side: a 40 px cell gets a 30.4 px icon.
            float inset = r.width * 0.12f;
            Theme.Icon(new Rect(r.x + inset, r.y + inset, r.width - inset * 2f, r.height - inset * 2f),
                d.m_itemData.GetIcon(), n > 0 || picked ? 1f : 0.35f);
            if (n > 0)
                Theme.BadgeText(r, Short(n));

            if (r.Contains(Event.current.mousePosition))
                _hoverNext = string.Format("{0} · {1} in its chests", Name(d), n);
            return clicked;
        }

        private static string Short(int n)
        {
            // 999 stays "999", 1234 shows "1.2k", 12345 shows "12k".
            if (n >= 1000)
                return n >= 10000 ? (n / 1000) + "k" : (n / 1000f).ToString("0.#") + "k";
            return n.ToString();
        }

        private static void Toggle(ZNetView nview, ItemDrop d)
        {
            int hash = Machines.PickHash(d);
            // Clicking the picked item again clears the pick to 0, so the station pulls anything.
            int next = Groups.GetInt(nview, Groups.PickKey) == hash ? 0 : hash;
            Groups.SetInt(nview, Groups.PickKey, next);
            // Forces a recount on the next Layout so the quick slots re-rank around the new pick.
            _nextCountAt = -10f;
            if (Plugin.LogTransfers.Value)
                Plugin.Log.LogInfo("[Machine] " + Util.At(nview) + ": Pull amount "
                    + (next == 0 ? "pulls anything" : "pulls only " + Name(d)));
        }
    }
}
