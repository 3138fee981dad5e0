/*
 * Checks the book setup screen through the driven client: alice is registered, logged in and taken
 * to book setup, then the tests read the slot labels and build and save a new book in the
 * constructor.
 */
using System.Linq;
using ProjectMomentum.Client;
using Xunit;

namespace ProjectMomentum.Tests
{
    public class BookJobTests : ClientSession
    {
        private void OpenBookSetup()
        {
            CreateAccount("alice", "secret1");
            BootOnLocalhost();
            LogInPastReleaseNotes("alice");
            Player.Click("Book setup");
            Assert.True(Player.WaitUntil(() => Player.Find("Empty slot", "button") != null));
        }

        [Fact]
        public void BookSetupShowsTheThreeSlotsWithTheFirstBooksLevelOneUnits()
        {
            OpenBookSetup();

            // Book buttons split the name and each unit across lines. Replacing the newlines with
            // spaces lets one string check the whole label.
            Assert.Equal("Tome of Valor 3 Soldier 3 Mage 3 Priestess 3 Archer 3 Armored Soldier", Player.Find("Tome of Valor", "button").Label.Replace("\n", " "));
            // The other two of the three slots are empty, each labelled with a plus above Empty
            // slot.
            Assert.Equal(2, Player.Items().Count(i => i.Label == "+\nEmpty slot"));
            Player.Click("Back");
            Assert.True(Player.HasText("MAIN MENU - ALICE"));
        }

        [Fact]
        public void TheConstructorBuildsAndSavesANewBookWithinTheRules()
        {
            OpenBookSetup();
            Player.Click("Empty slot");
            Assert.True(Player.HasText("NEW BOOK"));
            Assert.True(Player.HasText("Upgrade costs"));
            Player.Click("Add unit");
            Player.Click("Archer  v");
            Assert.Null(Player.Find("Skeleton", "button"));
            Player.Click("Necromancer");
            // Picking the Necromancer gives one unit and nineteen more clicks bring it to 20 of
            // 20. The next + is refused with the level-full message.
            for (int i = 0; i < 19; i++) Player.Click("+");
            Assert.True(Player.HasText("20 / 20"));
            Player.Click("+");
            Assert.True(Player.HasText("Level 1 is full."));
            Player.Type("Book name", "Dark Pages");

            Player.Click("Save");

            Assert.True(Player.WaitUntil(() => Player.Find("Dark Pages", "button") != null));
            Assert.Equal("Dark Pages 20 Necromancer", Player.Find("Dark Pages", "button").Label.Replace("\n", " "));
            Player.Click("Dark Pages");
            Assert.True(Player.HasText("DARK PAGES") && Player.HasText("20 / 20"));
            Player.Click(">");
            Assert.True(Player.HasText("Grimoire of Bones"));
        }
    }
}
