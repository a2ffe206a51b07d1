/*
 * Covers chests and machines whose state lives in another player's game: asking for access, writes
 * that wait until that player leaves, renames kept on the character, and group sharing in both
 * directions. Scripts stand for Bob's side with "remote" commands. Output lines starting "-> Bob's
 * game:" record what was sent to him, and the tests count and match those lines. One test runs two
 * scripts on the same Start, so files written by the first run are read by the second.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Issue 10: chests and machines another player's game owns; waiting writes, renames, sharing.</summary>
    public class PeersTests
    {
        static string[] After(Start start, string command, int nth = 0) => MachineTests.After(start, command, nth);

        [Fact]
        public void ChestBobsGameOwnsIsAskedForThenUsedNotWhileHeHasItOpen()
        {
            var start = new Start();
            start.Run("peers-access.txt");
            // The first craft only asks for access; the second, given by index 1, then crafts.
            Assert.Contains("Message: Getting chest access, try again", After(start, "craft Club"));
            Assert.Contains("  made 1 Club", After(start, "craft Club", 1));
            // Bob has it open: his game refuses, and the refusal keeps it out after he closes it.
            Assert.Contains("Message: Getting chest access, try again", After(start, "craft Club", 2));
            // The fourth and fifth crafts are refused while Bob has C open. Only the sixth
            // succeeds, so exactly two transfers of 6 Wood are logged.
            Assert.Contains("Message: Bob is using that chest", After(start, "craft Club", 3));
            Assert.Contains("Message: Bob is using that chest", After(start, "craft Club", 4));
            Assert.Contains("  made 1 Club", After(start, "craft Club", 5));
            Assert.Equal(2, start.Lines("[Transfer] 6x Wood from C").Length);
            Assert.Contains("  items: Wood 8", After(start, "show C"));
        }

        [Fact]
        public void ChangesOnWhatBobsGameOwnsSaveWhenHeLeaves()
        {
            var start = new Start();
            start.Run("peers-waiting.txt");
            // Sent to Bob's game, which has no handler for them without the plug-in.
            string[] sent = start.Lines("-> Bob's game: cfcg_", "(the plain game has no such call)");
            // Five calls went out, and each expected fragment must match one of them. Together
            // they cover C's groups and keep1 and M's groups, autofill and order.
            Assert.Equal(5, sent.Length);
            foreach (string call in new[] { "\") on C", "SetInt(\"cfcg_keep1\", 1) on C", "\") on M", "SetAutoFill(True) on M", "SetInt(\"cfcg_order\", 5) on M" })
                Assert.Contains(sent, l => l.Contains(call));
            Assert.Contains(After(start, "screen"), l => l.EndsWith("[label] Saves when Bob leaves"));
            // Before Bob leaves, neither dump shows any cfcg_ value. After he leaves, Ann owns C
            // and all the waiting values are stored.
            Assert.DoesNotContain(After(start, "show C").Concat(After(start, "show M")), l => l.Contains("cfcg_"));
            string[] c = After(start, "show C", 1), m = After(start, "show M", 1);
            Assert.Contains("  owner: Ann", c);
            Assert.Contains(c, l => l.StartsWith("  cfcg_groups = ~"));
            Assert.Contains("  cfcg_keep1 = 1", c);
            Assert.Contains(m, l => l.StartsWith("  cfcg_groups = ~"));
            Assert.Contains("  cfcg_autofill = 1", m);
            Assert.Contains("  cfcg_order = 5", m);
        }

        [Fact]
        public void ARenameIsKeptWithTheCharacterUntilItReachesTheChest()
        {
            var start = new Start();
            start.Run("peers-rename.txt");
            Assert.Contains("  cfcg_groups = Metal", After(start, "show C"));
            Assert.Contains("  cfcg_groups = Ore", After(start, "show B"));
            // C already carries the new name, while B still has the old one. The pending rename is
            // saved in Ann's character file as old>new.
            Assert.Contains("PendingRenames=Ore>Metal", File.ReadAllText(Path.Combine(start.Dir, "characters", "Ann.txt")));
            // The second script reuses the same Start, so it reads the saved rename and applies it
            // to B.
            start.Run("peers-rename-later.txt");
            Assert.Contains("  cfcg_groups = Metal", After(start, "show B"));
        }

        [Fact]
        public void SharingGoesBothWaysAndASharedChestIsUsed()
        {
            var start = new Start();
            start.Run("peers-share.txt");
            // The fragments pick routed Shares calls naming Ann, a "~" id and group G. There must
            // be two of them, and the second appears in the output after "wait 61".
            string[] sent = start.Lines("-> Bob's game: routed cfcg_Shares(", "|Ann|~", "=G\")");
            Assert.Equal(2, sent.Length);
            Assert.Contains(sent[1], After(start, "wait 61"));
            Assert.Contains("Message: Bob shared H with you", After(start, "remote Bob shares ~b0b0b0b0=H"));
            Assert.Contains(After(start, "screen"), l => l.EndsWith("[label] from Bob"));
            // The transfer names the shared group in brackets after the chest.
            Assert.Single(start.Lines("[Transfer] 6x Wood from BC [H]"));
        }

        [Fact]
        public void ASharesCallClaimingAPlayerTheSenderDoesNotOwnIsIgnored()
        {
            var start = new Start();
            // The inline script has Bob send a list claiming to be from Carl, then Carl send the
            // same list himself.
            start.Run(text: "player Ann at 0 0\nplayer Bob at 3 0\nplayer Carl at 6 0\n"
                            + "remote Bob shares as Carl ~cccccccc=C\nremote Carl shares ~cccccccc=C\n");
            // Only the claimed list is dropped. Carl's own list is accepted once, and its message
            // follows his own command, not Bob's.
            Assert.Single(start.Lines("[Sharing] Ignored a group list that claimed to be from Carl"));
            Assert.Single(start.Lines("Message: Carl shared C with you"));
            Assert.Contains("Message: Carl shared C with you", After(start, "remote Carl shares ~cccccccc=C"));
        }
    }
}
