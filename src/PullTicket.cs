using System.Collections.Generic;

namespace CraftFromContainerGroups
{
    // The result of one successful group pull: the physical moves to roll back, and the resulting
    // per-item-name totals so callers can size the crafted/built batch exactly
    internal sealed class PullTicket
    {
        internal readonly List<Transfer.Move> Moves = new List<Transfer.Move>();
        internal readonly Dictionary<string, int> CountsAfterPull = new Dictionary<string, int>();

        public bool MovedAnything => Moves.Count > 0;

        internal void Merge(PullTicket later)
        {
            if (later == null) return;
            Moves.AddRange(later.Moves);
            // Counts from the later pull replace earlier ones for the same item, since they are
            // taken after it.
            foreach (var kv in later.CountsAfterPull) CountsAfterPull[kv.Key] = kv.Value;
        }
    }
}
