// Stand-in for the game's machines: Switch, Smelter (smelters and kilns), CookingStation, Fermenter,
// Fireplace, ShieldGenerator and Turret. The user's side takes the item from the user's inventory and
// sends the game's RPC; the machine's owner runs the RPC and keeps queue, slots, fuel and ammo in the ZDO.
// The owner processes over time and drops what is done into the world.
using System;
using System.Collections.Generic;
using UnityEngine;

// A use point on a machine: E on it calls m_onUse with the user (and the item, when one is used on it).
public class Switch : MonoBehaviour, Interactable, Hoverable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);

    public delegate string TooltipCallback();

    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_hoverText = "";
    public string m_name = "";

    /// <summary>
    /// A held key is always refused in this stub; the game's switch can repeat its use while the
    /// key is held, at its hold-repeat interval.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_onUse == null) return false;
        return m_onUse(this, user, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);

    public string GetHoverText() => m_onHover != null ? m_onHover() : Localization.instance.Localize(m_hoverText);
    public string GetHoverName() => m_name;
}

// What the machines share: the owner's game doing the work, spawning a product where it comes out.
internal static class MachineOutput
{
    // Every game runs a machine's repeating update and only the owner's does the work: here the update
    // runs once, as the owner's game.
    public static void OnOwnersGame(ZNetView nview, Action work)
    {
        if (nview == null || !nview.IsValid()) return;
        long owner = nview.GetZDO().GetOwner();
        if (owner != 0L && ZNet.instance != null && ZNet.instance.HasPeer(owner)) ZNet.RunAs(owner, work);
    }

    // True once a second of game time has gone by since the last time it was.
    public static bool SecondPassed(ref float timer)
    {
        timer += Time.deltaTime;
        if (timer < 1f) return false;
        timer -= 1f;
        return true;
    }

    // A machine's fuel hover: its fuel and what the switch takes.
    public static string FuelHover(string name, float fuel, int maxFuel, string fuelName)
    {
        return Localization.instance.Localize(name + " ($piece_fuel " + Mathf.CeilToInt(fuel) + "/" + maxFuel
            + ")\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add " + fuelName);
    }

    // The shown name of the item whose prefab is named; the prefab name itself when there is none.
    public static string ShownName(string prefabName)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        return prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : prefabName;
    }

    // The entry (a conversion, an ammo type, a fuel) that takes the item named.
    public static T Conversion<T>(List<T> conversions, Func<T, ItemDrop> from, string name) where T : class
    {
        foreach (T c in conversions)
            if (from(c) != null && from(c).gameObject.name == name) return c;
        return null;
    }

    // The first item the inventory holds that one of the entries takes.
    public static ItemDrop.ItemData FirstCarried<T>(List<T> conversions, Func<T, ItemDrop> from, Inventory inventory)
    {
        foreach (T c in conversions)
        {
            ItemDrop.ItemData item = inventory.GetItem(from(c).m_itemData.m_shared.m_name);
            if (item != null) return item;
        }
        return null;
    }

    // The player's side of adding one fuel to a smelter or cooking station: the game's checks and
    // message, the fuel taken from the player, the RPC to the owner.
    public static bool AddFuel(ZNetView nview, Humanoid user, ItemDrop.ItemData item, ItemDrop fuelItem, bool full)
    {
        string fuel = fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuel)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
            return false;
        }
        if (full)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        if (!user.GetInventory().HaveItem(fuel))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + fuel);
            return false;
        }
        user.Message(MessageHud.MessageType.Center, "$msg_added " + fuel);
        user.GetInventory().RemoveItem(fuel, 1);
        nview.InvokeRPC("RPC_AddFuel");
        return true;
    }
}

