using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CraftFromContainerGroups
{
    /// <summary>
    /// What we're currently crafting at, standing in, or building with, and which chest groups that reaches.
    /// </summary>
    internal static class Context
    {
        /// <summary>
        /// Private in InventoryGui, so the crafting menu can be told apart from a chest's panel.
        /// Optional: without it every open menu counts as the crafting menu.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer = LinkCurrentContainer();

        private static AccessTools.FieldRef<InventoryGui, Container> LinkCurrentContainer()
        {
            try
            {
                return AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The chest whose stores are open right now, or null when no chest is open.
        /// </summary>
        public static Container OpenChest()
        {
            if (CurrentContainer == null || InventoryGui.instance == null || !InventoryGui.IsVisible())
            {
                return null;
            }

            return CurrentContainer(InventoryGui.instance);
        }

        /// <summary>
        /// The crafting menu: InventoryGui open without a container. Valheim opens the same InventoryGui for a
        /// chest, so checking that it's visible isn't enough on its own.
        /// </summary>
        public static bool IsCraftingMenuOpen()
        {
            if (!InventoryGui.IsVisible() || InventoryGui.instance == null)
            {
                return false;
            }

            // When the m_currentContainer link failed, CurrentContainer is null and every visible
            // InventoryGui counts as crafting.
            return CurrentContainer == null || CurrentContainer(InventoryGui.instance) == null;
        }

        /// <summary>
        /// Where to pull from for whichever menu is open: the crafting menu first, then building. False when
        /// neither applies or no group is in reach.
        /// </summary>
        public static bool TryGet(out Vector3 origin, out HashSet<string> groups)
        {
            origin = default;
            groups = null;

            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return false;
            }

            // A chest that isn't in any group is never pulled from.
            if (Plugin.PullForCrafting.Value && IsCraftingMenuOpen())
            {
                origin = p.transform.position;
                groups = GroupsForCrafting(p);
                // An empty set returns false while origin and groups are already set, so callers
                // must check the result before using them.
                return groups.Count > 0;
            }

            if (Plugin.PullForBuilding.Value && p.InPlaceMode())
            {
                origin = p.transform.position;
                groups = GroupsForBuilding(p);
                return groups.Count > 0;
            }

            return false;
        }

        /// <summary>
        /// What a crafting station stands for at the moment of asking: the bench in use right in front of us,
        /// else whichever nearby ones reach where we stand.
        /// </summary>
        public static HashSet<string> GroupsForCrafting(Player p)
        {
            CraftingStation station = p.GetCurrentCraftingStation();
            if (station == null)
            {
                return GroupsOfStationsAround(p.transform.position);
            }

            return Groups.Of(station);
        }

        public static HashSet<string> GroupsForBuilding(Player p)
        {
            return GroupsOfStationsAround(p.transform.position);
        }

        private static AccessTools.FieldRef<BuildUi, List<BuildUiPieceButton>> LinkPieceButtons()
        {
            try
            {
                return AccessTools.FieldRefAccess<BuildUi, List<BuildUiPieceButton>>("m_pieceButtons");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Build menu refresh is off: " + e.Message);
                return null;
            }
        }

        private static readonly AccessTools.FieldRef<BuildUi, List<BuildUiPieceButton>> PieceButtons = LinkPieceButtons();

        private static readonly Action<InventoryGui, bool> RedrawCrafting = Util.Link<Action<InventoryGui, bool>>(AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"));

        /// <summary>
        /// Has every visible button of the build palette redo its requirements, and says how many did.
        /// </summary>
        private static int RecolorBuildMenu()
        {
            BuildUi ui = Hud.instance != null ? Hud.instance.m_buildUi : null;
            if (ui == null || !ui.gameObject.activeSelf || PieceButtons == null)
            {
                return 0;
            }

            List<BuildUiPieceButton> buttons = PieceButtons(ui);
            if (buttons == null)
            {
                return 0;
            }

            int showing = 0;
            foreach (BuildUiPieceButton b in buttons)
            {
                if (b == null || !b.gameObject.activeSelf)
                {
                    continue;
                }

                b.UpdateRequirements();
                showing++;
            }

            return showing;
        }

        /// <summary>
        /// Called whenever the game's own UpdateCraftingPanel has run, so the next tick knows the crafting list
        /// on screen is already current.
        /// </summary>
        public static void GameRedrewCrafting()
        {
            _gameRedrew = true;
        }

        /// <summary>
        /// Asks for a redraw at the next tick instead of waiting for a change to show up.
        /// </summary>
        public static void RedrawSoon()
        {
            _forceRedraw = true;
            // Resetting the timer also lets the next Tick run at once instead of waiting out the
            // quarter second.
            _nextMenuCheck = 0f;
        }

        private static bool _forceRedraw;

        /// <summary>
        /// Set by GameRedrewCrafting, and read once per tick.
        /// </summary>
        private static bool _gameRedrew;

        public static int MadeAvailableByChests;

        private static string _menuSig;

        private static bool _menuWasCrafting;

        private static float _nextMenuCheck;

        /// <summary>
        /// How often the open menu is checked for a change worth redrawing.
        /// </summary>
        private const float MenuCheckSeconds = 0.25f;

        /// <summary>
        /// Asks about whichever menu is open each tick, so the things it shows change as a chest's contents do.
        /// </summary>
        public static void Tick()
        {
            if (Time.time < _nextMenuCheck)
            {
                return;
            }

            // Checks are spaced by MenuCheckSeconds, so the signature and any redraw happen at
            // most four times a second.
            _nextMenuCheck = Time.time + MenuCheckSeconds;

            Player p = Player.m_localPlayer;
            bool crafting = p != null && IsCraftingMenuOpen();
            bool building = p != null && p.InPlaceMode();

            // Not at either of our menus: nothing to keep up with. Closing one counts as a change, so the next
            // opening is seen as a new menu and its first draw is left to the game.
            if (p == null || !Plugin.ModEnabled.Value || (!crafting && !building))
            {
                _menuSig = null;
                return;
            }

            string sig = MenuSignature(p, crafting);
            // Both flags are consumed every tick they are read, so a request or a game redraw
            // affects only one check.
            bool force = _forceRedraw;
            _forceRedraw = false;
            bool gameRedrew = _gameRedrew;
            _gameRedrew = false;

            // Valheim has just redrawn the crafting list we're looking at itself: take what it showed as current.
            if (!force && crafting && gameRedrew && _menuSig != null && crafting == _menuWasCrafting)
            {
                _menuSig = sig;
                return;
            }

            if (!force && sig == _menuSig && crafting == _menuWasCrafting)
            {
                return;
            }

            // The first tick at a new menu has nothing to repaint: Valheim's own opening put everything there is to
            // see on screen. Only a change after that is ours to follow.
            bool first = !force && (_menuSig == null || crafting != _menuWasCrafting);
            _menuSig = sig;
            _menuWasCrafting = crafting;
            if (first)
            {
                return;
            }

            // What we watch has changed: the counts Chests keeps for the menus may be from before it. Dropping
            // them bumps Chests.Version, so the signature is taken again to match.
            Chests.InvalidateCache();
            _menuSig = MenuSignature(p, crafting);

            try
            {
                // Reset before redrawing so the count logged below covers only this redraw.
                MadeAvailableByChests = 0;
                string redrew = null;

                if (crafting && RedrawCrafting != null && InventoryGui.instance != null)
                {
                    // Calling UpdateCraftingPanel runs the game's redraw, and GameRedrewCrafting sets
                    // _gameRedrew; that redraw is ours, so it's cleared again for the next tick to see changes.
                    RedrawCrafting(InventoryGui.instance, false);
                    _gameRedrew = false;
                    redrew = "crafting list";
                }
                else if (building && RecolorBuildMenu() > 0)
                {
                    redrew = "build menu";
                }

                if (redrew != null && Plugin.LogTransfers.Value)
                {
                    Plugin.Log.LogInfo("[Menu] Redrew the " + redrew + (force ? " after crafting/building" : "") + ": " + $"{MadeAvailableByChests} makeable thanks to chests in range");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Menu refresh: " + e.Message);
            }
        }

        private static string MenuSignature(Player p, bool crafting)
        {
            HashSet<string> groups = crafting ? GroupsForCrafting(p) : GroupsForBuilding(p);
            StringBuilder sb = new StringBuilder();
            int n = 0;

            if (groups.Count > 0)
            {
                foreach (Container c in Chests.Eligible(p.transform.position, groups))
                {
                    if (c == null)
                    {
                        continue;
                    }

                    // Instance ids in nearest-first order, each with its contents. A chest coming into
                    // or leaving reach changes the signature even when the count stays the same.
                    sb.Append(c.GetInstanceID()).Append(':').Append(Util.InventorySig(c.GetInventory())).Append(',');
                    n++;
                }
            }

            // With no chest in reach, nothing of ours shows in the crafting list.
            if (crafting && n == 0)
            {
                return "none";
            }

            // The inventory's totals are part of it because what can be made also changes with what's in the
            // player's own pockets.
            sb.Append('|').Append(Chests.Version).Append('|').Append(Util.InventorySig(p.GetInventory()));
            return sb.ToString();
        }

        /// <summary>
        /// The groups of every station whose build range covers a point, cached per frame: building and
        /// fuel-adding both ask about more than one piece each frame.
        /// </summary>
        public static HashSet<string> GroupsOfStationsAround(Vector3 point)
        {
            // Same frame and exact same point only. Any movement recomputes.
            if (_frame == Time.frameCount && _framePos == point)
            {
                return _frameGroups;
            }

            HashSet<string> names = Groups.Empty();
            // Stations destroyed since registration are pruned before their transforms are read.
            Registry.Stations.RemoveWhere(s => s == null);
            foreach (CraftingStation s in Registry.Stations)
            {
                Vector3 pos = s.transform.position;
                // Measured on the horizontal plane at the station's height, so the height
                // difference is ignored. A station 10 m above still covers a point directly below
                // it.
                Vector3 flat = new Vector3(point.x, pos.y, point.z);
                if (Vector3.Distance(pos, flat) < s.GetStationBuildRange())
                {
                    names.UnionWith(Groups.Of(s));
                }
            }

            _frame = Time.frameCount;
            _framePos = point;
            _frameGroups = names;
            return names;
        }

        private static int _frame = -1;

        private static Vector3 _framePos;

        private static HashSet<string> _frameGroups = Groups.Empty();
    }
}
