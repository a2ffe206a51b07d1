// Stand-in for the game's screens and input: InventoryGui (crafting), Hud with its build panel (BuildUi,
// BuildUiPieceButton), MessageHud, Chat, Console, TextInput, Minimap, Menu, StoreGui, Localization, ZInput.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// The stand-in's own: where what the game shows as text goes. The host may replace it.
public static class GameOutput
{
    public static Action<string> Write = s => System.Console.WriteLine(s);
}

// A recipe in the crafting list: a new item, or an upgrade of one the player holds.
public struct RecipeDataPair
{
    public Recipe Recipe { get; }
    public ItemDrop.ItemData ItemData { get; }
    public bool CanCraft { get; }

    public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData, bool canCraft)
    {
        Recipe = recipe;
        ItemData = itemData;
        CanCraft = canCraft;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    // Requirement lines of the selected recipe: res_icon, res_name, res_amount under each.
    public GameObject[] m_recipeRequirementList = new GameObject[0];
    public int m_multiCraftAmount = 1;
    // The crafting list (new items first, then upgrades), as the last redraw made it.
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();

    private bool m_visible;
    private Container m_currentContainer;
    private RecipeDataPair m_selectedRecipe;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private bool m_multiCrafting;
    private int m_hiddenFrame = -1;

    private void Awake()
    {
        instance = this;
        m_recipeRequirementList = new GameObject[4];
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
            m_recipeRequirementList[i] = MakeRequirementLine("Requirement" + i, transform);
    }

    internal static GameObject MakeRequirementLine(string name, Transform parent)
    {
        GameObject line = new GameObject(name);
        line.transform.SetParent(parent);
        GameObject icon = new GameObject("res_icon");
        icon.transform.SetParent(line.transform);
        icon.AddComponent<Image>();
        GameObject label = new GameObject("res_name");
        label.transform.SetParent(line.transform);
        label.AddComponent<TextMeshProUGUI>();
        GameObject amount = new GameObject("res_amount");
        amount.transform.SetParent(line.transform);
        amount.AddComponent<TextMeshProUGUI>();
        line.SetActive(false);
        return line;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public bool IsContainerOpen() => m_currentContainer != null;

    /// <summary>
    /// activeGroup is ignored here, and nothing is drawn; only the open state, the container's
    /// in-use flag and the recipe list change.
    /// </summary>
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
        else UpdateCraftingPanel(true);
    }

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        m_hiddenFrame = Time.frameCount;
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        foreach (GameObject line in m_recipeRequirementList) line.SetActive(false);
        Player.m_localPlayer?.SetCraftingStation(null);
    }

    private void Update()
    {
        if (!m_visible)
        {
            // Tab opens the player's own inventory (crafting by hand, or at the station in use).
            if (Player.m_localPlayer != null && ZInput.GetButtonDown("Inventory") && Time.frameCount != m_hiddenFrame
                && !Menu.IsVisible() && !TextInput.IsVisible() && !Console.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus()))
                Show(null);
            return;
        }
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            Hide();
            return;
        }
        if (ZInput.GetButtonDown("Inventory") || ZInput.GetKeyDown(KeyCode.Escape))
        {
            Hide();
            return;
        }
        if (m_currentContainer != null)
        {
            // A chest no longer open, or one the player walked away from, closes the screen.
            if (!m_currentContainer.IsInUse()
                || Vector3.Distance(player.transform.position, m_currentContainer.transform.position) > player.m_maxInteractDistance)
                Hide();
            return;
        }
        UpdateRecipe(player);
    }

    // Lists what the player can make here and selects one.
    private void UpdateCraftingPanel(bool focusView1 = false)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        m_availableRecipes.Clear();
        List<Recipe> recipes = new List<Recipe>();
        player.GetAvailableRecipes(ref recipes);
        foreach (Recipe r in recipes)
            m_availableRecipes.Add(new RecipeDataPair(r, null, player.HaveRequirements(r, false, 1)));
        foreach (Recipe r in recipes)
        {
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_name != r.m_item.m_itemData.m_shared.m_name || item.m_quality >= item.m_shared.m_maxQuality) continue;
                m_availableRecipes.Add(new RecipeDataPair(r, item, player.HaveRequirements(r, false, item.m_quality + 1)));
            }
        }
        int keep = m_availableRecipes.FindIndex(p => p.Recipe == m_selectedRecipe.Recipe && p.ItemData == m_selectedRecipe.ItemData);
        SetRecipe(keep >= 0 ? keep : 0, focusView1);
    }

    /// <summary>
    /// center is ignored here, where the game scrolls the recipe list to the selection; no list is
    /// drawn, only the requirement lines are filled.
    /// </summary>
    public void SetRecipe(int index, bool center)
    {
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default;
        Player player = Player.m_localPlayer;
        if (player != null) UpdateRecipe(player);
    }

    private void UpdateRecipe(Player player)
    {
        if (m_selectedRecipe.Recipe == null)
        {
            foreach (GameObject line in m_recipeRequirementList) line.SetActive(false);
            return;
        }
        int quality = m_selectedRecipe.ItemData == null ? 1 : m_selectedRecipe.ItemData.m_quality + 1;
        SetupRequirementList(quality, player);
    }

    private void SetupRequirementList(int quality, Player player)
    {
        CraftingStation station = player.GetCurrentCraftingStation();
        int multiplier = m_multiCrafting && m_selectedRecipe.ItemData == null ? m_multiCraftAmount : 1;
        int i = 0;
        foreach (Piece.Requirement req in m_selectedRecipe.Recipe.m_resources)
        {
            if (req.m_resItem == null || i >= m_recipeRequirementList.Length) continue;
            if (!Player.RequirementApplies(req, station)) continue;
            GameObject line = m_recipeRequirementList[i];
            line.SetActive(true);
            if (SetupRequirement(line.transform, req, player, true, quality, multiplier)) i++;
        }
        for (; i < m_recipeRequirementList.Length; i++) m_recipeRequirementList[i].SetActive(false);
    }

    // Writes one requirement line: the item's name, the amount needed, red while the player is short.
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        Image icon = elementRoot.Find("res_icon").GetComponent<Image>();
        TMP_Text name = elementRoot.Find("res_name").GetComponent<TMP_Text>();
        TMP_Text amount = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        if (req.m_resItem == null)
        {
            HideRequirement(elementRoot);
            return false;
        }
        string token = req.m_resItem.m_itemData.m_shared.m_name;
        icon.sprite = req.m_resItem.m_itemData.GetIcon();
        icon.color = Color.white;
        name.text = Localization.instance.Localize(token);
        int have = player.GetInventory().CountItems(token);
        int need = req.GetAmount(quality) * craftMultiplier;
        if (need <= 0)
        {
            HideRequirement(elementRoot);
            return false;
        }
        amount.text = need.ToString();
        amount.color = have < need ? (Mathf.Sin(Time.time * 10f) > 0f ? Color.red : Color.white) : Color.white;
        return true;
    }

    public static void HideRequirement(Transform elementRoot)
    {
        elementRoot.gameObject.SetActive(false);
    }

    // The Craft button: crafts the selected recipe (times the multi-craft amount).
    public void OnCraftPressed()
    {
        // The press crafts at once here, whereas in the game it starts a timed craft whose bar
        // must fill before the item is made.
        Player player = Player.m_localPlayer;
        if (player == null || m_selectedRecipe.Recipe == null) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        DoCrafting(player);
    }

    // The multi-craft slider: how many of the selected recipe one press makes (1 is a single craft).
    public void OnMultiCraftAmount(int amount)
    {
        m_multiCraftAmount = Mathf.Max(1, amount);
        m_multiCrafting = m_multiCraftAmount > 1;
    }

    private void DoCrafting(Player player)
    {
        if (m_craftRecipe == null) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (quality > m_craftRecipe.m_item.m_itemData.m_shared.m_maxQuality) return;
        int multiplier = m_multiCrafting && m_craftUpgradeItem == null ? m_multiCraftAmount : 1;
        bool free = player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        if (!free && !player.HaveRequirements(m_craftRecipe, false, quality, multiplier))
        {
            m_craftRecipe = null;
            m_craftUpgradeItem = null;
            return;
        }
        if (m_craftUpgradeItem != null && !player.GetInventory().ContainsItem(m_craftUpgradeItem)) return;
        if (m_craftUpgradeItem == null && !player.GetInventory().CanAddItem(m_craftRecipe.m_item.m_itemData, m_craftRecipe.m_amount * multiplier))
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        // What the one-ingredient rule uses: the first requirement the inventory covers.
        Piece.Requirement single = null;
        if (m_craftRecipe.m_requireOnlyOneIngredient)
        {
            foreach (Piece.Requirement r in m_craftRecipe.m_resources)
            {
                if (r.m_resItem == null) continue;
                if (player.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(quality) * multiplier)
                {
                    single = r;
                    break;
                }
            }
        }
        if (m_craftUpgradeItem != null)
        {
            m_craftUpgradeItem.m_quality = quality;
            m_craftUpgradeItem.m_durability = 100f;
        }
        else
        {
            player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount * multiplier, quality, 0,
                player.GetPlayerID(), player.GetPlayerName());
        }
        if (!free)
        {
            if (single != null) player.ConsumeResources(new[] { single }, quality, -1, multiplier);
            else player.ConsumeResources(m_craftRecipe.m_resources, quality, -1, multiplier);
        }
        CraftingStation station = player.GetCurrentCraftingStation();
        if (station != null) station.m_craftItemDoneEffects.Create(player.transform.position, Quaternion.identity);
        UpdateCraftingPanel();
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public BuildUi m_buildUi;
    // Requirement lines of the piece shown in the build panel.
    public GameObject[] m_requirementItems = new GameObject[0];

    private Piece m_hoveredPiece;

    private void Awake()
    {
        instance = this;
        GameObject build = new GameObject("BuildHud");
        build.transform.SetParent(transform);
        m_buildUi = build.AddComponent<BuildUi>();
        m_requirementItems = new GameObject[5];
        for (int i = 0; i < m_requirementItems.Length; i++)
            m_requirementItems[i] = InventoryGui.MakeRequirementLine("PieceRequirement" + i, build.transform);
        build.SetActive(false);
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        bool building = player != null && player.InPlaceMode();
        if (building != m_buildUi.gameObject.activeSelf) m_buildUi.gameObject.SetActive(building);
        if (!building) return;
        m_buildUi.UpdatePieceList(player);
        SetupPieceInfo(m_hoveredPiece != null ? m_hoveredPiece : player.GetSelectedPiece(), player);
    }

    // The stand-in's own, for the host: the piece the mouse is over in the build panel (null for none).

    private void SetupPieceInfo(Piece piece, Player player)
    {
        int i = 0;
        if (piece != null)
        {
            foreach (Piece.Requirement req in piece.m_resources)
            {
                if (i >= m_requirementItems.Length) break;
                GameObject line = m_requirementItems[i];
                line.SetActive(true);
                if (InventoryGui.SetupRequirement(line.transform, req, player, false, 0, 1)) i++;
            }
        }
        for (; i < m_requirementItems.Length; i++) m_requirementItems[i].SetActive(false);
    }
}

