/*
 * Repaints the amount on each requirement line of the crafting or build menu through
 * Patches.StyleAmount, running from LateUpdate so it comes after whatever drew those lines that
 * frame. It reads the game's private selected recipe, multi-craft flag and hovered piece by
 * reflection, and works out the upgrade quality and craft multiplier that StyleAmount needs. Each
 * visible line is paired with its requirement by comparing the line's shown name with the item's
 * localized name. Those localized names are cached in one dictionary that every call shares.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CraftFromContainerGroups
{
    /// <summary>
    /// Re-applies the chest-aware styling to requirement amounts on screen, so a redraw by someone else can't
    /// leave them wrong.
    /// </summary>
    internal static class Compat
    {
        /// <summary>
        /// Private to InventoryGui; if the lookup yields null, the crafting path does nothing.
        /// </summary>
        private static readonly FieldInfo SelectedRecipeField = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");

        /// <summary>
        /// Read as a bool. A missing field or any other value leaves the multiplier at 1.
        /// </summary>
        private static readonly FieldInfo MultiCraftingField = AccessTools.Field(typeof(InventoryGui), "m_multiCrafting");

        /// <summary>
        /// When this yields a piece, it is styled in preference to the player's selected piece.
        /// </summary>
        private static readonly FieldInfo HoveredPieceField = AccessTools.Field(typeof(Hud), "m_hoveredPiece");

        /// <summary>
        /// Ordinal keys, from an item's name token to the text the menu shows for it.
        /// </summary>
        private static readonly Dictionary<string, string> Localized = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Found once from the runtime type of the selected entry. If Recipe isn't found, both are
        /// looked up again on the next frame, but once Recipe is found ItemData is never looked up
        /// again.
        /// </summary>
        private static PropertyInfo _recipeProp, _itemProp;

        /// <summary>
        /// Runs after the frame's drawing: restyles the requirement lines of the crafting menu when it's open,
        /// otherwise those of the build menu while placing.
        /// </summary>
        public static void LateUpdate()
        {
            if (!Plugin.CompatChestAmounts.Value || !Plugin.ModEnabled.Value)
            {
                return;
            }

            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return;
            }

            if (Context.IsCraftingMenuOpen())
            {
                Crafting(p);
            }
            else if (p.InPlaceMode())
            {
                Building(p);
            }
        }

        private static void Crafting(Player p)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || SelectedRecipeField == null || gui.m_recipeRequirementList == null)
            {
                return;
            }

            object selected = SelectedRecipeField.GetValue(gui);
            if (selected == null)
            {
                return;
            }

            if (_recipeProp == null)
            {
                Type t = selected.GetType();
                _recipeProp = AccessTools.Property(t, "Recipe");
                _itemProp = AccessTools.Property(t, "ItemData");
                if (_recipeProp == null)
                {
                    return;
                }
            }

            // The item being upgraded is on the selected entry; its quality decides what an upgrade costs.
            Recipe recipe = _recipeProp.GetValue(selected, null) as Recipe;
            if (recipe == null || recipe.m_resources == null)
            {
                return;
            }

            ItemDrop.ItemData upgrading = _itemProp != null ? _itemProp.GetValue(selected, null) as ItemDrop.ItemData : null;
            // With no item being upgraded this is a fresh craft at quality 1; upgrading a quality
            // 2 item is costed at quality 3.
            int quality = upgrading == null ? 1 : upgrading.m_quality + 1;
            // For example, multi-crafting 5 at once passes 5, so each requirement is styled
            // against five times its amount.
            int multiplier = MultiCraftingField != null && MultiCraftingField.GetValue(gui) is bool multi && multi ? gui.m_multiCraftAmount : 1;

            Apply(gui.m_recipeRequirementList, recipe.m_resources, p, quality, multiplier);
        }

        private static void Building(Player p)
        {
            Hud hud = Hud.instance;
            if (hud == null || hud.m_requirementItems == null)
            {
                return;
            }

            Piece piece = HoveredPieceField != null ? HoveredPieceField.GetValue(hud) as Piece : null;
            if (piece == null)
            {
                piece = p.GetSelectedPiece();
            }

            if (piece == null || piece.m_resources == null)
            {
                return;
            }

            Apply(hud.m_requirementItems, piece.m_resources, p, 0, 1);
        }

        private static void Apply(GameObject[] lines, Piece.Requirement[] reqs, Player p, int quality, int multiplier)
        {
            foreach (GameObject line in lines)
            {
                if (line == null || !line.activeInHierarchy)
                {
                    continue;
                }

                // Lines are matched by their shown name rather than by position, so a list with
                // fewer lines or a different order still pairs up. Inactive and unnamed lines are
                // skipped.
                Transform nameT = line.transform.Find("res_name");
                TMP_Text nameTxt = nameT != null ? nameT.GetComponent<TMP_Text>() : null;
                if (nameTxt == null || string.IsNullOrEmpty(nameTxt.text))
                {
                    continue;
                }

                foreach (Piece.Requirement req in reqs)
                {
                    if (req == null || req.m_resItem == null)
                    {
                        continue;
                    }

                    if (Localize(req.m_resItem.m_itemData.m_shared.m_name) != nameTxt.text)
                    {
                        continue;
                    }

                    Patches.StyleAmount(line.transform, req, p, quality, multiplier);
                    // Only the first requirement with a matching name styles the line.
                    break;
                }
            }
        }

        private static string Localize(string token)
        {
            if (Localized.TryGetValue(token, out string text))
            {
                return text;
            }

            // Emptied once it holds more than 2048 entries, which keeps it bounded; later lookups
            // fill it again.
            if (Localized.Count > 2048)
            {
                Localized.Clear();
            }

            text = GroupMenu.Localize(token);
            Localized[token] = text;
            return text;
        }
    }
}
