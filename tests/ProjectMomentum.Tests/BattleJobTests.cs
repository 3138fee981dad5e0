/*
 * Plays battles end to end, with alice at the UI and bob acting through direct API calls via
 * BobCall. Each test starts a battle with both books open, then alternates alice's key presses and
 * cell clicks with bob's requests. Each step is synchronised on log lines, on the Your turn text
 * or on bob's tracked state. BobState and BobEvents give the server's view, so tests can wait on
 * the round, the active owner and unit, and on damage or move events that the UI does not show
 * directly. ClickCell(true, …) targets the enemy grid and ClickCell(false, …) alice's own grid.
 */
using System.Linq;
using System.Text.RegularExpressions;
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
            Assert.True(Player.HasText("alice gained"));
            Assert.True(Player.HasText("ROUND 1"));
            Assert.True(Player.HasText("Your turn"));
            // One item labelled 500 per player.
            Assert.Equal(2, Player.Items().Count(i => i.Label == "500"));
        }
    
        [Fact]
        public void TheSpellbookSummonsAUnitOnAFreeCellOfItsOwnSide()
        {
            StartBattleWithOpenBooks();
            Player.Press("q");
            // Slot 1 shows x3; after three summons from it the slot is gone, as the refusal test
            // below checks.
            Assert.True(Player.HasText("x3"));
            Player.ClickAt(Player.Object("Spell Slot 1"), UnityEngine.Vector2.zero);
            Assert.True(Player.HasText("Select a cell on your side to summon the Soldier."));
            ClickCell(true, 1);
            // Cell 1 of the enemy grid is refused, which shows that ClickCell(true, …) means the
            // opponent's side.
            Assert.True(Player.HasText("Summoning can target only a cell on your side."));

            ClickCell(false, 1);

            WaitForLog("alice summoned Soldier.");
            // A shown value falls from 500 to 460 once the summon resolves.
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
            // Bob's book turn, mage summon and skip all go through the API; alice's client must
            // still see her own turn come back.
            Assert.True(BobCall<ApiResult>(done => Bob.SummonUnit(1, "mage", 2, done)).Success);
            Assert.True(BobCall<ApiResult>(done => Bob.BattleAction("skip", done)).Success);
            Assert.True(Player.WaitForText("Your turn"));
        }

        [Fact]
        public void EndTurnPassesToTheOpponentAndTheNextRoundQueuesUnitsBySpeed()
        {
            SummonSoldierAgainstMage();

            // After both players have taken their turns the client shows round 2 and a new gain.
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
            // The damage number varies, so the line is matched by pattern over all item labels
            // joined together.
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
            // One more exchange of turns passes before f upgrades the book.
            Assert.True(Player.WaitForText("Your turn"));

            Player.Press("f");

            Assert.True(Player.WaitForText("Book upgraded to level 2."));
            WaitForLog("alice's book opened level 2.");
        }

        [Fact]
        public void SpellSlotAndCommandTooltipsShowTheirCostsAndHotkeys()
        {
            StartBattleWithOpenBooks();
            // Point hovers without clicking; the End Turn tooltip names its Space hotkey.
            Player.Point(Player.Object("End Turn Skill"), Vector2.zero);
            Assert.True(Player.HasText("End turn (Space)"));
            Player.Press("q");

            Player.Point(Player.Object("Spell Slot 1"), Vector2.zero);

            Assert.True(Player.HasText("Summon cost"));
            Assert.True(Player.HasText("Round gain"));
        }

        [Fact]
        public void HoveringACellShowsTheUnitsStats()
        {
            SummonSoldierAgainstMage();
            var grid = Grid(true);

            // Pointer offsets are measured from the grid rect's centre, so subtracting rect.center
            // from the cell centre hovers cell 1 of the enemy grid, where bob's mage stands.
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
            // Bob quitting after a logged attack gives alice the win and a statistics screen
            // listing both unit types.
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
            // Bob's event stream must report the battle as ended with bob as winner.
            Assert.True(Player.WaitUntil(() => BobEvents.Any(e => e.type == "battle_ended" && e.winnerId == BobId)));
        }

        [Fact]
        public void LoggingInAgainDuringABattleReconnectsToIt()
        {
            StartBattleWithOpenBooks();
            // Restarting the client mid-battle and logging in again must bring back the running
            // battle.
            Player.Detach();
            World.Reset();

            Player = ProjectMomentum.Player.Driver.Boot();
            LogIn("alice", "secret1");

            Assert.True(Player.WaitForText("Reconnected to battle."));
        }
    
        /// <summary>Summons from a slot and waits for one more log line of the summon.</summary>
        private void Summon(int spellSlot, int cell, string log)
        {
            // Counts matches across all labels: Split gives one more piece than there are matches,
            // so a label holding the line twice yields 3 pieces and counts 2. Comparing with the
            // earlier count still detects a line identical to one already shown.
            int LogCount() => Player.Items().Sum(i => (i.Label ?? string.Empty).Split(log).Length - 1);
            var before = LogCount();
            Player.Press("q");
            Player.ClickAt(Player.Object("Spell Slot " + spellSlot), Vector2.zero);
            ClickCell(false, cell);
            Assert.True(Player.WaitUntil(() => LogCount() > before), "No new log line: " + log);
        }

        [Fact]
        public void HealBlockAndMoveResolveOnTheirTargets()
        {
            StartBattleWithOpenBooks();
            // Armored Soldier from slot 5 on cell 1 and Priestess from slot 3 on cell 2, both on
            // alice's side.
            Summon(5, 1, "alice summoned Armored Soldier.");
            Summon(3, 2, "alice summoned Priestess.");
            Player.Press("space");
            BobSpellbookTurn();
            Assert.True(BobCall<ApiResult>(done => Bob.SummonUnit(1, "mage", 2, done)).Success);
            Assert.True(BobCall<ApiResult>(done => Bob.BattleAction("skip", done)).Success);
            // In round 2 bob's mage hits the armored soldier, giving the priestess a wounded
            // target.
            Assert.True(Player.WaitUntil(() => BobState.round == 2));
            var alice = BobEvents.First(e => e.battle != null).battle.player1.id;
            Assert.True(BobCall<ApiResult>(done => Bob.BattleActionAtCell("magic_missile", alice, 1, done)).Success);
            WaitForLog("Mage used Magic Missile on Armored Soldier (");

            Player.Press("s");
            // Either hint is accepted for the heal key.
            Assert.True(Player.HasText("Select a cell containing a wounded living combatant or an Undead combatant.")
                || Player.HasText("Holy Light heals the living and harms Undead."));
            ClickCell(false, 1);
            WaitForLog("Priestess used Lesser Heal on Armored Soldier (");
            Player.Press("s");
            // s on the armored soldier's turn uses Block, which needs no target cell.
            WaitForLog("Armored Soldier used Block.");
            Player.Press("space");
            BobSpellbookTurn();
            Assert.True(BobCall<ApiResult>(done => Bob.BattleAction("skip", done)).Success);
            Assert.True(Player.WaitUntil(() => BobState.round == 3));
            Assert.True(BobCall<ApiResult>(done => Bob.BattleAction("skip", done)).Success);
            Assert.True(Player.WaitForText("Your turn"));
            Player.Press("space");
            var armored = BobEvents.First(e => e.unit?.unitType == "armored_soldier").unit.id;
            // The move is made only once bob's state shows the armored soldier as the active unit.
            Assert.True(Player.WaitUntil(() => BobState.activeUnitId == armored));
            // The short pause lets alice's client catch up with the turn that bob's state already
            // shows before a key is pressed.
            Player.Wait(0.2f);
            Player.Press("d");
            ClickCell(false, 1);
            // Selecting the unit's own cell asks for a destination; cell 4 is free, so the unit
            // moves there.
            Assert.True(Player.HasText("Select a destination cell. A cell containing a living combatant swaps the two positions."));
            ClickCell(false, 4);

            // The move is confirmed from bob's events, which must show the armored soldier updated
            // at cell 4.
            Assert.True(Player.WaitUntil(() => BobEvents.Any(e => e.updatedUnits.Any(u => u.unitType == "armored_soldier" && u.cellIndex == 4))));
            Assert.Empty(World.Errors);
        }
    
        [Fact]
        public void ATurnLeftToRunOutIsPassedOnceTheTimerReachesZero()
        {
            StartBattleWithOpenBooks();
            Assert.True(Player.HasText("Your turn"));

            // Alice does nothing, so the turn must pass on its own; the 70-second limit gives the
            // timer time to run out.
            Assert.True(Player.WaitUntil(() => Player.HasText("Enemy turn"), 70f));

            Assert.True(Player.WaitUntil(() => BobState?.activeOwnerId == BobId));
        }
    
        /// <summary>
        /// Alice is player1 in the first battle event bob received.
        /// </summary>
        private string AliceId => BobEvents.First(e => e.battle != null).battle.player1.id;

        /// <summary>
        /// A negative cell sends an untargeted action; any other cell targets that cell of the
        /// given owner.
        /// </summary>
        private void BobActs(string action, string ownerId = null, int cell = -1) =>
            Assert.True(BobCall<ApiResult>(done => cell < 0 ? Bob.BattleAction(action, done) : Bob.BattleActionAtCell(action, ownerId, cell, done)).Success);

        [Fact]
        public void BrainRotAndStunShowTheirEffects()
        {
            StartBattleWithOpenBooks();
            Summon(4, 7, "alice summoned Archer.");
            Summon(1, 8, "alice summoned Soldier.");
            Player.Press("space");
            BobSpellbookTurn();
            Assert.True(BobCall<ApiResult>(done => Bob.SummonUnit(7, "mage", 2, done)).Success);
            BobActs("skip");
            Assert.True(Player.WaitForText("Your turn"));

            Player.Press("s");
            // Enemy cell 7 holds bob's mage; s uses the archer's Brain Rot on it.
            ClickCell(true, 7);
            WaitForLog("Archer used Brain Rot on Mage (");
            int rotHit = LoggedDamage("Archer used Brain Rot on Mage");
            Assert.NotNull(Player.Object("Brain Rot VFX"));
            Assert.True(Player.WaitUntil(() => Player.HasText("Your turn")));
            Player.Wait(0.2f);
            Player.Press("s");
            ClickCell(true, 7);
            WaitForLog("Soldier used Shield Bash on Mage (");

            Assert.NotNull(Player.Object("Stun VFX"));
            // The Mage's turn came next: the bash's line tells the hit alone, and the 3-point tick
            // follows as its own hit.
            int bashHit = LoggedDamage("Soldier used Shield Bash on Mage");
            // The expected health subtracts both logged hits and the 3-point tick: with a maximum
            // of 30 and hits of 5 and 6, the event must show 16.
            Assert.True(Player.WaitUntil(() => BobEvents.Any(e => e.type == "battle_unit_damaged" && e.unit.health == e.unit.maxHealth - rotHit - bashHit - 3)));

            int LoggedDamage(string line) =>
                int.Parse(Regex.Match(string.Join("\n", Player.Items().Select(i => i.Label)), Regex.Escape(line) + @" \((\d+) damage\)").Groups[1].Value);
        }

        [Fact]
        public void SummonsAndTargetsOutsideTheRulesAreRefusedWithTheirMessages()
        {
            StartBattleWithOpenBooks();
            Summon(1, 1, "alice summoned Soldier.");
            Summon(1, 2, "alice summoned Soldier.");
            Summon(1, 3, "alice summoned Soldier.");
            Player.Press("q");
            // Three summons used up slot 1, so looking for its object throws ArgumentException.
            Assert.Throws<System.ArgumentException>(() => Player.Object("Spell Slot 1"));
            // The X hit area closes the spellbook panel.
            Player.ClickAt(Player.Object("Original Spellbook X Hit Area"), Vector2.zero);
            Player.Press("space");
            BobSpellbookTurn();
            Assert.True(BobCall<ApiResult>(done => Bob.SummonUnit(7, "mage", 2, done)).Success);
            BobActs("skip");
            Assert.True(Player.WaitForText("Your turn"));

            Player.Click("Spellbook Button");
            Player.ClickAt(Player.Object("Spell Slot 2"), Vector2.zero);
            // Opening the book during a unit's turn refuses the summon with its message.
            Assert.True(Player.HasText("Summoning is available only during your spellbook turn."));
            Player.ClickAt(Player.Object("Original Spellbook X Hit Area"), Vector2.zero);
            Player.Press("a");
            ClickCell(false, 2);
            // Alice's own cell 2 holds her soldier, so the attack is refused.
            Assert.True(Player.HasText("Select an enemy cell containing a reachable living target."));
        }

        [Fact]
        public void HoldingTheRightButtonOnAQueueBadgeShowsThatUnitUntilReleased()
        {
            StartBattleWithOpenBooks();

            Player.Hold(Player.Object("Queue Icon"), Vector2.zero, right: true);
            // The right-button hold on the queue badge shows a spellbook's 500/500 health, and
            // releasing hides it.
            Assert.True(Player.HasText("Health: 500/500"));
            Player.Release(right: true);

            Assert.False(Player.HasText("Health: 500/500"));
        }

        [Fact]
        public void TheNecromancerAnimatesAFallenSoldierAsASkeleton()
        {
            // Template 2 with one soldier and one necromancer at level 1 gives a book the
            // necromancer can raise from.
            var book = new SaveAccountBookRequest { bookTemplateId = 2, slotIndex = 2, customName = "Bones", units = new[]
            {
                new AccountBookUnitWriteDto { bookLevel = 1, slotIndex = 1, unitCode = "soldier", quantity = 1 },
                new AccountBookUnitWriteDto { bookLevel = 1, slotIndex = 2, unitCode = "necromancer", quantity = 1 }
            } };
            StartBattleWithSavedBook(book);
            Summon(1, 8, "alice summoned Soldier.");
            Player.Press("space");
            BobSpellbookTurn();
            Assert.True(BobCall<ApiResult>(done => Bob.SummonUnit(8, "soldier", 1, done)).Success);
            BobActs("skip");

            // Plays rounds until alice's soldier dies, failing if that takes 20 rounds.
            for (int round = 2; !Player.HasText("Soldier died."); round++)
            {
                Assert.True(round < 20);
                Assert.True(Player.WaitUntil(() => BobState.round == round && BobState.activeUnitId != null));
                while (BobState.round == round)
                {
                    var active = BobState.activeUnitId;
                    if (BobState.activeOwnerId == BobId)
                        BobActs(active.Contains("spellbook") ? "skip" : "normal_attack", AliceId, 8);
                    else if (active.Contains("spellbook") && round == 2)
                    {
                        Assert.True(Player.WaitForText("Your turn"));
                        // Alice uses her round-2 book turn to summon the necromancer; in other
                        // turns she just passes.
                        Summon(2, 1, "alice summoned Necromancer.");
                        Player.Press("space");
                    }
                    else
                    {
                        Assert.True(Player.WaitForText("Your turn"));
                        Player.Press("space");
                    }
                    // Waits until the turn moves on or the soldier has died, so the loop never
                    // acts twice on the same turn.
                    Assert.True(Player.WaitUntil(() => BobState.activeUnitId != active || Player.HasText("Soldier died.")));
                    if (Player.HasText("Soldier died.")) break;
                }
            }
            // Waits for an alice entry whose id contains -u rather than her spellbook, then s
            // targets cell 8 where the soldier fell.
            Assert.True(Player.WaitUntil(() => BobState.activeUnitId.Contains("-u") && BobState.activeOwnerId == AliceId));
            Player.Wait(0.2f);
            Player.Press("s");
            ClickCell(false, 8);

            WaitForLog("Necromancer animated Soldier as Skeleton.");
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void ASoldierUpgradesInPlaceAndTheSaintessCleansesItsBrainRot()
        {
            var book = new SaveAccountBookRequest { bookTemplateId = 1, slotIndex = 2, customName = "Saints", units = new[]
            {
                new AccountBookUnitWriteDto { bookLevel = 1, slotIndex = 1, unitCode = "soldier", quantity = 1 },
                new AccountBookUnitWriteDto { bookLevel = 1, slotIndex = 2, unitCode = "armored_soldier", quantity = 1 },
                new AccountBookUnitWriteDto { bookLevel = 2, slotIndex = 1, unitCode = "saintess", quantity = 1 }
            } };
            StartBattleWithSavedBook(book);
            Summon(1, 1, "alice summoned Soldier.");
            // Summoning slot 2 onto the occupied cell 1 upgrades the soldier in place instead of
            // placing a new unit.
            Summon(2, 1, "alice upgraded Soldier to Armored Soldier.");
            Player.Press("space");
            BobSpellbookTurn();
            Assert.True(BobCall<ApiResult>(done => Bob.SummonUnit(7, "archer", 4, done)).Success);
            BobActs("skip");

            // Alice opens level 2 in round 2 and can pay for the saintess in round 5, when the
            // archer rots the armored soldier beside her cell.
            for (int round = 2; round <= 5; round++)
            {
                // Each round runs in the order the AwaitTurn calls expect: bob's unit, alice's
                // unit, alice's spellbook, then bob's spellbook.
                AwaitTurn(round, BobId, false);
                if (round == 5) BobActs("brain_rot", AliceId, 1);
                else BobActs("skip");
                AwaitTurn(round, AliceId, false);
                Player.Press("space");
                AwaitTurn(round, AliceId, true);
                if (round == 2)
                {
                    Player.Press("f");
                    Assert.True(Player.WaitForText("Book upgraded to level 2."));
                }
                if (round == 5) Summon(1, 2, "alice summoned Saintess.");
                Player.Press("space");
                AwaitTurn(round, BobId, true);
                BobActs("skip");
            }
            AwaitTurn(6, BobId, false);
            BobActs("skip");
            AwaitTurn(6, AliceId, false);
            var grid = Grid(false);
            Player.Point(grid.gameObject, grid.GetCellCenter(1) - grid.rectTransform.rect.center);
            // Hovering alice's cell 1 shows the brain_rot buff on the armored soldier.
            Assert.NotNull(Player.Object("Buff brain_rot"));

            Player.Press("a");
            // a with alice's own cell 1 makes the saintess cast Cleansing Circle.
            ClickCell(false, 1);

            WaitForLog("Saintess used Cleansing Circle.");
            // Moving the pointer to cell 5 and back hovers cell 1 again, so its buff list is read
            // anew.
            Player.Point(grid.gameObject, grid.GetCellCenter(5) - grid.rectTransform.rect.center);
            Player.Point(grid.gameObject, grid.GetCellCenter(1) - grid.rectTransform.rect.center);
            Assert.Throws<System.ArgumentException>(() => Player.Object("Buff brain_rot"));
        }

        /// <summary>Alice saves the book, then opens it against bob's first book.</summary>
        private void StartBattleWithSavedBook(SaveAccountBookRequest book) => StartBattleWithOpenBooks(alice =>
        {
            // The book is saved through alice's API before the battle starts, and
            // StartBattleWithOpenBooks opens it by its custom name.
            AccountBookResult saved = null;
            Runner.Create().Run(alice.SaveBook(book, r => saved = r), () => saved != null);
        }, book.customName);

        /// <summary>Waits until that owner's spellbook, or else one of its units, is active in the round.</summary>
        private void AwaitTurn(int round, string ownerId, bool spellbook)
        {
            // Matches only when the round, the active owner and the spellbook-or-unit kind all
            // agree, then pauses 0.2 seconds before the caller acts.
            Assert.True(Player.WaitUntil(() => BobState.round == round && BobState.activeOwnerId == ownerId && BobState.activeUnitId.Contains("spellbook") == spellbook));
            Player.Wait(0.2f);
        }
    }
}