// Smelters, furnaces and kilns: ore (or wood) is queued, burns fuel while it is processed and comes out
// as the converted item.
public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public string m_addOreTooltip = "$piece_smelter_additem";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 4;
    public float m_secPerProduct = 10f;
    public bool m_spawnStack;
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZNetView m_nview;
    private float m_second;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_addOreSwitch != null)
        {
            m_addOreSwitch.m_onUse = OnAddOre;
            m_addOreSwitch.m_onHover = OnHoverAddOre;
        }
        if (m_addWoodSwitch != null)
        {
            m_addWoodSwitch.m_onUse = OnAddFuel;
            m_addWoodSwitch.m_onHover = OnHoverAddFuel;
        }
        m_nview.RegisterGame<string>("RPC_AddOre", RPC_AddOre, AddOre);
        m_nview.RegisterGame("RPC_AddFuel", RPC_AddFuel, AddFuel);
    }

    private ZDO Zdo => m_nview.GetZDO();

    public int GetQueueSize() => m_nview != null && m_nview.IsValid() ? Zdo.GetInt("queued") : 0;

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? Zdo.GetFloat(ZDOVars.s_fuel) : 0f;

    private string GetQueuedOre() => GetQueueSize() > 0 ? Zdo.GetString("item0") : "";

    private bool IsItemAllowed(string name) => GetItemConversion(name) != null;

    private ItemConversion GetItemConversion(string name) => MachineOutput.Conversion(m_conversion, c => c.m_from, name);

    private ItemDrop.ItemData FindCookableItem(Inventory inventory) => MachineOutput.FirstCarried(m_conversion, c => c.m_from, inventory);

    // The user's side: one ore from the user's inventory, sent to the smelter's owner.
    private bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null)
        {
            item = FindCookableItem(user.GetInventory());
            if (item == null)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
                return false;
            }
        }
        if (!IsItemAllowed(item.m_dropPrefab.name))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wontwork");
            return false;
        }
        if (GetQueueSize() >= m_maxOre)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name);
        return true;
    }

    private bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        return MachineOutput.AddFuel(m_nview, user, item, m_fuelItem, GetFuel() > m_maxFuel - 1);
    }

    // The owner's side: the ore joins the queue.
    public void RPC_AddOre(long sender, string name)
    {
        AddOre(sender, name);
    }

    private void AddOre(long sender, string name)
    {
        if (!m_nview.IsOwner() || !IsItemAllowed(name)) return;
        int queued = GetQueueSize();
        Zdo.Set("item" + queued, name);
        Zdo.Set("queued", queued + 1);
    }

    public void RPC_AddFuel(long sender)
    {
        AddFuel(sender);
    }

    private void AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        Zdo.Set(ZDOVars.s_fuel, GetFuel() + 1f);
    }

    // Once a second on the owner: burns fuel for the ore in work, turns done ore into its product.
    private void Update()
    {
        if (MachineOutput.SecondPassed(ref m_second)) MachineOutput.OnOwnersGame(m_nview, Smelt);
    }

    /// <summary>
    /// Each call counts as exactly one second of work. The game's smelter instead measures the time
    /// since its last update, kept in the ZDO, so it also catches up on time that passed while it
    /// was not loaded.
    /// </summary>
    private void Smelt()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        string ore = GetQueuedOre();
        if (ore != "" && (m_maxFuel == 0 || GetFuel() > 0f) && m_secPerProduct > 0f)
        {
            if (m_maxFuel > 0) Zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - m_fuelPerProduct / m_secPerProduct));
            float bake = Zdo.GetFloat("bakeTimer") + 1f;
            if (bake >= m_secPerProduct)
            {
                bake = 0f;
                RemoveOneOre();
                QueueProcessed(ore);
            }
            Zdo.Set("bakeTimer", bake);
        }
        if (GetQueuedOre() == "" || (m_maxFuel > 0 && GetFuel() <= 0f)) SpawnProcessed();
    }

    private void RemoveOneOre()
    {
        int queued = GetQueueSize();
        if (queued == 0) return;
        for (int i = 0; i < queued - 1; i++) Zdo.Set("item" + i, Zdo.GetString("item" + (i + 1)));
        Zdo.Set("item" + (queued - 1), "");
        Zdo.Set("queued", queued - 1);
    }

    // Products come out one by one, or gather into a stack until the run ends.
    private void QueueProcessed(string ore)
    {
        if (!m_spawnStack)
        {
            Spawn(ore, 1);
            return;
        }
        string waiting = Zdo.GetString("SpawnOre");
        if (waiting != "" && waiting != ore) SpawnProcessed();
        int amount = Zdo.GetInt("SpawnAmount") + 1;
        ItemConversion c = GetItemConversion(ore);
        if (c == null || amount >= c.m_to.m_itemData.m_shared.m_maxStackSize)
        {
            Spawn(ore, amount);
            amount = 0;
        }
        Zdo.Set("SpawnOre", amount > 0 ? ore : "");
        Zdo.Set("SpawnAmount", amount);
    }

    private void SpawnProcessed()
    {
        int amount = Zdo.GetInt("SpawnAmount");
        if (amount <= 0) return;
        Spawn(Zdo.GetString("SpawnOre"), amount);
        Zdo.Set("SpawnOre", "");
        Zdo.Set("SpawnAmount", 0);
    }

    private void Spawn(string ore, int stack)
    {
        ItemConversion c = GetItemConversion(ore);
        if (c == null) return;
        Transform at = m_outputPoint != null ? m_outputPoint : transform;
        ItemDrop.DropItem(c.m_to.m_itemData, stack, at.position, at.rotation);
    }

    private string OnHoverAddOre()
    {
        return Localization.instance.Localize(m_name + " (" + GetQueueSize() + "/" + m_maxOre + ")\n[<color=yellow><b>$KEY_Use</b></color>] " + m_addOreTooltip);
    }

    private string OnHoverAddFuel() => MachineOutput.FuelHover(m_name, GetFuel(), m_maxFuel, m_fuelItem.m_itemData.m_shared.m_name);
}

