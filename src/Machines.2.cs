/*
 * Pulls fuel, ore, food and ammo from containers in a machine's groups when the local player uses
 * a smelter, cooking station, fireplace, fermenter, shield generator or ballista, and feeds owned
 * machines on timers. Harmony prefixes on the add methods measure free room and pull enough items
 * into the player's inventory through PullUpTo and Transfer.PullMissing, handing a FillState or
 * PullTicket to the matching postfix. When fill mode was chosen and the game's first add
 * succeeded, the postfix calls the slot's AddOne again until the machine or the player runs out,
 * then Finish returns leftovers to the chests. The shared counter _reentry marks adds made by this
 * class, so nested calls into the patched methods neither pull again nor start another run, and
 * _quiet silences Player.Message while AutoFeed works. AutoTick and DropTick are throttled by
 * Time.time and walk the Registry sets filled by Register, topping up machines, working down a
 * stored order and dropping finished food.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CraftFromContainerGroups
{
    /// <summary>
    /// Smelter, charcoal kiln, cooking station and fireplace: pull fuel and ore/meat from the nearby chests when Shift+E-ing them.
    /// </summary>
    internal static class Machines
    {
        // Nesting depth of our own adds: no pulling while it is above 0.
        private static int _reentry;
        // True while we are topping up a machine: the extras we add must not talk (a whole "kept filled" run is one message, not 50).
        private static bool _quiet;
        /// <summary>
        /// Caps both the Repeat loop and the AutoFeed loop, so a Space of 150 still stops after 100
        /// adds.
        /// </summary>
        private const int MaxFillSteps = 100; // Never add more than this many at once, whatever anything else says.
        /// <summary>
        /// Built on first use in FillHint and reused afterwards, so localization runs once.
        /// </summary>
        private static string _hintText;
        /// <summary>
        /// Maps each patched add method to its Slot, so the shared SlotPrefix and SlotPostfix can
        /// tell through __originalMethod which machine slot they run for. AddSlot fills it only for
        /// methods that were found.
        /// </summary>
        private static readonly Dictionary<MethodBase, Slot> Slots = new Dictionary<MethodBase, Slot>();
        // Fermenter = wine/mead/cider rack: same Interact must stay local (manual adds only), but if it is Empty and we carry none of the base items, pull one from chests.

        private static readonly MethodInfo SmelterOnAddOre = AccessTools.Method(typeof(Smelter), "OnAddOre");
        /// <summary>
        /// Methods reached by reflection, looked up by name. Any of them may be null, and Invoke,
        /// InvokeF and InvokeB below then yield 0, 0f or false, so a missing method reads as no
        /// space or a refused add.
        /// </summary>
        private static readonly MethodInfo SmelterOnAddFuel = AccessTools.Method(typeof(Smelter), "OnAddFuel");
        private static readonly MethodInfo SmelterQueueSize = AccessTools.Method(typeof(Smelter), "GetQueueSize");
        private static readonly MethodInfo SmelterGetFuel = AccessTools.Method(typeof(Smelter), "GetFuel");
        private static readonly MethodInfo CookOnAddFood = AccessTools.Method(typeof(CookingStation), "OnAddFoodSwitch");
        private static readonly MethodInfo CookOnAddFuel = AccessTools.Method(typeof(CookingStation), "OnAddFuelSwitch");
        private static readonly MethodInfo CookHaveDone = AccessTools.Method(typeof(CookingStation), "HaveDoneItem");
        private static readonly MethodInfo CookFreeSlot = AccessTools.Method(typeof(CookingStation), "GetFreeSlot");
        private static readonly MethodInfo CookGetFuel = AccessTools.Method(typeof(CookingStation), "GetFuel");
        private static readonly MethodInfo FermenterStatus = AccessTools.Method(typeof(Fermenter), "GetStatus");
        private static readonly MethodInfo ShieldOnAddFuel = AccessTools.Method(typeof(ShieldGenerator), "OnAddFuel");
        private static readonly MethodInfo TurretUseItem = AccessTools.Method(typeof(Turret), "UseItem");
        private static readonly MethodInfo ShieldGetFuel = AccessTools.Method(typeof(ShieldGenerator), "GetFuel");
        /// <summary>
        /// Used only by FillHeld; when it is null, FillHeld reads the Shift keys directly.
        /// </summary>
        private static readonly MethodInfo ZInputGetButton = AccessTools.Method(AccessTools.TypeByName("ZInput"), "GetButton", new[] { typeof(string) });

        /// <summary>
        /// Names in the game's token form, compared against m_shared.m_name in OreNames to leave
        /// kiln wood out of the ore list.
        /// </summary>
        private const string FineWoodName = "$item_finewood";
        private const string CoreWoodName = "$item_roundlog";
        private const string CoalName = "$item_coal";

        // "Keep filled" and the repair order: check every few seconds.
        private const float AutoEverySeconds = 5f;
        /// <summary>
        /// Time.time before which AutoTick does nothing; SetOrder sets it to 0 so the next call
        /// runs at once.
        /// </summary>
        private static float _nextAuto;
        // The "drop finished food" machines: check once a second.
        private const float DropEverySeconds = 1f;
        /// <summary>
        /// Same throttle for DropTick.
        /// </summary>
        private static float _nextDrop;

        /// <summary>A fire slot: reached through the generic (Fireplace w, Humanoid user, bool hold, bool alt) signature, so it gets its own Fire* pair below.</summary>
        private static readonly Slot FireSlot = new Slot
        {
            Label = "Fire fuel",
            Names = m => One(((Fireplace)m).m_fuelItem),
            Space = m =>
            {
                // Room is the floor of the maximum minus the ceiling of the current fuel, so a
                // part-burned unit counts as whole: max 10, fuel 3.2 gives 10 - 4 = 6. Fires that
                // cannot be refilled, burn forever or lack a valid net view give 0, so Begin pulls
                // nothing for them.
                Fireplace f = (Fireplace)m;
                ZNetView nv = Util.NView(f);
                return f.m_canRefill && !f.m_infiniteFuel && nv != null && nv.IsValid()
                    ? Mathf.FloorToInt(f.m_maxFuel) - Mathf.CeilToInt(nv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f))
                    : 0;
            },
            AddOne = (m, sw, user) => ((Fireplace)m).Interact(user, false, true)
        };

        /// <summary>
        /// Installs every patch of this class on the given Harmony instance: the slot patches
        /// first, then the fermenter and fire interact pairs, the hover hints, the registration
        /// postfixes and the message filter.
        /// </summary>
        public static void Apply(Harmony h)
        {
            ApplySlots(h);
            P(h, "Fermenter.Interact", AccessTools.Method(typeof(Fermenter), "Interact"), "FermenterPrefix", "FermenterPostfix");
            P(h, "Fireplace.Interact", AccessTools.Method(typeof(Fireplace), "Interact"), "FirePrefix", "FirePostfix");
            // FillHint runs as a postfix on each hover method, appending to the text the game
            // already built.
            P(h, "Smelter.OnHoverAddOre", AccessTools.Method(typeof(Smelter), "OnHoverAddOre"), null, "FillHint");
            P(h, "Smelter.OnHoverAddFuel", AccessTools.Method(typeof(Smelter), "OnHoverAddFuel"), null, "FillHint");
            P(h, "CookingStation.GetHoverText", AccessTools.Method(typeof(CookingStation), "GetHoverText"), null, "FillHint");
            P(h, "CookingStation.OnHoverFuelSwitch", AccessTools.Method(typeof(CookingStation), "OnHoverFuelSwitch"), null, "FillHint");
            P(h, "Fireplace.GetHoverText", AccessTools.Method(typeof(Fireplace), "GetHoverText"), null, "FillHint");
            P(h, "ShieldGenerator.OnHoverAddFuel", AccessTools.Method(typeof(ShieldGenerator), "OnHoverAddFuel"), null, "FillHint");
            P(h, "Turret.GetHoverText", AccessTools.Method(typeof(Turret), "GetHoverText"), null, "FillHint");
            // Register runs after each machine's Awake or Start, so the Registry sets hold every
            // loaded machine the timed ticks need.
            P(h, "CookingStation.Awake", AccessTools.Method(typeof(CookingStation), "Awake"), null, "Register");
            P(h, "Fermenter.Awake", AccessTools.Method(typeof(Fermenter), "Awake"), null, "Register");
            P(h, "Fireplace.Start", AccessTools.Method(typeof(Fireplace), "Start"), null, "Register");
            P(h, "ShieldGenerator.Start", AccessTools.Method(typeof(ShieldGenerator), "Start"), null, "Register");
            P(h, "Turret.Awake", AccessTools.Method(typeof(Turret), "Awake"), null, "Register");
            // A prefix that returns false skips the game's Message, which is how _quiet hides
            // messages.
            P(h, "Player.Message", AccessTools.Method(typeof(Player), "Message"), "QuietMessage", null);
        }

        /// <summary>
        /// Every prefix and postfix named here is looked up on Machines by its name.
        /// </summary>
        private static void P(Harmony h, string label, MethodBase target, string prefix, string postfix)
        {
            Util.Patch(h, label, target, typeof(Machines), prefix, postfix);
        }

        /// <summary>Keeps track of the machine for the timed ticks and hooks up the group RPCs.</summary>
        private static void Register(MonoBehaviour __instance)
        {
            // Machines without a valid net view are skipped, since the group data and the RPCs are
            // bound to it.
            ZNetView nview = Util.NView(__instance);
            if (nview == null || !nview.IsValid())
                return;
            // Fermenters share the Cooking set with stations; DropTick casts each entry and skips
            // what is not a CookingStation.
            if (__instance is CookingStation || __instance is Fermenter)
                Registry.Cooking.Add(__instance);
            else if (__instance is Fireplace)
                Registry.Fires.Add(__instance);
            else if (__instance is ShieldGenerator || __instance is Turret)
                Registry.Smelters.Add(__instance);
            // Runs for each machine that got past the net view check, whichever set it joined.
            Groups.RegisterRpc(nview);
        }

        /// <summary>Swallows the player's messages while we are topping up a machine.</summary>
        private static bool QuietMessage()
        {
            // Returning false, while _quiet is set, stops the game's Message from running.
            return !_quiet;
        }

        /// <summary>Adds the "Fill from chests" hint, and what is left of an order, to the machine's hover text.</summary>
        private static void FillHint(MonoBehaviour __instance, ref string __result)
        {
            // Any error leaves __result as the game built it, so hovering never fails because of
            // the hint.
            try
            {
                // An empty or null result means the game shows nothing here, so nothing is
                // appended.
                if (!Plugin.ModEnabled.Value || !Plugin.PullForSmelters.Value || string.IsNullOrEmpty(__result))
                    return;
                Fireplace fp = __instance as Fireplace;
                // Fires that cannot be refilled or never run out get no hint, matching FireSlot's
                // Space of 0 for them.
                if (fp != null && (!fp.m_canRefill || fp.m_infiniteFuel))
                    return;
                if (Groups.Of(__instance).Count == 0)
                    return;   // Without a group to pull from, Shift+E is the game's own Add all.
                if (_hintText == null)
                    _hintText = GroupMenu.Localize("[<color=yellow><b>Shift + $KEY_Use</b></color>] Fill from chests");
                __result += "\n" + _hintText;
                // What is still ordered from the chests.
                if (__instance is Smelter || __instance is ShieldGenerator || __instance is Turret)
                {
                    // Only these machine kinds are fed from an order in AutoTick, so only they
                    // show what is left of it.
                    int want = OrderLeft(Util.NView(__instance));
                    if (want > 0)
                        __result += string.Format("\nOrdered from chests: {0} more", want);
                }
            }
            catch
            {
            }
        }

        /// <summary>"Alt-place" is held: fill-only, for the generic Smelter/CookingStation/Fireplace slots.</summary>
        public static bool FillHeld()
        {
            // If the reflected call throws, the keyboard check below decides instead.
            try
            {
                // Either the keyboard or the gamepad binding counts as held.
                if (ZInputGetButton != null)
                    return (bool)ZInputGetButton.Invoke(null, new object[] { "AltPlace" }) || (bool)ZInputGetButton.Invoke(null, new object[] { "JoyAltPlace" });
            }
            catch
            {
            }
            // Also the answer when ZInput was not found.
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        /// <summary>True when the local player may pull for a machine right now.</summary>
        private static bool Enabled(Humanoid user, out Player player)
        {
            // Only the local player pulls: other Humanoids, remote players and our own nested adds
            // (_reentry above 0) give false.
            player = user as Player;
            return _reentry == 0 && Plugin.ModEnabled.Value && Plugin.PullForSmelters.Value
                && player != null && player == Player.m_localPlayer;
        }

        /// <summary>
        /// Converts the reflected result to int; a null method or any exception gives 0.
        /// </summary>
        private static int Invoke(MethodInfo m, object target, params object[] args)
        {
            try { return m != null ? Convert.ToInt32(m.Invoke(target, args)) : 0; }
            catch { return 0; }
        }

        /// <summary>
        /// Float version of Invoke, for fuel levels; 0f on a null method or an exception.
        /// </summary>
        private static float InvokeF(MethodInfo m, object target)
        {
            try { return m != null ? Convert.ToSingle(m.Invoke(target, null)) : 0f; }
            catch { return 0f; }
        }

        /// <summary>
        /// Bool version for add methods and checks; false on a null method or an exception.
        /// </summary>
        private static bool InvokeB(MethodInfo m, object target, params object[] args)
        {
            try { return m != null && (bool)m.Invoke(target, args); }
            catch { return false; }
        }

        /// <summary>
        /// Sums the carried amount over all names: 3 copper ore and 2 tin ore give 5.
        /// </summary>
        private static int Carried(Player p, IEnumerable<string> names)
        {
            int n = 0;
            foreach (string name in names)
                n += p.GetInventory().CountItems(name);
            return n;
        }

        /// <summary>
        /// Stops at the first name found in the inventory.
        /// </summary>
        private static bool CarriesAny(Player p, IEnumerable<string> names)
        {
            foreach (string name in names)
                if (p.GetInventory().HaveItem(name))
                    return true;
            return false;
        }

        /// <summary>How many to put: as many as the machine can hold, or if it cannot (a ballista's 10), until you are carrying some.</summary>
        private static int Want(bool fill, int space, int carried)
        {
            // Fill mode wants room minus what is carried: room 10, carrying 4 pulls 6; carrying
            // more than the room gives a negative, which PullUpTo treats as nothing. A plain E
            // pulls one only when none is carried, so the game's single add has something to put
            // in.
            return fill ? space - carried : (carried <= 0 ? 1 : 0);
        }

        /// <summary>Pull up to `count` of `names` from the group chests near the machine, name by name, until the count is reached.</summary>
        private static PullTicket PullUpTo(Player p, Component machine, IList<string> names, int count, bool quiet)
        {
            // Nothing asked means no ticket; callers read null as nothing moved.
            if (count <= 0)
                return null;
            HashSet<string> groups = Groups.Of(machine);
            // No group to pull from: the game's Add all is all there is to say.
            if (groups.Count == 0)
                return null;
            // Chests are counted and pulled around the machine, not the player.
            Vector3 origin = machine.transform.position;
            // Collects the tickets of each successful pull, so one Finish call later returns every
            // leftover.
            PullTicket all = null;
            string lastMsg = null;
            int remaining = count;
            // Names are tried in order until the count is met: asking 10 with 6 copper and 8 tin
            // in the chests pulls 6 copper, then 4 tin.
            foreach (string name in names)
            {
                if (remaining <= 0)
                    break;
                int inChests = Chests.Count(origin, groups, name);
                if (inChests <= 0)
                    continue;
                int ask = Mathf.Min(remaining, inChests);
                int got = TryPull(p, name, ask, origin, groups, ref all, ref lastMsg);
                // When the full pull fails, it retries with the sum Chests.Spare gives over ready
                // fresh chests, but only when that is above 0 and below the first ask; anything
                // else would repeat the same request.
                if (got == 0 && ask > 1)
                {
                    // Not all of it could be pulled: retry with what the ready chests can spare.
                    int inPile = Chests.Fresh(origin, groups).Where(Ownership.IsReady).Sum((Container c) => Chests.Spare(c, name));
                    if (inPile > 0 && inPile < ask)
                        got = TryPull(p, name, inPile, origin, groups, ref all, ref lastMsg);
                }
                // Takes away the amount TryPull reports, which is the amount asked for.
                remaining -= got;
            }
            // The failure message shows on screen only when nothing at all moved and the caller is
            // not quiet, so AutoFeed never shows it.
            if (all == null && lastMsg != null && !quiet)
                p.Message(MessageHud.MessageType.Center, lastMsg);
            else if (all == null && lastMsg == null && !quiet && Plugin.LogTransfers.Value)
            {
                // Says what it found, so a log that says "nothing to pull" can be told from "nothing found".
                try { Plugin.Log.LogInfo("[Machine] " + Util.At(machine) + " [" + Groups.Display(Util.NView(machine)) + "]: nothing to pull. " + Chests.WhyNothing(origin, groups, names)); }
                catch (Exception e) { Plugin.Log.LogWarning("[Machine] nothing to pull (no details: " + e.Message + ")"); }
            }
            // Null when no pull succeeded.
            return all;
        }

        /// <summary>One Transfer.PullMissing call that raises the carried count of `name` by `amount`.</summary>
        private static int TryPull(Player p, string name, int amount, Vector3 origin, HashSet<string> groups, ref PullTicket all, ref string lastMsg)
        {
            // PullMissing takes the total to end up carrying, not an amount, so the carried count
            // is added: carrying 3 and wanting 5 more asks for 8.
            int carried = p.GetInventory().CountItems(name);
            if (!Transfer.PullMissing(p, new Dictionary<string, int> { { name, carried + amount } }, origin, groups, out string msg, out PullTicket t))
            {
                lastMsg = msg;
                // Kept for PullUpTo to show if no other name succeeds; tickets already merged stay
                // in place.
                return 0;
            }
            if (t != null)
            {
                if (all == null)
                    all = t;
                else
                    all.Merge(t);
            }
            // Reports the requested amount as pulled.
            return amount;
        }

        /// <summary>Run addOne up to `times` times (at most MaxFillSteps) under the _reentry guard; stops at the first refusal.</summary>
        private static int Repeat(int times, Func<bool> addOne)
        {
            // Counts accepted adds only; the first refusal ends the loop.
            int done = 0;
            // Raised while addOne runs, so the patched add methods it calls see a nested call:
            // Enabled gives false, SlotPrefix and FirePrefix start no fill and End does nothing.
            // The finally lowers it again even when addOne throws.
            _reentry++;
            try
            {
                for (int i = 0; i < times && i < MaxFillSteps; i++)
                {
                    if (!addOne())
                        break;
                    done++;
                }
            }
            finally
            {
                _reentry--;
            }
            return done;
        }

        /// <summary>
        /// Gives back what the machine did not take; errors are logged and swallowed so the patched
        /// game method still completes.
        /// </summary>
        private static void Finish(Player p, PullTicket ticket, string why)
        {
            try
            {
                Transfer.ReturnLeftovers(p, ticket, why);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("Returning items failed: {0}", e));
            }
        }

        /// <summary>
        /// Writes one log line per use when transfer logging is on.
        /// </summary>
        private static void LogUse(Component machine, object sw, string slot, FillState st, bool result, int more)
        {
            if (!Plugin.LogTransfers.Value || machine == null)
                return;
            // sw is the switch passed to the add method; "?" when it is not a Component, as with
            // fires, which pass null.
            string swName = sw as Component != null ? ((Component)sw).name : "?";
            Plugin.Log.LogInfo("[Machine] " + machine.name.Replace("(Clone)", "") + " " + slot + " (switch '" + swName + "'): " + (st != null && st.Fill ? "Shift+E" : "E") + ", first add " + (result ? "ok" : "refused") + ", then " + more + " more");
        }

        /// <summary>
        /// The input items of the smelter's conversions, the ore its AddOne takes.
        /// </summary>
        private static List<string> OreNames(Smelter s)
        {
            List<string> names = new List<string>();
            foreach (Smelter.ItemConversion c in s.m_conversion)
            {
                if (c == null || c.m_from == null)
                    continue;
                string name = c.m_from.m_itemData.m_shared.m_name;
                // Wood that burns into coal (the charcoal kiln) is not counted as ore.
                if ((name == FineWoodName || name == CoreWoodName) && c.m_to != null && c.m_to.m_itemData.m_shared.m_name == CoalName)
                    continue;
                names.Add(name);
            }
            return names;
        }

        /// <summary>
        /// Every conversion input of the station, with no filtering.
        /// </summary>
        private static List<string> CookNames(CookingStation c)
        {
            List<string> names = new List<string>();
            foreach (CookingStation.ItemConversion conv in c.m_conversion)
            {
                if (conv != null && conv.m_from != null)
                    names.Add(conv.m_from.m_itemData.m_shared.m_name);
            }
            return names;
        }

        /// <summary>The shield generator's fuel list, from m_fuelItems.</summary>
        private static List<string> ShieldFuelNames(ShieldGenerator s)
        {
            // Null entries in m_fuelItems are skipped.
            List<string> names = new List<string>();
            foreach (ItemDrop item in s.m_fuelItems)
            {
                if (item != null)
                    names.Add(item.m_itemData.m_shared.m_name);
            }
            return names;
        }

        /// <summary>
        /// With ammo loaded, only the loaded type is offered, found by prefab name from
        /// GetAmmoType. When empty, it offers the first allowed ammo that chests in the turret's
        /// groups hold, so the list has at most one name.
        /// </summary>
        private static List<string> TurretAmmoNames(Turret t)
        {
            List<string> names = new List<string>();
            if (t.GetAmmo() > 0)
            {
                // A missing scene, prefab or ItemDrop gives an empty list, so nothing is pulled.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(t.GetAmmoType()) : null;
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item != null)
                    names.Add(item.m_itemData.m_shared.m_name);
                return names;
            }
            HashSet<string> groups = Groups.Of(t);
            foreach (Turret.AmmoType ammo in t.m_allowedAmmo)
            {
                if (ammo.m_ammo == null)
                    continue;
                string name = ammo.m_ammo.m_itemData.m_shared.m_name;
                if (groups.Count > 0 && Chests.Count(t.transform.position, groups, name) > 0)
                {
                    names.Add(name);
                    break;
                }
            }
            return names;
        }

        /// <summary>
        /// Wraps a single fuel item; a null item gives an empty list, which Begin treats as nothing
        /// to pull.
        /// </summary>
        private static List<string> One(ItemDrop item)
        {
            List<string> names = new List<string>();
            if (item != null)
                names.Add(item.m_itemData.m_shared.m_name);
            return names;
        }

        /// <summary>Free slots on the cooking station: 0 if a done item forbids adding food.</summary>
        private static int CookFreeSlots(CookingStation c)
        {
            // A finished item waiting on the station counts as no room at all.
            if (InvokeB(CookHaveDone, c))
                return 0;
            ZNetView nview = Util.NView(c);
            if (nview == null || !nview.IsValid() || c.m_slots == null)
                return 0;
            int n = 0;
            // Counts slots whose "slot" plus index string is empty in the ZDO: 3 slots with one in
            // use give 2.
            for (int i = 0; i < c.m_slots.Length; i++)
                if ((nview.GetZDO().GetString("slot" + i, "") ?? "") == "")
                    n++;
            return n;
        }

        /// <summary>
        /// Gives the slot its label and patches the target with the shared SlotPrefix and
        /// SlotPostfix; a target that was not found is logged and left unpatched.
        /// </summary>
        private static void AddSlot(Harmony h, string label, MethodInfo target, Slot slot)
        {
            if (target == null)
            {
                Plugin.Log.LogWarning(label + " not found in this game version; that feature is off.");
                return;
            }
            slot.Label = label;
            // Keyed by the same MethodInfo Harmony later passes as __originalMethod.
            Slots[target] = slot;
            P(h, label, target, "SlotPrefix", "SlotPostfix");
        }

        private static void ApplySlots(Harmony h)
        {
            // Ore room is m_maxOre less the queue: max 10 with 3 queued leaves 7.
            AddSlot(h, "Smelter ore", SmelterOnAddOre, new Slot
            {
                Names = m => OreNames((Smelter)m),
                Space = m => ((Smelter)m).m_maxOre - Invoke(SmelterQueueSize, m),
                AddOne = (m, sw, user) => InvokeB(SmelterOnAddOre, m, sw, user, null)
            });
            // Fuel room uses the ceiling of the current fuel, so 2.5 in a max of 20 leaves 17.
            AddSlot(h, "Smelter fuel", SmelterOnAddFuel, new Slot
            {
                Names = m => One(((Smelter)m).m_fuelItem),
                Space = m => ((Smelter)m).m_maxFuel - Mathf.CeilToInt(InvokeF(SmelterGetFuel, m)),
                AddOne = (m, sw, user) => InvokeB(SmelterOnAddFuel, m, sw, user, null)
            });
            // Food AddOne checks free slots before each add, since every accepted add fills one.
            AddSlot(h, "Cooking station food", CookOnAddFood, new Slot
            {
                Names = m => CookNames((CookingStation)m),
                Space = m => CookFreeSlots((CookingStation)m),
                AddOne = (m, sw, user) => CookFreeSlots((CookingStation)m) > 0 && InvokeB(CookOnAddFood, m, sw, user, null)
            });
            // Same rule as smelter fuel: maximum less the ceiling of what is in.
            AddSlot(h, "Cooking station fuel", CookOnAddFuel, new Slot
            {
                Names = m => One(((CookingStation)m).m_fuelItem),
                Space = m => ((CookingStation)m).m_maxFuel - Mathf.CeilToInt(InvokeF(CookGetFuel, m)),
                AddOne = (m, sw, user) => InvokeB(CookOnAddFuel, m, sw, user, null)
            });
            // Ammo room is m_maxAmmo less what is loaded; AddOne calls UseItem with no item
            // chosen.
            AddSlot(h, "Ballista ammo", TurretUseItem, new Slot
            {
                Names = m => TurretAmmoNames((Turret)m),
                Space = m => ((Turret)m).m_maxAmmo - ((Turret)m).GetAmmo(),
                AddOne = (m, sw, user) => ((Turret)m).UseItem(user, null)
            });
            // The shield takes any of its m_fuelItems; room uses the ceiling of current fuel.
            AddSlot(h, "Shield generator fuel", ShieldOnAddFuel, new Slot
            {
                Names = m => ShieldFuelNames((ShieldGenerator)m),
                Space = m => ((ShieldGenerator)m).m_maxFuel - Mathf.CeilToInt(InvokeF(ShieldGetFuel, m)),
                AddOne = (m, sw, user) => InvokeB(ShieldOnAddFuel, m, sw, user, null)
            });
        }

        /// <summary>
        /// Passed from prefix to postfix through Harmony's __state.
        /// </summary>
        internal sealed class FillState
        {
            /// <summary>
            /// Items pulled for this use; Finish gives back whatever of them is left.
            /// </summary>
            public PullTicket Ticket;
            /// <summary>
            /// Set only for an outer add made with no item chosen while the fill key is held, or
            /// for a fire's alt use.
            /// </summary>
            public bool Fill;
            /// <summary>
            /// Room seen before the game's own add; End repeats up to Space - 1 more.
            /// </summary>
            public int Space;
        }

        /// <summary>One slot kind: how to call it (AddOne) and how to pull (Names, Space).</summary>
        private sealed class Slot
        {
            /// <summary>
            /// Label names the slot in logs and warnings.
            /// </summary>
            public string Label;
            /// <summary>
            /// Item names that may be pulled for the slot; empty means nothing to pull.
            /// </summary>
            public Func<Component, List<string>> Names;
            /// <summary>
            /// Free room right now; 0 or less stops Begin.
            /// </summary>
            public Func<Component, int> Space;
            /// <summary>
            /// Makes one add with (machine, switch, user) and tells whether the machine took it.
            /// </summary>
            public Func<Component, object, Humanoid, bool> AddOne;
        }

        /// <summary>
        /// Runs in the prefix, before the game's own add, so the items are already carried when the
        /// game looks for them. It always returns a FillState, even when nothing was pulled, so End
        /// still logs and calls Finish.
        /// </summary>
        private static FillState Begin(Component machine, Humanoid user, bool fill, Slot slot)
        {
            FillState st = new FillState { Fill = fill };
            try
            {
                Player p;
                if (!Enabled(user, out p))
                    return st;
                int space = slot.Space(machine);
                st.Space = space;
                if (space <= 0)
                    return st;
                List<string> names = slot.Names(machine);
                if (names == null || names.Count == 0)
                    return st;
                // Space 12 while carrying 2 coal in fill mode pulls 10; a plain E while carrying 2
                // pulls none.
                st.Ticket = PullUpTo(p, machine, names, Want(fill, space, Carried(p, names)), false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("{0} pull: {1}", slot.Label, e));
            }
            return st;
        }

        /// <summary>
        /// Runs after the game's add; only the outermost call for the local player does anything.
        /// </summary>
        private static void End(Component machine, object sw, Humanoid user, bool result, FillState st, Slot slot)
        {
            if (_reentry <= 0 && user is Player p && p == Player.m_localPlayer && st != null)
            {
                int more = 0;
                try
                {
                    // Shift+E keeps adding one at a time (under the _reentry guard): until the machine is full or you have none left.
                    if (result && st.Fill && Plugin.PullForSmelters.Value)
                    {
                        List<string> names = slot.Names(machine);
                        // Space - 1 because the game's own call already added one: room 8 allows 7
                        // more. Each step needs the player to carry one of the names, and the
                        // first refusal ends the loop.
                        more = Repeat(st.Space - 1, delegate { return CarriesAny(p, names) && slot.AddOne(machine, sw, user); });
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError(string.Format("{0} fill: {1}", slot.Label, e));
                }
                LogUse(machine, sw, slot.Label, st, result, more);
                // Runs even without a fill, so items pulled but not used go back.
                Finish(p, st.Ticket, slot.Label + " didn't take it all");
            }
        }

        /// <summary>
        /// A non-null item means the player used a chosen item from the inventory; then nothing is
        /// pulled and Fill stays false.
        /// </summary>
        private static void SlotPrefix(MonoBehaviour __instance, MethodBase __originalMethod, Humanoid user, ItemDrop.ItemData item, ref FillState __state)
        {
            __state = null;
            Slot slot;
            if (!Slots.TryGetValue(__originalMethod, out slot))
                return;
            // Fill only for the outer call with no item chosen and the fill key held.
            bool fill = item == null && _reentry == 0 && FillHeld();
            __state = item == null ? Begin(__instance, user, fill, slot) : new FillState { Fill = false };
        }

        /// <summary>
        /// __args[0] is the switch, the first argument of each add method patched through a slot.
        /// </summary>
        private static void SlotPostfix(MonoBehaviour __instance, MethodBase __originalMethod, object[] __args, Humanoid user, bool __result, FillState __state)
        {
            Slot slot;
            if (Slots.TryGetValue(__originalMethod, out slot))
                End(__instance, __args.Length > 0 ? __args[0] : null, user, __result, __state, slot);
        }

        /// <summary>
        /// Held interactions are left alone; only an Empty rack, with none of its base items
        /// carried, pulls one item.
        /// </summary>
        private static void FermenterPrefix(Fermenter __instance, Humanoid user, bool hold, ref PullTicket __state)
        {
            __state = null;
            try
            {
                Player p;
                if (hold || !Enabled(user, out p))
                    return;
                // Status is compared by its text, so an absent GetStatus gives null and pulls
                // nothing.
                object status = FermenterStatus?.Invoke(__instance, null);
                if (status == null || status.ToString() != "Empty")
                    return;
                List<string> names = new List<string>();   // The rack's base items.
                foreach (Fermenter.ItemConversion c in __instance.m_conversion)
                {
                    if (c != null && c.m_from != null)
                        names.Add(c.m_from.m_itemData.m_shared.m_name);
                }
                if (CarriesAny(p, names))
                    return;
                // Pulls one of whichever base item the chests hold first in conversion order.
                __state = PullUpTo(p, __instance, names, 1, false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("Fermenter pull: {0}", e));
            }
        }

        /// <summary>
        /// Only the outermost call returns what the rack did not take.
        /// </summary>
        private static void FermenterPostfix(Humanoid user, PullTicket __state)
        {
            if (_reentry <= 0 && user is Player p)
                Finish(p, __state, "Fermenter didn't take it");
        }

        private static void FirePrefix(Fireplace __instance, Humanoid user, bool hold, bool alt, ref FillState __state)
        {
            // Fill on an alt use that is not held, and never for our own nested calls.
            bool fill = alt && !hold && _reentry == 0;
            __state = new FillState { Fill = fill };
            try
            {
                ZNetView nview = Util.NView(__instance);
                if (nview == null || !nview.IsValid())
                    return;
                // A plain E on a lit fire that can be turned off only toggles it: pull nothing.
                if (__instance.m_canTurnOff && !hold && !alt && nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f)
                    return;
            }
            catch
            {
                // On an error the state stays a plain FillState with no ticket, so End only logs.
                return;
            }
            // Begin uses FireSlot, whose Space is 0 for fires that cannot be refilled.
            __state = Begin(__instance, user, fill, FireSlot);
        }

        private static void FirePostfix(Fireplace __instance, Humanoid user, bool __result, FillState __state)
        {
            // No switch exists on the fire path, so null is passed.
            End(__instance, null, user, __result, __state, FireSlot);
        }

        // "Drop finished food" when the station has done food: one item per slot, dropped in front of the station.
        private static readonly Dictionary<CookingStation, float> DropWaitNoted = new Dictionary<CookingStation, float>();

        /// <summary>
        /// Once a second, drops finished food from every station that has "drop finished food"
        /// turned on and is owned here.
        /// </summary>
        public static void DropTick()
        {
            if (Time.time < _nextDrop)
                return;
            _nextDrop = Time.time + DropEverySeconds;
            if (Player.m_localPlayer == null || !Plugin.ModEnabled.Value)
                return;
            // Destroyed stations compare equal to null and are removed first.
            Registry.Cooking.RemoveWhere(x => x == null);
            foreach (MonoBehaviour mb in Registry.Cooking)
            {
                CookingStation c = mb as CookingStation;
                if (c == null)
                    continue;
                try
                {
                    ZNetView nview = Util.NView(c);
                    if (nview == null || !nview.IsValid())
                        continue;
                    // The per-station flag is read through Groups; 0 means off, and stations with
                    // nothing done are skipped.
                    if (Groups.GetInt(nview, "cfcg_dropfood") == 0 || !InvokeB(CookHaveDone, c))
                        continue;
                    // Only the ZDO owner removes items; others log about it at most once a minute
                    // per station.
                    if (!nview.IsOwner())
                    {
                        if (Plugin.LogTransfers.Value)
                        {
                            if (!DropWaitNoted.TryGetValue(c, out float noted) || Time.time - noted > 60f)
                            {   // If food stays done and nobody takes it, this says so and who owns it.
                                DropWaitNoted[c] = Time.time;
                                Plugin.Log.LogInfo("[Machine] " + Util.At(c) + ": food is done, left for " + Chests.PlayerName(nview.GetZDO().GetOwner()) + " (that game controls it)");
                            }
                        }
                        continue;
                    }
                    // 1.5 units in front of the station, along its forward axis.
                    Vector3 pos = c.transform.position + c.transform.forward * 1.5f;
                    int slots = c.m_slots != null ? c.m_slots.Length : 0;
                    int dropped = 0;
                    // Stops as soon as no done item remains or after as many tries as the station
                    // has slots.
                    for (int n = 0; n < slots && InvokeB(CookHaveDone, c); n++)   // One done item per slot.
                    {
                        // Calls the station's own remove RPC on its net view with the drop
                        // position and 1 as arguments.
                        nview.InvokeRPC("RPC_RemoveDoneItem", pos, 1);
                        dropped++;
                    }
                    if (!Plugin.LogTransfers.Value)
                        continue;
                    // Logs the count when the station is clear; if food is still there, at most
                    // once a minute per station.
                    if (!InvokeB(CookHaveDone, c))
                        Plugin.Log.LogInfo(string.Format("[Machine] {0}: Drop food when done: dropped {1}", Util.At(c), dropped));
                    else if (!DropWaitNoted.TryGetValue(c, out float checkedAt) || Time.time - checkedAt > 60f)
                    {
                        DropWaitNoted[c] = Time.time;
                        Plugin.Log.LogInfo(string.Format("[Machine] {0}: Drop food when done: tried {1}, food still on it", Util.At(c), dropped));
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Drop food (" + c?.name + "): " + e.Message);
                }
            }
        }

        /// <summary>Whether the piece is a smelter, shield generator or ballista, the machines "keep filled" works on.</summary>
        public static bool CanKeepFilled(ZNetView nview)
        {
            // Smelters include kilns; inactive children count too.
            if (nview == null)
                return false;
            return nview.GetComponentInChildren<Smelter>(true) != null
                || nview.GetComponentInChildren<ShieldGenerator>(true) != null
                || nview.GetComponentInChildren<Turret>(true) != null;
        }

        /// <summary>Every 5 seconds, on a machine we own: top it up to full ("keep filled") and keep it stocked to its repair order, both from the group chests.</summary>
        public static void AutoTick()
        {
            // Throttled to once per AutoEverySeconds.
            if (Time.time < _nextAuto)
                return;
            _nextAuto = Time.time + AutoEverySeconds;
            Player p = Player.m_localPlayer;
            if (p == null)
                return;
            // Pruned before the other checks, so stale entries go even when this tick feeds
            // nothing.
            Registry.Smelters.RemoveWhere(x => x == null);
            if (p.IsDead() || p.IsTeleporting() || InventoryGui.IsVisible())
                return;
            if (!Plugin.ModEnabled.Value || !Plugin.PullForSmelters.Value || _reentry > 0)
                return;
            // Walks a copy, so the set may change while feeding without breaking the loop.
            foreach (MonoBehaviour mb in Registry.Smelters.ToList())
            {
                try
                {
                    ZNetView nview = Util.NView(mb);
                    // Only the owner of the machine's ZDO feeds it.
                    if (nview == null || !nview.IsValid() || !nview.IsOwner())
                        continue;
                    // keep is the "keep filled" flag, order the count still owed.
                    bool keep = Groups.AutoFill(nview);
                    int order = Groups.GetInt(nview, "cfcg_order");
                    if (!keep && order <= 0)
                        continue;
                    if (Groups.Of(mb).Count == 0)
                        continue;   // A keep-full machine with no group to draw from stays alone.
                    if (mb is Smelter smelter)
                        AutoSmelter(p, smelter, nview, keep, order);
                    else if (mb is ShieldGenerator shield && shield.m_addFuelSwitch != null)
                    {
                        int space = shield.m_maxFuel - Mathf.CeilToInt(InvokeF(ShieldGetFuel, shield));
                        // With an order, feeds at most the smaller of room and order and takes
                        // what went in off the order; otherwise keeps it filled to its room.
                        if (order > 0)
                            Ordered(nview, order, AutoFeed(p, shield, ShieldFuelNames(shield),
                                Mathf.Min(space, order), it => InvokeB(ShieldOnAddFuel, shield, shield.m_addFuelSwitch, p, it), "fuel (order)"));
                        else
                            AutoFeed(p, shield, ShieldFuelNames(shield), space,
                                it => InvokeB(ShieldOnAddFuel, shield, shield.m_addFuelSwitch, p, it), "fuel");
                    }
                    else if (mb is Turret turret && turret.m_maxAmmo > 0)
                    {
                        // Same rule for ammo: room 10 with 3 loaded and an order of 4 feeds up to
                        // 4.
                        int space = turret.m_maxAmmo - turret.GetAmmo();
                        if (order > 0)
                            Ordered(nview, order, AutoFeed(p, turret, TurretAmmoNames(turret), Mathf.Min(space, order),
                                it => turret.UseItem(p, it), "ammo (order)"));
                        else
                            AutoFeed(p, turret, TurretAmmoNames(turret), space,
                                it => turret.UseItem(p, it), "ammo");
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Keep filled (" + mb?.name + "): " + e.Message);
                }
            }
        }

        private static void AutoSmelter(Player p, Smelter s, ZNetView nview, bool keep, int order)
        {
            // An order counts ore when the smelter has an ore switch and ore names, and fuel
            // otherwise.
            List<string> ores = OreNames(s);
            bool oreAllowed = s.m_addOreSwitch != null && ores.Count > 0;
            bool fuelAllowed = s.m_fuelItem != null && s.m_addWoodSwitch != null;
            if (oreAllowed)
            {
                // Room 8 with an order of 20 feeds up to 8 and leaves 20 less what went in for the
                // fuel step below.
                int space = s.m_maxOre - Invoke(SmelterQueueSize, s);
                if (order > 0)
                    order = Ordered(nview, order, AutoFeed(p, s, ores, Mathf.Min(space, order),
                        it => InvokeB(SmelterOnAddOre, s, s.m_addOreSwitch, p, it), "ore (order)"));
                else if (keep)
                    AutoFeed(p, s, ores, space,
                        it => InvokeB(SmelterOnAddOre, s, s.m_addOreSwitch, p, it), "ore");
            }
            if (fuelAllowed)
            {
                List<string> fuel = new List<string> { s.m_fuelItem.m_itemData.m_shared.m_name };
                float have = InvokeF(SmelterGetFuel, s);
                // Room uses the ceiling of current fuel, as in the Space lambdas.
                int space = s.m_maxFuel - Mathf.CeilToInt(have);
                Func<ItemDrop.ItemData, bool> add = it => InvokeB(SmelterOnAddFuel, s, s.m_addWoodSwitch, p, it);
                // An order only counts as fuel when the smelter takes no ore.
                if (!oreAllowed && order > 0)
                    // Ore-less kiln (charcoal kiln): the order is wood.
                    Ordered(nview, order, AutoFeed(p, s, fuel, Mathf.Min(space, order), add, "fuel (order)"));
                else if (keep)
                    AutoFeed(p, s, fuel, space, add, "fuel");
                else if (oreAllowed && (order > 0 || Invoke(SmelterQueueSize, s) > 0))
                {
                    // Fuel for the queued and ordered ore, less what is already in.
                    int need = (Invoke(SmelterQueueSize, s) + Mathf.Max(0, order)) * Mathf.Max(1, s.m_fuelPerProduct) - Mathf.FloorToInt(have);
                    if (need > 0)
                        AutoFeed(p, s, fuel, Mathf.Min(space, need), add, "fuel (for order)");
                }
            }
        }

        /// <summary>Knock what went in off the order and store what is left.</summary>
        private static int Ordered(ZNetView nview, int order, int added)
        {
            // Nothing added leaves the order as it is and stores nothing.
            if (added <= 0)
                return order;
            // Order 20 with 8 added stores 12; never below 0.
            int left = Mathf.Max(0, order - added);
            Groups.SetInt(nview, "cfcg_order", left);
            if (Plugin.LogTransfers.Value)
                Plugin.Log.LogInfo(string.Format("[Machine] Order: {0} left", left));
            return left;
        }

        /// <summary>From the panel: set the order; 0 clears it.</summary>
        public static void SetOrder(ZNetView nview, int amount)
        {
            // Negative amounts are stored as 0, which clears the order.
            Groups.SetInt(nview, "cfcg_order", Mathf.Max(0, amount));
            // Resets the throttle so the next AutoTick call feeds at once.
            _nextAuto = 0f;   // Feed on the next tick.
        }

        /// <summary>What is left of the order, for the hover text.</summary>
        public static int OrderLeft(ZNetView nview)
        {
            // Stored on the net view through Groups; 0 means no order.
            return Groups.GetInt(nview, "cfcg_order");
        }

        /// <summary>Pull up to `space` of `names` from the groups and feed them through `addOne`; returns how many went in.</summary>
        private static int AutoFeed(Player p, Component machine, List<string> names, int space, Func<ItemDrop.ItemData, bool> addOne, string slot)
        {
            // No room or no names: nothing pulled, nothing fed.
            if (space <= 0 || names.Count == 0)
                return 0;
            PullTicket t = PullUpTo(p, machine, names, space, true);
            // A ticket that moved nothing feeds nothing, so nothing already carried is used up.
            if (t == null || !t.MovedAnything)
                return 0;
            // Count what was moved, per item name.
            Dictionary<string, int> moved = new Dictionary<string, int>();
            // The adds for each name are capped by what was pulled for it, so a pull of 6 copper
            // feeds at most 6 adds.
            foreach (Transfer.Move m in t.Moves)
            {
                string key = m.Item.m_shared.m_name;
                moved[key] = (moved.TryGetValue(key, out int v) ? v : 0) + m.Amount;
            }
            int fed = 0;
            _reentry++;     // Our own feeding counts as a use, not as opening it by hand
            _quiet = true;  // And a full machine must not tell 50 times what one "kept filled" run did
            try
            {
                bool stop = false;
                foreach (KeyValuePair<string, int> pair in moved)
                {
                    // fed grows only after an accepted add; the loop is bounded by the pulled
                    // count, the room and MaxFillSteps.
                    for (int n = 0; n < pair.Value && !stop && fed < space && fed < MaxFillSteps; fed++, n++)
                    {
                        // Any stack of that name in the inventory is used, taken afresh for each
                        // add.
                        ItemDrop.ItemData item = p.GetInventory().GetItem(pair.Key, -1, false);
                        if (item == null || !addOne(item))
                        {
                            // A missing item or a refusal stops every name, not just this one.
                            stop = true;
                            break;
                        }
                    }
                    if (stop)
                        break;
                }
            }
            finally
            {
                // Restored in finally so an exception cannot leave messages muted or pulling
                // blocked.
                _quiet = false;
                _reentry--;
            }
            if (Plugin.LogTransfers.Value)
                Plugin.Log.LogInfo(string.Format("[Machine] Keep filled: {0} {1}, added {2}", machine.name.Replace("(Clone)", ""), slot, fed));
            // Returns what was pulled but not fed; the count that went in is what Ordered takes
            // off the order.
            Finish(p, t, "Keep filled: machine didn't take it all");
            return fed;
        }
    }
}
