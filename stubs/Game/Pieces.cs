// Stand-in for the game's build pieces and world rules: Piece, CraftingStation, Container, PrivateArea,
// Vagon, Ship, EffectList, TimedDestruction, ZoneSystem with GlobalKeys, DLCMan.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Models building pieces, crafting stations, chests, wards and world flags as Unity components
/// whose shared state lives in each object's ZDO through its ZNetView. Piece, CraftingStation and
/// PrivateArea add themselves to static lists on Awake or Start and leave them on OnDestroy. Static
/// lookups such as HaveBuildStationInRange and PrivateArea.CheckAccess scan those lists and skip
/// destroyed entries. A chest opens in two steps: Interact checks wards and privacy and sends
/// RPC_RequestOpen. The owner then hands ownership to the asker, whose RPC_OpenResponse shows the
/// chest or marks it in use. The contents travel as a saved string in the ZDO, which the owner
/// rewrites on every inventory change. Each view reloads only when both the ZDO revision and the
/// stored string have changed. Global keys are a case-insensitive set of names kept on this
/// ZoneSystem alone, and an empty DLC name counts as installed.
/// </summary>
public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        BuildingStonecutter,
        Furniture,
        All = 100,
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        // Needed only at an upgrading station (one whose m_upgrader is set), and only there.
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel)
        {
            if (qualityLevel <= 1) return m_amount;
            return (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public string m_dlc = "";
    public EffectList m_placeEffect = new EffectList();

    private ZNetView m_nview;

    private void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    public static List<Piece> GetAllPieces() => s_allPieces;

    public void SetCreator(long uid)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;


    public bool IsCreator() => Player.m_localPlayer != null && GetCreator() == Player.m_localPlayer.GetPlayerID();

    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;
}

public class CraftingStation : MonoBehaviour, Interactable, Hoverable
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public Sprite m_icon;
    public float m_rangeBuild = 20f;
    public float m_useDistance = 3f;
    public bool m_upgrader;
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();

    private ZNetView m_nview;

    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() == null) return;
        if (!m_allStations.Contains(this)) m_allStations.Add(this);
    }

    private void OnDestroy()
    {
        m_allStations.Remove(this);
    }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation s in m_allStations)
        {
            if (s == null || s.m_name != name) continue;
            if (Vector3.Distance(s.transform.position, point) < s.GetStationBuildRange()) return s;
        }
        return null;
    }

    public float GetStationBuildRange() => m_rangeBuild;

    public int GetLevel() => m_nview != null && m_nview.IsValid() ? Mathf.Max(1, m_nview.GetZDO().GetInt("level", 1)) : 1;

    public bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, transform.position) < m_useDistance;

    // Using a station opens the crafting menu at it.
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player player) || player != Player.m_localPlayer) return false;
        if (!InUseDistance(player))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_toofar");
            return false;
        }
        player.SetCraftingStation(this);
        InventoryGui.instance.Show(null);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    public string GetHoverName() => Localization.instance.Localize(m_name);
}

