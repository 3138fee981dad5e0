// Stand-in for the game's server: battles between two accounts. Rules are plain and few.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using ProjectMomentum.Client;

namespace ProjectMomentum.GameServer
{
    public sealed class Battle
    {
        public string Id;
        public Account Player1, Player2;
        public string CreatedAt = DateTime.UtcNow.ToString("O");
        public readonly Dictionary<string, AccountBookDto> Choices = new Dictionary<string, AccountBookDto>();
        public bool Revealed => Choices.Count == 2;

        public BattleDto Dto() => new BattleDto
        {
            id = Id,
            player1 = new BattleParticipantDto { id = Player1.Id, username = Player1.Username },
            player2 = new BattleParticipantDto { id = Player2.Id, username = Player2.Username },
            createdAt = CreatedAt,
            bookChoices = Revealed ? Choices.Select(c => new BattleBookChoiceDto { accountId = c.Key, book = c.Value }).ToArray() : Array.Empty<BattleBookChoiceDto>(),
            units = Array.Empty<BattleUnitDto>()
        };
    }

    public static partial class GameServerHost
    {
        private static readonly List<Battle> Battles = new List<Battle>();

        private static void ResetBattles() => Battles.Clear();

        private static Battle BattleOf(Account account) => Battles.FirstOrDefault(b => b.Player1 == account || b.Player2 == account);

        private static void MapBattles(WebApplication app)
        {
            Post<StartBattleRequest>(app, "/api/battles", true, StartBattle);
        }

        /// <summary>The defender acts second, so the attacker is player 1.</summary>
        private static object StartBattle(Account account, StartBattleRequest request)
        {
            var opponent = Accounts.FirstOrDefault(a => a.Id == request.opponentId);
            if (opponent == null || opponent == account || opponent.Location != "room") throw Fail(409, "That player is not in the room.");
            if (BattleOf(account) != null || BattleOf(opponent) != null) throw Fail(409, "That player is already in a battle.");
            var battle = new Battle { Id = "battle" + ++nextId, Player1 = request.asDefender ? opponent : account, Player2 = request.asDefender ? account : opponent };
            Battles.Add(battle);
            foreach (var player in new[] { account, opponent })
            {
                player.Location = "battle";
                foreach (var other in InRoom) Push(other, new ServerEvent { type = "user_left", user = player.User });
            }
            Push(opponent, new ServerEvent { type = "battle_started", battle = battle.Dto() });
            return battle.Dto();
        }
    }
}
