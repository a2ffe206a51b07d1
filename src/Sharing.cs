using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CraftFromContainerGroups
{
    // Private groups don't exist for the other player until shared. This keeps them current with each other:
    // when his groups change it says which, and when mine do I say which. Nothing else about my groups leaves my save.
    internal static class Sharing
    {
        /// <summary>
        /// Every peer registers this name on Game.Start; the name and its payload format must stay
        /// the same on all players' copies.
        /// </summary>
        const string Rpc = "cfcg_Shares";
        /// <summary>
        /// Tick scans all players at most once every 5 seconds, unless Changed resets the timer to
        /// run on the next frame.
        /// </summary>
        const float CheckEverySeconds = 5f;
        /// <summary>
        /// A non-empty list unchanged since the last send goes out again after 60 seconds, so a
        /// player who missed it catches up.
        /// </summary>
        const float ResendEverySeconds = 60f;

        public static void Apply(Harmony h)
        {
            Util.Patch(h, "Game.Start (sharing)", AccessTools.Method(typeof(Game), "Start"), typeof(Sharing), postfix: "Register");
        }

        static void Register()
        {
            // Clearing forces a fresh send to everyone once the new session's players appear.
            LastSent.Clear(); // a new session starts the sending over
            // Registering twice throws ArgumentException, which is expected when Game.Start runs
            // again in the same process.
            try { ZRoutedRpc.instance?.Register<string>(Rpc, new Action<long, string>(OnShares)); }
            catch (ArgumentException) { /* already registered */ }
            catch (Exception ex) { Plugin.Log.LogWarning("Group sharing is off: " + ex.Message); }
        }

        static float _next;

        public static void Changed() => _next = 0;

        // One player chose whether to show the other with a group, so that one person sees it too.
        public static void SetShared(Player other, string tag, bool on)
        {
            // The sharing change is stored first, then sent straight away instead of waiting for
            // the next Tick.
            if (other == null) return;
            Groups.SetSharedWith(tag, other.GetPlayerID(), on);
            Send(other);
        }

        public static void Tick()
        {
            if (Time.time < _next) return;
            _next = Time.time + CheckEverySeconds;
            var me = Player.m_localPlayer;
            // The timer is moved forward even when this returns early, so the checks stay 5
            // seconds apart while no player exists.
            if (me == null || ZRoutedRpc.instance == null || !Plugin.ModEnabled.Value) return;
            foreach (var other in Player.GetAllPlayers())
                if (other != null && other != me) Send(other);
        }

        static readonly Dictionary<long, KeyValuePair<string, float>> LastSent = new Dictionary<long, KeyValuePair<string, float>>();

        // Resent every minute while anything is shared with her. An unchanged empty list is sent only once,
        // so the list clears on her side.
        static void Send(Player other)
        {
            try
            {
                var me = Player.m_localPlayer;
                if (me == null || ZRoutedRpc.instance == null) return;
                var id = other.GetPlayerID();
                // An id of 0 means the player isn't fully set up yet; nothing is recorded, so the
                // next Tick tries again.
                if (id == 0) return;
                var payload = Build(me, id);
                // Build always has two separators, so a payload ending in '|' carries no groups,
                // e.g. "123|Name|".
                var empty = payload.EndsWith("|");
                // An unchanged empty list is never resent, while an unchanged non-empty one waits
                // out the resend interval.
                if (LastSent.TryGetValue(id, out var prev) && prev.Key == payload
                    && (empty || Time.time - prev.Value < ResendEverySeconds)) return;
                var nview = other.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid()) return;
                long owner = nview.GetZDO().GetOwner();
                // The message goes to the peer that owns the player's object; owner 0 or my own id
                // means there is no remote game to reach.
                if (owner == 0 || owner == ZNet.GetUID()) return;
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, Rpc, payload);
                // Recorded only after a successful send, so a skipped or failed send is tried
                // again on a later Tick.
                LastSent[id] = new KeyValuePair<string, float>(payload, Time.time);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Sharing with " + other?.GetPlayerName() + ": " + ex.Message); }
        }

        // "ID|Name|Tag=GroupName;Tag=GroupName" for what I share with this player. Every player gets one.
        static string Build(Player me, long otherId)
        {
            var parts = new List<string>();
            foreach (var kv in Groups.SharedWithPlayer(otherId)) parts.Add(kv.Key + "=" + Clean(kv.Value));
            return me.GetPlayerID() + "|" + Clean(me.GetPlayerName()) + "|" + string.Join(";", parts.ToArray());
        }

        /// <summary>
        /// Removes every character the payload uses as a separator, so names can't split the
        /// fields; a null name becomes empty.
        /// </summary>
        static string Clean(string s) => (s ?? "").Replace("|", "").Replace(";", "").Replace("=", "").Replace(",", "");

        static void OnShares(long sender, string payload)
        {
            try
            {
                var me = Player.m_localPlayer;
                if (me == null || string.IsNullOrEmpty(payload)) return;
                // The limit of 3 keeps any stray '|' inside the group list part instead of
                // producing extra fields.
                var f = payload.Split(new[] { '|' }, 3);
                if (f.Length < 3 || !long.TryParse(f[0], out var theirId)) return;
                if (theirId == me.GetPlayerID()) return;
                // The claimed player id rides the message, so check it against who actually sent it before replacing anything.
                if (!IsReallyFrom(theirId, sender))
                {
                    Plugin.Log.LogWarning("[Sharing] Ignored a group list that claimed to be from " + f[1] + " but wasn't.");
                    return;
                }
                var theirs = new List<KeyValuePair<string, string>>();
                foreach (var entry in f[2].Split(';'))
                {
                    var e = entry.IndexOf('=');
                    // Requiring e > 0 also rejects entries with an empty tag, such as the single
                    // empty entry that splitting an empty list gives.
                    if (e > 0 && e < entry.Length - 1) // a group can't be shared without a name
                    {
                        var tag = entry.Substring(0, e);
                        // Only private groups are taken from a shared list; any other tag is refused.
                        if (Groups.IsPrivate(tag))
                            theirs.Add(new KeyValuePair<string, string>(tag, entry.Substring(e + 1)));
                    }
                }
                // The whole list from this player replaces what was held before, so a group
                // missing from it stops being shared.
                var newNames = Groups.ReplaceSharedFrom(theirId, f[1], theirs);
                // Chest lookups and markers are cached, so both are reset right away to show the
                // new set of groups.
                Chests.InvalidateCache();
                Visuals.ForceRefresh();
                foreach (var g in newNames) me.Message(MessageHud.MessageType.Center, f[1] + " shared " + g + " with you");
                if (Plugin.LogTransfers.Value)
                    Plugin.Log.LogInfo("[Sharing] " + f[1] + " shares " + theirs.Count + " group(s) with you");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Sharing] " + ex.Message); }
        }

        // The sender comes from Valheim's own routing. The player with the claimed id must be owned by that sender,
        // so a forged id can't match a different owner.
        static bool IsReallyFrom(long playerId, long sender)
        {
            // Only the first player with the claimed id is checked; a player not currently loaded
            // here always fails the check.
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p.GetPlayerID() != playerId) continue;
                var nview = p.GetComponent<ZNetView>();
                return nview != null && nview.IsValid() && nview.GetZDO().GetOwner() == sender;
            }
            return false;
        }
    }
}
