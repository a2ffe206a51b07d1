/*
 * Serves as the BepInEx entry point. Awake binds every setting, carries over values saved under
 * older section names, keeps BepInEx's AppendLog in step with the log setting, and installs the
 * Harmony patches. Start then sets up the optional integrations, each failure only logged. Each
 * frame Update drives the mod's systems in a fixed order, most of them wrapped so one throwing
 * system logs an error and the rest still run. OnGUI draws the group menu and OnDestroy removes
 * the patches. The config entries are static, so other classes read them straight through Plugin
 * once Awake has bound them.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CraftFromContainerGroups
{
    /// <summary>
    /// BepInEx identifies and loads the plugin from these three constants. The soft dependency only
    /// orders loading after the named plugin when it is present; this plugin still loads without
    /// it.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id in Awake, so UnpatchSelf in OnDestroy removes only the
        /// patches made under this id.
        /// </summary>
        public const string Guid = "craftfromcontainergroups";
        public const string Name = "Craft From Container Groups";
        public const string Version = "0.11.0";

        /// <summary>
        /// Null until Awake runs, so nothing may log through it earlier.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Other code reads this each time it runs, for example Sharing.Tick sends nothing while it
        /// is off.
        /// </summary>
        internal static ConfigEntry<bool> ModEnabled;

        // General
        internal static Plugin Instance;
        internal static ConfigEntry<bool> BulkOnlyMine;
        /// <summary>
        /// Bound with a 5 to 100 range, and BepInEx clamps values outside it, so a 150 in the file
        /// is read as 100.
        /// </summary>
        internal static ConfigEntry<float> Range;
        internal static ConfigEntry<KeyboardShortcut> MenuKey;
        internal static ConfigEntry<bool> ShowMarkers;
        internal static ConfigEntry<bool> ShowLinks;
        internal static ConfigEntry<float> VisualRange;
        internal static ConfigEntry<float> MarkerBrightness;

        // Feature switches
        internal static ConfigEntry<bool> PullForCrafting;
        internal static ConfigEntry<bool> PullForBuilding;
        internal static ConfigEntry<bool> PullForSmelters;
        /// <summary>
        /// 0 lies inside the allowed 0 to 4 range and serves as the "automatic" value rather than a
        /// size.
        /// </summary>
        internal static ConfigEntry<float> UiScale;
        internal static ConfigEntry<Color> FlashColor;
        internal static ConfigEntry<Color> UnflashColor;
        internal static ConfigEntry<bool> ShowAvailableAmount;
        internal static ConfigEntry<bool> LogTransfers;
        internal static ConfigEntry<bool> AuditLog;
        internal static ConfigEntry<bool> KeepLogBetweenSessions;
        internal static ConfigEntry<bool> CompatChestAmounts;
        internal static ConfigEntry<bool> CompatEpicLoot;
        internal static ConfigEntry<bool> CompatPlanBuild;

        // Ground pickup
        internal static ConfigEntry<bool> GroundPickupEnabled;
        internal static ConfigEntry<float> GroundPickupRadius;
        internal static ConfigEntry<float> GroundPickupInterval;
        internal static ConfigEntry<bool> GroundPickupOnlyMyChests;
        internal static ConfigEntry<bool> GroundPickupOnlyGroupedChests;
        internal static ConfigEntry<bool> GroundPickupStackablesOnly;
        internal static ConfigEntry<bool> GroundPickupPlayerDropped;
        internal static ConfigEntry<bool> GroundPickupEffect;
        internal static ConfigEntry<bool> GroundPickupSound;

        /// <summary>
        /// Created in Awake, handed to the integrations in Start, and unpatched in OnDestroy.
        /// </summary>
        Harmony _harmony;

        /// <summary>
        /// The order matters: every entry must be bound before Moved and SyncAppendLog read them,
        /// and patches go in last so patched code finds the settings already bound.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            Instance = this;
            ModEnabled = Config.Bind("1 - General", "Enabled", true,
                "Master switch. Off = the mod does nothing.");
            MenuKey = Config.Bind("1 - General", "MenuKey", new KeyboardShortcut(KeyCode.G),
                "Look at a chest, crafting station or smelter and press this to choose its groups.");
            Range = Config.Bind("1 - General", "Range", 20f, new ConfigDescription(
                "Crafting/building/smelter pull only: how far (meters) a grouped chest can be from you, or from the smelter being fed.",
                new AcceptableValueRange<float>(5f, 100f)));
            UiScale = Config.Bind("4 - Menu", "UiScale", 0f, new ConfigDescription(
                "Size of the groups menu. 0 = automatic (follows your screen resolution and the game's GUI scale setting). " +
                "Or set it yourself: 0.75 to 1.5 suits most screens.",
                new AcceptableValueRange<float>(0f, 4f)));
            BulkOnlyMine = Config.Bind("2 - Groups", "BulkOnlyMyChests", true,
                "The 'nearby chests' buttons only change chests you built.");
            PullForCrafting = Config.Bind("3 - Features", "PullForCrafting", true,
                "Crafting and upgrading: a station pulls from chests that share one of its groups.");
            PullForBuilding = Config.Bind("3 - Features", "PullForBuilding", true,
                "Building with the hammer, hoe and cultivator: pulls from chests that share a group with the workbench/station whose area you're in.");
            PullForSmelters = Config.Bind("3 - Features", "PullForSmelters", true,
                "Machines: smelters, kilns, furnaces, refineries, windmills, spinning wheels, cooking stations, fermenters and fires. " +
                "E with nothing to add takes one from the machine's group; Shift+E fills it.");
            FlashColor = Config.Bind("5 - Display", "FlashColor", Color.yellow, "Requirement amounts flash this color when chests make up what you're missing. Vanilla red still means you can't afford it.");
            UnflashColor = Config.Bind("5 - Display", "UnflashColor", Color.white, "The other color of the flash. Set both colors the same for no flashing.");
            ShowAvailableAmount = Config.Bind("5 - Display", "ShowAvailableAmount", true,
                "When you're short, show requirement amounts as available/needed (inventory + group chests), e.g. 34/10.");
            ShowMarkers = Config.Bind("5 - Display", "ShowMarkers", false,
                "Small colored balls over grouped objects, one per group. Toggle from the G menu (press G while not looking at anything).");
            ShowLinks = Config.Bind("5 - Display", "ShowLinks", false,
                "Thin lines from chests to the stations/smelters that can pull from them. Toggle from the G menu.");
            VisualRange = Config.Bind("5 - Display", "VisualRange", 30f, new ConfigDescription(
                "Only show markers/lines for things within this many meters of you.",
                new AcceptableValueRange<float>(10f, 80f)));
            MarkerBrightness = Config.Bind("5 - Display", "MarkerBrightness", 0.55f,
                new ConfigDescription("How bright the markers and lines are.", new AcceptableValueRange<float>(0.2f, 1f)));
            // Cached marker materials are dropped before the forced refresh, so the refresh that
            // follows works from the new brightness.
            MarkerBrightness.SettingChanged += delegate { Visuals.ClearMaterials(); Visuals.ForceRefresh(); };
            GroundPickupEnabled = Config.Bind("6 - Ground pickup", "Enabled", false,
                "Chests pick up nearby items lying on the ground, if they already hold at least one of that item. " +
                "Toggle from the G menu.");
            GroundPickupRadius = Config.Bind("6 - Ground pickup", "PickupRadius", 10f, new ConfigDescription(
                "Ground pickup only: how far (meters) from a chest an item on the ground can be. " +
                "Separate from the crafting pull range in '1 - General'.",
                new AcceptableValueRange<float>(1f, 30f)));
            GroundPickupInterval = Config.Bind("6 - Ground pickup", "CheckEverySeconds", 1f,
                new ConfigDescription("How often to look for items on the ground.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            GroundPickupOnlyMyChests = Config.Bind("6 - Ground pickup", "OnlyChestsIBuilt", false,
                "Only chests you built pick things up. Off by default so players sharing a base all benefit.");
            GroundPickupOnlyGroupedChests = Config.Bind("6 - Ground pickup", "OnlyChestsInAGroup", true,
                "Only chests that are in at least one group pick things up.");
            GroundPickupPlayerDropped = Config.Bind("6 - Ground pickup", "IncludePlayerDropped", true,
                "Also store items players dropped on purpose (drop a pile next to your storage and let the chests sort it).");
            GroundPickupEffect = Config.Bind("6 - Ground pickup", "ShowWisp", true,
                "A small wisp drifts from the item to the chest it went into (only on your screen).");
            GroundPickupSound = Config.Bind("6 - Ground pickup", "PlaySound", true,
                "Play the chest close sound once per batch of stored items (only you hear it).");
            GroundPickupStackablesOnly = Config.Bind("6 - Ground pickup", "StackablesOnly", true,
                "Only stackable items (wood, ore, food...). Weapons, tools and armor are left on the ground.");
            LogTransfers = Config.Bind("7 - Logs", "LogTransfers", true,
                "Write every item this mod moves to the BepInEx log (item, amount, which chest). Useful for checking nothing goes missing.");
            AuditLog = Config.Bind("7 - Logs", "LogOtherPlayers", true,
                "Write what other players' games do to your chests, machines and cooking stations ([Audit] lines: what changed, whose game, how far away they were). Log only; changes nothing in the game.");
            KeepLogBetweenSessions = Config.Bind("7 - Logs", "KeepLogBetweenSessions", true,
                "Keep the log (BepInEx/LogOutput.log) when the game restarts instead of starting a new one, so you can send it to someone later. Sets BepInEx's own AppendLog setting and works from the next launch. The file keeps growing while on.");
            // Passes atStartup false, so turning the setting off here also writes false into
            // BepInEx's AppendLog, which the startup call never does.
            KeepLogBetweenSessions.SettingChanged += delegate { SyncAppendLog(false); };
            CompatChestAmounts = Config.Bind("8 - Mod compatibility", "KeepChestAmountsVisible", false,
                "For mods that change the crafting or build panels (ZenUI, for example). " +
                "If the flashing yellow chest amounts don't show when you select a recipe or piece, turn this on: they're then applied again every frame, after other mods. " +
                "Leave off with the vanilla panels.");
            CompatEpicLoot = Config.Bind("8 - Mod compatibility", "EpicLootEnchantingTable", true,
                "Epic Loot's enchanting table can be put in groups (G). While its window is open, chests sharing a group with it pay for its materials: " +
                "enchanting, augmenting, converting, disenchanting, runes and table upgrades. Only materials: items stored in chests can't be sacrificed or changed at the table. " +
                "Does nothing without Epic Loot. Takes effect after a restart.");
            CompatPlanBuild = Config.Bind("8 - Mod compatibility", "PlanBuildPlans", true,
                "PlanBuild's plan pieces can take materials from chests switched to 'Pullable from PlanBuild' in their G menu, when those chests share a group with the workbench you're near. " +
                "A plan only takes what it still needs. Other chests are never used for plans. Does nothing without PlanBuild. Takes effect after a restart.");
            // Looks for a LogTransfers value stored under the section "6 - Safety" and adopts it
            // if one is found.
            Moved(LogTransfers, "6 - Safety");
            // The same lookup for each ground pickup entry, under the section "7 - Ground pickup".
            foreach (var gp in new ConfigEntryBase[] { GroundPickupEnabled, GroundPickupRadius, GroundPickupInterval,
                         GroundPickupOnlyMyChests, GroundPickupOnlyGroupedChests, GroundPickupPlayerDropped,
                         GroundPickupEffect, GroundPickupSound, GroundPickupStackablesOnly })
                Moved(gp, "7 - Ground pickup");
            // Saving only when Moved adopted something writes the adopted values under their new
            // sections. The old keys were removed from the orphan list first, so they are not
            // written back.
            if (_movedAny) Config.Save();
            // Startup mode only ever turns AppendLog on; it leaves an existing true alone when our
            // setting is off.
            SyncAppendLog(atStartup: true);
            _harmony = new Harmony(Guid);
            // Patches must exist before the game calls the patched methods, which is why this runs
            // in Awake rather than Start.
            Patches.Apply(_harmony);
            CharacterData.Patch(_harmony);
            Log.LogInfo(Name + " " + Version + " loaded, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        }

        /// <summary>
        /// Runs after Awake, so _harmony already exists. Each integration has its own try, so one
        /// failing still lets the other initialise.
        /// </summary>
        void Start()
        {
            try { EpicLootCompat.Init(_harmony); }
            catch (Exception ex) { Log.LogError("Epic Loot support: " + ex.Message); }
            try { PlanBuildCompat.Init(_harmony); }
            catch (Exception ex) { Log.LogError("PlanBuild support: " + ex.Message); }
        }

        /// <summary>
        /// Unity calls LateUpdate after every Update of the frame, which lets Compat reapply its
        /// changes after other plugins have made theirs that frame.
        /// </summary>
        void LateUpdate()
        {
            try { Compat.LateUpdate(); } catch (Exception ex) { Log.LogError("Mod compatibility: " + ex.Message); }
        }

        /// <summary>
        /// The systems run in this order every frame, whether or not the mod is enabled; any on/off
        /// checks are left to each system.
        /// </summary>
        void Update()
        {
            // These two calls have no try block, so an exception from either ends this frame's
            // Update before the wrapped systems below run.
            CharacterData.Update();
            GroupMenu.Update();
            try { Visuals.Update(); } catch (Exception ex) { Log.LogError("Visuals: " + ex.Message); }
            try { PickupFx.Update(); } catch (Exception ex) { Log.LogError("Pickup effect: " + ex.Message); }
            try { GroundPickup.Tick(); } catch (Exception ex) { Log.LogError("Ground pickup: " + ex.Message); }
            try { Ownership.Tick(); } catch (Exception ex) { Log.LogError("Ownership tick: " + ex.Message); }
            try { Audit.Tick(); } catch (Exception ex) { Log.LogError("Audit: " + ex.Message); }
            try { Context.Tick(); } catch (Exception ex) { Log.LogError("Build menu refresh: " + ex.Message); }
            // Sharing throttles itself to every 5 seconds, and Sharing.Changed sets its timer to 0
            // so the next frame sends. An unchanged list is skipped unless 60 seconds have passed:
            // sent at t=0, skipped at t=30, sent again at t=60. An unchanged empty list is never
            // sent twice.
            try { Sharing.Tick(); } catch (Exception ex) { Log.LogError("Sharing: " + ex.Message); }
            // Each system logs its own failure label, so the log shows which one threw.
            try { Groups.Tick(); } catch (Exception ex) { Log.LogError("Group renames: " + ex.Message); }
            try { Machines.DropTick(); } catch (Exception ex) { Log.LogError("Drop food: " + ex.Message); }
            try { Machines.AutoTick(); } catch (Exception ex) { Log.LogError("Keep filled: " + ex.Message); }
            // Called every frame whether or not its Init in Start succeeded.
            try { EpicLootCompat.Tick(); } catch (Exception ex) { Log.LogError("Epic Loot support: " + ex.Message); }
        }

        // When a setting moves to another section, remember the value a user had set under its old name.
        // Without this the next startup writes the new entry at its default and the old line is thrown away.
        Dictionary<ConfigDefinition, string> _orphans;
        /// <summary>
        /// Set only when Moved adopted at least one old value, and it is what decides whether Awake
        /// saves.
        /// </summary>
        bool _movedAny;
        /// <summary>
        /// Reads ConfigFile's non-public OrphanedEntries once by reflection and caches it for later
        /// calls. If it can't be read, _orphans stays null, each later call tries again, and the
        /// entry keeps its bound value. Example: LogTransfers with "6 - Safety" looks up the key [6
        /// - Safety] LogTransfers.
        /// </summary>
        void Moved(ConfigEntryBase entry, string oldSection)
        {
            try
            {
                if (_orphans == null)
                    _orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                        ?.GetValue(Config, null) as Dictionary<ConfigDefinition, string>;
                var key = new ConfigDefinition(oldSection, entry.Definition.Key);
                if (_orphans == null || !_orphans.TryGetValue(key, out var old)) return;
                // The stored text is parsed into the entry's own type, so a "false" kept under the
                // old section becomes the entry's value.
                entry.SetSerializedValue(old);
                // Removing the key keeps the value from being adopted twice and stops the old line
                // from being written back on save.
                _orphans.Remove(key);
                _movedAny = true;
            }
            catch (Exception ex) { Log.LogWarning("Moving setting " + entry.Definition.Key + ": " + ex.Message); }
        }

        // BepInEx's log file, BepInEx/LogOutput.log, is overwritten on every launch unless BepInEx's own
        // AppendLog setting is on, so keep that setting in step with ours.
        static void SyncAppendLog(bool atStartup)
        {
            try
            {
                var want = KeepLogBetweenSessions.Value;
                if (atStartup && !want) return; // nothing to restore ourselves; never swallow another mod's choice
                // BepInEx's own core settings are read from a static property by reflection. If it
                // isn't found, the method returns and changes nothing.
                var core = AccessTools.Property(typeof(ConfigFile), "CoreConfig")?.GetValue(null, null) as ConfigFile;
                if (core == null) return;
                // Binding an existing definition returns the entry BepInEx already has, so the
                // false default only applies when the core file lacks the key.
                var entry = core.Bind("Logging.Disk", "AppendLog", false,
                    "Appends to the log file instead of overwriting, on game startup.");
                // Returning early here skips both the write and the log message when the two
                // values already match.
                if (entry.Value == want) return;
                // BepInEx reads AppendLog when it opens the log at launch, so the new value only
                // shows from the next start, as the message says.
                entry.Value = want;
                Log.LogInfo(want ? "Log will be kept between sessions (from next launch)"
                                 : "Log will start fresh each session (from next launch)");
            }
            catch (Exception ex) { Log.LogWarning("KeepLogBetweenSessions: " + ex.Message); }
        }

        /// <summary>
        /// Unity may call OnGUI several times per frame, once per GUI event, so GroupMenu.OnGUI
        /// must cope with repeated calls.
        /// </summary>
        void OnGUI()
        {
            GroupMenu.OnGUI();
        }

        void OnDestroy()
        {
            // The null check covers the case where Awake stopped before the Harmony instance was
            // created.
            _harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Each value is keyed by the string passed in, not the field name. PendingGroupChanges
        /// uses "PendingRenames" and HiddenGroups uses "Hidden", so a rename must keep those
        /// strings.
        /// </summary>
        internal static readonly CharacterValue MyGroups = new CharacterValue("MyGroups");
        internal static readonly CharacterValue DefaultGroups = new CharacterValue("DefaultGroups");
        internal static readonly CharacterValue PendingGroupChanges = new CharacterValue("PendingRenames");
        internal static readonly CharacterValue PrivateGroups = new CharacterValue("PrivateGroups");
        internal static readonly CharacterValue SharedWithMe = new CharacterValue("SharedWithMe");
        internal static readonly CharacterValue MyShares = new CharacterValue("MyShares");
        internal static readonly CharacterValue HiddenGroups = new CharacterValue("Hidden");
    }
}
