/*
 * Runs the audit-bob script through a Start host and checks the [Audit] lines it prints for Bob's
 * game taking from or adding to C, M and K, with amount, item, position and Bob's distance. A
 * second run turns LogOtherPlayers off first and requires no [Audit] lines and otherwise identical
 * output.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Issue 4: [Audit] lines for what other players' games do to the things this player built.</summary>
    public class AuditTests
    {
        const string Script = "audit-bob.txt";

        /// <summary>
        /// Each line is cut to begin at "[Audit]", so whatever is printed before the tag on that
        /// line plays no part in the comparison.
        /// </summary>
        static string[] Audit(Start start) => start.Lines("[Audit]").Select(l => l.Substring(l.IndexOf("[Audit]"))).ToArray();

        [Fact]
        public void OneLinePerChangeByBobsGameWithWhatWhereAndHowFarAndNoneForAnnsOwn()
        {
            var start = new Start();
            start.Run(Script);
            Assert.Equal(new[]
            {
                "[Audit] Bob's game took 4x Wood from C at (2, 0); Bob was 4.1 m away",
                "[Audit] Bob's game added 2x CopperOre to M at (0, 2); Bob was 3.6 m away",
                "[Audit] Bob's game added 1x Coal to M at (0, 2); Bob was 3.6 m away",
                "[Audit] Bob's game added 1x RawMeat to K at (-2, 0); Bob was 6.4 m away",
                "[Audit] Bob's game took 1x CookedMeat from K at (-2, 0); Bob was 6.4 m away",
            }, Audit(start));
        }

        [Fact]
        public void OffWritesNoLineAndTheGameGoesTheSameEitherWay()
        {
            var on = new Start();
            on.Run(Script);
            var off = new Start();
            // The set command goes ahead of the script's own text, so the switch is off before any
            // script line runs.
            off.Run(text: "set 7 - Logs/LogOtherPlayers false\n" + File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "scripts", Script)));
            Assert.Empty(Audit(off));
            // Game drops everything before the first "> player" line, so the extra set command's
            // echo and output do not make the two runs differ.
            Assert.Equal(Game(on), Game(off));
        }

        /// <summary>Everything printed from the first player on, but the [Audit] lines.</summary>
        static string[] Game(Start start) =>
            start.Out.Split('\n').SkipWhile(l => !l.StartsWith("> player")).Where(l => !l.Contains("[Audit]")).ToArray();
    }
}