// The build panel's piece buttons, one per piece of the tool in hand.
public class BuildUi : MonoBehaviour
{
    private List<BuildUiPieceButton> m_pieceButtons = new List<BuildUiPieceButton>();
    private PieceTable m_shown;

    public IReadOnlyList<BuildUiPieceButton> GetPieceButtons() => m_pieceButtons;

    internal void UpdatePieceList(Player player)
    {
        PieceTable table = player.GetBuildPieces();
        if (table == m_shown && m_pieceButtons.Count == table.m_pieces.Count) return;
        m_shown = table;
        foreach (BuildUiPieceButton b in m_pieceButtons)
            if (b != null) UnityEngine.Object.Destroy(b.gameObject);
        m_pieceButtons.Clear();
        foreach (GameObject go in table.m_pieces)
        {
            GameObject bo = new GameObject("PieceButton");
            bo.transform.SetParent(transform);
            bo.AddComponent<Image>();
            BuildUiPieceButton button = bo.AddComponent<BuildUiPieceButton>();
            button.m_piece = go.GetComponent<Piece>();
            button.UpdateRequirements();
            m_pieceButtons.Add(button);
        }
    }
}

public class BuildUiPieceButton : MonoBehaviour
{
    public Piece m_piece;
    public bool m_canBuild;

