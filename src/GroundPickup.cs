/*
 * Moves items lying on the ground near the local player into nearby built chests that already hold
 * the same item, at most once per configured interval. Tick filters the loaded chests by distance
 * and settings, gathers nearby drops, and keeps those that Candidate accepts. Only if any remain
 * does IndexHolders map item names to the chests holding them, and TryStore then picks the nearest
 * fitting chest for each drop. The static lists and counters are shared across passes and reset at
 * the start of each one, and the counters feed one throttled summary log line. No item moves until
 * both the chest and the drop are owned locally; otherwise ownership is requested and the drop
 * waits for a later pass.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CraftFromContainerGroups
{
    internal static class GroundPickup
    {
        /// <summary>
        /// Reflected handle to ItemDrop's static s_instances list. If the field can't be found,
        /// Tick sees a null list and returns before doing any work.
        /// </summary>
        private static readonly FieldInfo InstancesField = AccessTools.Field(typeof(ItemDrop), "s_instances");
        /// <summary>
        /// Delegates bound through Util.Link to ItemDrop's Save and GetTimeSinceSpawned. Their
        /// callers allow for null: SaveFn is invoked with ?. and Age falls back to a default.
        /// </summary>
        private static readonly Action<ItemDrop> SaveFn = Util.Link<Action<ItemDrop>>(AccessTools.Method(typeof(ItemDrop), "Save"));
        private static readonly Func<ItemDrop, double> AgeFn = Util.Link<Func<ItemDrop, double>>(AccessTools.Method(typeof(ItemDrop), "GetTimeSinceSpawned"));
        /// <summary>
        /// Working buffers kept static and cleared on every pass, so each Tick reuses them rather
        /// than building new collections.
        /// </summary>
        private static readonly List<Container> _chests = new List<Container>();
        private static readonly List<ItemDrop> _nearDrops = new List<ItemDrop>();
        private static readonly List<ItemDrop> _candidates = new List<ItemDrop>();
        private static readonly Dictionary<string, List<Container>> _holders = new Dictionary<string, List<Container>>();
        /// <summary>
        /// Pool of lists taken back from _holders when the index is rebuilt, which IndexHolders
        /// hands out again.
        /// </summary>
        private static readonly Stack<List<Container>> _spareLists = new Stack<List<Container>>();
        /// <summary>
        /// Chests that received at least one item this pass; being a set, each chest is passed once
        /// to BatchSound however many drops it took.
        /// </summary>
        private static readonly HashSet<Container> _receivers = new HashSet<Container>();
        /// <summary>
        /// Up to four distinct item names that found no chest, kept for the summary line.
        /// </summary>
        private static readonly List<string> _unmatched = new List<string>();
        // A drop has to be at least this old before it is taken, so it can't be
        // yanked off the spot while it's still rolling.
        private const float MinAgeSeconds = 2f;
        /// <summary>
        /// Time.time before which Tick does nothing.
        /// </summary>
        private static float _next;

        // Per-pass counters for the summary line, so a quiet log still says
        // something when nothing moved at all.
        private static int _cDroppedByPlayer, _cTooYoung, _cNoChest, _cWaitChest;
        private static int _cWaitItem, _cOther, _cStored;
        private static string _lastSummary;
        private static float _lastSummaryTime;
        /// <summary>
        /// Counts of chests left out this pass, one per reason, reset before the chest scan.
        /// </summary>
        private static int _sOthers, _sNoGroup, _sOpen, _sVehicle;

        public static void Tick()
        {
            if (!Plugin.ModEnabled.Value || !Plugin.GroundPickupEnabled.Value)
            {
                return;
            }
            if (Time.time < _next)
            {
                return;
            }
            // The interval is clamped, so a setting of 0.1 still waits 0.5 seconds between passes.
            _next = Time.time + Mathf.Max(0.5f, Plugin.GroundPickupInterval.Value);

            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null)
            {
                return;
            }

            List<ItemDrop> instances = InstancesField?.GetValue(null) as List<ItemDrop>;
            if (instances == null || instances.Count == 0)
            {
                return;
            }

            float chestRadius = Plugin.GroundPickupRadius.Value;
            // Chests and drops are both measured from the player against this radius. With
            // VisualRange 20 and radius 5, scan is 25 and scan2 is 625, which is compared with
            // sqrMagnitude so no square root is taken.
            float scan = Plugin.VisualRange.Value + chestRadius;
            float scan2 = scan * scan;
            Vector3 p = player.transform.position;
            List<Container> chests = _chests;
            chests.Clear();
            _sOpen = _sNoGroup = _sOthers = _sVehicle = 0;
            // The checks run in a fixed order and a chest is counted only under the first reason
            // that rejects it. A chest built by someone else that is also open therefore adds to
            // _sOthers, not _sOpen.
            foreach (Container chest in Chests.AllLoaded())
            {
                if (chest == null)
                {
                    continue;
                }
                if ((p - chest.transform.position).sqrMagnitude > scan2)
                {
                    continue;
                }
                if (Util.PieceOf(chest) == null)
                {
                    continue;
                }
                if (Plugin.GroundPickupOnlyMyChests.Value && !Groups.BuiltByMe(chest))
                {
                    _sOthers++;
                    continue;
                }
                if (Plugin.GroundPickupOnlyGroupedChests.Value && Groups.Of(chest).Count == 0)
                {
                    _sNoGroup++;
                    continue;
                }
                if (chest.GetInventory() == null || Chests.InUse(chest))
                {
                    _sOpen++;
                    continue;
                }
                if (Util.VehicleBusy(chest))
                {
                    _sVehicle++;
                    continue;
                }
                chests.Add(chest);
            }

            // All drop counters and the unmatched names are cleared before the early return, so no
            // summary carries numbers from an earlier pass.
            _cStored = _cOther = _cWaitItem = _cWaitChest = _cNoChest = _cTooYoung = _cDroppedByPlayer = 0;
            _unmatched.Clear();
            int nearCount = 0;
            // With no usable chest, the drop list is never walked.
            if (chests.Count == 0)
            {
                if (Plugin.LogTransfers.Value)
                {
                    Summary("no chests qualify (built chests within range"
                        + (Plugin.GroundPickupOnlyGroupedChests.Value ? ", in a group" : "")
                        + (Plugin.GroundPickupOnlyMyChests.Value ? ", built by you" : "") + ")" + Skipped());
                }
                return;
            }

            {
            _receivers.Clear();
            _nearDrops.Clear();
            foreach (ItemDrop drop in instances)
            {
                if (drop == null)
                {
                    continue;
                }
                if ((drop.transform.position - p).sqrMagnitude > scan2)
                {
                    continue;
                }
                _nearDrops.Add(drop);
            }
            nearCount = _nearDrops.Count;

            // Gather first, maybe not at all: the index only exists to store into, and most
            // passes have nothing on the ground.
            _candidates.Clear();
            // Each drop is checked inside its own try, so an exception logs one error and the rest
            // of the drops are still checked.
            foreach (ItemDrop drop in _nearDrops)
            {
                try
                {
                    if (Candidate(drop))
                    {
                        _candidates.Add(drop);
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("[Ground] " + e.Message);
                }
            }
            _nearDrops.Clear();
            if (_candidates.Count > 0)
            {
                // The name index is only built on passes where at least one drop qualifies.
                IndexHolders(chests);
                foreach (ItemDrop drop in _candidates)
                {
                    try
                    {
                        TryStore(drop, chestRadius);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogError("[Ground] " + e.Message);
                    }
                }
            }
            _candidates.Clear();
            }

            // The chest cache is only invalidated when something was actually stored.
            if (_cStored > 0)
            {
                Chests.InvalidateCache();
            }
            // Called with this pass's receiving chests, which may be none.
            PickupFx.BatchSound(_receivers);

            if (!Plugin.LogTransfers.Value)
            {
                return;
            }
            // Because nearCount stays 0 until drops are counted, this also covers passes where no
            // drop was within scan range.
            if (nearCount == 0)
            {
                Summary($"{chests.Count} chests ready, no items on the ground nearby");
                return;
            }
            Summary($"{chests.Count} chests, {nearCount} ground items: stored {_cStored}, "
                + $"player-dropped (setting off) {_cDroppedByPlayer}, just landed {_cTooYoung}, "
                + $"no matching chest in range {_cNoChest}{Unmatched()}, waiting for chest {_cWaitChest}, "
                + $"waiting for item {_cWaitItem}, other {_cOther}" + Skipped());
        }

        /// <summary>
        /// Builds the log suffix listing excluded chests by reason, or an empty string when none
        /// were left out.
        /// </summary>
        private static string Skipped()
        {
            List<string> notes = new List<string>();
            if (_sOthers > 0)
            {
                notes.Add($"{_sOthers} built by someone else (OnlyChestsIBuilt)");
            }
            if (_sNoGroup > 0)
            {
                notes.Add($"{_sNoGroup} in no group");
            }
            if (_sOpen > 0)
            {
                notes.Add($"{_sOpen} open");
            }
            if (_sVehicle > 0)
            {
                notes.Add($"{_sVehicle} cart/ship in use");
            }
            return notes.Count == 0 ? "" : "; chests left out: " + string.Join(", ", notes.ToArray());
        }

        // What couldn't be stored, named. Only when there were some.
        private static string Unmatched()
        {
            if (_unmatched.Count == 0)
            {
                return "";
            }
            List<string> names = new List<string>();
            foreach (string name in _unmatched)
            {
                names.Add(Transfer.Name(name));
            }
            // _cNoChest counts every failed drop while _unmatched keeps at most four distinct
            // names. Six failed drops of two item kinds give 6 > 2, so ", ..." is appended even
            // though both names are already listed.
            return " (" + string.Join(", ", names.ToArray()) + (_cNoChest > _unmatched.Count ? ", ..." : "") + ")";
        }

        // The same line is repeated at most once every 30s.
        private static void Summary(string text)
        {
            if (!Plugin.LogTransfers.Value)
            {
                return;
            }
            // Only identical text is held back within 30 seconds; any change logs at once and
            // restarts the window.
            if (text == _lastSummary && Time.time - _lastSummaryTime < 30f)
            {
                return;
            }
            _lastSummary = text;
            _lastSummaryTime = Time.time;
            Plugin.Log.LogInfo("[Ground] " + text);
        }

        // item name -> every chest holding it, so a ground item is weighed against the
        // chests that have it rather than all of them.
        private static void IndexHolders(List<Container> chests)
        {
            // Lists from the previous index are emptied and pooled before the dictionary is
            // cleared, so they can be handed out again below.
            foreach (List<Container> borrowed in _holders.Values)
            {
                borrowed.Clear();
                _spareLists.Push(borrowed);
            }
            _holders.Clear();
            foreach (Container chest in chests)
            {
                foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
                {
                    string name = item.m_shared.m_name;
                    List<Container> list;
                    if (!_holders.TryGetValue(name, out list))
                    {
                        list = _spareLists.Count > 0 ? _spareLists.Pop() : new List<Container>();
                        _holders[name] = list;
                    }
                    // A chest's items are walked one after another, so comparing with the last
                    // entry is enough to list each chest once per name. A chest with three stacks
                    // of the same item appears in that item's list only once.
                    if (list.Count == 0 || list[list.Count - 1] != chest)
                    {
                        list.Add(chest);
                    }
                }
            }
        }

        private static bool Candidate(ItemDrop drop)
        {
            if (drop == null)
            {
                return false;
            }
            // Drops whose m_autoPickup flag is off are counted as player-dropped and are skipped
            // unless GroundPickupPlayerDropped is on.
            if (!drop.m_autoPickup && !Plugin.GroundPickupPlayerDropped.Value)
            {
                _cDroppedByPlayer++;
                return false;
            }
            ZNetView view = drop.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                _cOther++;
                return false;
            }
            // Drops that are pieces or lie in tar, fish, quest items and, when StackablesOnly is
            // set, unstackable items all count under "other".
            if (drop.IsPiece() || drop.InTar())
            {
                _cOther++;
                return false;
            }
            if (drop.GetComponent<Fish>() != null)
            {
                _cOther++;
                return false;
            }
            ItemDrop.ItemData item = drop.m_itemData;
            if (item == null || item.m_shared == null)
            {
                _cOther++;
                return false;
            }
            if (item.m_shared.m_questItem)
            {
                _cOther++;
                return false;
            }
            if (Plugin.GroundPickupStackablesOnly.Value && item.m_shared.m_maxStackSize <= 1)
            {
                _cOther++;
                return false;
            }
            // Age is checked last, so a fresh drop is only counted as too young after it has
            // passed every other check.
            if (Age(drop) < MinAgeSeconds)
            {
                _cTooYoung++;
                return false;
            }
            return true;
        }

        private static void TryStore(ItemDrop drop, float radius)
        {
            if (drop == null)
            {
                return;
            }
            ItemDrop.ItemData item = drop.m_itemData;
            if (item == null || item.m_shared == null)
            {
                return;
            }
            string name = item.m_shared.m_name;

            // The nearest of the chests that have it and can take it.
            Container target = null;
            List<Container> listOfChestsWithItem;
            if (_holders.TryGetValue(name, out listOfChestsWithItem))
            {
                // Starting at radius squared means only chests within the pickup radius qualify,
                // and every accepted chest narrows the bound. With radius 5 (25), a chest at 16 is
                // taken and a later one at 20 is skipped.
                float best2 = radius * radius;
                Vector3 q = drop.transform.position;
                foreach (Container chest in listOfChestsWithItem)
                {
                    if (chest == null)
                    {
                        continue;
                    }
                    float d2 = (chest.transform.position - q).sqrMagnitude;
                    if (d2 > best2)
                    {
                        continue;
                    }
                    Inventory inv = chest.GetInventory();
                    // A chest qualifies if it can take the whole stack, or at least one unit of
                    // it.
                    if (!inv.CanAddItem(item, item.m_stack) && !inv.CanAddItem(item, 1))
                    {
                        continue;
                    }
                    target = chest;
                    best2 = d2;
                }
            }
            if (target == null)
            {
                _cNoChest++;
                // Each missed name is recorded once, up to four names.
                if (_unmatched.Count < 4 && !_unmatched.Contains(name))
                {
                    _unmatched.Add(name);
                }
                return;
            }

            // Both the chest and the drop have to be owned here before anything moves.
            if (!Ownership.IsReady(target))
            {
                _cWaitChest++;
                Ownership.Request(target);
                return;
            }
            if (!drop.CanPickup(true))
            {
                _cWaitItem++;
                drop.RequestOwn();
                return;
            }
            Ownership.Refresh(target);

            Vector3 from = drop.transform.position;
            // Load refreshes the drop's item data, so item and its stack are read again and the
            // count used is current.
            drop.Load();
            item = drop.m_itemData;
            int want = item.m_stack;
            // Returns without counting the drop if the stack is empty or the chest no longer holds
            // this item.
            if (want <= 0 || !target.GetInventory().HaveItem(name, false))
            {
                // The chest may no longer hold the item since the index was built.
                return;
            }
            // AddCounted's result is the number of units placed; a result of zero is counted as
            // "other".
            int added = Transfer.AddCounted(target.GetInventory(), item, want);
            if (added <= 0)
            {
                _cOther++;
                return;
            }
            _cStored++;
            _receivers.Add(target);
            // Group names are sorted case-insensitively and the first one labels the effect; a
            // chest in no group gets an empty label.
            List<string> names = new List<string>(Groups.Of(target));
            names.Sort(StringComparer.OrdinalIgnoreCase);
            PickupFx.Fly(from, target, names.Count > 0 ? names[0] : "");

            // A fully stored stack destroys the drop. Otherwise the rest stays on the ground and
            // is saved: a stack of 50 with 30 added leaves 20.
            if (added >= want)
            {
                ZNetScene.instance.Destroy(drop.gameObject);
            }
            else
            {
                item.m_stack = want - added;
                SaveFn?.Invoke(drop);
            }

            if (Plugin.LogTransfers.Value)
            {
                Plugin.Log.LogInfo($"[Ground] {added}x {Transfer.Name(name)} -> {Transfer.Describe(target)}"
                    + (added < want ? $" ({want - added} left on the ground, chest full)" : ""));
            }
        }

        /// <summary>
        /// If the delegate is missing or throws, MinAgeSeconds is returned. Since that value is not
        /// below the threshold, the drop counts as old enough.
        /// </summary>
        private static double Age(ItemDrop drop)
        {
            if (AgeFn == null)
            {
                return MinAgeSeconds;
            }
            try
            {
                return AgeFn(drop);
            }
            catch
            {
                return MinAgeSeconds;
            }
        }
    }
}
