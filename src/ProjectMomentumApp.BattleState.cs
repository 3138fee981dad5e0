/*
 * Turns the latest battle state into the battle screen: turn countdown, round and elapsed-time
 * counters, the unit queue strip, grid highlights, the action bar, skill and summon tooltips, and
 * replay keyboard shortcuts. ApplyBattleState is the entry point for a new state. It stores the
 * state in currentBattleState, strips block buffs from the active unit, resets the per-turn input
 * flags and then refreshes each view in a fixed order. The timer and timeline methods read either
 * wall-clock UTC time or replay milliseconds, so they can be called every frame. The book-upgrade
 * helpers feed both action slot 4 and its tooltip cost line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
    public sealed partial class ProjectMomentumApp : MonoBehaviour
    {
        /// <summary>
        /// The out values are assigned before the early return, so callers can read nextLevel even
        /// on false. It returns false when the current user has no opened book or is already at
        /// level 3, and upgradeCost then stays 0. Example: level 1 gives next 2 and upgrade1Cost;
        /// level 2 gives next 3 and upgrade2Cost.
        /// </summary>
        private bool TryGetBookUpgrade(out int currentLevel, out int nextLevel, out int upgradeCost)
        {
            currentLevel = GetCurrentBookLevel(currentUserId);
            nextLevel = Mathf.Min(3, currentLevel + 1);
            upgradeCost = 0;
            AccountBookDto upgradeBook = GetOwnOpenedBook();
            if (upgradeBook == null || currentLevel >= 3)
            {
                return false;
            }
            upgradeCost = currentLevel == 1 ? upgradeBook.upgrade1Cost : upgradeBook.upgrade2Cost;
            return true;
        }

        /// <summary>
        /// The first non-null entry whose ownerId matches wins, and its level is clamped into 1..3,
        /// so a stored 0 reads as 1 and a 5 as 3. A missing state, list or entry falls back to
        /// level 1.
        /// </summary>
        private int GetCurrentBookLevel(string ownerId)
        {
            if (currentBattleState?.bookLevels != null)
            {
                foreach (BattleBookLevelDto entry in currentBattleState.bookLevels)
                {
                    if (entry != null && SameId(entry.ownerId, ownerId))
                    {
                        return Mathf.Clamp(entry.level, 1, 3);
                    }
                }
            }
            return 1;
        }

        /// <summary>
        /// Reads the book choices from currentBattle, not currentBattleState, and returns the book
        /// of the first choice owned by the current user. It returns null when there is no such
        /// choice or the choice carries no book.
        /// </summary>
        private AccountBookDto GetOwnOpenedBook()
        {
            if (currentBattle?.bookChoices == null)
            {
                return null;
            }
            foreach (BattleBookChoiceDto choice in currentBattle.bookChoices)
            {
                if (choice != null && SameId(choice.accountId, currentUserId))
                {
                    return choice.book;
                }
            }
            return null;
        }

        /// <summary>
        /// Counts down a fixed 60-second turn. Without a state or a start timestamp it shows a
        /// neutral gold "60" and an empty label.
        /// </summary>
        private void UpdateTurnTimer()
        {
            if (currentBattleState == null || string.IsNullOrEmpty(currentBattleState.turnStartedAt))
            {
                battleTimer.text = "60";
                battleTimer.color = new Color(1f, 0.84f, 0.38f, 1f);
                battleTurnLabel.text = string.Empty;
                return;
            }

            // In replay the turn's elapsed time is the replay clock minus the turn's start offset,
            // floored at 0. Live, it is the current UTC time minus the parsed turn start.
            TimeSpan elapsed = replayMode
                ? TimeSpan.FromMilliseconds(Mathf.Max(0, replayElapsedMs - replayTurnStartedOffsetMs))
                : DateTime.UtcNow - ParseDateTime(currentBattleState.turnStartedAt).ToUniversalTime();
            // Whole seconds are floored, then clamped at 0. Example: 61.4 s elapsed gives 60 - 61
            // = -1, shown as 0; 12.9 s gives 48.
            int remaining = Mathf.Max(0, 60 - Mathf.FloorToInt((float)elapsed.TotalSeconds));
            battleTimer.text = remaining.ToString();
            bool ownTurn = IsOwnActiveUnit();
            // Replay always reads "Replay", but the colour below still follows whose unit is
            // active.
            battleTurnLabel.text = replayMode
                ? "Replay"
                : ownTurn ? "Your turn" : "Enemy turn";
            battleTimer.color = ownTurn
                ? new Color(1f, 0.84f, 0.38f, 1f)
                : new Color(1f, 0.28f, 0.25f, 1f);

            // Once the live countdown reaches zero, it sends a single BattleTick request.
            // timeoutPassSent stops it resending on every later frame until ApplyBattleState
            // clears the flag when the next state arrives. Only a failed response is shown, in
            // battleMessage.
            if (!replayMode && remaining <= 0 && !timeoutPassSent)
            {
                timeoutPassSent = true;
                StartCoroutine(apiClient.BattleTick(response =>
                {
                    if (!response.Success)
                    {
                        battleMessage.text = response.ErrorMessage;
                    }
                }));
            }
        }

        /// <summary>
        /// The round label is refreshed before the elapsed counter's null check, so it still
        /// updates when the time counter is absent. The round shown is never below 1.
        /// </summary>
        private void UpdateBattleTimeline()
        {
            if (battleRoundCounter != null)
            {
                battleRoundCounter.text = currentBattleState == null
                    ? "ROUND --"
                    : "ROUND " + Mathf.Max(1, currentBattleState.round);
            }

            if (battleElapsedTimeCounter == null)
            {
                return;
            }

            TimeSpan elapsed = replayMode
                ? TimeSpan.FromMilliseconds(replayElapsedMs)
                : DateTime.UtcNow - battleStartedAt.ToUniversalTime();
            // Example: 125.9 s floors to 125 and formats as "TIME 02:05". Minutes are not wrapped
            // into hours, so 3600 s shows "60:00".
            int totalSeconds = Math.Max(0, (int)Math.Floor(elapsed.TotalSeconds));
            int minutes = totalSeconds / 60;
            int seconds = totalSeconds % 60;
            battleElapsedTimeCounter.text = string.Format("TIME {0:00}:{1:00}", minutes, seconds);
        }

        /// <summary>
        /// A null state is ignored and the previous state stays current.
        /// </summary>
        private void ApplyBattleState(BattleStateDto state)
        {
            if (state == null)
            {
                return;
            }

            currentBattleState = state;
            // Finds the active unit. It rebuilds that unit's buff array without any "block" buff
            // (matched case-insensitively) and without null entries, and keeps the other buffs in
            // order. A null buff array becomes an empty one.
            if (!string.IsNullOrEmpty(state.activeUnitId)
                && TryGetBattleUnit(state.activeUnitId, out BattleUnitDto activeUnit))
            {
                List<ActiveBuffDto> remainingBuffs = new List<ActiveBuffDto>();
                bool clearedBlockDisplay = false;
                if (activeUnit.activeBuffs != null)
                {
                    foreach (ActiveBuffDto effect in activeUnit.activeBuffs)
                    {
                        if (effect == null)
                        {
                            continue;
                        }
                        if (!string.Equals(effect.buff?.code, "block", StringComparison.OrdinalIgnoreCase))
                        {
                            remainingBuffs.Add(effect);
                        }
                        else
                        {
                            clearedBlockDisplay = true;
                        }
                    }
                }
                activeUnit.activeBuffs = remainingBuffs.ToArray();
                // Resets the unit's visual when a block buff was removed or the unit was still
                // displayed as blocking.
                if (clearedBlockDisplay || activeUnit.displayState == "block")
                {
                    activeUnit.displayState = string.Empty;
                    ApplyUnitDisplayState(activeUnit);
                }
            }
            // Clears per-turn input so an armed skill, a pending cast or a half-chosen move from
            // the previous turn cannot carry over. Because attackArmed is now false,
            // UpdateAvailableTargetHighlights below only clears the grids, and
            // ClearSelectionPromptIfNeeded can drop a stale "Select ..." prompt.
            timeoutPassSent = false;
            attackArmed = false;
            skillCastPending = false;
            armedSkillCode = null;
            moveSourceCellIndex = -1;
            // The queue is rebuilt before the highlights and the action bar are refreshed. The
            // same resourceChanges feed both the combat log and the on-screen change display.
            UpdateQueueText();
            UpdateActiveCellHighlight();
            UpdateAvailableTargetHighlights();
            ClearSelectionPromptIfNeeded();
            UpdateActionBar();
            UpdateResourceCounters();
            UpdateSpellbookRemainingLabels();
            AppendRoundGainsToCombatLog(state.resourceChanges);
            ShowResourceChanges(state.resourceChanges);
        }

        /// <summary>
        /// Both grids are reset with -1 first, so a dead (health &lt;= 0), missing or unknown
        /// active unit leaves nothing highlighted. The second argument marks whether the active
        /// unit belongs to the current user.
        /// </summary>
        private void UpdateActiveCellHighlight()
        {
            leftBattleGrid.SetActiveCell(-1, false);
            rightBattleGrid.SetActiveCell(-1, false);

            if (currentBattleState == null
                || string.IsNullOrEmpty(currentBattleState.activeUnitId)
                || !TryGetBattleUnit(currentBattleState.activeUnitId, out BattleUnitDto activeUnit)
                || activeUnit.health <= 0)
            {
                return;
            }

            HexBattleGrid activeGrid = GetGridForOwner(activeUnit.ownerId);
            activeGrid?.SetActiveCell(activeUnit.cellIndex, SameId(activeUnit.ownerId, currentUserId));
        }

        /// <summary>
        /// All available and preview target cells on both grids are cleared first. New ones are
        /// drawn only when a skill is armed, the active unit is known and that unit has the armed
        /// skill.
        /// </summary>
        private void UpdateAvailableTargetHighlights()
        {
            leftBattleGrid.SetAvailableTargetCells(Array.Empty<int>());
            rightBattleGrid.SetAvailableTargetCells(Array.Empty<int>());
            leftBattleGrid.SetPreviewTargetCells(Array.Empty<int>());
            rightBattleGrid.SetPreviewTargetCells(Array.Empty<int>());

            if (!attackArmed)
            {
                return;
            }

            if (string.IsNullOrEmpty(currentBattleState?.activeUnitId)
                || !TryGetBattleUnit(currentBattleState.activeUnitId, out BattleUnitDto attacker))
            {
                return;
            }

            SkillDto skill = FindSkillByCode(attacker, armedSkillCode);
            if (skill == null)
            {
                return;
            }

            List<int> leftTargets = new List<int>();
            List<int> rightTargets = new List<int>();
            // Once a move source is chosen, it offers every cell of the user's own grid from 1 to
            // CellCount-1 except the source. Cell 0 is never offered. Example: CellCount 7 and
            // source 3 gives 1, 2, 4, 5, 6. Before a source is picked, move takes the per-unit
            // path below.
            if (string.Equals(armedSkillCode, "move", StringComparison.OrdinalIgnoreCase) && moveSourceCellIndex >= 0)
            {
                HexBattleGrid ownGrid = GetGridForOwner(currentUserId);
                if (ownGrid == null)
                {
                    return;
                }
                IEnumerable<int> moveTargets = Enumerable.Range(1, Math.Max(0, ownGrid.CellCount - 1))
                    .Where(cellIndex => cellIndex != moveSourceCellIndex);
                ownGrid.SetAvailableTargetCells(moveTargets);
                return;
            }

            // A mass holy light targets a whole side. Each grid that holds at least one valid
            // target unit gets every cell, 0..CellCount-1, highlighted.
            if (IsMassHolyLightSkill(armedSkillCode))
            {
                HexBattleGrid[] grids = { leftBattleGrid, rightBattleGrid };
                foreach (HexBattleGrid grid in grids)
                {
                    if (grid != null && battleUnits.Values.Any(unit =>
                        unit != null
                        && GetGridForOwner(unit.ownerId) == grid
                        && IsValidSkillTarget(attacker, unit, skill)))
                    {
                        grid.SetAvailableTargetCells(Enumerable.Range(0, grid.CellCount));
                    }
                }
                return;
            }

            // In the default path, each valid target contributes its cell to its owner's grid
            // list. Units whose grid is neither battle grid are skipped.
            foreach (BattleUnitDto unit in battleUnits.Values)
            {
                if (unit == null || !IsValidSkillTarget(attacker, unit, skill))
                {
                    continue;
                }
                HexBattleGrid grid = GetGridForOwner(unit.ownerId);
                if (grid == leftBattleGrid)
                {
                    leftTargets.Add(unit.cellIndex);
                }
                else if (grid == rightBattleGrid)
                {
                    rightTargets.Add(unit.cellIndex);
                }
            }

            leftBattleGrid.SetAvailableTargetCells(leftTargets);
            rightBattleGrid.SetAvailableTargetCells(rightTargets);
        }

        /// <summary>
        /// The message is cleared only when it is a "Select ..." prompt (ordinal, case-sensitive)
        /// and neither an attack nor a summon is armed. Error and other messages survive.
        /// </summary>
        private void ClearSelectionPromptIfNeeded()
        {
            if (!attackArmed && !summonArmed && battleMessage != null && battleMessage.text.StartsWith("Select ", StringComparison.Ordinal))
            {
                battleMessage.text = string.Empty;
            }
        }


        /// <summary>
        /// Rebuilds the queue strip from scratch on each call. It destroys every existing child,
        /// iterating backwards, empties the highlight map and then creates one badge per known unit
        /// id.
        /// </summary>
        private void UpdateQueueText()
        {
            if (queueContent == null || currentBattleState == null || currentBattleState.queue == null)
            {
                return;
            }

            for (int i = queueContent.childCount - 1; i >= 0; i--)
            {
                Destroy(queueContent.GetChild(i).gameObject);
            }
            queueIconHighlights.Clear();

            // There are eight fixed horizontal slots about 68 units apart. Queue ids that can't be
            // resolved are skipped without taking a slot, and anything past the eighth visible
            // unit is not shown.
            float[] xPositions = { -229f, -161f, -92f, -24f, 45f, 113f, 181f, 249f };
            int visibleIndex = 0;
            foreach (string unitId in currentBattleState.queue)
            {
                if (unitId == null || !TryGetBattleUnit(unitId, out BattleUnitDto unit))
                {
                    continue;
                }
                if (visibleIndex >= xPositions.Length)
                {
                    break;
                }
                GameObject badge = new GameObject("Queue Icon");
                badge.transform.SetParent(queueContent, false);
                RectTransform rect = badge.AddComponent<RectTransform>();
                float x = xPositions[visibleIndex];
                SetChildRect(rect, x, 0f, 46f, 46f);
                bool ownBattleUnit = SameId(unit.ownerId, currentUserId);
                Color32 ringColor = ownBattleUnit
                    ? new Color32(74, 178, 88, 255)
                    : new Color32(205, 68, 62, 255);
                // The transparent image gives the badge a graphic for pointer events, while the
                // child images set raycastTarget off so hovers land on the badge's
                // UnitHoverTarget.
                badge.AddComponent<Image>().color = Color.clear;

                GameObject highlight = CreatePanel("Queue Highlight", badge.transform, new Color(1f, 0.86f, 0.16f, 0.35f));
                highlight.GetComponent<Image>().raycastTarget = false;
                Stretch(highlight.GetComponent<RectTransform>());
                highlight.SetActive(false);
                // The map is keyed by unit id. If an id appears twice in the queue, the map keeps
                // the later badge's highlight.
                queueIconHighlights[unit.id] = highlight;

                GameObject iconObject = new GameObject("Icon");
                iconObject.transform.SetParent(badge.transform, false);
                Image icon = iconObject.AddComponent<Image>();
                icon.sprite = GetUnitSprite(unit);
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                Stretch(icon.rectTransform, 2f, 2f, 2f, 2f);
                // The icon is scaled per unit type so differently framed sprites look alike at
                // badge size.
                float visualScale = GetQueueUnitVisualScale(unit.unitType);
                icon.rectTransform.localScale = new Vector3(visualScale, visualScale, 1f);

                GameObject ringObject = new GameObject(ownBattleUnit ? "Friendly Frame" : "Enemy Frame");
                ringObject.transform.SetParent(badge.transform, false);
                GothicFrameGraphic ring = ringObject.AddComponent<GothicFrameGraphic>();
                ring.color = ringColor;
                ring.raycastTarget = false;
                ring.OrnamentalCorners = false;
                ring.SingleBorder = true;
                Stretch(ring.rectTransform);

                UnitHoverTarget hover = badge.AddComponent<UnitHoverTarget>();
                hover.UnitId = unit.id;
                hover.HoverChanged = HandleQueueIconHover;
                hover.HoldChanged = HandleUnitInfoHold;
                visibleIndex++;
            }

            // Refreshes the queue number badges after the new icons exist.
            UpdateUnitQueueNumberBadges();
        }

        /// <summary>
        /// The bar is hidden during replay, on the enemy's turn, or when the active unit can't be
        /// resolved or has no unit type.
        /// </summary>
        private void UpdateActionBar()
        {
            if (actionBar == null)
            {
                return;
            }

            if (replayMode || !IsOwnActiveUnit())
            {
                actionBar.SetActive(false);
                return;
            }

            if (string.IsNullOrEmpty(currentBattleState?.activeUnitId)
                || !TryGetBattleUnit(currentBattleState.activeUnitId, out BattleUnitDto activeUnit)
                || string.IsNullOrEmpty(activeUnit.unitType))
            {
                actionBar.SetActive(false);
                return;
            }

            actionBar.SetActive(true);
            bool spellbookUnit = IsSpellbookUnit(activeUnit);
            // Buttons are indexed from 0 while slots are numbered from 1. For spellbook units,
            // slot 4 becomes the book-upgrade command instead of a skill.
            for (int i = 1; i <= skillActionButtons.Length; i++)
            {
                if (i == 4 && spellbookUnit)
                {
                    ConfigureBookUpgradeButton(skillActionButtons[i - 1]);
                }
                else
                {
                    ConfigureSkillButton(skillActionButtons[i - 1], FindSkillInSlot(activeUnit, i));
                }
            }
            // End turn is always enabled whenever the bar is shown.
            SetSkillButtonEnabled(endTurnActionButton, true);
        }

        /// <summary>
        /// The button is enabled only when the slot holds a skill and mana covers its manaCost.
        /// Unknown resources (null) count as affordable, and only mana is compared here.
        /// </summary>
        private void ConfigureSkillButton(Button button, UnitSkillSlotDto slot)
        {
            SkillDto skill = slot?.skill;
            PlayerResourcesDto resources = FindResources(currentUserId);
            bool canCast = skill != null
                && (resources == null || resources.mana >= skill.manaCost);
            SetSkillButtonEnabled(button, canCast);

            SkillHoverTarget hover = button != null ? button.GetComponent<SkillHoverTarget>() : null;
            if (hover != null)
            {
                hover.Skill = skill;
                hover.Hotkey = slot != null ? GetSkillSlotHotkey(slot.slot) : string.Empty;
                // The title and description are cleared so HandleSkillHover takes its skill branch
                // rather than the command branch.
                hover.TooltipTitle = string.Empty;
                hover.TooltipDescription = string.Empty;
            }

            Image icon = button != null ? button.transform.Find("Icon")?.GetComponent<Image>() : null;
            if (icon == null)
            {
                return;
            }

            // An empty slot clears the sprite, and the icon is then hidden.
            icon.sprite = skill != null
                ? LoadSpriteByKey(skill.spriteKey)
                : null;
            icon.enabled = icon.sprite != null;
        }

        /// <summary>
        /// Enabled only when an upgrade exists and aether covers its cost. Null resources count as
        /// affordable.
        /// </summary>
        private void ConfigureBookUpgradeButton(Button button)
        {
            bool upgradeAvailable = TryGetBookUpgrade(out _, out int nextLevel, out int upgradeCost);

            PlayerResourcesDto resources = FindResources(currentUserId);
            bool affordable = resources == null || resources.aether >= upgradeCost;
            SetSkillButtonEnabled(button, upgradeAvailable && affordable);

            SkillHoverTarget hover = button != null ? button.GetComponent<SkillHoverTarget>() : null;
            if (hover != null)
            {
                hover.Skill = null;
                hover.Hotkey = GetSkillSlotHotkey(4);
                // This exact title is also the key SetSkillTooltipResourcesForCommand matches to
                // show the upgrade cost.
                hover.TooltipTitle = "Upgrade book";
                hover.TooltipDescription = upgradeAvailable
                    ? "Discard current summons and open level " + nextLevel + " book slots."
                    : "This book is already fully upgraded.";
            }

            Image icon = button != null ? button.transform.Find("Icon")?.GetComponent<Image>() : null;
            if (icon == null)
            {
                return;
            }
            // Falls back from the upgrade icon to the aether icon and then to the open-spellbook
            // sprite.
            icon.sprite = bookUpgradeIconSprite != null
                ? bookUpgradeIconSprite
                : aetherIconSprite != null ? aetherIconSprite : openSpellbookSprite;
            icon.enabled = icon.sprite != null;
        }

        /// <summary>
        /// Maps slots 1 to 4 onto A, S, D and F. Any other slot gets no hotkey.
        /// </summary>
        private static string GetSkillSlotHotkey(int slot)
        {
            switch (slot)
            {
                case 4: return "F";
                case 3: return "D";
                case 2: return "S";
                case 1: return "A";
            }
            return string.Empty;
        }

        /// <summary>
        /// Example: "F" becomes " (F)", and an empty or null hotkey adds nothing.
        /// </summary>
        private static string FormatHotkey(string hotkey)
        {
            return string.IsNullOrEmpty(hotkey) ? string.Empty : " (" + hotkey + ")";
        }

        /// <summary>
        /// Hovering off, or a missing slot or tooltip part, hides the tooltip. A slot with no
        /// summon unit type also hides it.
        /// </summary>
        private void HandleSpellSlotHover(SpellSlotView slot, RectTransform source, bool hovered)
        {
            if (!hovered || slot == null || skillTooltipPanel == null || skillTooltipText == null)
            {
                HideSkillTooltip();
                return;
            }
            string unitType = GetSummonUnitType(slot.Index);
            if (string.IsNullOrEmpty(unitType))
            {
                HideSkillTooltip();
                return;
            }
            // Fills the text and resource lines first, then resizes, and only then positions the
            // tooltip, because the clamping reads the panel's final size.
            skillTooltipText.text = FormatUnitTemplateTooltip(unitType, true);
            SetSkillTooltipResourcesForUnit(unitType);
            ResizeSkillTooltip();
            PositionTooltip(source, 134f);
            skillTooltipPanel.SetActive(true);
            skillTooltipPanel.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Has three outcomes: a skill tooltip, a titled command tooltip such as the book upgrade,
        /// or hiding when the target has neither.
        /// </summary>
        private void HandleSkillHover(SkillHoverTarget hover, RectTransform source, bool hovered)
        {
            SkillDto skill = hover != null ? hover.Skill : null;
            if (!hovered || hover == null || skillTooltipPanel == null || skillTooltipText == null)
            {
                HideSkillTooltip();
                return;
            }
            if (skill != null)
            {
                // Healing takes priority over damage. Example: healAmount 0 and multiplier 1.5
                // gives "Damage: x1.5", and "0.###" trims trailing zeros to at most three
                // decimals. A skill with neither shows "utility".
                string effectText = skill.healAmount > 0
                    ? "Healing / holy damage: " + skill.healAmount
                    : skill.multiplier > 0f
                        ? "Damage: x" + skill.multiplier.ToString("0.###")
                        : "Effect: utility";
                skillTooltipText.text = "<color=#D5A650><b>" + skill.name + FormatHotkey(hover.Hotkey) + "</b></color>\n"
                    + skill.description + "\n\n"
                    + FormatSkillCellTarget(skill) + "\n"
                    + "Type: " + skill.attackType + " / " + skill.attackShape + "    " + effectText;
                SetSkillTooltipResourcesForSkill(skill);
            }
            else if (!string.IsNullOrEmpty(hover.TooltipTitle))
            {
                skillTooltipText.text = "<color=#D5A650><b>" + hover.TooltipTitle + FormatHotkey(hover.Hotkey) + "</b></color>\n"
                    + hover.TooltipDescription;
                SetSkillTooltipResourcesForCommand(hover.TooltipTitle);
            }
            else
            {
                HideSkillTooltip();
                return;
            }
            // Resizing comes before positioning because ClampFloatingPanelToBattleBounds uses the
            // panel's current rect size.
            ResizeSkillTooltip();
            PositionTooltip(source, 118f);
            skillTooltipPanel.SetActive(true);
            skillTooltipPanel.transform.SetAsLastSibling();
        }

        /// <summary>
        /// The checks run in order, so a skill whose attackType is "self" is described as automatic
        /// whatever its code. Any skill that matches none of them is described as needing an enemy
        /// cell.
        /// </summary>
        private static string FormatSkillCellTarget(SkillDto skill)
        {
            if (skill == null)
            {
                return "Target: none";
            }
            if (string.Equals(skill.attackType, "self", StringComparison.OrdinalIgnoreCase))
            {
                return "Target: the active cell (automatic)";
            }
            if (string.Equals(skill.code, "move", StringComparison.OrdinalIgnoreCase))
            {
                return "Target: source cell, then destination cell";
            }
            if (string.Equals(skill.code, "rest_in_peace", StringComparison.OrdinalIgnoreCase))
            {
                return "Target: a cell containing a corpse";
            }
            if (string.Equals(skill.code, "animate_dead_i", StringComparison.OrdinalIgnoreCase))
            {
                return "Target: a cell containing an uncovered eligible corpse";
            }
            if (IsSingleHolyLightSkill(skill.code))
            {
                return "Target: a cell containing a wounded living or Undead combatant";
            }
            if (IsMassHolyLightSkill(skill.code))
            {
                return "Target: a cell on the side to affect";
            }
            if (string.Equals(skill.code, "cleansing_circle", StringComparison.OrdinalIgnoreCase))
            {
                return "Target: a friendly cell; affects that cell and adjacent cells";
            }
            return "Target: an enemy cell containing a reachable living target";
        }

        private void SetSkillTooltipResourcesForSkill(SkillDto skill)
        {
            if (skillTooltipResources == null || skill == null)
            {
                return;
            }
            List<ResourceAmountLine> lines = new List<ResourceAmountLine>();
            // animate_dead_i shows two cost lines: a friendly corpse costs the skill's manaCost,
            // and an enemy corpse costs a fixed 50 mana.
            if (string.Equals(skill.code, "animate_dead_i", StringComparison.OrdinalIgnoreCase))
            {
                lines.Add(new ResourceAmountLine("Friendly corpse", ManaAmount(skill.manaCost)));
                lines.Add(new ResourceAmountLine("Enemy corpse", ManaAmount(50)));
            }
            else
            {
                List<ResourceAmount> costs = new List<ResourceAmount>();
                if (skill.manaCost > 0)
                {
                    costs.Add(ManaAmount(skill.manaCost));
                }
                if (skill.aetherCost > 0)
                {
                    costs.Add(AetherAmount(skill.aetherCost));
                }
                // Other skills get a Cost line only for positive mana and/or aether costs, so a
                // free skill shows no cost line.
                if (costs.Count > 0)
                {
                    lines.Add(new ResourceAmountLine("Cost", costs.ToArray()));
                }
            }
            // A Gain line is added for any skill with positive aetherGain, including
            // animate_dead_i.
            if (skill.aetherGain > 0)
            {
                lines.Add(new ResourceAmountLine("Gain", AetherAmount(skill.aetherGain, null, true)));
            }
            skillTooltipResources.SetLines(lines.ToArray());
        }

        private void SetSkillTooltipResourcesForUnit(string unitType)
        {
            // An unknown unit type clears the lines, so those of an earlier hover don't linger.
            // The null-conditional covers a missing resources view.
            if (skillTooltipResources == null || !TryGetUnitTemplate(unitType, out UnitTemplateDto unit))
            {
                skillTooltipResources?.SetLines(Array.Empty<ResourceAmountLine>());
                return;
            }
            // Summon cost is paid in health (the unit's hp) plus aether, and the round gain lists
            // the unit's health and mana income.
            skillTooltipResources.SetLines(new[]
            {
                new ResourceAmountLine("Summon cost", HealthAmount(unit.hp), AetherAmount(unit.aetherCost)),
                new ResourceAmountLine("Round gain", HealthAmount(unit.healthGain, null, true), ManaAmount(unit.manaGain, null, true))
            });
        }

        /// <summary>
        /// Only the "Upgrade book" command with an available upgrade shows a cost line. Every other
        /// case clears the lines.
        /// </summary>
        private void SetSkillTooltipResourcesForCommand(string title)
        {
            if (skillTooltipResources == null)
            {
                return;
            }
            if (string.Equals(title, "Upgrade book", StringComparison.OrdinalIgnoreCase)
                && TryGetBookUpgrade(out _, out _, out int upgradeCost))
            {
                skillTooltipResources.SetLines(new[] { new ResourceAmountLine("Cost", AetherAmount(upgradeCost)) });
                return;
            }
            skillTooltipResources.SetLines(Array.Empty<ResourceAmountLine>());
        }

        private void PositionTooltip(RectTransform source, float yOffset)
        {
            if (source == null || skillTooltipPanel == null || battlePanel == null)
            {
                return;
            }
            // The null camera converts positions as for a screen-space overlay canvas. The point
            // is then mapped into the battle panel's local space.
            Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(null, source.position);
            RectTransform tooltip = skillTooltipPanel.GetComponent<RectTransform>();
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                battlePanel.GetComponent<RectTransform>(),
                screenPoint,
                null,
                out Vector2 localPoint))
            {
                // The tooltip is placed yOffset above the source and clamped inside the battle
                // panel. If the conversion fails, the tooltip keeps its previous position.
                ClampFloatingPanelToBattleBounds(tooltip, localPoint + new Vector2(0f, yOffset));
            }
        }

        private void ResizeSkillTooltip()
        {
            if (skillTooltipPanel == null || skillTooltipText == null || battlePanel == null)
            {
                return;
            }
            Rect parent = battlePanel.GetComponent<RectTransform>().rect;
            // Width is capped at 600 and at the panel width minus a 24-unit margin, but never
            // below 1.
            float width = Mathf.Min(600f, Mathf.Max(1f, parent.width - 24f));
            float availableHeight = Mathf.Max(1f, parent.height - 24f);
            RectTransform tooltipRect = skillTooltipPanel.GetComponent<RectTransform>();
            tooltipRect.sizeDelta = new Vector2(width, tooltipRect.sizeDelta.y);

            RectTransform textRect = skillTooltipText.rectTransform;
            textRect.anchorMin = new Vector2(0f, 1f);
            textRect.anchorMax = new Vector2(1f, 1f);
            textRect.pivot = new Vector2(0.5f, 1f);
            textRect.anchoredPosition = new Vector2(0f, -16f);
            // Text width is set (20 padding per side) before preferredHeight is read, so the
            // measurement uses the final width.
            textRect.sizeDelta = new Vector2(-40f, 0f);

            float resourceHeight = skillTooltipResources != null ? skillTooltipResources.PreferredHeight : 0f;
            float resourceGap = resourceHeight > 0f ? 8f : 0f;
            // Height is 16 top padding, plus text, plus an 8 gap when resources exist, plus
            // resources, plus 16 bottom padding, capped at the available height. Example: text 100
            // and resources 40 give 180, and text height is 180 - 32 - 8 - 40 = 100. A cap of 150
            // shrinks the text to 70.
            float maximumTooltipHeight = 16f + skillTooltipText.preferredHeight + resourceGap + resourceHeight + 16f;
            float height = Mathf.Min(
                maximumTooltipHeight,
                availableHeight);
            float textHeight = Mathf.Max(0f, height - 32f - resourceGap - resourceHeight);
            textRect.sizeDelta = new Vector2(-40f, textHeight);
            if (skillTooltipResources != null)
            {
                RectTransform resourceRect = (RectTransform)skillTooltipResources.transform;
                resourceRect.anchorMin = new Vector2(0f, 1f);
                resourceRect.anchorMax = new Vector2(1f, 1f);
                resourceRect.pivot = new Vector2(0.5f, 1f);
                // Resource lines sit directly under the text box, after the gap.
                resourceRect.anchoredPosition = new Vector2(0f, -16f - textHeight - resourceGap);
                resourceRect.sizeDelta = new Vector2(-40f, resourceHeight);
            }
            tooltipRect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// The panel is first shrunk to fit the battle rect with 12-unit margins, then its position
        /// is clamped by half its size plus the margin. Example: battle x from -500 to 500 and
        /// width 300 limit x to -338..338.
        /// </summary>
        private void ClampFloatingPanelToBattleBounds(RectTransform panelRect, Vector2 desiredPosition)
        {
            if (panelRect == null || battlePanel == null)
            {
                return;
            }
            Rect battle = battlePanel.GetComponent<RectTransform>().rect;
            float width = Mathf.Min(panelRect.rect.width, Mathf.Max(1f, battle.width - 24f));
            float height = Mathf.Min(panelRect.rect.height, Mathf.Max(1f, battle.height - 24f));
            panelRect.sizeDelta = new Vector2(width, height);
            float halfWidth = width * 0.5f;
            float halfHeight = height * 0.5f;
            panelRect.anchoredPosition = new Vector2(
                Mathf.Clamp(desiredPosition.x, battle.xMin + 12f + halfWidth, battle.xMax - 12f - halfWidth),
                Mathf.Clamp(desiredPosition.y, battle.yMin + 12f + halfHeight, battle.yMax - 12f - halfHeight));
        }

        private void SetSkillButtonEnabled(Button button, bool enabled)
        {
            if (button == null)
            {
                return;
            }
            button.interactable = enabled;
            Image icon = button.transform.Find("Icon")?.GetComponent<Image>();
            if (icon != null)
            {
                // The icon stays hidden without a sprite whatever the enabled state. Disabled
                // buttons dim it to a translucent gray.
                icon.enabled = icon.sprite != null;
                icon.color = enabled ? Color.white : new Color(0.35f, 0.35f, 0.35f, 0.55f);
            }
        }

        /// <summary>
        /// Runs only in replay with the battle panel visible, frames loaded and no text field
        /// focused. At most one key is handled per frame, checked in the order Space, Page Up, Page
        /// Down, Left, Right, Up, Down, C. Each branch presses its button first and then runs the
        /// action.
        /// </summary>
        private void HandleReplayHotkeys()
        {
            if (!replayMode || Keyboard.current == null || battlePanel == null || !battlePanel.activeSelf || currentReplay?.frames == null || currentReplay.frames.Length == 0 || IsTextInputFocused())
            {
                return;
            }
            if (Keyboard.current.spaceKey.wasPressedThisFrame)
            {
                PressButton(replayPlayPauseButton);
                ToggleReplayPlayback();
                return;
            }
            if (Keyboard.current.pageUpKey.wasPressedThisFrame)
            {
                PressButton(replayNextRoundButton);
                NextReplayRound();
                return;
            }
            if (Keyboard.current.pageDownKey.wasPressedThisFrame)
            {
                PressButton(replayPreviousRoundButton);
                PreviousReplayRound();
                return;
            }
            if (Keyboard.current.leftArrowKey.wasPressedThisFrame)
            {
                PressButton(replayPreviousFrameButton);
                PreviousReplayFrame();
                return;
            }
            if (Keyboard.current.rightArrowKey.wasPressedThisFrame)
            {
                PressButton(replayNextFrameButton);
                NextReplayFrame();
                return;
            }
            // Up and Down share the speed button but raise and lower the speed respectively.
            if (Keyboard.current.upArrowKey.wasPressedThisFrame)
            {
                PressButton(replaySpeedButton);
                IncreaseReplaySpeed();
                return;
            }
            if (Keyboard.current.downArrowKey.wasPressedThisFrame)
            {
                PressButton(replaySpeedButton);
                DecreaseReplaySpeed();
                return;
            }
            if (Keyboard.current.cKey.wasPressedThisFrame)
            {
                PressButton(replayCinematicButton);
                ToggleReplayCinematic();
            }
        }
    }

}
