/*
 * Declares plain field-only data types for account, lobby, book, battle, changelog and replay
 * requests and responses, plus a family of result wrappers. The data types nest into one another:
 * AuthResponse carries an AccountDto, a ClientStateDto, a BattleDto and unit templates, BattleDto
 * holds units, a BattleStateDto and book choices, and every buff wrapper holds one shared BuffDto
 * shape. Result types all expose Success, Body and ErrorMessage, and each subclass adds one typed
 * payload. Their setters are not public, so instances come only from the static Ok and Fail
 * factories. Callers must check Success before reading a payload, because the Fail factories leave
 * it unset.
 */
using System;

namespace ProjectMomentum.Client
{
    /// <summary>
    /// RegisterRequest, LoginRequest and VerifyEmailRequest are the only requests here that carry a
    /// ClientCompatibilityDto. ResendVerificationRequest, ForgotPasswordRequest and
    /// ResetPasswordRequest send only email-based fields.
    /// </summary>
    [Serializable]
    public sealed class RegisterRequest
    {
        public string username;
        public string email;
        public string password;
        public ClientCompatibilityDto client;
    }

    [Serializable]
    public sealed class LoginRequest
    {
        public string usernameOrEmail;
        public string password;
        public ClientCompatibilityDto client;
    }

    [Serializable]
    public sealed class VerifyEmailRequest
    {
        public string email;
        public string code;
        public ClientCompatibilityDto client;
    }

    /// <summary>
    /// Holds no token, unlike AuthResponse. expiresAt is kept as a raw string, and nothing in these
    /// types parses it.
    /// </summary>
    [Serializable]
    public sealed class RegistrationPendingResponse
    {
        public string email;
        public string expiresAt;
        public string message;
    }

    [Serializable]
    public sealed class ResendVerificationRequest
    {
        public string email;
    }

    [Serializable]
    public sealed class ForgotPasswordRequest
    {
        public string email;
    }

    [Serializable]
    public sealed class ResetPasswordRequest
    {
        public string email;
        public string code;
        public string newPassword;
    }

    /// <summary>
    /// protocolVersion is a plain int that lines up with ServerVersionResponse.protocolVersion and
    /// minimumClientProtocolVersion. No comparison between them happens in these types.
    /// </summary>
    [Serializable]
    public sealed class ClientCompatibilityDto
    {
        public string version;
        public int protocolVersion;
    }

    /// <summary>
    /// LogoutRequest, EnterRoomRequest, LeaveRoomRequest and QuitBattleRequest declare no fields.
    /// An instance written by a field-based serializer is therefore an empty object.
    /// </summary>
    [Serializable]
    public sealed class LogoutRequest
    {
    }

    [Serializable]
    public sealed class EnterRoomRequest
    {
    }

    [Serializable]
    public sealed class LeaveRoomRequest
    {
    }

    /// <summary>
    /// Bundles a session in one reply: token, account, location state, current battle, unit
    /// templates and a changelog release. battle and pendingChangelog are reference fields and may
    /// be null.
    /// </summary>
    [Serializable]
    public sealed class AuthResponse
    {
        public string token;
        public AccountDto user;
        public ClientStateDto state;
        public BattleDto battle;
        public UnitTemplateDto[] unitTemplates;
        public ChangelogReleaseDto pendingChangelog;
    }

    /// <summary>
    /// Sends back only a version string, the same kind of value as ChangelogReleaseDto.version.
    /// </summary>
    [Serializable]
    public sealed class ChangelogAckRequest
    {
        public string version;
    }

    [Serializable]
    public sealed class ChangelogReleaseDto
    {
        public string version;
        public string previousVersion;
        public string publishedAtUtc;
        public string title;
        public string summary;
        public string[] highlights;
        public string[] changes;
        public ChangelogAdminChangeDto[] adminChanges;
    }

