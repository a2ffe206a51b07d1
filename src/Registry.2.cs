/*
 * Tracks live crafting stations, smelters, cooking stations and fireplaces in static sets, and
 * enumerates them after the loaded chests as one sequence of components or their network views.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CraftFromContainerGroups
{
    internal static class Registry
    {
        // Crafting & building
        public static readonly HashSet<CraftingStation> Stations = new HashSet<CraftingStation>();
        // Smelters / kilns
        public static readonly HashSet<MonoBehaviour> Smelters = new HashSet<MonoBehaviour>();
        // Cooking stations / ovens
        public static readonly HashSet<MonoBehaviour> Cooking = new HashSet<MonoBehaviour>();
        // Fireplaces
        public static readonly HashSet<MonoBehaviour> Fires = new HashSet<MonoBehaviour>();

        public static IEnumerable<Component> All()
        {
            // This runs only when enumeration starts, since the method is an iterator; Unity's
            // overloaded equality treats destroyed objects as null, so this drops entries removed
            // from the world.
            Stations.RemoveWhere(s => s == null);
            Smelters.RemoveWhere(s => s == null);
            Cooking.RemoveWhere(x => x == null);
            Fires.RemoveWhere(x => x == null);

            // Chests come first, then each set in declaration order.
            foreach (var c in Chests.AllLoaded()) yield return c;
            foreach (var s in Stations) yield return s;
            foreach (var s in Smelters) yield return s;
            foreach (var s in Cooking) yield return s;
            foreach (var s in Fires) yield return s;
        }

        public static IEnumerable<ZNetView> AllTaggable()
        {
            // Yields one view per component, in the same order as All.
            foreach (var c in All()) yield return Util.NView(c);
        }
    }
}
