/*
 * Lets the local player craft and build using items held in grouped chests, by patching the game
 * with Harmony. Chests, crafting stations and smelters are registered as they appear, and chests
 * the local player builds can be given default groups. Requirement checks are widened so that
 * items counted by Chests.Count for the player's groups satisfy a recipe or piece. Before
 * DoCrafting or TryPlacePiece runs, the missing items are pulled into the inventory under a
 * ticket, and the finalizer or postfix hands them back if nothing was made. The static flags
 * _probing and _skipOnceFor, together with the two tickets, carry state between these prefix and
 * postfix pairs, so the hooks depend on Harmony's call order around each method. Game input is
 * also suppressed while the groups menu blocks it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CraftFromContainerGroups
{
    internal static class Patches
    {
        /// <summary>
        /// Reflection handles to private InventoryGui fields. DoCraftingPrefix reads them through
        /// ?. so a missing field does not throw: a missing recipe field ends the pull, a missing
        /// upgrade field gives quality 1, and a missing multi-craft field gives multiplier 1.
        /// </summary>
        private static readonly FieldInfo CraftRecipeField     = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
        private static readonly FieldInfo CraftUpgradeItemField = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
        private static readonly FieldInfo MultiCraftingField   = AccessTools.Field(typeof(InventoryGui), "m_multiCrafting");

        // Re-entrancy suppression: HaveRequirements(Recipe) calls HaveRequirementItems(inventory), which we postfix.
        private static Recipe _skipOnceFor;
        // A pull in flight for the duration of a DoCrafting / TryPlacePiece call. Finalizer / Postfix settle it.
        private static PullTicket _craftTicket;
        /// <summary>
        /// Set by TryPlacePiecePrefix and always cleared by TryPlacePiecePostfix, which hands its
        /// items back only when placement failed.
        /// </summary>
        private static PullTicket _placeTicket;
        // Probes made on our own behalf must not themselves be re-judged by our postfixes.
        private static bool _probing;

        /// <summary>
        /// Asks vanilla with _probing raised, so both requirement postfixes return at once and the
        /// answer reflects the inventory alone. Any exception counts as unaffordable, which sends
        /// the caller down the pull path. The finally block lowers the flag even on a throw, so
        /// later checks are still widened.
        /// </summary>
        private static bool AffordableWithoutChests(Player p, Recipe recipe, int quality, int multiplier)
        {
            _probing = true;
            try { return p.HaveRequirements(recipe, discover: false, quality, multiplier); }
            catch { return false; }
            finally { _probing = false; }
        }

        /// <summary>
        /// Does the same for a build piece using CanBuild mode, which is the mode
        /// TryPlacePiecePrefix needs to match.
        /// </summary>
        private static bool AffordableWithoutChests(Player p, Piece piece)
        {
            _probing = true;
            try { return p.HaveRequirements(piece, Player.RequirementMode.CanBuild); }
            catch { return false; }
            finally { _probing = false; }
        }

        /// <summary>
        /// Lets Context know the game has just rebuilt the crafting panel.
        /// </summary>
        private static void CraftingPanelPostfix() => Context.GameRedrewCrafting();

        /// <summary>
        /// Each hook goes through Try with a label for logging. Prefix, postfix and finalizer
        /// method names are resolved on this class.
        /// </summary>
        public static void Apply(Harmony h)
        {
            Try(h, "Container.Awake", AccessTools.Method(typeof(Container), "Awake"),
                postfix: nameof(ContainerAwake));
            Try(h, "Smelter.Awake", AccessTools.Method(typeof(Smelter), "Awake"),
                postfix: nameof(TaggableAwake));
            Try(h, "CraftingStation.Start", AccessTools.Method(typeof(CraftingStation), "Start"),
                postfix: nameof(TaggableAwake));
            Try(h, "Container.Interact", AccessTools.Method(typeof(Container), nameof(Container.Interact)),
                prefix: nameof(ContainerInteract));
            Try(h, "Container.RPC_OpenResponse", AccessTools.Method(typeof(Container), "RPC_OpenResponse"),
                prefix: nameof(OpenResponse));
            Try(h, "Container.RPC_RequestOpen", AccessTools.Method(typeof(Container), "RPC_RequestOpen"),
                prefix: nameof(RequestOpenPrefix));
            Try(h, "Piece.SetCreator", AccessTools.Method(typeof(Piece), nameof(Piece.SetCreator)),
                postfix: nameof(PieceSetCreator));

            // Crafting: count chest contents as if they were in the inventory
            Try(h, "Player.HaveRequirementItems", AccessTools.Method(typeof(Player), nameof(Player.HaveRequirementItems)),
                postfix: nameof(HaveRequirementItemsPostfix));
            // Building: count chest contents for can-afford / take-away agreement
            Try(h, "Player.HaveRequirements(Piece)",
                AccessTools.Method(typeof(Player), nameof(Player.HaveRequirements),
                                   new Type[] { typeof(Piece), typeof(Player.RequirementMode) }),
                postfix: nameof(HaveRequirementsPiecePostfix));
            // UI tint (both)
            Try(h, "InventoryGui.SetupRequirement", AccessTools.Method(typeof(InventoryGui), "SetupRequirement"),
                postfix: nameof(SetupRequirementPostfix));
            Try(h, "InventoryGui.UpdateCraftingPanel", AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"),
                postfix: nameof(CraftingPanelPostfix));
            // Crafting: pull then craft
            Try(h, "InventoryGui.DoCrafting", AccessTools.Method(typeof(InventoryGui), "DoCrafting"),
                prefix: nameof(DoCraftingPrefix), finalizer: nameof(DoCraftingFinalizer));
            // Building: pull then place
            Try(h, "Player.TryPlacePiece", AccessTools.Method(typeof(Player), "TryPlacePiece"),
                prefix: nameof(TryPlacePiecePrefix), postfix: nameof(TryPlacePiecePostfix));

            // Registers the patch sets owned by the other classes, using the same Harmony
            // instance.
            Machines.Apply(h);
            Audit.Apply(h);
            Sharing.Apply(h);

            // While the menu is up, stop the game from also acting on our keys (see GroupMenu.BlockingInput).
            Type zin = AccessTools.TypeByName("ZInput");
            // ZInput is looked up by name. If it is absent, only a warning is logged and none of
            // its methods are hooked.
            if (zin != null)
            {
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(zin))
                {
                    // Only static, non-generic methods qualify. The bool getters get BlockBool and
                    // the float scroll wheel gets BlockFloat, because each postfix's ref __result
                    // must match the method's return type. Other methods are left alone.
                    if (!m.IsStatic || m.IsGenericMethod) continue;
                    if ((m.Name.StartsWith("GetButton") || m.Name.StartsWith("GetKey") || m.Name.StartsWith("GetMouseButton"))
                        && m.ReturnType == typeof(bool))
                        Try(h, "ZInput." + m.Name, m, postfix: nameof(BlockBool));
                    else if (m.Name == "GetMouseScrollWheel" && m.ReturnType == typeof(float))
                        Try(h, "ZInput." + m.Name, m, postfix: nameof(BlockFloat));
                }
            }
            else Plugin.Log.LogWarning("ZInput not found; game keys may still work while the groups menu is open.");

            // While blocking, TextInput reports itself visible and both TakeInput methods report
            // false, so the game treats the keyboard as busy.
            Try(h, "TextInput.IsVisible", AccessTools.Method(typeof(TextInput), nameof(TextInput.IsVisible)),
                postfix: nameof(TextInputVisible));
            Try(h, "Player.TakeInput", AccessTools.Method(typeof(Player), "TakeInput"),
                postfix: nameof(BlockInput));
            Try(h, "PlayerController.TakeInput", AccessTools.Method(typeof(PlayerController), "TakeInput"),
                postfix: nameof(BlockInput));
            Try(h, "GameCamera.UpdateMouseCapture", AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture"),
                prefix: nameof(MouseCapture));
        }

        /// <summary>
        /// Passes typeof(Patches) so Util.Patch can find the named handler methods in this class.
        /// </summary>
        private static void Try(Harmony h, string label, MethodBase target, string prefix = null, string postfix = null, string finalizer = null)
            => Util.Patch(h, label, target, typeof(Patches), prefix: prefix, postfix: postfix, finalizer: finalizer);

        // ---------------------------------------------------------------- container identity

        private static void ContainerAwake(Container __instance)
        {
            // Each chest is recorded for counting and pulling, and the group RPC is bound to its
            // net view.
            Chests.Register(__instance);
            Groups.RegisterRpc(Util.NView(__instance));
        }

        /// <summary>
        /// Shared postfix for Smelter.Awake and CraftingStation.Start. The instance is sorted into
        /// the matching Registry list by its runtime type, and both kinds get the group RPC.
        /// </summary>
        private static void TaggableAwake(MonoBehaviour __instance)
        {
            if (__instance is CraftingStation station) Registry.Stations.Add(station);
            else if (__instance is Smelter smelter) Registry.Smelters.Add(smelter);
            Groups.RegisterRpc(Util.NView(__instance));
        }

        private static void ContainerInteract(Container __instance)
        {
            // A fresh interaction drops any ownership request still pending for this chest.
            Ownership.ForgetPending(__instance);
        }

        private static void RequestOpenPrefix(Container __instance)
        {
            try
            {
                // Only the owner of the chest's net view may change its in-use state, so other
                // clients return here without acting.
                ZNetView nv = Util.NView(__instance);
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                // Clear a stuck claim before the game rejects the next request over it.
                if (__instance.IsInUse() && Context.OpenChest() != __instance) __instance.SetInUse(false);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Open request: " + e.Message); }
        }

        private static bool OpenResponse(Container __instance, bool granted)
        {
            // When Ownership.HandleResponse reports that it dealt with the reply, returning false
            // skips the game's own RPC_OpenResponse.
            return !Ownership.HandleResponse(__instance, granted);
        }

        // ------------- default group: stamp chests the local player builds with the configured default groups.

        private static void PieceSetCreator(Piece __instance, long uid)
        {
            try
            {
                // The default groups are applied only when all of these hold: the mod is on, the
                // creator is the local player, the piece has a Container, the configured defaults
                // are not empty, the net view is valid, and the chest has no groups yet.
                if (!Plugin.ModEnabled.Value) return;
                Player me = Player.m_localPlayer;
                if (me == null || uid != me.GetPlayerID()) return;
                if (__instance.GetComponent<Container>() == null) return;       // only chests
                HashSet<string> defaults = Groups.Parse(Plugin.DefaultGroups.Value);
                if (defaults.Count == 0) return;
                ZNetView nv = Util.NView(__instance);
                if (nv == null || !nv.IsValid() || Groups.Of(nv).Count > 0) return;   // existing tags win
                // All parsed default groups are written in one call.
                Groups.SetAll(nv, defaults);
            }
            catch (Exception e) { Plugin.Log.LogError($"Default group: {e}"); }
        }

        // ==================================================================== crafting

        /// <summary>Vanilla's UpgradeItem/SetupRequirement requirement filter: only the requirement for the station
        /// type the recipe's upgrade item calls for, and none at all when there is no station. Every site that counts
        /// requirements has to apply it or it counts a requirement the game will not collect.</summary>
        private static bool Applies(Piece.Requirement req, CraftingStation station)
        {
            if (req == null || req.m_resItem == null) return false;
            // At a station, a requirement counts only if its upgrader flag equals the station's
            // m_upgrader. With no station, only requirements without the flag count. For example,
            // at a station whose m_upgrader is false, a resource marked m_upgraderResource is
            // skipped.
            if (station != null && station.m_upgrader != req.m_upgraderResource) return false;
            if (station == null && req.m_upgraderResource) return false;
            return true;
        }

        /// <summary>
        /// Widens vanilla's item check so chest contents can turn a false result into true. It
        /// never turns true into false.
        /// </summary>
        private static void HaveRequirementItemsPostfix(Player __instance, Recipe piece, bool discover,
                                                        int qualityLevel, int amount, ref bool __result)
        {
            try
            {
                if (_probing) return;
                // DoCraftingPrefix arms this for the recipe being crafted. The first check for
                // that recipe during vanilla DoCrafting then sees the inventory alone, so the
                // craft goes through only if the pull really moved the items in. The flag clears
                // on that first match.
                if (_skipOnceFor != null && piece == _skipOnceFor) { _skipOnceFor = null; return; }
                // Results for recipe discovery are left alone, and so are results that are already
                // true.
                if (__result || discover) return;
                if (!Plugin.ModEnabled.Value || !Plugin.PullForCrafting.Value) return;
                if (__instance != Player.m_localPlayer || piece == null) return;
                HashSet<string> groups = Context.GroupsForCrafting(__instance);
                if (groups.Count == 0) return;

                Vector3 origin = __instance.transform.position;
                // Honour the recipe's own one-of rule.
                CraftingStation station = __instance.GetCurrentCraftingStation();
                Inventory pinv = __instance.GetInventory();
                // One-of recipes need only a single ingredient, so they take the separate pick
                // rule.
                if (piece.m_requireOnlyOneIngredient)
                {
                    if (PickOneIngredient(piece, station, qualityLevel, amount, pinv, origin, groups, out _, out _))
                        { __result = true; Context.MadeAvailableByChests++; }
                    return;
                }

                foreach (Piece.Requirement req in piece.m_resources)
                {
                    if (!Applies(req, station)) continue;
                    // The per-craft amount is scaled by the craft multiplier. For example, 3 per
                    // craft at multiplier 5 needs 15.
                    int need = req.GetAmount(qualityLevel) * amount;
                    if (need <= 0) continue;
                    string nm = req.m_resItem.m_itemData.m_shared.m_name;
                    int inInv = pinv.CountItems(nm);
                    // Chests are counted only when the inventory falls short. With a need of 15
                    // and 10 in the inventory, 4 in chests makes 14 and the check fails, leaving
                    // the result false; 5 in chests lets it pass.
                    if (inInv < need && inInv + Chests.Count(origin, groups, nm) < need) return;   // genuinely short
                }
                // Reached only when every applicable requirement is covered.
                __result = true;
                Context.MadeAvailableByChests++;
            }
            catch (Exception e) { Plugin.Log.LogError($"HaveRequirementItems: {e}"); }
        }

        /// <summary>Vanilla's m_requireOnlyOneIngredient probe, extended: if the inventory alone covers any ingredient,
        /// that is enough; otherwise the first ingredient satisfiable from inventory + chests is picked.</summary>
        private static bool PickOneIngredient(Recipe recipe, CraftingStation station, int quality, int multiplier,
                                              Inventory inv, Vector3 origin, HashSet<string> groups,
                                              out string pickName, out int pickNeed)
        {
            // The outs start cleared, so a success from the first loop returns no pick.
            // DoCraftingPrefix then stops without pulling.
            pickName = null; pickNeed = 0;
            foreach (Piece.Requirement r in recipe.m_resources)
            {
                if (!Applies(r, station)) continue;
                int need = r.GetAmount(quality) * multiplier;
                if (need <= 0) continue;
                // First pass: if the inventory alone covers any ingredient, the result is true and
                // nothing needs to be pulled.
                if (inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= need) return true;   // vanilla ORs
            }
            foreach (Piece.Requirement r in recipe.m_resources)
            {
                if (!Applies(r, station)) continue;
                int need = r.GetAmount(quality) * multiplier;
                if (need <= 0) continue;
                string nm = r.m_resItem.m_itemData.m_shared.m_name;
                // Second pass: the first ingredient in m_resources order that inventory plus
                // chests can cover becomes the pick.
                if (inv.CountItems(nm) + Chests.Count(origin, groups, nm) >= need)
                    { pickName = nm; pickNeed = need; return true; }
            }
            return false;
        }

        /// <summary>
        /// Widens vanilla's piece check, but only for CanBuild and CanAlmostBuild. Other modes fall
        /// through the switch with the result unchanged.
        /// </summary>
        private static void HaveRequirementsPiecePostfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            try
            {
                if (_probing || __result) return;
                if (!Plugin.ModEnabled.Value || !Plugin.PullForBuilding.Value) return;
                if (__instance != Player.m_localPlayer || piece == null) return;
                // Station and DLC checks, as vanilla.
                switch (mode)
                {
                    case Player.RequirementMode.CanBuild:
                    case Player.RequirementMode.CanAlmostBuild:
                        // A piece tied to a station still needs that station in range, unless the
                        // NoWorkbench global key is set. Otherwise the false result stands.
                        if (piece.m_craftingStation != null &&
                            CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position) == null &&
                            !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return;
                        if (piece.m_dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled(piece.m_dlc)) return;
                        HashSet<string> groups = Context.GroupsForBuilding(__instance);
                        if (groups.Count == 0) return;

                        Vector3 origin = __instance.transform.position;
                        Inventory pinv = __instance.GetInventory();
                        foreach (Piece.Requirement r in piece.m_resources)
                        {
                            // Requirements with no item or no amount are skipped.
                            if (r.m_resItem == null || r.m_amount <= 0) continue;
                            string name = r.m_resItem.m_itemData.m_shared.m_name;
                            int inInv = pinv.CountItems(name);
                            // CanBuild needs the full amount, while CanAlmostBuild needs just one.
                            // For an amount of 4, these are 4 and 1.
                            int need = mode == Player.RequirementMode.CanBuild ? r.m_amount : 1;
                            if (inInv < need && inInv + Chests.Count(origin, groups, name) < need) return;   // genuinely short
                        }
                        // Reached only when every resource can be covered.
                        __result = true;
                        Context.MadeAvailableByChests++;
                        return;
                }
            }
            catch (Exception e) { Plugin.Log.LogError($"HaveRequirements(Piece): {e}"); }
        }

        private static void SetupRequirementPostfix(Transform elementRoot, Piece.Requirement req, Player player,
                                                    int quality, int craftMultiplier)
        {
            // Tints the requirement row that the game has just filled in.
            StyleAmount(elementRoot, req, player, quality, craftMultiplier);
        }

        /// <summary>Shared UI tint for the crafting and build lists: the amount flashes while only chests make up the
        /// shortfall, and optionally shows what inventory and chests hold together against the need.</summary>
        internal static void StyleAmount(Transform elementRoot, Piece.Requirement req, Player player, int quality, int craftMultiplier)
        {
            try
            {
                if (!Plugin.ModEnabled.Value || req == null || req.m_resItem == null || player == null) return;
                if (player != Player.m_localPlayer) return;
                // The crafting settings and groups apply while the crafting menu is open. At all
                // other times the building ones apply.
                bool crafting = Context.IsCraftingMenuOpen();
                if (crafting ? !Plugin.PullForCrafting.Value : !Plugin.PullForBuilding.Value) return;
                int need = req.GetAmount(quality) * craftMultiplier;
                if (need <= 0) return;
                HashSet<string> groups = crafting ? Context.GroupsForCrafting(player) : Context.GroupsForBuilding(player);
                if (groups.Count == 0) return;
                string nm = req.m_resItem.m_itemData.m_shared.m_name;
                int inInv = player.GetInventory().CountItems(nm);
                // Chests are queried only when the inventory is short. Otherwise inChest stays 0.
                int inChest = inInv >= need ? 0 : Chests.Count(player.transform.position, groups, nm);
                Transform amt = elementRoot.Find("res_amount");
                TMPro.TMP_Text t = amt != null ? amt.GetComponent<TMPro.TMP_Text>() : null;
                if (t == null) return;
                // Can be satisfied if chests are called on.
                if (inInv < need && inInv + inChest >= need)
                    t.color = Mathf.Sin(Time.time * 10f) > 0f ? Plugin.FlashColor.Value : Plugin.UnflashColor.Value;
                // Shows inventory plus chests against the need whenever the inventory is short,
                // even if the total still falls short. With 3 held, 5 in chests and a need of 6,
                // it reads "8/6"; with only 1 in chests, it reads "4/6".
                if (Plugin.ShowAvailableAmount.Value && inInv < need) t.text = (inInv + inChest) + "/" + need;
            }
            catch (Exception e) { Plugin.Log.LogError($"SetupRequirement: {e}"); }
        }

        /// <summary>
        /// The ticket is cleared and the skip is armed before any early return, so the finalizer
        /// always settles this craft's state and never a stale one.
        /// </summary>
        private static void DoCraftingPrefix(InventoryGui __instance, Player player)
        {
            _craftTicket = null;
            _skipOnceFor = CraftRecipeField?.GetValue(__instance) as Recipe;
            try
            {
                if (!Plugin.ModEnabled.Value || !Plugin.PullForCrafting.Value) return;
                if (player == null || player != Player.m_localPlayer || player.NoCostCheat()) return;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return;

                if (CraftRecipeField?.GetValue(__instance) is not Recipe recipe) return;
                ItemDrop.ItemData upgradeItem = CraftUpgradeItemField?.GetValue(__instance) as ItemDrop.ItemData;
                // An upgrade aims for the next quality, so an item at quality 2 yields 3. A fresh
                // craft is quality 1.
                int quality = upgradeItem == null ? 1 : upgradeItem.m_quality + 1;
                // The multiplier applies only while multi-crafting is on.
                int multiplier = MultiCraftingField != null && (bool)MultiCraftingField.GetValue(__instance)
                                 ? __instance.m_multiCraftAmount : 1;

                // Do not move anything if the craft would have been affordable without considering chests at all
                if (AffordableWithoutChests(player, recipe, quality, multiplier)) return;

                CraftingStation station = player.GetCurrentCraftingStation();
                // Totals per item name of what must be in the inventory when DoCrafting runs.
                Dictionary<string, int> needed = new Dictionary<string, int>();

                if (recipe.m_requireOnlyOneIngredient)
                {
                    // exactly the same pick as HaveRequirementItems
                    HashSet<string> craftGroups = Context.GroupsForCrafting(player);
                    if (craftGroups.Count == 0) return;
                    // A null pick means the inventory already covers an ingredient, so nothing is
                    // pulled.
                    if (!PickOneIngredient(recipe, station, quality, multiplier, player.GetInventory(),
                                           player.transform.position, craftGroups, out string pick, out int pickNeed) || pick == null) return;
                    needed[pick] = pickNeed;
                    // The prefix never skips DoCrafting. On a failed pull, only the message is
                    // shown, and the armed skip leaves vanilla's check to decide from the
                    // inventory.
                    if (!Transfer.PullMissing(player, needed, player.transform.position, craftGroups, out string pickFail, out _craftTicket) && pickFail != null)
                        player.Message(MessageHud.MessageType.Center, pickFail);
                    return;
                }

                // What DoCrafting will actually ask for.
                foreach (Piece.Requirement r in recipe.m_resources)
                {
                    if (!Applies(r, station)) continue;
                    int need = r.GetAmount(quality) * multiplier;
                    if (need <= 0) continue;
                    string nm = r.m_resItem.m_itemData.m_shared.m_name;
                    // Requirements that share an item name are summed. For example, 2 and 3 of the
                    // same item give 5.
                    needed[nm] = needed.TryGetValue(nm, out int have) ? have + need : need;
                }

                HashSet<string> groups = Context.GroupsForCrafting(player);
                if (groups.Count == 0) return;
                // PullMissing records what it moved in _craftTicket, so the finalizer can undo it.
                if (!Transfer.PullMissing(player, needed, player.transform.position, groups, out string failMsg, out _craftTicket) && failMsg != null)
                    player.Message(MessageHud.MessageType.Center, failMsg);
            }
            catch (Exception e) { Plugin.Log.LogError($"Crafting pull failed (nothing lost; vanilla rules apply): {e}"); }
        }

        /// <summary>
        /// Runs after DoCrafting whether or not it threw, so the skip and the ticket are always
        /// settled.
        /// </summary>
        private static Exception DoCraftingFinalizer(Player player, Exception __exception)
        {
            _skipOnceFor = null;
            // A chest pull changes which recipes are affordable.
            bool pulled = _craftTicket is { MovedAnything: true };
            try
            {
                // Whatever an unused pull moved goes back to its chest. If the craft went through, the
                // ingredients are in the item and stay.
                Transfer.ReturnIfUnused(player, _craftTicket, "Craft didn't happen");
            }
            catch (Exception e) { Plugin.Log.LogError($"Returning items failed: {e}"); }
            // Cleared even when the return throws, so the next craft starts clean.
            _craftTicket = null;
            // Counts are cached and the affordable list has changed, so both are refreshed.
            if (pulled) { Chests.InvalidateCache(); Context.RedrawSoon(); }
            // Keep the exception: a finalizer that returns null would silently swallow unrelated errors from a craft
            // we did not interfere with.
            return __exception;
        }

        // =================================================================== building

        private static bool TryPlacePiecePrefix(Player __instance, Piece piece, ref bool __result)
        {
            // Returning true lets vanilla place the piece. Returning false skips it, with __result
            // set to false.
            try
            {
                if (!Plugin.ModEnabled.Value || !Plugin.PullForBuilding.Value) return true;
                if (__instance != Player.m_localPlayer || piece == null || __instance.NoCostCheat()) return true;
                // Free-build worlds and cost cheats need no pull.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) return true;
                if (AffordableWithoutChests(__instance, piece)) return true;

                // Every applicable requirement at quality 0, each distinct name totalled.
                CraftingStation station = __instance.GetCurrentCraftingStation();
                Dictionary<string, int> needed = new Dictionary<string, int>();
                foreach (Piece.Requirement r in piece.m_resources)
                {
                    if (!Applies(r, station)) continue;
                    int need = r.GetAmount(0);
                    if (need <= 0) continue;
                    string nm = r.m_resItem.m_itemData.m_shared.m_name;
                    needed[nm] = needed.TryGetValue(nm, out int have) ? have + need : need;
                }
                HashSet<string> groups = Context.GroupsForBuilding(__instance);
                if (groups.Count == 0) return true;

                // Cleared before pulling, so the postfix never returns a ticket left over from an
                // earlier attempt.
                _placeTicket = null;
                // On success, vanilla places the piece using the items that were just pulled in.
                if (Transfer.PullMissing(__instance, needed, __instance.transform.position, groups, out string failMsg, out _placeTicket)) return true;
                // On failure, placement is refused with the pull's message, or a plain fallback.
                __instance.Message(MessageHud.MessageType.Center, failMsg ?? "Missing materials");
                __result = false;
                return false;
            }
            catch (Exception e) { Plugin.Log.LogError($"Building pull failed: {e}"); __result = false; return false; }
        }

        /// <summary>
        /// The __result here is vanilla's placement outcome, or false when the prefix refused.
        /// </summary>
        private static void TryPlacePiecePostfix(Player __instance, bool __result)
        {
            try
            {
                // Pulled items go back only when no piece was placed, since a placed piece has
                // consumed them.
                if (!__result) Transfer.ReturnIfUnused(__instance, _placeTicket, "Piece not placed");
            }
            catch (Exception e) { Plugin.Log.LogError($"Returning items failed: {e}"); }
            _placeTicket = null;
            // The build list is redrawn after every attempt, whatever the outcome.
            Context.RedrawSoon();
        }

        // ================================================================== input blocking

        // These block only while GroupMenu.BlockingInput; otherwise the game is untouched.
        private static void BlockInput(ref bool __result) { if (GroupMenu.BlockingInput) __result = false; }
        private static void BlockBool(ref bool __result) { if (GroupMenu.BlockingInput) __result = false; }
        /// <summary>
        /// While blocking, the scroll wheel reads zero.
        /// </summary>
        private static void BlockFloat(ref float __result) { if (GroupMenu.BlockingInput) __result = 0f; }
        private static void TextInputVisible(ref bool __result) { if (GroupMenu.BlockingInput) __result = true; }

        /// <summary>While the groups menu is open, keep the cursor free and visible instead of letting the game
        /// capture it.</summary>
        private static bool MouseCapture()
        {
            // This keys off IsOpen, not BlockingInput. Returning false skips the game's capture
            // update, so the cursor stays unlocked and visible every frame the menu is open.
            if (!GroupMenu.IsOpen) return true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return false;
        }
    }
}
