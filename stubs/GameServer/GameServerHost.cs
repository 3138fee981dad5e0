// Stand-in for the game's server: accounts, the room and its chat, the event stream and books,
// kept in memory. What it answers is computed from what the clients sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ProjectMomentum.Client;

namespace ProjectMomentum.GameServer
{
    public sealed class Account
    {
        public string Id, Username, Email, Password, VerificationCode, ResetCode, AcknowledgedChangelog;
        public bool Verified;
        public string Location = "menu";
        public string CreatedAt = DateTime.UtcNow.ToString("O");
        public readonly List<AccountBookDto> Books = new List<AccountBookDto>();
        public Channel<string> Stream;
        public AccountDto Dto => new AccountDto { id = Id, username = Username, email = Email, createdAt = CreatedAt };
        public ConnectedUserDto User => new ConnectedUserDto { id = Id, username = Username };
    }

    public sealed class GameData
    {
        public UnitTemplateDto[] unitTemplates;
        public BookTemplateDto[] bookTemplates;
        public UnitTemplateDto spellbook;
        public ChangelogReleaseDto changelog;
        public SaveAccountBookRequest defaultBook;
    }

    public sealed class ServerException : Exception
    {
        public readonly int Status;
        public ServerException(int status, string message) : base(message) { Status = status; }
    }

    public static partial class GameServerHost
    {
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true, PropertyNamingPolicy = null };
        private static readonly object Gate = new object();
        private static readonly Random Dice = new Random();
        private static readonly List<Account> Accounts = new List<Account>();
        private static readonly Dictionary<string, Account> Tokens = new Dictionary<string, Account>();
        private static GameData data;
        private static int nextId;