    // Shows the piece bright when the player can build it, dimmed when not.
    public void UpdateRequirements()
    {
        Player player = Player.m_localPlayer;
        m_canBuild = player != null && m_piece != null && player.HaveRequirements(m_piece, Player.RequirementMode.CanBuild);
        Image icon = GetComponent<Image>();
        if (icon != null) icon.color = m_canBuild ? Color.white : new Color(0.5f, 0.5f, 0.5f, 1f);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// The type and icon are ignored and nothing is drawn on screen; the localized text, with " x"
    /// and the amount when it is over 1, goes to GameOutput.Write instead of the game's HUD.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance.Localize(text);
        if (amount > 1) shown += " x" + amount;
        GameOutput.Write("Message: " + shown);
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    private bool m_hasFocus;
    private int m_openedFrame = -1;

    private void Awake()
    {
        instance = this;
    }

    // Enter opens the chat's input line; Enter or Esc closes it again.
    private void Update()
    {
        if (!m_hasFocus)
        {
            if (ZInput.GetKeyDown(KeyCode.Return) && !InventoryGui.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible())
            {
                m_hasFocus = true;
                m_openedFrame = Time.frameCount;
            }
        }
        else if (Time.frameCount != m_openedFrame && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Escape)))
        {
            m_hasFocus = false;
        }
    }

    public bool HasFocus() => m_hasFocus;
}