    /// <summary>
    /// Each admin change lists its field edits as name/before/after strings, so values of every
    /// underlying type arrive as text.
    /// </summary>
    [Serializable]
    public sealed class ChangelogAdminChangeDto
    {
        public string type;
        public string code;
        public string label;
        public string operation;
        public ChangelogFieldChangeDto[] fields;
    }

    [Serializable]
    public sealed class ChangelogFieldChangeDto
    {
        public string name;
        public string before;
        public string after;
    }

    [Serializable]
    public sealed class HealthResponse
    {
        public string status;
        public string release;
    }

    /// <summary>
    /// Carries two protocol numbers, the server's own and the lowest client protocol it reports.
    /// These can be checked against ClientCompatibilityDto.protocolVersion.
    /// </summary>
    [Serializable]
    public sealed class ServerVersionResponse
    {
        public string version;
        public string channel;
        public int protocolVersion;
        public int minimumClientProtocolVersion;
    }

    [Serializable]
    public sealed class ReplayListResponse
    {
        public ReplaySummaryDto[] replays;
    }

    /// <summary>
    /// Holds replay metadata only, with no frames; the frames live in ReplayPayloadDto.
    /// compressedSize and payloadSha256 describe that payload, and the timestamps stay strings.
    /// </summary>
    [Serializable]
    public sealed class ReplaySummaryDto
    {
        public string battleId;
        public BattleParticipantDto player1;
        public BattleParticipantDto player2;
        public string startedAt;
        public string finishedAt;
        public string winnerId;
        public string endReason;
        public string gameVersion;
        public int formatVersion;
        public int durationMs;
        public int compressedSize;
        public string payloadSha256;
    }

    /// <summary>
    /// Unlike the other data types, this one is not marked [Serializable]. It pairs a path on disk
    /// with a ReplaySummaryDto. It also repeats the fileName, payloadSha256 and managed trio that
    /// ReplayIndexEntryDto stores, where the index entry keeps only a battleId instead of a full
    /// summary.
    /// </summary>
    public sealed class LocalReplayFile
    {
        public string path;
        public string fileName;
        public string payloadSha256;
        public bool managed;
        public ReplaySummaryDto summary;
    }

    [Serializable]
    public sealed class ReplayIndexDto
    {
        public ReplayIndexEntryDto[] entries;
    }

    [Serializable]
    public sealed class ReplayIndexEntryDto
    {
        public string fileName;
        public string battleId;
        public string payloadSha256;
        public bool managed;
    }

    /// <summary>
    /// Repeats formatVersion, gameVersion and durationMs, which ReplaySummaryDto also carries, so a
    /// payload holds those values without its summary.
    /// </summary>
    [Serializable]
    public sealed class ReplayPayloadDto
    {
        public int formatVersion;
        public string gameVersion;
        public int durationMs;
        public ReplayFrameDto[] frames;
    }

    /// <summary>
    /// A frame carries changedUnits, removedUnitIds and unitEffects rather than a full unit list,
    /// so one frame alone does not describe the whole board. sequence and offsetMs place the frame
    /// in time. Fields a frame type does not use may stay null.
    /// </summary>
    [Serializable]
    public sealed class ReplayFrameDto
    {
        public int sequence;
        public int offsetMs;
        public string type;
        public string actorUnitId;
        public string[] unitIds;
        public string skillCode;
        public BattleUnitDto[] changedUnits;
        public string[] removedUnitIds;
        public ReplayUnitEffectDto[] unitEffects;
        public ReplayBattleStateDto state;
        public string winnerId;
    }

    /// <summary>
    /// One entry per affected unit, with sourceUnitId naming the other unit involved. defeated is
    /// separate from healthDelta and is not derived from it here.
    /// </summary>
    [Serializable]
    public sealed class ReplayUnitEffectDto
    {
        public string unitId;
        public string sourceUnitId;
        public int healthDelta;
        public bool defeated;
    }