// Cooking stations (the spit, the oven): food goes into free slots, is cooked over time and is taken off
// done. Stations with m_useFuel burn fuel while they cook.
public class CookingStation : MonoBehaviour, Interactable, Hoverable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "";
    public string m_addItemTooltip = "$piece_cstand_cook";
    public Switch m_addFoodSwitch;
    public Switch m_addFuelSwitch;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 60f;
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZNetView m_nview;
    private float m_second;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_addFoodSwitch != null)
        {
            m_addFoodSwitch.m_onUse = OnAddFoodSwitch;
            m_addFoodSwitch.m_onHover = GetHoverText;
        }
        if (m_addFuelSwitch != null)
        {
            m_addFuelSwitch.m_onUse = OnAddFuelSwitch;
            m_addFuelSwitch.m_onHover = OnHoverFuelSwitch;
        }
        m_nview.RegisterGame<string>("RPC_AddItem", RPC_AddItem, AddItem);
        m_nview.RegisterGame<Vector3, int>("RPC_RemoveDoneItem", RPC_RemoveDoneItem, RemoveDoneItem);
        m_nview.RegisterGame("RPC_AddFuel", RPC_AddFuel, AddFuel);
    }

    private ZDO Zdo => m_nview.GetZDO();

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? Zdo.GetFloat(ZDOVars.s_fuel) : 0f;

    private string SlotItem(int i) => Zdo.GetString("slot" + i);
    private bool SlotDone(int i) => SlotItem(i) != "" && Zdo.GetInt("slotstatus" + i) == 1;

    private void SetSlot(int i, string item, float cooked, int status)
    {
        Zdo.Set("slot" + i, item);
        Zdo.Set("slottime" + i, cooked);
        Zdo.Set("slotstatus" + i, status);
    }

    public int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (SlotItem(i) == "") return i;
        return -1;
    }

    public bool HaveDoneItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (SlotDone(i)) return true;
        return false;
    }

    private ItemConversion GetItemConversion(string name) => MachineOutput.Conversion(m_conversion, c => c.m_from, name);

    private ItemDrop.ItemData FindCookableItem(Inventory inventory) => MachineOutput.FirstCarried(m_conversion, c => c.m_from, inventory);

    // E on the station (a spit without a food switch).
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_addFoodSwitch != null) return false;
        return OnInteract(user);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => OnUseItem(user, item);

    private bool OnAddFoodSwitch(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (item != null) return OnUseItem(user, item);
        return OnInteract(user);
    }

    // Takes done food off first; otherwise puts the first cookable item the user carries on.
    private bool OnInteract(Humanoid user)
    {
        if (HaveDoneItem())
        {
            m_nview.InvokeRPC("RPC_RemoveDoneItem", user.transform.position, 1);
            return true;
        }
        ItemDrop.ItemData item = FindCookableItem(user.GetInventory());
        if (item == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_nocookitems");
            return false;
        }
        return CookItem(user, item);
    }

    private bool OnUseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (GetItemConversion(item.m_dropPrefab.name) == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_cantcookthis");
            return false;
        }
        return CookItem(user, item);
    }

    private bool CookItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (GetFreeSlot() == -1)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_nocookroom");
            return false;
        }
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name);
        return true;
    }

    private bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        return MachineOutput.AddFuel(m_nview, user, item, m_fuelItem, GetFuel() > m_maxFuel - 1);
    }

    // ---- the owner's side

    public void RPC_AddItem(long sender, string itemName)
    {
        AddItem(sender, itemName);
    }

    private void AddItem(long sender, string itemName)
    {
        if (!m_nview.IsOwner() || GetItemConversion(itemName) == null) return;
        int slot = GetFreeSlot();
        if (slot < 0) return;
        SetSlot(slot, itemName, 0f, 0);
    }

    public void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        RemoveDoneItem(sender, userPoint, amount);
    }

    // Done food comes off towards the user and lands at the user's point.
    private void RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        if (!m_nview.IsOwner()) return;
        for (int i = 0; i < m_slots.Length && amount > 0; i++)
        {
            if (!SlotDone(i)) continue;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(SlotItem(i));
            if (prefab != null) ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData, 1, userPoint, Quaternion.identity);
            SetSlot(i, "", 0f, 0);
            amount--;
        }
    }

    public void RPC_AddFuel(long sender)
    {
        AddFuel(sender);
    }

    private void AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        Zdo.Set(ZDOVars.s_fuel, GetFuel() + 1f);
    }

    // Once a second on the owner: what lies on the slots cooks (burning fuel where it uses fuel).
    private void Update()
    {
        if (MachineOutput.SecondPassed(ref m_second)) MachineOutput.OnOwnersGame(m_nview, Cook);
    }

    /// <summary>
    /// Each call adds exactly one second to every slot, and a done slot stays done. The game's
    /// station measures the time since its last update, and it keeps cooking a done item until that
    /// item turns into its overcooked item.
    /// </summary>
    private void Cook()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        bool cooking = false;
        for (int i = 0; i < m_slots.Length; i++)
            if (SlotItem(i) != "" && !SlotDone(i)) cooking = true;
        if (!cooking) return;
        if (m_useFuel)
        {
            if (GetFuel() <= 0f) return;
            Zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - 1f / m_secPerFuel));
        }
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = SlotItem(i);
            if (item == "" || SlotDone(i)) continue;
            ItemConversion c = GetItemConversion(item);
            float cooked = Zdo.GetFloat("slottime" + i) + 1f;
            if (c != null && cooked >= c.m_cookTime) SetSlot(i, c.m_to.gameObject.name, 0f, 1);
            else Zdo.Set("slottime" + i, cooked);
        }
    }

    public string GetHoverText()
    {
        string text = m_name;
        if (m_useFuel) text += " ($piece_fuel " + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + ")";
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = SlotItem(i);
            if (item == "") continue;
            text += "\n" + MachineOutput.ShownName(item) + (SlotDone(i) ? " ($piece_cstand_done)" : "");
        }
        text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + (HaveDoneItem() ? "$piece_cstand_take" : m_addItemTooltip);
        return Localization.instance.Localize(text);
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);

    private string OnHoverFuelSwitch() => MachineOutput.FuelHover(m_name, GetFuel(), m_maxFuel, m_fuelItem.m_itemData.m_shared.m_name);
}

