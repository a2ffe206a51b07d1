/*
 * Each test runs one machine script and reads the blocks that After cuts from the host's output to
 * check chest contents, machine fields, hover text and [Machine] and [Transfer] lines. The tests
 * cover E, Shift+E, keeping machines filled, orders, dropping done food and the message for
 * nothing to pull. After is also used by CraftingTests.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Issue 8: machines fed from the chests in their groups (E, Shift+E, hover, keep filled, orders, drop food).</summary>
    public class MachineTests
    {
        /// <summary>What the host printed after the nth time the command ran, up to the next command.</summary>
        internal static string[] After(Start start, string command, int nth = 0)
        {
            // Each echoed "> " line starts a new block, and only blocks for an exact match of the
            // command are collected; lines under any other command are dropped because current is
            // null. For Out "> show C\n  items: Wood 6\n> inv\n  Ann: Club 1", After(start, "show
            // C") gives ["  items: Wood 6"].
            var blocks = new List<List<string>>();
            List<string> current = null;
            // Trimming '\r' lets lines with Windows line endings compare equal to the expected
            // text.
            foreach (string line in start.Out.Split('\n').Select(l => l.TrimEnd('\r')))
            {
                if (line.StartsWith("> ")) current = line == "> " + command ? new List<string>() : null;
                else current?.Add(line);
                if (line == "> " + command) blocks.Add(current);
            }
            // An nth beyond the number of runs of the command throws from the list indexer instead
            // of returning an empty block.
            return blocks[nth].ToArray();
        }

        [Fact]
        public void EWithNothingToAddPullsOneAndCarriedOreIsUsedFirst()
        {
            var start = new Start();
            start.Run("machine-e.txt");
            // C's 10 ore drop to 9: with nothing carried, E pulls exactly one.
            Assert.Contains("  items: CopperOre 9", After(start, "show C"));
            Assert.Contains("  queued = 1", After(start, "show M"));
            Assert.Single(start.Lines("[Transfer] 1x CopperOre from C"));
            // Carrying one: that one goes in and the chest is untouched.
            Assert.Contains("  items: CopperOre 9", After(start, "show C", 1));
            Assert.Contains("  queued = 2", After(start, "show M", 1));
            Assert.Contains("  Ann: (none)", After(start, "inv"));
        }

        [Fact]
        public void ShiftEFillsOreAndFuelQuietly()
        {
            var start = new Start();
            start.Run("machine-fill.txt");
            // Carrying 3, room for 10: 7 come from the chest, and all 10 go in.
            Assert.Single(start.Lines("[Transfer] 7x CopperOre from C"));
            Assert.Single(start.Lines("[Machine] M Smelter ore", "Shift+E, first add ok, then 9 more"));
            Assert.Contains("  queued = 10", After(start, "show M"));
            Assert.Contains("  items: CopperOre 13, Coal 30", After(start, "show C"));
            Assert.Contains("  Ann: (none)", After(start, "inv"));
            Assert.Single(start.Lines("[Machine] M Smelter fuel", "Shift+E, first add ok, then 19 more"));
            Assert.Contains("  fuel = 20", After(start, "show M", 1));
            // Coal goes from 30 to 10: the 20 that now make up the fuel, the first add and then 19
            // more.
            Assert.Contains("  items: CopperOre 13, Coal 10", After(start, "show C", 1));
            Assert.Contains("  Ann: (none)", After(start, "inv", 1));
            // The game's "Added" message shows for the press itself and stays off for the rest of the fill.
            Assert.Single(start.Lines("Message: Added CopperOre"));
            Assert.Single(start.Lines("Message: Added Coal"));
        }

        [Fact]
        public void CookingFermenterFireShieldAndTurretPullFromTheChest()
        {
            var start = new Start();
            start.Run("machine-others.txt");
            // Cooking station: one raw meat, then the other three slots; fuel one, then to 10.
            Assert.Contains("  slot0 = RawMeat", After(start, "show K"));
            Assert.Single(start.Lines("[Machine] K Cooking station food", "Shift+E, first add ok, then 2 more"));
            Assert.Contains("  Cooking station (Fuel 10/10)", After(start, "hover K fuel"));
            Assert.Contains("  items: RawMeat 6, Wood 20, MeadBase 3, Resin 20, Bolt 50", After(start, "show C"));
            // Fermenter: empty and nothing carried, one base is pulled; fermenting, nothing more.
            Assert.Contains("  Content = MeadBase", After(start, "show F"));
            Assert.DoesNotContain(After(start, "use F", 1), l => l.Contains("[Transfer]"));
            Assert.Contains("  items: RawMeat 6, Wood 20, MeadBase 2, Resin 20, Bolt 50", After(start, "show C", 1));
            // Fire: out of fuel, E pulls one; lit and able to be turned off, E turns it off and pulls nothing.
            Assert.Contains("  Fire pit ( Fuel 1/10 )", After(start, "hover P"));
            Assert.DoesNotContain(After(start, "use P", 1), l => l.Contains("[Transfer]"));
            Assert.Contains("  Fire pit ( Fuel 1/10, off )", After(start, "hover P", 1));
            Assert.Contains("  items: RawMeat 6, Wood 19, MeadBase 2, Resin 20, Bolt 50", After(start, "show C", 2));
            Assert.Contains("  Fire pit ( Fuel 10/10 )", After(start, "hover P", 2));
            // Shield generator and turret fill to their maximum.
            Assert.Contains("  Shield generator (Fuel 10/10)", After(start, "hover S"));
            Assert.Contains("  Turret (20/20 Bolt)", After(start, "hover T"));
            // Wood 19 to 10 is the fire pit going from 1 to 10, Resin 20 to 10 the shield's 10,
            // and Bolt 50 to 30 the turret's 20.
            Assert.Contains("  items: RawMeat 6, Wood 10, MeadBase 2, Resin 10, Bolt 30", After(start, "show C", 3));
            Assert.Contains("  Ann: (none)", After(start, "inv"));
        }

        [Fact]
        public void HoverHintOnlyInAGroupAndOrdersShowTheirRest()
        {
            var start = new Start();
            start.Run("machine-hover.txt");
            const string Hint = "[<color=yellow><b>Shift + E</b></color>] Fill from chests";
            foreach (string m in new[] { "M", "S", "T", "K", "P" })
                Assert.DoesNotContain(After(start, "hover " + m), l => l.Contains(Hint));
            foreach (string m in new[] { "M", "M fuel", "S", "T", "K", "K fuel", "P" })
                Assert.Contains(After(start, "hover " + m, m.Length > 1 ? 0 : 1), l => l.Contains(Hint));
            // The remaining amount of an order is the last line of the hover output.
            Assert.Equal("  Ordered from chests: 5 more", After(start, "hover M", 1).Last());
            Assert.Equal("  Ordered from chests: 3 more", After(start, "hover S", 1).Last());
            Assert.Equal("  Ordered from chests: 4 more", After(start, "hover T", 1).Last());
            Assert.DoesNotContain(After(start, "hover K", 1), l => l.Contains("Ordered"));
        }

        [Fact]
        public void KeepFilledTopsUpEveryFiveSeconds()
        {
            var start = new Start();
            start.Run("machine-keep.txt");
            Assert.Single(start.Lines("[Machine] Keep filled: M ore, added 10"));
            Assert.Single(start.Lines("[Machine] Keep filled: M fuel, added 20"));
            Assert.Contains("  queued = 10", After(start, "show M"));
            Assert.Contains("  items: CopperOre 20, Coal 30", After(start, "show C"));
            // The first ore is done after 30 s: the next check puts one more in.
            Assert.Contains(After(start, "wait 35"), l => l.Contains("[Machine] Keep filled: M ore, added 1"));
            // CopperOre 20 to 19 is the single ore added after the first one finished.
            Assert.Contains("  items: CopperOre 19", After(start, "show C", 1)[0]);
        }

        [Fact]
        public void AnOrderPullsItsAmountWithTheFuelItNeedsAndCountsDown()
        {
            var start = new Start();
            start.Run("machine-order.txt");
            Assert.Single(start.Lines("[Machine] Keep filled: M ore (order), added 5"));
            Assert.Single(start.Lines("[Machine] Order: 0 left"));
            Assert.Single(start.Lines("[Machine] Keep filled: M fuel (for order), added 10"));
            // With cfcg_order counted down to 0, hovering M shows no "Ordered" line.
            Assert.Contains("  cfcg_order = 0", After(start, "show M"));
            Assert.Contains("  queued = 5", After(start, "show M"));
            Assert.Contains("  items: CopperOre 15, Coal 20", After(start, "show C"));
            Assert.DoesNotContain(After(start, "hover M"), l => l.Contains("Ordered"));
        }

        [Fact]
        public void DoneFoodIsDroppedOnlyFromStationsThisGameOwns()
        {
            var start = new Start();
            start.Run("machine-dropfood.txt");
            Assert.Single(start.Lines("[Machine] K at (0, 2): Drop food when done: dropped 1"));
            Assert.Single(start.Lines("[Machine] B at (4, 2): food is done, left for Bob (that game controls it)"));
            // K's slot is empty after the drop, while B, controlled by Bob's game, keeps its
            // CookedMeat.
            Assert.Contains("  slot0 = ", After(start, "show K"));
            Assert.Contains("  slot0 = CookedMeat", After(start, "show B"));
        }

        [Fact]
        public void NothingToPullSaysWhy()
        {
            var start = new Start();
            start.Run("machine-nothing.txt");
            Assert.Single(start.Lines("[Machine] M at (0, 2) [A]: nothing to pull. CopperOre: no loaded chest has any"));
            // Only the text up to "Coal:" is fixed, so the reason after it is not checked.
            Assert.Single(start.Lines("[Machine] N at (60, 2) [A]: nothing to pull. Coal:"));
        }
    }
}
