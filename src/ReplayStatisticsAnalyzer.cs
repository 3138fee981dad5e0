/*
 * Replays a recorded battle to total combat figures per player and unit type, plus resource flows
 * per player. Analyze keeps each unit's last known state. For every frame it copies that state as
 * the before-state and gets health effects from the frame's unitEffects or by diffing health
 * against it. It then credits damage, healing, kills and resource changes into a BattleStatistics
 * tree. Only afterwards does it fold the frame's changed and removed units into the running state.
 * Statistics entries are created on first lookup, keyed case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjectMomentum.Client
{
    public static class ReplayStatisticsAnalyzer
    {
        public const int OldestSupportedFormat = 1;
        public const int CurrentFormat = 2;

        public static bool SupportsFormat(int formatVersion)
        {
            return formatVersion >= OldestSupportedFormat && formatVersion <= CurrentFormat;
        }

        /// <summary>
        /// Throws ArgumentException for a null replay or an unsupported format. Each playerIds
        /// entry gets a record up front, so that player appears even with no activity.
        /// </summary>
        public static BattleStatistics Analyze(ReplayPayloadDto replay, params string[] playerIds)
        {
            if (replay == null || !SupportsFormat(replay.formatVersion))
            {
                throw new ArgumentException("Replay format is not supported.", nameof(replay));
            }

            var statistics = new BattleStatistics(playerIds);
            var previousUnits = new Dictionary<string, BattleUnitDto>(StringComparer.OrdinalIgnoreCase);

            // A null frame list counts as empty, and null frames leave the running state
            // untouched.
            foreach (var frame in replay.frames ?? Array.Empty<ReplayFrameDto>())
            {
                if (frame == null)
                {
                    continue;
                }

                // Units as they stood before this frame; both effect sources resolve owners and
                // types against this copy.
                var previousById = previousUnits.ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.OrdinalIgnoreCase);
                // Format 2 frames with no unitEffects list also fall back to health diffing, which
                // only yields effects for the two frame types DeriveLegacyEffects accepts.
                var unitEffects = replay.formatVersion >= 2 && frame.unitEffects != null
                    ? frame.unitEffects.Where(effect => effect != null).ToArray()
                    : DeriveLegacyEffects(frame, previousById);

                // Creates zero-valued entries for every unit type seen, so idle types still
                // appear. Units missing an owner or type are skipped.
                RegisterUnits(statistics, frame.changedUnits);
                ApplyEffects(statistics, unitEffects, previousById, frame.changedUnits);
                ApplyResourceChanges(statistics, frame.state?.resourceChanges);

                // Changes apply before removals, so a unit changed and removed in the same frame
                // ends up gone.
                foreach (var changedUnit in frame.changedUnits ?? Array.Empty<BattleUnitDto>())
                {
                    if (changedUnit != null && !string.IsNullOrEmpty(changedUnit.id))
                    {
                        previousUnits[changedUnit.id] = changedUnit;
                    }
                }

                foreach (var removedUnitId in frame.removedUnitIds ?? Array.Empty<string>())
                {
                    if (!string.IsNullOrEmpty(removedUnitId))
                    {
                        previousUnits.Remove(removedUnitId);
                    }
                }
            }

            return statistics;
        }

        /// <summary>
        /// Units with no earlier record, or with unchanged health, give no effect. The actor
        /// becomes the source if the unit is in unitIds. It also does for a heal to the actor
        /// owner's unit when the frame recorded a positive skill health change. Example: health 30
        /// to -5 gives healthDelta -35 and defeated true.
        /// </summary>
        private static ReplayUnitEffectDto[] DeriveLegacyEffects(
            ReplayFrameDto frame,
            IReadOnlyDictionary<string, BattleUnitDto> previousUnits)
        {
            if (!string.Equals(frame.type, "battle_skill_resolved", StringComparison.Ordinal) &&
                !string.Equals(frame.type, "battle_state_changed", StringComparison.Ordinal))
            {
                return Array.Empty<ReplayUnitEffectDto>();
            }

            var involvedUnits = new HashSet<string>(
                frame.unitIds ?? Array.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);
            var skillHealed = frame.state?.resourceChanges?.Any(change =>
                change != null &&
                change.amount > 0 &&
                string.Equals(change.resource, "health", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(change.reason, "skill", StringComparison.OrdinalIgnoreCase)) == true;
            // An unknown actor gives an empty owner, which matches only units whose owner is also
            // empty.
            var actorOwner = previousUnits.TryGetValue(frame.actorUnitId ?? string.Empty, out var actorUnit)
                ? actorUnit.ownerId
                : string.Empty;
            var effects = new List<ReplayUnitEffectDto>();

            foreach (var changedUnit in frame.changedUnits ?? Array.Empty<BattleUnitDto>())
            {
                if (changedUnit == null || string.IsNullOrEmpty(changedUnit.id) ||
                    !previousUnits.TryGetValue(changedUnit.id, out var previousUnit) ||
                    previousUnit.health == changedUnit.health)
                {
                    continue;
                }

                var isSourceEffect = !string.IsNullOrEmpty(frame.actorUnitId) &&
                                     (involvedUnits.Contains(changedUnit.id) ||
                                      (skillHealed &&
                                       changedUnit.health > previousUnit.health &&
                                       string.Equals(changedUnit.ownerId, actorOwner, StringComparison.OrdinalIgnoreCase)));
                effects.Add(new ReplayUnitEffectDto
                {
                    unitId = changedUnit.id,
                    sourceUnitId = isSourceEffect ? frame.actorUnitId : string.Empty,
                    healthDelta = changedUnit.health - previousUnit.health,
                    defeated = previousUnit.health > 0 && changedUnit.health <= 0
                });
            }

            return effects.ToArray();
        }

        private static void RegisterUnits(BattleStatistics statistics, IEnumerable<BattleUnitDto> units)
        {
            foreach (var unit in units ?? Array.Empty<BattleUnitDto>())
            {
                if (unit != null && !string.IsNullOrEmpty(unit.ownerId) && !string.IsNullOrEmpty(unit.unitType))
                {
                    statistics.ForPlayer(unit.ownerId).ForUnitType(unit.unitType);
                }
            }
        }

        /// <summary>
        /// Losses add DamageTaken to the affected unit's type; received healing is not recorded.
        /// The source's type gains DamageDealt, plus a kill when the effect defeated the unit, or
        /// HealingDone for gains. This ignores which side the affected unit is on.
        /// </summary>
        private static void ApplyEffects(
            BattleStatistics statistics,
            IEnumerable<ReplayUnitEffectDto> effects,
            IReadOnlyDictionary<string, BattleUnitDto> previousUnits,
            IEnumerable<BattleUnitDto> changedUnits)
        {
            // Units as of this frame; if an id repeats, its last entry wins.
            var currentUnits = (changedUnits ?? Array.Empty<BattleUnitDto>())
                .Where(unit => unit != null && !string.IsNullOrEmpty(unit.id))
                .GroupBy(unit => unit.id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);

            foreach (var effect in effects ?? Array.Empty<ReplayUnitEffectDto>())
            {
                if (effect == null || effect.healthDelta == 0)
                {
                    continue;
                }

                var affectedUnit = ResolveUnit(effect.unitId, previousUnits, currentUnits);
                if (affectedUnit != null)
                {
                    var affectedStatistics = statistics.ForPlayer(affectedUnit.ownerId).ForUnitType(affectedUnit.unitType);
                    if (effect.healthDelta < 0)
                    {
                        affectedStatistics.DamageTaken += -effect.healthDelta;
                    }
                }

                // Without a resolvable source, the damage above still counts as taken but credits
                // nobody.
                var sourceUnit = ResolveUnit(effect.sourceUnitId, previousUnits, currentUnits);
                if (sourceUnit == null)
                {
                    continue;
                }

                var sourceStatistics = statistics.ForPlayer(sourceUnit.ownerId).ForUnitType(sourceUnit.unitType);
                if (effect.healthDelta < 0)
                {
                    sourceStatistics.DamageDealt += -effect.healthDelta;
                    if (effect.defeated)
                    {
                        sourceStatistics.Kills++;
                    }
                }
                else
                {
                    sourceStatistics.HealingDone += effect.healthDelta;
                }
            }
        }

        /// <summary>
        /// Prefers the before-frame record so owner and type reflect the unit as it was when hit.
        /// Units first seen in this frame fall back to their current record.
        /// </summary>
        private static BattleUnitDto ResolveUnit(
            string unitId,
            IReadOnlyDictionary<string, BattleUnitDto> previousUnits,
            IReadOnlyDictionary<string, BattleUnitDto> currentUnits)
        {
            if (string.IsNullOrEmpty(unitId))
            {
                return null;
            }

            return previousUnits.TryGetValue(unitId, out var previousUnit)
                ? previousUnit
                : currentUnits.TryGetValue(unitId, out var currentUnit)
                    ? currentUnit
                    : null;
        }

        /// <summary>
        /// Positive amounts go to ResourcesGained and negative ones to ResourcesSpent as absolute
        /// values. For example, -3 mana adds 3 to ResourcesSpent.Mana.
        /// </summary>
        private static void ApplyResourceChanges(
            BattleStatistics statistics,
            IEnumerable<ResourceChangeDto> changes)
        {
            foreach (var change in changes ?? Array.Empty<ResourceChangeDto>())
            {
                if (change == null || string.IsNullOrEmpty(change.ownerId) || change.amount == 0)
                {
                    continue;
                }

                var playerStatistics = statistics.ForPlayer(change.ownerId);
                (change.amount > 0 ? playerStatistics.ResourcesGained : playerStatistics.ResourcesSpent)
                    .Add(change.resource, Math.Abs(change.amount));
            }
        }
    }

    public sealed class BattleStatistics
    {
        private readonly Dictionary<string, PlayerBattleStatistics> players =
            new Dictionary<string, PlayerBattleStatistics>(StringComparer.OrdinalIgnoreCase);

        public BattleStatistics(IEnumerable<string> playerIds)
        {
            foreach (var playerId in playerIds ?? Array.Empty<string>())
            {
                if (!string.IsNullOrEmpty(playerId))
                {
                    ForPlayer(playerId);
                }
            }
        }

        public IReadOnlyCollection<PlayerBattleStatistics> Players => players.Values;

        /// <summary>
        /// A null id is stored under the empty string, so effects on units with no owner collect
        /// there.
        /// </summary>
        public PlayerBattleStatistics ForPlayer(string playerId)
        {
            playerId = playerId ?? string.Empty;
            if (!players.TryGetValue(playerId, out var playerStatistics))
            {
                playerStatistics = new PlayerBattleStatistics(playerId);
                players[playerId] = playerStatistics;
            }

            return playerStatistics;
        }
    }

    public sealed class PlayerBattleStatistics
    {
        private readonly Dictionary<string, UnitTypeBattleStatistics> unitTypes =
            new Dictionary<string, UnitTypeBattleStatistics>(StringComparer.OrdinalIgnoreCase);

        public PlayerBattleStatistics(string playerId)
        {
            PlayerId = playerId;
        }

        public string PlayerId { get; }
        public IReadOnlyCollection<UnitTypeBattleStatistics> UnitTypes => unitTypes.Values;
        public ResourceStatistics ResourcesGained { get; } = new ResourceStatistics();
        public ResourceStatistics ResourcesSpent { get; } = new ResourceStatistics();

        public UnitTypeBattleStatistics ForUnitType(string unitType)
        {
            unitType = unitType ?? string.Empty;
            if (!unitTypes.TryGetValue(unitType, out var statistics))
            {
                statistics = new UnitTypeBattleStatistics(unitType);
                unitTypes[unitType] = statistics;
            }

            return statistics;
        }
    }

    public sealed class UnitTypeBattleStatistics
    {
        public UnitTypeBattleStatistics(string unitType)
        {
            UnitType = unitType;
        }

        public string UnitType { get; }
        public int DamageDealt { get; set; }
        public int DamageTaken { get; set; }
        public int HealingDone { get; set; }
        public int Kills { get; set; }
    }

    /// <summary>
    /// Only health, mana and aether, matched case-insensitively, are tallied; other names are
    /// dropped.
    /// </summary>
    public sealed class ResourceStatistics
    {
        public int Health { get; private set; }
        public int Mana { get; private set; }
        public int Aether { get; private set; }

        public void Add(string resource, int amount)
        {
            if (string.Equals(resource, "health", StringComparison.OrdinalIgnoreCase))
            {
                Health += amount;
            }
            else if (string.Equals(resource, "mana", StringComparison.OrdinalIgnoreCase))
            {
                Mana += amount;
            }
            else if (string.Equals(resource, "aether", StringComparison.OrdinalIgnoreCase))
            {
                Aether += amount;
            }
        }
    }
}
