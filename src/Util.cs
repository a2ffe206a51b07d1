using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CraftFromContainerGroups;

internal static class Util
{
    /// <summary>
    /// Looks on the component's own object first, then up its parents, so a child collider or
    /// renderer still resolves to the piece's network view. Returns null for a null component or
    /// when nothing up the chain has one.
    /// </summary>
    public static ZNetView NView(Component component)
    {
        if (component == null) return null;
        var nv = component.GetComponent<ZNetView>();
        if (nv != null) return nv;
        return component.GetComponentInParent<ZNetView>();
    }

    /// <summary>
    /// Walks up the parents, so any child of a piece resolves to the piece itself; null when there
    /// is none.
    /// </summary>
    public static Piece PieceOf(Component component)
    {
        if (component == null) return null;
        return component.GetComponentInParent<Piece>();
    }

    // A cheap signature of an inventory's contents. Any change to item names or
    // stack sizes produces a different value, so callers can compare one number
    // instead of rebuilding their lists.
    public static int InventorySig(Inventory inv)
    {
        // The multiply-and-add is meant to wrap around; unchecked keeps an overflow from throwing
        // if the build enables checked arithmetic.
        unchecked
        {
            int h = 17;
            // A null inventory hashes the same as an empty one, so callers see no change between
            // the two.
            if (inv == null) return h;
            foreach (var it in inv.GetAllItems())
                h = h * 31 + it.m_shared.m_name.GetHashCode() * 7 + it.m_stack;
            return h;
        }
    }

    // ---- vehicles -----------------------------------------------------------
    // A moving cart or a sailing ship keeps changing which chests are inside its
    // radius, so those chests are left out of the pool while the vehicle is in use.
    //
    // The answer only changes when the object parents or unparents in the scene,
    // which is rare, and this is asked of every station constantly, so remember it.
    private static readonly System.Collections.Generic.Dictionary<int, bool> VehicleCache
        = new System.Collections.Generic.Dictionary<int, bool>();

    public static bool OnVehicle(Component c)
    {
        if (c == null) return false;
        // Keyed by instance ID, which Unity keeps unique for the object's lifetime; an entry goes
        // stale if the object is re-parented.
        int key = c.GetInstanceID();
        if (VehicleCache.TryGetValue(key, out bool known)) return known;

        bool vehicle = c.GetComponentInParent<Vagon>() != null  // a cart
                    || c.GetComponentInParent<Ship>() != null;  // a boat
        if (!vehicle)
        {
            var nv = NView(c);
            // A network view with its own rigidbody is treated as a moving body even when it is
            // neither a cart nor a ship.
            vehicle = nv != null && nv.GetComponent<Rigidbody>() != null;
        }
        // Bounded, so a long session doesn't grow it without limit.
        if (VehicleCache.Count > 4096) VehicleCache.Clear();
        VehicleCache[key] = vehicle;
        return vehicle;
    }

    // True when a piece is on a vehicle that should be kept out of the pool right now.
    // The owner of the piece's network view is never held off; a cart counts while it
    // is in use, a ship while it can't be removed, and any other moving body always.
    public static bool VehicleBusy(Component c)
    {
        if (!OnVehicle(c)) return false;

        var nv = NView(c);
        // The owner's view is left in the pool even while the vehicle moves.
        if (nv != null && nv.IsValid() && nv.IsOwner()) return false;

        var cart = c.GetComponentInParent<Vagon>();
        if (cart != null) return cart.InUse();

        var ship = c.GetComponentInParent<Ship>();
        // Reached only for a moving body with no cart parent: with no ship it counts as busy every
        // time.
        return ship == null || !ship.CanBeRemoved();
    }

    // Patches a target that may be missing or renamed in this game version: logs the
    // name and keeps the rest of the mod alive.
    public static void Patch(Harmony h, string label, MethodBase target, Type owner,
        string prefix = null, string postfix = null, string finalizer = null)
    {
        // A null target happens when a reflection lookup by name found nothing; it is logged as a
        // warning, not an error.
        if (target == null)
        {
            Plugin.Log.LogWarning(label + " not found in this game version; that feature is off.");
            return;
        }
        try
        {
            // The transpiler slot is always null; only prefix, postfix and finalizer are supported
            // here.
            h.Patch(target,
                prefix == null ? null : new HarmonyMethod(owner, prefix),
                postfix == null ? null : new HarmonyMethod(owner, postfix),
                null,
                finalizer == null ? null : new HarmonyMethod(owner, finalizer));
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Could not patch " + label + ": " + e.Message);
        }
    }

    // Binds a method into a `T`-typed delegate once, so hot loops can call it cheaply.
    // Returns null when the method is missing or can't be bound.
    public static T Link<T>(MethodInfo method) where T : Delegate
    {
        if (method == null) return null;
        // Binding fails when the delegate signature doesn't match the method; the warning names
        // the method so the mismatch can be traced.
        try { return AccessTools.MethodDelegate<T>(method); }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Couldn't link " + method.DeclaringType?.Name + "." + method.Name + ": " + e.Message);
            return null;
        }
    }

    public static string At(Component c)
    {
        if (c == null) return "(gone)";
        // Only x and z are printed, rounded to whole units; height is left out of the label.
        Vector3 p = c.transform.position;
        return c.name.Replace("(Clone)", "") + " at (" +
               Mathf.RoundToInt(p.x) + ", " + Mathf.RoundToInt(p.z) + ")";
    }
}