    /// <summary>
    /// Replay counterpart of BattleStateDto. It drops battleId, remainingSummons and bookLevels,
    /// and replaces the turnStartedAt string with the integer turnStartedOffsetMs.
    /// </summary>
    [Serializable]
    public sealed class ReplayBattleStateDto
    {
        public int round;
        public string activeUnitId;
        public string activeOwnerId;
        public int turnStartedOffsetMs;
        public string[] queue;
        public PlayerResourcesDto[] resources;
        public ResourceChangeDto[] resourceChanges;
    }

    [Serializable]
    public sealed class AccountDto
    {
        public string id;
        public string username;
        public string email;

        public string createdAt;
    }

    /// <summary>
    /// onlinePlayerCount is a separate field and is not computed from users.Length here, so the two
    /// can differ.
    /// </summary>
    [Serializable]
    public sealed class LobbyUsersResponse
    {
        public ConnectedUserDto[] users;
        public int onlinePlayerCount;
    }

    [Serializable]
    public sealed class ClientStateDto
    {
        public string location;
        public string roomId;
        public string battleId;
    }

    /// <summary>
    /// Has the same two fields as BattleParticipantDto, but the types are distinct and no
    /// conversion between them exists here.
    /// </summary>
    [Serializable]
    public sealed class ConnectedUserDto
    {
        public string id;
        public string username;
    }

    /// <summary>
    /// asDefender defaults to false, so a request built without setting it asks for the
    /// non-defender side.
    /// </summary>
    [Serializable]
    public sealed class StartBattleRequest
    {
        public string opponentId;
        public bool asDefender;
    }

    /// <summary>
    /// units uses AccountBookUnitWriteDto, which is AccountBookUnitDto without unitName.
    /// bookTemplateId is a long, matching BookTemplateDto.id.
    /// </summary>
    [Serializable]
    public sealed class SaveAccountBookRequest
    {
        public string bookId;
        public long bookTemplateId;
        public int slotIndex;
        public string customName;
        public AccountBookUnitWriteDto[] units;
    }

    [Serializable]
    public sealed class SelectBattleBookRequest
    {
        public string bookId;
    }

    [Serializable]
    public sealed class QuitBattleRequest
    {
    }

    /// <summary>
    /// Unlike BattleActionRequest, it has no -1 defaults, so cellIndex and slotIndex left unset on
    /// a new instance are 0.
    /// </summary>
    [Serializable]
    public sealed class SummonUnitRequest
    {
        public int cellIndex;
        public string unitType;
        public int slotIndex;
    }

    [Serializable]
    public sealed class BattleActionRequest
    {
        public string action;
        public string targetOwnerId;
        /// <summary>
        /// On an instance created with new, these -1 defaults keep an unset target or destination
        /// cell distinct from cell index 0.
        /// </summary>
        public int targetCellIndex = -1;
        public int destinationCellIndex = -1;
    }

    [Serializable]
    public sealed class SendChatRequest
    {
        public string message;
    }

    /// <summary>
    /// A full battle snapshot: both participants, every unit, the current state and any pending
    /// book choices.
    /// </summary>
    [Serializable]
    public sealed class BattleDto
    {
        public string id;
        public BattleParticipantDto player1;
        public BattleParticipantDto player2;

        public string createdAt;
        public BattleUnitDto[] units;
        public BattleStateDto state;
        public BattleBookChoiceDto[] bookChoices;
    }

    [Serializable]
    public sealed class BattleParticipantDto
    {
        public string id;
        public string username;
    }

    /// <summary>
    /// A live unit differs from UnitTemplateDto. It splits hp into health and maxHealth, records
    /// ownerId and cellIndex, and adds activeBuffs and displayState. It drops name, level,
    /// upgradesFrom and positionBuffs.
    /// </summary>
    [Serializable]
    public sealed class BattleUnitDto
    {
        public string id;
        public string battleId;
        public string ownerId;
        public string unitType;
        public int cellIndex;
        public int health;
        public int maxHealth;
        public int speed;
        public int minDamage;
        public int maxDamage;
        public string spriteKey;
        public int healthGain;
        public int manaGain;
        public int aetherCost;
        public string[] tags;
        public UnitSkillSlotDto[] skills;
        public PassiveDto[] passives;
        public ActiveBuffDto[] activeBuffs;
        public string displayState;
    }

