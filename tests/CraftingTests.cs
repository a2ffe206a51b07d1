/*
 * Each test runs one crafting or building script and checks the [Transfer] lines, the output block
 * of a given command and the later chest and inventory contents. Together they cover crafting and
 * building that draw what the player lacks from chests in the station's group, the range and
 * keep-one limits, the amounts pulled, the requirement panel and the menu redraws.
 */
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Issue 6: crafting and building from group chests, default groups for new chests, the requirement amounts.</summary>
    public class CraftingTests
    {
        /// <summary>
        /// Reuses MachineTests.After, so nth counts earlier runs of exactly this command text, and
        /// "craft Club" never matches "craft Club 3".
        /// </summary>
        static string[] After(Start start, string command, int nth = 0) => MachineTests.After(start, command, nth);

        [Fact]
        public void CraftingPullsWhatThePlayerLacksFromAChestInTheStationsGroup()
        {
            var start = new Start();
            start.Run("crafting-pull.txt");
            Assert.Single(start.Lines("[Transfer] 4x Wood from C [A]", "-> Ann"));
            Assert.Contains("  made 1 Club", After(start, "craft Club"));
            // A Club costs 6 Wood (18 for three below), so pulling 4 means Ann held 2, and C's 10
            // drops to 6.
            Assert.Contains("  items: Wood 6", After(start, "show C"));
            Assert.Contains("  Ann: Club 1", After(start, "inv"));
        }

        [Fact]
        public void OtherGroupsFarChestsTooLittleAndLeaveOne()
        {
            var start = new Start();
            start.Run("crafting-reach.txt");
            // D (group B) and E (out of Range) hold plenty, but only C's 3 count: nothing moves.
            string[] first = After(start, "craft Club");
            Assert.Equal(new[] { "  Club: not makeable", "Message: Not enough Wood in your groups (5/6)", "  made nothing" }, first);
            Assert.Contains("  items: Wood 3", After(start, "show C"));
            Assert.Contains("  Ann: Wood 2", After(start, "inv"));
            // C keeps one: of 4 only 3 count, nothing moves; of 5, 4 go and 1 stays.
            Assert.Contains("Message: Not enough Wood in your groups (5/6)", After(start, "craft Club", 1));
            // Ann's 2 plus 4 of C's 5 make exactly the 6 needed, leaving C's 1.
            Assert.Contains("  made 1 Club", After(start, "craft Club", 2));
            Assert.Contains("  items: Wood 1", After(start, "show C", 1));
        }

        [Fact]
        public void MultiCraftUpgradeAndOneOfIngredientsPullTheirAmounts()
        {
            var start = new Start();
            start.Run("crafting-amounts.txt");
            // Three Clubs at 6 each come from C as one transfer of 18.
            Assert.Single(start.Lines("[Transfer] 18x Wood from C"));
            Assert.Contains("  made 3 Club", After(start, "craft Club 3"));
            // Quality 2 costs 6, quality 3 costs 12.
            Assert.Single(start.Lines("[Transfer] 6x Wood from C"));
            Assert.Single(start.Lines("[Transfer] 12x Wood from C"));
            Assert.Contains("  upgraded Club to quality 3", After(start, "craft Club upgrade", 1));
            // Resin 5, Wood 4 or Stone 3: C has only 3 Resin, so Wood, the first it can complete.
            Assert.Single(start.Lines("[Transfer] 4x Wood from C"));
            Assert.Contains("  items: Wood 10, Resin 3, Stone 10", After(start, "show C", 3));
            Assert.Contains("  Ann: Club 3, Torch 1", After(start, "inv"));
        }

        [Fact]
        public void BuildingPullsWhatThePlayerLacks()
        {
            var start = new Start();
            start.Run("building-pull.txt");
            // A Wall costs 4 Wood (the 3/4 below): Ann held 1, so 3 come from C and she is left
            // with none.
            Assert.Single(start.Lines("[Transfer] 3x Wood from C [A]"));
            Assert.Contains("  placed Wall at (2, 2)", After(start, "build Wall at 2 2"));
            Assert.Contains("  items: Wood 7", After(start, "show C"));
            Assert.Contains("  Ann: (none)", After(start, "inv"));
        }

        [Fact]
        public void BuildingTooLittleFailedPlacementAndNoStation()
        {
            var start = new Start();
            start.Run("building-edges.txt");
            // Ann's 1 plus C's 2 make 3 of 4, so nothing moves and both keep their Wood.
            Assert.Equal(new[] { "Message: Not enough Wood in your groups (3/4)", "  not placed" }, After(start, "build Wall at 2 2").Take(2));
            Assert.Contains("  items: Wood 2", After(start, "show C"));
            Assert.Contains("  Ann: Wood 1", After(start, "inv"));
            // Too far to place: the 3 pulled go back to C.
            string[] far = After(start, "build Wall at 15 0");
            Assert.Contains(far, l => l.Contains("[Transfer] Returned 3x Wood to C"));
            Assert.Contains("  not placed", far);
            Assert.Contains("  items: Wood 10", After(start, "show C", 1));
            Assert.Contains("  Ann: Wood 1", After(start, "inv", 1));
            // No station near F: F is not used.
            Assert.DoesNotContain(After(start, "build Wall at 41 1"), l => l.Contains("[Transfer]"));
            Assert.Contains("  items: Wood 10", After(start, "show F"));
        }

        [Fact]
        public void ChestsAnnBuildsGetTheDefaultGroups()
        {
            var start = new Start();
            start.Run("building-default.txt");
            // The line is taken whole from W's output, so the built chest must carry exactly the
            // same groups value, while D must have no cfcg_groups line at all.
            string groups = After(start, "show W").Single(l => l.StartsWith("  cfcg_groups = "));
            Assert.Contains(groups, After(start, "show Chest"));
            Assert.DoesNotContain(After(start, "show D"), l => l.Contains("cfcg_groups"));
        }

        [Fact]
        public void RequirementLinesCountChestsAndTheListFollowsTheChest()
        {
            var start = new Start();
            start.Run("crafting-panel.txt");
            // C's owner put Wood in it: the list is redrawn on its own, Club now makeable.
            Assert.Contains(After(start, "put C Wood 7"), l => l.EndsWith("[Menu] Redrew the crafting list: 1 makeable thanks to chests in range"));
            // With chests in range the line shows the chests' count over the need (12/6) in a
            // colour other than the plain FFFFFFFF of the second panel, which shows only the need.
            Assert.Equal(new[] { "  Wood 12/6 0000FFFF" }, After(start, "panel"));
            Assert.Contains("  Wood 6 FFFFFFFF", After(start, "panel", 1));
            Assert.Equal(new[] { "  Wood 16/8 0000FFFF", "  button Wall: can build", "  button Gate: can't build" }, After(start, "panel", 2));
            Assert.Contains("  Wood 8 FFFFFFFF", After(start, "panel", 3));
        }

        [Fact]
        public void RedrawsAfterAChestChangeReadTheChestAsItIsNow()
        {
            var start = new Start();
            start.Run("crafting-fresh.txt");
            // Issue 15: each change redraws once with its own count, whichever way the menu counts' age falls.
            Assert.Equal(new[] { "crafting list: 1", "crafting list: 2", "build menu: 1", "build menu: 2" },
                start.Lines("[Menu] Redrew the").Select(l => l.Split("Redrew the ")[1].Split(" makeable")[0]));
            Assert.Contains("  button Throne: can build", After(start, "panel"));
        }

        [Fact]
        public void KeepChestAmountsVisibleStylesAgainAfterAnotherMod()
        {
            var start = new Start();
            start.Run("crafting-compat.txt");
            // The four panels go from plain to chest counts, then show counts for a need of 4,
            // then plain again.
            Assert.Equal(new[] { "  Wood 6 FFFFFFFF" }, After(start, "panel"));
            Assert.Equal(new[] { "  Wood 12/6 0000FFFF" }, After(start, "panel", 1));
            Assert.Contains("  Wood 12/4 0000FFFF", After(start, "panel", 2));
            Assert.Contains("  Wood 4 FFFFFFFF", After(start, "panel", 3));
        }
    }
}
