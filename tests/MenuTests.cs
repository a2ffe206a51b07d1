/*
 * Runs scripted sessions of the groups menu and checks what each one left behind: screen dumps,
 * object values, chat messages, the settings file and the character file. Each test runs one
 * script through Start, then reads the output after a given occurrence of a command through the
 * shared After helper. The nth argument picks which occurrence of that command to read, counting
 * from 0, so "show C" with 1 is the second time C was shown. Groups narrows a "show" dump to its
 * groups line.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>Issue 7: the groups menu (G) on the engine stand-in's IMGUI.</summary>
    public class MenuTests
    {
        static string[] After(Start start, string command, int nth = 0) => MachineTests.After(start, command, nth);

        /// <summary>
        /// FirstOrDefault gives null when the object has no groups key at all. That is different
        /// from "  cfcg_groups = " with an empty value, which means the key exists but lists no
        /// group, and the tests rely on both cases.
        /// </summary>
        static string Groups(Start start, string thing, int nth = 0) =>
            After(start, "show " + thing, nth).FirstOrDefault(l => l.StartsWith("  cfcg_groups = "));

        [Fact]
        public void OpensOnWhatIsLookedAtClosesEveryWayAndBlocksGameKeysMeanwhile()
        {
            var start = new Start();
            start.Run("menu-open.txt");
            // Thirteen screen dumps are taken in script order. The opened ones (0, 1, 2, 4, 6, 8,
            // 10) are checked by their content, and the rest are checked to be empty.
            string[][] screens = Enumerable.Range(0, 13).Select(i => After(start, "screen", i)).ToArray();
            // Take(2) with Equal fixes both the first row and the order: the heading comes first,
            // then the chest with its group count.
            Assert.Equal(new[] { "  #0 [label] C", "  #1 [label] Chest · in 0 groups" }, screens[0].Take(2));
            Assert.DoesNotContain(screens[0], l => l.Contains("Pullable from PlanBuild"));
            // E (use) while open does nothing; once closed it opens the chest.
            Assert.DoesNotContain(After(start, "show C"), l => l.Contains("InUse"));
            Assert.Contains("  InUse = 1", After(start, "show C", 1));
            Assert.Contains("  #1 [label] Crafting station · in 0 groups", screens[1]);
            // Esc closed it without opening the game's menu: G opens again.
            Assert.Contains("  #1 [label] Machine · in 0 groups", screens[2]);
            Assert.Contains("  #0 [label] Fire pit", screens[4]);
            Assert.Contains("  #0 [label] Fire pit", screens[6]);
            Assert.Contains("  #1 [label] Choose which of your private groups they can use", screens[8]);
            Assert.Contains("  #0 [label] Your groups", screens[10]);
            // Closed by ×, walking away, F taken down, Bob leaving; not opened over inventory or chat.
            foreach (int i in new[] { 3, 5, 7, 9, 11, 12 })
                Assert.Empty(screens[i]);
            // Single requires exactly one log line, so looking at a non-storage object logs once,
            // not once per frame or per key press.
            Assert.Single(start.Lines("[Menu] Looking at something with no chest/station/smelter: Wood"));
        }

        [Fact]
        public void ObjectViewMakesGroupsAndTogglesChipsWithinTheRules()
        {
            var start = new Start();
            start.Run("menu-object.txt");
            // At first C has no groups key at all. After the first new group (index 1) it holds
            // one id of "~" plus eight hex digits. After toggling it off (index 2) the key stays,
            // but its value is empty.
            Assert.Null(Groups(start, "C"));
            // Cutting off the prefix keeps only the id, so later asserts can build the expected
            // list from whatever id was generated.
            string iron = Groups(start, "C", 1).Substring("  cfcg_groups = ".Length);
            Assert.Matches("^~[0-9a-f]{8}$", iron);
            Assert.Equal("  cfcg_groups = ", Groups(start, "C", 2));
            // Bobs is Bob's private group: fine on Ann's C, not on his D (its chip is greyed).
            Assert.Equal("  cfcg_groups = ~b0b0b0b0," + iron, Groups(start, "C", 3));
            Assert.Contains(After(start, "screen"), l => l.EndsWith("[button] Bobs (greyed)"));
            Assert.Contains(After(start, "screen"), l => l.EndsWith("[button] Iron"));
            // Equal on a one-element array means the second Add click prints only this refusal and
            // nothing else.
            Assert.Equal(new[] { "Message: Only on things you built" }, After(start, "click Add", 1));
            Assert.Null(Groups(start, "D"));
            Assert.Contains("Message: Someone has that chest open", After(start, "click Iron", 3));
            Assert.Equal("  cfcg_groups = ~b0b0b0b0," + iron, Groups(start, "C", 4));
        }

        [Fact]
        public void NearbyAddsTheGroupWithinTheRadiusToThingsOfAKind()
        {
            var start = new Start();
            start.Run("menu-nearby.txt");
            string[] screen = After(start, "screen");
            // The count for a kind sits on the row right after its label, so row + 1 must read 1
            // for Containers.
            int row = System.Array.FindIndex(screen, l => l.EndsWith("[label] Containers"));
            Assert.EndsWith("[label] 1", screen[row + 1]);
            Assert.Equal(3, start.Lines("Message: Added: 1 containers").Length);
            Assert.Null(Groups(start, "E"));
            // Lines here keeps output lines that match both fragments. Exactly one call for X went
            // to Bob's game, carrying a "~" id.
            Assert.Single(start.Lines("-> Bob's game: cfcg_SetGroup(\"~", "on X"));
            Assert.Single(start.Lines("Message: Added: 1 smelters & machines"));
            Assert.Single(start.Lines("Message: Removed: 1 smelters & machines"));
            // After the nearby add, E's second dump carries the same groups line as D.
            Assert.Equal(Groups(start, "D"), Groups(start, "E", 1));
            // M keeps the key but with an empty value, so the add and the later remove both
            // reached it.
            Assert.Equal("  cfcg_groups = ", Groups(start, "M"));
        }

        [Fact]
        public void ChestAndMachineOptionsSetTheirValues()
        {
            var start = new Start();
            start.Run("menu-options.txt");
            Assert.Contains("  cfcg_keep1 = 1", After(start, "show C"));
            Assert.Contains("  cfcg_planbuild = 1", After(start, "show C"));
            Assert.Contains("  cfcg_autofill = 1", After(start, "show M"));
            Assert.Contains("  cfcg_order = 5", After(start, "show M"));
            // The second "show M" reads 0 after the first had read 5, so the order option can be
            // set back down.
            Assert.Contains("  cfcg_order = 0", After(start, "show M", 1));
            Assert.Contains("  cfcg_dropfood = 1", After(start, "show S"));
            Assert.Single(start.Lines("[Machine] S at (-2, 0): Drop food when done on"));
        }

        [Fact]
        public void OverviewSwitchesSettingsAndDefaultGroupsForNewChests()
        {
            var start = new Start();
            start.Run("menu-overview.txt");
            string cfg = File.ReadAllText(start.Cfg);
            Assert.Contains("ShowMarkers = true", cfg);
            Assert.Contains("ShowLinks = true", cfg);
            // The regex forbids any "[" between the section header and "Enabled = true", so the
            // flag must sit inside section 6 and not in a later section.
            Assert.Matches(new Regex(@"\[6 - Ground pickup\][^\[]*Enabled = true"), cfg);
            // Split('=')[1] takes the value after the key, which is enough here because the ids
            // contain no "=".
            string defaults = File.ReadAllLines(Path.Combine(start.Dir, "characters", "Ann.txt"))
                .Single(l => l.StartsWith("data.craftfromcontainergroups.DefaultGroups=")).Split('=')[1];
            // The defaults hold exactly two generated ids, in the same comma form as a groups
            // value.
            Assert.Matches("^~[0-9a-f]{8},~[0-9a-f]{8}$", defaults);
            Assert.Contains("Message: Updated 2 chests", After(start, "click Add my 2 loaded chests to A, B"));
            // C and D get the defaults verbatim, while X gets no groups key at all.
            Assert.Equal("  cfcg_groups = " + defaults, Groups(start, "C"));
            Assert.Equal("  cfcg_groups = " + defaults, Groups(start, "D"));
            Assert.Null(Groups(start, "X"));
        }

        [Fact]
        public void ManageRenamesDeletesHidesAndMakesPrivate()
        {
            var start = new Start();
            start.Run("menu-manage.txt");
            Assert.Contains("Message: Renamed on 2 things nearby", After(start, "key Return"));
            // The renamed group keeps its place first in the list, ahead of the generated id that
            // follows it.
            Assert.StartsWith("  cfcg_groups = Coppex,~", Groups(start, "C"));
            // Keep leaves Coppex; Delete twice takes it off C and (through Bob's game) X.
            Assert.Contains(After(start, "screen"), l => l.EndsWith("[label] Coppex"));
            // Index 2 is the third Delete click in the script; its message reports two things
            // nearby changed.
            Assert.Contains("Message: Deleted from 2 things nearby", After(start, "click Delete", 2));
            Assert.Single(start.Lines("-> Bob's game: cfcg_SetGroup(\"Stone\") on X"));
            // Contains on strings checks for a substring, so this fails if Coppex is still
            // anywhere in C's list.
            Assert.DoesNotContain("Coppex", Groups(start, "C", 1));
            // Cancel prints nothing at all: no message and no dump.
            Assert.Empty(After(start, "click Cancel"));
            Assert.Contains("Message: Renamed to Irons", After(start, "click OK"));
            Assert.Contains("Message: Made 1 groups private", After(start, "click Make private"));
            // Making the group private sends exactly one call for X to Bob's game, now with a "~"
            // id.
            Assert.Single(start.Lines("-> Bob's game: cfcg_SetGroup(\"~", "on X"));
            // Hidden, Bobs leaves C's chips; shown again, it is back.
            Assert.DoesNotContain(After(start, "screen", 1), l => l.EndsWith("[button] Bobs"));
            Assert.Contains(After(start, "screen", 2), l => l.EndsWith("[button] Bobs"));
        }

        [Fact]
        public void PlayerViewSharesAndStopsSharing()
        {
            var start = new Start();
            start.Run("menu-player.txt");
            Assert.Equal(new[] { "Message: Shared Iron with Bob", "Message: Stopped sharing Iron with Bob" },
                start.Lines("Message: ", "Iron with Bob"));
            Assert.Single(start.Lines("Message: Shared Gold with Bob"));
            Assert.Single(start.Lines("-> Bob's game: routed cfcg_Shares(\"", "=Gold\")"));
            Assert.Contains(After(start, "screen"), l => l.EndsWith("[button] Gold"));
        }

        [Fact]
        public void TypingStaysInItsBoxAndAPendingSwitchStaysWithItsChest()
        {
            var start = new Start();
            start.Run("menu-typing.txt");
            Assert.Contains(After(start, "screen"), l => l.EndsWith("[field] gi"));
            Assert.Contains("  cfcg_order = 7", After(start, "show M"));
            Assert.Empty(After(start, "screen", 1));
            // X's switch waits on Bob's game; C's own press turns C's on.
            Assert.Contains("  cfcg_planbuild = 1", After(start, "show C"));
        }
    }
}
