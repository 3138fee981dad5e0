// Stand-in for the game's server: battles between two accounts and their replays. The rules are
// plain and few, just enough for every battle screen of the client to run on real events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using ProjectMomentum.Client;

namespace ProjectMomentum.GameServer
{
    public sealed class Battle
    {
        public const int StartingHealth = 500, StartingMana = 10, TurnSeconds = 60;
        public string Id;
        public Account Player1, Player2;
        public DateTime Started = DateTime.UtcNow;
        public readonly Dictionary<string, AccountBookDto> Choices = new Dictionary<string, AccountBookDto>();
        public readonly List<BattleUnitDto> Units = new List<BattleUnitDto>();
        public readonly Dictionary<string, PlayerResourcesDto> Resources = new Dictionary<string, PlayerResourcesDto>();
        public readonly Dictionary<string, int> BookLevels = new Dictionary<string, int>();
        public readonly List<RemainingSummonDto> Remaining = new List<RemainingSummonDto>();
        public readonly List<ReplayFrameDto> Frames = new List<ReplayFrameDto>();
        public List<string> Queue = new List<string>();
        public int Round, QueueIndex;
        public DateTime TurnStarted;
        public string WinnerId, EndReason, PayloadJson;
        public ReplaySummaryDto Summary;
        public bool Revealed => Choices.Count == 2;
        public bool Ended => Summary != null;
        public Account Opponent(Account account) => account == Player1 ? Player2 : Player1;
        public BattleUnitDto Active => Units.FirstOrDefault(u => u.id == (QueueIndex < Queue.Count ? Queue[QueueIndex] : null));
        public string Time(DateTime at) => at.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

        public BattleStateDto State(ResourceChangeDto[] changes = null) => new BattleStateDto
        {
            battleId = Id,
            round = Round,
            activeUnitId = Active?.id,
            activeOwnerId = Active?.ownerId,
            turnStartedAt = Time(TurnStarted),
            queue = Queue.Skip(QueueIndex).ToArray(),
            resources = Resources.Values.ToArray(),
            resourceChanges = changes ?? Array.Empty<ResourceChangeDto>(),
            remainingSummons = Remaining.ToArray(),
            bookLevels = BookLevels.Select(b => new BattleBookLevelDto { ownerId = b.Key, level = b.Value }).ToArray()
        };

        public BattleDto Dto() => new BattleDto
        {
            id = Id,
            player1 = new BattleParticipantDto { id = Player1.Id, username = Player1.Username },
            player2 = new BattleParticipantDto { id = Player2.Id, username = Player2.Username },
            createdAt = Time(Started),
            bookChoices = Revealed ? Choices.Select(c => new BattleBookChoiceDto { accountId = c.Key, book = c.Value }).ToArray() : Array.Empty<BattleBookChoiceDto>(),
            units = Revealed ? Units.ToArray() : Array.Empty<BattleUnitDto>(),
            state = Revealed ? State() : null
        };
    }

    public static partial class GameServerHost
    {
        private static readonly List<Battle> Battles = new List<Battle>();

        private static void ResetBattles() => Battles.Clear();

        private static Battle BattleOf(Account account) => Battles.FirstOrDefault(b => !b.Ended && (b.Player1 == account || b.Player2 == account));

        private static Battle CurrentBattle(Account account) => BattleOf(account) ?? throw Fail(409, "You are not in a battle.");