        public static WebApplication Build(string[] args)
        {
            data = JsonSerializer.Deserialize<GameData>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "gamedata.json")), Json);
            lock (Gate)
            {
                Accounts.Clear();
                Tokens.Clear();
                ResetBattles();
            }

            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.ClearProviders();
            builder.Services.Configure<HostOptions>(options => options.ShutdownTimeout = TimeSpan.FromSeconds(1));
            var app = builder.Build();
            app.MapGet("/api/version", () => Send(new ServerVersionResponse { version = "0.1.0-standin", channel = "dev", protocolVersion = 2, minimumClientProtocolVersion = 2 }));
            app.MapGet("/api/health", () => Send(new HealthResponse { status = "ok", release = "0.1.0-standin" }));
            Post<RegisterRequest>(app, "/api/auth/register", null, Register);
            Post<ResendVerificationRequest>(app, "/api/auth/resend-verification", null, ResendVerification);
            Post<VerifyEmailRequest>(app, "/api/auth/verify-email", null, VerifyEmail);
            Post<LoginRequest>(app, "/api/auth/login", null, Login);
            Post<ForgotPasswordRequest>(app, "/api/auth/forgot-password", null, ForgotPassword);
            Post<ResetPasswordRequest>(app, "/api/auth/reset-password", null, ResetPassword);
            Post<LogoutRequest>(app, "/api/auth/logout", true, (account, _) => Logout(account));
            Post<ChangelogAckRequest>(app, "/api/changelog/ack", true, (account, request) => { account.AcknowledgedChangelog = request.version; return new object(); });
            Post<EnterRoomRequest>(app, "/api/room/enter", true, (account, _) => EnterRoom(account));
            Post<LeaveRoomRequest>(app, "/api/room/leave", true, (account, _) => LeaveRoom(account));
            Get(app, "/api/room/users", account => RoomUsers());
            Post<SendChatRequest>(app, "/api/room/chat", true, Chat);
            Get(app, "/api/books", account => Books(account));
            app.MapPut("/api/books", (HttpContext context) => Handle<SaveAccountBookRequest>(context, true, SaveBook));
            app.MapGet("/api/events", EventStream);
            MapBattles(app);
            return app;
        }

        private static IResult Send(object value, int status = 200) =>
            value is RawJson raw ? Results.Text(raw.Text, "application/json") : Results.Json(value, Json, statusCode: status);

        private static Exception Fail(int status, string message) => new ServerException(status, message);

        private static void Post<T>(WebApplication app, string path, bool? authorized, Func<Account, T, object> handler) where T : class, new()
        {
            app.MapPost(path, (HttpContext context) => Handle(context, authorized == true, handler));
        }

        private static void Get(WebApplication app, string path, Func<Account, object> handler)
        {
            app.MapGet(path, (HttpContext context) => Handle<object>(context, true, (account, _) => handler(account)));
        }

        /// <summary>
        /// Reads the JSON body, finds the caller from the Bearer token, and answers the handler's
        /// value, or an ApiError with the status of the rule that refused the call.
        /// </summary>
        private static async Task Handle<T>(HttpContext context, bool authorized, Func<Account, T, object> handler) where T : class, new()
        {
            await Answer(context, authorized, handler).ExecuteAsync(context);
        }

        private static IResult Answer<T>(HttpContext context, bool authorized, Func<Account, T, object> handler) where T : class, new()
        {
            T body = null;
            if (context.Request.ContentLength > 0 || context.Request.Headers.ContainsKey("Transfer-Encoding"))
            {
                context.Request.EnableBuffering();
                try { body = JsonSerializer.DeserializeAsync<T>(context.Request.Body, Json).AsTask().GetAwaiter().GetResult(); }
                catch (JsonException) { return Send(new ApiError { message = "The request could not be read." }, 400); }
            }

            try
            {
                lock (Gate)
                {
                    var account = authorized ? Caller(context) : null;
                    return Send(handler(account, body ?? new T()));
                }
            }
            catch (ServerException e)
            {
                return Send(new ApiError { message = e.Message }, e.Status);
            }
        }

        private static Account Caller(HttpContext context)
        {
            var header = context.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ") ? header.Substring(7) : null;
            if (token != null && Tokens.TryGetValue(token, out var account)) return account;
            throw Fail(401, "Your session has ended. Please log in again.");
        }

        private static string NewCode() => Dice.Next(0, 1000000).ToString("D6");

        private static Account FindByEmail(string email) =>
            Accounts.FirstOrDefault(a => string.Equals(a.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

        private static object Register(Account _, RegisterRequest request)
        {
            if (request.client == null || request.client.protocolVersion < 2) throw Fail(426, "Please update the client.");
            if (string.IsNullOrWhiteSpace(request.username)) throw Fail(400, "Choose a username.");
            if (string.IsNullOrWhiteSpace(request.email) || !request.email.Contains('@')) throw Fail(400, "Enter a valid email address.");
            if ((request.password ?? string.Empty).Length < 6) throw Fail(400, "Password must be at least 6 characters.");
            if (Accounts.Any(a => a.Verified && string.Equals(a.Username, request.username.Trim(), StringComparison.OrdinalIgnoreCase))) throw Fail(409, "That username is taken.");
            if (Accounts.Any(a => a.Verified && string.Equals(a.Email, request.email.Trim(), StringComparison.OrdinalIgnoreCase))) throw Fail(409, "That email is already registered.");
            Accounts.RemoveAll(a => !a.Verified && string.Equals(a.Email, request.email.Trim(), StringComparison.OrdinalIgnoreCase));
            var account = new Account { Id = "u" + ++nextId, Username = request.username.Trim(), Email = request.email.Trim(), Password = request.password, VerificationCode = NewCode() };
            Accounts.Add(account);
            return Pending(account, "A verification code was sent to " + account.Email + ".");
        }

        private static RegistrationPendingResponse Pending(Account account, string message)
        {
            Console.WriteLine($"[mail] Verification code for {account.Email}: {account.VerificationCode}");
            return new RegistrationPendingResponse { email = account.Email, expiresAt = DateTime.UtcNow.AddMinutes(15).ToString("O"), message = message };
        }

        private static object ResendVerification(Account _, ResendVerificationRequest request)
        {
            var account = FindByEmail(request.email);
            if (account == null || account.Verified) throw Fail(404, "No account is waiting for that email code.");
            account.VerificationCode = NewCode();
            return Pending(account, "A new verification code was sent to " + account.Email + ".");
        }

        private static object VerifyEmail(Account _, VerifyEmailRequest request)
        {
            var account = FindByEmail(request.email);
            if (account == null || account.Verified || account.VerificationCode != request.code?.Trim()) throw Fail(400, "The verification code is not valid.");
            account.Verified = true;
            account.VerificationCode = null;
            var book = Upsert(account, data.defaultBook);
            book.slotIndex = 1;
            return SignIn(account);
        }

        private static object Login(Account _, LoginRequest request)
        {
            if (request.client == null || request.client.protocolVersion < 2) throw Fail(426, "Please update the client.");
            var name = request.usernameOrEmail?.Trim();
            var account = Accounts.FirstOrDefault(a => a.Verified && (string.Equals(a.Username, name, StringComparison.OrdinalIgnoreCase) || string.Equals(a.Email, name, StringComparison.OrdinalIgnoreCase)));
            if (account == null || account.Password != request.password) throw Fail(401, "Wrong username or password.");
            return SignIn(account);
        }

        private static AuthResponse SignIn(Account account)
        {
            var token = Guid.NewGuid().ToString("N");
            Tokens[token] = account;
            var battle = BattleOf(account);
            var revealed = battle != null && battle.Revealed;
            return new AuthResponse
            {
                token = token,
                user = account.Dto,
                state = new ClientStateDto { location = revealed ? "battle" : account.Location == "battle" ? "room" : account.Location, battleId = battle?.Id },
                battle = revealed ? battle.Dto() : null,
                unitTemplates = data.unitTemplates,
                pendingChangelog = account.AcknowledgedChangelog == data.changelog.version ? null : data.changelog
            };
        }

        private static object ForgotPassword(Account _, ForgotPasswordRequest request)
        {
            var account = FindByEmail(request.email);
            if (account != null && account.Verified)
            {
                account.ResetCode = NewCode();
                Console.WriteLine($"[mail] Password reset code for {account.Email}: {account.ResetCode}");
            }
            return new object();
        }

        private static object ResetPassword(Account _, ResetPasswordRequest request)
        {
            var account = FindByEmail(request.email);
            if (account == null || account.ResetCode == null || account.ResetCode != request.code?.Trim()) throw Fail(400, "The reset code is not valid.");
            if ((request.newPassword ?? string.Empty).Length < 6) throw Fail(400, "Password must be at least 6 characters.");
            account.Password = request.newPassword;
            account.ResetCode = null;
            return new object();
        }

        private static object Logout(Account account)
        {
            foreach (var token in Tokens.Where(t => t.Value == account).Select(t => t.Key).ToList()) Tokens.Remove(token);
            if (account.Location == "room") LeaveRoom(account);
            account.Stream?.Writer.TryComplete();
            account.Stream = null;
            return new object();
        }

        private static IEnumerable<Account> InRoom => Accounts.Where(a => a.Location == "room");

        public static void Push(Account account, ServerEvent serverEvent)
        {
            account?.Stream?.Writer.TryWrite(JsonSerializer.Serialize(serverEvent, Json));
        }

        private static object EnterRoom(Account account)
        {
            if (BattleOf(account) != null) throw Fail(409, "Finish your battle first.");
            if (account.Location != "room")
            {
                foreach (var other in InRoom) Push(other, new ServerEvent { type = "user_joined", user = account.User });
                account.Location = "room";
            }
            return new object();
        }

        private static object LeaveRoom(Account account)
        {
            account.Location = "menu";
            foreach (var other in InRoom) Push(other, new ServerEvent { type = "user_left", user = account.User });
            return new object();
        }

        private static object RoomUsers() => new LobbyUsersResponse
        {
            users = InRoom.Select(a => a.User).ToArray(),
            onlinePlayerCount = Accounts.Count(a => Tokens.ContainsValue(a))
        };

        private static object Chat(Account account, SendChatRequest request)
        {
            if (account.Location != "room") throw Fail(409, "Enter the room to chat.");
            var message = request.message?.Trim();
            if (string.IsNullOrEmpty(message)) throw Fail(400, "The message is empty.");
            var chat = new ChatMessageDto { senderId = account.Id, senderUsername = account.Username, message = message, sentAt = DateTime.UtcNow.ToString("O") };
            foreach (var member in InRoom) Push(member, new ServerEvent { type = "room_chat", chat = chat });
            return new object();
        }

        /// <summary>One stream per user: a new stream replaces the old one, which then ends.</summary>
        private static async Task EventStream(HttpContext context)
        {
            Channel<string> channel;
            lock (Gate)
            {
                Account account;
                try { account = Caller(context); }
                catch (ServerException e)
                {
                    context.Response.StatusCode = e.Status;
                    return;
                }
                account.Stream?.Writer.TryComplete();
                channel = account.Stream = Channel.CreateUnbounded<string>();
            }

            context.Response.ContentType = "text/event-stream";
            await context.Response.WriteAsync(": connected\n\n");
            await context.Response.Body.FlushAsync();
            try
            {
                await foreach (var message in channel.Reader.ReadAllAsync(context.RequestAborted))
                {
                    await context.Response.WriteAsync("data: " + message + "\n\n");
                    await context.Response.Body.FlushAsync();
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private static object Books(Account account) => new BooksResponse
        {
            templates = data.bookTemplates,
            books = account.Books.OrderBy(b => b.slotIndex).ToArray(),
            unitTemplates = data.unitTemplates
        };

        private static UnitTemplateDto Template(string code) =>
            data.unitTemplates.FirstOrDefault(t => string.Equals(t.code, code, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The same rules the client's editor follows: unit levels per book level, the template's
        /// prohibited tags, and at most 20 units in one level.
        /// </summary>
        private static object SaveBook(Account account, SaveAccountBookRequest request)
        {
            var template = data.bookTemplates.FirstOrDefault(t => t.id == request.bookTemplateId) ?? throw Fail(400, "Choose a book template first.");
            if (request.slotIndex < 1 || request.slotIndex > 3) throw Fail(400, "Book slots are 1 to 3.");
            foreach (var unit in request.units ?? Array.Empty<AccountBookUnitWriteDto>())
            {
                var unitTemplate = Template(unit.unitCode);
                if (unitTemplate == null || unit.quantity <= 0) throw Fail(400, "Unknown unit in level " + unit.bookLevel + ".");
                bool allowed = unit.bookLevel == 1 ? unitTemplate.level <= 2 && unitTemplate.level >= 1 : unit.bookLevel == 2 ? unitTemplate.level == 2 || unitTemplate.level == 3 : unit.bookLevel == 3 && unitTemplate.level == 3;
                if (!allowed) throw Fail(400, unitTemplate.name + " is not allowed in level " + unit.bookLevel + ".");
                if ((unitTemplate.tags ?? Array.Empty<string>()).Intersect(template.prohibitedTags ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase).Any())
                    throw Fail(400, template.name + " does not allow " + unitTemplate.name + ".");
            }
            foreach (var level in (request.units ?? Array.Empty<AccountBookUnitWriteDto>()).GroupBy(u => u.bookLevel))
                if (level.Sum(u => u.quantity) > 20) throw Fail(400, "Level " + level.Key + " has more than 20 units.");
            return Upsert(account, request);
        }

        private static AccountBookDto Upsert(Account account, SaveAccountBookRequest request)
        {
            var template = data.bookTemplates.First(t => t.id == request.bookTemplateId);
            var book = account.Books.FirstOrDefault(b => !string.IsNullOrEmpty(request.bookId) && b.id == request.bookId)
                ?? account.Books.FirstOrDefault(b => b.slotIndex == request.slotIndex);
            if (book == null)
            {
                book = new AccountBookDto { id = "b" + ++nextId };
                account.Books.Add(book);
            }
            book.slotIndex = request.slotIndex;
            book.bookTemplateId = template.id;
            book.templateCode = template.code;
            book.templateName = template.name;
            book.description = template.description;
            book.upgrade1Cost = template.upgrade1Cost;
            book.upgrade2Cost = template.upgrade2Cost;
            book.customName = request.customName ?? string.Empty;
            book.units = (request.units ?? Array.Empty<AccountBookUnitWriteDto>()).Select(u => new AccountBookUnitDto
            {
                bookLevel = u.bookLevel, slotIndex = u.slotIndex, unitCode = u.unitCode, unitName = Template(u.unitCode)?.name, quantity = u.quantity
            }).ToArray();
            return book;
        }
    }
}
