// Stand-in for the game's characters and the local player: Interactable, Hoverable, Character, Humanoid,
// Player, PieceTable, PlayerController, GameCamera, Game and PlayerProfile (the saved character).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 100f;

    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }


    public virtual bool IsPlayer() => false;
    public virtual string GetHoverName() => Localization.instance.Localize(m_name);
    public bool IsDead() => m_health <= 0f;
    public virtual bool IsTeleporting() => false;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;
}

// The build pieces of the tool in hand (the hammer) and which one is selected.
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();

    private int m_selected;

    public void SetSelected(int index) => m_selected = Mathf.Clamp(index, 0, Mathf.Max(0, m_pieces.Count - 1));

    public Piece GetSelectedPiece()
    {
        if (m_selected < 0 || m_selected >= m_pieces.Count || m_pieces[m_selected] == null) return null;
        return m_pieces[m_selected].GetComponent<Piece>();
    }
}

public class Player : Humanoid
{
    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild,
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_maxInteractDistance = 5f;
    public float m_maxPlaceDistance = 8f;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    // What the crosshair is on (set by the host's `look`).
    public GameObject m_hovering;
    public Character m_hoveringCreature;

    // Where the build ghost stands (set by the host's `build ... at`).
    public Vector3 m_placePosition;
    public Quaternion m_placeRotation = Quaternion.identity;

    public bool m_noPlacementCost;
    public bool m_teleporting;

    private PieceTable m_buildPieces;
    private CraftingStation m_currentStation;
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_inventory.m_onChanged += OnInventoryChanged;
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    private void Update()
    {
        if (this != m_localPlayer || !TakeInput()) return;
        if (ZInput.GetButtonDown("Use") && m_hovering != null)
            Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
    }