        private static void MapBattles(WebApplication app)
        {
            Post<StartBattleRequest>(app, "/api/battles", true, StartBattle);
            Post<SelectBattleBookRequest>(app, "/api/battles/current/book", true, SelectBook);
            Post<SummonUnitRequest>(app, "/api/battles/current/summon", true, Summon);
            Post<BattleActionRequest>(app, "/api/battles/current/action", true, Act);
            Post<BattleActionRequest>(app, "/api/battles/current/tick", true, (account, _) => Tick(account));
            Post<QuitBattleRequest>(app, "/api/battles/current/quit", true, (account, _) => Quit(account));
            Get(app, "/api/replays", account => new ReplayListResponse
            {
                replays = Battles.Where(b => b.Ended && (b.Player1 == account || b.Player2 == account)).Select(b => b.Summary).ToArray()
            });
            app.MapGet("/api/replays/{battleId}", (Microsoft.AspNetCore.Http.HttpContext context, string battleId) =>
                Handle<object>(context, true, (account, _) => FinishedBattle(account, battleId).Summary));
            app.MapGet("/api/replays/{battleId}/payload", (Microsoft.AspNetCore.Http.HttpContext context, string battleId) =>
                Handle<object>(context, true, (account, _) => new RawJson(FinishedBattle(account, battleId).PayloadJson)));
        }

        /// <summary>A body that is sent exactly as stored, so its hash stays what the summary says.</summary>
        public sealed class RawJson
        {
            public readonly string Text;
            public RawJson(string text) { Text = text; }
        }

        private static Battle FinishedBattle(Account account, string battleId) =>
            Battles.FirstOrDefault(b => b.Ended && b.Id == battleId && (b.Player1 == account || b.Player2 == account)) ?? throw Fail(404, "Replay is not available.");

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

        private static object SelectBook(Account account, SelectBattleBookRequest request)
        {
            var battle = CurrentBattle(account);
            if (battle.Revealed) throw Fail(409, "The books are already open.");
            battle.Choices[account.Id] = account.Books.FirstOrDefault(b => b.id == request.bookId) ?? throw Fail(404, "That book is not yours.");
            if (!battle.Revealed) return new BattleBookSelectionResponse { ready = false };
            foreach (var player in new[] { battle.Player1, battle.Player2 })
            {
                battle.Resources[player.Id] = new PlayerResourcesDto { ownerId = player.Id, health = Battle.StartingHealth, mana = Battle.StartingMana };
                var spellbook = NewUnit(battle, data.spellbook, player.Id, 0);
                spellbook.id = battle.Id + "-spellbook-" + player.Id;
                OpenBookLevel(battle, player.Id, 1);
            }
            var changes = StartRound(battle);
            var dto = battle.Dto();
            dto.state.resourceChanges = changes;
            Record(battle, "battle_books_revealed", null, null, battle.Units, null, null, null, null, changes);
            Broadcast(battle, new ServerEvent { type = "battle_books_revealed", battle = dto });
            return new BattleBookSelectionResponse { ready = true, battle = dto };
        }

        private static BattleUnitDto NewUnit(Battle battle, UnitTemplateDto template, string ownerId, int cellIndex)
        {
            var unit = new BattleUnitDto
            {
                id = battle.Id + "-u" + ++nextId, battleId = battle.Id, ownerId = ownerId, cellIndex = cellIndex,
                activeBuffs = Array.Empty<ActiveBuffDto>(), displayState = string.Empty
            };
            ApplyTemplate(unit, template);
            battle.Units.Add(unit);
            return unit;
        }

        /// <summary>A unit takes a template's type, stats and skills, at full health.</summary>
        private static void ApplyTemplate(BattleUnitDto unit, UnitTemplateDto template)
        {
            unit.unitType = template.code;
            unit.health = unit.maxHealth = template.hp;
            unit.speed = template.speed;
            unit.minDamage = template.minDamage;
            unit.maxDamage = template.maxDamage;
            unit.spriteKey = template.spriteKey;
            unit.healthGain = template.healthGain;
            unit.manaGain = template.manaGain;
            unit.aetherCost = template.aetherCost;
            unit.tags = template.tags;
            unit.skills = template.skills;
            unit.passives = template.passives;
        }

        private static void OpenBookLevel(Battle battle, string ownerId, int level)
        {
            battle.BookLevels[ownerId] = level;
            battle.Remaining.RemoveAll(r => r.ownerId == ownerId);
            foreach (var entry in battle.Choices[ownerId].units.Where(u => u.bookLevel == level))
                battle.Remaining.Add(new RemainingSummonDto { ownerId = ownerId, slotIndex = entry.slotIndex, unitCode = entry.unitCode, remaining = entry.quantity });
        }

