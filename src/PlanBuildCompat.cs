using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CraftFromContainerGroups
{
    /// PlanBuild — an *optional* guest.
    ///
    /// PlanBuild pays for a plan piece out of the player's backpack. This reaches
    /// `PlanPiece.Interact` by reflection and, before it runs, pulls whatever of
    /// the plan's remaining bill the backpack can't cover from chests marked
    /// 'Pullable from PlanBuild'. Whatever the plan didn't take goes back
    /// afterwards.
    internal static class PlanBuildCompat
    {
        // --- reflection into PlanBuild, which must not be a hard dependency -----

        private static MethodInfo _getRemaining;
        /// <summary>
        /// Either field may be missing. The held-use throttle is then skipped.
        /// </summary>
        private static FieldInfo _lastUseTime;
        private static FieldInfo _holdInterval;

        /// The note for the call in progress. Only one can be.
        private static PullTicket _ticket;

        public static bool Active
        {
            // True only after Init found GetRemaining and the setting is on.
            get { return _getRemaining != null && Plugin.CompatPlanBuild.Value; }
        }

        public static void Init(Harmony h)
        {
            if (!Plugin.CompatPlanBuild.Value)
                return;
            Type plan = AccessTools.TypeByName("PlanBuild.Plans.PlanPiece");
            if (plan == null)
                return;     // PlanBuild isn't installed
            // Matched on this exact signature; no other overload is patched.
            MethodInfo interact = AccessTools.Method(plan, "Interact",
                new Type[] { typeof(Humanoid), typeof(bool), typeof(bool) });
            MethodInfo getRemaining = AccessTools.Method(plan, "GetRemaining", Type.EmptyTypes);
            if (interact == null || getRemaining == null)
            {
                Plugin.Log.LogWarning("PlanBuild found, but not the parts this mod uses; "
                    + "plans won't pull from chests.");
                return;
            }
            _lastUseTime = AccessTools.Field(plan, "m_lastUseTime");
            _holdInterval = AccessTools.Field(plan, "m_holdRepeatInterval");
            _getRemaining = getRemaining;
            Util.Patch(h, "PlanPiece.Interact", interact, typeof(PlanBuildCompat), "InteractPrefix", "InteractPostfix");
            Plugin.Log.LogInfo("PlanBuild: plans can use chests marked 'Pullable from PlanBuild'.");
        }

        /// Whether a chest has been allowed to feed plans.
        public static bool Marked(Container c)
        {
            return c != null && Groups.GetInt(Util.NView(c), Groups.PlanBuildKey) != 0;
        }

        // --- taking and returning -------------------------------------------

        private static void InteractPrefix(MonoBehaviour __instance, Humanoid user, bool hold)
        {
            // Cleared first, so every early return leaves the postfix nothing from an earlier
            // call.
            _ticket = null;
            try
            {
                if (!Active || !Plugin.ModEnabled.Value || !Plugin.PullForBuilding.Value)
                    return;
                Player player = user as Player;
                // The cast to object tests for real null, skipping Unity's == override.
                if ((object)player == null || player != Player.m_localPlayer
                    || player.NoCostCheat())
                    return;

                // While held, PlanBuild skips calls inside its repeat interval; so does this.
                if (hold && _lastUseTime != null && _holdInterval != null
                    && Time.time - (float)_lastUseTime.GetValue(__instance) < (float)_holdInterval.GetValue(__instance))
                    return;

                HashSet<string> groups = Context.GroupsForBuilding(player);
                if (groups.Count == 0)
                    return;

                // Anything but a name-to-count dictionary means nothing is pulled.
                var needed = _getRemaining.Invoke(__instance, null) as Dictionary<string, int>;
                if (needed == null || needed.Count == 0)
                    return;

                Inventory pack = player.GetInventory();
                var want = new List<KeyValuePair<string, int>>();

                // Held: whatever the backpack is short of. A single use: one of
                // each, unless the backpack already holds some of the bill.
                if (hold)
                {
                    foreach (KeyValuePair<string, int> need in needed)
                    {
                        // A need of 10 with 4 in the backpack gives a gap of 6.
                        int gap = need.Value - pack.CountItems(need.Key);
                        if (need.Value > 0 && gap > 0)
                            want.Add(new KeyValuePair<string, int>(need.Key, gap));
                    }
                }
                else
                {
                    foreach (KeyValuePair<string, int> need in needed)
                        if (need.Value > 0 && pack.HaveItem(need.Key))
                            return;     // one piece's worth already on you
                    foreach (KeyValuePair<string, int> need in needed)
                        if (need.Value > 0)
                            want.Add(new KeyValuePair<string, int>(need.Key, 1));
                }
                if (want.Count == 0)
                    return;

                // Only chests marked for plans.
                Vector3 here = player.transform.position;
                // Only chests marked for plans, among the fresh ones in the player's groups.
                var planChests = Chests.Fresh(here, groups).Where(Marked).ToList();
                if (planChests.Count == 0)
                    return;

                // Only chests that are ready can give now; ask for the others so a
                // later try can use them.
                bool waiting = false;
                foreach (KeyValuePair<string, int> item in want)
                {
                    int ready = 0;
                    foreach (Container c in planChests)
                    {
                        int s = Chests.Spare(c, item.Key);
                        if (s <= 0)
                            continue;
                        // Only ready chests' spare counts towards what can be pulled now. The
                        // others are asked for and counted in later calls.
                        if (Ownership.IsReady(c))
                            ready += s;
                        else
                        {
                            Ownership.Request(c);
                            waiting = true;
                        }
                    }
                    // Capped by both the gap and what ready chests spare: want 6 with 4 ready
                    // pulls 4.
                    int n = Mathf.Min(item.Value, ready);
                    if (n <= 0)
                        continue;

                    var ask = new Dictionary<string, int>();
                    // With 3 in the backpack and n 4, this asks for 7.
                    ask[item.Key] = pack.CountItems(item.Key) + n;      // absolute, as it says
                    string why;
                    PullTicket took;
                    if (Transfer.PullMissing(player, ask, here, groups, out why, out took, Marked))
                    {
                        // Merged, so the postfix returns leftovers from every item pulled in this
                        // call.
                        if (_ticket == null)
                            _ticket = took;
                        else
                            _ticket.Merge(took);
                        if (!hold)
                            break;      // one piece's worth is enough (GetRemaining)
                        continue;
                    }
                    if (why != null)
                        player.Message(MessageHud.MessageType.Center, why);
                    // A failed pull ends the loop; later items aren't tried.
                    break;
                }
                // Only said when nothing was pulled and some chest wasn't ready yet.
                if (_ticket == null && waiting)
                    player.Message(MessageHud.MessageType.Center, "Getting chest access, try again");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("PlanBuild pull failed (nothing lost): " + e);
            }
        }

        private static void InteractPostfix()
        {
            try
            {
                Transfer.ReturnLeftovers(Player.m_localPlayer, _ticket, "Plan didn't take it");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Returning items failed: " + e);
            }
            // Cleared even if returning threw, so the next call starts empty.
            _ticket = null;
        }
    }
}