    private void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
    }

    public override bool IsPlayer() => true;
    public static List<Player> GetAllPlayers() => s_players;


    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public void SetPlayerID(long playerID, string name)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
        m_name = name;
    }

    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;
    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, "...") : "...";
    public override string GetHoverName() => GetPlayerName();
    public override bool IsTeleporting() => m_teleporting;

    // A message on this player's screen: only this game's player has one here.
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this != m_localPlayer || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public GameObject GetHoverObject() => m_hovering;
    public Character GetHoverCreature() => m_hoveringCreature;

    public bool NoCostCheat() => m_noPlacementCost;

    private bool TakeInput()
    {
        bool take = (Chat.instance == null || !Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible()
                    && !StoreGui.IsVisible() && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen();
        return take;
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || InPlaceMode()) return false;
        for (Transform t = go.transform; t != null; t = t.parent)
        {
            foreach (MonoBehaviour mb in t.GetComponents<MonoBehaviour>())
            {
                if (mb is Interactable it && mb.enabled) return it.Interact(this, hold, alt);
            }
        }
        return false;
    }

    // ---- crafting

    public void AddKnownRecipe(Recipe recipe)
    {
        if (recipe.m_item != null) m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    }


    public void SetCraftingStation(CraftingStation station)
    {
        m_currentStation = station;
    }

    public CraftingStation GetCurrentCraftingStation()
    {
        // The station counts while the player stands within its use distance.
        if (m_currentStation != null && Vector3.Distance(transform.position, m_currentStation.transform.position) > m_currentStation.m_useDistance)
            m_currentStation = null;
        return m_currentStation;
    }

    private bool RequiredCraftingStation(Recipe recipe, int qualityLevel)
    {
        CraftingStation required = recipe.GetRequiredStation(qualityLevel);
        if (required == null) return true;
        CraftingStation here = GetCurrentCraftingStation();
        return here != null && here.m_name == required.m_name && here.GetLevel() >= recipe.GetRequiredStationLevel(qualityLevel);
    }

    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        if (ObjectDB.instance == null) return;
        CraftingStation here = GetCurrentCraftingStation();
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (!recipe.m_enabled || recipe.m_item == null) continue;
            if (!m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name) && !m_noPlacementCost) continue;
            bool stationOk = recipe.m_craftingStation == null
                ? here == null
                : here != null && here.m_name == recipe.m_craftingStation.m_name;
            if (stationOk) available.Add(recipe);
        }
    }

    public bool HaveRequirements(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        if (discover)
        {
            if (piece.m_craftingStation != null && GetCurrentCraftingStation() == null) return false;
        }
        else if (!RequiredCraftingStation(piece, qualityLevel))
        {
            return false;
        }
        string dlc = piece.m_item != null ? piece.m_item.m_itemData.m_shared.m_dlc : "";
        if (dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled(dlc)) return false;
        return HaveRequirementItems(piece, discover, qualityLevel, amount);
    }

    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount)
    {
        CraftingStation station = GetCurrentCraftingStation();
        bool any = false;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null || !RequirementApplies(req, station)) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (discover)
            {
                if (req.m_amount > 0 && !m_knownMaterial.Contains(name)) return false;
                continue;
            }
            int need = req.GetAmount(qualityLevel) * amount;
            if (need <= 0) continue;
            bool enough = m_inventory.CountItems(name) >= need;
            if (piece.m_requireOnlyOneIngredient)
            {
                if (enough) return true;
                any = true;
            }
            else if (!enough) return false;
        }
        // With one ingredient enough, none of them was there.
        return !(piece.m_requireOnlyOneIngredient && any && !discover);
    }

    // Only the requirements for the upgrading station's kind count at it, none of those without one.
    internal static bool RequirementApplies(Piece.Requirement req, CraftingStation station)
    {
        if (station != null) return station.m_upgrader == req.m_upgraderResource;
        return !req.m_upgraderResource;
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_craftingStation != null)
        {
            if (mode == RequirementMode.CanBuild
                && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null
                && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
                return false;
        }
        if (piece.m_dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled(piece.m_dlc)) return false;
        if (mode != RequirementMode.IsKnown && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) return true;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null || req.m_amount <= 0) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            switch (mode)
            {
                case RequirementMode.IsKnown:
                    if (!m_knownMaterial.Contains(name)) return false;
                    break;
                case RequirementMode.CanAlmostBuild:
                    if (!m_inventory.HaveItem(name)) return false;
                    break;
                case RequirementMode.CanBuild:
                    if (m_inventory.CountItems(name) < req.m_amount) return false;
                    break;
            }
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        CraftingStation station = GetCurrentCraftingStation();
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem == null) continue;
            if (qualityLevel > 0 && !RequirementApplies(req, station)) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    // ---- building

    public void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
    }

    public bool InPlaceMode() => m_buildPieces != null;

    public Piece GetSelectedPiece() => m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;

    public PieceTable GetBuildPieces() => m_buildPieces;

    // Places the piece at the ghost: the spot must be open to this player, the materials there; the
    // new piece gets this player as its creator and the materials are used up.
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null) return false;
        Vector3 pos = m_placePosition;
        if (Vector3.Distance(transform.position, pos) > m_maxPlaceDistance)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        if (!PrivateArea.CheckAccess(pos, 0f, true, false)) return false;
        if (!m_noPlacementCost && !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        GameObject go = UnityEngine.Object.Instantiate(piece.gameObject, pos, m_placeRotation);
        go.SetActive(true);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID());
        if (!m_noPlacementCost && !ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
            ConsumeResources(piece.m_resources, 0);
        placed?.m_placeEffect.Create(pos, m_placeRotation);
        return true;
    }
}

// Moves the local player from the movement keys.
public class PlayerController : MonoBehaviour
{
    public float m_speed = 4f;

    private Player m_character;

    private void Awake()
    {
        m_character = GetComponent<Player>();
    }

    private void Update()
    {
        if (m_character == null || m_character != Player.m_localPlayer || !TakeInput()) return;
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move += Vector3.forward;
        if (ZInput.GetButton("Backward")) move += Vector3.back;
        if (ZInput.GetButton("Left")) move += Vector3.left;
        if (ZInput.GetButton("Right")) move += Vector3.right;
        if (move != Vector3.zero) transform.position += move.normalized * m_speed * Time.deltaTime;
    }

    private bool TakeInput()
    {
        if (GameCamera.InFreeFly()) return false;
        return (Chat.instance == null || !Chat.instance.HasFocus()) && !Menu.IsVisible() && !Console.IsVisible()
               && !TextInput.IsVisible() && !Minimap.IsOpen();
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public bool m_mouseCapture = true;
    public bool m_freeFly;

    private void Awake()
    {
        instance = this;
    }

    private void LateUpdate()
    {
        UpdateMouseCapture();
    }

    public static bool InFreeFly() => instance != null && instance.m_freeFly;

    // The game holds the mouse while nothing on screen needs it.
    private void UpdateMouseCapture()
    {
        if (ZInput.GetKey(KeyCode.LeftAlt) && ZInput.GetKeyDown(KeyCode.F1)) m_mouseCapture = !m_mouseCapture;
        if (m_mouseCapture && !InventoryGui.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen()
            && !StoreGui.IsVisible() && !Console.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus()))
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
        else
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}

// The game's scene root: makes the game's managers, and on Start the game's routed calls.
public class Game : MonoBehaviour
{
    public static Game instance;