        private static bool IsSpellbook(BattleUnitDto unit) => unit.unitType == "spellbook";

        private static bool IsDispellableDebuff(ActiveBuffDto active) => active.buff.isDebuff && active.buff.isDispellable;

        /// <summary>
        /// A round gives every player its spellbook's and living units' gains, then queues the
        /// living units by speed, each player's spellbook last, player 1's first.
        /// </summary>
        private static ResourceChangeDto[] StartRound(Battle battle)
        {
            battle.Round++;
            var changes = new List<ResourceChangeDto>();
            foreach (var resources in battle.Resources.Values)
            {
                var living = battle.Units.Where(u => u.ownerId == resources.ownerId && u.health > 0).ToList();
                int mana = living.Sum(u => u.manaGain), health = living.Where(u => !IsSpellbook(u)).Sum(u => u.healthGain);
                resources.mana += mana;
                resources.aether += 1;
                changes.Add(new ResourceChangeDto { ownerId = resources.ownerId, resource = "mana", amount = mana, reason = "round" });
                changes.Add(new ResourceChangeDto { ownerId = resources.ownerId, resource = "aether", amount = 1, reason = "round" });
                if (health > 0)
                {
                    ChangeHealth(battle, resources.ownerId, health);
                    changes.Add(new ResourceChangeDto { ownerId = resources.ownerId, resource = "health", amount = health, reason = "round" });
                }
            }
            battle.Queue = battle.Units.Where(u => u.health > 0 && !IsSpellbook(u)).OrderByDescending(u => u.speed).Select(u => u.id)
                .Concat(battle.Units.Where(IsSpellbook).OrderBy(u => u.ownerId == battle.Player1.Id ? 0 : 1).Select(u => u.id)).ToList();
            battle.QueueIndex = 0;
            battle.TurnStarted = DateTime.UtcNow;
            return changes.ToArray();
        }

        private static void ChangeHealth(Battle battle, string ownerId, int amount)
        {
            var resources = battle.Resources[ownerId];
            resources.health = Math.Max(0, resources.health + amount);
            battle.Units.First(u => IsSpellbook(u) && u.ownerId == ownerId).health = resources.health;
        }

        /// <summary>
        /// Passes to the next living unit in the queue. Brain rot hurts a unit as its turn
        /// starts, recorded as an effect with no source; a stunned unit loses its turn. Buffs count
        /// down at the end of their unit's turn.
        /// </summary>
        private static ResourceChangeDto[] NextTurn(Battle battle, List<BattleUnitDto> changed, List<ReplayUnitEffectDto> effects)
        {
            var ending = battle.Active;
            if (ending != null) CountDownBuffs(ending, changed);
            ResourceChangeDto[] changes = null;
            while (true)
            {
                battle.QueueIndex++;
                if (battle.QueueIndex >= battle.Queue.Count) changes = StartRound(battle);
                var next = battle.Active;
                if (next == null || next.health <= 0) continue;
                foreach (var rot in next.activeBuffs.Where(b => b.buff.turnDamage > 0).ToList())
                {
                    int before = next.health;
                    next.health = Math.Max(0, next.health - rot.buff.turnDamage);
                    effects.Add(new ReplayUnitEffectDto { unitId = next.id, healthDelta = next.health - before, defeated = before > 0 && next.health <= 0 });
                    Changed(changed, next);
                }
                if (next.health <= 0) continue;
                if (next.activeBuffs.Any(b => b.buff.code == "stun"))
                {
                    CountDownBuffs(next, changed);
                    continue;
                }
                break;
            }
            battle.TurnStarted = DateTime.UtcNow;
            return changes;
        }

