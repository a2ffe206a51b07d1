// Stand-in for the Epic Loot mod, as far as the plug-in looks it up: the API's inventory providers,
// the enchanting table piece, and the table's window with one enchanting step that pays its cost
// from the player's inventory and, for the rest, from the providers.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EpicLoot
{
    public static class API
    {
        private sealed class Provider
        {
            public Func<string, int> Count;
            public Func<string, int, int> Remove;
        }

        private static readonly Dictionary<string, Provider> s_providers = new Dictionary<string, Provider>();

        // Other mods' inventories: the table counts and takes from them as from the player's own.
        public static bool RegisterInventoryProvider(string id, Func<List<ItemDrop.ItemData>> getItems, Func<string, int> countItem,
            Func<string, int, int> removeItem, Func<ItemDrop.ItemData, int, int> removeItemData)
        {
            s_providers[id] = new Provider { Count = countItem, Remove = removeItem };
            return true;
        }

        internal static int Count(string name)
        {
            int n = 0;
            foreach (Provider p in s_providers.Values)
                if (p.Count != null) n += p.Count(name);
            return n;
        }

        // Takes up to amount from the providers in turn; returns how many they gave.
        internal static int Remove(string name, int amount)
        {
            int taken = 0;
            foreach (Provider p in s_providers.Values)
                if (p.Remove != null && taken < amount) taken += p.Remove(name, amount - taken);
            return taken;
        }
    }
}

namespace EpicLoot_UnityLib
{
    public class EnchantingTable : MonoBehaviour, Interactable
    {
        private ZNetView m_nview;

        private void Start()
        {
            m_nview = GetComponent<ZNetView>();
        }

        // E on the table opens its window.
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || m_nview == null || !m_nview.IsValid() || user != Player.m_localPlayer) return false;
            EnchantingTableUI.Show(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    public class EnchantingTableUI : MonoBehaviour
    {
        public static EnchantingTableUI instance { get; private set; }

        public EnchantingTable SourceTable { get; private set; }

        public static void Show(EnchantingTable table)
        {
            if (instance == null) instance = new GameObject("EnchantingTableUI").AddComponent<EnchantingTableUI>();
            instance.SourceTable = table;
            instance.gameObject.SetActive(true);
        }

        // One enchanting step: goes ahead only when the player's items and the providers' together
        // cover the cost; the player's own are used first, the rest comes through the providers.
        public bool Enchant(Dictionary<string, int> cost)
        {
            Player p = Player.m_localPlayer;
            if (!isActiveAndEnabled || SourceTable == null || p == null) return false;
            Inventory inv = p.GetInventory();
            foreach (KeyValuePair<string, int> c in cost)
                if (inv.CountItems(c.Key) + EpicLoot.API.Count(c.Key) < c.Value) return false;
            foreach (KeyValuePair<string, int> c in cost)
            {
                int own = Mathf.Min(inv.CountItems(c.Key), c.Value);
                if (own > 0) inv.RemoveItem(c.Key, own);
                if (c.Value > own) EpicLoot.API.Remove(c.Key, c.Value - own);
            }
            return true;
        }
    }
}
