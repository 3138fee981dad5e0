/*
 * Unit-tests ReplayStatisticsAnalyzer on hand-built payloads, without a client or server. A
 * format-2 replay checks how damage, kills, healing and resources are credited to each player and
 * unit type. A format-1 replay checks effects rebuilt from health changes alone, and format 3 must
 * be refused. The assembly attribute below turns off parallel test runs for every test here, as
 * the client tests share port 5000, one static console writer and the engine world.
 */
using System;
using ProjectMomentum.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProjectMomentum.Tests
{
    public class ReplayStatisticsAnalyzerTests
    {
        private static BattleUnitDto Unit(string id, string owner, string type, int health) =>
            new BattleUnitDto { id = id, ownerId = owner, unitType = type, health = health, maxHealth = 40 };

        private static ResourceChangeDto Change(string owner, string resource, int amount) =>
            new ResourceChangeDto { ownerId = owner, resource = resource, amount = amount, reason = "skill" };

        [Fact]
        public void AnalyzeCreditsDamageKillsHealingAndResourcesPerPlayerAndUnitType()
        {
            var replay = new ReplayPayloadDto
            {
                formatVersion = 2,
                frames = new[]
                {
                    new ReplayFrameDto { type = "battle_unit_summoned", changedUnits = new[] { Unit("s1", "p1", "soldier", 40), Unit("m1", "p2", "mage", 30), Unit("pr", "p2", "priest", 30) },
                        state = new ReplayBattleStateDto { resourceChanges = new[] { Change("p1", "health", -40), Change("p2", "aether", 3) } } },
                    new ReplayFrameDto { type = "battle_skill_resolved", actorUnitId = "s1", changedUnits = new[] { Unit("m1", "p2", "mage", 0) },
                        unitEffects = new[] { new ReplayUnitEffectDto { unitId = "m1", sourceUnitId = "s1", healthDelta = -30, defeated = true } } },
                    new ReplayFrameDto { type = "battle_skill_resolved", actorUnitId = "pr", changedUnits = new[] { Unit("pr", "p2", "priest", 30) },
                        unitEffects = new[] { new ReplayUnitEffectDto { unitId = "pr", sourceUnitId = "pr", healthDelta = 12 } },
                        state = new ReplayBattleStateDto { resourceChanges = new[] { Change("p2", "mana", -5) } } }
                }
            };

            // The soldier s1 is the source of the mage's -30 effect, which has defeated set,
            // giving 30 damage dealt and one kill. The priest's +12 on itself counts as healing.
            // Negative changes are spent and positive ones gained: p1's -40 health is 40 spent,
            // p2's +3 aether is 3 gained and -5 mana is 5 spent.
            var statistics = ReplayStatisticsAnalyzer.Analyze(replay, "p1", "p2");

            var soldier = statistics.ForPlayer("p1").ForUnitType("soldier");
            var mage = statistics.ForPlayer("p2").ForUnitType("mage");
            Assert.Equal((30, 1, 0), (soldier.DamageDealt, soldier.Kills, soldier.DamageTaken));
            Assert.Equal(30, mage.DamageTaken);
            Assert.Equal(12, statistics.ForPlayer("p2").ForUnitType("priest").HealingDone);
            Assert.Equal(40, statistics.ForPlayer("p1").ResourcesSpent.Health);
            Assert.Equal((3, 5), (statistics.ForPlayer("p2").ResourcesGained.Aether, statistics.ForPlayer("p2").ResourcesSpent.Mana));
        }

        [Fact]
        public void AnalyzeRebuildsLegacyEffectsFromHealthDeltas()
        {
            var replay = new ReplayPayloadDto
            {
                formatVersion = 1,
                frames = new[]
                {
                    new ReplayFrameDto { type = "battle_unit_summoned", changedUnits = new[] { Unit("a", "p1", "archer", 20), Unit("k", "p2", "skeleton", 10) } },
                    new ReplayFrameDto { type = "battle_skill_resolved", actorUnitId = "a", unitIds = new[] { "k" }, changedUnits = new[] { Unit("k", "p2", "skeleton", -2) } }
                }
            };

            // Format-1 frames carry no unitEffects. The skeleton goes from 10 to -2, a change of
            // 12, which is credited to the actor a as damage, with the drop below zero counted as
            // a kill.
            var archer = ReplayStatisticsAnalyzer.Analyze(replay, "p1", "p2").ForPlayer("p1").ForUnitType("archer");

            Assert.Equal((12, 1), (archer.DamageDealt, archer.Kills));
        }

        [Fact]
        public void AnalyzeRefusesAnUnsupportedFormat()
        {
            // The payload sets only formatVersion 3. The exception message starts with the same
            // text the viewer shows for a local file of an unknown format.
            var error = Assert.Throws<ArgumentException>(() => ReplayStatisticsAnalyzer.Analyze(new ReplayPayloadDto { formatVersion = 3 }, "p1"));
            Assert.StartsWith("Replay format is not supported.", error.Message);
        }
    }
}