    [Serializable]
    public sealed class UnitTemplateDto
    {
        public string code;
        public string name;
        public int level;
        public int hp;
        public int speed;
        public int minDamage;
        public int maxDamage;
        public int healthGain;
        public int manaGain;
        public int aetherCost;
        public string spriteKey;
        public string[] tags;
        public UnitSkillSlotDto[] skills;
        public PassiveDto[] passives;
        public string[] upgradesFrom;
        public PositionBuffDto[] positionBuffs;
    }

    /// <summary>
    /// effects is a single string rather than structured data. prohibitedTags sits alongside the
    /// unit tags found on UnitTemplateDto.tags.
    /// </summary>
    [Serializable]
    public sealed class BookTemplateDto
    {
        public long id;
        public string code;
        public string name;
        public string description;
        public int upgrade1Cost;
        public int upgrade2Cost;
        public string effects;
        public string[] prohibitedTags;
    }

    /// <summary>
    /// The read form of a book unit. It adds unitName to the fields that AccountBookUnitWriteDto
    /// sends back.
    /// </summary>
    [Serializable]
    public sealed class AccountBookUnitDto
    {
        public int bookLevel;
        public int slotIndex;
        public string unitCode;
        public string unitName;
        public int quantity;
    }

    [Serializable]
    public sealed class AccountBookUnitWriteDto
    {
        public int bookLevel;
        public int slotIndex;
        public string unitCode;
        public int quantity;
    }

    /// <summary>
    /// Copies the template's code, name, description and upgrade costs next to bookTemplateId. A
    /// book therefore arrives readable without a matching BookTemplateDto.
    /// </summary>
    [Serializable]
    public sealed class AccountBookDto
    {
        public string id;
        public long bookTemplateId;
        public string templateCode;
        public string templateName;
        public string description;
        public int upgrade1Cost;
        public int upgrade2Cost;
        public string customName;
        public int slotIndex;
        public bool isEquipped;
        public AccountBookUnitDto[] units;
    }

    [Serializable]
    public sealed class BooksResponse
    {
        public BookTemplateDto[] templates;
        public AccountBookDto[] books;
        public UnitTemplateDto[] unitTemplates;
    }

    [Serializable]
    public sealed class BattleBookChoiceDto
    {
        public string accountId;
        public AccountBookDto book;
    }

    /// <summary>
    /// ready sits beside a battle reference that may be null.
    /// </summary>
    [Serializable]
    public sealed class BattleBookSelectionResponse
    {
        public bool ready;
        public BattleDto battle;
    }

    [Serializable]
    public sealed class UnitSkillSlotDto
    {
        public int slot;
        public SkillDto skill;
    }

    [Serializable]
    public sealed class SkillDto
    {
        public string code;
        public string name;
        public string description;
        public int manaCost;
        public int aetherGain;
        public int aetherCost;
        public string spriteKey;
        public string attackShape;
        public string attackType;
        public float multiplier;
        public int healAmount;
        public string[] tags;
        public SkillBuffDto[] buffs;
    }

    /// <summary>
    /// One shape serves every buff kind. PassiveBuffDto, SkillBuffDto, ActiveBuffDto and
    /// PositionBuffDto each wrap it and add their own targeting or duration fields.
    /// </summary>
    [Serializable]
    public sealed class BuffDto
    {
        public string code;
        public string name;
        public string description;
        public bool isDebuff;
        public bool isDispellable;
        public string spriteKey;
        public float damageReduction;
        public string requiredAttackType;
        public string[] requiredSkillTags;
        public string[] excludedSkillTags;
        public string stacking;
        public string sourceLabel;
        public float damageTakenMultiplier;
        public string[] immuneBuffCodes;
        public int manaGainModifier;
        public int turnDamage;
        public string turnDamageTag;
        public int turnAetherGain;
        public bool spreadsToAdjacent;
        public int spreadDurationTurns;
        public string expireBuffCode;
        public int expireBuffDurationTurns;
    }