        /// <summary>
        /// Ends a turn. The event of what ended it goes first, with the units as that left them;
        /// then each brain rot tick of the turn change is its own hit, with no attacker.
        /// </summary>
        private static void PassTurn(Battle battle, List<BattleUnitDto> changed, Action<ResourceChangeDto[]> sendEnding)
        {
            var ticks = new List<ReplayUnitEffectDto>();
            var changes = NextTurn(battle, changed, ticks);
            var rotted = ticks.Select(t => battle.Units.First(u => u.id == t.unitId)).ToList();
            for (int i = 0; i < ticks.Count; i++) rotted[i].health -= ticks[i].healthDelta;
            sendEnding(changes);
            for (int i = 0; i < ticks.Count; i++)
            {
                rotted[i].health += ticks[i].healthDelta;
                Resolve(battle, "battle_unit_damaged", null, null, new List<BattleUnitDto>(), new[] { rotted[i] }, null, null, new List<ReplayUnitEffectDto> { ticks[i] });
            }
        }

        private static void CountDownBuffs(BattleUnitDto unit, List<BattleUnitDto> changed)
        {
            if (unit.activeBuffs.Length == 0) return;
            foreach (var buff in unit.activeBuffs) buff.remainingTurns--;
            unit.activeBuffs = unit.activeBuffs.Where(b => b.remainingTurns > 0).ToArray();
            if (unit.displayState == "block" && unit.activeBuffs.All(b => b.buff.code != "block")) unit.displayState = string.Empty;
            Changed(changed, unit);
        }

        private static void Changed(List<BattleUnitDto> changed, BattleUnitDto unit)
        {
            if (!changed.Contains(unit)) changed.Add(unit);
        }

        private static BattleUnitDto ActiveOf(Battle battle, Account account)
        {
            var active = battle.Active;
            if (!battle.Revealed || active == null || active.ownerId != account.Id) throw Fail(409, "It is not your turn.");
            return active;
        }

        private static object Summon(Account account, SummonUnitRequest request)
        {
            var battle = CurrentBattle(account);
            if (!IsSpellbook(ActiveOf(battle, account))) throw Fail(409, "Summoning is available only during your spellbook turn.");
            var entry = battle.Remaining.FirstOrDefault(r => r.ownerId == account.Id && r.slotIndex == request.slotIndex && r.unitCode == request.unitType);
            if (entry == null || entry.remaining <= 0) throw Fail(409, "No summons of that unit remain in this book.");
            if (request.cellIndex < 1 || request.cellIndex > 9) throw Fail(400, "Summoning can target only a cell on your side.");
            var here = battle.Units.Where(u => u.ownerId == account.Id && u.cellIndex == request.cellIndex).ToList();
            var template = Template(request.unitType);
            // A living unit of a type the summoned one upgrades from becomes that type in place.
            var upgraded = here.FirstOrDefault(u => u.health > 0 && (template.upgradesFrom ?? Array.Empty<string>()).Contains(u.unitType));
            if (upgraded == null && here.Any(u => u.health > 0)) throw Fail(409, "That cell is taken.");
            var resources = battle.Resources[account.Id];
            if (resources.aether < template.aetherCost) throw Fail(409, "Not enough aether. Requires " + template.aetherCost + ".");
            if (resources.health <= template.hp) throw Fail(409, "Not enough health to summon that unit.");
            var corpse = upgraded == null ? here.FirstOrDefault() : null;
            if (corpse != null) battle.Units.Remove(corpse);
            entry.remaining--;
            resources.aether -= template.aetherCost;
            ChangeHealth(battle, account.Id, -template.hp);
            if (upgraded != null) ApplyTemplate(upgraded, template);
            var unit = upgraded ?? NewUnit(battle, template, account.Id, request.cellIndex);
            var type = upgraded != null ? "battle_unit_upgraded" : "battle_unit_summoned";
            var changes = new List<ResourceChangeDto> { new ResourceChangeDto { ownerId = account.Id, resource = "health", amount = -template.hp, reason = "summon" } };
            if (template.aetherCost > 0) changes.Add(new ResourceChangeDto { ownerId = account.Id, resource = "aether", amount = -template.aetherCost, reason = "summon" });
            var spellbook = battle.Units.First(u => IsSpellbook(u) && u.ownerId == account.Id);
            var state = battle.State(changes.ToArray());
            Record(battle, type, spellbook.id, new[] { unit.id }, new[] { unit, spellbook }, corpse?.id, null, null, null, changes.ToArray());
            Broadcast(battle, new ServerEvent { type = type, unit = unit, removedUnitId = corpse?.id, updatedUnits = new[] { spellbook }, battleState = state });
            EndIfDefeated(battle);
            return new object();
        }