// A fermenter takes one base when empty, ferments it for a while, and is tapped for the drinks.
public class Fermenter : MonoBehaviour, Interactable, Hoverable
{
    public enum Status
    {
        Empty,
        Fermenting,
        Exposed,
        Ready,
    }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 6;
    }

    public string m_name = "";
    public float m_fermentationDuration = 2400f;
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.RegisterGame<string>("RPC_AddItem", RPC_AddItem, RPC_AddItem);
        m_nview.RegisterGame("RPC_Tap", RPC_Tap, RPC_Tap);
    }

    private ZDO Zdo => m_nview.GetZDO();

    private string GetContent() => m_nview != null && m_nview.IsValid() ? Zdo.GetString("Content") : "";

    private double GetFermentationTime()
    {
        long start = Zdo.GetLong("StartTime");
        return start == 0L ? -1.0 : (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
    }

    /// <summary>
    /// This stub never returns Status.Exposed; the game's fermenter reports it when the fermenter
    /// lacks cover, and it does not ferment then.
    /// </summary>
    private Status GetStatus()
    {
        if (GetContent() == "") return Status.Empty;
        return GetFermentationTime() > m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    private ItemConversion GetItemConversion(string name) => MachineOutput.Conversion(m_conversion, c => c.m_from, name);

    private ItemDrop.ItemData FindCookableItem(Inventory inventory) => MachineOutput.FirstCarried(m_conversion, c => c.m_from, inventory);

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        switch (GetStatus())
        {
            case Status.Empty:
                ItemDrop.ItemData item = FindCookableItem(user.GetInventory());
                if (item == null)
                {
                    user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
                    return true;
                }
                AddItem(user, item);
                return true;
            case Status.Ready:
                m_nview.InvokeRPC("RPC_Tap");
                return true;
            default:
                return false;
        }
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => AddItem(user, item);

    private bool AddItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (GetStatus() != Status.Empty || GetItemConversion(item.m_dropPrefab.name) == null) return false;
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name);
        return true;
    }

    private void RPC_AddItem(long sender, string name)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Empty || GetItemConversion(name) == null) return;
        Zdo.Set("Content", name);
        Zdo.Set("StartTime", ZNet.instance.GetTime().Ticks);
    }

    private void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Ready) return;
        ItemConversion c = GetItemConversion(GetContent());
        Transform at = m_outputPoint != null ? m_outputPoint : transform;
        if (c != null) ItemDrop.DropItem(c.m_to.m_itemData, c.m_producedItems, at.position, at.rotation);
        Zdo.Set("Content", "");
        Zdo.Set("StartTime", 0L);
    }

    public string GetHoverText()
    {
        string content = GetContent();
        string item = MachineOutput.ShownName(content);
        switch (GetStatus())
        {
            case Status.Empty:
                return Localization.instance.Localize(m_name + " ( $piece_container_empty )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_fermenter_add");
            case Status.Ready:
                return Localization.instance.Localize(m_name + ", " + item + " ( $piece_fermenter_ready )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_fermenter_tap");
            default:
                return Localization.instance.Localize(m_name + ", " + item + " ( $piece_fermenter_fermenting )");
        }
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);
}

