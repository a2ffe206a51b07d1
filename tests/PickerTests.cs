/*
 * Checks the Picker in the menu's pull row. Clicking an item limits the machine to that item, and
 * clicking it again clears the limit. Each screen dump is read by its index through After.
 */
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Issue 5: the Picker in the menu's "Pull amount" row sets what a machine pulls.</summary>
    public class PickerTests
    {
        static string[] After(Start start, string command, int nth = 0) => MachineTests.After(start, command, nth);

        [Fact]
        public void PullsOnlyThePickedItemUntilClickedAgain()
        {
            var start = new Start();
            start.Run("picker-pick.txt");
            Assert.DoesNotContain(After(start, "screen"), l => l.Contains("[texture] Wood"));
            // Wood never shows as a picker texture, while CopperOre does.
            Assert.Contains(After(start, "screen", 1), l => l.EndsWith("[texture] CopperOre"));
            Assert.Contains(After(start, "screen", 2), l => l.EndsWith("[label] Pulls only CopperOre · click it again to pull anything"));
            // The stable hash of $item_copperore.
            Assert.Contains("  cfcg_pick = 198921329", After(start, "show M"));
            // The hover text ends with the ordered amount, so Last is enough to check it.
            Assert.Equal("  Ordered from chests: 5 more CopperOre", After(start, "hover M").Last());
            Assert.Contains("  items: CopperOre 15, TinOre 20, Coal 30", After(start, "show C"));
            // The second "show M", after clicking the item again, reads 0, which means the limit
            // is cleared.
            Assert.Contains("  cfcg_pick = 0", After(start, "show M", 1));
            // The panel lists both ores; picking TinOre there closes it.
            string[] panel = After(start, "screen", 3);
            Assert.Contains(panel, l => l.EndsWith("[label] PULL ONLY"));
            // After the PULL ONLY heading, exactly two texture rows ending in "Ore" are listed,
            // one for each ore.
            Assert.Equal(2, panel.SkipWhile(l => !l.EndsWith("PULL ONLY")).Count(l => l.Contains("[texture] ") && l.EndsWith("Ore")));
            Assert.DoesNotContain(After(start, "screen", 4), l => l.EndsWith("PULL ONLY"));
            Assert.Contains(After(start, "screen", 4), l => l.EndsWith("[label] Pulls only TinOre · click it again to pull anything"));
        }
    }
}
