/*
 * Harmony prefixes on the game's chest load and machine RPC handlers record counts, slots or fuel
 * into __state only when Watching allows it, and the matching postfixes compare with the state
 * after the handler and pass the differences to Note. A null __state is how a prefix tells its
 * postfix to do nothing. Note gathers the differences in Changes, adding amounts and restarting
 * the settle clock on each call. Tick, when it runs, writes and removes every change that has been
 * quiet for SettleSeconds. Every handler catches its own errors and logs them as warnings.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CraftFromContainerGroups
{
    /// <summary>
    /// [Audit] lines: what other players' games do to the chests, machines and cooking stations
    /// you built, whose game did it and how far away that player was. Log only: the patches read
    /// the state before and after the game's own handler and change nothing.
    /// </summary>
    internal static class Audit
    {
        // A change is written once it has rested this long, so a fill of many items is one line.
        private const float SettleSeconds = 1f;

        private sealed class Change
        {
            public int Amount;
            /// <summary>
            /// Time.time of the latest note; Tick compares it with SettleSeconds.
            /// </summary>
            public float At;
            public string Item;
            public string Verb;
            public string Where;
            public string Who;
            /// <summary>
            /// Distance of the acting player at the latest note, or -1 when no player of that game
            /// was found.
            /// </summary>
            public float Meters;
        }

        /// <summary>
        /// Keyed by object instance id, game uid, verb and item, so only changes matching on all
        /// four join into one line.
        /// </summary>
        private static readonly Dictionary<string, Change> Changes = new Dictionary<string, Change>();

        // Chests whose contents this game has loaded before: the first load is no change.
        private static readonly HashSet<Container> Loaded = new HashSet<Container>();

        /// <summary>
        /// Each target gets a before and an after handler, and the two share __state.
        /// </summary>
        public static void Apply(Harmony h)
        {
            Patch(h, "Container.Load", AccessTools.Method(typeof(Container), "Load"), nameof(LoadPrefix), nameof(LoadPostfix));
            Patch(h, "Smelter.RPC_AddOre", AccessTools.Method(typeof(Smelter), "RPC_AddOre"), nameof(SmelterBefore), nameof(SmelterOre));
            Patch(h, "Smelter.RPC_AddFuel", AccessTools.Method(typeof(Smelter), "RPC_AddFuel"), nameof(SmelterBefore), nameof(SmelterFuel));
            Patch(h, "CookingStation.RPC_AddItem", AccessTools.Method(typeof(CookingStation), "RPC_AddItem"), nameof(CookBefore), nameof(CookAfter));
            Patch(h, "CookingStation.RPC_RemoveDoneItem", AccessTools.Method(typeof(CookingStation), "RPC_RemoveDoneItem"), nameof(CookBefore), nameof(CookAfter));
            Patch(h, "CookingStation.RPC_AddFuel", AccessTools.Method(typeof(CookingStation), "RPC_AddFuel"), nameof(CookBefore), nameof(CookAfter));
        }

        private static void Patch(Harmony h, string label, MethodBase target, string prefix, string postfix)
        {
            Util.Patch(h, label, target, typeof(Audit), prefix, postfix);
        }

        public static void Tick()
        {
            if (Changes.Count == 0) return;
            List<string> done = null;
            foreach (KeyValuePair<string, Change> kv in Changes)
            {
                Change c = kv.Value;
                // A change is written only after a full second without new notes: items put in at
                // 10.0, 10.4 and 10.8 seconds appear as one line on the first Tick after 11.8.
                if (Time.time - c.At < SettleSeconds) continue;
                // took reads "from", put reads "into", and added reads "to".
                string to = c.Verb == "took" ? "from" : c.Verb == "put" ? "into" : "to";
                string far = c.Meters < 0f ? "somewhere unknown" : $"{c.Meters:0.0} m away";
                Plugin.Log.LogInfo($"[Audit] {c.Who}'s game {c.Verb} {c.Amount}x {Transfer.Name(c.Item)} {to} {c.Where}; {c.Who} was {far}");
                (done ??= new List<string>()).Add(kv.Key);
            }
            // Keys are collected first and removed after the loop, because a Dictionary cannot be
            // changed while it is being enumerated.
            if (done != null) foreach (string key in done) Changes.Remove(key);
            // Destroyed chests compare equal to null, so once the set passes 256 entries those
            // chests are dropped from it.
            if (Loaded.Count > 256) Loaded.RemoveWhere(c => c == null);
        }

        /// <summary>Only while the setting is on, for a thing the local player built, changed by another game.</summary>
        private static bool Watching(Component thing, long who)
        {
            // A uid of 0 and this game's own uid are never audited, and Groups.BuiltByMe decides
            // the rest.
            return Plugin.ModEnabled.Value && Plugin.AuditLog.Value && thing != null && who != 0L
                   && who != ZNet.GetUID() && Groups.BuiltByMe(thing);
        }

        private static void Note(Component thing, long who, string verb, string item, int amount)
        {
            // Zero or negative amounts are ignored, which lets the put pass record only increases
            // and the took pass only decreases.
            if (amount <= 0 || string.IsNullOrEmpty(item)) return;
            // Two additions of Coal from the same game to the same chest within the settle time
            // share a key, so 3 and then 4 become one line of 7.
            string key = thing.GetInstanceID() + "|" + who + "|" + verb + "|" + item;
            if (!Changes.TryGetValue(key, out Change c))
                Changes[key] = c = new Change { Item = item, Verb = verb, Where = Util.At(thing), Who = Chests.PlayerName(who) };
            c.Amount += amount;
            c.At = Time.time;
            c.Meters = Distance(who, thing.transform.position);
        }

        /// <summary>How far the player whose game has that uid stands from a point; -1 when unknown.</summary>
        private static float Distance(long who, Vector3 at)
        {
            // The player whose network object is owned by that uid is taken as the one who acted.
            foreach (Player p in Player.GetAllPlayers())
            {
                ZNetView nv = Util.NView(p);
                if (nv != null && nv.IsValid() && nv.GetZDO().GetOwner() == who)
                    return Vector3.Distance(p.transform.position, at);
            }
            return -1f;
        }

        // ---------------------------------------------------------------- chests

        private static Dictionary<string, int> Counts(Container c)
        {
            // Adds up stacks per item token across all slots.
            var counts = new Dictionary<string, int>();
            foreach (ItemDrop.ItemData it in c.GetInventory().GetAllItems())
                counts[it.m_shared.m_name] = (counts.TryGetValue(it.m_shared.m_name, out int n) ? n : 0) + it.m_stack;
            return counts;
        }

        // Only the owner writes a chest, so a load while another game owns it shows that game's change.
        private static void LoadPrefix(Container __instance, out Dictionary<string, int> __state)
        {
            __state = null;
            try
            {
                ZNetView nv = Util.NView(__instance);
                // The first load of a chest on this game takes no snapshot, and the chest's
                // current owner is the game credited with the change.
                if (Loaded.Contains(__instance) && nv != null && nv.IsValid()
                    && Watching(__instance, nv.GetZDO().GetOwner()))
                    __state = Counts(__instance);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Audit: " + e.Message); }
        }

        private static void LoadPostfix(Container __instance, Dictionary<string, int> __state)
        {
            try
            {
                // Marked as loaded even when nothing was compared, so the next load of this chest
                // can be audited.
                Loaded.Add(__instance);
                if (__state == null) return;
                long who = Util.NView(__instance).GetZDO().GetOwner();
                Dictionary<string, int> now = Counts(__instance);
                // Example: before, Coal 10; after, Coal 4 and Wood 5. The first pass notes put
                // Wood 5 and put Coal -6, which is ignored; the second notes took Coal 6.
                foreach (KeyValuePair<string, int> kv in now)
                    Note(__instance, who, "put", kv.Key, kv.Value - (__state.TryGetValue(kv.Key, out int before) ? before : 0));
                foreach (KeyValuePair<string, int> kv in __state)
                    Note(__instance, who, "took", kv.Key, kv.Value - (now.TryGetValue(kv.Key, out int after) ? after : 0));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Audit: " + e.Message); }
        }

        // ---------------------------------------------------------------- machines

        // The game's own readers, looked up once by Machines; 0 when one is missing.
        private static int QueueOf(Smelter s) => Machines.Invoke(Machines.SmelterQueueSize, s);
        /// <summary>
        /// FuelOf calls the game's own fuel reader through Machines, with the reader passed in.
        /// </summary>
        private static float FuelOf(MethodInfo getFuel, Component m) => Machines.InvokeF(getFuel, m);

        private static void SmelterBefore(Smelter __instance, long sender, out float[] __state)
        {
            __state = null;
            try
            {
                // The queue length and the fuel are kept together as floats, and the queue is cast
                // back to int afterwards.
                if (Watching(__instance, sender))
                    __state = new[] { QueueOf(__instance), FuelOf(Machines.SmelterGetFuel, __instance) };
            }
            catch (Exception e) { Plugin.Log.LogWarning("Audit: " + e.Message); }
        }

        private static void SmelterOre(Smelter __instance, long sender, string name, float[] __state)
        {
            try
            {
                // Counts as added only the growth of the ore queue, under the item name the RPC
                // received.
                if (__state != null) Note(__instance, sender, "added", name, QueueOf(__instance) - (int)__state[0]);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Audit: " + e.Message); }
        }

        private static void SmelterFuel(Smelter __instance, long sender, float[] __state)
        {
            try
            {
                // The fuel difference is rounded: a rise from 3.0 to 5.0 notes 2 of the fuel item,
                // and no rise notes nothing.
                if (__state != null && __instance.m_fuelItem != null)
                    Note(__instance, sender, "added", __instance.m_fuelItem.m_itemData.m_shared.m_name,
                        Mathf.RoundToInt(FuelOf(Machines.SmelterGetFuel, __instance) - __state[1]));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Audit: " + e.Message); }
        }

        // A cooking station keeps one item name per slot; fuel is a number.
        private sealed class CookState
        {
            public string[] Slots;
            public float Fuel;
        }

        private static string[] SlotsOf(CookingStation c)
        {
            ZDO zdo = Util.NView(c).GetZDO();
            var slots = new string[c.m_slots.Length];
            // A null slot value becomes an empty string, so every slot compares as a string.
            for (int i = 0; i < slots.Length; i++) slots[i] = zdo.GetString("slot" + i) ?? "";
            return slots;
        }

        private static void CookBefore(CookingStation __instance, long sender, out CookState __state)
        {
            __state = null;
            try
            {
                ZNetView nv = Util.NView(__instance);
                // Skipped when the station has no valid view or no slots, since SlotsOf reads
                // both.
                if (Watching(__instance, sender) && nv != null && nv.IsValid() && __instance.m_slots != null)
                    __state = new CookState { Slots = SlotsOf(__instance), Fuel = FuelOf(Machines.CookGetFuel, __instance) };
            }
            catch (Exception e) { Plugin.Log.LogWarning("Audit: " + e.Message); }
        }

        private static void CookAfter(CookingStation __instance, long sender, CookState __state)
        {
            try
            {
                if (__state == null) return;
                string[] now = SlotsOf(__instance);
                // Both arrays are sized from m_slots.Length, so they line up by index. A slot
                // going from empty to RawMeat notes 1 added, one going from CookedMeat to empty
                // notes 1 took, and a replaced item notes both.
                for (int i = 0; i < now.Length; i++)
                {
                    if (now[i] == __state.Slots[i]) continue;
                    if (__state.Slots[i].Length > 0) Note(__instance, sender, "took", __state.Slots[i], 1);
                    if (now[i].Length > 0) Note(__instance, sender, "added", now[i], 1);
                }
                // Fuel is compared with the same rounding after every handler; when it did not
                // rise, Note ignores the result.
                if (__instance.m_fuelItem != null)
                    Note(__instance, sender, "added", __instance.m_fuelItem.m_itemData.m_shared.m_name,
                        Mathf.RoundToInt(FuelOf(Machines.CookGetFuel, __instance) - __state.Fuel));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Audit: " + e.Message); }
        }
    }
}
