using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
// ReSharper disable InconsistentNaming
// ReSharper disable Unity.PerformanceCriticalCodeInvocation
// ReSharper disable Unity.PerformanceCriticalCodeArrayIndex
// ReSharper disable Unity.ExpensivePropertyAccess
namespace CraftFromContainerGroups;

// ############################################################################
// OBJECT REGISTRY
// ############################################################################

// Chests and crafting stations are stored in hash sets so that we don't have
// to search for them every time we craft and can simply enumerate over them.

internal static class Registry
{
	public static readonly HashSet<CraftingStation> Stations = new();

	public static readonly HashSet<MonoBehaviour>
		Smelters = new(),
		Cooking	 = new(),
		Fires	 = new();

	/// <summary>
	/// An iterator, so the pruning below runs when the result is first enumerated, not when All()
	/// is called.
	/// </summary>
	public static IEnumerable<Component> All()
	{
		// Unity's == treats destroyed objects as null, so this drops those whose objects are gone.
		// Pruning comes before any yield because changing a set while enumerating it throws.
		Stations.RemoveWhere(s => s == null);
		Smelters.RemoveWhere(s => s == null);
		Cooking.RemoveWhere(x => x == null);
		Fires.RemoveWhere(x => x == null);
		foreach (var chest in Chests.AllLoaded()) yield return chest;
		foreach (var station in Stations) yield return station;
		foreach (var smelter in Smelters) yield return smelter;
		foreach (var cooking in Cooking) yield return cooking;
		foreach (var fire in Fires) yield return fire;
	}

	public static IEnumerable<ZNetView> AllTaggable() => All().Select(Util.NView);
}