public class Console : MonoBehaviour
{
    public static Console instance;

    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.F5)) m_visible = !m_visible;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

// The game's text prompt (sign texts, names).
public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Only the open flag is set here; topic and charLimit are ignored and no input panel appears,
    /// unlike the game, which shows a prompt and hands the entered text back.
    /// </summary>
    public void RequestText(string topic, int charLimit)
    {
        m_visible = true;
    }

    public void Hide()
    {
        m_visible = false;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large,
    }

    public static Minimap instance;

    public MapMode m_mode = MapMode.Small;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        if (ZInput.GetButtonDown("Map")) m_mode = m_mode == MapMode.Large ? MapMode.Small : MapMode.Large;
        else if (m_mode == MapMode.Large && ZInput.GetKeyDown(KeyCode.Escape)) m_mode = MapMode.Small;
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;
}

// The game's Esc menu.
public class Menu : MonoBehaviour
{
    public static Menu instance;

    private bool m_visible;
    private int m_changedFrame = -1;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        if (Time.frameCount == m_changedFrame || !ZInput.GetKeyDown(KeyCode.Escape)) return;
        if (!m_visible && (InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() || TextInput.IsVisible()
                           || (Chat.instance != null && Chat.instance.HasFocus())))
            return;
        m_visible = !m_visible;
        m_changedFrame = Time.frameCount;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

// A trader's shop.
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    public void Show()
    {
        m_visible = true;
    }

