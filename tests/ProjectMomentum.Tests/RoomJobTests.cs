/*
 * Checks the fighting room in the driven client, with bob as a second account driven through
 * ApiClient. EnterRoomAsAliceWithBobOnline logs alice in and opens bob's event stream before she
 * clicks Fighting room. Bob's room entries, chat and departures go through BobCalls, which blocks
 * on a fresh Runner until the server answers. The tests then check the player list, role buttons,
 * chat, battle start and leaving from both sides, alice's screen and bob's collected events.
 */
using System.Collections.Generic;
using System.Linq;
using ProjectMomentum.Client;
using Xunit;

namespace ProjectMomentum.Tests
{
    public class RoomJobTests : ClientSession
    {
        private ApiClient bob;
        private readonly List<ServerEvent> bobEvents = new List<ServerEvent>();

        private void EnterRoomAsAliceWithBobOnline()
        {
            CreateAccount("alice", "secret1");
            bob = CreateAccount("bob", "secret1");
            BootOnLocalhost();
            LogInPastReleaseNotes("alice");
            bob.OpenEventStream(bobEvents.Add, _ => { });
            Player.Click("Fighting room");
        }

        private ApiResult BobCalls(System.Func<System.Action<ApiResult>, System.Collections.IEnumerator> call)
        {
            ApiResult result = null;
            Runner.Create().Run(call(r => result = r), () => result != null);
            return result;
        }

        [Fact]
        public void EnteringTheRoomListsThePlayersOnline()
        {
            EnterRoomAsAliceWithBobOnline();

            Assert.True(Player.WaitForText("Room - alice"));
            // Bob has an open event stream but has not entered the room, yet the count includes
            // him.
            Assert.True(Player.WaitForText("2 player(s) online"));
        }

        [Fact]
        public void ALoginWhileAlreadyInTheRoomLandsInTheRoomAndQuitGameEndsThePlayer()
        {
            bob = CreateAccount("bob", "secret1");
            // Bob is put in the room through ApiClient before he logs in on the client, so the
            // login finds him already there.
            BobCalls(bob.EnterRoom);
            BootOnLocalhost();
            LogIn("bob", "secret1");

            Assert.True(Player.WaitForText("Room - bob"));
            Player.Click("Quit game");
            Assert.True(UnityEngine.World.QuitRequested);
        }

        [Fact]
        public void PlayersAppearAndGoLiveAndASelectedPlayerEnablesTheRoles()
        {
            EnterRoomAsAliceWithBobOnline();
            Assert.True(Player.WaitForText("player(s) online"));
            // Attack stays disabled while no player row is selected.
            Assert.False(Player.Find("Attack", "button").Enabled);

            BobCalls(bob.EnterRoom);
            Assert.True(Player.WaitUntil(() => Player.Find("bob", "button") != null));
            Player.Click("bob");
            Assert.True(Player.Find("Attack", "button").Enabled && Player.Find("Defend", "button").Enabled);
            BobCalls(bob.LeaveRoom);

            // Once bob leaves, his row disappears and the selection goes with it, disabling Attack
            // again.
            Assert.True(Player.WaitUntil(() => Player.Find("bob", "button") == null));
            Assert.False(Player.Find("Attack", "button").Enabled);
        }

        [Fact]
        public void ChatSendsTheTrimmedLineToEveryoneInTheRoomAndNothingWhenEmpty()
        {
            EnterRoomAsAliceWithBobOnline();
            Assert.True(Player.WaitForText("Room - alice"));
            BobCalls(bob.EnterRoom);
            // A message of only spaces sends nothing. Enter, not the Send button, then sends the
            // padded line trimmed.
            Player.Type("Message", "   ");
            Player.Click("Send");
            Player.Click("Message");
            Player.Type("Message", "  good luck  ");
            Player.Press("enter");

            Assert.True(Player.WaitForText("alice: good luck"));
            BobCalls(done => bob.SendChat("you too", done));
            Assert.True(Player.WaitForText("bob: you too"));
            // Bob's stream must hold exactly the two real lines, in order, which shows the blank
            // send produced no room_chat event.
            Assert.Equal(new[] { "good luck", "you too" }, bobEvents.Where(e => e.type == "room_chat").Select(e => e.chat.message));
        }

        [Fact]
        public void AttackingASelectedPlayerStartsTheBattleForBoth()
        {
            EnterRoomAsAliceWithBobOnline();
            Assert.True(Player.WaitForText("player(s) online"));
            BobCalls(bob.EnterRoom);
            Assert.True(Player.WaitUntil(() => Player.Find("bob", "button") != null));
            Player.Click("bob");
            Player.Click("Attack");

            Assert.True(Player.WaitForText("Choose a book to open."));
            Assert.Contains("BattleView is missing or incomplete; using the runtime battle UI fallback.", UnityEngine.Debug.Lines);
            // Bob learns of the battle from a battle_started event that names alice, the attacker,
            // as player1.
            Assert.True(Player.WaitUntil(() => bobEvents.Any(e => e.type == "battle_started" && e.battle.player1.username == "alice")));
        }

        [Fact]
        public void LeavingTheRoomReturnsToTheMainMenuAndOthersSeeTheRowGo()
        {
            EnterRoomAsAliceWithBobOnline();
            Assert.True(Player.WaitForText("Room - alice"));
            BobCalls(bob.EnterRoom);
            Player.Wait(0.2f);
            Player.Click("Main menu");

            Assert.True(Player.WaitForText("MAIN MENU - ALICE"));
            Assert.True(Player.WaitUntil(() => bobEvents.Any(e => e.type == "user_left" && e.user.username == "alice")));
        }
    }
}