public class Container : MonoBehaviour, Interactable, Hoverable
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public,
    }

    public string m_name = "Chest";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;
    public bool m_autoDestroyEmpty;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();

    // Each peer's game keeps its own copy of the contents; the owner's copy is written to the ZDO and
    // the others read it from there.
    private sealed class View
    {
        public Inventory Inventory;
        public uint Revision = uint.MaxValue;
        public string Data = "";
        public bool Loading;
    }

    private ZNetView m_nview;
    private Piece m_piece;
    private View m_local;
    private Dictionary<long, View> m_remote;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_local = NewView();
        m_remote = new Dictionary<long, View>();
        m_piece = GetComponent<Piece>();
        m_nview.RegisterGame<long>("RPC_RequestOpen", RPC_RequestOpen, RequestOpen);
        m_nview.RegisterGame<bool>("RPC_OpenResponse", RPC_OpenResponse, OpenResponse);
        Load();
    }

    private View NewView()
    {
        View v = new View { Inventory = new Inventory(m_name, m_bkg, m_width, m_height) };
        v.Inventory.m_onChanged += () => OnContainerChanged(v);
        return v;
    }

    private void Update()
    {
        CheckForChanges();
    }

    private void CheckForChanges()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        Load();
    }

    // The acting game's copy: this game's, or, while another peer's game acts, that game's own.
    public Inventory GetInventory()
    {
        long peer = ZNet.GetUID();
        if (m_local == null || peer == ZNet.GetLocalUID()) return m_local?.Inventory;
        if (!m_remote.TryGetValue(peer, out View v)) m_remote[peer] = v = NewView();
        LoadInto(v);
        return v.Inventory;
    }

    public bool IsInUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1;

    public void SetInUse(bool inUse)
    {
        if (m_nview == null || !m_nview.IsOwner() || IsInUse() == inUse) return;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        if (inUse) m_openEffects.Create(transform.position, transform.rotation);
        else m_closeEffects.Create(transform.position, transform.rotation);
    }

    private bool CheckAccess(long playerID)
    {
        switch (m_privacy)
        {
            case PrivacySetting.Private:
                return m_piece == null || m_piece.GetCreator() == playerID;
            case PrivacySetting.Group:
                return m_piece == null || m_piece.GetCreator() == playerID || m_piece.GetCreator() == 0L;
            default:
                return true;
        }
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        long playerID = character is Player p ? p.GetPlayerID() : 0L;
        if (!CheckAccess(playerID))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        m_nview.InvokeRPC("RPC_RequestOpen", playerID);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    public string GetHoverName() => Localization.instance.Localize(m_name);

    // On the owner: someone asks to open it. Granted, the asker's game becomes the owner.
    public void RPC_RequestOpen(long uid, long playerID)
    {
        RequestOpen(uid, playerID);
    }

    private void RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        if (IsInUse() || !CheckAccess(playerID))
        {
            m_nview.InvokeRPC(uid, "RPC_OpenResponse", false);
            return;
        }
        ZDOMan.instance.ForceSendZDO(uid, m_nview.GetZDO().m_uid);
        m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "RPC_OpenResponse", true);
    }

    // On the asker: the owner's answer.
    public void RPC_OpenResponse(long uid, bool granted)
    {
        OpenResponse(uid, granted);
    }

    private void OpenResponse(long uid, bool granted)
    {
        bool here = ZNet.GetUID() == ZNet.GetLocalUID();
        if (!granted)
        {
            if (here) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }
        // This game shows it in its inventory screen; another peer's game has it open in its own.
        if (here) InventoryGui.instance.Show(this);
        else SetInUse(true);
    }

    // The contents travel in the ZDO: whoever owns the chest writes them, the others read them.
    private bool Load() => LoadInto(m_local);

    private bool LoadInto(View v)
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == v.Revision) return false;
        v.Revision = zdo.DataRevision;
        string data = zdo.GetString(ZDOVars.s_items);
        if (data == v.Data) return false;
        v.Loading = true;
        v.Inventory.Load(data);
        v.Loading = false;
        v.Data = data;
        return true;
    }

    private void OnContainerChanged(View v)
    {
        if (v.Loading || !m_nview.IsOwner()) return;
        v.Data = v.Inventory.Save();
        m_nview.GetZDO().Set(ZDOVars.s_items, v.Data);
        v.Revision = m_nview.GetZDO().DataRevision;
    }
}

// A ward: inside its radius only its builder and the players it permits may use things.
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public string m_name = "$piece_guardstone";
    public float m_radius = 32f;

    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    public bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);

    public bool IsPermitted(long playerID)
    {
        string list = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_permitted) : "";
        return list.Split(',').Contains(playerID.ToString());
    }

    public bool HaveLocalAccess()
    {
        if (m_piece != null && m_piece.IsCreator()) return true;
        return Player.m_localPlayer != null && IsPermitted(Player.m_localPlayer.GetPlayerID());
    }

    public bool IsInside(Vector3 point, float radius)
    {
        Vector3 d = transform.position - point;
        d.y = 0f;
        return d.magnitude < m_radius + radius;
    }

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        bool ok = true;
        foreach (PrivateArea area in m_allAreas)
        {
            if (area == null || !area.IsEnabled() || !area.IsInside(point, radius) || area.HaveLocalAccess()) continue;
            ok = false;
            if (flash) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_privatezone");
            break;
        }
        return ok;
    }
}

// A cart: busy while someone pulls it or has its load open.
public class Vagon : MonoBehaviour
{
    public Container m_container;
    public GameObject m_attachedTo;

    public bool IsAttached() => m_attachedTo != null;
    public bool InUse() => (m_container != null && m_container.IsInUse()) || IsAttached();
}

// A ship: it can go only while nobody is aboard.
public class Ship : MonoBehaviour
{
    public readonly List<Player> m_players = new List<Player>();

    public bool CanBeRemoved() => m_players.Count == 0;
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];


    // Makes each enabled effect's prefab at the spot.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (!e.m_enabled || e.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent);
            if (scale != 1f) go.transform.localScale = go.transform.localScale * scale;
            go.SetActive(true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

// Removes its object after a while (effects, sounds).
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;

    private float m_left;

    private void Awake()
    {
        m_left = m_timeout;
    }

    private void Update()
    {
        m_left -= Time.deltaTime;
        if (m_left <= 0f) UnityEngine.Object.Destroy(gameObject);
    }
}

public enum GlobalKeys
{
    PlayerDamage,
    EnemyDamage,
    NoBuildCost,
    NoCraftCost,
    NoWorkbench,
    NoMap,
    NoPortals,
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake()
    {
        instance = this;
    }

    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
    public void RemoveGlobalKey(GlobalKeys key) => m_globalKeys.Remove(key.ToString());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name);
}

public class DLCMan : MonoBehaviour
{
    [Serializable]
    public class DLCInfo
    {
        public string m_name = "";
        public bool m_installed;
    }

    public static DLCMan instance;

    public List<DLCInfo> m_dlcs = new List<DLCInfo>();

    private void Awake()
    {
        instance = this;
    }

    public bool IsDLCInstalled(string name)
    {
        if (string.IsNullOrEmpty(name)) return true;
        foreach (DLCInfo d in m_dlcs)
            if (d.m_name == name) return d.m_installed;
        return false;
    }
}
