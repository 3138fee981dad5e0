using System.Linq;
using ProjectMomentum.Client;
using UnityEngine;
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
    
        [Fact]
        public void TheSpellbookUpgradesTheBookForAether()
        {
            SummonSoldierAgainstMage();
            Player.Press("space");
            Assert.True(Player.WaitForText("Enemy turn"));
            Assert.True(BobCall<ApiResult>(done => Bob.BattleAction("skip", done)).Success);
            Assert.True(Player.WaitForText("Your turn"));

            Player.Press("f");

            Assert.True(Player.WaitForText("Book upgraded to level 2."));
            WaitForLog("alice's book opened level 2.");
        }

        [Fact]
        public void HoveringACellShowsTheUnitsStats()
        {
            SummonSoldierAgainstMage();
            var grid = Grid(true);

            Player.Point(grid.gameObject, grid.GetCellCenter(1) - grid.rectTransform.rect.center);

            Assert.True(Player.HasText("Health: 30/30"));
        }

        [Fact]
        public void TheOpponentQuittingShowsVictoryWithStatisticsFromTheReplay()
        {
            SummonSoldierAgainstMage();
            Player.Press("a");
            ClickCell(true, 1);
            WaitForLog("Soldier used Attack on Mage (");
            Assert.True(BobCall<ApiResult>(Bob.QuitBattle).Success);

            Assert.True(Player.WaitForText("VICTORY"));
            Assert.True(Player.WaitForText("POSTCOMBAT STATISTICS"));
            Assert.NotNull(Player.Object("Unit Type soldier"));
            Assert.NotNull(Player.Object("Unit Type mage"));
            Player.Click("OK");
            Assert.True(Player.WaitForText("Room - alice"));
        }

        [Fact]
        public void QuittingGivesTheOpponentTheWinAndReturnsToTheRoom()
        {
            StartBattleWithOpenBooks();

            Player.Click("Quit");

            Assert.True(Player.WaitForText("Room - alice"));
            Assert.True(Player.WaitUntil(() => BobEvents.Any(e => e.type == "battle_ended" && e.winnerId == BobId)));
        }

        [Fact]
        public void LoggingInAgainDuringABattleReconnectsToIt()
        {
            StartBattleWithOpenBooks();
            Player.Detach();
            World.Reset();

            Player = ProjectMomentum.Player.Driver.Boot();
            LogIn("alice", "secret1");

            Assert.True(Player.WaitForText("Reconnected to battle."));
        }
    }
}
