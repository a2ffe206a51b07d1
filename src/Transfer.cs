using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CraftFromContainerGroups;

/// <summary>The undo handed back from a pull: which moves, plus the player's counts after them.</summary>
internal sealed class PullTicket
{
    internal readonly List<Transfer.Move> Moves = new();

    /// <summary>Post-pull counts of every item the pull put in the inventory: lets a return check that nothing was spent since.</summary>
    internal readonly Dictionary<string, int> CountsAfterPull = new();

    /// <summary>False when the pull moved nothing, so there is nothing to take back.</summary>
    public bool MovedAnything => Moves.Count > 0;

    // Later counts replace earlier ones.
    internal void Merge(PullTicket later)
    {
        if (later == null) return;
        Moves.AddRange(later.Moves);
        foreach (var kv in later.CountsAfterPull) CountsAfterPull[kv.Key] = kv.Value;
    }
}

/// <summary>
/// Moves items from group chests into the player's inventory, all-or-nothing: nothing leaves a chest unless the inventory has room for it.
/// </summary>
internal static class Transfer
{
    internal struct Move
    {
        public Container From;
        public ItemDrop.ItemData Item;
        public int Amount;
    }

    /// <summary>
    /// Moves whatever the player is missing of the needed items out of the nearby
    /// containers that belong to one of the selected groups.
    /// </summary>
    /// <param name="failMessage">Why it failed, if it did.</param>
    /// <param name="onlyFrom">
    /// Further filter on the source chests. The requirement is then judged against those chests alone.
    /// </param>
    public static bool PullMissing(Player p, Dictionary<string, int> needed, Vector3 origin, HashSet<string> groups, out string failMessage, out PullTicket ticket, System.Func<Container, bool> onlyFrom = null)
    {
        failMessage = null;
        ticket = null;
        var inv = p.GetInventory();

        // How much is actually MISSING after counting what the player already has.
        var shortfall = new Dictionary<string, int>();
        foreach (var kv in needed)
        {
            int have = inv.CountItems(kv.Key);
            // For example, needing 10 while holding 3 records a shortfall of 7. Items already
            // covered are left out, so an empty shortfall means there is nothing to pull.
            if (kv.Value - have > 0) shortfall[kv.Key] = kv.Value - have;
        }
        if (shortfall.Count == 0) return true;   // player already has everything.

        var from = Chests.Fresh(origin, groups);
        // After this filter, both the reachability check and the error counts see only these
        // chests.
        if (onlyFrom != null) from = from.Where(onlyFrom).ToList();
        // Only chests that are ready are drawn from; the others can only be asked for.
        var ready = from.Where(Ownership.IsReady).ToList();
        // Refreshing before Spare is read means the sums below use current chest contents.
        foreach (var c in ready) Ownership.Refresh(c);

        // Verify enough is reachable per item before anything moves. When chests that are not ready yet would cover the shortfall, ask for them and let the player try again.
        foreach (var kv in shortfall)
        {
            int reachable = ready.Sum(c => Chests.Spare(c, kv.Key));
            if (reachable < kv.Value)
            {
                var asked = from.Where(c => !Ownership.IsReady(c) && Chests.Spare(c, kv.Key) > 0).ToList();
                // Access is requested only when ready and pending chests together would cover the
                // shortfall. Otherwise a request could not help, and the real reason is reported
                // instead.
                if (asked.Count > 0 && reachable + asked.Sum(c => Chests.Spare(c, kv.Key)) >= kv.Value)
                {
                    foreach (var c in asked) Ownership.Request(c);
                    failMessage = "Getting chest access, try again";
                }
                else
                {
                    // Whose chest is open and holds what we need.
                    var busy = BusyChestWith(origin, groups, kv.Key, out string owner);
                    // An open chest holding the item is named first, because it is the likelier
                    // reason the item counted as unreachable.
                    failMessage = busy ? (owner == "You" ? "Close your open chest first" : owner + " is using that chest") :
                        $"Not enough {Name(kv.Key)} in your groups ({inv.CountItems(kv.Key) + reachable}/{needed[kv.Key]})";
                }
                return false;
            }
        }

        // Execute the pull, chest by chest.
        var moves = new List<Move>();
        foreach (var kv in shortfall)
        {
            int left = kv.Value;
            foreach (var chest in ready)
            {
                if (left <= 0) break;
                var cinv = chest.GetInventory();
                int cap = Chests.Spare(chest, kv.Key);
                int iters = 0;
                // The 64-iteration cap bounds the loop for one chest if a stack never shrinks.
                while (left > 0 && cap > 0 && iters++ < 64)
                {
                    var stk = cinv.GetItem(kv.Key);
                    if (stk == null || stk.m_stack <= 0) break;
                    // The amount is limited by the stack, by what is still missing and by the
                    // chest's spare amount, e.g. a stack of 50 with 7 missing and 20 spare takes
                    // 7.
                    int amount = Mathf.Min(Mathf.Min(stk.m_stack, left), cap);

                    var proto = stk.Clone(); proto.m_stack = amount;
                    // The room check comes before the removal, so a full inventory stops the pull
                    // before this chest is touched.
                    if (!inv.CanAddItem(proto, amount))
                    {
                        Rollback(p, moves);
                        failMessage = "Inventory full: make room to pull from chests";
                        return false;
                    }
                    // Take it only once the inventory is known to have room for it.
                    if (!cinv.RemoveItem(stk, amount))
                    {
                        Rollback(p, moves);
                        failMessage = "Couldn't take from a chest; nothing was moved";
                        Plugin.Log.LogWarning($"[Transfer] RemoveItem failed for {amount}x {kv.Key} in {Describe(chest)}; rolled back.");
                        return false;
                    }
                    // A separate copy is kept because proto is handed to AddItem and may end up
                    // inside the inventory.
                    var custody = proto.Clone();
                    // Measure what landed by count, not by AddItem's return; whatever did not land goes back to the chest, or at the player's feet.
                    int before = inv.CountItems(kv.Key, -1, false);
                    inv.AddItem(proto);
                    // The clamp stops unrelated count changes from recording more than was taken
                    // out of the chest.
                    int landed = Mathf.Clamp(inv.CountItems(kv.Key, -1, false) - before, 0, amount);
                    if (landed > 0) moves.Add(new Move { From = chest, Item = custody, Amount = landed });
                    if (landed < amount)
                    {
                        int back = AddCounted(cinv, custody, amount - landed);
                        // The part that lands neither in the chest nor in the inventory goes on
                        // the ground, so nothing is lost.
                        if (back < amount - landed) DropAtPlayer(p, custody, amount - landed - back);
                        Rollback(p, moves);
                        failMessage = "Inventory full: make room to pull from chests";
                        return false;
                    }
                    // The full amount is subtracted, since a partial landing has already returned
                    // above.
                    left -= amount; cap -= amount;
                }
            }
            if (left > 0)
            {
                // Pre-check said reachable; only a change in the chests between the two makes this true. Never craft short: put it back.
                Rollback(p, moves);
                failMessage = "Chest contents changed: nothing was moved";
                Plugin.Log.LogWarning($"[Transfer] Short by {left}x {kv.Key} after pre-check; rolled back.");
                return false;
            }
        }

        if (Plugin.LogTransfers.Value)
            foreach (var m in moves) Plugin.Log.LogInfo($"[Transfer] {m.Amount}x {Name(m.Item.m_shared.m_name)} from {Describe(m.From)} -> {p.GetPlayerName()}");
        // Later lookups must see the chests as they are after these moves.
        Chests.InvalidateCache();

        ticket = new PullTicket();
        ticket.Moves.AddRange(moves);
        foreach (var m in moves)
        {
            var key = m.Item.m_shared.m_name;
            // The count is read once, after all moves, so it includes every pull of that item.
            if (!ticket.CountsAfterPull.ContainsKey(key)) ticket.CountsAfterPull[key] = inv.CountItems(key, -1, false);
        }
        return true;
    }