// Fire pits, hearths and torches: fuel added one at a time, burnt over time; those that can be turned off
// turn on and off with a plain use while they have fuel.
public class Fireplace : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "";
    public ItemDrop m_fuelItem;
    public float m_startFuel;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 60f;
    public bool m_canRefill = true;
    public bool m_infiniteFuel;
    public bool m_canTurnOff;

    private ZNetView m_nview;
    private float m_second;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.RegisterGame("RPC_AddFuel", RPC_AddFuel, RPC_AddFuel);
        m_nview.RegisterGame("RPC_ToggleOn", RPC_ToggleOn, RPC_ToggleOn);
    }

    private void Start()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
    }

    private float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) : 0f;

    private bool IsOn() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("state", true);

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (m_canTurnOff && !alt && GetFuel() > 0f)
        {
            m_nview.InvokeRPC("RPC_ToggleOn");
            return true;
        }
        if (!m_canRefill || m_infiniteFuel) return false;
        Inventory inventory = user.GetInventory();
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (!inventory.HaveItem(fuel))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_outof " + fuel);
            return false;
        }
        if (Mathf.CeilToInt(GetFuel()) >= m_maxFuel)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_cantaddmore " + fuel);
            return false;
        }
        user.Message(MessageHud.MessageType.Center, "$msg_fireadding " + fuel);
        inventory.RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        float fuel = GetFuel();
        if (Mathf.CeilToInt(fuel) >= m_maxFuel) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel + 1f, 0f, m_maxFuel));
        m_nview.GetZDO().Set("state", true);
    }

    private void RPC_ToggleOn(long sender)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set("state", !IsOn());
    }

    // Once a second on the owner: a lit fire burns its fuel.
    private void Update()
    {
        if (MachineOutput.SecondPassed(ref m_second)) MachineOutput.OnOwnersGame(m_nview, Burn);
    }

    /// <summary>
    /// Each call burns exactly one second's worth of fuel; the game's fireplace measures the time
    /// since its last update and burns for all of it.
    /// </summary>
    private void Burn()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_infiniteFuel || !IsOn()) return;
        float fuel = GetFuel();
        if (fuel > 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - 1f / m_secPerFuel));
    }

    public string GetHoverText()
    {
        string fuel = m_fuelItem != null ? m_fuelItem.m_itemData.m_shared.m_name : "";
        string text = m_name + " ( $piece_fire_fuel " + Mathf.CeilToInt(GetFuel()) + "/" + (int)m_maxFuel
                      + (m_canTurnOff && !IsOn() ? ", $piece_fire_off" : "") + " )";
        if (m_canTurnOff) text += "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_fire_toggle"
                                  + "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $piece_use " + fuel;
        else text += "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use " + fuel;
        return Localization.instance.Localize(text);
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);
}

