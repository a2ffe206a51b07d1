using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CraftFromContainerGroups
{
    // The container-groups: group lists stored per chest in its network data (comma separated,
    // so they survive restarts and reach everyone), the auto-fill switch, the per-storage
    // settings, bulk assignment, your name list, the pending renames, the private groups
    // (~ tags), and the groups that other players have shared with you.
    internal static class Groups
    {
        // ---------- per-object network data ----------

        public const string GroupsKey = "cfcg_groups";       // list of group tags
        public const string SetGroupRpc = "cfcg_SetGroup";

        public const string AutoFillKey = "cfcg_autofill";
        public const string SetAutoFillRpc = "cfcg_SetAutoFill";

        public const string Keep1Key = "cfcg_keep1";         // keep one of the last resource (0 off, 1 yes, -1 ask)
        public const string OrderKey = "cfcg_order";         // one-shot order: how many more a machine pulls
        public const string DropFoodKey = "cfcg_dropfood";   // drop food copies (-1 ask, 1 on, 0 off)
        public const string PlanBuildKey = "cfcg_planbuild"; // find on-hand materials while building (-1 ask, 1 on, 0 off)
        public const string PickKey = "cfcg_pick";           // what a machine pulls (0 anything, else the item's hash)
        public const string SetIntRpc = "cfcg_SetInt";

        private static readonly HashSet<string> IntKeys = new HashSet<string>
        {
            Keep1Key, OrderKey, DropFoodKey, PlanBuildKey, PickKey,
        };

        public static string Raw(ZNetView nview)
        {
            if (nview == null || !nview.IsValid()) return "";
            ZDO zdo = nview.GetZDO();
            // The pending local write wins over the object's own value, so the panel shows what
            // was just chosen.
            if (TryWaiting(zdo, GroupsKey, out Waiting w)) return w.Str;
            return RawZdo(zdo);
        }

        // What the object itself says. Raw (and Of, Display, Can) first overlay the write
        // this client made and is still waiting on.
        private static string RawZdo(ZDO zdo) => zdo.GetString(GroupsKey, "") ?? "";

        // Parsed (private tags filtered) is cached per raw string: the same lists are asked
        // about over and over.
        private static readonly Dictionary<string, HashSet<string>> ParseCache =
            new Dictionary<string, HashSet<string>>();
        // What a parse yields when the chest has nothing: built once and shared, so the very
        // common "no groups" chests don't build an empty set each.
        private static readonly HashSet<string> EmptySet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static HashSet<string> Of(ZNetView nview)
        {
            LoadAccess();
            string raw = Raw(nview);
            // The shared EmptySet is returned here; callers that need to modify must copy it, as
            // Bulk does.
            if (raw.Length == 0) return EmptySet;
            // The cached set is shared between callers with the same raw string and must not be
            // modified.
            if (ParseCache.TryGetValue(raw, out HashSet<string> parsed)) return parsed;
            // The cache is cleared outright once it exceeds 1024 raw strings, so it stays bounded
            // without tracking use.
            if (ParseCache.Count > 1024) ParseCache.Clear();
            // Private tags this player cannot see are filtered out here. Callers of Of never
            // receive them.
            parsed = new HashSet<string>(Split(raw).Where(CanSee), Cmp);
            ParseCache[raw] = parsed;
            return parsed;
        }

        public static HashSet<string> Of(Component c) =>
            c == null ? Empty() : Of(Util.NView(c));

        // One per call (never the shared EmptySet: callers add and remove in them).
        public static HashSet<string> Empty() => new HashSet<string>(Cmp);

        public static HashSet<string> Parse(string raw) => new HashSet<string>(Split(raw), Cmp);

        public static string Display(ZNetView nview)
        {
            var list = Of(nview).Select(Name).ToList();
            list.Sort(Cmp);
            return list.Count == 0 ? "" : string.Join(", ", list.ToArray());
        }

        // Overwrites the groups the local player is allowed to see. Tags from groups they can
        // not see are kept.
        public static bool SetAll(ZNetView nview, IEnumerable<string> groups)
        {
            if (nview == null || !nview.IsValid()) return false;
            List<string> edited = groups
                .Select(Clean)
                .Where(g => g.Length > 0)
                .Distinct(Cmp)
                .ToList();
            // Tags hidden from this player are carried over so an edit never erases another
            // player's private groups.
            foreach (string tag in Split(Raw(nview)))
                if (!CanSee(tag) && !edited.Contains(tag, Cmp)) edited.Add(tag);
            return Set(nview, string.Join(",", edited.ToArray()));
        }

        private static bool Set(ZNetView nview, string raw)
        {
            raw = raw ?? "";
            ZDO zdo = nview.GetZDO();
            if (nview.IsOwner())
            {
                WriteGroups(zdo, raw);
                ForgetWaiting(zdo, GroupsKey);
                return true;
            }
            nview.InvokeRPC(SetGroupRpc, raw);
            // A non-owner returns false, but Raw shows the wanted list from now on until the
            // owner's write arrives or is overtaken.
            Wait(zdo, GroupsKey, raw, 0, RawZdo(zdo), 0);
            return false;
        }

        private static void WriteGroups(ZDO zdo, string raw)
        {
            zdo.Set(GroupsKey, raw);
        }

        public static bool AutoFill(ZNetView nview)
        {
            if (nview == null || !nview.IsValid()) return false;
            if (TryWaiting(nview.GetZDO(), AutoFillKey, out Waiting w)) return w.Num != 0;
            return nview.GetZDO().GetBool(AutoFillKey, false);
        }

        public static bool SetAutoFill(ZNetView nview, bool on)
        {
            if (nview == null || !nview.IsValid()) return false;
            ZDO zdo = nview.GetZDO();
            if (nview.IsOwner())
            {
                zdo.Set(AutoFillKey, on);
                ForgetWaiting(zdo, AutoFillKey);
                return true;
            }
            nview.InvokeRPC(SetAutoFillRpc, on);
            // Bools are tracked as 1/0 in Num so the same waiting entry type serves every key.
            // AutoFill reads Num != 0.
            Wait(zdo, AutoFillKey, null, on ? 1 : 0, null, zdo.GetBool(AutoFillKey, false) ? 1 : 0);
            return false;
        }

        public static int GetInt(ZNetView nview, string key)
        {
            if (nview == null || !nview.IsValid()) return 0;
            if (TryWaiting(nview.GetZDO(), key, out Waiting w)) return w.Num;
            return nview.GetZDO().GetInt(key, 0);
        }

        public static bool SetInt(ZNetView nview, string key, int value)
        {
            // Only the known int keys may be written, on this side and in the RPC handler.
            if (nview == null || !nview.IsValid() || !IntKeys.Contains(key)) return false;
            ZDO zdo = nview.GetZDO();
            if (nview.IsOwner())
            {
                zdo.Set(key, value);
                ForgetWaiting(zdo, key);
                return true;
            }
            nview.InvokeRPC(SetIntRpc, key, value);
            Wait(zdo, key, null, value, null, zdo.GetInt(key, 0));
            return false;
        }

        // ---------- waiting for the owner's answer ----------
        //
        // SetGroup / SetAutoFill / SetInt send the change to whoever owns the object; on a
        // remote client the wanted value is remembered and shown until the object carries it.
        // The confirmation can be lost, so every remembered write is checked: when the client
        // owns the object itself it writes the value, otherwise it sends the RPC again.

        private sealed class Waiting
        {
            public ZDOID Id;
            public string Key;   // GroupsKey for the group list, anything else is an int key
            public string Str;   // the wanted group list
            public int Num;      // the wanted number
            public string BeforeStr;
            public int BeforeNum;
            public float Sent;
            public int Resent;
        }

        private static readonly Dictionary<string, Waiting> WaitingWrites =
            new Dictionary<string, Waiting>();
        private static float _nextWaitCheck;

        private static readonly StringComparer Cmp = StringComparer.OrdinalIgnoreCase;

        private static string WaitKey(ZDO zdo, string key) => zdo.m_uid + "|" + key;

        private static bool TryWaiting(ZDO zdo, string key, out Waiting w)
        {
            // Looked up only when something is waiting, so the common path builds no key string.
            if (zdo != null && WaitingWrites.Count > 0 && WaitingWrites.TryGetValue(WaitKey(zdo, key), out w))
                return true;
            w = null;
            return false;
        }

        private static void ForgetWaiting(ZDO zdo, string key)
        {
            if (WaitingWrites.Count > 0) WaitingWrites.Remove(WaitKey(zdo, key));
        }

        // Remember what the object said before (beforeStr / beforeNum). The wanted value
        // is removed again once the object shows it, or once it shows anything other than
        // the old value - then another player changed it meanwhile, and a write that failed
        // for a while must not snap back over that newer change.
        private static void Wait(ZDO zdo, string key, string str, int num, string beforeStr, int beforeNum)
        {
            string id = WaitKey(zdo, key);
            // A second write to the same key replaces the wanted value but keeps the first
            // before-value. A later change by someone else is still measured against what the
            // object held before this client started writing.
            if (WaitingWrites.TryGetValue(id, out Waiting w))
            {
                w.Str = str;
                w.Num = num;
                w.Sent = Time.time;
                return;
            }
            WaitingWrites[id] = new Waiting
            {
                Id = zdo.m_uid,
                Key = key,
                Str = str,
                Num = num,
                BeforeStr = beforeStr,
                BeforeNum = beforeNum,
                Sent = Time.time,
            };
        }

        // Is there still an answer missing for this piece?
        public static bool IsWaiting(ZNetView nview)
        {
            if (nview == null || !nview.IsValid() || WaitingWrites.Count == 0) return false;
            string prefix = nview.GetZDO().m_uid + "|";
            foreach (string id in WaitingWrites.Keys)
                if (id.StartsWith(prefix, StringComparison.Ordinal)) return true;
            return false;
        }

        private static void CheckWaiting()
        {
            if (WaitingWrites.Count == 0 || Time.time < _nextWaitCheck || ZDOMan.instance == null) return;
            // Checked at most every 2 seconds, so the per-frame Tick stays cheap while writes are
            // pending.
            _nextWaitCheck = Time.time + 2f;
            foreach (string id in WaitingWrites.Keys.ToList())
            {
                Waiting w = WaitingWrites[id];
                ZDO zdo = ZDOMan.instance.GetZDO(w.Id);
                // An entry for an object that never comes back into view stays in the map and is
                // never resent.
                if (zdo == null) continue; // not in view - kept until it is, or forever if it is gone
                bool groupKey = w.Key == GroupsKey;
                // The write has landed: the object now carries the wanted value.
                bool shows = groupKey ? RawZdo(zdo) == w.Str : zdo.GetInt(w.Key, 0) == w.Num;
                // The object shows something other than the value it held when the write was made,
                // so another change won. The entry is dropped instead of forcing this one over it.
                bool overtaken = groupKey ? RawZdo(zdo) != w.BeforeStr : zdo.GetInt(w.Key, 0) != w.BeforeNum;
                // Removing is allowed here because the loop walks a copy of the keys.
                if (shows || overtaken) WaitingWrites.Remove(id);
                else if (zdo.IsOwner())
                {
                    // This client owns the object now - the value is written locally.
                    if (groupKey) WriteGroups(zdo, w.Str);
                    else zdo.Set(w.Key, w.Num);
                    WaitingWrites.Remove(id);
                    if (Plugin.LogTransfers.Value) Plugin.Log.LogInfo(
                        "[Groups] Saved a waiting change (" + w.Key + ") now that your game controls the object");
                    Chests.InvalidateCache();
                }
                else if (Time.time - w.Sent > 60f && w.Resent < 5 && ZNetScene.instance != null)
                {
                    ZNetView nv = ZNetScene.instance.FindInstance(zdo);
                    if (nv != null && nv.IsValid())
                    {
                        if (groupKey) nv.InvokeRPC(SetGroupRpc, w.Str);
                        else if (w.Key == AutoFillKey) nv.InvokeRPC(SetAutoFillRpc, w.Num != 0);
                        else nv.InvokeRPC(SetIntRpc, w.Key, w.Num);
                    }
                    // Resetting the send time spaces the next resend another 60 seconds out.
                    w.Sent = Time.time;
                    w.Resent++;
                }
            }
        }

        public static void RegisterRpc(ZNetView nview)
        {
            if (nview == null || !nview.IsValid()) return;
            // Apply pending renames to objects that came into view - only the owner may write.
            if (nview.IsOwner() && PendingOps().Count > 0) ApplyOps(nview, PendingOps());
            try
            {
                nview.Register<string>(SetGroupRpc, (sender, raw) =>
                {
                    // The handler writes only on the owner. Other clients ignore the call, and the
                    // sender keeps retrying through the waiting list.
                    if (nview != null && nview.IsValid() && nview.IsOwner())
                        WriteGroups(nview.GetZDO(), raw ?? "");
                });
            }
            catch (ArgumentException) { /* prefab already carries this RPC */ }

            try
            {
                nview.Register<bool>(SetAutoFillRpc, (sender, on) =>
                {
                    if (nview != null && nview.IsValid() && nview.IsOwner())
                    {
                        nview.GetZDO().Set(AutoFillKey, on);
                    }
                });
            }
            catch (ArgumentException) { /* already registered */ }

            try
            {
                nview.Register<string, int>(SetIntRpc, (sender, key, value) =>
                {
                    // The key is checked against IntKeys so a remote call cannot set arbitrary
                    // values on the object.
                    if (nview != null && nview.IsValid() && nview.IsOwner() && IntKeys.Contains(key ?? ""))
                        nview.GetZDO().Set(key, value);
                });
            }
            catch (ArgumentException) { /* already registered */ }
        }

        // Assigns groups to many pieces at once. add: add the groups instead of removing them.
        // Storages someone has open are left alone.
        public static int Bulk(IEnumerable<Component> things, HashSet<string> groups, bool add)
        {
            int changed = 0;
            foreach (Component thing in things)
            {
                ZNetView nv = thing != null ? Util.NView(thing) : null;
                if (nv == null || !nv.IsValid()) continue;
                // Skipping open storages means the returned count includes only pieces actually
                // written.
                if (thing is Container box && Chests.InUse(box)) continue;
                HashSet<string> before = Of(nv);
                // A copy is made because Of may return the cached or shared set.
                HashSet<string> set = new HashSet<string>(before, Cmp);
                foreach (string g in groups)
                {
                    // Groups this player may not edit on this piece are skipped silently, so some
                    // pieces may change only partly.
                    if (!CanEdit(g, thing)) continue;
                    if (add) set.Add(g);
                    else set.Remove(g);
                }
                // A write is sent only when the visible set really changed, which avoids needless
                // RPCs.
                if (!set.SetEquals(before))
                {
                    SetAll(nv, set);
                    changed++;
                }
            }
            return changed;
        }

        // Did the local player build this piece?
        public static bool BuiltByMe(Component c)
        {
            Piece piece = Util.PieceOf(c);
            return piece != null && Player.m_localPlayer != null
                   && piece.GetCreator() == Player.m_localPlayer.GetPlayerID();
        }

        // ---------- your name list ----------

        public static List<string> Known()
        {
            LoadAccess();
            var list = new List<string>(_mine.Keys);              // your private groups
            list.AddRange(_shared.Keys);                          // shared with you
            list.AddRange(Split(Plugin.MyGroups.Value));          // your public names
            list.AddRange(Split(Plugin.DefaultGroups.Value).Where(CanSee)); // default tags
            list = list.Distinct(Cmp).ToList();

            // This set keeps the first occurrence order while tags seen on objects in view are
            // appended.
            var seen = new HashSet<string>(list, Cmp);
            foreach (ZNetView nview in Registry.AllTaggable())
                foreach (string tag in Split(Raw(nview)))
                    if (CanSee(tag) && seen.Add(tag)) list.Add(tag);

            List<KeyValuePair<string, string>> ops = PendingOps();
            // Tags with a pending rename or delete are hidden so an old name does not reappear in
            // the list.
            if (ops.Count > 0) list.RemoveAll(g => ops.Any(o => Cmp.Equals(o.Key, g)));
            list.Sort((a, b) => Cmp.Compare(Name(a), Name(b)));
            return list;
        }

        public static string Create(string name)
        {
            name = NameOnly(name);
            if (name.Length == 0) return "";
            // An existing group with the same display name is reused instead of creating a
            // duplicate.
            foreach (string tag in Known())
                if (Cmp.Equals(Name(tag), name)) return tag;
            LoadAccess();
            // The id is a random 8-hex-character string with the private mark, e.g. "~3f9a1c0b",
            // unrelated to the name.
            string id = PrivateMark + Guid.NewGuid().ToString("N").Substring(0, 8);
            _mine[id] = name;
            SaveMine();
            return id;
        }

        // ---------- renames pending at the object's owner ----------

        // Every group renamed or deleted, oldest first - replayed on every chest that still
        // carries the old tag. Memoised on the raw configured value.
        private static string _opsRaw;
        private static List<KeyValuePair<string, string>> _ops = new List<KeyValuePair<string, string>>();
        public static List<KeyValuePair<string, string>> PendingOps()
        {
            string raw = Plugin.PendingGroupChanges?.Value ?? "";
            // The parsed list is reused while the config string is unchanged. Callers that edit
            // must copy it first, as Rename does.
            if (raw == _opsRaw) return _ops;
            _opsRaw = raw;
            _ops = new List<KeyValuePair<string, string>>();
            foreach (string entry in raw.Split(';'))
            {
                int i = entry.IndexOf('>');
                // i <= 0 skips entries with no '>' or with an empty old tag. A '>' at the end
                // yields an empty target, which means delete.
                if (i <= 0) continue;
                string from = Clean(entry.Substring(0, i));
                string to = Clean(entry.Substring(i + 1));
                if (from.Length > 0) _ops.Add(new KeyValuePair<string, string>(from, to));
            }
            return _ops;
        }

        // The cap of pending edits; when it is full, the oldest are dropped.
        private const int MaxPending = 50;

        private static void SaveOps(List<KeyValuePair<string, string>> ops)
        {
            while (ops.Count > MaxPending) ops.RemoveAt(0);
            Plugin.PendingGroupChanges.Value = string.Join(";",
                ops.Select(o => o.Key + ">" + o.Value).ToArray());
        }

        // Renames (or, with an empty name, deletes) a group. A public tag is renamed in the
        // settings, remembered as a pending rename and applied to every storage in view;
        // the rest pick it up when they come into view. A private group only gets a new name.
        public static int Rename(string from, string to)
        {
            from = Clean(from);
            to = NameOnly(to);
            if (from.Length == 0) return 0;
            // A private group can only be renamed or deleted by the player it belongs to.
            if (IsPrivate(from))
            {
                // Renaming someone else's private group, even one shared with you, does nothing.
                if (!IsMine(from)) return 0;
                if (to.Length == 0) return DeletePrivate(from);
                _mine[from] = to;
                SaveMine();
                Sharing.Changed();
                // Private renames touch no chest because chests store the id, not the name.
                return 0;
            }
            // Renaming to the same tag is a no-op, and it would otherwise remove the tag from
            // settings.
            if (Cmp.Equals(from, to)) return 0;
            RenameInSetting(Plugin.MyGroups, from, to);
            RenameInSetting(Plugin.DefaultGroups, from, to);

            var edit = new KeyValuePair<string, string>(from, to);
            // A tag holding the separators could not be stored as a pending entry: apply it
            // now only.
            if (from.IndexOf(';') >= 0 || from.IndexOf('>') >= 0) return ApplyEverywhere(new List<KeyValuePair<string, string>> { edit });

            // A pending edit away from the new name would undo this one.
            var ops = new List<KeyValuePair<string, string>>(PendingOps());
            // Example: with pending "a>b" then renaming b to a, the old "a>b" is dropped so the
            // replay does not swap the names back and forth.
            if (to.Length > 0) ops.RemoveAll(o => Cmp.Equals(o.Key, to));
            ops.Add(edit);
            SaveOps(ops);

            // The whole pending list is replayed, not just this edit, so chests still carrying
            // older tags catch up too.
            return ApplyEverywhere(PendingOps());
        }

        // Removes a private group entirely: my name entry for it, its sharing, and every
        // chest that stored it (through the pending-ops route).
        private static int DeletePrivate(string tag)
        {
            _mine.Remove(tag);
            _shares.Remove(tag);
            SaveMine();
            SaveShares();
            RenameInSetting(Plugin.DefaultGroups, tag, "");
            Sharing.Changed();
            // The delete is recorded as a pending op to an empty name so chests out of view lose
            // the tag later.
            SaveOps(new List<KeyValuePair<string, string>>(PendingOps())
                { new KeyValuePair<string, string>(tag, "") });
            return ApplyEverywhere(PendingOps());
        }

        // Turns your public groups into private groups of your own (new random ids). The
        // existing storages keep working: the old tags travel along as pending renames.
        public static int MakePublicGroupsPrivate()
        {
            LoadAccess();
            List<string> names = Split(Plugin.MyGroups.Value);
            // Only public default tags are converted; private ones are already private.
            names.AddRange(Split(Plugin.DefaultGroups.Value).Where(t => !IsPrivate(t)));
            names = names.Distinct(Cmp).ToList();
            if (names.Count == 0) return 0;
            List<KeyValuePair<string, string>> ops = new List<KeyValuePair<string, string>>(PendingOps());
            foreach (string tag in names)
            {
                string name = NameOnly(tag);
                if (name.Length == 0) continue;
                string id = PrivateMark + Guid.NewGuid().ToString("N").Substring(0, 8);
                _mine[id] = name;
                // Each old public tag becomes a pending rename to its new private id, so existing
                // chests follow. A tag holding the separators can't be stored as one: it is applied
                // now only, as in Rename.
                var edit = new KeyValuePair<string, string>(tag, id);
                if (tag.IndexOf(';') >= 0 || tag.IndexOf('>') >= 0) ApplyEverywhere(new List<KeyValuePair<string, string>> { edit });
                else ops.Add(edit);
                RenameInSetting(Plugin.DefaultGroups, tag, id);
            }
            SaveMine();
            // Cleared after conversion, since the names now live in the private list.
            Plugin.MyGroups.Value = "";
            SaveOps(ops);
            ApplyEverywhere(PendingOps());
            return names.Count;
        }

        private static void RenameInSetting(CharacterValue entry, string from, string to)
        {
            List<string> list = Split(entry.Value);
            int at = list.FindIndex(g => Cmp.Equals(g, from));
            if (at < 0) return;
            list.RemoveAt(at);
            // If the target name is already present, the entry is just removed, which avoids
            // duplicates.
            if (to.Length > 0 && !list.Any(g => Cmp.Equals(g, to))) list.Insert(at, to);
            entry.Value = string.Join(",", list.ToArray());
        }

        private static bool ApplyOps(ZNetView nview, List<KeyValuePair<string, string>> ops)
        {
            List<string> tags = Split(Raw(nview));
            // Chests with no tags are never written.
            if (tags.Count == 0) return false;
            bool changed = false;
            foreach (KeyValuePair<string, string> op in ops)
            {
                // Ops run oldest first, so chained renames like a>b then b>c turn a into c in one
                // pass.
                int i = tags.FindIndex(g => Cmp.Equals(g, op.Key));
                if (i < 0) continue;
                tags.RemoveAt(i);
                changed = true;
                // The new tag keeps the old tag's position, unless it is already present or the op
                // is a delete.
                if (op.Value.Length > 0 && !tags.Any(g => Cmp.Equals(g, op.Value)))
                    tags.Insert(i, op.Value);
            }
            // Through Set, so non-owners send an RPC and track the write as waiting.
            if (changed) Set(nview, string.Join(",", tags.ToArray()));
            return changed;
        }

        private static int ApplyEverywhere(List<KeyValuePair<string, string>> ops)
        {
            if (ops.Count == 0) return 0;
            int done = 0;
            // Copy: writing the new group lists must not disturb the registry enumeration.
            foreach (ZNetView nview in Registry.AllTaggable().ToList())
            {
                if (nview == null || !nview.IsValid()) continue;
                Container box = nview.GetComponent<Container>();
                // Storages in use are retried at the next sweep, every 10 seconds.
                if (box != null && Chests.InUse(box)) continue; // never touch someone's open store
                if (ApplyOps(nview, ops)) done++;
            }
            if (done > 0)
            {
                Chests.InvalidateCache();
                Visuals.ForceRefresh();
            }
            return done;
        }

        private static float _nextSweep;
        public static void Tick()
        {
            CheckWaiting();
            if (Time.time < _nextSweep) return;
            _nextSweep = Time.time + 10f;
            // Nothing is swept before the local player exists, and nothing when no ops are
            // pending.
            if (Player.m_localPlayer == null || PendingOps().Count == 0) return;
            ApplyEverywhere(PendingOps());
        }

        // ---------- parsing / persisting ----------

        private static List<string> Split(string raw) =>
            (raw ?? "").Split(',').Select(Clean).Where(s => s.Length > 0).Distinct(Cmp).ToList();

        /// <summary>
        /// Removing commas keeps a single tag from splitting into two in the comma-joined list.
        /// </summary>
        private static string Clean(string s) => (s ?? "").Replace(",", "").Trim();

        // Group names with our separator characters removed, for names entered in the panel
        // or config, so the stored lists stay parseable.
        private static string NameOnly(string s) => Clean((s ?? "")
                .Replace(";", "").Replace(">", "").Replace("=", "").Replace("|", ""))
            .TrimStart(PrivateMark).Trim();

        private static Dictionary<string, string> _mine = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, SharedGroup> _shared = new Dictionary<string, SharedGroup>(StringComparer.OrdinalIgnoreCase);
        private static string _mineRaw, _sharedRaw;

        private static void LoadAccess()
        {
            string mineRaw = Plugin.PrivateGroups?.Value ?? "";
            string sharedRaw = Plugin.SharedWithMe?.Value ?? "";
            string sharesRaw = Plugin.MyShares?.Value ?? "";
            // Reparsed only when one of the three config strings changes. A reparse clears the
            // parse cache because visibility may have changed.
            if (mineRaw == _mineRaw && sharedRaw == _sharedRaw && sharesRaw == _sharesRaw) return;
            _mineRaw = mineRaw;
            _sharedRaw = sharedRaw;
            _sharesRaw = sharesRaw;
            _mine = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string entry in mineRaw.Split(';'))
            {
                string[] p = entry.Split('=');
                // Entries without the private mark or with an empty name are ignored.
                if (p.Length >= 2 && IsPrivate(p[0]) && p[1].Length > 0) _mine[p[0]] = p[1];
            }
            _shared = new Dictionary<string, SharedGroup>(StringComparer.OrdinalIgnoreCase);
            foreach (string entry in sharedRaw.Split(';'))
            {
                string[] p = entry.Split('=');
                // The format is tag=name=ownerId=ownerName; entries whose owner id is not a number
                // are skipped.
                if (p.Length >= 4 && IsPrivate(p[0]) && p[1].Length > 0
                    && long.TryParse(p[2], out long ownerId))
                    _shared[p[0]] = new SharedGroup { Name = p[1], OwnerId = ownerId, OwnerName = p[3] };
            }
            _shares = new Dictionary<string, HashSet<long>>(StringComparer.OrdinalIgnoreCase);
            foreach (string entry in sharesRaw.Split(';'))
            {
                string[] p = entry.Split('=');
                if (p.Length < 2 || !IsPrivate(p[0])) continue;
                var ids = new HashSet<long>();
                foreach (string id in p[1].Split(','))
                    if (long.TryParse(id, out long playerId)) ids.Add(playerId);
                // Tags with no valid player ids are dropped.
                if (ids.Count > 0) _shares[p[0]] = ids;
            }
            ParseCache.Clear();
            Chests.InvalidateCache();
        }

        private static void SaveMine() =>
            Plugin.PrivateGroups.Value = string.Join(";",
                _mine.Select(kv => kv.Key + "=" + kv.Value).ToArray());

        private static void SaveShared() =>
            Plugin.SharedWithMe.Value = string.Join(";",
                _shared.Select(kv => kv.Key + "=" + kv.Value.Name + "=" + kv.Value.OwnerId + "=" + kv.Value.OwnerName)
                    .ToArray());

        private static string _sharesRaw;
        private static Dictionary<string, HashSet<long>> _shares =
            new Dictionary<string, HashSet<long>>(StringComparer.OrdinalIgnoreCase);

        private static void SaveShares() =>
            Plugin.MyShares.Value = string.Join(";", _shares
                .Where(kv => kv.Value.Count > 0)
                .Select(kv => kv.Key + "=" + string.Join(",", kv.Value.Select(v => v.ToString()).ToArray()))
                .ToArray());

        // `~` prefix = private group (stored as part of the tag). The id is random, never
        // derived from the readable name. Public tags keep their readable name.
        public const char PrivateMark = '~';

        public static bool IsPrivate(string tag) => !string.IsNullOrEmpty(tag) && tag[0] == PrivateMark;

        // May this group be used - public, mine, or shared with me.
        public static bool CanSee(string tag)
        {
            if (!IsPrivate(tag)) return true;
            LoadAccess();
            return _mine.ContainsKey(tag) || _shared.ContainsKey(tag);
        }

        // Is this one of MY private groups (may I edit membership)?
        public static bool IsMine(string tag)
        {
            if (!IsPrivate(tag)) return false;
            LoadAccess();
            return _mine.ContainsKey(tag);
        }

        // May I edit this piece's groups: always in public ones; only my private groups,
        // or private groups on pieces I built.
        public static bool CanEdit(string tag, Component thing)
        {
            return !IsPrivate(tag) || IsMine(tag) || BuiltByMe(thing);
        }

        // Display name of a tag.
        public static string Name(string tag)
        {
            if (!IsPrivate(tag)) return tag ?? "";
            LoadAccess();
            if (_mine.TryGetValue(tag, out string mine)) return mine;
            if (_shared.TryGetValue(tag, out SharedGroup theirs)) return theirs.Name;
            // A private tag that is neither mine nor shared with me shows as "?".
            return "?"; // no name known here
        }

        // Who shared a shared private group (for the panel).
        public static string SharedBy(string tag)
        {
            LoadAccess();
            return IsPrivate(tag) && _shared.TryGetValue(tag, out SharedGroup s) ? s.OwnerName : null;
        }

        public static List<string> MyPrivate()
        {
            LoadAccess();
            var list = new List<string>(_mine.Keys);
            list.Sort((a, b) => Cmp.Compare(Name(a), Name(b)));
            return list;
        }

        // Are there any public groups in your own or the default list?
        public static bool HasPublicGroups() =>
            Split(Plugin.MyGroups.Value).Count > 0
            || Split(Plugin.DefaultGroups.Value).Any(t => !IsPrivate(t));

        // ---------- hidden groups ----------
        //
        // A shared private group can be hidden, and so can a public tag that is in neither
        // your own nor the default list. Hiding also removes the tag from the default list.
        public static bool CanHide(string tag) =>
                !string.IsNullOrEmpty(tag)
                && (IsPrivate(tag) ? SharedBy(tag) != null
                   : !Split(Plugin.MyGroups.Value).Concat(Split(Plugin.DefaultGroups.Value)).Any(t => Cmp.Equals(t, tag)));

        public static bool IsHidden(string tag)
        {
            return Split(Plugin.HiddenGroups.Value).Any(t => Cmp.Equals(t, tag));
        }

        public static void SetHidden(string tag, bool hidden)
        {
            List<string> list = Split(Plugin.HiddenGroups.Value);
            list.RemoveAll(t => Cmp.Equals(t, tag));
            if (hidden)
            {
                list.Add(tag);
                // Hiding also takes the tag out of the default list, so it is not applied to new
                // storages.
                RenameInSetting(Plugin.DefaultGroups, tag, "");
            }
            Plugin.HiddenGroups.Value = string.Join(",", list.ToArray());
        }

        // ---------- sharing your private groups with other players ----------

        // Have I shared this private group of mine with that player?
        public static bool IsSharedWith(string tag, long playerId)
        {
            LoadAccess();
            return _shares.TryGetValue(tag, out HashSet<long> ids) && ids.Contains(playerId);
        }

        public static void SetSharedWith(string tag, long playerId, bool on)
        {
            // Only my own groups can be shared, and player id 0 is refused.
            if (!IsMine(tag) || playerId == 0) return;
            if (!_shares.TryGetValue(tag, out HashSet<long> ids))
                _shares[tag] = ids = new HashSet<long>();
            if (on) ids.Add(playerId); else ids.Remove(playerId);
            SaveShares();
            Sharing.Changed();
        }

        // My private groups (tag, current name) that I share with that player.
        public static List<KeyValuePair<string, string>> SharedWithPlayer(long playerId)
        {
            LoadAccess();
            var list = new List<KeyValuePair<string, string>>();
            foreach (KeyValuePair<string, HashSet<long>> kv in _shares)
                if (kv.Value.Contains(playerId) && _mine.TryGetValue(kv.Key, out string name))
                    list.Add(new KeyValuePair<string, string>(kv.Key, name));
            // Sorted by tag id with an ordinal compare, so the order is stable whatever names are
            // used.
            list.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            return list;
        }

        // New list from a player's share code replaces what that player shared before
        // (their current list travels with their share code, so renames follow).
        // Returns the names that are new to me.
        public static List<string> ReplaceSharedFrom(long ownerId, string ownerName,
            List<KeyValuePair<string, string>> groups)
        {
            LoadAccess();
            var dropping = new HashSet<string>(
                _shared.Where(kv => kv.Value.OwnerId == ownerId).Select(kv => kv.Key), Cmp);
            // Everything this owner shared before is dropped first, so groups they stopped sharing
            // disappear.
            foreach (string tag in dropping) _shared.Remove(tag);
            var brandNew = new List<string>();
            foreach (KeyValuePair<string, string> g in groups)
                if (IsPrivate(g.Key) && !_mine.ContainsKey(g.Key))
                {
                    _shared[g.Key] = new SharedGroup
                        { Name = NameOnly(g.Value), OwnerId = ownerId, OwnerName = NameOnly(ownerName) };
                    // Groups that were shared before and are shared again don't count as new, even
                    // if renamed.
                    if (!dropping.Contains(g.Key)) brandNew.Add(NameOnly(g.Value));
                }
            SaveShared();
            return brandNew;
        }

        private sealed class SharedGroup
        {
            public string Name;
            public long OwnerId;
            public string OwnerName;
        }
    }
}