        private static object Act(Account account, BattleActionRequest request)
        {
            var battle = CurrentBattle(account);
            var active = ActiveOf(battle, account);
            var resources = battle.Resources[account.Id];
            var changed = new List<BattleUnitDto>();
            if (request.action == "skip")
            {
                PassTurn(battle, changed, changes => Resolve(battle, "battle_state_changed", null, null, changed, null, null, changes));
                return new object();
            }
            if (request.action == "upgrade_book")
            {
                if (!IsSpellbook(active)) throw Fail(409, "Only the spellbook can be upgraded.");
                var level = battle.BookLevels[account.Id];
                if (level >= 3) throw Fail(409, "This book is already fully upgraded.");
                var book = battle.Choices[account.Id];
                var cost = level == 1 ? book.upgrade1Cost : book.upgrade2Cost;
                if (resources.aether < cost) throw Fail(409, "Not enough aether. Requires " + cost + ".");
                resources.aether -= cost;
                OpenBookLevel(battle, account.Id, level + 1);
                var state = battle.State(new[] { new ResourceChangeDto { ownerId = account.Id, resource = "aether", amount = -cost, reason = "upgrade" } });
                Record(battle, "battle_book_upgraded", active.id, null, Array.Empty<BattleUnitDto>(), null, null, null, null, state.resourceChanges);
                Broadcast(battle, new ServerEvent { type = "battle_book_upgraded", message = account.Username + "'s book opened level " + (level + 1) + ".", battleState = state });
                return new object();
            }

