// Stand-in for the game's ItemDrop as it lies in the world: the loaded drops, their stack kept in the
// ZDO, their age, ownership on request, and dropping an item into the world.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ItemDrop
{
    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    private static readonly int s_durability = "durability".GetStableHashCode();
    private static readonly int s_variant = "variant".GetStableHashCode();
    private static readonly int s_crafterID = "crafterID".GetStableHashCode();
    private static readonly int s_crafterName = "crafterName".GetStableHashCode();

    private ZNetView m_nview;
    private float m_spawnTime;
    private float m_lastOwnerRequest = -1f;
    private uint m_loadedRevision = uint.MaxValue;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // A copy made with network init off (or a prefab) has no ZDO and is no drop in the world.
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_spawnTime = Time.time;
        // The copy's item keeps its prefab and the prefab's shared data, as every copy of that item does.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(gameObject.name.Replace("(Clone)", "")) : null;
        if (prefab != null)
        {
            m_itemData.m_dropPrefab = prefab;
            m_itemData.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        }
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner() && zdo.GetLong(ZDOVars.s_spawnTime) == 0L)
            zdo.Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
        m_nview.RegisterGame("RequestOwn", RPC_RequestOwn, RPC_RequestOwn);
        Load();
        s_instances.Add(this);
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public static List<ItemDrop> GetInstances() => s_instances;

    public double GetTimeSinceSpawned()
    {
        DateTime spawned = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime));
        return (ZNet.instance.GetTime() - spawned).TotalSeconds;
    }

    // The owner writes the item's data to the ZDO, so every game sees the same stack.
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
        zdo.Set(s_durability, m_itemData.m_durability);
        zdo.Set(s_variant, m_itemData.m_variant);
        zdo.Set(s_crafterID, m_itemData.m_crafterID);
        zdo.Set(s_crafterName, m_itemData.m_crafterName);
        m_loadedRevision = zdo.DataRevision;
    }

    // Reads the item's data back from the ZDO when it changed since the last read.
    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_loadedRevision) return;
        m_loadedRevision = zdo.DataRevision;
        m_itemData.m_stack = Mathf.Min(zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack), Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, m_itemData.m_quality);
        m_itemData.m_durability = zdo.GetFloat(s_durability, m_itemData.m_durability);
        m_itemData.m_variant = zdo.GetInt(s_variant, m_itemData.m_variant);
        m_itemData.m_crafterID = zdo.GetLong(s_crafterID, m_itemData.m_crafterID);
        m_itemData.m_crafterName = zdo.GetString(s_crafterName, m_itemData.m_crafterName);
    }

    // Only the owner's game may take it, and not in the moment it appeared.
    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (m_nview == null || !m_nview.IsValid()) return true;
        if (autoPickupDelay && Time.time - m_spawnTime < 0.5f) return false;
        return m_nview.IsOwner();
    }

    public void RequestOwn()
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.IsOwner()) return;
        if (m_lastOwnerRequest >= 0f && Time.time - m_lastOwnerRequest < 0.2f) return;
        m_lastOwnerRequest = Time.time;
        m_nview.InvokeRPC("RequestOwn");
    }

    // On the owner's game: hands the drop to the game that asked.
    private void RPC_RequestOwn(long uid)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().SetOwner(uid);
    }

    // A piece made of an item (placed, not dropped).
    public bool IsPiece() => GetComponent<Piece>() != null;

    // No tar pits in this world: nothing lies in tar.
    public bool InTar() => false;

    // A player dropped it: it is not picked up by walking over it.
    public void OnPlayerDrop()
    {
        m_autoPickup = false;
    }

    // Makes the item lie at the spot, with that many in its stack.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        go.SetActive(true);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }
}
