/*
 * Checks the replay list and the replay viewer in the driven client. PlayFinishedBattle plays a
 * whole battle through two ApiClient accounts, so a finished battle won by alice exists.
 * OpenReplays logs alice in and walks from the room to the Replays screen. The tests also write
 * files into the local Replays folder to show how the list counts server rows, local rows and
 * unreadable files.
 */
using System.IO;
using System.Linq;
using ProjectMomentum.Client;
using UnityEngine;
using Xunit;

namespace ProjectMomentum.Tests
{
    public class ReplayJobTests : BattleSession
    {
        /// <summary>
        /// Alice and bob play a short battle through ApiClient: alice summons a soldier, ends her
        /// turn, and bob quits, so alice wins.
        /// </summary>
        private void PlayFinishedBattle()
        {
            var alice = CreateAccount("alice", "secret1");
            Bob = CreateAccount("bob", "secret1");
            Bob.OpenEventStream(BobEvents.Add, _ => { });
            // Both players enter the room first so that alice can look up bob's id in the room
            // list and attack him.
            BobCall<ApiResult>(Bob.EnterRoom);
            // BobCall only waits for a callback, so it also runs alice's calls.
            BobCall<ApiResult>(alice.EnterRoom);
            var battle = BobCall<BattleResult>(done => alice.StartBattle(BobIdFromRoom(alice), false, done)).Battle;
            BobCall<BattleBookSelectionResult>(done => alice.SelectBattleBook(BobCall<BooksResult>(alice.GetBooks).Books.books[0].id, done));
            BobCall<BattleBookSelectionResult>(done => Bob.SelectBattleBook(BobCall<BooksResult>(Bob.GetBooks).Books.books[0].id, done));
            // After both books are selected, alice's summon and skip give the replay its frames.
            // Bob's quit then ends the battle with alice as the winner.
            Assert.True(BobCall<ApiResult>(done => alice.SummonUnit(1, "soldier", 1, done)).Success);
            Assert.True(BobCall<ApiResult>(done => alice.BattleAction("skip", done)).Success);
            Assert.True(BobCall<ApiResult>(Bob.QuitBattle).Success);
            Assert.NotNull(battle);
        }

        private string BobIdFromRoom(ApiClient alice) =>
            BobCall<LobbyResult>(alice.GetRoomUsers).Lobby.users.Single(u => u.username == "bob").id;

        private void OpenReplays()
        {
            BootOnLocalhost();
            LogInPastReleaseNotes("alice");
            // Alice is still in the room from PlayFinishedBattle, so her login lands in the room
            // and not in the main menu.
            Assert.True(Player.WaitForText("Room - alice"));
            Player.Click("Main menu");
            Assert.True(Player.WaitForText("MAIN MENU - ALICE"));
            Player.Click("Replays");
        }

        [Fact]
        public void TheReplayListShowsServerAndLocalReplaysAndCountsBrokenFiles()
        {
            PlayFinishedBattle();
            var folder = Path.Combine(Application.persistentDataPath, "Replays");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "broken.json"), "{ not json");
            // A well-formed local replay in format 2. Its durationMs of 65000 is shown as 01:05.
            File.WriteAllText(Path.Combine(folder, "friend.json"), "{\"summary\":{\"battleId\":\"b-friend\",\"finishedAt\":\"2026-01-02T03:04:05Z\",\"durationMs\":65000,\"payloadSha256\":\"ab\"},"
                + "\"payload\":{\"formatVersion\":2,\"frames\":[{\"type\":\"battle_books_revealed\"}]}}");

            OpenReplays();

            // There are two rows, the server's finished battle and friend.json. broken.json only
            // adds to the invalid count.
            Assert.True(Player.WaitForText("2 replays     1 invalid local file ignored"));
            // The server row shows a start time, the result, the opponent and a duration under ten
            // seconds, because the scripted battle is short.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d     WIN     vs bob     00:0\d$", Player.Find("WIN", "button").Label);
            Assert.Contains("LOCAL     friend.json     01:05", Player.Find("LOCAL", "button").Label);
        }

        [Fact]
        public void ALocalReplayOfAnUnknownFormatIsRefused()
        {
            CreateAccount("alice", "secret1");
            var folder = Path.Combine(Application.persistentDataPath, "Replays");
            Directory.CreateDirectory(folder);
            // Format version 9 is valid JSON, so the file is listed, but the viewer rejects it
            // when it is opened.
            File.WriteAllText(Path.Combine(folder, "future.json"), "{\"summary\":{\"battleId\":\"b-future\",\"payloadSha256\":\"cd\"},"
                + "\"payload\":{\"formatVersion\":9,\"frames\":[{\"type\":\"battle_books_revealed\"}]}}");
            BootOnLocalhost();
            LogInPastReleaseNotes("alice");
            Player.Click("Replays");
            Assert.True(Player.WaitForText("1 replay"));

            Player.Click("LOCAL");

            Assert.True(Player.WaitForText("Replay format is not supported."));
        }

        [Fact]
        public void ARowPlaysItsReplayToTheResultAndKeepsItForPlayingFromDisk()
        {
            PlayFinishedBattle();
            OpenReplays();
            Assert.True(Player.WaitForText("1 replay"));
            Player.Click("WIN");

            Assert.True(Player.WaitForText("Replay ended. alice won.", 15));
            WaitForLog("alice summoned Soldier.");
            Assert.True(Player.HasText("VICTORY"));
            Player.Click("OK");
            Player.Click("Quit");
            Assert.True(Player.WaitForText("1 replay"));
            // Watching a server replay stores one copy in the local folder under a battle* name,
            // which can later be played from disk.
            Assert.Single(Directory.GetFiles(Path.Combine(Application.persistentDataPath, "Replays"), "battle*.json"));
        }

        [Fact]
        public void ReplayControlsStepFramesAndRoundsAndCycleSpeedAndCinema()
        {
            PlayFinishedBattle();
            OpenReplays();
            Assert.True(Player.WaitForText("1 replay"));
            Player.Click("WIN");
            Assert.True(Player.WaitForText("Replay ended. alice won."));
            Player.Click("OK");
            // After the replay ends, the viewer sits paused on the last of four frames with PLAY
            // offered.
            Assert.True(Player.HasText("FRAME 4 / 4    ROUND 1") && Player.Find("PLAY", "button") != null);

            Player.Press("left");
            Assert.True(Player.HasText("FRAME 3 / 4    ROUND 1"));
            Player.Click("< FRAME");
            Assert.True(Player.HasText("FRAME 2 / 4    ROUND 1"));
            Assert.True(Player.HasText("Replay positioned at frame 2 of 4."));
            // All four frames are in round 1, so there is no later round to jump to.
            Assert.False(Player.Find("ROUND >|", "button").Enabled);
            Player.Press("up");
            Player.Press("up");
            // Two ups reach 4x and three downs end on 8x, so stepping down past the slowest speed
            // wraps round to the fastest.
            Assert.True(Player.HasText("SPEED 4x"));
            Player.Press("down");
            Player.Press("down");
            Player.Press("down");
            Assert.True(Player.HasText("SPEED 8x"));
            Player.Press("c");
            Assert.True(Player.HasText("CINEMA ON"));
        }
    }
}
