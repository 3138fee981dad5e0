/*
 * Calls ApiClient directly, without the UI, running each returned coroutine on a Runner until its
 * callback fills a result or the given condition holds. The tests cover three things: the error
 * text for a server that cannot be reached, which ends of the event stream reach the error
 * callback, and the local Replays folder. For that folder they scan, migrate legacy files and trim
 * by a size limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProjectMomentum.Client;
using UnityEngine;
using Xunit;

namespace ProjectMomentum.Tests
{
    public class ApiClientTests : ClientSession
    {
        [Fact]
        public void AnUnreachableServerGivesATransportMessage()
        {
            var runner = Runner.Create();
            AuthResult unreachable = null;
            // Port 1 on localhost is expected to refuse the connection, so the failure comes from
            // transport and not from a server reply.
            runner.Run(new ApiClient("http://localhost:1").Login("nobody", "secret1", r => unreachable = r), () => unreachable != null);

            Assert.False(unreachable.Success);
            Assert.StartsWith("Cannot reach the server", unreachable.ErrorMessage);
        }

        [Fact]
        public void TheEventStreamReportsAnEndItDidNotAskForButNotAnAbort()
        {
            var api = CreateAccount("dave", "secret1");
            var runner = Runner.Create();
            var errors = new List<string>();
            // Both streams add to one shared error list; the first is ended by Abort, the second
            // by the logout further down.
            var aborted = api.OpenEventStream(_ => { }, errors.Add);
            // Runs for 0.3 seconds with no stop condition so the first stream is open before it is
            // aborted.
            runner.Run(Empty(), () => false, 0.3f, false);
            aborted.Abort();
            var ended = api.OpenEventStream(_ => { }, errors.Add);
            ApiResult loggedOut = null;
            runner.Run(api.Logout(api.AuthToken, r => loggedOut = r), () => loggedOut != null);
            // Waits for the logout-ended stream's error and for the aborted request to finish,
            // then 0.3 seconds more so a late error from the abort would still be counted.
            runner.Run(Empty(), () => errors.Count > 0 && aborted.isDone);
            runner.Run(Empty(), () => false, 0.3f, false);

            // Exactly one error: the stream ended by logout reports one, the aborted stream none.
            Assert.Single(errors);
            Assert.True(ended.isDone);
        }

        [Fact]
        public void TheReplayCacheMigratesLegacyFilesKeepsOnesItCannotRewriteAndRemovesOnlyTheOldestManagedFilesOverTheLimit()
        {
            var folder = Path.Combine(Application.persistentDataPath, "Replays");
            Directory.CreateDirectory(folder);
            // Builds a format-2 payload whose size is set by padding gameVersion, so two 600 KB
            // files together exceed a 1 MB limit.
            string Payload(int padding) => JsonUtility.ToJson(new ReplayPayloadDto { formatVersion = 2, gameVersion = new string('v', padding), frames = new[] { new ReplayFrameDto { type = "battle_state_changed" } } });
            File.WriteAllText(Path.Combine(folder, "old.json"), Payload(600 * 1024));
            File.WriteAllText(Path.Combine(folder, "new.json"), Payload(600 * 1024));
            var userFile = "{\"summary\":" + JsonUtility.ToJson(new ReplaySummaryDto { battleId = "mine", payloadSha256 = "abc" }) + ",\"payload\":" + Payload(900 * 1024) + "}";
            File.WriteAllText(Path.Combine(folder, "mine.json"), userFile);
            File.WriteAllText(Path.Combine(folder, "kept.json"), Payload(10));
            // A directory named blocked.json means no file can be written under that name.
            Directory.CreateDirectory(Path.Combine(folder, "blocked.json"));
            var summaries = new[] { new ReplaySummaryDto { battleId = "old" }, new ReplaySummaryDto { battleId = "new" }, new ReplaySummaryDto { battleId = "blocked", payloadSha256 = "kept" } };
            var runner = Runner.Create();

            LocalReplayScanResult before = null, after = null;
            runner.Run(ApiClient.ScanLocalReplays(r => before = r), () => before != null);
            bool migrated = false;
            runner.Run(ApiClient.MigrateLegacyReplayCache(summaries, () => migrated = true), () => migrated);
            // Back-dating old.json makes it the oldest managed file, so the 1 MB limit deletes it
            // and keeps new.json.
            File.SetLastWriteTimeUtc(Path.Combine(folder, "old.json"), System.DateTime.UtcNow.AddHours(-1));
            runner.Run(ApiClient.ScanLocalReplays(r => after = r), () => after != null);
            ApiClient.SetReplayCacheLimitMb(1);

            // Before migration only mine.json is a full replay and old, new and kept count as
            // invalid (1, 3); afterwards old and new are migrated and kept.json stays invalid (3,
            // 1).
            Assert.Equal((1, 3), (before.Replays.Length, before.InvalidFileCount));
            Assert.Equal((3, 1), (after.Replays.Length, after.InvalidFileCount));
            Assert.True(after.Replays.Single(r => r.summary.battleId == "old").managed);
            Assert.Equal(new[] { "kept.json", "mine.json", "new.json" }, Directory.GetFiles(folder, "*.json").Select(Path.GetFileName).Where(n => n != "index.json").OrderBy(n => n));
            // A negative limit must not delete the unmanaged mine.json.
            ApiClient.SetReplayCacheLimitMb(-5);
            Assert.True(File.Exists(Path.Combine(folder, "mine.json")));
        }

        private static System.Collections.IEnumerator Empty()
        {
            yield break;
        }
    }
}
