using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>Issue 12: settings moved from old section names, and keeping the log between sessions.</summary>
    public class SettingsTests
    {
        /// <summary>The text of "Key = value" under [section] in a .cfg file, or null.</summary>
        static string Value(string file, string section, string key)
        {
            string current = null;
            foreach (string line in File.ReadAllLines(file).Select(l => l.Trim()))
            {
                if (line.StartsWith("[")) current = line.Trim('[', ']');
                else if (current == section && line.StartsWith(key + " =")) return line.Substring(key.Length + 2).Trim();
            }
            return null;
        }

        [Fact]
        public void MovedSettingsAreCarriedOverAndAnUntouchedFileIsNotRewritten()
        {
            var start = new Start();
            Directory.CreateDirectory(Path.GetDirectoryName(start.Cfg));
            File.WriteAllText(start.Cfg,
                "[6 - Safety]\nLogTransfers = false\n\n[7 - Ground pickup]\nEnabled = true\n\n" +
                "[6 - Ground pickup]\nOnlyChestsInAGroup = false\n");
            string out1 = start.Run("moved-ground-pickup.txt");

            Assert.Equal("false", Value(start.Cfg, "7 - Logs", "LogTransfers"));
            Assert.Equal("true", Value(start.Cfg, "6 - Ground pickup", "Enabled"));
            string cfg = File.ReadAllText(start.Cfg);
            Assert.DoesNotContain("[6 - Safety]", cfg);
            Assert.DoesNotContain("[7 - Ground pickup]", cfg);
            // Ground pickup runs: the 7 Wood on the ground went into the chest holding one; with
            // LogTransfers carried over as false, it logs no [Ground] line.
            Assert.Single(start.Lines("items:", "Wood 8"));
            Assert.Empty(start.Lines("[Ground]"));

            // Nothing left to move: the second start leaves the file as it is, byte for byte.
            byte[] before = File.ReadAllBytes(start.Cfg);
            var written = File.GetLastWriteTimeUtc(start.Cfg);
            start.Run(text: "");
            Assert.Equal(before, File.ReadAllBytes(start.Cfg));
            Assert.Equal(written, File.GetLastWriteTimeUtc(start.Cfg));
        }

        [Fact]
        public void KeepLogSetsAppendLogAndTheLogIsKept()
        {
            var start = new Start();
            string core = Path.Combine(start.Dir, "BepInEx", "config", "BepInEx.cfg");
            int Sessions() => Regex.Matches(File.ReadAllText(start.Log), @"Craft From Container Groups 0\.11\.0 loaded").Count;
            const string Kept = "Log will be kept between sessions (from next launch)";

            // On by default: the first start turns AppendLog on, so the next start appends.
            start.Run(text: "");
            Assert.Single(start.Lines(Kept));
            Assert.Equal("true", Value(core, "Logging.Disk", "AppendLog"));
            Assert.Equal(1, Sessions());
            start.Run(text: "");
            Assert.Empty(start.Lines("Log will"));
            Assert.Equal(2, Sessions());

            // Off in the .cfg: the start leaves AppendLog as it is.
            File.WriteAllText(start.Cfg, File.ReadAllText(start.Cfg)
                .Replace("KeepLogBetweenSessions = true", "KeepLogBetweenSessions = false"));
            start.Run(text: "");
            Assert.Empty(start.Lines("Log will"));
            Assert.Equal("true", Value(core, "Logging.Disk", "AppendLog"));
            Assert.Equal(3, Sessions());

            // Changed while the game runs: either value is written through.
            start.Run(text: "set 7 - Logs/KeepLogBetweenSessions true\nset 7 - Logs/KeepLogBetweenSessions false\n");
            Assert.Single(start.Lines("Log will start fresh each session (from next launch)"));
            Assert.Equal("false", Value(core, "Logging.Disk", "AppendLog"));
            Assert.Equal(4, Sessions());
            start.Run(text: "set 7 - Logs/KeepLogBetweenSessions true\n");
            Assert.Single(start.Lines(Kept));
            Assert.Equal("true", Value(core, "Logging.Disk", "AppendLog"));
            // AppendLog was off when this start began: the log started afresh.
            Assert.Equal(1, Sessions());
        }
    }
}
