/*
 * Gives battle tests a second player: bob is a real account driven through ApiClient, and the
 * server events pushed to him collect in BobEvents, while alice plays in the driven client.
 * BobCall runs one ApiClient coroutine to its answer. StartBattleWithOpenBooks walks both players
 * from the room into a battle with books opened. BobState and BobId read bob's view of that battle
 * back out of the collected events. Grid and ClickCell turn a cell number on the left or right hex
 * grid into a click.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ProjectMomentum.Client;
using UnityEngine;
using Xunit;

namespace ProjectMomentum.Tests
{
    /// <summary>
    /// Alice plays in the Player; bob is the opponent, driven through ApiClient with his own
    /// event stream.
    /// </summary>
    public abstract class BattleSession : ClientSession
    {
        protected ApiClient Bob;
        protected readonly List<ServerEvent> BobEvents = new List<ServerEvent>();

        /// <summary>
        /// Blocks until the callback delivers a non-null result. Runner.Run fails the test if that
        /// takes longer than its ten-second default, so a callback that never fires cannot hang the
        /// run.
        /// </summary>
        protected T BobCall<T>(Func<Action<T>, IEnumerator> call) where T : ApiResult
        {
            T result = null;
            Runner.Create().Run(call(r => result = r), () => result != null);
            return result;
        }

        /// <summary>
        /// Prefers the newest event carrying a battleState, then falls back to the state inside the
        /// newest battle event. It is null until bob has received either one.
        /// </summary>
        protected BattleStateDto BobState => BobEvents.LastOrDefault(e => e.battleState != null)?.battleState
            ?? BobEvents.LastOrDefault(e => e.battle?.state != null)?.battle.state;

        /// <summary>Alice attacks bob from the room; both open their first book.</summary>
        protected void StartBattleWithOpenBooks(Action<ApiClient> prepareAlice = null, string aliceBook = "Tome of Valor")
        {
            var alice = CreateAccount("alice", "secret1");
            prepareAlice?.Invoke(alice);
            Bob = CreateAccount("bob", "secret1");
            Bob.OpenEventStream(BobEvents.Add, _ => { });
            BobCall<ApiResult>(Bob.EnterRoom);
            BootOnLocalhost();
            LogInPastReleaseNotes("alice");
            Player.Click("Fighting room");
            Assert.True(Player.WaitUntil(() => Player.Find("bob", "button") != null));
            Player.Click("bob");
            Player.Click("Attack");
            Assert.True(Player.WaitForText("Choose a book to open."));
            Player.Click(aliceBook);
            Assert.True(Player.WaitForText("Waiting for opponent..."));
            var books = BobCall<BooksResult>(Bob.GetBooks);
            BobCall<BattleBookSelectionResult>(done => Bob.SelectBattleBook(books.Books.books[0].id, done));
            Assert.True(Player.WaitForText("Books opened."));
        }

        protected HexBattleGrid Grid(bool right) =>
            UnityEngine.Object.FindObjectsByType<HexBattleGrid>(FindObjectsInactive.Exclude).Single(g => g.Mirror == right);

        protected void ClickCell(bool rightGrid, int cell)
        {
            var grid = Grid(rightGrid);
            Player.ClickAt(grid.gameObject, grid.GetCellCenter(cell) - grid.rectTransform.rect.center);
        }

        protected void WaitForLog(string words) => Assert.True(Player.WaitUntil(() => Player.HasText(words)), "No log line: " + words);

        protected string BobSpellbookTurn()
        {
            Assert.True(Player.WaitUntil(() => BobState?.activeOwnerId == BobId));
            return BobState.activeUnitId;
        }

        protected string BobId => BobEvents.First(e => e.battle != null).battle.player2.id;
    }
}
