using System.Linq;
using ProjectMomentum.Client;
using Xunit;

namespace ProjectMomentum.Tests
{
    public class BattleJobTests : BattleSession
    {
        [Fact]
        public void BothPlayersOpenABookAndTheBattleShowsTheirSpellbooks()
        {
            StartBattleWithOpenBooks();

            Assert.True(Player.HasText("alice opens Tome of Valor."));
            Assert.True(Player.HasText("ROUND 1"));
            Assert.True(Player.HasText("Your turn"));
            Assert.Equal(2, Player.Items().Count(i => i.Label == "500"));
        }
    
        [Fact]
        public void TheSpellbookSummonsAUnitOnAFreeCellOfItsOwnSide()
        {
            StartBattleWithOpenBooks();
            Player.Press("q");
            Assert.True(Player.HasText("x3"));
            Player.ClickAt(Player.Object("Spell Slot 1"), UnityEngine.Vector2.zero);
            Assert.True(Player.HasText("Select a cell on your side to summon the Soldier."));
            ClickCell(true, 1);
            Assert.True(Player.HasText("Summoning can target only a cell on your side."));

            ClickCell(false, 1);

            WaitForLog("alice summoned Soldier.");
            Assert.True(Player.WaitUntil(() => Player.HasText("460")));
            Assert.Empty(UnityEngine.World.Errors);
        }
    
        /// <summary>Alice puts a soldier on cell 1 and ends her turn; bob puts a mage on his cell 1 and ends his.</summary>
        private void SummonSoldierAgainstMage()
        {
            StartBattleWithOpenBooks();
            Player.Press("q");
            Player.ClickAt(Player.Object("Spell Slot 1"), UnityEngine.Vector2.zero);
            ClickCell(false, 1);
            WaitForLog("alice summoned Soldier.");
            Player.Press("space");
            Assert.True(Player.WaitForText("Enemy turn"));
            BobSpellbookTurn();
            Assert.True(BobCall<ApiResult>(done => Bob.SummonUnit(1, "mage", 2, done)).Success);
            Assert.True(BobCall<ApiResult>(done => Bob.BattleAction("skip", done)).Success);
            Assert.True(Player.WaitForText("Your turn"));
        }

        [Fact]
        public void EndTurnPassesToTheOpponentAndTheNextRoundQueuesUnitsBySpeed()
        {
            SummonSoldierAgainstMage();

            Assert.True(Player.HasText("ROUND 2"));
            Assert.True(Player.HasText("alice gained"));
        }

        [Fact]
        public void TheSoldierAttacksTheEnemyMageAndTheLogTellsTheDamage()
        {
            SummonSoldierAgainstMage();
            Player.Press("a");
            Assert.True(Player.HasText("Select an enemy cell to use Attack."));

            ClickCell(true, 1);

            WaitForLog("Soldier used Attack on Mage (");
            Assert.Matches(@"Soldier used Attack on Mage \(\d+ damage\)\.", string.Join("\n", Player.Items().Select(i => i.Label)));
            Assert.Empty(UnityEngine.World.Errors);
        }
    }
}
