using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Issue 9: ground pickup into group chests, with its wisp and sound.</summary>
    public class GroundTests
    {
        static string[] After(Start start, string command, int nth = 0) => MachineTests.After(start, command, nth);

        [Fact]
        public void StacksNearAGroupChestHoldingTheItemAreStoredTheRestStays()
        {
            var start = new Start();
            start.Run("ground-pickup.txt");
            Assert.Single(start.Lines("[Ground] 7x Wood -> C [A]"));
            Assert.Single(start.Lines("[Ground] 4x Wood -> C [A]"));
            // Chest C had 1 Wood: 7 and the later 4 went in.
            Assert.Contains("  items: Wood 12, Sword 1", After(start, "show C"));
            Assert.Contains("can't: nothing named Wood@1", After(start, "show Wood@1"));
            // Just landed: still there half a second later; taken once older than 2 s.
            Assert.Contains("  item: Wood x4", After(start, "show Wood@6"));
            Assert.Contains("can't: nothing named Wood@6", After(start, "show Wood@6", 1));
            // Not taken: an item the chest holds none of, one beyond the pickup radius, a
            // non-stackable one, and one the player dropped while that setting is off.
            Assert.Contains("  item: Stone x3", After(start, "show Stone@2"));
            Assert.Contains("  item: Wood x5", After(start, "show Wood@3"));
            Assert.Contains("  item: Sword x1", After(start, "show Sword@4"));
            Assert.Contains("  item: Wood x2", After(start, "show Wood@5"));
            Assert.NotEmpty(start.Lines("[Ground]", "player-dropped (setting off) 1"));
        }

        [Fact]
        public void ChestsLeftOutAndAChestWithRoomForPart()
        {
            var start = new Start();
            start.Run("ground-chests.txt");
            // In no group while OnlyChestsInAGroup is on: nothing is taken.
            Assert.Single(start.Lines("[Ground] no chests qualify", "2 in no group"));
            Assert.Contains("  items: Stone 1", After(start, "show D"));
            // Groups not needed any more, but Bob's chest is left out while OnlyChestsIBuilt is on.
            Assert.Contains("  items: Stone 5", After(start, "show D", 1));
            Assert.Contains("  items: Flint 1", After(start, "show E", 1));
            Assert.NotEmpty(start.Lines("[Ground]", "1 built by someone else (OnlyChestsIBuilt)"));
            // Room for one more Wood: one goes in, six stay on the ground.
            Assert.Single(start.Lines("[Ground] 1x Wood -> F", "(6 left on the ground, chest full)"));
            Assert.Contains("  items: Stone 450, Wood 50", After(start, "show F"));
            Assert.Contains("  item: Wood x6", After(start, "show Wood@3"));
        }

        [Fact]
        public void EachBatchMakesAWispAndTheChestsCloseSound()
        {
            var start = new Start();
            start.Run("ground-wisp.txt");
            string[] Objects(int nth) => After(start, "objects", nth).Select(l => l.Split(" at ")[0].Trim()).ToArray();
            Assert.Empty(Objects(0));
            Assert.Equal(new[] { "CFCG_Wisp", "glow", "sfx_chest_close(Clone)" }, Objects(1));
            // The flight is over: the wisp is gone, and so is the sound.
            Assert.Empty(Objects(2));
            // ShowWisp off: only the sound; PlaySound off: only the wisp.
            Assert.Equal(new[] { "sfx_chest_close(Clone)" }, Objects(3));
            Assert.Equal(new[] { "CFCG_Wisp", "glow" }, Objects(4));
            Assert.Contains("  items: Wood 14", After(start, "show C"));
        }
    }
}