    [Serializable]
    public sealed class PassiveDto
    {
        public string code;
        public string name;
        public string description;
        public string spriteKey;
        public string hook;
        public PassiveBuffDto[] buffs;
    }

    [Serializable]
    public sealed class PassiveBuffDto
    {
        public BuffDto buff;
        public string target;
    }

    [Serializable]
    public sealed class SkillBuffDto
    {
        public BuffDto buff;
        public string target;
        /// <summary>
        /// Only the skill wrapper carries a starting duration. ActiveBuffDto instead tracks
        /// remainingTurns and stackCount.
        /// </summary>
        public int durationTurns;
    }

    [Serializable]
    public sealed class ActiveBuffDto
    {
        public BuffDto buff;
        public int remainingTurns;
        public int stackCount;
        public string sourceOwnerId;
    }

    [Serializable]
    public sealed class PositionBuffDto
    {
        public BuffDto buff;
        public string targetSide;
        public string targetShape;
    }

    /// <summary>
    /// Live state stamps the turn start with the turnStartedAt string. remainingSummons and
    /// bookLevels are kept per owner, and the replay state has no such fields.
    /// </summary>
    [Serializable]
    public sealed class BattleStateDto
    {
        public string battleId;
        public int round;
        public string activeUnitId;
        public string activeOwnerId;
        public string turnStartedAt;
        public string[] queue;
        public PlayerResourcesDto[] resources;
        public ResourceChangeDto[] resourceChanges;
        public RemainingSummonDto[] remainingSummons;
        public BattleBookLevelDto[] bookLevels;
    }

    /// <summary>
    /// One entry per owner and slot, giving the unitCode and how many of it remain.
    /// </summary>
    [Serializable]
    public sealed class RemainingSummonDto
    {
        public string ownerId;
        public int slotIndex;
        public string unitCode;
        public int remaining;
    }

    [Serializable]
    public sealed class BattleBookLevelDto
    {
        public string ownerId;
        public int level;
    }

    [Serializable]
    public sealed class PlayerResourcesDto
    {
        public string ownerId;
        public int health;
        public int mana;
        public int aether;
    }

    [Serializable]
    public sealed class ResourceChangeDto
    {
        public string ownerId;
        public string resource;
        public int amount;
        public string reason;
    }

    /// <summary>
    /// A single flat shape carries the fields for many event kinds side by side, with type as the
    /// discriminator. Fields that an event does not use can be null, or 0 for none of these since
    /// all are references or strings.
    /// </summary>
    [Serializable]
    public sealed class ServerEvent
    {
        public string type;
        public ConnectedUserDto user;
        public BattleDto battle;
        public BattleUnitDto unit;
        public BattleUnitDto[] units;
        public BattleUnitDto attacker;
        public string skillCode;
        public string removedUnitId;
        public BattleStateDto battleState;
        public BattleUnitDto[] updatedUnits;
        public BattleBookChoiceDto[] bookChoices;
        public ChatMessageDto chat;
        public string roomId;
        public string battleId;
        public string winnerId;
        public string message;
    }

    [Serializable]
    public sealed class ChatMessageDto
    {
        public string senderId;
        public string senderUsername;
        public string message;
        public string sentAt;
    }

    /// <summary>
    /// Carries only a message string.
    /// </summary>
    [Serializable]
    public sealed class ApiError
    {
        public string message;
    }

    /// <summary>
    /// Setters are protected, so only this class and its subclasses can set values. Ok sets
    /// ErrorMessage to an empty string, and Fail sets Body to an empty string. Fail stores
    /// errorMessage exactly as passed, null included.
    /// </summary>
    public class ApiResult
    {
        public bool Success { get; protected set; }
        public string Body { get; protected set; }
        public string ErrorMessage { get; protected set; }