    private void Awake()
    {
        instance = this;
        if (ZNet.instance == null) gameObject.AddComponent<ZNet>();
        if (ZNetScene.instance == null) gameObject.AddComponent<ZNetScene>();
        if (ObjectDB.instance == null) gameObject.AddComponent<ObjectDB>();
        if (ZoneSystem.instance == null) gameObject.AddComponent<ZoneSystem>();
        if (DLCMan.instance == null) gameObject.AddComponent<DLCMan>();
        if (MessageHud.instance == null) gameObject.AddComponent<MessageHud>();
        // The Esc menu reads Esc before the screens that close on it.
        if (Menu.instance == null) gameObject.AddComponent<Menu>();
        if (InventoryGui.instance == null) gameObject.AddComponent<InventoryGui>();
        if (Hud.instance == null) gameObject.AddComponent<Hud>();
        if (Chat.instance == null) gameObject.AddComponent<Chat>();
        if (Minimap.instance == null) gameObject.AddComponent<Minimap>();
        if (StoreGui.instance == null) gameObject.AddComponent<StoreGui>();
        if (TextInput.instance == null) gameObject.AddComponent<TextInput>();
        if (Console.instance == null) gameObject.AddComponent<Console>();
        if (GameCamera.instance == null) gameObject.AddComponent<GameCamera>();
    }

    private void Start()
    {
        // The plain game's own routed calls.
        ZRoutedRpc.instance.Register<string>("ChatMessage", RPC_ChatMessage);
    }

    private void RPC_ChatMessage(long sender, string text)
    {
        ZNet.Print(ZNet.instance.PeerName(sender) + " says: " + text);
    }
}

// A character's saved data: its id and the mods' custom data, kept in characters/<name>.txt.
public class PlayerProfile
{
    private readonly string m_playerName;
    private long m_playerID;
    private readonly Dictionary<string, string> m_customData = new Dictionary<string, string>();

    public PlayerProfile(string playerName)
    {
        m_playerName = playerName;
        m_playerID = (long)(uint)playerName.GetStableHashCode() + 1000L;
    }

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public string GetFilename() => Path.Combine("characters", m_playerName + ".txt");

    public bool Load()
    {
        string path = GetFilename();
        if (!File.Exists(path)) return false;
        m_customData.Clear();
        foreach (string line in File.ReadAllLines(path))
        {
            int eq = line.IndexOf('=');
            if (eq <= 0) continue;
            string key = line.Substring(0, eq);
            string value = Unescape(line.Substring(eq + 1));
            if (key == "id") long.TryParse(value, out m_playerID);
            else if (key.StartsWith("data.")) m_customData[key.Substring(5)] = value;
        }
        return true;
    }

    /// <summary>
    /// Writes only the name, the id and the custom data, as plain text lines. The game's own
    /// profile is a binary file that also holds the character's inventory, skills and more, so
    /// nothing else survives a save and load here.
    /// </summary>
    public bool Save()
    {
        Directory.CreateDirectory("characters");
        List<string> lines = new List<string> { "name=" + Escape(m_playerName), "id=" + m_playerID };
        foreach (KeyValuePair<string, string> kv in m_customData) lines.Add("data." + kv.Key + "=" + Escape(kv.Value));
        File.WriteAllLines(GetFilename(), lines);
        return true;
    }

    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        player.m_customData.Clear();
        foreach (KeyValuePair<string, string> kv in m_customData) player.m_customData[kv.Key] = kv.Value;
    }

    public void SavePlayerData(Player player)
    {
        m_customData.Clear();
        foreach (KeyValuePair<string, string> kv in player.m_customData) m_customData[kv.Key] = kv.Value;
    }

    private static string Escape(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");

    private static string Unescape(string s)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '\\' && i + 1 < s.Length)
            {
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            else sb.Append(s[i]);
        }
        return sb.ToString();
    }
}
