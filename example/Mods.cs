// Host commands for the two other mods the plug-in looks up (stand-ins in stubs/Mods, copied to
// mods/ and not referenced): mods, table, enchant, plan, planuse. Their types are reached by name,
// so the host runs the same with or without them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Host
{
    internal static class ModCommands
    {
        /// <summary>`mods epicloot|planbuild`: loads that mod (the host runs these lines before the plug-in starts).</summary>
        [Command("mods")]
        static void Mods(string[] a)
        {
            foreach (string mod in a)
            {
                string file = mod switch { "epicloot" => "EpicLoot.dll", "planbuild" => "PlanBuild.dll", _ => throw new HostError("no mod " + mod + " (epicloot|planbuild)") };
                Host.Say("  loaded " + Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "mods", file)).GetName().Name);
            }
        }

        static Type ModType(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(x => x.GetType(name)).FirstOrDefault(t => t != null)
            ?? throw new HostError(name + " is not loaded (mods ...)");

        /// <summary>`table NAME at X Z`: an enchanting table piece, built by the player.</summary>
        [Command("table")]
        static void Table(string[] a)
        {
            Type table = ModType("EpicLoot_UnityLib.EnchantingTable");
            string token = World.Token("piece", a[0]);
            World.Build(a[0], Host.At(a, 1), World.Me, go =>
            {
                go.AddComponent<Piece>().m_name = token;
                go.AddComponent(table);
            });
            Host.Frames(Host.FrameTime);
        }

        /// <summary>`enchant TABLE [needs ITEM N ...]`: E on the table opens its window; with `needs`, one enchanting step of that cost.</summary>
        [Command("enchant")]
        static void Enchant(string[] a)
        {
            World.Me.Interact(Host.Get(a[0]), false, false);
            var ui = (Component)ModType("EpicLoot_UnityLib.EnchantingTableUI").GetProperty("instance").GetValue(null);
            Host.Named["EnchantingTableUI"] = ui.gameObject;
            Host.Frames(Host.FrameTime);
            if (a.Length < 4 || a[1] != "needs") return;
            var cost = new Dictionary<string, int>();
            for (int i = 2; i + 1 < a.Length; i += 2) cost[World.Item(a[i]).m_itemData.m_shared.m_name] = (int)Host.Num(a[i + 1]);
            bool done = (bool)ui.GetType().GetMethod("Enchant").Invoke(ui, new object[] { cost });
            Host.Say(done ? "  enchanted" : "  not enough to enchant");
            Host.Frames(Host.FrameTime);
        }

        /// <summary>`plan NAME PIECE at X Z`: a plan of a `piece`, placed by the player.</summary>
        [Command("plan")]
        static void Plan(string[] a)
        {
            Type plan = ModType("PlanBuild.Plans.PlanPiece");
            GameObject piece = World.Hammer?.m_pieces.FirstOrDefault(p => p.name == a[1]) ?? throw new HostError("no piece " + a[1]);
            World.Build(a[0], Host.At(a, 2), World.Me, go => plan.GetField("originalPiece").SetValue(go.AddComponent(plan), piece.GetComponent<Piece>()));
            Host.Frames(Host.FrameTime);
        }

        /// <summary>`planuse PLAN`: E held on the plan (a single press is `use PLAN`); says what it still needs.</summary>
        [Command("planuse")]
        static void PlanUse(string[] a)
        {
            GameObject go = Host.Get(a[0]);
            World.Me.Interact(go, true, false);
            Host.Frames(Host.FrameTime);
            Component plan = go.GetComponentInChildren(ModType("PlanBuild.Plans.PlanPiece"), false);
            var left = (Dictionary<string, int>)plan.GetType().GetMethod("GetRemaining").Invoke(plan, null);
            Host.Say(left.Count == 0 ? $"  {a[0]} needs nothing more"
                : $"  {a[0]} still needs " + string.Join(", ", left.Select(kv => Localization.instance.Localize(kv.Key) + " " + kv.Value)));
        }
    }
}