    /// <summary>
    /// Whose busy chest in the area holds some of the item, so the failure can say who is using it.
    /// </summary>
    private static bool BusyChestWith(Vector3 origin, HashSet<string> groups, string item, out string who)
    {
        who = null;
        foreach (var c in Chests.Busy(origin, groups))
        {
            if (Chests.Spare(c, item) <= 0) continue;
            who = Chests.UserOf(c);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Gives the pulled items back, but only if none of them has been spent since the pull.
    /// </summary>
    public static void ReturnIfUnused(Player p, PullTicket ticket, string why)
    {
        // A ticket that has already been rolled back has its Moves cleared, so a second return
        // does nothing.
        if (p == null || ticket == null || !ticket.MovedAnything) return;
        var inv = p.GetInventory();
        // Only unwind if NOTHING has been spent since the pull: otherwise the unwind would take back items the player has already used.
        foreach (var kv in ticket.CountsAfterPull)
            if (inv.CountItems(kv.Key, -1, false) < kv.Value) return;
        if (Plugin.LogTransfers.Value) Plugin.Log.LogInfo($"[Transfer] {why}: returning pulled items");
        Rollback(p, ticket.Moves);
    }

    /// <summary>
    /// Gives back only the part of a pull that is still unused, clamped to what was pulled, taking the latest moves first.
    /// </summary>
    public static void ReturnLeftovers(Player p, PullTicket ticket, string why)
    {
        if (p == null || ticket == null || !ticket.MovedAnything) return;
        var inv = p.GetInventory();
        var pulled = new Dictionary<string, int>();
        foreach (var m in ticket.Moves)
        {
            var key = m.Item.m_shared.m_name;
            pulled[key] = (pulled.TryGetValue(key, out var n) ? n : 0) + m.Amount;
        }

        var returning = new List<Move>();
        foreach (var kv in pulled)
        {
            // This is the count held apart from the pulled items. For example, 12 after pulling 7
            // gives 5; holding 9 now means 4 are unused.
            int heldBefore = ticket.CountsAfterPull.TryGetValue(kv.Key, out var countAfterPull) ? countAfterPull - kv.Value : 0;
            // Unused is clamped to between 0 and the amount pulled, so it never returns more than
            // came from the chests.
            int unused = Mathf.Clamp(inv.CountItems(kv.Key, -1, false) - heldBefore, 0, kv.Value);
            if (unused <= 0) continue;
            // The latest moves are walked first, so the earliest chests keep what was used.
            for (int i = ticket.Moves.Count - 1; i >= 0 && unused > 0; i--)
            {
                var m = ticket.Moves[i];
                if (m.Item.m_shared.m_name != kv.Key) continue;
                int give = Mathf.Min(m.Amount, unused);
                // Inserting at the front keeps the moves in their original order, and Rollback
                // then processes them last to first.
                returning.Insert(0, new Move { From = m.From, Item = m.Item, Amount = give });
                unused -= give;
            }
        }
        if (returning.Count == 0) return;

        if (Plugin.LogTransfers.Value) Plugin.Log.LogInfo($"[Transfer] {why}: returning what wasn't used");
        Rollback(p, returning);
    }

    /// <summary>
    /// Puts the moved items back.
    /// </summary>
    /// <remarks>
    /// Two rules: never give back more than the player still holds, and never lose anything: what a chest will not take stays in the inventory or, failing that, is dropped at the player's feet. (Count-based, since the item objects were cloned during the move.)
    /// </remarks>
    private static void Rollback(Player p, List<Move> moves)
    {
        var inv = p.GetInventory();
        // Moves are undone newest first.
        for (int i = moves.Count - 1; i >= 0; i--)
        {
            var m = moves[i];
            try
            {
                // The items stay in the inventory when the chest is gone or not ready; nothing is
                // forced into it.
                if (m.From == null || !Ownership.IsReady(m.From))
                {
                    Plugin.Log.LogInfo($"[Transfer] Kept {m.Amount}x {Name(m.Item.m_shared.m_name)} in your inventory (chest no longer available).");
                    continue;
                }
                int have = inv.CountItems(m.Item.m_shared.m_name, -1, false);
                // The amount returned is capped at what the player still holds.
                int back = Mathf.Min(have, m.Amount);
                if (back <= 0) continue;
                var proto = m.Item.Clone(); proto.m_stack = back;
                // The chest is checked for room before anything leaves the inventory.
                if (!m.From.GetInventory().CanAddItem(proto, back))
                {
                    Plugin.Log.LogInfo($"[Transfer] Kept {back}x {Name(proto.m_shared.m_name)} in your inventory (chest is full now).");
                    continue;
                }
                inv.RemoveItem(m.Item.m_shared.m_name, back, -1, false);
                int returned = AddCounted(m.From.GetInventory(), proto, back);
                if (returned > 0) Plugin.Log.LogInfo($"[Transfer] Returned {returned}x {Name(proto.m_shared.m_name)} to {Describe(m.From)}");
                int keep = back - returned;
                // Whatever the chest did not accept goes back to the inventory first, and only the
                // rest is dropped.
                if (keep > 0) keep -= AddCounted(inv, proto, keep);
                if (keep > 0) DropAtPlayer(p, proto, keep);
            }
            catch (System.Exception e) { Plugin.Log.LogError($"[Transfer] Rollback step failed: {e}"); }
        }
        // This empties the caller's list, so a rolled-back ticket reports MovedAnything as false
        // afterwards.
        moves.Clear();
        // Cached chest contents no longer match after items have gone back.
        Chests.InvalidateCache();
    }

    /// <summary>Last resort: item in the world at the player's feet beats item gone.</summary>
    private static void DropAtPlayer(Player p, ItemDrop.ItemData proto, int amount)
    {
        if (amount <= 0) return;
        var stack = proto.Clone(); stack.m_stack = amount;
        // The drop point is one unit above the player.
        var pos = p.transform.position + Vector3.up;
        ItemDrop.DropItem(stack, amount, pos, Quaternion.identity);
        Plugin.Log.LogWarning($"[Transfer] Couldn't return {amount}x {Name(stack.m_shared.m_name)}; dropped it at your feet.");
        p.Message(MessageHud.MessageType.Center, $"Dropped {amount}x {Name(stack.m_shared.m_name)} at your feet");
    }

    /// <summary>AddItem may leave the item unadded when the target is full: returns how many really moved into the target.</summary>
    public static int AddCounted(Inventory target, ItemDrop.ItemData proto, int amount)
    {
        if (target == null || amount <= 0) return 0;
        string key = proto.m_shared.m_name;
        var stack = proto.Clone(); stack.m_stack = amount;
        int before = target.CountItems(key, -1, false);
        target.AddItem(stack);
        // The clamp ignores any count change beyond what this call added.
        return Mathf.Clamp(target.CountItems(key, -1, false) - before, 0, amount);
    }

    public static string Describe(Container c)
    {
        // Unity's null check is used here, so a destroyed container still gets a description.
        if (!c) return "(gone chest)";
        var pos = c.transform.position;
        var prefab = c.gameObject.name.Replace("(Clone)", "");
        var group = Groups.Display(Util.NView(c));
        return $"{prefab} [{group}] at ({pos.x:F0}, {pos.y:F0}, {pos.z:F0})";
    }

    /// <summary>Display name for an item's name token.</summary>
    public static string Name(string token) => GroupMenu.Localize(token);

    public static void Debug(string msg) { if (Plugin.LogTransfers.Value) Plugin.Log.LogDebug(msg); }
}
