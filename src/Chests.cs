using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CraftFromContainerGroups
{
    /// <summary>
    /// Which chests each part of Valheim can reach right now.
    /// </summary>
    internal static class Chests
    {
        private static readonly HashSet<Container> All = new HashSet<Container>();

        private static readonly Func<Container, long, bool> CheckAccessFn = Util.Link<Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess"));

        /// <summary>
        /// What each menu shows, so one opening can't ask for the same chests over and over.
        /// </summary>
        private static readonly Dictionary<string, CacheEntry> DisplayCache = new Dictionary<string, CacheEntry>();

        private const float DisplayCacheSeconds = 0.5f;

        private static HashSet<string> _lastGroupsRef;

        private static string _lastGroupsSig;

        private static CacheEntry _lastEntry;

        private static HashSet<string> _lastEntryGroups;

        private static int _lastEntryX, _lastEntryY, _lastEntryZ;

        /// <summary>
        /// Bumped once per change, so anything built from the caches can tell it's out of date.
        /// </summary>
        public static int Version { get; private set; }

        /// <summary>
        /// Opening a build menu, leaving one, or standing up changes which chests are eligible without anything
        /// in them having changed, so the caches are checked by signature as well as by any edit to one of them.
        /// </summary>
        public static void InvalidateCache()
        {
            DisplayCache.Clear();
            _lastEntry = null;
            Version++;
        }

        public static void Register(Container c)
        {
            if (c != null)
            {
                All.Add(c);
            }
        }

        public static IEnumerable<Container> AllLoaded()
        {
            All.RemoveWhere(c => c == null);
            return All;
        }

        /// <summary>
        /// Within range, in a group we're allowed to reach, with something in it.
        /// </summary>
        public static List<Container> Eligible(Vector3 origin, HashSet<string> groups)
        {
            return Entry(origin, groups).Chests;
        }

        private static CacheEntry Entry(Vector3 origin, HashSet<string> groups)
        {
            if (groups == null || groups.Count == 0)
            {
                // An empty or null group set reaches nothing. A throwaway entry is returned so it
                // never occupies the fast path or the keyed cache.
                return new CacheEntry { Chests = new List<Container>(), Time = Time.time };
            }

            // Rounded to whole units, so small movements in place reuse the same entry instead of
            // asking again. For example, 10.4 and 10.6 round to 10 and 11, which makes them
            // different keys.
            int x = Mathf.RoundToInt(origin.x);
            int y = Mathf.RoundToInt(origin.y);
            int z = Mathf.RoundToInt(origin.z);
            // The fast path compares the group set by reference, not by contents. A new set with
            // the same names misses here and falls through to the keyed cache.
            if (_lastEntry != null && ReferenceEquals(groups, _lastEntryGroups) && x == _lastEntryX && y == _lastEntryY && z == _lastEntryZ
                && Time.time - _lastEntry.Time < DisplayCacheSeconds)
            {
                return _lastEntry;
            }

            CacheEntry entry = EntrySlow(groups, x, y, z, origin);
            _lastEntry = entry;
            _lastEntryGroups = groups;
            _lastEntryX = x;
            _lastEntryY = y;
            _lastEntryZ = z;
            return entry;
        }

        private static CacheEntry EntrySlow(HashSet<string> groups, int x, int y, int z, Vector3 origin)
        {
            // The sorted signature is rebuilt only when a different set object arrives. Sorting
            // with OrdinalIgnoreCase makes sets holding the same names in a different order share
            // one key.
            if (!ReferenceEquals(groups, _lastGroupsRef))
            {
                List<string> sorted = new List<string>(groups);
                sorted.Sort(StringComparer.OrdinalIgnoreCase);
                _lastGroupsSig = string.Join(",", sorted.ToArray());
                _lastGroupsRef = groups;
            }

            // The key is the signature plus the rounded position, for example "a,b|10,2,-5".
            // Entries for one place and group set are therefore shared across menus.
            string key = _lastGroupsSig + "|" + x + "," + y + "," + z;
            if (DisplayCache.TryGetValue(key, out CacheEntry hit) && Time.time - hit.Time < DisplayCacheSeconds)
            {
                return hit;
            }

            // This bounds the cache by dropping everything once it holds more than 32 keys, rather
            // than evicting by age. Entries older than half a second are otherwise only ignored,
            // not removed.
            if (DisplayCache.Count > 32)
            {
                DisplayCache.Clear();
            }

            CacheEntry entry = new CacheEntry { Chests = Fresh(origin, groups), Time = Time.time };
            DisplayCache[key] = entry;
            return entry;
        }

        private sealed class CacheEntry
        {
            public List<Container> Chests;

            public float Time;

            /// <summary>
            /// How many of an item exist across this entry's chests, keeping in mind what each one refuses to give. 
            /// </summary>
            public readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        }

        public static List<Container> Fresh(Vector3 origin, HashSet<string> groups)
        {
            List<Container> chests = new List<Container>();
            if (groups == null || groups.Count == 0)
            {
                return chests;
            }

            // Destroyed Unity objects compare equal to null, so they are pruned before any
            // transform is read.
            All.RemoveWhere(c => c == null);
            float range = Plugin.Range.Value;
            // With no local player the id is 0, so the access check runs against id 0.
            long playerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;

            foreach (Container c in All)
            {
                if (!InGroupsAndRange(c, origin, groups, range))
                {
                    continue;
                }

                if (InUse(c))
                {
                    continue;
                }

                if (!HasAccess(c, playerId))
                {
                    continue;
                }

                // The same ward check the game applies to a chest that's guarded.
                if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, false, false))
                {
                    continue;
                }

                chests.Add(c);
            }

            // Nearest first, so any caller that takes items in list order empties the closest
            // chests before farther ones.
            chests.Sort((a, b) => (origin - a.transform.position).sqrMagnitude.CompareTo((origin - b.transform.position).sqrMagnitude));
            return chests;
        }

        /// <summary>
        /// The chests in our groups within range that someone is using right now. They're the ones whose numbers
        /// drift as they read, and the ones to say "closed" about.
        /// </summary>
        public static List<Container> Busy(Vector3 origin, HashSet<string> groups)
        {
            List<Container> busy = new List<Container>();
            if (groups == null || groups.Count == 0)
            {
                return busy;
            }

            float range = Plugin.Range.Value;
            // All is not pruned here. The c != null test in the condition skips destroyed chests
            // instead.
            foreach (Container c in All)
            {
                if (c != null && InGroupsAndRange(c, origin, groups, range) && InUse(c))
                {
                    busy.Add(c);
                }
            }

            return busy;
        }

        /// <summary>
        /// The test every kind of chest shares: close enough, in a group we're allowed, with an inventory.
        /// </summary>
        private static bool InGroupsAndRange(Container c, Vector3 origin, HashSet<string> groups, float range)
        {
            if (c == null || (origin - c.transform.position).sqrMagnitude > range * range)
            {
                return false;
            }

            ZNetView nview = Util.NView(c);
            if (nview == null || !nview.IsValid() || !Groups.Of(nview).Overlaps(groups))
            {
                return false;
            }

            return c.GetInventory() != null;
        }

        /// <summary>
        /// True when the game won't hand this chest's items over: someone has it open. A chest we own is only in
        /// use when it's the one open in our own menu; one owned elsewhere counts as in use when it recently
        /// refused us.
        /// </summary>
        public static bool InUse(Container c)
        {
            if (c == null)
            {
                return false;
            }

            ZNetView nview = Util.NView(c);
            if (nview == null || !nview.IsValid())
            {
                // With no valid network view there is no owner to ask, so the game's own in-use
                // flag decides.
                return c.IsInUse();
            }

            if (nview.IsOwner())
            {
                // Ours: only in use when it's the chest open in this menu.
                return c.IsInUse() && ReferenceEquals(Context.OpenChest(), c);
            }

            // For a chest owned elsewhere, the local IsInUse flag is not consulted; only a recent
            // refusal counts.
            return Ownership.RecentlyRefused(c);
        }

        /// <summary>
        /// A message for why a request found nothing, from what's loaded. Naming what's actually there is what
        /// makes "chests are out of range" answerable.
        /// </summary>
        public static string WhyNothing(Vector3 origin, HashSet<string> groups, IList<string> names)
        {
            List<string> reasons = new List<string>();
            float range = Plugin.Range.Value;
            All.RemoveWhere(c => c == null);

            int shown = 0;
            foreach (string name in names)
            {
                // At most four items are explained. A fifth name adds "..." and stops, so the
                // message stays short.
                if (shown++ >= 4)
                {
                    reasons.Add("...");
                    break;
                }

                float nearestInGroup = float.MaxValue;
                float nearestOther = float.MaxValue;
                ZNetView elsewhere = null;

                foreach (Container c in All)
                {
                    ZNetView nview = Util.NView(c);
                    if (nview == null || !nview.IsValid())
                    {
                        continue;
                    }

                    Inventory inv = c.GetInventory();
                    if (inv == null || inv.CountItems(name) <= 0)
                    {
                        continue;
                    }

                    // This is true distance rather than squared distance, because the value is
                    // printed in metres.
                    float d = Vector3.Distance(origin, c.transform.position);
                    if (Groups.Of(nview).Overlaps(groups))
                    {
                        if (d < nearestInGroup)
                        {
                            nearestInGroup = d;
                        }
                    }
                    else if (d < nearestOther)
                    {
                        nearestOther = d;
                        elsewhere = nview;
                    }
                }

                string display = Transfer.Name(name);
                // An in-group chest within range that still holds the item means a filter in Fresh
                // rejected it, not the range.
                if (nearestInGroup <= range)
                {
                    // There's one here. Usually it's warded, private or someone's opening it, and saying "chests
                    // are out of range" sent people chasing the wrong problem.
                    reasons.Add($"{display}: a chest in its groups {nearestInGroup:0.0} m away has some, but none it may take (Leave 1, open, private or warded)");
                }
                else if (nearestInGroup < float.MaxValue)
                {
                    reasons.Add($"{display}: nearest chest in its groups is {nearestInGroup:0.0} m away (Range is {range:0} m)");
                }
                else if (elsewhere != null)
                {
                    string g = Groups.Display(elsewhere);
                    reasons.Add($"{display}: no chest in its groups has any; nearest is {nearestOther:0.0} m away, in {(g.Length > 0 ? g : "no group")}");
                }
                else
                {
                    reasons.Add($"{display}: no loaded chest has any");
                }
            }

            return string.Join("; ", reasons.ToArray());
        }

        /// <summary>
        /// Who owns this chest's network object right now, or "Someone" when there's nothing to say.
        /// </summary>
        public static string UserOf(Container c)
        {
            try
            {
                ZNetView nview = Util.NView(c);
                if (nview == null || !nview.IsValid() || ZNet.instance == null)
                {
                    return "Someone";
                }

                return PlayerName(nview.GetZDO().GetOwner());
            }
            catch
            {
                // It's all for the message.
            }

            return "Someone";
        }

        /// <summary>
        /// The name of a player by their uid: "nobody" for none, "You" for us, "Someone" when they can't be named.
        /// </summary>
        public static string PlayerName(long uid)
        {
            try
            {
                if (uid == 0L)
                {
                    return "nobody";
                }

                if (uid == ZNet.GetUID())
                {
                    return "You";
                }

                if (ZNet.instance != null)
                {
                    foreach (ZNet.PlayerInfo p in ZNet.instance.GetPlayerList())
                    {
                        if (p.m_characterID.UserID == uid && !string.IsNullOrEmpty(p.m_name))
                        {
                            return p.m_name;
                        }
                    }
                }
            }
            catch
            {
                // Someone we can't name.
            }

            return "Someone";
        }

        private static bool HasAccess(Container c, long playerId)
        {
            // When CheckAccess can't be linked or it throws, access is assumed. A chest is then
            // filtered only by range, group, use and ward.
            if (CheckAccessFn == null)
            {
                return true;
            }

            try
            {
                return CheckAccessFn(c, playerId);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Whether the chest is marked to keep one of whatever it's storing. Reads cfcg_keep1, which is stored
        /// on the ZDO, so it's the real answer on a client too.
        /// </summary>
        public static bool KeepsOne(Container c)
        {
            return Groups.GetInt(Util.NView(c), Groups.Keep1Key) != 0;
        }

        /// <summary>
        /// How many of an item may be taken from a chest, which is all of them unless the chest keeps one.
        /// </summary>
        public static int Spare(Container c, string itemName)
        {
            if (c == null || c.GetInventory() == null)
            {
                return 0;
            }

            int total = c.GetInventory().CountItems(itemName);
            if (total <= 0 || !KeepsOne(c))
            {
                return total;
            }

            // Keeping one leaves a single item behind. For example, 5 in the chest gives 4 spare,
            // and 1 gives 0.
            return total - 1;
        }

        /// <summary>
        /// How many of an item are available from the chests we can reach right now, each one keeping in mind
        /// what it refuses to give. Cached per menu like the chest list itself, so redrawing requirements across
        /// every recipe can't recount every chest per requirement.
        /// </summary>
        public static int Count(Vector3 origin, HashSet<string> groups, string itemName)
        {
            CacheEntry entry = Entry(origin, groups);
            if (entry.Counts.TryGetValue(itemName, out int known))
            {
                return known;
            }

            int count = 0;
            foreach (Container c in entry.Chests)
            {
                // Spare already subtracts the kept item for each chest. For example, chests with 5
                // (keep one) and 3 give 4 + 3 = 7.
                count += Spare(c, itemName);
            }

            entry.Counts[itemName] = count;
            return count;
        }
    }
}
