/*
 * Checks the optional pulls through an enchanting table and PlanBuild plans, and that nothing of
 * either appears when the mods are absent. Each test runs a script, then compares transfer log
 * lines with the chest contents and the inventory shown afterwards, using the After helper
 * imported statically from MachineTests.
 */
using Xunit;
using static Tests.MachineTests;

namespace Tests
{
    /// <summary>Issue 11: the enchanting table and PlanBuild plans pull from chests, only with those mods loaded.</summary>
    public class ModsTests
    {
        [Fact]
        public void EnchantingTablePaysFromTheChestInItsGroup()
        {
            var start = new Start();
            start.Run("mods-enchant.txt");
            Assert.Contains(After(start, "screen"), l => l.EndsWith("[label] Enchanting table · in 0 groups"));
            Assert.Contains("  enchanted", After(start, "enchant T needs Dust 4"));
            Assert.Single(start.Lines("[Transfer] Enchanting table used 4x Dust from C"));
            // C ends with 6 Dust after the 4 the table used.
            Assert.Contains("  items: Dust 6", After(start, "show C"));
        }

        [Fact]
        public void TableInNoGroupOrWithTheSettingOffPullsNothing()
        {
            var start = new Start();
            start.Run("mods-enchant-off.txt");
            // Both enchant attempts fail, no transfer is logged, and C keeps all 10 Dust.
            Assert.Equal(2, start.Lines("  not enough to enchant").Length);
            Assert.Empty(start.Lines("[Transfer]"));
            Assert.Contains("  items: Dust 10", After(start, "show C"));
            // T does carry a groups key, so the refusals here do not come from a missing key.
            Assert.Contains(After(start, "show T"), l => l.StartsWith("  cfcg_groups = "));
        }

        [Fact]
        public void PlanTakesOnlyWhatItStillNeedsFromTheMarkedChest()
        {
            var start = new Start();
            start.Run("mods-plan.txt");
            // Holding 2 of the 5: 3 come from C, none from the unmarked D.
            Assert.Single(start.Lines("[Transfer] 3x Wood from C"));
            Assert.Contains("  P needs nothing more", After(start, "planuse P"));
            Assert.Contains("  items: Wood 7", After(start, "show C"));
            Assert.Contains("  items: Wood 10", After(start, "show D"));
            Assert.Contains("  Ann: (none)", After(start, "inv"));
        }

        [Fact]
        public void ChestWithoutThePlanSwitchIsNeverUsed()
        {
            var start = new Start();
            start.Run("mods-plan-unmarked.txt");
            Assert.Single(start.Lines("[Transfer] 2x Wood from C"));
            // With 2 delivered of the 5, 5 − 2 = 3 are still missing, and D's 10 are untouched.
            Assert.Contains("  P still needs Wood 3", After(start, "planuse P"));
            Assert.Contains("  items: Wood 10", After(start, "show D"));
        }

        [Fact]
        public void WithoutTheModsThePlugInStartsCleanAndOffersNoneOfIt()
        {
            var start = new Start();
            start.Run("mods-none.txt");
            // With two fragments, Lines needs both in one line, so no log line from the plug-in
            // may mention Epic Loot or PlanBuild.
            Assert.Empty(start.Lines("Container Groups]", "Epic Loot"));
            Assert.Empty(start.Lines("Container Groups]", "PlanBuild"));
            Assert.Empty(start.Lines("[Warning"));
            Assert.Empty(start.Lines("[Error"));
            Assert.Contains(After(start, "screen"), l => l.EndsWith("[label] Leave 1 of each item"));
            // The table command itself is refused, because the table type is not loaded.
            Assert.Contains("can't: EpicLoot_UnityLib.EnchantingTable is not loaded (mods ...)", After(start, "table T at 0 2"));
        }
    }
}