        /// <summary>
        /// The only factory that fills Body. Every typed subclass's Ok leaves Body empty and puts
        /// the data in its own property.
        /// </summary>
        public static ApiResult Ok(string body)
        {
            return new ApiResult { Success = true, Body = body, ErrorMessage = string.Empty };
        }

        public static ApiResult Fail(string errorMessage)
        {
            return new ApiResult { Success = false, Body = string.Empty, ErrorMessage = errorMessage };
        }
    }

    /// <summary>
    /// This pattern repeats in every subclass below. Fail is marked new, so AuthResult.Fail returns
    /// an AuthResult. Ok needs no new because its parameter type differs, which means
    /// AuthResult.Ok("x") still binds to the base Ok(string) and returns a plain ApiResult.
    /// </summary>
    public sealed class AuthResult : ApiResult
    {
        public AuthResponse Auth { get; private set; }

        public static AuthResult Ok(AuthResponse auth)
        {
            return new AuthResult { Success = true, Body = string.Empty, ErrorMessage = string.Empty, Auth = auth };
        }

        public new static AuthResult Fail(string errorMessage)
        {
            // Auth is not set here and stays null, so code reading Auth must check Success first.
            return new AuthResult { Success = false, Body = string.Empty, ErrorMessage = errorMessage };
        }
    }

    public sealed class RegistrationResult : ApiResult
    {
        public RegistrationPendingResponse Registration { get; private set; }

        public static RegistrationResult Ok(RegistrationPendingResponse registration)
        {
            return new RegistrationResult { Success = true, Body = string.Empty, ErrorMessage = string.Empty, Registration = registration };
        }

        public new static RegistrationResult Fail(string errorMessage)
        {
            return new RegistrationResult { Success = false, Body = string.Empty, ErrorMessage = errorMessage };
        }
    }

    public sealed class LobbyResult : ApiResult
    {
        public LobbyUsersResponse Lobby { get; private set; }

        public static LobbyResult Ok(LobbyUsersResponse lobby)
        {
            return new LobbyResult { Success = true, Body = string.Empty, ErrorMessage = string.Empty, Lobby = lobby };
        }

        public new static LobbyResult Fail(string errorMessage)
        {
            return new LobbyResult { Success = false, Body = string.Empty, ErrorMessage = errorMessage };
        }
    }

    public sealed class BattleResult : ApiResult
    {
        public BattleDto Battle { get; private set; }

        public static BattleResult Ok(BattleDto battle)
        {
            return new BattleResult { Success = true, Body = string.Empty, ErrorMessage = string.Empty, Battle = battle };
        }

        public new static BattleResult Fail(string errorMessage)
        {
            return new BattleResult { Success = false, Body = string.Empty, ErrorMessage = errorMessage };
        }
    }

    public sealed class BooksResult : ApiResult
    {
        public BooksResponse Books { get; private set; }

        public static BooksResult Ok(BooksResponse books)
        {
            return new BooksResult { Success = true, Body = string.Empty, ErrorMessage = string.Empty, Books = books };
        }

        public new static BooksResult Fail(string errorMessage)
        {
            return new BooksResult { Success = false, Body = string.Empty, ErrorMessage = errorMessage };
        }
    }

    public sealed class AccountBookResult : ApiResult
    {
        public AccountBookDto Book { get; private set; }

        public static AccountBookResult Ok(AccountBookDto book)
        {
            return new AccountBookResult { Success = true, Body = string.Empty, ErrorMessage = string.Empty, Book = book };
        }

        public new static AccountBookResult Fail(string errorMessage)
        {
            return new AccountBookResult { Success = false, Body = string.Empty, ErrorMessage = errorMessage };
        }
    }

    public sealed class BattleBookSelectionResult : ApiResult
    {
        public BattleBookSelectionResponse Selection { get; private set; }

