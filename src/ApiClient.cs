/*
 * Wraps the game server's HTTP JSON API in coroutines and keeps a replay cache on disk. Each
 * public call builds a request object and hands it to Send. Send posts the request as JSON, or
 * issues a GET with no body, then waits and turns the reply into a typed result: a parser handles
 * a 2xx body and ErrorMessageOf handles anything else. OpenEventStream is the exception: it starts
 * a long-lived request whose EventStreamHandler splits Server-Sent Events lines into ServerEvent
 * callbacks. The cache is a folder of JSON envelope files plus index.json, which marks the files
 * the client wrote itself. StoreManagedReplay writes a file, updates the index, then trims managed
 * files to the megabyte limit kept in PlayerPrefs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace ProjectMomentum.Client
{
    /// <summary>
    /// Talks to the game server over HTTP with JSON bodies, and keeps the local replay folder.
    /// Every coroutine is driven by the caller and ends by calling its callback exactly once, on
    /// success and on every failure, with the typed Ok or Fail of ApiModels.
    /// </summary>
    public sealed class ApiClient
    {
        /// <summary>
        /// The protocol this client speaks; see FormatServerVersion in the app.
        /// </summary>
        public const int ProtocolVersion = 2;
        /// <summary>
        /// Applied to each request made through Send. OpenEventStream sets its own timeout of 0
        /// instead.
        /// </summary>
        private const int RequestTimeoutSeconds = 15;
        /// <summary>
        /// Returned when a 2xx body does not parse into the expected DTO or lacks the fields a
        /// parser requires.
        /// </summary>
        private const string InvalidResponseMessage = "Invalid server response.";
        /// <summary>
        /// PlayerPrefs key holding the cache limit in megabytes; ReplayCacheLimitMb reads it and
        /// SetReplayCacheLimitMb writes it.
        /// </summary>
        private const string ReplayCacheLimitPreference = "ProjectMomentum.ReplayCacheLimitMb";
        /// <summary>
        /// Used while the preference has never been set.
        /// </summary>
        private const int DefaultReplayCacheLimitMb = 256;
        /// <summary>
        /// The index sits in the same folder as the replays, so ReplayFiles and
        /// ReplayCacheUsageBytes skip it by this exact name.
        /// </summary>
        private const string ReplayIndexFileName = "index.json";

        /// <summary>
        /// Kept without trailing slashes so that appending a path such as "/api/books" never yields
        /// a double slash.
        /// </summary>
        private string baseUrl;

        public ApiClient(string baseUrl)
        {
            // Assigned through the property so the constructor value is trimmed the same way as
            // later assignments.
            BaseUrl = baseUrl;
        }

        /// <summary>
        /// Read at request time, so a server switch applies to the next call.
        /// </summary>
        public string BaseUrl
        {
            get { return baseUrl; }
            // TrimEnd removes every trailing '/', so a value ending in "//" loses both; null stays
            // null.
            set { baseUrl = value?.TrimEnd('/'); }
        }

        /// <summary>
        /// Most calls read this when they create their coroutine and pass it to Send, so a later
        /// change does not affect a coroutine already created. GetGameResult and GetReplay read it
        /// on their first step instead.
        /// </summary>
        public string AuthToken { get; set; }

        public IEnumerator Login(string usernameOrEmail, string password, Action<AuthResult> onComplete)
        {
            // Sends the app version and ProtocolVersion along with the credentials; Register and
            // VerifyEmail do the same.
            var request = new LoginRequest { usernameOrEmail = usernameOrEmail, password = password, client = ClientCompatibility() };
            // A 2xx reply still fails with the invalid-response message unless ParseAuth finds
            // both a token and a user in it.
            return Send("POST", "/api/auth/login", request, null, body => ParseAuth(body), AuthResult.Fail, onComplete);
        }

        public IEnumerator Register(string username, string email, string password, Action<RegistrationResult> onComplete)
        {
            var request = new RegisterRequest { username = username, email = email, password = password, client = ClientCompatibility() };
            // Registration yields a pending response rather than a session; VerifyEmail is the
            // call here that returns an AuthResult.
            return Send("POST", "/api/auth/register", request, null, ParseRegistration, RegistrationResult.Fail, onComplete);
        }

        public IEnumerator VerifyEmail(string email, string code, Action<AuthResult> onComplete)
        {
            var request = new VerifyEmailRequest { email = email, code = code, client = ClientCompatibility() };
            return Send("POST", "/api/auth/verify-email", request, null, body => ParseAuth(body), AuthResult.Fail, onComplete);
        }

        public IEnumerator ResendVerification(string email, Action<RegistrationResult> onComplete)
        {
            // Unlike the login and registration calls, this and the password-reset calls send no
            // client compatibility block.
            return Send("POST", "/api/auth/resend-verification", new ResendVerificationRequest { email = email }, null, ParseRegistration, RegistrationResult.Fail, onComplete);
        }

        public IEnumerator RequestPasswordReset(string email, Action<ApiResult> onComplete)
        {
            // The raw body goes to ApiResult.Ok without any DTO parsing.
            return Send("POST", "/api/auth/forgot-password", new ForgotPasswordRequest { email = email }, null, ApiResult.Ok, ApiResult.Fail, onComplete);
        }

        public IEnumerator ResetPassword(string email, string code, string newPassword, Action<ApiResult> onComplete)
        {
            var request = new ResetPasswordRequest { email = email, code = code, newPassword = newPassword };
            return Send("POST", "/api/auth/reset-password", request, null, ApiResult.Ok, ApiResult.Fail, onComplete);
        }

        /// <summary>
        /// Authenticates with the token passed in, since AuthToken is already cleared when the app
        /// logs out.
        /// </summary>
        public IEnumerator Logout(string token, Action<ApiResult> onComplete)
        {
            // A null or empty token fails before any request is made.
            if (string.IsNullOrEmpty(token))
            {
                // The callback runs synchronously inside Logout, before the caller has received
                // the enumerator.
                onComplete?.Invoke(ApiResult.Fail("Not logged in."));
                // An enumerator that ends at once, so a caller that yields on it resumes without a
                // request being sent.
                return Enumerable.Empty<object>().GetEnumerator();
            }

            return Send("POST", "/api/auth/logout", new LogoutRequest(), token, ApiResult.Ok, ApiResult.Fail, onComplete);
        }

        public IEnumerator AcknowledgeChangelog(string version, Action<ApiResult> onComplete)
        {
            // Authorized sends AuthToken and maps the reply to a plain ApiResult.
            return Authorized("POST", "/api/changelog/ack", new ChangelogAckRequest { version = version }, onComplete);
        }

        public IEnumerator EnterRoom(Action<ApiResult> onComplete)
        {
            return Authorized("POST", "/api/room/enter", new EnterRoomRequest(), onComplete);
        }

        public IEnumerator LeaveRoom(Action<ApiResult> onComplete)
        {
            return Authorized("POST", "/api/room/leave", new LeaveRoomRequest(), onComplete);
        }

        public IEnumerator GetRoomUsers(Action<LobbyResult> onComplete)
        {
            // A null body on a GET means Send attaches no upload handler.
            return Send("GET", "/api/room/users", null, AuthToken, body => Parse<LobbyUsersResponse, LobbyResult>(body, LobbyResult.Ok, LobbyResult.Fail), LobbyResult.Fail, onComplete);
        }

        public IEnumerator SendChat(string message, Action<ApiResult> onComplete)
        {
            return Authorized("POST", "/api/room/chat", new SendChatRequest { message = message }, onComplete);
        }

        /// <summary>
        /// Starts the request at once, since nothing drives it as a coroutine. Events arrive as
        /// Server-Sent Events, one "data:" line each. onError runs once when the stream ends by
        /// itself, never after the caller aborts or disposes the request.
        /// </summary>
        public UnityWebRequest OpenEventStream(Action<ServerEvent> onEvent, Action<string> onError)
        {
            // DownloadHandlerScript receives data in chunks as it arrives instead of buffering the
            // whole reply. There is no upload handler.
            var request = new UnityWebRequest(BaseUrl + "/api/events", "GET", new EventStreamHandler(onEvent), null);
            request.SetRequestHeader("Accept", "text/event-stream");
            if (!string.IsNullOrEmpty(AuthToken))
            {
                request.SetRequestHeader("Authorization", "Bearer " + AuthToken);
            }

            // A timeout of 0 turns off UnityWebRequest's timeout, so the stream can stay open for
            // as long as the server keeps it.
            request.timeout = 0;
            // The request is returned live and already sent; the caller owns it and closes it with
            // Abort or Dispose. The completed handler runs however the request finishes.
            request.SendWebRequest().completed += _ =>
            {
                string error;
                try
                {
                    // Abort produces this error text. A close started by the caller is therefore
                    // not reported.
                    if (request.error == "Request aborted")
                    {
                        return;
                    }

                    // Even a stream that ends with success reaches onError, with a fixed message.
                    // A failed end carries the server's or the transport's message.
                    error = request.result == UnityWebRequest.Result.Success ? "The event stream ended." : ErrorMessageOf(request);
                }
                catch (Exception)
                {
                    // A request the caller disposed can no longer be read; that is the caller's close.
                    return;
                }

                // Called outside the try, so an exception thrown by onError is not swallowed by
                // the catch above.
                onError?.Invoke(error);
            };
            return request;
        }

        public IEnumerator StartBattle(string opponentUserId, bool asDefender, Action<BattleResult> onComplete)
        {
            var request = new StartBattleRequest { opponentId = opponentUserId, asDefender = asDefender };
            // The reply body is the created battle, parsed as a BattleDto.
            return Send("POST", "/api/battles", request, AuthToken, body => Parse<BattleDto, BattleResult>(body, BattleResult.Ok, BattleResult.Fail), BattleResult.Fail, onComplete);
        }

        public IEnumerator GetBooks(Action<BooksResult> onComplete)
        {
            return Send("GET", "/api/books", null, AuthToken, body => Parse<BooksResponse, BooksResult>(body, BooksResult.Ok, BooksResult.Fail), BooksResult.Fail, onComplete);
        }

        public IEnumerator SaveBook(SaveAccountBookRequest request, Action<AccountBookResult> onComplete)
        {
            // PUT to the collection path; the reply is the saved book.
            return Send("PUT", "/api/books", request, AuthToken, body => Parse<AccountBookDto, AccountBookResult>(body, AccountBookResult.Ok, AccountBookResult.Fail), AccountBookResult.Fail, onComplete);
        }

        public IEnumerator SelectBattleBook(string bookId, Action<BattleBookSelectionResult> onComplete)
        {
            // Picks the book for the current battle; the reply is parsed as a selection response.
            return Send("POST", "/api/battles/current/book", new SelectBattleBookRequest { bookId = bookId }, AuthToken,
                body => Parse<BattleBookSelectionResponse, BattleBookSelectionResult>(body, BattleBookSelectionResult.Ok, BattleBookSelectionResult.Fail),
                BattleBookSelectionResult.Fail, onComplete);
        }

        public IEnumerator SummonUnit(int cellIndex, string unitType, int bookSlotIndex, Action<ApiResult> onComplete)
        {
            // The book slot is sent under the field name slotIndex.
            return Authorized("POST", "/api/battles/current/summon", new SummonUnitRequest { cellIndex = cellIndex, unitType = unitType, slotIndex = bookSlotIndex }, onComplete);
        }

        public IEnumerator BattleAction(string action, Action<ApiResult> onComplete)
        {
            return Authorized("POST", "/api/battles/current/action", new BattleActionRequest { action = action }, onComplete);
        }

        public IEnumerator BattleActionAtCell(string action, string targetOwnerId, int targetCellIndex, Action<ApiResult> onComplete)
        {
            // destinationCellIndex is left at its default here; the overload below sets it for
            // moves.
            var request = new BattleActionRequest { action = action, targetOwnerId = targetOwnerId, targetCellIndex = targetCellIndex };
            return Authorized("POST", "/api/battles/current/action", request, onComplete);
        }

        /// <summary>
        /// The move form: the unit on targetCellIndex of the owner's grid goes to destinationCellIndex.
        /// </summary>
        public IEnumerator BattleActionAtCell(string action, string targetOwnerId, int targetCellIndex, int destinationCellIndex, Action<ApiResult> onComplete)
        {
            var request = new BattleActionRequest { action = action, targetOwnerId = targetOwnerId, targetCellIndex = targetCellIndex, destinationCellIndex = destinationCellIndex };
            return Authorized("POST", "/api/battles/current/action", request, onComplete);
        }

        public IEnumerator BattleTick(Action<ApiResult> onComplete)
        {
            // With a null body, Send still posts "{}" as the JSON body.
            return Authorized("POST", "/api/battles/current/tick", null, onComplete);
        }

        public IEnumerator QuitBattle(Action<ApiResult> onComplete)
        {
            return Authorized("POST", "/api/battles/current/quit", new QuitBattleRequest(), onComplete);
        }

        /// <summary>
        /// Returns an ApiRequest instead of taking a callback. Nothing is sent until the request is
        /// first stepped, and Result holds the outcome once stepping ends.
        /// </summary>
        public ApiRequest<GameResultResult> GetGameResult(string battleId)
        {
            var request = new ApiRequest<GameResultResult>();
            // The id is escaped so characters such as '/' stay inside one path segment; for
            // example, "a/b" becomes "a%2Fb". A null id becomes an empty segment.
            request.Begin(() => Send("GET", "/api/replays/" + Uri.EscapeDataString(battleId ?? string.Empty), null, AuthToken,
                body => Parse<ReplaySummaryDto, GameResultResult>(body, GameResultResult.Ok, GameResultResult.Fail), GameResultResult.Fail, request.Complete));
            return request;
        }

        public ApiRequest<ReplayPayloadResult> GetReplay(string battleId)
        {
            var request = new ApiRequest<ReplayPayloadResult>();
            // Fetches the same payload as DownloadReplay but writes nothing to the cache.
            request.Begin(() => Send("GET", ReplayPayloadPath(battleId), null, AuthToken,
                body => Parse<ReplayPayloadDto, ReplayPayloadResult>(body, ReplayPayloadResult.Ok, ReplayPayloadResult.Fail), ReplayPayloadResult.Fail, request.Complete));
            return request;
        }

        public IEnumerator GetReplays(Action<ReplayListResult> onComplete)
        {
            return Send("GET", "/api/replays", null, AuthToken, body => Parse<ReplayListResponse, ReplayListResult>(body, ReplayListResult.Ok, ReplayListResult.Fail), ReplayListResult.Fail, onComplete);
        }

        /// <summary>
        /// Keeps what it downloads as a managed file of the replay cache, so the replay list then
        /// plays it from disk.
        /// </summary>
        public IEnumerator DownloadReplay(ReplaySummaryDto summary, Action<ReplayDownloadResult> onComplete)
        {
            // With a null summary the request still goes out to an empty id segment. If a payload
            // parses it is returned as Ok, but StoreManagedReplay writes nothing.
            return Send("GET", ReplayPayloadPath(summary?.battleId), null, AuthToken, body =>
            {
                var payload = TryParse<ReplayPayloadDto>(body);
                if (payload == null)
                {
                    return ReplayDownloadResult.Fail(InvalidResponseMessage);
                }

                // The hash of the raw body is only used when the summary carries no payloadSha256.
                // A caching failure is only logged, and the result is still Ok.
                StoreManagedReplay(summary, payload, Sha256Hex(body));
                return ReplayDownloadResult.Ok(payload);
            }, ReplayDownloadResult.Fail, onComplete);
        }

        public static int ReplayCacheLimitMb
        {
            // Negative stored values read as 0. A limit of 0 makes EnforceReplayCacheLimit delete
            // managed files until their total is 0 bytes.
            get { return Math.Max(0, PlayerPrefs.GetInt(ReplayCacheLimitPreference, DefaultReplayCacheLimitMb)); }
        }

        /// <summary>
        /// Every file in the replay folder counts, managed or put there by the user.
        /// </summary>
        public static long ReplayCacheUsageBytes
        {
            get
            {
                var folder = ReplayFolder;
                // Counts every file directly in the folder, not just *.json, except the index.
                // ReplayFolder creates the folder, so an empty cache reads as 0 rather than
                // throwing.
                return Directory.GetFiles(folder).Where(file => Path.GetFileName(file) != ReplayIndexFileName).Sum(file => new FileInfo(file).Length);
            }
        }

        public static void SetReplayCacheLimitMb(int limitMb)
        {
            // Clamped the same way as the getter, saved at once and enforced straight away, so
            // lowering the limit deletes old managed files immediately.
            PlayerPrefs.SetInt(ReplayCacheLimitPreference, Math.Max(0, limitMb));
            PlayerPrefs.Save();
            EnforceReplayCacheLimit();
        }

        /// <summary>
        /// Reads every replay file. A file without both a summary and a payload counts as invalid;
        /// so does a legacy payload-only file until MigrateLegacyReplayCache rewrites it.
        /// </summary>
        public static IEnumerator ScanLocalReplays(Action<LocalReplayScanResult> onComplete)
        {
            LocalReplayScanResult result;
            try
            {
                // Read once per scan and used only to set the managed flag.
                var index = ReadReplayIndex();
                var replays = new List<LocalReplayFile>();
                int invalid = 0;
                // ReplayFiles returns the paths sorted, so replays come back in file-name order.
                foreach (var path in ReplayFiles())
                {
                    var envelope = ReadEnvelope(path);
                    // A null envelope covers a missing file, a file that could not be read and
                    // text that is not JSON.
                    if (envelope?.summary == null || envelope.payload == null || string.IsNullOrEmpty(envelope.summary.battleId))
                    {
                        invalid++;
                        continue;
                    }

                    var fileName = Path.GetFileName(path);
                    replays.Add(new LocalReplayFile
                    {
                        path = path,
                        fileName = fileName,
                        payloadSha256 = !string.IsNullOrEmpty(envelope.summary.payloadSha256) ? envelope.summary.payloadSha256 : Sha256Hex(JsonUtility.ToJson(envelope.payload)),
                        managed = index.Any(entry => entry.managed && entry.fileName == fileName),
                        summary = envelope.summary
                    });
                }

                result = LocalReplayScanResult.Ok(replays.ToArray(), invalid);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                result = LocalReplayScanResult.Fail(exception.Message);
            }

            // All file work happens before the single yield, so the callback runs during the first
            // MoveNext, within one frame.
            onComplete?.Invoke(result);
            yield break;
        }

        /// <summary>
        /// Pairs each payload-only file with the server summary of the same battle id or hash, and
        /// rewrites it as a managed replay file. It makes no request of its own.
        /// </summary>
        public static IEnumerator MigrateLegacyReplayCache(ReplaySummaryDto[] serverReplays, Action onComplete)
        {
            try
            {
                foreach (var path in ReplayFiles())
                {
                    var envelope = ReadEnvelope(path);
                    // Files whose envelope already has a battle id are in the current format and
                    // left alone.
                    if (!string.IsNullOrEmpty(envelope?.summary?.battleId))
                    {
                        continue;
                    }

                    // Read again as raw text because a legacy file holds a bare payload, not an
                    // envelope.
                    var text = File.ReadAllText(path);
                    var payload = TryParse<ReplayPayloadDto>(text);
                    // Text with no frames is not treated as a replay and stays untouched.
                    if (payload == null || payload.frames == null || payload.frames.Length == 0)
                    {
                        continue;
                    }

                    // Hashed as text so it can match a server summary's payloadSha256.
                    var hash = Sha256Hex(text);
                    // A summary matches when its battle id or its hash equals the file name
                    // without extension, or when its hash equals the file's hash. All comparisons
                    // ignore case.
                    var key = Path.GetFileNameWithoutExtension(path);
                    // The first match in the server list wins, and null entries are skipped.
                    var summary = (serverReplays ?? Array.Empty<ReplaySummaryDto>()).FirstOrDefault(candidate => candidate != null
                        && (string.Equals(candidate.battleId, key, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(candidate.payloadSha256, key, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(candidate.payloadSha256, hash, StringComparison.OrdinalIgnoreCase)));
                    // An unmatched file stays as it is and keeps counting as invalid in
                    // ScanLocalReplays.
                    if (summary == null)
                    {
                        continue;
                    }

                    // StoreManagedReplay names the new file by battle id and fills an empty
                    // summary hash with the one passed here.
                    var stored = StoreManagedReplay(summary, payload, string.IsNullOrEmpty(summary.payloadSha256) ? hash : summary.payloadSha256);
                    // Null means nothing was written, so the legacy file is kept. The same path
                    // means the file was overwritten in place and must not be deleted.
                    if (stored != null && stored != path)
                    {
                        File.Delete(path);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                // An I/O error ends the whole pass, leaving the remaining files for a later run;
                // onComplete still runs.
                Debug.LogWarning("Replay cache migration stopped: " + exception.Message);
            }

            onComplete?.Invoke();
            yield break;
        }

        public static IEnumerator LoadLocalReplay(LocalReplayFile file, Action<ReplayDownloadResult> onComplete)
        {
            // Reads synchronously. A file removed since the scan, or one that no longer parses,
            // gives the failure message.
            var envelope = file != null ? ReadEnvelope(file.path) : null;
            onComplete?.Invoke(envelope?.payload != null
                ? ReplayDownloadResult.Ok(envelope.payload)
                : ReplayDownloadResult.Fail("The replay file could not be read."));
            yield break;
        }

        /// <summary>
        /// Runs the request, then builds the typed result: onSuccess from the body of a 2xx
        /// reply, onFailure from the server's message or a transport error.
        /// </summary>
        private IEnumerator Send<TResult>(string method, string path, object body, string token, Func<string, TResult> onSuccess, Func<string, TResult> onFailure, Action<TResult> onComplete)
        {
            // Non-GET calls with no body still send an empty JSON object.
            var json = body != null ? JsonUtility.ToJson(body) : "{}";
            // Only requests with a body get a Content-Type header, from the upload handler.
            var upload = method == "GET" ? null : new UploadHandlerRaw(Encoding.UTF8.GetBytes(json)) { contentType = "application/json" };
            // The request is disposed when the iterator finishes, after the callback has read the
            // response.
            using var request = new UnityWebRequest(BaseUrl + path, method, new DownloadHandlerBuffer(), upload);
            request.SetRequestHeader("Accept", "application/json");
            if (!string.IsNullOrEmpty(token))
            {
                request.SetRequestHeader("Authorization", "Bearer " + token);
            }

            request.timeout = RequestTimeoutSeconds;
            // Control returns to whoever drives the coroutine until the request completes or times
            // out.
            yield return request.SendWebRequest();

            // Only Result.Success counts. Unity marks 4xx and 5xx replies as ProtocolError, and
            // these go to onFailure with the server's message.
            onComplete?.Invoke(request.result == UnityWebRequest.Result.Success
                ? onSuccess(request.downloadHandler.text)
                : onFailure(ErrorMessageOf(request)));
        }

        private IEnumerator Authorized(string method, string path, object body, Action<ApiResult> onComplete)
        {
            return Send(method, path, body, AuthToken, ApiResult.Ok, ApiResult.Fail, onComplete);
        }

        private static string ErrorMessageOf(UnityWebRequest request)
        {
            // With a connection error there is no HTTP reply to read, so Unity's error text is
            // wrapped instead.
            if (request.result == UnityWebRequest.Result.ConnectionError)
            {
                return "Cannot reach the server (" + request.error + ").";
            }

            var text = request.downloadHandler?.text;
            // A JSON error body with a message field is shown word for word.
            var error = TryParse<ApiError>(text);
            if (!string.IsNullOrEmpty(error?.message))
            {
                return error.message;
            }

            // Otherwise a short body that is not markup is shown trimmed. For example, an HTML
            // error page or a plain 300-character body becomes "HTTP " plus the status code.
            return !string.IsNullOrWhiteSpace(text) && text.Length <= 200 && !text.TrimStart().StartsWith("<")
                ? text.Trim()
                : "HTTP " + request.responseCode;
        }

        private static ClientCompatibilityDto ClientCompatibility()
        {
            // The version comes from the built application, paired with this client's protocol
            // constant.
            return new ClientCompatibilityDto { version = Application.version, protocolVersion = ProtocolVersion };
        }

        private static AuthResult ParseAuth(string body)
        {
            var auth = TryParse<AuthResponse>(body);
            // A 2xx body counts as a login only with a non-empty token and a user object.
            return auth != null && !string.IsNullOrEmpty(auth.token) && auth.user != null
                ? AuthResult.Ok(auth)
                : AuthResult.Fail(InvalidResponseMessage);
        }

        private static RegistrationResult ParseRegistration(string body)
        {
            var registration = TryParse<RegistrationPendingResponse>(body);
            // Any parseable body is accepted; no fields are checked.
            return registration != null ? RegistrationResult.Ok(registration) : RegistrationResult.Fail(InvalidResponseMessage);
        }

        private static TResult Parse<TDto, TResult>(string body, Func<TDto, TResult> ok, Func<string, TResult> fail) where TDto : class
        {
            var value = TryParse<TDto>(body);
            // Used by most typed calls: a body that does not parse gives the shared
            // invalid-response failure.
            return value != null ? ok(value) : fail(InvalidResponseMessage);
        }

        private static T TryParse<T>(string text) where T : class
        {
            try
            {
                // Blank text gives null, and JSON that JsonUtility rejects throws
                // ArgumentException, which also becomes null. A well-formed object that lacks
                // fields still gives an instance with default values, which is why ParseAuth
                // checks its fields.
                return string.IsNullOrWhiteSpace(text) ? null : JsonUtility.FromJson<T>(text);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        private static string ReplayPayloadPath(string battleId)
        {
            // Escapes the id the same way as GetGameResult, then adds the payload suffix.
            return "/api/replays/" + Uri.EscapeDataString(battleId ?? string.Empty) + "/payload";
        }

        private static string Sha256Hex(string text)
        {
            // SHA-256 of the UTF-8 bytes as 64 lowercase hex characters; null hashes like the
            // empty string.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty))).ToLowerInvariant();
        }

        private static string ReplayFolder
        {
            get
            {
                // Directory.CreateDirectory does nothing when the folder exists, so every read of
                // this property also makes sure the folder is there.
                var folder = Path.Combine(Application.persistentDataPath, "Replays");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        private static IEnumerable<string> ReplayFiles()
        {
            // Only *.json files directly in the folder. ToList takes a snapshot, so callers may
            // write or delete files while they iterate, as the migration does.
            return Directory.GetFiles(ReplayFolder, "*.json").Where(file => Path.GetFileName(file) != ReplayIndexFileName).OrderBy(file => file).ToList();
        }

        /// <summary>
        /// The layout of a managed replay file: a summary and the payload side by side.
        /// </summary>
        [Serializable]
        private sealed class ReplayFileEnvelope
        {
            public ReplaySummaryDto summary;
            public ReplayPayloadDto payload;
        }

        private static ReplayFileEnvelope ReadEnvelope(string path)
        {
            try
            {
                // A missing file and a file that does not parse both give null.
                return File.Exists(path) ? TryParse<ReplayFileEnvelope>(File.ReadAllText(path)) : null;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                return null;
            }
        }

        private static List<ReplayIndexEntryDto> ReadReplayIndex()
        {
            var path = Path.Combine(ReplayFolder, ReplayIndexFileName);
            // A missing or broken index reads as empty, so every replay file then counts as
            // unmanaged.
            var index = File.Exists(path) ? TryParse<ReplayIndexDto>(File.ReadAllText(path)) : null;
            var entries = new List<ReplayIndexEntryDto>(index?.entries ?? Array.Empty<ReplayIndexEntryDto>());
            // Entries whose file is gone are dropped, so the index only speaks of files that exist.
            entries.RemoveAll(entry => entry == null || !File.Exists(Path.Combine(ReplayFolder, entry.fileName ?? string.Empty)));
            return entries;
        }

        private static void WriteReplayIndex(List<ReplayIndexEntryDto> entries)
        {
            // Rewrites the whole index from the list given.
            File.WriteAllText(Path.Combine(ReplayFolder, ReplayIndexFileName), JsonUtility.ToJson(new ReplayIndexDto { entries = entries.ToArray() }));
        }

        /// <summary>Returns the path of the file it wrote, or null when nothing was written.</summary>
        private static string StoreManagedReplay(ReplaySummaryDto summary, ReplayPayloadDto payload, string payloadSha256)
        {
            // Without a battle id there is no file name to write to.
            if (summary == null || string.IsNullOrEmpty(summary.battleId))
            {
                return null;
            }

            try
            {
                // This changes the caller's summary object, so a filled-in hash is visible to the
                // caller afterwards.
                if (string.IsNullOrEmpty(summary.payloadSha256))
                {
                    summary.payloadSha256 = payloadSha256;
                }

                // Characters the platform forbids in file names are dropped, not replaced. Two ids
                // that differ only in such characters share one file.
                var fileName = string.Concat(summary.battleId.Split(Path.GetInvalidFileNameChars())) + ".json";
                var path = Path.Combine(ReplayFolder, fileName);
                // Overwrites any existing file of the same name.
                File.WriteAllText(path, JsonUtility.ToJson(new ReplayFileEnvelope { summary = summary, payload = payload }));
                var entries = ReadReplayIndex();
                // Replaces the entry for this name, so downloading the same replay again leaves
                // one entry.
                entries.RemoveAll(entry => entry.fileName == fileName);
                entries.Add(new ReplayIndexEntryDto { fileName = fileName, battleId = summary.battleId, payloadSha256 = summary.payloadSha256, managed = true });
                WriteReplayIndex(entries);
                // Runs after the index write. The new file is the newest, so it is the last
                // candidate for removal.
                EnforceReplayCacheLimit();
                return path;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                Debug.LogWarning("Replay could not be cached: " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Removes the oldest managed files until they fit the limit. Files the user put in the
        /// folder are never removed.
        /// </summary>
        private static void EnforceReplayCacheLimit()
        {
            // Removes entries for missing files, so every FileInfo below refers to a file that
            // existed when the index was read.
            var entries = ReadReplayIndex();
            var managed = entries.Where(entry => entry.managed)
                .Select(entry => new FileInfo(Path.Combine(ReplayFolder, entry.fileName)))
                .OrderBy(file => file.LastWriteTimeUtc)
                .ToList();
            // The 1024L factors keep the product in long; for example, 256 MB gives 268,435,456
            // bytes.
            long limitBytes = ReplayCacheLimitMb * 1024L * 1024L;
            // Only managed files count here, unlike ReplayCacheUsageBytes.
            long used = managed.Sum(file => file.Length);
            foreach (var file in managed)
            {
                // For example, with a 1 MB limit and files of 600, 500 and 300 KB (oldest first),
                // 1400 KB is over the limit. The 600 KB file is deleted, leaving 800 KB, and the
                // loop stops.
                if (used <= limitBytes)
                {
                    break;
                }

                used -= file.Length;
                file.Delete();
                entries.RemoveAll(entry => entry.fileName == file.Name);
            }

            // Written even when nothing was deleted, which also saves the removal of entries whose
            // files were gone.
            WriteReplayIndex(entries);
        }

        /// <summary>
        /// Turns the Server-Sent Events of the stream into ServerEvent calls, one "data:" line
        /// per event; comments and other fields are skipped.
        /// </summary>
        private sealed class EventStreamHandler : DownloadHandlerScript
        {
            private readonly Action<ServerEvent> onEvent;
            /// <summary>
            /// One decoder lives for the whole stream, so a UTF-8 character split across two chunks
            /// is held until its remaining bytes arrive.
            /// </summary>
            private readonly Decoder decoder = Encoding.UTF8.GetDecoder();
            /// <summary>
            /// Holds an unfinished line between chunks.
            /// </summary>
            private readonly StringBuilder pending = new StringBuilder();

            public EventStreamHandler(Action<ServerEvent> onEvent)
            {
                this.onEvent = onEvent;
            }

            protected override bool ReceiveData(byte[] data, int dataLength)
            {
                var chars = new char[decoder.GetCharCount(data, 0, dataLength)];
                decoder.GetChars(data, 0, dataLength, chars, 0);
                pending.Append(chars);
                int newline;
                // Each complete line is cut out in turn; text after the last newline waits for the
                // next chunk.
                while ((newline = pending.ToString().IndexOf('\n')) >= 0)
                {
                    // Drops the '\r' of a CRLF line ending.
                    var line = pending.ToString(0, newline).TrimEnd('\r');
                    pending.Remove(0, newline + 1);
                    HandleLine(line);
                }

                // Returning true keeps the download running.
                return true;
            }

            private void HandleLine(string line)
            {
                // Only data lines are used. Event and id fields, comments and blank lines are
                // ignored, and each data line is parsed on its own rather than joined with the
                // next.
                if (!line.StartsWith("data:"))
                {
                    return;
                }

                // For example, a line "data: {...}" yields "{...}", with the space after the colon
                // removed.
                var json = line.Substring(5).TrimStart();
                var serverEvent = json.StartsWith("{") ? TryParse<ServerEvent>(json) : null;
                // A data line that is not a JSON object, or an event without a type, is dropped.
                if (serverEvent == null || string.IsNullOrEmpty(serverEvent.type))
                {
                    return;
                }

                onEvent?.Invoke(serverEvent);
            }
        }
    }

    /// <summary>
    /// A request that a coroutine can yield on; Result is set once the yield has finished. The
    /// request is sent on the first step, so one that is never yielded sends nothing.
    /// </summary>
    public sealed class ApiRequest<TResult> : IEnumerator where TResult : ApiResult
    {
        /// <summary>
        /// Set by Begin; the factory is called on the first MoveNext, which is when the request is
        /// sent.
        /// </summary>
        private Func<IEnumerator> start;
        private IEnumerator running;

        /// <summary>
        /// Null until the Send coroutine hands its result to Complete, which happens before
        /// MoveNext returns false.
        /// </summary>
        public TResult Result { get; private set; }

        public object Current => running?.Current;

        internal void Begin(Func<IEnumerator> start)
        {
            this.start = start;
        }

        internal void Complete(TResult result)
        {
            Result = result;
        }

        public bool MoveNext()
        {
            // Begin must come before the first MoveNext. The ??= makes the factory run only once.
            running ??= start();
            // Returns false once Send has finished, by which time Result is set.
            return running.MoveNext();
        }

        public void Reset()
        {
            // A request that has already been sent cannot be restarted.
            throw new NotSupportedException();
        }
    }
}