// A shield generator: fuel goes in through its switch, one at a time.
public class ShieldGenerator : MonoBehaviour, Hoverable
{
    public string m_name = "";
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public int m_maxFuel = 10;
    public int m_defaultFuel;
    public Switch m_addFuelSwitch;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.RegisterGame("RPC_AddFuel", RPC_AddFuel, RPC_AddFuel);
    }

    private void Start()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_addFuelSwitch != null)
        {
            m_addFuelSwitch.m_onUse = OnAddFuel;
            m_addFuelSwitch.m_onHover = OnHoverAddFuel;
        }
    }

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, m_defaultFuel) : 0f;

    private bool IsFuelItem(ItemDrop.ItemData item)
    {
        foreach (ItemDrop f in m_fuelItems)
            if (f.m_itemData.m_shared.m_name == item.m_shared.m_name) return true;
        return false;
    }

    private bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (GetFuel() > m_maxFuel - 1)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        Inventory inventory = user.GetInventory();
        if (item != null)
        {
            if (!IsFuelItem(item))
            {
                user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
                return false;
            }
        }
        else
        {
            item = MachineOutput.FirstCarried(m_fuelItems, f => f, inventory);
            if (item == null)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + (m_fuelItems.Count > 0 ? m_fuelItems[0].m_itemData.m_shared.m_name : ""));
                return false;
            }
        }
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        inventory.RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    /// <summary>
    /// Fuel only ever rises in this stub; the game's generator spends it when its shield is struck.
    /// </summary>
    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
    }

    private string OnHoverAddFuel()
    {
        string fuel = m_fuelItems.Count > 0 ? m_fuelItems[0].m_itemData.m_shared.m_name : "";
        return MachineOutput.FuelHover(m_name, GetFuel(), m_maxFuel, fuel);
    }

    public string GetHoverText() => m_addFuelSwitch != null ? m_addFuelSwitch.GetHoverText() : Localization.instance.Localize(m_name);
    public string GetHoverName() => Localization.instance.Localize(m_name);
}

// A turret (the ballista): loaded with one ammo type at a time, up to its maximum.
public class Turret : MonoBehaviour, Interactable, Hoverable
{
    [Serializable]
    public class AmmoType
    {
        public ItemDrop m_ammo;
        public GameObject m_visual;
    }

    public string m_name = "";
    public int m_maxAmmo = 40;
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.RegisterGame<string>("RPC_AddAmmo", RPC_AddAmmo, RPC_AddAmmo);
    }

    public int GetAmmo() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("ammo") : 0;

    public string GetAmmoType() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("ammoType") : "";

    private bool IsItemAllowed(string name) => MachineOutput.Conversion(m_allowedAmmo, a => a.m_ammo, name) != null;

    private ItemDrop.ItemData FindAmmoItem(Inventory inventory, bool onlyCurrentlyLoadableType)
    {
        foreach (AmmoType a in m_allowedAmmo)
        {
            if (onlyCurrentlyLoadableType && GetAmmo() > 0 && GetAmmoType() != a.m_ammo.gameObject.name) continue;
            ItemDrop.ItemData item = inventory.GetItem(a.m_ammo.m_itemData.m_shared.m_name);
            if (item != null) return item;
        }
        return null;
    }

    private string LoadedName() => MachineOutput.ShownName(GetAmmoType());

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        return UseItem(user, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inventory = user.GetInventory();
        if (item == null)
        {
            item = FindAmmoItem(inventory, true);
            if (item == null)
            {
                if (GetAmmo() > 0 && FindAmmoItem(inventory, false) != null)
                    user.Message(MessageHud.MessageType.Center, "$msg_turretotherammo " + LoadedName());
                else user.Message(MessageHud.MessageType.Center, "$msg_noturretammo");
                return false;
            }
        }
        if (!IsItemAllowed(item.m_dropPrefab.name))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wontwork");
            return false;
        }
        if (GetAmmo() > 0 && GetAmmoType() != item.m_dropPrefab.name)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_turretotherammo " + LoadedName());
            return false;
        }
        if (GetAmmo() >= m_maxAmmo)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        inventory.RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddAmmo", item.m_dropPrefab.name);
        return true;
    }

    /// <summary>
    /// Ammo only ever rises in this stub, because nothing here fires; the game's turret spends one
    /// for each shot.
    /// </summary>
    private void RPC_AddAmmo(long sender, string name)
    {
        if (!m_nview.IsOwner() || !IsItemAllowed(name)) return;
        int ammo = GetAmmo();
        if (ammo > 0 && GetAmmoType() != name) return;
        m_nview.GetZDO().Set("ammo", ammo + 1);
        m_nview.GetZDO().Set("ammoType", name);
    }

    public string GetHoverText()
    {
        string text = m_name + " (" + GetAmmo() + "/" + m_maxAmmo + (GetAmmo() > 0 ? " " + LoadedName() : "") + ")"
                      + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_turret_addammo";
        return Localization.instance.Localize(text);
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);
}