        public static BattleBookSelectionResult Ok(BattleBookSelectionResponse selection)
        {
            return new BattleBookSelectionResult { Success = true, Body = string.Empty, ErrorMessage = string.Empty, Selection = selection };
        }

        public new static BattleBookSelectionResult Fail(string errorMessage)
        {
            return new BattleBookSelectionResult { Success = false, Body = string.Empty, ErrorMessage = errorMessage };
        }
    }

    public sealed class ReplayListResult : ApiResult
    {
        public ReplayListResponse ReplayList { get; private set; }

        public static ReplayListResult Ok(ReplayListResponse replayList)
        {
            return new ReplayListResult { Success = true, Body = string.Empty, ErrorMessage = string.Empty, ReplayList = replayList };
        }

        public new static ReplayListResult Fail(string errorMessage)
        {
            return new ReplayListResult { Success = false, Body = string.Empty, ErrorMessage = errorMessage };
        }
    }

    /// <summary>
    /// Holds the same ReplayPayloadDto type as ReplayPayloadResult, but exposes it as Replay rather
    /// than Payload.
    /// </summary>
    public sealed class ReplayDownloadResult : ApiResult
    {
        public ReplayPayloadDto Replay { get; private set; }

        public static ReplayDownloadResult Ok(ReplayPayloadDto replay)
        {
            return new ReplayDownloadResult { Success = true, Body = string.Empty, ErrorMessage = string.Empty, Replay = replay };
        }

        public new static ReplayDownloadResult Fail(string errorMessage)
        {
            return new ReplayDownloadResult { Success = false, Body = string.Empty, ErrorMessage = errorMessage };
        }
    }

    /// <summary>
    /// Wraps a ReplaySummaryDto, the same type used in ReplayListResponse.replays.
    /// </summary>
    public sealed class GameResultResult : ApiResult
    {
        public ReplaySummaryDto Summary { get; private set; }

        public static GameResultResult Ok(ReplaySummaryDto summary)
        {
            return new GameResultResult { Success = true, Body = string.Empty, ErrorMessage = string.Empty, Summary = summary };
        }

        public new static GameResultResult Fail(string errorMessage)
        {
            return new GameResultResult { Success = false, Body = string.Empty, ErrorMessage = errorMessage };
        }
    }

    public sealed class ReplayPayloadResult : ApiResult
    {
        public ReplayPayloadDto Payload { get; private set; }

        public static ReplayPayloadResult Ok(ReplayPayloadDto payload)
        {
            return new ReplayPayloadResult { Success = true, Body = string.Empty, ErrorMessage = string.Empty, Payload = payload };
        }

        public new static ReplayPayloadResult Fail(string errorMessage)
        {
            return new ReplayPayloadResult { Success = false, Body = string.Empty, ErrorMessage = errorMessage };
        }
    }

    /// <summary>
    /// Unlike the other subclasses, this one keeps its array payload non-null on both paths. For
    /// example, Ok(null, 2) yields Replays of length 0 and InvalidFileCount 2.
    /// </summary>
    public sealed class LocalReplayScanResult : ApiResult
    {
        public LocalReplayFile[] Replays { get; private set; }
        public int InvalidFileCount { get; private set; }

        public static LocalReplayScanResult Ok(LocalReplayFile[] replays, int invalidFileCount)
        {
            return new LocalReplayScanResult
            {
                Success = true,
                Body = string.Empty,
                ErrorMessage = string.Empty,
                Replays = replays ?? Array.Empty<LocalReplayFile>(),
                InvalidFileCount = invalidFileCount
            };
        }

        /// <summary>
        /// Replays is set to an empty array, and InvalidFileCount stays at its default of 0.
        /// </summary>
        public new static LocalReplayScanResult Fail(string errorMessage)
        {
            return new LocalReplayScanResult { Success = false, Body = string.Empty, ErrorMessage = errorMessage, Replays = Array.Empty<LocalReplayFile>() };
        }
    }
}
