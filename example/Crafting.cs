// Host commands for crafting, building and chests: craft, build, open, close, panel, uimod. Each plays
// the stand-in game's own screens and player.
using System.Linq;
using TMPro;
using UnityEngine;

namespace Host
{
    internal static class Crafting
    {
        /// <summary>`craft RECIPE [N|upgrade]`: at the nearest station, select RECIPE (or its upgrade), make N, press craft.</summary>
        [Command("craft")]
        static void Craft(string[] a)
        {
            Player me = World.Me;
            // Hands free and no other screen open, as the game needs to use a station.
            me.SetPlaceMode(null);
            InventoryGui.instance.Hide();
            CraftingStation station = CraftingStation.m_allStations.Where(s => s != null)
                .OrderBy(s => Vector3.Distance(s.transform.position, me.transform.position)).FirstOrDefault();
            if (station == null || !station.Interact(me, false, false)) throw new HostError("no station within reach");
            InventoryGui gui = InventoryGui.instance;
            bool upgrade = a.Length > 1 && a[1] == "upgrade";
            int i = gui.m_availableRecipes.FindIndex(p => p.Recipe.m_item.name == a[0] && (p.ItemData != null) == upgrade);
            if (i < 0) throw new HostError(a[0] + " is not in the crafting list");
            gui.SetRecipe(i, false);
            gui.OnMultiCraftAmount(a.Length > 1 && !upgrade ? (int)Host.Num(a[1]) : 1);
            Host.Say($"  {a[0]}: {(gui.m_availableRecipes[i].CanCraft ? "makeable" : "not makeable")}");
            ItemDrop.ItemData item = gui.m_availableRecipes[i].ItemData;
            int quality = item?.m_quality ?? 0;
            string token = gui.m_availableRecipes[i].Recipe.m_item.m_itemData.m_shared.m_name;
            int before = me.GetInventory().CountItems(token);
            gui.OnCraftPressed();
            int made = me.GetInventory().CountItems(token) - before;
            Host.Say(item != null && item.m_quality > quality ? $"  upgraded {a[0]} to quality {item.m_quality}"
                : made > 0 ? $"  made {made} {a[0]}" : "  made nothing");
            Host.Frames(Host.FrameTime);
        }

        /// <summary>`build PIECE [at X Z]`: the hammer out with PIECE selected; with `at`, place it there.</summary>
        [Command("build")]
        static void Build(string[] a)
        {
            Player me = World.Me;
            PieceTable hammer = World.Hammer;
            int i = hammer.m_pieces.FindIndex(g => g.name == a[0]);
            if (i < 0) throw new HostError("no piece " + a[0]);
            InventoryGui.instance.Hide();
            me.SetPlaceMode(hammer);
            hammer.SetSelected(i);
            Host.Frames(Host.FrameTime);
            if (a.Length < 2) return;
            me.m_placePosition = Host.At(a, 1);
            int count = Piece.GetAllPieces().Count;
            bool placed = me.TryPlacePiece(hammer.GetSelectedPiece());
            if (placed && Piece.GetAllPieces().Count > count) Host.Named[a[0]] = Piece.GetAllPieces().Last().gameObject;
            Host.Say(placed ? $"  placed {a[0]} at ({a[2]}, {a[3]})" : "  not placed");
            Host.Frames(Host.FrameTime);
        }

        /// <summary>`open CHEST`: the player uses the chest (the owner's game answers).</summary>
        [Command("open")]
        static void Open(string[] a)
        {
            Container c = Host.Get<Container>(a[0]);
            World.Me.Interact(c.gameObject, false, false);
            Host.Frames(2 * Host.FrameTime);
            Host.Say(InventoryGui.IsVisible() && InventoryGui.instance.IsContainerOpen() ? $"  {a[0]} is open" : $"  {a[0]} did not open");
        }

        /// <summary>`close`: closes the open screen and puts the hammer away.</summary>
        [Command("close")]
        static void Close(string[] a)
        {
            InventoryGui.instance.Hide();
            World.Me.SetPlaceMode(null);
            Host.Frames(Host.FrameTime);
        }

        /// <summary>`panel`: the crafting or build panel's requirement lines (name, amount, colour), and in place mode the piece buttons.</summary>
        [Command("panel")]
        static void Panel(string[] a)
        {
            Host.Frames(Host.FrameTime);
            bool crafting = InventoryGui.IsVisible() && !InventoryGui.instance.IsContainerOpen();
            if (!crafting && !World.Me.InPlaceMode()) throw new HostError("no crafting or build panel open");
            foreach (GameObject line in crafting ? InventoryGui.instance.m_recipeRequirementList : Hud.instance.m_requirementItems)
            {
                if (!line.activeSelf) continue;
                TMP_Text amount = line.transform.Find("res_amount").GetComponent<TMP_Text>();
                Host.Say($"  {line.transform.Find("res_name").GetComponent<TMP_Text>().text} {amount.text} {ColorUtility.ToHtmlStringRGBA(amount.color)}");
            }
            if (!crafting)
                foreach (BuildUiPieceButton b in Hud.instance.m_buildUi.GetPieceButtons())
                    Host.Say($"  button {b.m_piece.name}: {(b.m_canBuild ? "can build" : "can't build")}");
        }

        /// <summary>`uimod`: another UI mod that rewrites the requirement amounts every frame after the game drew them.</summary>
        [Command("uimod")]
        static void UiMod(string[] a) => (Host.Named["UiMod"] = new GameObject("UiMod")).AddComponent<OtherUiMod>();

        sealed class OtherUiMod : MonoBehaviour
        {
            // Shows the amount needed only, in its own colour.
            void Update()
            {
                foreach (GameObject line in InventoryGui.instance.m_recipeRequirementList.Concat(Hud.instance.m_requirementItems))
                {
                    TMP_Text t = line.transform.Find("res_amount").GetComponent<TMP_Text>();
                    t.text = t.text.Substring(t.text.LastIndexOf('/') + 1);
                    t.color = Color.white;
                }
            }
        }
    }
}
