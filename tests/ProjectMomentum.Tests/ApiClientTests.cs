using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProjectMomentum.Client;
using ProjectMomentum.Player;
using UnityEngine;
using Xunit;

namespace ProjectMomentum.Tests
{
    public class ApiClientTests : ClientSession
    {
        [Fact]
        public void ApiClientRegistersLogsInChatsOverTheEventStreamAndSavesBooks()
        {
            var api = new ApiClient("http://localhost:5000");
            var runner = Runner.Create();
            RegistrationResult registration = null;
            runner.Run(api.Register("carol", "carol@example.com", "secret1", r => registration = r), () => registration != null);
            AuthResult verified = null;
            runner.Run(api.VerifyEmail("carol@example.com", MailedCode("carol@example.com"), r => verified = r), () => verified != null);
            AuthResult login = null;
            runner.Run(api.Login("carol", "secret1", r => login = r), () => login != null);
            Assert.True(login.Success, login.ErrorMessage);
            api.AuthToken = login.Auth.token;

            var events = new List<ServerEvent>();
            var stream = api.OpenEventStream(events.Add, _ => { });
            ApiResult entered = null, sent = null;
            runner.Run(api.EnterRoom(r => entered = r), () => entered != null);
            runner.Run(api.SendChat("hello", r => sent = r), () => sent != null);
            runner.Run(Empty(), () => events.Any(e => e.type == "room_chat"));
            Assert.Equal("hello", events.Single(e => e.type == "room_chat").chat.message);

            BooksResult books = null;
            runner.Run(api.GetBooks(r => books = r), () => books != null);
            var request = new SaveAccountBookRequest { bookTemplateId = books.Books.templates[0].id, slotIndex = 2, customName = "Second",
                units = new[] { new AccountBookUnitWriteDto { bookLevel = 1, slotIndex = 1, unitCode = "mage", quantity = 4 } } };
            AccountBookResult saved = null;
            runner.Run(api.SaveBook(request, r => saved = r), () => saved != null);

            Assert.Equal(("Second", "Mage"), (saved.Book.customName, saved.Book.units[0].unitName));
            stream.Abort();
            stream.Dispose();
        }

        [Fact]
        public void FailuresCarryTheServersMessageOrATransportMessage()
        {
            var runner = Runner.Create();
            AuthResult refused = null;
            runner.Run(new ApiClient("http://localhost:5000").Login("nobody", "secret1", r => refused = r), () => refused != null);
            AuthResult unreachable = null;
            runner.Run(new ApiClient("http://localhost:1").Login("nobody", "secret1", r => unreachable = r), () => unreachable != null);

            Assert.Equal((false, "Wrong username or password."), (refused.Success, refused.ErrorMessage));
            Assert.False(unreachable.Success);
            Assert.StartsWith("Cannot reach the server", unreachable.ErrorMessage);
        }

        [Fact]
        public void TheEventStreamReportsAnEndItDidNotAskForButNotAnAbort()
        {
            var api = CreateAccount("dave", "secret1");
            var runner = Runner.Create();
            var errors = new List<string>();
            var aborted = api.OpenEventStream(_ => { }, errors.Add);
            runner.Run(Empty(), () => false, 0.3f, false);
            aborted.Abort();
            var ended = api.OpenEventStream(_ => { }, errors.Add);
            ApiResult loggedOut = null;
            runner.Run(api.Logout(api.AuthToken, r => loggedOut = r), () => loggedOut != null);
            runner.Run(Empty(), () => errors.Count > 0 && aborted.isDone);
            runner.Run(Empty(), () => false, 0.3f, false);

            Assert.Single(errors);
            Assert.True(ended.isDone);
        }

        [Fact]
        public void TheReplayCacheMigratesLegacyFilesAndRemovesOnlyTheOldestManagedFilesOverTheLimit()
        {
            var folder = Path.Combine(Application.persistentDataPath, "Replays");
            Directory.CreateDirectory(folder);
            string Payload(int padding) => JsonUtility.ToJson(new ReplayPayloadDto { formatVersion = 2, gameVersion = new string('v', padding), frames = new[] { new ReplayFrameDto { type = "battle_state_changed" } } });
            File.WriteAllText(Path.Combine(folder, "old.json"), Payload(600 * 1024));
            File.WriteAllText(Path.Combine(folder, "new.json"), Payload(600 * 1024));
            var userFile = "{\"summary\":" + JsonUtility.ToJson(new ReplaySummaryDto { battleId = "mine", payloadSha256 = "abc" }) + ",\"payload\":" + Payload(900 * 1024) + "}";
            File.WriteAllText(Path.Combine(folder, "mine.json"), userFile);
            var summaries = new[] { new ReplaySummaryDto { battleId = "old" }, new ReplaySummaryDto { battleId = "new" } };
            var runner = Runner.Create();

            LocalReplayScanResult before = null, after = null;
            runner.Run(ApiClient.ScanLocalReplays(r => before = r), () => before != null);
            bool migrated = false;
            runner.Run(ApiClient.MigrateLegacyReplayCache(summaries, () => migrated = true), () => migrated);
            File.SetLastWriteTimeUtc(Path.Combine(folder, "old.json"), System.DateTime.UtcNow.AddHours(-1));
            runner.Run(ApiClient.ScanLocalReplays(r => after = r), () => after != null);
            ApiClient.SetReplayCacheLimitMb(1);

            Assert.Equal((1, 2), (before.Replays.Length, before.InvalidFileCount));
            Assert.Equal((3, 0), (after.Replays.Length, after.InvalidFileCount));
            Assert.True(after.Replays.Single(r => r.summary.battleId == "old").managed);
            Assert.Equal(new[] { "mine.json", "new.json" }, Directory.GetFiles(folder, "*.json").Select(Path.GetFileName).Where(n => n != "index.json").OrderBy(n => n));
            ApiClient.SetReplayCacheLimitMb(-5);
            Assert.Equal(0, ApiClient.ReplayCacheLimitMb);
            Assert.True(File.Exists(Path.Combine(folder, "mine.json")));
        }

        private static System.Collections.IEnumerator Empty()
        {
            yield break;
        }
    }
}
