// Host commands for the other players' games: `remote PLAYER ...` (that player's game, which runs the plain
// game, acts through the game's own code and calls) and `leave PLAYER` (that player disconnects).
using System.Linq;
using UnityEngine;

namespace Host
{
    internal static class Peers
    {
        /// <summary>
        /// `remote PLAYER open|close CHEST`, `take|put CHEST ITEM N`, `take STATION` (E: done food),
        /// `use THING [ITEM]` (E on it, or the item on the switch that takes it),
        /// `groups THING TAGS` and `shares [as PLAYER] [TAG=NAME ...]` (what that player's plug-in writes on an
        /// object its game owns, and the routed call it sends this game).
        /// </summary>
        [Command("remote")]
        static void Remote(string[] a)
        {
            if (a.Length < 2) throw new HostError("expected: remote PLAYER open|close|take|put|use|groups|shares ...");
            Player p = Host.Get<Player>(a[0]);
            if (p == Player.m_localPlayer) throw new HostError(a[0] + " plays this game");
            ZNet.RunAs(World.OwnerOf(p), () => Act(p, a[1], a.Skip(2).ToArray()));
            // A call and its answer each travel a frame.
            Host.Frames(2 * Host.FrameTime);
            if (a[1] == "open" && Host.Get(a[2]).GetComponentInChildren<Container>() is Container c)
                Host.Say($"  {a[2]} {(c.IsInUse() && World.OwnerOf(c) == World.OwnerOf(p) ? "is open in " + a[0] + "'s game" : "did not open")}");
        }

        static void Act(Player p, string verb, string[] w)
        {
            string who = p.GetPlayerName();
            if (verb == "shares")
            {
                bool forged = w.Length > 1 && w[0] == "as";
                Player claimed = forged ? Host.Get<Player>(w[1]) : p;
                string payload = claimed.GetPlayerID() + "|" + claimed.GetPlayerName() + "|" + string.Join(";", w.Skip(forged ? 2 : 0));
                Host.Say($"  {who}'s game sends cfcg_Shares(\"{payload}\")");
                ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.GetLocalUID(), "cfcg_Shares", payload);
                return;
            }
            if (w.Length == 0) throw new HostError("expected: remote PLAYER " + verb + " NAME ...");
            GameObject go = Host.Get(w[0]);
            Container c = go.GetComponentInChildren<Container>();
            if (verb == "open" && c != null) c.Interact(p, false, false);
            else if (verb == "close") OpenBy(p, c, w[0]).SetInUse(false);
            else if (verb == "groups" && w.Length > 1)
            {
                // What that player's plug-in writes on an object its game owns.
                ZNetView nv = go.GetComponent<ZNetView>();
                if (!nv.IsOwner()) throw new HostError(who + "'s game doesn't own " + w[0]);
                nv.GetZDO().Set("cfcg_groups", w[1]);
            }
            else if ((verb == "take" || verb == "put") && c != null && w.Length > 2)
            {
                Inventory chest = OpenBy(p, c, w[0]).GetInventory(), mine = p.GetInventory();
                ItemDrop item = World.Item(w[1]);
                string token = item.m_itemData.m_shared.m_name;
                Inventory from = verb == "take" ? chest : mine, to = verb == "take" ? mine : chest;
                int n = Mathf.Min((int)Host.Num(w[2]), from.CountItems(token));
                from.RemoveItem(token, n);
                to.AddItem(item.gameObject, n);
                Host.Say($"  {who}'s game: {w[0]} holds {chest.CountItems(token)} {w[1]}, {who} {mine.CountItems(token)}");
            }
            else if (verb == "use" && w.Length > 1)
            {
                ItemDrop.ItemData held = p.GetInventory().GetItem(World.Item(w[1]).m_itemData.m_shared.m_name)
                                         ?? throw new HostError(who + " holds no " + w[1]);
                Switch sw = SwitchFor(go, held.m_shared.m_name) ?? throw new HostError(w[0] + " takes no " + w[1]);
                Host.Say($"  {who}'s game: {(sw.UseItem(p, held) ? "added" : "could not add")} {w[1]} to {w[0]}");
            }
            else if (verb == "use" || (verb == "take" && go.GetComponent<CookingStation>() != null))
            {
                // E on the machine's first switch (a cooking station's food switch takes done food off), or on it.
                GameObject at = SwitchFor(go, "")?.gameObject ?? go;
                Host.Say($"  {who}'s game: E on {w[0]}: {(p.Interact(at, false, false) ? "done" : "nothing")}");
            }
            else throw new HostError("remote: can't " + verb + " " + string.Join(" ", w));
        }

        /// <summary>The chest as that player's game has it open (its game owns it and it is in use).</summary>
        static Container OpenBy(Player p, Container c, string name)
        {
            ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsOwner() || !c.IsInUse()) throw new HostError(p.GetPlayerName() + "'s game doesn't have " + name + " open");
            return c;
        }

        /// <summary>The machine's switch that takes this item: its fuel switch for its fuel, else the other.</summary>
        static Switch SwitchFor(GameObject go, string token)
        {
            if (go.GetComponent<Smelter>() is Smelter s)
                return s.m_fuelItem != null && s.m_fuelItem.m_itemData.m_shared.m_name == token ? s.m_addWoodSwitch : s.m_addOreSwitch;
            if (go.GetComponent<CookingStation>() is CookingStation k)
                return k.m_fuelItem != null && k.m_fuelItem.m_itemData.m_shared.m_name == token ? k.m_addFuelSwitch : k.m_addFoodSwitch;
            return null;
        }

        /// <summary>`leave PLAYER`: that player's game disconnects; what it owned passes to this game.</summary>
        [Command("leave")]
        static void Leave(string[] a)
        {
            Player p = Host.Get<Player>(a[0]);
            if (p == Player.m_localPlayer) throw new HostError(a[0] + " plays this game");
            int n = ZNet.instance.Disconnect(World.OwnerOf(p));
            Host.Say($"  {a[0]} left; {n} objects pass to this game");
            Host.Frames(Host.FrameTime);
        }
    }
}