    public void Hide()
    {
        m_visible = false;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

// Turns $tokens into shown text: the words it was given (AddWord), else an item or piece token shows as its name capitalized.
public class Localization
{
    private static Localization m_instance;

    public static Localization instance => m_instance ??= new Localization();

    private static readonly Regex Token = new Regex(@"\$([A-Za-z0-9_]+)");

    /// <summary>
    /// These are fixed words here, whereas the game loads its translations for the chosen language
    /// from its own files.
    /// </summary>
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        { "KEY_Use", "E" },
        { "KEY_AltPlace", "Shift" },
        { "piece_use", "Use" },
        { "piece_container_open", "Open" },
        { "msg_cantopen", "You can't open this" },
        { "msg_inuse", "Someone else is using this" },
        { "msg_privatezone", "This area is protected" },
        { "msg_missingrequirement", "Missing requirement" },
        { "msg_invalidplacement", "Invalid placement" },
        { "msg_toofar", "Too far away" },
        { "msg_added", "Added" },
        { "msg_donthaveany", "You don't have any" },
        { "msg_itsfull", "It's full" },
        { "msg_fireadding", "Adding fuel" },
        { "inventory_full", "Inventory is full" },
        // The machines' words.
        { "msg_noprocessableitems", "You have nothing that can be processed" },
        { "msg_wontwork", "That won't work" },
        { "msg_wrongitem", "Wrong item" },
        { "msg_nocookitems", "You have nothing to cook" },
        { "msg_cantcookthis", "Can't cook this" },
        { "msg_nocookroom", "No room" },
        { "msg_outof", "Out of" },
        { "msg_cantaddmore", "Can't add more" },
        { "msg_noturretammo", "You have no ammo for this" },
        { "msg_turretotherammo", "It is loaded with" },
        { "piece_fuel", "Fuel" },
        { "piece_smelter_add", "Add" },
        { "piece_smelter_additem", "Add ore" },
        { "piece_cstand_cook", "Cook" },
        { "piece_cstand_take", "Take" },
        { "piece_cstand_done", "done" },
        { "piece_container_empty", "Empty" },
        { "piece_fermenter_add", "Add" },
        { "piece_fermenter_fermenting", "Fermenting" },
        { "piece_fermenter_ready", "Ready" },
        { "piece_fermenter_tap", "Tap" },
        { "piece_fire_fuel", "Fuel" },
        { "piece_fire_off", "off" },
        { "piece_fire_toggle", "Turn on/off" },
        { "piece_turret_addammo", "Add ammo" },
        { "piece_charcoalkiln", "Charcoal kiln" },
        { "piece_cookingstation", "Cooking station" },
        { "piece_firepit", "Fire pit" },
        { "piece_shieldgenerator", "Shield generator" },
    };

    public void AddWord(string key, string text) => m_translations[key] = text;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Token.Replace(text, m => Translate(m.Groups[1].Value));
    }

    public string Translate(string word)
    {
        if (m_translations.TryGetValue(word, out string text)) return text;
        // The item_ and piece_ fallback is this code's own: an unknown "item_axe" gives "Axe",
        // where the game would show "[item_axe]" as below.
        foreach (string prefix in new[] { "item_", "piece_" })
        {
            if (word.StartsWith(prefix) && word.Length > prefix.Length)
            {
                string rest = word.Substring(prefix.Length);
                return char.ToUpperInvariant(rest[0]) + rest.Substring(1);
            }
        }
        return "[" + word + "]";
    }
}

// The game's input reader: named buttons on keys, plain key and mouse reads.
public static class ZInput
{
    /// <summary>
    /// The keys here are fixed, with no rebinding and no gamepad, unlike the game's ZInput, whose
    /// bindings can be changed and also read a controller.
    /// </summary>
    private static readonly Dictionary<string, KeyCode[]> s_buttons = new Dictionary<string, KeyCode[]>
    {
        { "Use", new[] { KeyCode.E } },
        { "AltPlace", new[] { KeyCode.LeftShift, KeyCode.RightShift } },
        { "JoyAltPlace", new KeyCode[0] },
        { "Attack", new[] { KeyCode.Mouse0 } },
        { "Remove", new[] { KeyCode.Mouse2 } },
        { "Forward", new[] { KeyCode.W } },
        { "Backward", new[] { KeyCode.S } },
        { "Left", new[] { KeyCode.A } },
        { "Right", new[] { KeyCode.D } },
        { "Jump", new[] { KeyCode.Space } },
        { "Inventory", new[] { KeyCode.Tab } },
        { "Map", new[] { KeyCode.M } },
        { "Hide", new[] { KeyCode.R } },
    };

    private static bool Read(string name, Func<KeyCode, bool> key, Func<int, bool> mouse)
    {
        if (!s_buttons.TryGetValue(name, out KeyCode[] keys)) return false;
        foreach (KeyCode k in keys)
        {
            bool on = k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6 ? mouse(k - KeyCode.Mouse0) : key(k);
            if (on) return true;
        }
        return false;
    }

    public static bool GetButton(string name) => Read(name, Input.GetKey, Input.GetMouseButton);
    public static bool GetButtonDown(string name) => Read(name, Input.GetKeyDown, Input.GetMouseButtonDown);
    public static bool GetButtonUp(string name) => Read(name, Input.GetKeyUp, Input.GetMouseButtonUp);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);
    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);
    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
    public static bool GetMouseButtonUp(int button) => Input.GetMouseButtonUp(button);
    public static float GetMouseScrollWheel() => Input.GetAxis("Mouse ScrollWheel");
}
