/*
 * Builds readable text for unit templates and battle units, and drives the battle view's unit
 * refreshes, status effects, attack animations and skill projectiles. UpdateBattleUnit stores the
 * newest unit data and places the unit's object on its owner's grid. It then refreshes the health
 * bar and the stun and brain-rot effects, and either starts a death animation once per unit id or
 * reapplies the living unit's pose. PlaySkillProjectile builds a UI image with its own material,
 * and the AnimateSkillProjectile coroutine moves it, advances the material's _Progress, optionally
 * plays an explosion, then destroys the projectile and its material. The coroutines stop early
 * once currentBattle becomes null or their objects are destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
    public sealed partial class ProjectMomentumApp : MonoBehaviour
    {
        /// <summary>
        /// Returns a line break followed by "name: description" for the first passive whose hook
        /// matches CorpseOfferingHook, ignoring case. Returns an empty string when summonContext is
        /// false or the template has no passives, so the result can be appended after other text
        /// without adding a separator.
        /// </summary>
        private static string FormatTemplateSummonRule(UnitTemplateDto template, bool summonContext)
        {
            if (!summonContext || template?.passives == null)
            {
                return string.Empty;
            }

            var passive = template.passives.FirstOrDefault(item => item != null && string.Equals(item.hook, CorpseOfferingHook, StringComparison.OrdinalIgnoreCase));
            // A matching passive with an empty description gives an empty string, so a passive
            // name is never shown on its own.
            return passive != null && !string.IsNullOrEmpty(passive.description) ? "\n" + passive.name + ": " + passive.description : string.Empty;
        }

        /// <summary>
        /// Builds one sentence from the template's tags (or "general"), a role of "combatant" when
        /// maxDamage is above zero and "support" otherwise, and its skill names. For example, tags
        /// ["undead", "ranged"], maxDamage 5 and one skill "Bone Spear" give "A undead, ranged
        /// combatant with Bone Spear." The template must not be null, because tags and maxDamage
        /// are read directly.
        /// </summary>
        private string FormatUnitDescription(UnitTemplateDto template)
        {
            var roles = template.tags != null && template.tags.Length > 0 ? string.Join(", ", template.tags) : "general";
            var role = template.maxDamage > 0 ? "combatant" : "support";
            return "A " + roles + " " + role + " with " + FormatTemplateSkillNames(template) + ".";
        }

        /// <summary>
        /// Keeps only slots whose skill is non-null and has a non-empty name. A null template, an
        /// empty array or a list of only unnamed skills all produce "no listed skills".
        /// </summary>
        private static string FormatTemplateSkillNames(UnitTemplateDto template)
        {
            if (template?.skills == null || template.skills.Length == 0)
            {
                return "no listed skills";
            }

            var names = new List<string>();
            foreach (var slot in template.skills)
            {
                if (slot?.skill != null && !string.IsNullOrEmpty(slot.skill.name))
                {
                    names.Add(slot.skill.name);
                }
            }

            return names.Count > 0 ? string.Join(", ", names) : "no listed skills";
        }

        /// <summary>
        /// Uses the same filtering as FormatTemplateSkillNames but returns a labelled line, so an
        /// empty result still reads "Skills: None".
        /// </summary>
        private static string FormatTemplateSkills(UnitTemplateDto template)
        {
            if (template?.skills == null || template.skills.Length == 0)
            {
                return "Skills: None";
            }

            var names = new List<string>();
            foreach (var slot in template.skills)
            {
                if (slot?.skill != null && !string.IsNullOrEmpty(slot.skill.name))
                {
                    names.Add(slot.skill.name);
                }
            }

            return names.Count > 0 ? "Skills: " + string.Join(", ", names) : "Skills: None";
        }

        /// <summary>
        /// Skips null or unnamed passives, and falls back to "Passives: None" when nothing is left.
        /// </summary>
        private static string FormatTemplatePassives(UnitTemplateDto template)
        {
            if (template?.passives == null || template.passives.Length == 0)
            {
                return "Passives: None";
            }

            var names = new List<string>();
            foreach (var passive in template.passives)
            {
                if (passive != null && !string.IsNullOrEmpty(passive.name))
                {
                    names.Add(passive.name);
                }
            }

            return names.Count > 0 ? "Passives: " + string.Join(", ", names) : "Passives: None";
        }

        /// <summary>
        /// Maps each upgradesFrom code through UnitDisplayName in array order. Unlike the other
        /// formatters it does no filtering, so every code produces one entry.
        /// </summary>
        private static string FormatUpgradeSources(UnitTemplateDto template)
        {
            if (template?.upgradesFrom == null || template.upgradesFrom.Length == 0)
            {
                return "None";
            }

            var names = new List<string>();
            foreach (var code in template.upgradesFrom)
            {
                names.Add(UnitDisplayName(code));
            }

            return string.Join(", ", names);
        }

        /// <summary>
        /// Ends with a newline when there are tags and returns an empty string otherwise, so
        /// several of these lines can be joined into a stats block without leaving blank lines.
        /// </summary>
        private static string FormatUnitTags(BattleUnitDto unit)
        {
            return unit?.tags != null && unit.tags.Length > 0 ? "Tags: " + string.Join(", ", unit.tags) + "\n" : string.Empty;
        }

        /// <summary>
        /// Follows the same empty-or-newline-terminated pattern as FormatUnitTags, leaving out null
        /// or unnamed passives.
        /// </summary>
        private static string FormatUnitPassives(BattleUnitDto unit)
        {
            if (unit?.passives == null || unit.passives.Length == 0)
            {
                return string.Empty;
            }

            var names = new List<string>();
            foreach (var passive in unit.passives)
            {
                if (passive != null && !string.IsNullOrEmpty(passive.name))
                {
                    names.Add(passive.name);
                }
            }

            return names.Count > 0 ? "Passives: " + string.Join(", ", names) + "\n" : string.Empty;
        }

        private void HideUnitStats()
        {
            if (unitStatsPanel != null)
            {
                unitStatsPanel.SetActive(false);
            }
        }

        /// <summary>
        /// Applies a fresh server snapshot of one unit to its on-screen object. A positive
        /// deathDelay postpones the death animation, while zero or a negative value plays it at
        /// once.
        /// </summary>
        private void UpdateBattleUnit(BattleUnitDto unit, float deathDelay = 0f)
        {
            if (unit == null || string.IsNullOrEmpty(unit.id))
            {
                return;
            }

            // The dictionary is updated before the object lookup, so the first-time render path
            // below also sees the newest data.
            battleUnits[unit.id] = unit;
            if (!battleUnitObjects.TryGetValue(unit.id, out var unitObject))
            {
                // A unit without an object is rendered fresh, and this call then returns early,
                // skipping positioning, health, effects and death handling.
                RenderBattleUnit(unit, false);
                return;
            }

            var grid = GetGridForOwner(unit.ownerId);
            var rect = unitObject.GetComponent<RectTransform>();
            // Repositions only when a grid exists for the owner and cellIndex lies in [0,
            // CellCount). Otherwise the object keeps its last position.
            if (grid != null && rect != null && unit.cellIndex >= 0 && unit.cellIndex < grid.CellCount)
            {
                // Spellbooks sit 4 units below the cell centre and other units 4 above. A centre
                // of (100, 50) puts a spellbook at (100, 46) and a soldier at (100, 54).
                var position = grid.GetCellCenter(unit.cellIndex) + new Vector2(0f, IsSpellbookUnit(unit) ? -4f : 4f);
                rect.anchoredPosition = position;
                // Records the same position under the unit id in battleUnitBasePositions.
                battleUnitBasePositions[unit.id] = position;
            }

            // Spellbook units always show spellbookBaseSprite, with their UnitSpriteAnimator
            // disabled so it cannot replace the static sprite.
            if (IsSpellbookUnit(unit))
            {
                var visual = unitObject.transform.Find("Unit Visual")?.GetComponent<Image>();
                if (visual != null)
                {
                    visual.sprite = spellbookBaseSprite;
                    var animator = visual.GetComponent<UnitSpriteAnimator>();
                    if (animator != null)
                    {
                        animator.enabled = false;
                    }
                }
            }

            // Find returns a Transform, so the pattern match continues only when the fill bar
            // exists and is a RectTransform.
            if (unitObject.transform.Find("Health Bar Back/Health Bar Fill") is RectTransform fill)
            {
                SetHealthFill(fill, unit);
            }

            SyncStunVfx(unit, unitObject);
            SyncBrainRotVfx(unit, unitObject);

            // HashSet.Add returns false for an id already recorded, so the death animation starts
            // only once per unit even if more zero-health updates arrive. Those later updates take
            // neither branch.
            if (unit.health <= 0 && deadUnitIds.Add(unit.id))
            {
                if (deathDelay > 0f)
                {
                    StartCoroutine(PlayDelayedDeathAnimation(unit, unitObject, deathDelay));
                }
                else
                {
                    PlayDeathAnimation(unit, unitObject);
                }
            }
            else if (unit.health > 0)
            {
                ApplyUnitDisplayState(unit);
            }
        }

        /// <summary>
        /// Sets a living, non-spellbook unit's resting pose. It pauses the idle animation while
        /// stunned and shows the last Block frame when displayState is "block" and the unit is not
        /// stunned. In every other case it shows the last Idle frame.
        /// </summary>
        private void ApplyUnitDisplayState(BattleUnitDto unit)
        {
            if (unit == null || IsSpellbookUnit(unit) || !battleUnitObjects.TryGetValue(unit.id, out var unitObject))
            {
                return;
            }

            var visual = unitObject.transform.Find("Unit Visual")?.GetComponent<Image>();
            if (visual == null)
            {
                return;
            }

            var stunned = HasActiveBuff(unit, StunBuffCode);
            var animator = visual.GetComponent<UnitSpriteAnimator>();
            if (animator != null)
            {
                animator.SetIdlePaused(stunned);
            }

            var frames = unit.displayState == "block" && !stunned
                ? GetUnitFrames(unit, UnitAnimation.Block)
                : GetUnitFrames(unit, UnitAnimation.Idle, true);

            // The final frame of the chosen animation serves as the static pose. An empty frame
            // array leaves the current sprite unchanged.
            if (frames.Length > 0)
            {
                visual.sprite = frames[frames.Length - 1];
            }

            // Effects are re-synced here using the same buff check that decides the idle pause, so
            // the pose and its effects stay matched.
            SyncStunVfx(unit, unitObject);
            SyncBrainRotVfx(unit, unitObject);
        }

        /// <summary>
        /// Keeps a single child named "Brain Rot VFX" on the unit while it is alive with an active
        /// brain-rot buff, and removes it otherwise. The child is located by name, so renaming it
        /// in one place stops the removal from finding it.
        /// </summary>
        private void SyncBrainRotVfx(BattleUnitDto unit, GameObject unitObject)
        {
            if (unitObject == null)
            {
                return;
            }

            var existing = unitObject.transform.Find("Brain Rot VFX")?.gameObject;
            if (unit.health <= 0 || !HasActiveBuff(unit, BrainRotBuffCode))
            {
                if (existing != null)
                {
                    Destroy(existing);
                }

                return;
            }

            // Never creates a second copy, and creates none at all while brainRotSmokeSprite is
            // unassigned.
            if (existing != null || brainRotSmokeSprite == null)
            {
                return;
            }

            var vfx = new GameObject("Brain Rot VFX");
            vfx.transform.SetParent(unitObject.transform, false);
            SetChildRect(vfx.AddComponent<RectTransform>(), 0f, -27f, 126f, 82f);
            // UI children draw in sibling order, so moving the smoke to first place draws it
            // behind the unit's other visuals.
            vfx.transform.SetAsFirstSibling();

            var image = vfx.AddComponent<Image>();
            image.sprite = brainRotSmokeSprite;
            image.preserveAspect = false;
            image.raycastTarget = false;
            image.color = new Color(1f, 1f, 1f, 0.72f);
            // Each effect gets its own Material instance for its BrainRotSmokeVfx to drive.
            // Without the shader the smoke stays a plain sprite at 0.72 alpha.
            if (brainRotSmokeShader != null)
            {
                image.material = new Material(brainRotSmokeShader);
                vfx.AddComponent<BrainRotSmokeVfx>().Initialize(image.material);
            }
        }

        /// <summary>
        /// Uses the same create-or-remove rule as SyncBrainRotVfx, keyed on the stun buff and the
        /// child name "Stun VFX".
        /// </summary>
        private void SyncStunVfx(BattleUnitDto unit, GameObject unitObject)
        {
            if (unitObject == null)
            {
                return;
            }

            var existing = unitObject.transform.Find("Stun VFX")?.gameObject;
            if (unit.health <= 0 || !HasActiveBuff(unit, StunBuffCode))
            {
                if (existing != null)
                {
                    Destroy(existing);
                }

                return;
            }

            if (existing != null)
            {
                return;
            }

            var vfx = new GameObject("Stun VFX");
            vfx.transform.SetParent(unitObject.transform, false);
            Stretch(vfx.AddComponent<RectTransform>(), -10f, 24f, -10f, 2f);
            // Placed last among siblings so the stun effect draws over the unit sprite and health
            // bar.
            vfx.transform.SetAsLastSibling();
            vfx.AddComponent<UnitStunVfx>().raycastTarget = false;
        }

        /// <summary>
        /// A buff counts only while remainingTurns is above zero, and codes match ignoring case. A
        /// null unit or a null activeBuffs array gives false.
        /// </summary>
        private static bool HasActiveBuff(BattleUnitDto unit, string buffCode)
        {
            return unit?.activeBuffs != null && unit.activeBuffs.Any(active =>
                active != null && active.buff != null && active.remainingTurns > 0 && string.Equals(active.buff.code, buffCode, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// After the wait, the animation is skipped if the battle has ended or the object was
        /// destroyed in the meantime. Unity's overloaded null check treats a destroyed object as
        /// null.
        /// </summary>
        private IEnumerator PlayDelayedDeathAnimation(BattleUnitDto unit, GameObject unitObject, float delay)
        {
            yield return new WaitForSeconds(delay);
            if (currentBattle != null && unitObject != null)
            {
                PlayDeathAnimation(unit, unitObject);
            }
        }

        /// <summary>
        /// Plays the skill's frames once on the unit's image and then settles on a rest frame. It
        /// does nothing if the unit has no object, no "Unit Visual" image, no stored data, or no
        /// frames for that animation.
        /// </summary>
        private void PlayAttackAnimation(string unitId, string skillCode)
        {
            if (string.IsNullOrEmpty(unitId) || !battleUnitObjects.TryGetValue(unitId, out var unitObject))
            {
                return;
            }

            var visual = unitObject.transform.Find("Unit Visual")?.GetComponent<Image>();
            if (visual == null || !TryGetBattleUnit(unitId, out var unit))
            {
                return;
            }

            var animation = GetSkillAnimation(unit, skillCode);
            var frames = GetUnitFrames(unit, animation);
            if (frames.Length == 0)
            {
                return;
            }

            // Block rests on its own last frame. Every other skill returns to the last Idle frame,
            // or to its own last frame when no Idle frames exist.
            var restFrames = skillCode == "block"
                ? frames
                : GetUnitFrames(unit, UnitAnimation.Idle, true);
            var restFrame = restFrames.Length > 0 ? restFrames[restFrames.Length - 1] : frames[frames.Length - 1];
            var playsPriestHold = string.Equals(unit.unitType, "priest", StringComparison.OrdinalIgnoreCase)
                && animation == UnitAnimation.Cast;
            var playsSaintessHold = string.Equals(unit.unitType, "saintess", StringComparison.OrdinalIgnoreCase)
                && animation == UnitAnimation.Cast;
            var playsHold = playsPriestHold || playsSaintessHold;
            // Only priest and saintess casts hold their final frame, and -1 with a zero hold means
            // no hold.
            var holdFrameIndex = playsHold ? frames.Length - 1 : -1;
            // A saintess holds for one second minus one frame duration, clamped at zero. With
            // UnitAnimationFrameDuration 0.1 the hold is 0.9, while a priest always holds 0.3.
            var holdDuration = playsSaintessHold
                ? Mathf.Max(0f, 1f - UnitAnimationFrameDuration)
                : playsPriestHold ? 0.3f : 0f;
            PlayUnitFramesOnce(visual, frames, restFrame, UnitAnimationFrameDuration, holdFrameIndex, holdDuration);
        }

        /// <summary>
        /// Checks the exact, case-sensitive codes block, shield_bash and death_bolt first. After
        /// that, mage, priest, saintess and necromancer units use Cast for any skill they own other
        /// than normal_attack, and all other cases use Attack. A mage's fireball gives Cast, a
        /// mage's normal_attack gives Attack, and a necromancer's death_bolt gives Attack because
        /// of the early check. An unknown skill code finds no skill and falls to Attack.
        /// </summary>
        private static UnitAnimation GetSkillAnimation(BattleUnitDto unit, string skillCode)
        {
            if (skillCode == "block")
            {
                return UnitAnimation.Block;
            }

            if (skillCode == "shield_bash")
            {
                return UnitAnimation.ShieldBash;
            }

            if (skillCode == "death_bolt")
            {
                return UnitAnimation.Attack;
            }

            var skill = FindSkillByCode(unit, skillCode);
            return (string.Equals(unit?.unitType, "mage", StringComparison.OrdinalIgnoreCase)
                || string.Equals(unit?.unitType, "priest", StringComparison.OrdinalIgnoreCase)
                || string.Equals(unit?.unitType, "saintess", StringComparison.OrdinalIgnoreCase)
                || string.Equals(unit?.unitType, "necromancer", StringComparison.OrdinalIgnoreCase))
                && skill != null && !string.Equals(skill.code, "normal_attack", StringComparison.OrdinalIgnoreCase)
                ? UnitAnimation.Cast
                : UnitAnimation.Attack;
        }

        /// <summary>
        /// Only magic_missile, fireball, archer_normal_attack and death_bolt launch a projectile.
        /// Both the attacker and the target must resolve to points on the battle panel.
        /// </summary>
        private void PlaySkillProjectile(string attackerId, string targetId, string skillCode)
        {
            if (string.IsNullOrEmpty(attackerId) || string.IsNullOrEmpty(targetId)
                || (skillCode != "magic_missile" && skillCode != "fireball" && skillCode != "archer_normal_attack" && skillCode != "death_bolt")
                || !TryGetBattleCellPanelPoint(attackerId, out var start) || !TryGetBattleCellPanelPoint(targetId, out var end))
            {
                return;
            }

            var projectile = new GameObject(skillCode + " Projectile");
            projectile.transform.SetParent(battlePanel.transform, false);
            var rect = projectile.AddComponent<RectTransform>();
            var isArcherProjectile = skillCode == "archer_normal_attack";
            var isDeathBolt = skillCode == "death_bolt";
            // Fireball and death bolt sprites are 72 units square and the others 54.
            var size = skillCode == "fireball" || isDeathBolt ? 72f : 54f;
            SetChildRect(rect, start.x, start.y + 28f, size, size);
            var image = projectile.AddComponent<Image>();
            image.sprite = LoadSpriteByKey(skillCode == "fireball" ? "icon_fireball" : isArcherProjectile ? "icon_arrow_shot" : isDeathBolt ? "icon_death_bolt" : "icon_magic_missile");
            image.preserveAspect = true;
            image.raycastTarget = false;
            // Each projectile gets its own material. A Create method returns null when its shader
            // is unassigned, which leaves the Image on Unity's default UI material.
            if (skillCode == "fireball")
            {
                image.material = CreateFireballExplosionMaterial();
            }
            else if (isArcherProjectile)
            {
                image.material = CreateArrowProjectileMaterial();
            }
            else if (isDeathBolt)
            {
                image.material = CreateDeathBoltProjectileMaterial();
            }
            else
            {
                image.material = CreateMagicMissileProjectileMaterial();
            }
            // Drawn last so the projectile appears above the units on battlePanel.
            projectile.transform.SetAsLastSibling();
            // The flight runs from 28 above the attacker to 24 above the target. Only fireball
            // explodes, and arrow and death bolt sprites point along +x (0°) while the others
            // point at 45°. Flight times are 0.38 for arrows, 0.68 for death bolts, 0.765 for
            // magic missiles and 0.9 for fireballs. Scale pulses are 0.03 for arrows, 0.12 for
            // death bolts and 0.16 for the rest.
            StartCoroutine(AnimateSkillProjectile(
                projectile,
                start + new Vector2(0f, 28f),
                end + new Vector2(0f, 24f),
                skillCode == "fireball",
                isArcherProjectile || isDeathBolt ? 0f : 45f,
                isArcherProjectile ? 0.38f : isDeathBolt ? 0.68f : skillCode == "magic_missile" ? 0.765f : 0.9f,
                isArcherProjectile ? 0.03f : isDeathBolt ? 0.12f : 0.16f));
        }

        /// <summary>
        /// Moves a projectile from start to end, optionally plays a fireball burst, and always
        /// destroys the projectile and its matched material when it finishes or is cut short.
        /// </summary>
        private IEnumerator AnimateSkillProjectile(GameObject projectile, Vector2 start, Vector2 end, bool explode,
            float nativeForwardAngle = 45f, float travelDuration = 0.9f, float scalePulse = 0.16f)
        {
            if (projectile == null)
            {
                yield break;
            }

            var rect = projectile.GetComponent<RectTransform>();
            var image = projectile.GetComponent<Image>();
            if (rect == null || image == null)
            {
                if (projectile != null)
                {
                    Destroy(projectile);
                }

                yield break;
            }

            var direction = end - start;
            var angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            // Each of the four variables is non-null only when its shader is assigned and is the
            // image's current material shader, with explode deciding between the fireball and the
            // other kinds. Only these matched materials receive progress updates and get destroyed
            // later.
            Material fireballMaterial = explode && fireballExplosionShader != null && image.material != null && image.material.shader == fireballExplosionShader
                ? image.material : null;
            Material arrowMaterial = !explode && arrowProjectileShader != null && image.material != null && image.material.shader == arrowProjectileShader
                ? image.material : null;
            Material magicMissileMaterial = !explode && magicMissileProjectileShader != null && image.material != null && image.material.shader == magicMissileProjectileShader
                ? image.material : null;
            Material deathBoltMaterial = !explode && deathBoltProjectileShader != null && image.material != null && image.material.shader == deathBoltProjectileShader
                ? image.material : null;
            // Exploding projectiles ignore the passed angle, using 0 with the fireball shader
            // material and -135 without it.
            nativeForwardAngle = explode ? (fireballMaterial != null ? 0f : -135f) : nativeForwardAngle;
            // Rotates the sprite so its native forward points along the travel direction. Moving
            // right (0°) with a native angle of 45 gives -45°, and moving toward (-1, 1), which is
            // 135°, gives 90°.
            rect.localRotation = Quaternion.Euler(0f, 0f, angle - nativeForwardAngle);
            // A near-zero travel vector is not normalised, and Vector2.right is used as the
            // direction so the spark offsets stay defined.
            var travelDirection = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector2.right;
            var travelNormal = new Vector2(-travelDirection.y, travelDirection.x);
            var magicSparkTimer = 0f;

            var elapsed = 0f;
            while (elapsed < travelDuration && currentBattle != null && projectile != null && rect != null)
            {
                elapsed += Time.deltaTime;
                // Material progress and the scale pulse use linear time, while position uses
                // SmoothStep, so the projectile speeds up and then slows down. A pulse of 0.16
                // peaks at scale 1.16 halfway through the flight.
                var normalized = Mathf.Clamp01(elapsed / travelDuration);
                var eased = Mathf.SmoothStep(0f, 1f, normalized);
                rect.anchoredPosition = Vector2.Lerp(start, end, eased);
                rect.localScale = Vector3.one * (1f + Mathf.Sin(normalized * Mathf.PI) * scalePulse);
                SetFireballMaterialProgress(fireballMaterial, false, normalized);
                SetArrowMaterialProgress(arrowMaterial, normalized);
                SetMagicMissileMaterialProgress(magicMissileMaterial, normalized);
                SetDeathBoltMaterialProgress(deathBoltMaterial, normalized);
                // Magic missiles shed a spark every 18 to 36 ms, and the first one appears on the
                // first frame because the timer starts at zero. Each new spark is added as the
                // last child, so the projectile is moved back on top of it.
                if (magicMissileMaterial != null)
                {
                    magicSparkTimer -= Time.deltaTime;
                    if (magicSparkTimer <= 0f)
                    {
                        magicSparkTimer = UnityEngine.Random.Range(0.018f, 0.036f);
                        SpawnMagicMissileSpark(rect.anchoredPosition, -travelDirection, travelNormal);
                        projectile.transform.SetAsLastSibling();
                    }
                }

                yield return null;
            }

            // If the battle ended or an object vanished mid-flight, everything is cleaned up
            // without the explosion phase.
            if (currentBattle == null || projectile == null || rect == null || image == null)
            {
                if (projectile != null)
                {
                    Destroy(projectile);
                }
                if (fireballMaterial != null)
                {
                    Destroy(fireballMaterial);
                }
                if (arrowMaterial != null)
                {
                    Destroy(arrowMaterial);
                }
                if (magicMissileMaterial != null)
                {
                    Destroy(magicMissileMaterial);
                }
                if (deathBoltMaterial != null)
                {
                    Destroy(deathBoltMaterial);
                }

                yield break;
            }

            // The explosion lasts 0.54 seconds with rotation cleared and scale easing out from
            // 1.25 to 3.15. At progress 0.5 the scale is 1.25 + 0.75 × 1.9 = 2.675. Without the
            // fireball shader material the image fades its alpha instead.
            if (explode)
            {
                elapsed = 0f;
                rect.localRotation = Quaternion.identity;
                while (elapsed < 0.54f && currentBattle != null && projectile != null && rect != null && image != null)
                {
                    elapsed += Time.deltaTime;
                    var progress = Mathf.Clamp01(elapsed / 0.54f);
                    SetFireballMaterialProgress(fireballMaterial, true, progress);
                    rect.localScale = Vector3.one * Mathf.Lerp(1.25f, 3.15f, 1f - Mathf.Pow(1f - progress, 2f));
                    if (fireballMaterial == null)
                    {
                        var color = image.color;
                        image.color = new Color(color.r, color.g, color.b, 1f - progress);
                    }

                    yield return null;
                }
            }

            // The materials were created with HideAndDontSave, which keeps Unity from unloading
            // them automatically, so they are destroyed explicitly together with the projectile.
            Destroy(projectile);
            if (fireballMaterial != null)
            {
                Destroy(fireballMaterial);
            }
            if (arrowMaterial != null)
            {
                Destroy(arrowMaterial);
            }
            if (magicMissileMaterial != null)
            {
                Destroy(magicMissileMaterial);
            }
            if (deathBoltMaterial != null)
            {
                Destroy(deathBoltMaterial);
            }
        }

        /// <summary>
        /// Places a small spark up to 11 units to either side of the projectile and 7 to 28 units
        /// behind it, with a size from 3.5 to 7.5 and a random tilt. The spark is cyan when
        /// Random.value exceeds 0.38 and violet otherwise. Its drift vector points backward,
        /// sideways and slightly upward.
        /// </summary>
        private void SpawnMagicMissileSpark(Vector2 position, Vector2 backward, Vector2 normal)
        {
            if (battlePanel == null)
            {
                return;
            }

            var sparkObject = new GameObject("Magic Missile Spark");
            sparkObject.transform.SetParent(battlePanel.transform, false);
            var rect = sparkObject.AddComponent<RectTransform>();
            var sideways = normal * UnityEngine.Random.Range(-11f, 11f);
            var trailing = backward * UnityEngine.Random.Range(7f, 28f);
            var sparkPoint = position + sideways + trailing;
            var sparkSize = UnityEngine.Random.Range(3.5f, 7.5f);
            SetChildRect(rect, sparkPoint.x, sparkPoint.y, sparkSize, sparkSize);
            rect.localRotation = Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 180f));

            var image = sparkObject.AddComponent<Image>();
            image.raycastTarget = false;
            image.color = UnityEngine.Random.value > 0.38f
                ? new Color(0.38f, 0.96f, 1f, 0.92f)
                : new Color(0.86f, 0.36f, 1f, 0.86f);

            var drift = backward * UnityEngine.Random.Range(8f, 22f) +
                normal * UnityEngine.Random.Range(-12f, 12f) +
                Vector2.up * UnityEngine.Random.Range(2f, 10f);
            StartCoroutine(FadeMagicMissileSpark(sparkObject, rect, image, drift));
        }

        /// <summary>
        /// Over a random 0.24 to 0.44 seconds, the spark drifts with ease-out and shrinks from its
        /// starting scale to 0.12. It also spins at 180 degrees per second and fades alpha linearly
        /// to zero, and is destroyed at the end.
        /// </summary>
        private IEnumerator FadeMagicMissileSpark(GameObject spark, RectTransform rect, Image image, Vector2 drift)
        {
            if (spark == null || rect == null || image == null)
            {
                yield break;
            }

            var start = rect.anchoredPosition;
            var startColor = image.color;
            var startScale = UnityEngine.Random.Range(0.85f, 1.35f);
            var duration = UnityEngine.Random.Range(0.24f, 0.44f);
            var elapsed = 0f;
            rect.localScale = Vector3.one * startScale;

            while (elapsed < duration && spark != null && rect != null && image != null)
            {
                elapsed += Time.deltaTime;
                var progress = Mathf.Clamp01(elapsed / duration);
                var eased = 1f - Mathf.Pow(1f - progress, 2f);
                rect.anchoredPosition = start + drift * eased;
                rect.localScale = Vector3.one * Mathf.Lerp(startScale, 0.12f, progress);
                rect.localRotation = rect.localRotation * Quaternion.Euler(0f, 0f, Time.deltaTime * 180f);
                image.color = new Color(startColor.r, startColor.g, startColor.b, startColor.a * (1f - progress));
                yield return null;
            }

            if (spark != null)
            {
                Destroy(spark);
            }
        }

        /// <summary>
        /// Returns null when the shader is unassigned. It starts in flight mode (_Mode 0) at
        /// progress 0, with a random _TimeOffset between 0 and 9.73 per material.
        /// </summary>
        private Material CreateFireballExplosionMaterial()
        {
            if (fireballExplosionShader == null)
            {
                return null;
            }

            var material = new Material(fireballExplosionShader);
            material.hideFlags = HideFlags.HideAndDontSave;
            material.SetFloat("_Progress", 0f);
            material.SetFloat("_Mode", 0f);
            material.SetFloat("_TimeOffset", UnityEngine.Random.value * 9.73f);
            return material;
        }

        /// <summary>
        /// Returns null without arrowProjectileShader. Otherwise it starts at progress 0 with a
        /// random _TimeOffset between 0 and 5.29.
        /// </summary>
        private Material CreateArrowProjectileMaterial()
        {
            if (arrowProjectileShader == null)
            {
                return null;
            }

            var material = new Material(arrowProjectileShader);
            material.hideFlags = HideFlags.HideAndDontSave;
            material.SetFloat("_Progress", 0f);
            material.SetFloat("_TimeOffset", UnityEngine.Random.value * 5.29f);
            return material;
        }

        /// <summary>
        /// Returns null without magicMissileProjectileShader. Otherwise it starts at progress 0
        /// with a random _TimeOffset between 0 and 6.91.
        /// </summary>
        private Material CreateMagicMissileProjectileMaterial()
        {
            if (magicMissileProjectileShader == null)
            {
                return null;
            }

            var material = new Material(magicMissileProjectileShader);
            material.hideFlags = HideFlags.HideAndDontSave;
            material.SetFloat("_Progress", 0f);
            material.SetFloat("_TimeOffset", UnityEngine.Random.value * 6.91f);
            return material;
        }

        /// <summary>
        /// Returns null without deathBoltProjectileShader. Otherwise it starts at progress 0 with a
        /// random _TimeOffset between 0 and 8.17.
        /// </summary>
        private Material CreateDeathBoltProjectileMaterial()
        {
            if (deathBoltProjectileShader == null)
            {
                return null;
            }

            var material = new Material(deathBoltProjectileShader);
            material.hideFlags = HideFlags.HideAndDontSave;
            material.SetFloat("_Progress", 0f);
            material.SetFloat("_TimeOffset", UnityEngine.Random.value * 8.17f);
            return material;
        }

        /// <summary>
        /// The null check lets the flight loop call all four setters every frame, so only the
        /// matched material changes. _Mode switches to 1 for the explosion phase, and progress is
        /// clamped to [0, 1].
        /// </summary>
        private static void SetFireballMaterialProgress(Material material, bool explosion, float progress)
        {
            if (material == null)
            {
                return;
            }

            material.SetFloat("_Mode", explosion ? 1f : 0f);
            material.SetFloat("_Progress", Mathf.Clamp01(progress));
        }

        /// <summary>
        /// Clamps progress to [0, 1] and is a no-op for a null material.
        /// </summary>
        private static void SetArrowMaterialProgress(Material material, float progress)
        {
            if (material == null)
            {
                return;
            }

            material.SetFloat("_Progress", Mathf.Clamp01(progress));
        }

        /// <summary>
        /// Same null-safe clamped update as the arrow setter, applied to the magic missile
        /// material.
        /// </summary>
        private static void SetMagicMissileMaterialProgress(Material material, float progress)
        {
            if (material == null)
            {
                return;
            }

            material.SetFloat("_Progress", Mathf.Clamp01(progress));
        }

        /// <summary>
        /// Same null-safe clamped update, applied to the death bolt material.
        /// </summary>
        private static void SetDeathBoltMaterialProgress(Material material, float progress)
        {
            if (material == null)
            {
                return;
            }

            material.SetFloat("_Progress", Mathf.Clamp01(progress));
        }
    }
}
