using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CraftFromContainerGroups;

/// <summary>
/// Gets control of nearby group containers so their contents can be used.
/// Only the owner of a ZDO can change it. Drawers are claimed directly. Other
/// containers are asked for through an open request, and the owner's answer
/// decides.
/// </summary>
internal static class Ownership
{
    private const float RequestCooldown = 4f;
    private const float PendingTimeout = 10f;
    private const float DrawerSettleSeconds = 1.5f;

    // Open requests still waiting for an answer, and when each chest was last
    // asked, so the same chest isn't asked again right away.
    private static readonly Dictionary<Container, float> Pending = new();
    private static readonly Dictionary<Container, float> LastRequest = new();

    private static readonly System.Func<Container, bool> LoadFn =
        Util.Link<System.Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));

    private static readonly System.Type DrawerType =
        AccessTools.TypeByName("ItemDrawers.Game.DrawerComponent");
    private static readonly MethodInfo DrawerSettledMethod =
        DrawerType != null ? AccessTools.Method(DrawerType, "OwnershipSettled") : null;

    // Fallback timer for drawers without OwnershipSettled: when we claimed
    // each drawer ourselves.
    private static readonly Dictionary<Container, float> Claimed = new();
    private const float RefusedSeconds = 5f;
    private static readonly Dictionary<Container, float> Refused = new();

    /// <summary>
    /// True when we own it and can use it right now. A drawer only counts once
    /// its ownership has settled.
    /// </summary>
    public static bool IsReady(Container c)
    {
        if (c == null) return false;
        ZNetView net = Util.NView(c);
        // A chest the local player has open or in use counts as not ready even when owned.
        if (net == null || !net.IsValid() || !net.IsOwner() || Chests.InUse(c)) return false;
        return !IsDrawer(c) || DrawerSettled(c);
    }

    public static bool IsDrawer(Container c)
    {
        return DrawerType != null && c != null && DrawerType.IsInstanceOfType(c);
    }

    private static bool DrawerSettled(Container c)
    {
        // If OwnershipSettled exists but throws, the code falls through to the fixed-delay check
        // instead of blocking the drawer forever.
        if (DrawerSettledMethod != null)
            try { return (bool)DrawerSettledMethod.Invoke(c, null); }
            catch { }
        // Without OwnershipSettled, wait a fixed time after claiming it.
        return !Claimed.TryGetValue(c, out float t) || Time.time - t > DrawerSettleSeconds;
    }

    public static void Request(Container c)
    {
        if (c == null || IsReady(c) || Player.m_localPlayer == null) return;
        ZNetView net = Util.NView(c);
        if (net == null || !net.IsValid()) return;
        if (Util.VehicleBusy(c)) return;
        float now = Time.time;
        // Time is recorded before the drawer or RPC branch, so any chest, drawer or not, is asked
        // at most once every four seconds.
        if (LastRequest.TryGetValue(c, out float last) && now - last < RequestCooldown) return;
        LastRequest[c] = now;
        if (IsDrawer(c))
        {
            // Drawers are claimed directly; one we already own is left alone.
            if (net.IsOwner()) return;
            net.ClaimOwnership();
            Claimed[c] = now;
            Transfer.Debug("Took control of drawer " + Transfer.Describe(c));
            return;
        }
        // The time is stored so HandleResponse can tell a fresh answer from one older than ten
        // seconds.
        Pending[c] = now;
        net.InvokeRPC("RPC_RequestOpen", Player.m_localPlayer.GetPlayerID());
        Transfer.Debug("Asked for access to " + Transfer.Describe(c));
    }

    /// <summary>
    /// The owner's answer to an open request: granted, or refused while it is
    /// in use or private. A stale answer (we asked long ago, or are no longer
    /// waiting) returns false and changes nothing.
    /// </summary>
    public static bool HandleResponse(Container c, bool granted)
    {
        if (c == null || !Pending.TryGetValue(c, out float since)) return false;
        Pending.Remove(c);
        // The entry is removed before the age check, so an answer older than PendingTimeout is
        // dropped and also ends the wait for that chest.
        if (Time.time - since > PendingTimeout) return false;
        if (granted) Refused.Remove(c);
        else Refused[c] = Time.time;
        Transfer.Debug("Access to " + Transfer.Describe(c) + (granted ? " granted" : " refused (in use or private)"));
        return true;
    }

    /// <summary>True while the owner's last answer about this chest was "no".</summary>
    public static bool RecentlyRefused(Container c)
    {
        if (c == null || !Refused.TryGetValue(c, out float at)) return false;
        // The refusal is cleared lazily here, on the first check after five seconds have passed.
        if (Time.time - at <= RefusedSeconds) return true;
        Refused.Remove(c);
        return false;
    }

    /// <summary>Stops waiting for an answer about this chest.</summary>
    public static void ForgetPending(Container c)
    {
        if (c != null) Pending.Remove(c);
    }

    /// <summary>
    /// Reloads a chest's contents (Container.Load) when we can use it.
    /// </summary>
    public static void Refresh(Container c)
    {
        if (LoadFn == null || !IsReady(c)) return;
        try { LoadFn(c); }
        catch (System.Exception e) { Plugin.Log.LogWarning("Couldn't refresh chest: " + e.Message); }
    }

    // The set of item names the player is currently short of, reused between calls.
    private static readonly HashSet<string> _missing = new();

    // The crafting result is cached for a few seconds per inventory signature
    // and crafting station.
    private static readonly List<Recipe> _recipes = new();
    private static float _craftMissingTime = -100f;
    private static int _craftMissingSig;
    private const float CraftMissingSeconds = 5f;

    private static float _nextTick;

    public static void Tick()
    {
        // Runs at most once per second, however often it is called.
        if (Time.time < _nextTick) return;
        _nextTick = Time.time + 1f;

        if (!Plugin.ModEnabled.Value) return;

        // At a crafting station or in build mode: ask group chests that hold a
        // missing item and aren't ready yet.
        if (Context.TryGet(out Vector3 at, out HashSet<string> groups))
        {
            HashSet<string> missing = MissingNow();
            // Only chests that actually hold a spare unit of some missing item are asked; one
            // request per chest is enough, hence the break.
            if (missing.Count > 0)
                foreach (Container c in Chests.Eligible(at, groups))
                    if (!IsReady(c))
                        foreach (string item in missing)
                            if (Chests.Spare(c, item) > 0) { Request(c); break; }
        }
        else if (Plugin.PullForSmelters.Value && Player.m_localPlayer != null
                 && !Player.m_localPlayer.InPlaceMode())
        {
            // Optional: while hovering a tagged piece that is neither a chest
            // nor a crafting station, ask its group's chests.
            var hover = Player.m_localPlayer.GetHoverObject();
            Component maker = GroupMenu.FindTaggable(hover);
            // Chests and crafting stations are left out because they have their own paths, at a
            // station through Context.
            if (maker != null && maker is not Container && maker is not CraftingStation)
            {
                HashSet<string> makerGroups = Groups.Of(maker);
                if (makerGroups.Count > 0)
                    foreach (Container c in Chests.Eligible(maker.transform.position, makerGroups))
                        if (!IsReady(c))
                            Request(c);
            }
        }

        // Keep the per-chest bookkeeping from growing over a long session: drop
        // entries for chests that no longer exist.
        if (LastRequest.Count > 256)
        {
            var gone = new List<Container>();
            foreach (var c in LastRequest.Keys)
                if (c == null) gone.Add(c);
            foreach (var c in gone) { LastRequest.Remove(c); Pending.Remove(c); }
        }
    }

    // Item names that the selected piece or an available recipe needs and the
    // player's inventory doesn't hold enough of. The crafting case is cached
    // per inventory signature and station.
    private static HashSet<string> MissingNow()
    {
        Player player = Player.m_localPlayer;
        // Resetting the cache time forces a fresh crafting scan once a player exists again.
        if (player == null) { _missing.Clear(); _craftMissingTime = -100f; return _missing; }
        Inventory inv = player.GetInventory();

        if (player.InPlaceMode())
        {
            _missing.Clear();
            // Build mode recomputes every tick and invalidates the crafting cache, so returning to
            // a station never reuses a build-mode result.
            _craftMissingTime = -100f;
            Piece piece = player.GetSelectedPiece();
            if (piece != null)
                foreach (Piece.Requirement r in piece.m_resources)
                    if (r != null && r.m_resItem != null && r.m_amount > 0
                        && inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount)
                        _missing.Add(r.m_resItem.m_itemData.m_shared.m_name);
            return _missing;
        }

        CraftingStation station = player.GetCurrentCraftingStation();
        // Multiplying by 31 mixes the inventory signature with the station's instance id, so
        // changing either the inventory or the station skips the five-second cache. No station
        // adds 0.
        int sig = Util.InventorySig(inv) * 31
                  + (station != null ? station.GetInstanceID() : 0);
        if (sig == _craftMissingSig && Time.time - _craftMissingTime < CraftMissingSeconds)
            return _missing;
        _craftMissingSig = sig;
        _craftMissingTime = Time.time;
        _missing.Clear();
        _recipes.Clear();
        // GetAvailableRecipes takes the list by ref; passing the shared, cleared list avoids a new
        // allocation each scan.
        List<Recipe> recipes = _recipes;
        player.GetAvailableRecipes(ref recipes);
        foreach (Recipe recipe in recipes)
        {
            if (recipe == null || recipe.m_resources == null) continue;
            foreach (Piece.Requirement r in recipe.m_resources)
            {
                if (r == null || r.m_resItem == null) continue;
                int max = 0;
                // GetAmount takes a quality level; the largest amount over levels 1 to 4 counts,
                // so an item is missing if even the top upgrade would lack it. Example: amounts 2,
                // 4, 6, 8 with 5 held marks it missing.
                for (int q = 1; q <= 4; q++) max = Mathf.Max(max, r.GetAmount(q));
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                if (max > 0 && inv.CountItems(name) < max) _missing.Add(name);
            }
        }
        return _missing;
    }
}
