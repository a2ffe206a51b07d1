/*
 * One Start runs three scripts in turn, and each check reads only the latest run's output: after
 * ann1 one "Hid Stone" line; after ann2 the new chest's view, a hidden entry from Bob and a Show
 * button; after ben no groups, Iron or Stone.
 */
using Xunit;

namespace Tests
{
    public class CharacterTests
    {
        [Fact]
        public void GroupsDefaultsAndHiddenAreKeptWithTheCharacter()
        {
            var start = new Start();
            start.Run("character-ann1.txt");
            Assert.Single(start.Lines("Hid Stone"));

            start.Run("character-ann2.txt");
            // The chest built now is in the default group, and the menu on it shows Iron.
            string chestView = start.Out.Substring(0, start.Out.IndexOf("Your groups"));
            Assert.Contains("Chest · in 1 group", chestView);
            Assert.Contains("[button] Iron", chestView);
            Assert.Single(start.Lines("[label] from Bob · hidden"));
            Assert.Single(start.Lines("[button] Show"));

            start.Run("character-ben.txt");
            // "[button] Iron" was found after ann2, so this empty check only holds because Lines
            // reads the ben run's output alone.
            Assert.Single(start.Lines("in 0 groups"));
            Assert.Empty(start.Lines("Iron"));
            Assert.Empty(start.Lines("Stone"));
        }
    }
}
