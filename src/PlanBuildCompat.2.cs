using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CraftFromContainerGroups
{
    /// <summary>
    /// Pulls for PlanBuild builds, resolved entirely by reflection so PlanBuild stays an optional
    /// dependency. PlanPiece.Interact is prefixed before it spends a plan's materials on a real
    /// build: only chests marked "cfcg_planbuild" are used, a single interaction pulls one of each
    /// missing item, a hold-repeat pulls every shortfall, and anything not pulled keeps its normal
    /// "Missing resources" message. The postfix hands back whatever is left over.
    /// </summary>
    internal static class PlanBuildCompat
    {
        /// <summary>
        /// All three members are optional; only GetRemaining is required for Active.
        /// </summary>
        static MethodInfo _getRemaining;       // PlanPiece.GetRemaining() : Dictionary<string,int>
        static FieldInfo _lastUseTime;         // PlanPiece.m_lastUseTime (repeat-rate clock)
        static FieldInfo _holdInterval;        // PlanPiece.m_holdRepeatInterval

        public static bool Active => _getRemaining != null && Plugin.CompatPlanBuild.Value;

        public static void Init(Harmony h)
        {
            if (!Plugin.CompatPlanBuild.Value)
            {
                return;
            }
            Type planType = AccessTools.TypeByName("PlanBuild.Plans.PlanPiece");
            if (planType == null)
            {
                return;
            }
            MethodInfo interact = AccessTools.Method(planType, "Interact",
                new Type[] { typeof(Humanoid), typeof(bool), typeof(bool) });
            MethodInfo remaining = AccessTools.Method(planType, "GetRemaining", Type.EmptyTypes);
            if (interact == null || remaining == null)
            {
                Plugin.Log.LogWarning("PlanBuild found, but not the parts this mod uses; plans won't pull from chests.");
                return;
            }
            _lastUseTime = AccessTools.Field(planType, "m_lastUseTime");
            _holdInterval = AccessTools.Field(planType, "m_holdRepeatInterval");
            _getRemaining = remaining;
            Util.Patch(h, "PlanPiece.Interact", interact, typeof(PlanBuildCompat),
                nameof(InteractPrefix), nameof(InteractPostfix));
            Plugin.Log.LogInfo("PlanBuild: plans can use chests marked 'Pullable from PlanBuild'.");
        }

        public static bool Marked(Container c)
        {
            return c != null && Groups.GetInt(Util.NView(c), "cfcg_planbuild") != 0;
        }

        /// <summary>
        /// Set by the prefix and consumed by the postfix of the same Interact call; the prefix
        /// clears it first so a stale ticket is never returned twice.
        /// </summary>
        static PullTicket _ticket;

        static void InteractPrefix(MonoBehaviour __instance, Humanoid user, bool hold)
        {
            _ticket = null;
            try
            {
                if (!Active || !Plugin.ModEnabled.Value || !Plugin.PullForBuilding.Value)
                {
                    return;
                }
                Player p = user as Player;
                if (p == null || p != Player.m_localPlayer || p.NoCostCheat())
                {
                    return; // not us / free building: leave the normal flow alone
                }
                // When either field is missing the repeat-rate check is skipped and every hold
                // call may pull.
                if (hold && _lastUseTime != null && _holdInterval != null &&
                    Time.time - (float)_lastUseTime.GetValue(__instance) < (float)_holdInterval.GetValue(__instance))
                {
                    return; // hold-repeat clock not ready yet; let the built-in code say so
                }
                HashSet<string> got = Context.GroupsForBuilding(p);
                if (got.Count == 0)
                {
                    return;
                }
                Dictionary<string, int> rem = _getRemaining.Invoke(__instance, null) as Dictionary<string, int>;
                if (rem == null || rem.Count == 0)
                {
                    return;
                }

                Inventory inv = p.GetInventory();
                List<KeyValuePair<string, int>> need = new List<KeyValuePair<string, int>>();
                if (hold)
                {
                    // repeat mode: take every shortfall
                    foreach (KeyValuePair<string, int> de in rem)
                    {
                        string item = de.Key;
                        // Shortfall is the remaining need minus what is already carried; items
                        // fully covered are skipped.
                        int left = de.Value - inv.CountItems(item);
                        if (de.Value > 0 && left > 0)
                        {
                            need.Add(new KeyValuePair<string, int>(item, left));
                        }
                    }
                }
                else
                {
                    // single placement: only when none of the needed items is in the inventory,
                    // then one of each missing item
                    foreach (KeyValuePair<string, int> de in rem)
                    {
                        // Any needed item already carried cancels the single-mode pull, leaving
                        // the plan to spend what is there.
                        if (de.Value > 0 && inv.HaveItem(de.Key))
                        {
                            return;
                        }
                    }
                    foreach (KeyValuePair<string, int> de in rem)
                    {
                        if (de.Value > 0)
                        {
                            need.Add(new KeyValuePair<string, int>(de.Key, 1));
                        }
                    }
                }
                if (need.Count == 0)
                {
                    return;
                }

                Vector3 here = p.transform.position;
                // Only fresh chests of the player's building groups that are also marked for plans
                // are candidates.
                List<Container> marked = Chests.Fresh(here, got).Where(Marked).ToList();
                if (marked.Count == 0)
                {
                    return;
                }

                // advisory ownership for each item that still has to be pulled somewhere (same rules as
                // every other pull; the built-in message stays visible while one is pending)
                bool waiting = false;
                foreach (KeyValuePair<string, int> n in need)
                {
                    int available = 0;
                    foreach (Container c in marked)
                    {
                        int s = Chests.Spare(c, n.Key);
                        if (s <= 0)
                        {
                            continue;
                        }
                        // Chests without ownership get a request and count as nothing now; the
                        // player retries later.
                        if (Ownership.IsReady(c))
                        {
                            available += s;
                        }
                        else
                        {
                            Ownership.Request(c);
                            waiting = true;
                        }
                    }
                    int totake = Mathf.Min(n.Value, available);
                    if (totake <= 0)
                    {
                        continue; // stored but still contested: keep the normal message
                    }

                    // pull up to the missing amount, so the plan pays the materials itself on this placement
                    Dictionary<string, int> want = new Dictionary<string, int>
                        { { n.Key, inv.CountItems(n.Key) + totake } };
                    string skip;
                    PullTicket ticket;
                    if (Transfer.PullMissing(p, want, here, got, out skip, out ticket, Marked))
                    {
                        if (_ticket == null)
                        {
                            _ticket = ticket;
                        }
                        else
                        {
                            // Several item pulls in repeat mode share one ticket so the postfix
                            // returns all leftovers together.
                            _ticket.Merge(ticket);
                        }
                        if (hold)
                        {
                            continue; // repeat mode: pull all missing ones
                        }
                        break; // single mode: one pull is enough
                    }
                    if (skip != null)
                    {
                        p.Message(MessageHud.MessageType.Center, skip);
                    }
                    // A failed pull ends the loop; the skip reason, if any, is shown once.
                    break;
                }
                // The access message appears only when nothing was pulled and some chest is still
                // awaiting ownership.
                if (_ticket == null && waiting)
                {
                    p.Message(MessageHud.MessageType.Center, "Getting chest access, try again");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("PlanBuild pull failed (nothing lost): " + e);
            }
        }

        static void InteractPostfix()
        {
            try
            {
                // success or failure: hand back what was pulled but not used
                Transfer.ReturnLeftovers(Player.m_localPlayer, _ticket, "Plan didn't take it");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Returning items failed: " + e);
            }
            _ticket = null;
        }
    }
}
