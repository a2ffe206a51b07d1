// Stand-in for the game's item classes: ItemDrop (its item data; the ground part is in Ground.cs),
// Inventory, ObjectDB, Recipe, StatusEffect, SE_Demister, Fish, Vector2i.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public override string ToString() => "(" + x + ", " + y + ")";
}

public partial class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public string m_description = "";
        public string m_dlc = "";
        public Sprite[] m_icons = new Sprite[0];
        public int m_maxStackSize = 1;
        public int m_maxQuality = 1;
        public float m_weight = 1f;
        public int m_value;
        public bool m_questItem;
        public bool m_teleportable = true;
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_equipped;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        // A copy of the item; the shared data stays shared, as in the game.
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        public override string ToString() => m_shared.m_name + " x" + m_stack;
    }

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;
}

public class Inventory
{
    public Action m_onChanged;

    private readonly string m_name;
    private readonly Sprite m_bkg;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    private void Changed() => m_onChanged?.Invoke();

    private ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    private ItemDrop.ItemData FindFreeStackItem(string name, int quality, int worldLevel)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_worldLevel == worldLevel
                && item.m_stack < item.m_shared.m_maxStackSize)
                return item;
        return null;
    }

    private int FindFreeStackSpace(string name, int quality, int worldLevel)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_worldLevel == worldLevel)
                n += Mathf.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
        return n;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = FindFreeStackSpace(item.m_shared.m_name, item.m_quality, item.m_worldLevel)
                   + GetEmptySlots() * Mathf.Max(1, item.m_shared.m_maxStackSize);
        return room >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    // Fills stacks of the same item first, then empty slots; what does not fit stays out (false).
    public bool AddItem(ItemDrop.ItemData item)
    {
        bool result = true;
        if (item.m_shared.m_maxStackSize > 1)
        {
            ItemDrop.ItemData proto = item.Clone();
            int left = item.m_stack;
            while (left > 0)
            {
                ItemDrop.ItemData free = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (free == null) break;
                int move = Mathf.Min(free.m_shared.m_maxStackSize - free.m_stack, left);
                free.m_stack += move;
                left -= move;
            }
            bool first = true;
            while (left > 0)
            {
                Vector2i pos = FindEmptySlot();
                if (pos.x < 0)
                {
                    result = false;
                    break;
                }
                ItemDrop.ItemData part = first ? item : proto.Clone();
                first = false;
                part.m_stack = Mathf.Min(left, item.m_shared.m_maxStackSize);
                part.m_gridPos = pos;
                m_inventory.Add(part);
                left -= part.m_stack;
            }
        }
        else
        {
            Vector2i pos = FindEmptySlot();
            if (pos.x >= 0)
            {
                item.m_gridPos = pos;
                m_inventory.Add(item);
            }
            else result = false;
        }
        Changed();
        return result;
    }

    // A new item from its prefab.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop == null || amount <= 0) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (item.m_shared.m_maxStackSize > 1)
        {
            item.m_stack = amount;
            return AddItem(item);
        }
        bool ok = true;
        for (int i = 0; i < amount && ok; i++)
        {
            ItemDrop.ItemData one = item.Clone();
            one.m_stack = 1;
            ok = AddItem(one);
        }
        return ok;
    }

    // A crafted item: made by name from ObjectDB, with its quality and crafter (the first one made is returned).
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return null;
        ItemDrop.ItemData made = null;
        int each = Mathf.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
        for (int left = stack; left > 0; left -= each)
        {
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Mathf.Min(left, each);
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            if (!AddItem(item)) break;
            made ??= item;
        }
        return made;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount <= 0) return false;
        amount = Mathf.Min(item.m_stack, amount);
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>
    /// The worldLevelBased argument is ignored in this stub, and stacks of any world level are
    /// drawn from in list order; the game's inventory takes it into account when it picks what to
    /// remove.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToList())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    /// <summary>
    /// The matchWorldLevel argument is ignored in this stub, so stacks of every world level are
    /// counted; the game's inventory uses it to count by world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) n += item.m_stack;
        return n;
    }

    /// <summary>
    /// The matchWorldLevel argument is ignored here, so a stack of any world level gives true; the
    /// game's inventory takes it into account.
    /// </summary>
    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) return true;
        return false;
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            string n = isPrefabName ? (item.m_dropPrefab != null ? item.m_dropPrefab.name : "") : item.m_shared.m_name;
            if (n == name && (quality < 0 || item.m_quality == quality)) return item;
        }
        return null;
    }

    // The game saves an inventory as text in the owner's ZDO: "prefab,stack,quality,x,y;...".
    public string Save()
    {
        return string.Join(";", m_inventory.Select(i =>
            (i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name) + "," + i.m_stack + "," + i.m_quality + ","
            + i.m_gridPos.x + "," + i.m_gridPos.y + "," + i.m_crafterID + "," + i.m_crafterName.Replace(",", "").Replace(";", "")));
    }

    public void Load(string data)
    {
        m_inventory.Clear();
        foreach (string entry in (data ?? "").Split(';'))
        {
            string[] f = entry.Split(',');
            if (f.Length < 5) continue;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(f[0]);
            if (prefab == null) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = int.Parse(f[1]);
            item.m_quality = int.Parse(f[2]);
            item.m_gridPos = new Vector2i(int.Parse(f[3]), int.Parse(f[4]));
            if (f.Length > 6)
            {
                item.m_crafterID = long.Parse(f[5]);
                item.m_crafterName = f[6];
            }
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
}

public class SE_Demister : StatusEffect
{
    public GameObject m_ballPrefab;
}

// The Demister's ball: the script that pushes mist away (the wisp copy strips it).
public class Demister : MonoBehaviour
{
    public float m_disableForcefieldDelay;
}

public class Fish : MonoBehaviour
{
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public CraftingStation GetRequiredStation(int quality) => m_craftingStation;

    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + (quality - 1);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject go in m_items)
            if (go != null && go.name == name) return go;
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject go in m_items)
            if (go != null && go.name.GetStableHashCode() == hash) return go;
        return null;
    }
}
