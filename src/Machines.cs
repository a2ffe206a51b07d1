using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CraftFromContainerGroups
{
    /// Machine filling for cooking stations, furnaces, smelters, fire pits, torches,
    /// fermenters, shield generators and ballistas.
    ///
    /// Using a machine pulls the item it takes from the chests in the machine's group;
    /// holding shift while using it fills the machine as far as it goes. Leftovers go back
    /// to the chests. Hover texts get a hint line, and machines can be kept filled or given
    /// a one-shot order from chests.
    internal static class Machines
    {
        /// Machine-initiated AddItem calls (shift-E filling) must not start another pull,
        /// which would recurse into the same container mid-Take. Real player calls bracket
        /// their own transfer instead.
        private static int _reentry;
        /// True while per-item calls run, so Player.Message spam from the game stays off.
        private static bool _quiet;
        /// Upper bound on items added by one shift-E, a safety net.
        private const int MaxFillSteps = 100;
        private static string _hintText;
        private const string FineWoodName = "$item_finewood";
        private const string CoreWoodName = "$item_roundlog";
        private const string CoalName = "$item_coal";

        private static readonly MethodInfo SmelterOnAddOre = AccessTools.Method(typeof(Smelter), "OnAddOre");
        private static readonly MethodInfo SmelterOnAddFuel = AccessTools.Method(typeof(Smelter), "OnAddFuel");
        internal static readonly MethodInfo SmelterQueueSize = AccessTools.Method(typeof(Smelter), "GetQueueSize");
        internal static readonly MethodInfo SmelterGetFuel = AccessTools.Method(typeof(Smelter), "GetFuel");
        private static readonly MethodInfo CookOnAddFood = AccessTools.Method(typeof(CookingStation), "OnAddFoodSwitch");
        private static readonly MethodInfo CookOnAddFuel = AccessTools.Method(typeof(CookingStation), "OnAddFuelSwitch");
        private static readonly MethodInfo CookHaveDone = AccessTools.Method(typeof(CookingStation), "HaveDoneItem");
        private static readonly MethodInfo CookFreeSlot = AccessTools.Method(typeof(CookingStation), "GetFreeSlot");
        internal static readonly MethodInfo CookGetFuel = AccessTools.Method(typeof(CookingStation), "GetFuel");
        private static readonly MethodInfo FermenterStatus = AccessTools.Method(typeof(Fermenter), "GetStatus");
        private static readonly MethodInfo ShieldOnAddFuel = AccessTools.Method(typeof(ShieldGenerator), "OnAddFuel");
        private static readonly MethodInfo TurretUseItem = AccessTools.Method(typeof(Turret), "UseItem");
        private static readonly MethodInfo ShieldGetFuel = AccessTools.Method(typeof(ShieldGenerator), "GetFuel");

        /// <summary>What a machine use pulled, whether it is a fill, and how much room the
        /// machine had.</summary>
        internal sealed class FillState
        {
            /// <summary>
            /// Null when nothing was pulled, for example with an item in hand or on a disabled use.
            /// </summary>
            public PullTicket Ticket;
            public bool Fill;
            /// <summary>How many more items the machine takes at the start (slot maximum
            /// minus current fill).</summary>
            public int Space;
        }

        private sealed class Slot
        {
            public string Label;
            /// <summary>
            /// Item names to pull, in the order they are tried. An empty list pulls nothing.
            /// </summary>
            public Func<Component, List<string>> Names;
            /// <summary>
            /// Free room, where zero or less means the machine is full.
            /// </summary>
            public Func<Component, int> Space;
            /// <summary>Adds one item to the machine through its switch, for the given
            /// humanoid.</summary>
            public Func<Component, object, Humanoid, bool> AddOne;
        }

        public static void Apply(Harmony h)
        {
            ApplySlots(h);
            Patch(h, "Fermenter.Interact", AccessTools.Method(typeof(Fermenter), "Interact"), nameof(FermenterPrefix), nameof(FermenterPostfix));
            Patch(h, "Fireplace.Interact", AccessTools.Method(typeof(Fireplace), "Interact"), nameof(FirePrefix), nameof(FirePostfix));
            Patch(h, "Smelter.OnHoverAddOre", AccessTools.Method(typeof(Smelter), "OnHoverAddOre"), null, nameof(FillHint));
            Patch(h, "Smelter.OnHoverAddFuel", AccessTools.Method(typeof(Smelter), "OnHoverAddFuel"), null, nameof(FillHint));
            Patch(h, "CookingStation.GetHoverText", AccessTools.Method(typeof(CookingStation), "GetHoverText"), null, nameof(FillHint));
            Patch(h, "CookingStation.OnHoverFuelSwitch", AccessTools.Method(typeof(CookingStation), "OnHoverFuelSwitch"), null, nameof(FillHint));
            Patch(h, "Fireplace.GetHoverText", AccessTools.Method(typeof(Fireplace), "GetHoverText"), null, nameof(FillHint));
            Patch(h, "ShieldGenerator.OnHoverAddFuel", AccessTools.Method(typeof(ShieldGenerator), "OnHoverAddFuel"), null, nameof(FillHint));
            Patch(h, "Turret.GetHoverText", AccessTools.Method(typeof(Turret), "GetHoverText"), null, nameof(FillHint));
            Patch(h, "CookingStation.Awake", AccessTools.Method(typeof(CookingStation), "Awake"), null, nameof(Register));
            Patch(h, "Fermenter.Awake", AccessTools.Method(typeof(Fermenter), "Awake"), null, nameof(Register));
            Patch(h, "Fireplace.Start", AccessTools.Method(typeof(Fireplace), "Start"), null, nameof(Register));
            Patch(h, "ShieldGenerator.Start", AccessTools.Method(typeof(ShieldGenerator), "Start"), null, nameof(Register));
            Patch(h, "Turret.Awake", AccessTools.Method(typeof(Turret), "Awake"), null, nameof(Register));
            Patch(h, "Player.Message", AccessTools.Method(typeof(Player), "Message"), nameof(QuietMessage), null);
        }

        private static void Patch(Harmony h, string label, MethodBase target, string prefix, string postfix)
        {
            Util.Patch(h, label, target, typeof(Machines), prefix, postfix, null);
        }

        private static void Register(MonoBehaviour __instance)
        {
            ZNetView nview = Util.NView(__instance);
            if (nview == null || !nview.IsValid()) return;
            // Fermenters go into the cooking set and fires into their own set. Shield generators
            // and turrets share the Smelters set that AutoTick walks.
            if (__instance is CookingStation || __instance is Fermenter) Registry.Cooking.Add(__instance);
            else if (__instance is Fireplace) Registry.Fires.Add(__instance);
            else if (__instance is ShieldGenerator || __instance is Turret) Registry.Smelters.Add(__instance);
            Groups.RegisterRpc(nview);
        }

        /// <summary>
        /// A Harmony prefix that returns false skips Player.Message, so messages are dropped while
        /// _quiet is set.
        /// </summary>
        private static bool QuietMessage() => !_quiet;

        /// <summary>Adds the fill hint to a machine's hover text, and the open order with
        /// its item on smelters, shield generators and turrets.</summary>
        private static void FillHint(MonoBehaviour __instance, ref string __result)
        {
            try
            {
                if (!Plugin.ModEnabled.Value || !Plugin.PullForSmelters.Value || string.IsNullOrEmpty(__result)) return;
                // Fires that can't be refilled or never run out get no hint.
                if (__instance is Fireplace fp && (!fp.m_canRefill || fp.m_infiniteFuel)) return;
                if (Groups.Of(__instance).Count == 0) return;
                // The hint is localized once and then reused for every hover.
                if (_hintText == null)
                    _hintText = GroupMenu.Localize("[<color=yellow><b>Shift + $KEY_Use</b></color>] Fill from chests");
                __result = __result + "\n" + _hintText;
                if (__instance is Smelter || __instance is ShieldGenerator || __instance is Turret)
                {
                    ZNetView nview = Util.NView(__instance);
                    int left = OrderLeft(nview);
                    if (left > 0)
                    {
                        ItemDrop picked = Picked(nview);
                        __result = __result + $"\nOrdered from chests: {left} more"
                            + (picked != null ? " " + GroupMenu.Localize(picked.m_itemData.m_shared.m_name) : "");
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A missing method or a throwing call reads as 0. For queue size and fuel this means an
        /// empty machine.
        /// </summary>
        internal static int Invoke(MethodInfo m, object target, params object[] args)
        {
            try { return m != null ? Convert.ToInt32(m.Invoke(target, args)) : 0; }
            catch { return 0; }
        }

        internal static float InvokeF(MethodInfo m, object target)
        {
            try { return m != null ? Convert.ToSingle(m.Invoke(target, null)) : 0f; }
            catch { return 0f; }
        }

        /// <summary>
        /// A missing method or a throwing call reads as false, so an add counts as refused and a
        /// done check as nothing done.
        /// </summary>
        private static bool InvokeB(MethodInfo m, object target, params object[] args)
        {
            try { return m != null && (bool)m.Invoke(target, args); }
            catch { return false; }
        }

        /// <summary>How many of the given item type are in your bag.</summary>
        private static int Carried(Player p, IEnumerable<string> names)
        {
            int n = 0;
            foreach (string name in names)
                n += p.GetInventory().CountItems(name);
            return n;
        }

        private static bool CarriesAny(Player p, IEnumerable<string> names)
        {
            foreach (string name in names)
                if (p.GetInventory().HaveItem(name)) return true;
            return false;
        }

        /// <summary>How many items to pull: in fill mode the room minus what you already
        /// carry, otherwise one item if you carry none.</summary>
        private static int Want(bool fill, int space, int carried)
        {
            // For example, a fill with room 10 while carrying 3 pulls 7. A plain use pulls 1 only
            // when none is carried. A negative result from carrying more than the room pulls
            // nothing.
            return fill ? space - carried : (carried <= 0 ? 1 : 0);
        }

        /// <summary>Pulls up to count items of the given names, in order, from the chests
        /// in the machine's groups into your bag. Returns the combined ticket, or null if
        /// nothing could move.</summary>
        private static PullTicket PullUpTo(Player p, Component machine, IList<string> names, int count, bool quiet)
        {
            // Zero or negative counts, and machines without a group, pull nothing and return null.
            if (count <= 0) return null;
            HashSet<string> groups = Groups.Of(machine);
            if (groups.Count == 0) return null;
            Vector3 origin = machine.transform.position;
            PullTicket all = null;
            string lastMsg = null;
            int left = count;
            foreach (string name in names)
            {
                if (left <= 0) break;
                int store = Chests.Count(origin, groups, name);
                if (store <= 0) continue;
                int take = Mathf.Min(left, store);
                int added = TryPull(p, name, take, origin, groups, ref all, ref lastMsg);
                // A pull of the full amount moved nothing. This retries once with the summed
                // Chests.Spare of the group's ready chests, but only when that sum is positive and
                // smaller than take. A single-item pull is never retried.
                if (added == 0 && take > 1)
                {
                    int readySpare = Chests.Fresh(origin, groups)
                        .Where(Ownership.IsReady)
                        .Sum(c => Chests.Spare(c, name));
                    if (readySpare > 0 && readySpare < take)
                        added = TryPull(p, name, readySpare, origin, groups, ref all, ref lastMsg);
                }
                left -= added;
            }
            // The chest message is shown only when nothing moved at all, and never in quiet mode.
            if (all == null && lastMsg != null && !quiet)
                p.Message(MessageHud.MessageType.Center, lastMsg);
            if (all == null && lastMsg == null && !quiet && Plugin.LogTransfers.Value)
            {
                // Say why nothing was pulled
                try { Plugin.Log.LogInfo($"[Machine] {Util.At(machine)} [{Groups.Display(Util.NView(machine))}]: nothing to pull. {Chests.WhyNothing(origin, groups, names)}"); }
                catch (Exception e) { Plugin.Log.LogWarning($"[Machine] nothing to pull (no details: {e.Message})"); }
            }
            return all;
        }

        private static int TryPull(Player p, string name, int amount, Vector3 origin, HashSet<string> groups,
            ref PullTicket all, ref string lastMsg)
        {
            int carried = p.GetInventory().CountItems(name);
            // PullMissing is given the total the bag should end up holding (carried + amount), not
            // the amount to add. Passing only amount would pull nothing when the player already
            // carries that many.
            if (!Transfer.PullMissing(p, new Dictionary<string, int> { { name, carried + amount } }, origin,
                groups, out string msg, out PullTicket ticket, null))
            {
                lastMsg = msg;
                return 0;
            }
            if (ticket != null)
            {
                if (all == null) all = ticket;
                else all.Merge(ticket);
            }
            return amount;
        }

        /// <summary>Runs the machine's native single-item transfer repeatedly, shift-E
        /// style, with machine re-entry guard. Stops early when it refuses (source
        /// empty).</summary>
        private static int Repeat(int times, Func<bool> addOne)
        {
            int added = 0;
            _reentry++;
            _quiet = true;
            try
            {
                // MaxFillSteps caps the loop even when times is larger.
                for (int i = 0; i < times && i < MaxFillSteps; i++)
                {
                    if (!addOne()) break;
                    added++;
                }
            }
            finally { _quiet = false; _reentry--; }
            return added;
        }

        private static void Finish(Player p, PullTicket ticket, string why)
        {
            try { Transfer.ReturnLeftovers(p, ticket, why); }
            catch (Exception e) { Plugin.Log.LogError($"Returning items failed: {e}"); }
        }

        /// <summary>Logs one machine use: the slot, the switch, the mode and how many
        /// items were added after the first.</summary>
        private static void LogUse(Component machine, object sw, string slot, FillState st, bool result, int more)
        {
            if (!Plugin.LogTransfers.Value || machine == null) return;
            string switchName = sw as Component != null ? ((Component)sw).name : "?";
            Plugin.Log.LogInfo($"[Machine] {machine.name.Replace("(Clone)", "")} {slot} (switch '{switchName}'): {(st != null && st.Fill ? "Shift+E" : "E")}, first add {(result ? "ok" : "refused")}, then {more} more");
        }

        private static List<string> OreNames(Smelter s)
        {
            var list = new List<string>();
            foreach (var c in s.m_conversion)
            {
                if (c == null || c.m_from == null) continue;
                string n = c.m_from.m_itemData.m_shared.m_name;
                // Fine wood or round log entries that turn into coal are left out, so those woods
                // are never pulled as ore.
                if (n == FineWoodName || n == CoreWoodName)
                    if (c.m_to != null && c.m_to.m_itemData.m_shared.m_name == CoalName) continue;
                list.Add(n);
            }
            return list;
        }

        private static List<string> CookNames(CookingStation c)
        {
            var list = new List<string>();
            foreach (var ic in c.m_conversion)
                if (ic != null && ic.m_from != null) list.Add(ic.m_from.m_itemData.m_shared.m_name);
            return list;
        }

        private static List<string> ShieldFuelNames(ShieldGenerator s)
        {
            var list = new List<string>();
            foreach (var f in s.m_fuelItems)
                if (f != null) list.Add(f.m_itemData.m_shared.m_name);
            return list;
        }

        /// <summary>Turret ammo types: the loaded type when loaded (refill only that),
        /// else the first allowed type that the group's chests hold.</summary>
        private static List<string> TurretAmmoNames(Turret t)
        {
            var list = new List<string>();
            // A loaded turret refills only its loaded type. If that type's prefab can't be found,
            // the list stays empty and nothing is pulled.
            if (t.GetAmmo() > 0)
            {
                GameObject ammoPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(t.GetAmmoType()) : null;
                ItemDrop ammoDrop = ammoPrefab != null ? ammoPrefab.GetComponent<ItemDrop>() : null;
                if (ammoDrop != null) list.Add(ammoDrop.m_itemData.m_shared.m_name);
                return list;
            }
            HashSet<string> groups = Groups.Of(t);
            foreach (var a in t.m_allowedAmmo)
            {
                if (a.m_ammo == null) continue;
                string n = a.m_ammo.m_itemData.m_shared.m_name;
                // Only the first allowed type that the group's chests hold is taken. The break
                // keeps mixed types out of a single refill.
                if (groups.Count > 0 && Chests.Count(t.transform.position, groups, n) > 0)
                {
                    list.Add(n);
                    break;
                }
            }
            return list;
        }

        private static List<string> One(ItemDrop item)
        {
            var list = new List<string>();
            if (item != null) list.Add(item.m_itemData.m_shared.m_name);
            return list;
        }

        private static int CookFreeSlots(CookingStation c)
        {
            // While a done item sits on the station it reports no room, so nothing is pulled until
            // that item is taken off.
            if (InvokeB(CookHaveDone, c)) return 0;
            ZNetView nview = Util.NView(c);
            if (nview == null || !nview.IsValid() || c.m_slots == null) return 0;
            int free = 0;
            for (int i = 0; i < c.m_slots.Length; i++)
                if ((nview.GetZDO().GetString("slot" + i) ?? "") == "") free++;
            return free;
        }

        private static readonly Slot FireSlot = new Slot
        {
            Label = "Fire fuel",
            Names = m => One(((Fireplace)m).m_fuelItem),
            Space = m =>
            {
                var fp = (Fireplace)m;
                ZNetView nview = Util.NView(fp);
                if (!fp.m_canRefill || fp.m_infiniteFuel || nview == null || !nview.IsValid()) return 0;
                // Whole free units only: the maximum is floored and the current fuel is rounded
                // up. For example, m_maxFuel 10 and fuel 3.2 give 10 - 4 = 6, so a fill never goes
                // past the maximum.
                return Mathf.FloorToInt(fp.m_maxFuel) - Mathf.CeilToInt(nview.GetZDO().GetFloat(ZDOVars.s_fuel));
            },
            AddOne = (m, sw, user) => ((Fireplace)m).Interact(user, false, true),
        };

        /// <summary>
        /// Keyed by the patched method, so the shared SlotPrefix and SlotPostfix find their slot
        /// through __originalMethod.
        /// </summary>
        private static readonly Dictionary<MethodBase, Slot> Slots = new Dictionary<MethodBase, Slot>();

        private static void AddSlot(Harmony h, string label, MethodInfo target, Slot slot)
        {
            // A method that doesn't exist in this game version only logs a warning. That slot is
            // never patched.
            if (target == null)
            {
                Plugin.Log.LogWarning($"{label} not found in this game version; that feature is off.");
                return;
            }
            slot.Label = label;
            Slots[target] = slot;
            Patch(h, label, target, nameof(SlotPrefix), nameof(SlotPostfix));
        }

        private static void ApplySlots(Harmony h)
        {
            AddSlot(h, "Smelter ore", SmelterOnAddOre, new Slot
            {
                Names = m => OreNames((Smelter)m),
                Space = m => ((Smelter)m).m_maxOre - Invoke(SmelterQueueSize, m),
                AddOne = (m, sw, user) => InvokeB(SmelterOnAddOre, m, sw, user, null),
            });
            AddSlot(h, "Smelter fuel", SmelterOnAddFuel, new Slot
            {
                Names = m => One(((Smelter)m).m_fuelItem),
                Space = m => ((Smelter)m).m_maxFuel - Mathf.CeilToInt(InvokeF(SmelterGetFuel, m)),
                AddOne = (m, sw, user) => InvokeB(SmelterOnAddFuel, m, sw, user, null),
            });
            // The food AddOne checks the free slots again before every add, so a repeated fill
            // stops as soon as the station is full.
            AddSlot(h, "Cooking station food", CookOnAddFood, new Slot
            {
                Names = m => CookNames((CookingStation)m),
                Space = m => CookFreeSlots((CookingStation)m),
                AddOne = (m, sw, user) => CookFreeSlots((CookingStation)m) > 0
                    && InvokeB(CookOnAddFood, m, sw, user, null),
            });
            AddSlot(h, "Cooking station fuel", CookOnAddFuel, new Slot
            {
                Names = m => One(((CookingStation)m).m_fuelItem),
                Space = m => ((CookingStation)m).m_maxFuel - Mathf.CeilToInt(InvokeF(CookGetFuel, m)),
                AddOne = (m, sw, user) => InvokeB(CookOnAddFuel, m, sw, user, null),
            });
            AddSlot(h, "Ballista ammo", TurretUseItem, new Slot
            {
                Names = m => TurretAmmoNames((Turret)m),
                Space = m => ((Turret)m).m_maxAmmo - ((Turret)m).GetAmmo(),
                AddOne = (m, sw, user) => ((Turret)m).UseItem(user, null),
            });
            AddSlot(h, "Shield generator fuel", ShieldOnAddFuel, new Slot
            {
                Names = m => ShieldFuelNames((ShieldGenerator)m),
                Space = m => ((ShieldGenerator)m).m_maxFuel - Mathf.CeilToInt(InvokeF(ShieldGetFuel, m)),
                AddOne = (m, sw, user) => InvokeB(ShieldOnAddFuel, m, sw, user, null),
            });
        }

        private static FillState Begin(Component machine, Humanoid user, bool fill, Slot slot)
        {
            var st = new FillState { Fill = fill };
            try
            {
                // When the pull is off or the user isn't the local player, the state keeps Space 0
                // and no ticket.
                if (!Enabled(user, out Player p)) return st;
                int space = slot.Space(machine);
                st.Space = space;
                if (space <= 0) return st; // nothing left to add; don't pull items in for nothing
                List<string> names = slot.Names(machine);
                if (names == null || names.Count == 0) return st;
                // Count what you already carry.
                st.Ticket = PullUpTo(p, machine, names, Want(fill, space, Carried(p, names)), false);
            }
            catch (Exception e) { Plugin.Log.LogError($"{slot.Label} pull: {e}"); }
            return st;
        }

        /// <summary>Shift-E: the call the game just did was one add; repeat it to fill the
        /// machine, for as many more as can still be added after the first. Then put
        /// leftovers back.</summary>
        private static void End(Component machine, object sw, Humanoid user, bool result, FillState st, Slot slot)
        {
            // The repeated AddOne calls come back through this same postfix. _reentry makes them
            // return here, so they neither start another fill nor hand back leftovers in the
            // middle of the loop.
            if (_reentry > 0 || !(user is Player p) || p != Player.m_localPlayer || st == null) return;
            int more = 0;
            try
            {
                if (result && st.Fill && Plugin.PullForSmelters.Value)
                {
                    // The game's own call has already added one item, so only Space - 1 more are
                    // tried. For example, with room for 10 the first add is followed by at most 9
                    // repeats. When the use was disabled Space stays 0, the count is -1 and
                    // nothing more is added.
                    var names = slot.Names(machine);
                    // Only while they still carry one (a pull can give them too few to fill)
                    more = Repeat(st.Space - 1, () => CarriesAny(p, names) && slot.AddOne(machine, sw, user));
                }
            }
            catch (Exception e) { Plugin.Log.LogError($"{slot.Label} fill: {e}"); }
            LogUse(machine, sw, slot.Label, st, result, more);
            // Runs after every use, fill or not, to send unused pulled items back to the chests.
            Finish(p, st.Ticket, slot.Label + " didn't take it all");
        }

        /// <summary>Shared prefix for every per-item slot: pulls from chests when the switch
        /// is used without an item in hand, in fill mode while shift is held.</summary>
        private static void SlotPrefix(Component __instance, MethodBase __originalMethod, Humanoid user,
            ItemDrop.ItemData item, ref FillState __state)
        {
            __state = null;
            if (!Slots.TryGetValue(__originalMethod, out Slot slot)) return;
            // Fill mode needs an empty hand, no machine-started call in progress, and the fill
            // button held.
            bool fill = item == null && _reentry == 0 && FillHeld();
            // A use with an item in hand pulls nothing. It still gets a FillState without a
            // ticket, so the postfix runs as usual.
            __state = item == null ? Begin(__instance, user, fill, slot) : new FillState { Fill = false };
        }

        private static void SlotPostfix(Component __instance, MethodBase __originalMethod, object[] __args,
            Humanoid user, bool __result, FillState __state)
        {
            if (!Slots.TryGetValue(__originalMethod, out Slot slot)) return;
            // The first argument of each slot method is taken as the switch that was used. It is
            // passed on to the repeated adds and the log.
            End(__instance, __args.Length > 0 ? __args[0] : null, user, __result, __state, slot);
        }

        /// <summary>True while the fill button (AltPlace) is held. Prefers ZInput, falls
        /// back to the shift keys if that method is missing.</summary>
        public static bool FillHeld()
        {
            try
            {
                // Either the keyboard or the joystick AltPlace button counts as held. If
                // ZInput.GetButton is missing or throws, the shift keys are checked instead.
                if (ZInputGetButton != null)
                    return (bool)ZInputGetButton.Invoke(null, new object[] { "AltPlace" })
                        || (bool)ZInputGetButton.Invoke(null, new object[] { "JoyAltPlace" });
            }
            catch { }
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        private static readonly MethodInfo ZInputGetButton = AccessTools.Method(
            AccessTools.TypeByName("ZInput"), "GetButton", new[] { typeof(string) });

        private static bool Enabled(Humanoid user, out Player player)
        {
            player = user as Player;
            return _reentry == 0 && Plugin.ModEnabled.Value && Plugin.PullForSmelters.Value
                && player != null && player == Player.m_localPlayer;
        }

        // ---------------- Fermenter ----------------

        private static void FermenterPrefix(Fermenter __instance, Humanoid user, bool hold, ref PullTicket __state)
        {
            __state = null;
            try
            {
                if (hold || !Enabled(user, out Player p)) return;
                object status = FermenterStatus?.Invoke(__instance, null);
                // The status is compared by its string form, "Empty". Any other state, or a
                // missing GetStatus method, pulls nothing.
                if (status == null || status.ToString() != "Empty") return;
                var names = new List<string>();
                foreach (var c in __instance.m_conversion)
                    if (c != null && c.m_from != null) names.Add(c.m_from.m_itemData.m_shared.m_name);
                // Nothing is pulled when the bag already holds an item the fermenter takes, so the
                // game uses the carried one.
                if (CarriesAny(p, names)) return; // already carrying something it takes
                __state = PullUpTo(p, __instance, names, 1, false);
            }
            catch (Exception e) { Plugin.Log.LogError($"Fermenter pull: {e}"); }
        }

        private static void FermenterPostfix(Humanoid user, PullTicket __state)
        {
            // Machine-started calls return here without handing items back, so the outer call
            // keeps its ticket.
            if (_reentry > 0 || !(user is Player p)) return;
            Finish(p, __state, "Fermenter didn't take it");
        }

        // ---------------- Fire pit / torch ----------------

        private static void FirePrefix(Fireplace __instance, Humanoid user, bool hold, bool alt, ref FillState __state)
        {
            // Fill mode only on an alt use that is not a hold, and never inside a machine-started
            // call.
            bool fill = alt && !hold && _reentry == 0;
            __state = new FillState { Fill = fill };
            try
            {
                ZNetView nview = Util.NView(__instance);
                // A plain use on a lit fire that can be turned off returns here with no ticket and
                // no pull. The catch below likewise leaves the no-ticket state.
                if (nview == null || !nview.IsValid()) return;
                // A plain use on a lit fire that can be turned off switches it off
                if (__instance.m_canTurnOff && !hold && !alt && nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f) return;
            }
            catch { return; }
            __state = Begin(__instance, user, fill, FireSlot);
        }

        private static void FirePostfix(Fireplace __instance, Humanoid user, bool __result, FillState __state)
        {
            End(__instance, null, user, __result, __state, FireSlot);
        }

        // ---------------- Cooking station / smelter / furnace ----------------

        private static List<string> ForOrder(ZNetView nview, List<string> names)
        {
            // The pick is stored as the stable hash of the item name, and 0 means no pick. A pick
            // that matches none of the names falls back to the full list.
            int pick = Groups.GetInt(nview, Groups.PickKey);
            if (pick == 0) return names;
            // The first name whose stable hash equals the pick becomes the only name the order may
            // pull.
            foreach (string n in names)
                if (StringExtensionMethods.GetStableHashCode(n) == pick)
                    return new List<string> { n };
            return names; // picked type isn't valid here, fall back
        }

        /// <summary>Ammo names for a turret order: the picked type, or nothing while the
        /// turret still holds another type; without a valid pick, the usual refill
        /// list.</summary>
        private static List<string> TurretOrderNames(Turret t, ZNetView nview)
        {
            int pick = Groups.GetInt(nview, Groups.PickKey);
            if (pick == 0) return TurretAmmoNames(t);
            string picked = null;
            foreach (var a in t.m_allowedAmmo)
            {
                if (a.m_ammo != null && StringExtensionMethods.GetStableHashCode(a.m_ammo.m_itemData.m_shared.m_name) == pick)
                    picked = a.m_ammo.m_itemData.m_shared.m_name;
            }
            if (picked == null) return TurretAmmoNames(t); // invalid pick, fall back
            if (t.GetAmmo() > 0)
            {
                var loaded = TurretAmmoNames(t); // returns the loaded type
                // The turret still holds another ammo type, so the empty list makes AutoFeed add
                // nothing. The order waits until that ammo is used up.
                if (loaded.Count > 0 && loaded[0] != picked) return new List<string>();
                return new List<string> { picked };
            }
            return new List<string> { picked };
        }

        /// <summary>Pulls up to space items and feeds them to the machine one at a time;
        /// what it doesn't take goes back. Returns the number added so orders can count
        /// down.</summary>
        private static int AutoFeed(Player p, Component machine, List<string> names, int space,
            Func<ItemDrop.ItemData, bool> addOne, string slot)
        {
            if (space <= 0 || names.Count == 0) return 0;
            PullTicket ticket = PullUpTo(p, machine, names, space, true);
            if (ticket == null || !ticket.MovedAnything) return 0;
            var byName = new Dictionary<string, int>();
            foreach (Transfer.Move m in ticket.Moves)
            {
                string n = m.Item.m_shared.m_name;
                byName[n] = (byName.TryGetValue(n, out int v) ? v : 0) + m.Amount;
            }
            int added = 0;
            _reentry++;
            // Keeps the game from showing a message for every single item added.
            _quiet = true;
            try
            {
                bool stop = false;
                foreach (KeyValuePair<string, int> kv in byName)
                {
                    // The loop header raises added only after a body that did not break, so added
                    // counts successful adds across all names. It is capped by space and by
                    // MaxFillSteps together.
                    for (int i = 0; i < kv.Value && !stop && added < space && added < MaxFillSteps; added++, i++)
                    {
                        // The item is looked up by name on every step because each add can use up
                        // or replace the stack.
                        ItemDrop.ItemData item = p.GetInventory().GetItem(kv.Key);
                        if (item == null || !addOne(item)) { stop = true; break; }
                    }
                    if (stop) break;
                }
            }
            finally { _quiet = false; _reentry--; }
            if (Plugin.LogTransfers.Value)
                Plugin.Log.LogInfo($"[Machine] Keep filled: {machine.name.Replace("(Clone)", "")} {slot}, added {added}");
            Finish(p, ticket, "Keep filled: machine didn't take it all");
            return added;
        }

        /// <summary>Once a second, drops the done food of cooking stations flagged for it
        /// onto the ground in front of them. Only the station's owner can do this.</summary>
        public static void DropTick()
        {
            // Runs at most once per DropEverySeconds, no matter how often it is called.
            if (Time.time < _nextDrop) return;
            _nextDrop = Time.time + DropEverySeconds;
            if (Player.m_localPlayer == null || !Plugin.ModEnabled.Value) return;
            // Destroyed stations compare equal to null in Unity and are dropped before the loop.
            Registry.Cooking.RemoveWhere(x => x == null);
            foreach (MonoBehaviour mb in Registry.Cooking)
            {
                if (!(mb is CookingStation cook)) continue;
                try
                {
                    ZNetView nview = Util.NView(cook);
                    if (nview == null || !nview.IsValid()) continue;
                    if (Groups.GetInt(nview, Groups.DropFoodKey) == 0) continue;
                    if (!InvokeB(CookHaveDone, cook)) continue; // not done (yet): nothing to move
                    // Only the owner's client can remove done items. The note for other clients is
                    // logged at most once a minute per station.
                    if (!nview.IsOwner())
                    {
                        if (Plugin.LogTransfers.Value)
                        {
                            if (!DropWaitNoted.TryGetValue(cook, out float noted) || Time.time - noted > 60f)
                            {
                                DropWaitNoted[cook] = Time.time;
                                Plugin.Log.LogInfo($"[Machine] {Util.At(cook)}: food is done, left for {Chests.PlayerName(nview.GetZDO().GetOwner())} (that game controls it)");
                            }
                        }
                        continue; // only the owner's client can move a done item
                    }
                    // Drop it on the ground in front of the station
                    Vector3 groundSpot = cook.transform.position + cook.transform.forward * 1.5f;
                    // At most one drop per slot per tick, even if HaveDoneItem keeps reporting
                    // food.
                    int maxSteps = cook.m_slots != null ? cook.m_slots.Length : 0;
                    int dropped = 0;
                    for (int guard = 0; guard < maxSteps && InvokeB(CookHaveDone, cook); guard++)
                    {
                        // Each RPC removes one done item and drops it at groundSpot, 1.5 units in
                        // front of the station.
                        nview.InvokeRPC("RPC_RemoveDoneItem", groundSpot, 1);
                        dropped++;
                    }
                    if (Plugin.LogTransfers.Value)
                    {
                        if (!InvokeB(CookHaveDone, cook))
                            Plugin.Log.LogInfo($"[Machine] {Util.At(cook)}: Drop food when done: dropped {dropped}");
                        else if (!DropWaitNoted.TryGetValue(cook, out float noted) || Time.time - noted > 60f)
                        {
                            DropWaitNoted[cook] = Time.time;
                            Plugin.Log.LogInfo($"[Machine] {Util.At(cook)}: Drop food when done: tried {dropped}, food still on it");
                        }
                    }
                }
                catch (Exception e) { Plugin.Log.LogError($"Drop food ({cook?.name}): {e.Message}"); }
            }
        }

        /// <summary>True for pieces that keep-filled can feed: those with a Smelter,
        /// ShieldGenerator or Turret.</summary>
        public static bool CanKeepFilled(ZNetView nview)
        {
            if (nview == null) return false;
            // Inactive children count too, so a piece whose machine component is disabled still
            // qualifies.
            return nview.GetComponentInChildren<Smelter>(true) != null
                || nview.GetComponentInChildren<ShieldGenerator>(true) != null
                || nview.GetComponentInChildren<Turret>(true) != null;
        }

        // ---------------- Keep filled ----------------

        private static float _nextAuto;
        private static float _nextDrop;
        /// <summary>1 second cadence for dropping done food.</summary>
        private const float DropEverySeconds = 1f;
        /// <summary>Last time the "done but not ours" note was logged, per station, so it
        /// isn't repeated every second.</summary>
        private static readonly Dictionary<CookingStation, float> DropWaitNoted = new Dictionary<CookingStation, float>();
        /// <summary>5 seconds cadence for keep-filled and orders.</summary>
        private const float AutoEverySeconds = 5f;

        /// <summary>Every 5 seconds, tops up the smelters, shield generators and turrets
        /// this client owns that are kept filled or have an order, unless the player is
        /// dead, teleporting or at the inventory.</summary>
        public static void AutoTick()
        {
            // The next tick time is set before the early returns, so a skipped tick still waits
            // the full 5 seconds.
            if (Time.time < _nextAuto) return;
            _nextAuto = Time.time + AutoEverySeconds;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Destroyed entries compare equal to null in Unity. They are cleared before the dead,
            // teleporting and inventory checks, so the set is cleaned even on paused ticks.
            Registry.Smelters.RemoveWhere(x => x == null);
            if (p.IsDead() || p.IsTeleporting() || InventoryGui.IsVisible()) return;
            if (!Plugin.ModEnabled.Value || !Plugin.PullForSmelters.Value) return;
            if (_reentry > 0) return;
            // Iterates over a copy, so the registry may change while machines are fed.
            foreach (MonoBehaviour mb in Registry.Smelters.ToList())
            {
                try
                {
                    ZNetView nview = Util.NView(mb);
                    // Only the client that owns the piece feeds it, so two clients never top up
                    // the same machine.
                    if (nview == null || !nview.IsValid() || !nview.IsOwner()) continue;
                    bool keep = Groups.AutoFill(nview);
                    int order = Groups.GetInt(nview, Groups.OrderKey); // one-shot order, counts down to zero
                    if (!keep && order <= 0) continue;
                    if (Groups.Of(mb).Count == 0) continue;
                    if (mb is Smelter s) AutoSmelter(p, s, nview, keep, order);
                    else if (mb is ShieldGenerator sg && sg.m_addFuelSwitch != null)
                    {
                        int space = sg.m_maxFuel - Mathf.CeilToInt(InvokeF(ShieldGetFuel, sg));
                        // An order never feeds past its remaining amount or past the free room.
                        // Ordered then counts down by what was actually added.
                        if (order > 0) Ordered(nview, order, AutoFeed(p, sg, ForOrder(nview, ShieldFuelNames(sg)), Mathf.Min(space, order), it => InvokeB(ShieldOnAddFuel, sg, sg.m_addFuelSwitch, p, it), "fuel (order)"));
                        else AutoFeed(p, sg, ShieldFuelNames(sg), space, it => InvokeB(ShieldOnAddFuel, sg, sg.m_addFuelSwitch, p, it), "fuel");
                    }
                    else if (mb is Turret t && t.m_maxAmmo > 0)
                    {
                        int space = t.m_maxAmmo - t.GetAmmo();
                        if (order > 0) Ordered(nview, order, AutoFeed(p, t, TurretOrderNames(t, nview), Mathf.Min(space, order), it => t.UseItem(p, it), "ammo (order)"));
                        else AutoFeed(p, t, TurretAmmoNames(t), space, it => t.UseItem(p, it), "ammo");
                    }
                }
                catch (Exception e) { Plugin.Log.LogError($"Keep filled ({mb?.name}): {e.Message}"); }
            }
        }

        private static void AutoSmelter(Player p, Smelter s, ZNetView nview, bool keep, int order)
        {
            List<string> ore = OreNames(s);
            bool oreReady = s.m_addOreSwitch != null && ore.Count > 0;
            bool woodReady = s.m_fuelItem != null && s.m_addWoodSwitch != null;
            if (oreReady)
            {
                int space = s.m_maxOre - Invoke(SmelterQueueSize, s);
                // order is reassigned here, so the fuel step below sees what is left of the order
                // after the ore was fed.
                if (order > 0) // one-shot: feed exactly the order amount, never past the queue
                {
                    int added = AutoFeed(p, s, ForOrder(nview, ore), Mathf.Min(space, order), it => InvokeB(SmelterOnAddOre, s, s.m_addOreSwitch, p, it), "ore (order)");
                    order = Ordered(nview, order, added);
                }
                else if (keep) AutoFeed(p, s, ore, space, it => InvokeB(SmelterOnAddOre, s, s.m_addOreSwitch, p, it), "ore");
            }
            if (woodReady)
            {
                var wood = new List<string> { s.m_fuelItem.m_itemData.m_shared.m_name };
                float fuel = InvokeF(SmelterGetFuel, s);
                int space = s.m_maxFuel - Mathf.CeilToInt(fuel);
                Func<ItemDrop.ItemData, bool> addWood = it => InvokeB(SmelterOnAddFuel, s, s.m_addWoodSwitch, p, it);
                // A fuel order runs only on a smelter without a usable ore slot. This matches
                // OrderChoices, which offers fuel only in that case.
                if (!oreReady && order > 0)
                {
                    int added = AutoFeed(p, s, ForOrder(nview, wood), Mathf.Min(space, order), addWood, "fuel (order)");
                    Ordered(nview, order, added);
                }
                else if (keep)
                {
                    AutoFeed(p, s, wood, space, addWood, "fuel");
                }
                else if (oreReady)
                {
                    // order-only mode: add the fuel the queued and ordered ore needs
                    if (order > 0 || Invoke(SmelterQueueSize, s) > 0)
                    {
                        // The fuel is meant to cover the queued ore plus the ore still ordered,
                        // minus the whole units already burning. For example, queue 3, order 2,
                        // m_fuelPerProduct 2 and fuel 4.6 give (3 + 2) * 2 - 4 = 6. A
                        // m_fuelPerProduct of 0 or less counts as 1.
                        int needFor = (Invoke(SmelterQueueSize, s) + Mathf.Max(0, order)) * Mathf.Max(1, s.m_fuelPerProduct) - Mathf.FloorToInt(fuel);
                        if (needFor > 0) AutoFeed(p, s, wood, Mathf.Min(space, needFor), addWood, "fuel (for order)");
                    }
                }
            }
        }

        /// <summary>Counts the one-shot order down by what was added and stores the rest.
        /// Returns the new order amount.</summary>
        private static int Ordered(ZNetView nview, int order, int added)
        {
            // Nothing added leaves the stored order unchanged and writes nothing.
            if (added <= 0) return order;
            int left = Mathf.Max(0, order - added);
            Groups.SetInt(nview, Groups.OrderKey, left);
            if (Plugin.LogTransfers.Value)
                Plugin.Log.LogInfo($"[Machine] Order: {left} left");
            return left;
        }

        public static void SetOrder(ZNetView nview, int amount)
        {
            Groups.SetInt(nview, Groups.OrderKey, Mathf.Max(0, amount));
            // Setting the next tick time to 0 lets the very next AutoTick call run at once.
            _nextAuto = 0f; // start the order on the next tick
        }

        public static int OrderLeft(ZNetView nview) => Groups.GetInt(nview, Groups.OrderKey);

        /// <summary>The items an order can run on for this piece, without duplicates, in
        /// the game's own order.</summary>
        internal static List<ItemDrop> OrderChoices(ZNetView nview)
        {
            var list = new List<ItemDrop>();
            if (nview == null) return list;
            var seen = new HashSet<string>();
            void add(ItemDrop d)
            {
                // Names already seen are skipped, so a duplicate entry is offered only once, at
                // its first place.
                if (d != null && d.m_itemData != null && d.m_itemData.m_shared != null
                    && seen.Add(d.m_itemData.m_shared.m_name)) list.Add(d);
            }
            // A smelter with a usable ore slot offers only its ore. It offers fuel only when that
            // slot is missing.
            if (nview.GetComponentInChildren<Smelter>(true) is Smelter sm)
            {
                List<string> names = OreNames(sm);
                if (sm.m_addOreSwitch != null && names.Count > 0)
                {
                    foreach (Smelter.ItemConversion c in sm.m_conversion)
                    {
                        // Only entries that OreNames kept are offered, so wood-to-coal inputs are
                        // never choices.
                        if (c != null && c.m_from != null && names.Contains(c.m_from.m_itemData.m_shared.m_name))
                            add(c.m_from);
                    }
                }
                else if (sm.m_fuelItem != null && sm.m_addWoodSwitch != null) add(sm.m_fuelItem);
                return list;
            }
            if (nview.GetComponentInChildren<ShieldGenerator>(true) is ShieldGenerator sg)
            {
                foreach (ItemDrop f in sg.m_fuelItems) add(f);
                return list;
            }
            if (nview.GetComponentInChildren<Turret>(true) is Turret tu)
            {
                foreach (Turret.AmmoType a in tu.m_allowedAmmo) add(a.m_ammo);
            }
            return list;
        }

        internal static int PickHash(ItemDrop d) =>
            StringExtensionMethods.GetStableHashCode(d.m_itemData.m_shared.m_name);

        /// <summary>The item picked for this piece's order, by the same hash the pull
        /// restricts on; null when none is set or it isn't valid here.</summary>
        internal static ItemDrop Picked(ZNetView nview)
        {
            int pick = Groups.GetInt(nview, Groups.PickKey);
            if (pick == 0) return null;
            foreach (ItemDrop d in OrderChoices(nview))
                if (PickHash(d) == pick) return d;
            return null;
        }
    }
}
