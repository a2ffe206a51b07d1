/*
 * Connects Epic Loot's enchanting table to grouped chests when that mod's types are found by name.
 * Init hooks the table's Start so tables can hold groups, and hands Count and Remove to Epic Loot
 * as provider callbacks. Both callbacks act only while the enchanting menu is open on a table with
 * at least one group. Count records each item name it's asked about in Wanted, and Tick, at most
 * once a second, requests ownership of eligible chests that aren't ready yet and hold any of those
 * items, so a later Count or Remove can use them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CraftFromContainerGroups
{
    /// <summary>
    /// Epic Loot's enchanting table, which both asks something what it has and takes things away while doing it.
    ///
    /// Registers an inventory provider with Epic Loot, so the table counts items in the chests of its own groups
    /// and takes them from those chests when enchanting goes ahead.
    /// </summary>
    internal static class EpicLootCompat
    {
        /// <summary>
        /// Item names the table has asked Count about. Tick empties it whenever no table with
        /// groups is open.
        /// </summary>
        private static readonly HashSet<string> Wanted = new HashSet<string>();

        private static PropertyInfo _uiInstance, _uiSource;

        /// <summary>
        /// True only when Epic Loot answered the registration with true; Tick does nothing until
        /// then.
        /// </summary>
        private static bool _registered;

        private static float _nextTick;

        public static Type TableType { get; private set; }

        /// <summary>
        /// Null whenever the Epic Loot option is off, even after Init has found the type.
        /// </summary>
        public static Type GroupableTable => Plugin.CompatEpicLoot.Value ? TableType : null;

        public static void Init(Harmony h)
        {
            if (!Plugin.CompatEpicLoot.Value)
            {
                return;
            }

            Type api = AccessTools.TypeByName("EpicLoot.API");
            Type table = AccessTools.TypeByName("EpicLoot_UnityLib.EnchantingTable");
            Type tableUI = AccessTools.TypeByName("EpicLoot_UnityLib.EnchantingTableUI");
            // If any of the three isn't found, nothing is patched or registered.
            if (api == null || table == null || tableUI == null)
            {
                return;
            }

            TableType = table;
            _uiInstance = AccessTools.Property(tableUI, "instance");
            _uiSource = AccessTools.Property(tableUI, "SourceTable");

            Util.Patch(h, "EnchantingTable.Start", AccessTools.Method(table, "Start"), typeof(EpicLootCompat), null, "TableStart");

            MethodInfo register = AccessTools.Method(
                api,
                "RegisterInventoryProvider",
                new[] { typeof(string), typeof(Func<List<ItemDrop.ItemData>>), typeof(Func<string, int>), typeof(Func<string, int, int>), typeof(Func<ItemDrop.ItemData, int, int>) }
            );

            if (register == null || _uiInstance == null || _uiSource == null)
            {
                Plugin.Log.LogWarning("Epic Loot found, but not the parts this mod uses; the enchanting table won't pull from chests.");
                return;
            }

            try
            {
                // Only the count and remove callbacks are given; the item-list and per-item slots
                // are passed as null.
                object ok = register.Invoke(null, new object[] { Plugin.Guid, null, (Func<string, int>)Count, (Func<string, int, int>)Remove, null });
                _registered = ok is bool b && b;
                Plugin.Log.LogInfo(_registered
                    ? "Epic Loot: the enchanting table can use chests in its groups."
                    : "Epic Loot didn't accept the chest provider; the enchanting table won't pull from chests.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Epic Loot: couldn't register the chest provider: " + e.Message);
            }
        }

        /// <summary>
        /// Lets the table be given groups, the same as a chest or a station.
        /// </summary>
        private static void TableStart(MonoBehaviour __instance)
        {
            Groups.RegisterRpc(Util.NView(__instance));
        }

        /// <summary>
        /// The table the enchanting menu is open on, when there is one.
        /// </summary>
        private static Component OpenTable()
        {
            if (_uiInstance == null)
            {
                return null;
            }

            MonoBehaviour ui = _uiInstance.GetValue(null, null) as MonoBehaviour;
            if (ui == null || !ui.isActiveAndEnabled)
            {
                return null;
            }

            return _uiSource.GetValue(ui, null) as Component;
        }

        private static bool TryContext(out Player p, out HashSet<string> groups)
        {
            p = Player.m_localPlayer;
            groups = null;
            if (p == null || !Plugin.ModEnabled.Value || !Plugin.CompatEpicLoot.Value)
            {
                return false;
            }

            Component table = OpenTable();
            if (table == null)
            {
                return false;
            }

            groups = Groups.Of(table);
            return groups.Count > 0;
        }

        private static int Count(string name)
        {
            if (string.IsNullOrEmpty(name) || !TryContext(out Player p, out HashSet<string> groups))
            {
                return 0;
            }

            // Remembered even when no chest has any, so Tick can still get chests ready for it.
            Wanted.Add(name);
            int count = 0;
            // Uses the cached chest list, which may be up to half a second old. Only chests that
            // Ownership reports ready add to the total, so it can come out lower than Chests.Count
            // would for the same item.
            foreach (Container c in Chests.Eligible(p.transform.position, groups))
            {
                if (Ownership.IsReady(c))
                {
                    count += Chests.Spare(c, name);
                }
            }

            return count;
        }

        private static int Remove(string name, int amount)
        {
            if (string.IsNullOrEmpty(name) || amount <= 0 || !TryContext(out Player p, out HashSet<string> groups))
            {
                return 0;
            }

            int removed = 0;
            // Fresh skips the cache, so chests are taken from in nearest-first order as they stand
            // now.
            foreach (Container c in Chests.Fresh(p.transform.position, groups))
            {
                if (removed >= amount)
                {
                    break;
                }

                if (!Ownership.IsReady(c))
                {
                    continue;
                }

                // Called on each ready chest before its inventory is read.
                Ownership.Refresh(c);

                Inventory inv = c.GetInventory();
                int spareLeft = Chests.Spare(c, name);
                int fromThis = 0;

                // Counted by what the chest says before and after each removal.
                int guard = 0;
                // At most 64 removals from any one chest.
                while (removed < amount && spareLeft > 0 && guard++ < 64)
                {
                    ItemDrop.ItemData data = inv.GetItem(name);
                    if (data == null || data.m_stack <= 0)
                    {
                        break;
                    }

                    // For example, asking for 5 when 3 are already removed, from a stack of 4 with
                    // 6 spare, asks for min(4, 2, 6) = 2.
                    int want = Mathf.Min(Mathf.Min(data.m_stack, amount - removed), spareLeft);
                    int countBefore = inv.CountItems(name);

                    if (!inv.RemoveItem(data, want))
                    {
                        break;
                    }

                    // The amount taken comes from the chest's count before and after, not from
                    // want. If nothing disappeared, this chest is done.
                    int took = countBefore - inv.CountItems(name);
                    if (took <= 0)
                    {
                        break;
                    }

                    removed += took;
                    fromThis += took;
                    spareLeft -= took;
                }

                if (fromThis > 0 && Plugin.LogTransfers.Value)
                {
                    Plugin.Log.LogInfo($"[Transfer] Enchanting table used {fromThis}x {Transfer.Name(name)} from {Transfer.Describe(c)}");
                }
            }

            if (removed > 0)
            {
                // Counts cached for the menus predate this removal, so they're dropped and
                // Chests.Version moves on.
                Chests.InvalidateCache();
            }

            if (removed < amount)
            {
                // Logged whenever the chests fell short, including when none gave anything.
                Plugin.Log.LogWarning($"[Transfer] Enchanting table asked for {amount}x {Transfer.Name(name)}, chests gave {removed}");
            }

            return removed;
        }

        public static void Tick()
        {
            if (!_registered || Time.time < _nextTick)
            {
                return;
            }

            _nextTick = Time.time + 1f;

            if (!TryContext(out Player p, out HashSet<string> groups))
            {
                Wanted.Clear();
                return;
            }

            // Filled by Count as the table asks what's there; nothing asked yet means nothing to get ready.
            if (Wanted.Count == 0)
            {
                return;
            }

            // Each chest holding spare of any wanted item gets one request per pass, so the next
            // Count or Remove can include it.
            foreach (Container c in Chests.Eligible(p.transform.position, groups))
            {
                if (Ownership.IsReady(c))
                {
                    continue;
                }

                foreach (string name in Wanted)
                {
                    if (Chests.Spare(c, name) > 0)
                    {
                        Ownership.Request(c);
                        break;
                    }
                }
            }
        }
    }
}