            var skill = active.skills.Select(s => s.skill).FirstOrDefault(s => s.code == request.action) ?? throw Fail(400, "The active cell cannot use that skill.");
            if (resources.mana < skill.manaCost) throw Fail(409, "Not enough mana. Requires " + skill.manaCost + ".");
            if (resources.aether < skill.aetherCost) throw Fail(409, "Not enough aether. Requires " + skill.aetherCost + ".");
            var target = battle.Units.Where(u => u.ownerId == request.targetOwnerId && u.cellIndex == request.targetCellIndex).OrderByDescending(u => u.health).FirstOrDefault();
            var effects = new List<ReplayUnitEffectDto>();
            string removed = null;
            int restored = 0;
            var targets = new List<BattleUnitDto>();
            switch (skill.attackType)
            {
                case "self":
                    targets.Add(active);
                    if (skill.healAmount > 0)
                    {
                        int before = active.health;
                        active.health = Math.Min(active.maxHealth, active.health + skill.healAmount);
                        effects.Add(new ReplayUnitEffectDto { unitId = active.id, sourceUnitId = active.id, healthDelta = active.health - before });
                    }
                    break;
                case "cleanse":
                    const string cleanseTarget = "Select a friendly cell whose area contains at least one debuffed living combatant.";
                    if (target == null || target.ownerId != account.Id || target.health <= 0 || IsSpellbook(target)) throw Fail(400, cleanseTarget);
                    var cleansed = battle.Units.Where(u => u.ownerId == account.Id && u.health > 0 && !IsSpellbook(u)
                        && (u == target || Adjacent(u.cellIndex, target.cellIndex)) && u.activeBuffs.Any(IsDispellableDebuff)).ToList();
                    if (cleansed.Count == 0) throw Fail(400, cleanseTarget);
                    foreach (var unit in cleansed)
                    {
                        unit.activeBuffs = unit.activeBuffs.Where(b => !IsDispellableDebuff(b)).ToArray();
                        Changed(changed, unit);
                    }
                    // The target leads the list, so the circle is drawn on it.
                    targets.Add(target);
                    targets.AddRange(cleansed.Where(u => u != target));
                    break;
                case "move":
                    if (target == null || target.ownerId != account.Id || target.health <= 0 || IsSpellbook(target)) throw Fail(400, "Select a cell containing one of your living combatants.");
                    if (request.destinationCellIndex < 1 || request.destinationCellIndex > 9) throw Fail(400, "Select a battlefield destination cell.");
                    var other = battle.Units.FirstOrDefault(u => u.ownerId == account.Id && u.cellIndex == request.destinationCellIndex && u.health > 0);
                    if (other != null) { other.cellIndex = target.cellIndex; Changed(changed, other); }
                    target.cellIndex = request.destinationCellIndex;
                    Changed(changed, target);
                    break;
                case "corpse":
                    if (target == null || target.health > 0 || IsSpellbook(target)) throw Fail(400, "Select a cell containing a corpse.");
                    if (skill.code == "animate_dead_i")
                    {
                        // An enemy corpse costs 50 mana and rises on the first free cell of the caster's side.
                        if (Template(target.unitType)?.level != 1 || (target.tags ?? Array.Empty<string>()).Contains("undead")) throw Fail(400, "Select a cell containing an uncovered level 1 non-Undead corpse.");
                        var enemyCorpse = target.ownerId != account.Id;
                        if (enemyCorpse && resources.mana < 50) throw Fail(409, "Not enough mana. An enemy corpse requires 50.");
                        var cell = enemyCorpse ? Enumerable.Range(1, 9).FirstOrDefault(c => !battle.Units.Any(u => u.ownerId == account.Id && u.cellIndex == c && u.health > 0)) : target.cellIndex;
                        if (cell == 0) throw Fail(409, "Your side has no free cell.");
                        if (enemyCorpse) resources.mana -= 50 - skill.manaCost;
                        Changed(changed, NewUnit(battle, Template("skeleton"), account.Id, cell));
                    }
                    else
                    {
                        // Rest in peace restores half an own corpse's health, a quarter of an enemy's.
                        restored = target.ownerId == account.Id ? target.maxHealth / 2 : target.maxHealth / 4;
                        ChangeHealth(battle, account.Id, restored);
                    }
                    battle.Units.Remove(target);
                    removed = target.id;
                    targets.Add(target);
                    break;
                default:
                    if (target == null || target.health <= 0) throw Fail(400, "That cell is not a valid target.");
                    bool heal = skill.attackType == "heal";
                    if (!heal && target.ownerId == account.Id) throw Fail(400, "Select an enemy cell containing a reachable living target.");
                    targets.AddRange(skill.attackShape == "mass" ? battle.Units.Where(u => u.ownerId == target.ownerId && u.health > 0 && !IsSpellbook(u))
                        : skill.attackShape == "aoe" ? battle.Units.Where(u => u.ownerId == target.ownerId && u.health > 0 && (u == target || Adjacent(u.cellIndex, target.cellIndex)))
                        : new[] { target });
                    foreach (var hit in targets)
                    {
                        int before = hit.health;
                        int amount = heal ? skill.healAmount : (int)Math.Round(Dice.Next(active.minDamage, active.maxDamage + 1) * (skill.multiplier > 0 ? skill.multiplier : 1f));
                        bool harms = !heal || (hit.tags ?? Array.Empty<string>()).Contains("undead");
                        if (!harms) hit.health = Math.Min(hit.maxHealth, hit.health + amount);
                        else
                        {
                            var reduction = hit.activeBuffs.Where(b => b.buff.damageReduction > 0).Select(b => b.buff.damageReduction).DefaultIfEmpty(0f).Max();
                            amount = (int)Math.Round(amount * (1f - reduction));
                            if (IsSpellbook(hit)) ChangeHealth(battle, hit.ownerId, -amount);
                            else hit.health = Math.Max(0, hit.health - amount);
                        }
                        effects.Add(new ReplayUnitEffectDto { unitId = hit.id, sourceUnitId = active.id, healthDelta = hit.health - before, defeated = before > 0 && hit.health <= 0 });
                        Changed(changed, hit);
                    }
                    break;
            }
            foreach (var skillBuff in skill.buffs ?? Array.Empty<SkillBuffDto>())
            {
                foreach (var unit in skillBuff.target == "self" ? new List<BattleUnitDto> { active } : targets.Where(t => t.health > 0 && !IsSpellbook(t)).ToList())
                {
                    unit.activeBuffs = unit.activeBuffs.Where(b => b.buff.code != skillBuff.buff.code)
                        .Append(new ActiveBuffDto { buff = skillBuff.buff, remainingTurns = skillBuff.durationTurns + (unit == active ? 1 : 0), stackCount = 1, sourceOwnerId = account.Id }).ToArray();
                    if (skillBuff.buff.code == "block") unit.displayState = "block";
                    Changed(changed, unit);
                }
            }
            resources.mana -= skill.manaCost;
            resources.aether += skill.aetherGain - skill.aetherCost;
            var spent = new List<ResourceChangeDto>();
            if (skill.manaCost > 0) spent.Add(new ResourceChangeDto { ownerId = account.Id, resource = "mana", amount = -skill.manaCost, reason = "skill" });
            if (skill.code == "rest_in_peace") spent.Add(new ResourceChangeDto { ownerId = account.Id, resource = "health", amount = restored, reason = "skill" });
            var resolved = skill.attackType == "move" ? null : targets.ToArray();
            if (EndIfDefeated(battle, () => Resolve(battle, "battle_skill_resolved", active, skill.code, changed, resolved, removed, spent.ToArray(), effects))) return new object();
            if (skill.attackType == "move") Resolve(battle, "battle_state_changed", active, skill.code, changed, resolved, removed, spent.ToArray(), effects);
            else PassTurn(battle, changed, roundChanges => Resolve(battle, "battle_skill_resolved", active, skill.code, changed, resolved, removed,
                spent.Concat(roundChanges ?? Array.Empty<ResourceChangeDto>()).ToArray(), effects));
            return new object();
        }

