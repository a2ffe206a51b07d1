using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class VisualsTests
    {
        [Fact]
        public void MarkersAndLinksFollowTheGroups()
        {
            var start = new Start();
            start.Run("visuals.txt");
            string[] shown = start.Out.Split("> objects").Skip(1).Select(s => s.Split("\n> ")[0]).ToArray();

            string Ball(string block, string at) => Regex.Match(block, @"CFCG_Ball at \(" + at + @"\) (RGBA.*)").Groups[1].Value;
            // One ball per group over each grouped thing in range, in its group's colour; none far away.
            Assert.Equal(3, Regex.Matches(shown[0], "CFCG_Ball").Count);
            Assert.Equal(Ball(shown[0], "4.00, 1.25, 0.00"), Ball(shown[0], "2.00, 1.25, 2.00"));
            Assert.NotEqual(Ball(shown[0], "4.00, 1.25, 0.00"), Ball(shown[0], "6.00, 1.25, 0.00"));
            Assert.DoesNotContain("(40.00", shown[0]);
            // A line from the station to the chest that shares its group, none to the other.
            Assert.Contains("line (4.00, 0.50, 0.00) -> (2.00, 0.80, 2.00)", shown[0]);
            Assert.DoesNotContain("line (6.00", shown[0]);

            // Within half a second of D joining Iron: two balls over D and a line to it.
            Assert.Equal(4, Regex.Matches(shown[1], "CFCG_Ball").Count);
            Assert.Contains("line (6.00, 0.50, 0.00) -> (2.00, 0.80, 2.00)", shown[1]);
        }
    }
}
