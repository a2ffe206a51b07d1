/*
 * Runs an empty script to check that the plug-in loads with every patch applied and writes its
 * settings file. A second run then checks that the file is left byte-for-byte the same.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsWithEveryPatchAndWritesItsSettingsOnce()
        {
            var start = new Start();
            string out1 = start.Run(text: "");
            // The load line must carry the version and a date and time down to minutes.
            Assert.Matches(new Regex(@"Craft From Container Groups 0\.11\.0 loaded, \d{4}-\d\d-\d\d \d\d:\d\d"), out1);
            Assert.DoesNotContain("not found in this game version", out1);
            Assert.DoesNotContain("Could not patch", out1);
            string cfg = File.ReadAllText(start.Cfg);
            foreach (string section in new[] { "1 - General", "2 - Groups", "3 - Features", "4 - Menu", "5 - Display",
                         "6 - Ground pickup", "7 - Logs", "8 - Mod compatibility" })
                Assert.Contains("[" + section + "]", cfg);
            Assert.Contains("Range = 20", cfg);
            Assert.Contains("MenuKey = G", cfg);

            // Comparing raw bytes before and after the second run catches any rewrite of the file,
            // even one that changes nothing visible.
            byte[] before = File.ReadAllBytes(start.Cfg);
            start.Run(text: "");
            Assert.Equal(before, File.ReadAllBytes(start.Cfg));
        }
    }
}