        private static readonly (int x, int y)[] Cells = { (0, 0), (3, -1), (3, 1), (6, -2), (6, 0), (6, 2), (9, -3), (9, -1), (9, 1), (9, 3) };

        private static bool Adjacent(int a, int b)
        {
            int dx = Math.Abs(Cells[a].x - Cells[b].x), dy = Math.Abs(Cells[a].y - Cells[b].y);
            return (dx == 0 && dy == 2) || (dx == 3 && dy == 1);
        }

        private static void Resolve(Battle battle, string type, BattleUnitDto attacker, string skillCode, List<BattleUnitDto> changed, BattleUnitDto[] targets, string removed, ResourceChangeDto[] changes, List<ReplayUnitEffectDto> effects = null)
        {
            var state = battle.State(changes);
            var all = changed.Concat(targets ?? Array.Empty<BattleUnitDto>()).Append(attacker).Where(u => u != null && u.id != removed).Distinct().ToList();
            Record(battle, type, attacker?.id, targets?.Select(t => t.id).ToArray(), all, removed, effects, null, skillCode, changes);
            Broadcast(battle, new ServerEvent
            {
                type = type, attacker = attacker, skillCode = skillCode, units = targets, unit = targets?.FirstOrDefault(), removedUnitId = removed,
                updatedUnits = changed.Where(u => u.id != removed).ToArray(), battleState = state
            });
        }

        /// <summary>The turn passes once its 60 seconds are up, whichever client asks first.</summary>
        private static object Tick(Account account)
        {
            var battle = CurrentBattle(account);
            if (battle.Revealed && DateTime.UtcNow - battle.TurnStarted >= TimeSpan.FromSeconds(Battle.TurnSeconds - 2))
            {
                var changed = new List<BattleUnitDto>();
                PassTurn(battle, changed, changes => Resolve(battle, "battle_state_changed", null, null, changed, null, null, changes));
            }
            return new object();
        }

        private static object Quit(Account account)
        {
            var battle = CurrentBattle(account);
            End(battle, battle.Opponent(account).Id, "quit");
            return new object();
        }

        /// <summary>A spellbook at 0 health loses the battle; the event that did it is sent first.</summary>
        private static bool EndIfDefeated(Battle battle, Action sendFirst = null)
        {
            var loser = battle.Resources.Values.FirstOrDefault(r => r.health <= 0);
            if (loser == null) return false;
            sendFirst?.Invoke();
            End(battle, battle.Resources.Keys.First(k => k != loser.ownerId), "defeat");
            return true;
        }

        private static void End(Battle battle, string winnerId, string reason)
        {
            Record(battle, "battle_ended", null, null, Array.Empty<BattleUnitDto>(), null, null, winnerId);
            Broadcast(battle, new ServerEvent { type = "battle_ended", battleId = battle.Id, winnerId = winnerId });
            var payload = new ReplayPayloadDto { formatVersion = 2, gameVersion = "0.1.0-standin", durationMs = battle.Frames.Last().offsetMs, frames = battle.Frames.ToArray() };
            battle.PayloadJson = JsonSerializer.Serialize(payload, Json);
            battle.Summary = new ReplaySummaryDto
            {
                battleId = battle.Id, startedAt = battle.Time(battle.Started), finishedAt = battle.Time(DateTime.UtcNow), winnerId = winnerId, endReason = reason,
                player1 = new BattleParticipantDto { id = battle.Player1.Id, username = battle.Player1.Username },
                player2 = new BattleParticipantDto { id = battle.Player2.Id, username = battle.Player2.Username },
                gameVersion = payload.gameVersion, formatVersion = 2, durationMs = payload.durationMs, compressedSize = Encoding.UTF8.GetByteCount(battle.PayloadJson),
                payloadSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(battle.PayloadJson))).ToLowerInvariant()
            };
            foreach (var player in new[] { battle.Player1, battle.Player2 })
            {
                foreach (var other in InRoom) Push(other, new ServerEvent { type = "user_joined", user = player.User });
                player.Location = "room";
            }
        }

        private static void Broadcast(Battle battle, ServerEvent serverEvent)
        {
            serverEvent.battleId = battle.Id;
            Push(battle.Player1, serverEvent);
            Push(battle.Player2, serverEvent);
        }

        /// <summary>Every event is also kept as a replay frame, in format 2 with its unit effects.</summary>
        private static void Record(Battle battle, string type, string actorUnitId, string[] unitIds, IEnumerable<BattleUnitDto> changedUnits, string removedUnitId, List<ReplayUnitEffectDto> effects, string winnerId = null, string skillCode = null, ResourceChangeDto[] changes = null)
        {
            var state = battle.Revealed ? battle.State(changes) : null;
            battle.Frames.Add(new ReplayFrameDto
            {
                sequence = battle.Frames.Count, offsetMs = (int)(DateTime.UtcNow - battle.Started).TotalMilliseconds, type = type, actorUnitId = actorUnitId,
                unitIds = unitIds ?? Array.Empty<string>(), changedUnits = JsonSerializer.Deserialize<BattleUnitDto[]>(JsonSerializer.Serialize(changedUnits.ToArray(), Json), Json),
                removedUnitIds = removedUnitId != null ? new[] { removedUnitId } : Array.Empty<string>(),
                unitEffects = (effects ?? new List<ReplayUnitEffectDto>()).ToArray(), winnerId = winnerId,
                skillCode = skillCode,
                state = state == null ? null : new ReplayBattleStateDto
                {
                    round = state.round, activeUnitId = state.activeUnitId, activeOwnerId = state.activeOwnerId, queue = state.queue,
                    turnStartedOffsetMs = (int)(battle.TurnStarted - battle.Started).TotalMilliseconds,
                    resources = JsonSerializer.Deserialize<PlayerResourcesDto[]>(JsonSerializer.Serialize(state.resources, Json), Json),
                    resourceChanges = state.resourceChanges
                }
            });
        }
    }
}
