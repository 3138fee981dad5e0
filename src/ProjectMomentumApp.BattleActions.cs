/*
 * Turns the player's battle input into server actions and builds the on-screen objects for battle
 * units. Keyboard hotkeys and hex-cell clicks arm a skill, a summon, a two-click move or a book
 * upgrade. Each choice is checked against the local battle state (active unit, owner, mana,
 * aether) and then sent through apiClient coroutines, whose callbacks clear the pending flag. The
 * shared state is battleUnits, battleUnitObjects, currentBattleState, the targeting fields
 * (attackArmed, armedSkillCode, moveSourceCellIndex, summonArmed, selectedSpellSlot) and
 * skillCastPending. SelectSkillAction or SelectSpellSlot must run before a cell click does
 * anything. Units are drawn on the left or right grid according to their owner, each with a health
 * bar and a queue-number badge.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
    public sealed partial class ProjectMomentumApp : MonoBehaviour
    {
        /// <summary>
        /// Reads at most one battle hotkey per frame and either forwards it to the same path an
        /// action-bar click uses or opens the spellbook.
        /// </summary>
        private void HandleBattleHotkeys()
        {
            // Hotkeys stay off in replays, while the battle UI or action bar is hidden, while the
            // spellbook or result overlay is open, and while a text field has focus, so typing a
            // letter does not cast a skill.
            if (replayMode || Keyboard.current == null || battlePanel == null || !battlePanel.activeSelf || currentBattle == null || actionBar == null || !actionBar.activeSelf || (spellbookOverlay != null && spellbookOverlay.activeSelf) || (battleResultOverlay != null && battleResultOverlay.activeSelf) || IsTextInputFocused())
            {
                return;
            }

            // Because this is an else-if chain, keys pressed in the same frame are handled in the
            // order Q, A, S, D, F, Space, and only the first one acts.
            if (Keyboard.current.qKey.wasPressedThisFrame)
            {
                // Q does nothing unless the active unit is the player's own spellbook, so it
                // cannot open summoning out of turn.
                if (IsOwnSpellbookTurn())
                {
                    ShowSpellbookOverlay();
                }
            }
            else if (Keyboard.current.aKey.wasPressedThisFrame)
            {
                // Skill slots are 1-based here, so A through F mean slots 1 to 4 and buttons
                // skillActionButtons[0] to [3].
                TryUseSkillSlotHotkey(1);
            }
            else if (Keyboard.current.sKey.wasPressedThisFrame)
            {
                TryUseSkillSlotHotkey(2);
            }
            else if (Keyboard.current.dKey.wasPressedThisFrame)
            {
                TryUseSkillSlotHotkey(3);
            }
            else if (Keyboard.current.fKey.wasPressedThisFrame)
            {
                TryUseSkillSlotHotkey(4);
            }
            else if (Keyboard.current.spaceKey.wasPressedThisFrame)
            {
                // PressButton only pulses the button and only if it is interactable. SkipTurn is
                // sent either way, and any refusal from the server appears as the error message.
                PressButton(endTurnActionButton);
                SkipTurn();
            }
        }

        /// <summary>
        /// Only a selected object carrying a legacy UI InputField counts as text focus. Other
        /// selected objects do not block hotkeys.
        /// </summary>
        private bool IsTextInputFocused()
        {
            return EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null && EventSystem.current.currentSelectedGameObject.GetComponent<InputField>() != null;
        }

        /// <summary>
        /// Mirrors a click on a skill button. It checks that it is the player's turn and that the
        /// slot button is enabled, pulses the button, and then lets SelectSkillAction do the full
        /// validation and arming.
        /// </summary>
        private void TryUseSkillSlotHotkey(int slotIndex)
        {
            if (!IsOwnActiveUnit() || string.IsNullOrEmpty(currentBattleState?.activeUnitId) || !TryGetBattleUnit(currentBattleState.activeUnitId, out BattleUnitDto unit))
            {
                return;
            }

            // On a spellbook unit, slot 4 is the book upgrade button, so the skill lookup below is
            // skipped and the hotkey works even when slot 4 holds no skill.
            if (slotIndex == 4 && IsBookUpgradeSlot(unit))
            {
                // At least four buttons must exist, and index 3 is the fourth button, which
                // belongs to slot 4.
                Button upgradeButton = skillActionButtons != null && skillActionButtons.Length >= 4 ? skillActionButtons[3] : null;
                if (upgradeButton != null && upgradeButton.interactable)
                {
                    PressButton(upgradeButton);
                    SelectSkillAction(slotIndex);
                }

                return;
            }

            // A slot with no skill on the active unit ignores the hotkey before any button is
            // touched.
            if (FindSkillInSlot(unit, slotIndex)?.skill == null)
            {
                return;
            }

            // The range test keeps the 1-based slot inside the array. For example, slot 2 reads
            // skillActionButtons[1], and slot 5 with four buttons gives null.
            Button button = skillActionButtons != null && slotIndex >= 1 && slotIndex <= skillActionButtons.Length ? skillActionButtons[slotIndex - 1] : null;
            // A disabled button also blocks the hotkey, so keys cannot reach actions the UI itself
            // refuses.
            if (button == null || !button.interactable)
            {
                return;
            }

            PressButton(button);
            SelectSkillAction(slotIndex);
        }

        /// <summary>
        /// Gives visual feedback only: it pulses an attached PressZoom and does not invoke onClick,
        /// so callers must start the action themselves.
        /// </summary>
        private static void PressButton(Button button)
        {
            if (button == null || !button.interactable)
            {
                return;
            }

            PressZoom zoom = button.GetComponent<PressZoom>();
            if (zoom != null)
            {
                zoom.Pulse();
            }
        }

        private bool IsOwnActiveUnit()
        {
            // Owner ids are compared without case. Two null ids also count as equal under SameId.
            return currentBattleState != null && SameId(currentBattleState.activeOwnerId, currentUserId);
        }

        private bool IsOwnSpellbookTurn()
        {
            // The short-circuit order guarantees currentBattleState is non-null before
            // activeUnitId is read.
            return IsOwnActiveUnit() && !string.IsNullOrEmpty(currentBattleState.activeUnitId) && TryGetBattleUnit(currentBattleState.activeUnitId, out BattleUnitDto unit) && IsSpellbookUnit(unit);
        }

        /// <summary>
        /// Tries an exact key lookup first, then scans every entry with a case-insensitive
        /// comparison, so an id that differs only in case still resolves. Callers check the id for
        /// null or empty before calling.
        /// </summary>
        private bool TryGetBattleUnit(string unitId, out BattleUnitDto unit)
        {
            if (battleUnits.TryGetValue(unitId, out unit))
            {
                return true;
            }

            foreach (KeyValuePair<string, BattleUnitDto> pair in battleUnits)
            {
                if (SameId(pair.Key, unitId))
                {
                    unit = pair.Value;
                    return true;
                }
            }

            return false;
        }

        private static bool SameId(string left, string right)
        {
            // Uses ordinal, case-insensitive comparison, and is used for all id matching in this
            // class.
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first non-null entry whose slot number matches, so if slots repeat the
        /// earliest one wins. It returns null when the unit or its skill list is null.
        /// </summary>
        private static UnitSkillSlotDto FindSkillInSlot(BattleUnitDto unit, int slot)
        {
            if (unit?.skills == null)
            {
                return null;
            }

            foreach (UnitSkillSlotDto skillSlot in unit.skills)
            {
                if (skillSlot != null && skillSlot.slot == slot)
                {
                    return skillSlot;
                }
            }

            return null;
        }

        /// <summary>
        /// Matches skill codes without case and returns the first matching skill. A null or empty
        /// code returns null.
        /// </summary>
        private static SkillDto FindSkillByCode(BattleUnitDto unit, string skillCode)
        {
            if (unit?.skills == null || string.IsNullOrEmpty(skillCode))
            {
                return null;
            }

            foreach (UnitSkillSlotDto skillSlot in unit.skills)
            {
                if (skillSlot?.skill != null && string.Equals(skillSlot.skill.code, skillCode, StringComparison.OrdinalIgnoreCase))
                {
                    return skillSlot.skill;
                }
            }

            return null;
        }

        /// <summary>
        /// Arms the skill in a 1-based slot for the active unit. The checks run in this order:
        /// state exists, no request is pending, it is the player's own turn, the active unit
        /// resolves. After that, a spellbook's slot 4 goes to the upgrade, resources are tested,
        /// any earlier targeting is cleared, and then the skill is either sent at once (self
        /// skills) or left waiting for a cell click.
        /// </summary>
        private void SelectSkillAction(int slotIndex)
        {
            if (currentBattleState == null || skillCastPending || !IsOwnActiveUnit() || string.IsNullOrEmpty(currentBattleState.activeUnitId) || !TryGetBattleUnit(currentBattleState.activeUnitId, out BattleUnitDto unit))
            {
                return;
            }

            if (slotIndex == 4 && IsBookUpgradeSlot(unit))
            {
                PerformBookUpgrade();
                return;
            }

            UnitSkillSlotDto skillSlot = FindSkillInSlot(unit, slotIndex);
            SkillDto skill = skillSlot?.skill;
            if (skill == null)
            {
                return;
            }

            PlayerResourcesDto resources = FindResources(currentUserId);
            // When resources are unknown (null) the local cost checks are skipped and the server
            // decides. Mana is tested first, so a player short of both mana and aether sees only
            // the mana message.
            if (resources != null && resources.mana < skill.manaCost)
            {
                battleMessage.text = "Not enough mana. Requires " + skill.manaCost + ".";
                return;
            }

            if (resources != null && resources.aether < skill.aetherCost)
            {
                battleMessage.text = "Not enough aether. Requires " + skill.aetherCost + ".";
                return;
            }

            // Clears any earlier skill, move source and summon selection, so only one targeting
            // mode is active. armedSkillCode is set again right after, because
            // CancelSkillTargeting nulls it.
            CancelSkillTargeting();
            CancelSummonTargeting();
            armedSkillCode = skill.code;
            // A "self" skill needs no target and is sent immediately. skillCastPending blocks new
            // selections and cell clicks until the callback runs, and attackArmed stays false, so
            // no cell highlight is shown.
            if (string.Equals(skill.attackType, "self", StringComparison.OrdinalIgnoreCase))
            {
                skillCastPending = true;
                StartCoroutine(apiClient.BattleAction(armedSkillCode, delegate (ApiResult response)
                {
                    skillCastPending = false;
                    if (!response.Success)
                    {
                        battleMessage.text = response.ErrorMessage;
                    }
                }));
                return;
            }

            attackArmed = true;
            // The prompt depends on the skill code, and apart from the Holy Light helpers the
            // codes are compared case-sensitively here. For example, "move" gives the
            // own-combatant prompt, and any unlisted code falls through to the generic enemy-cell
            // text with the skill's name.
            battleMessage.text = IsSingleHolyLightSkill(armedSkillCode)
                ? "Select a cell containing a living combatant. Holy Light heals the living and harms Undead."
                : IsMassHolyLightSkill(armedSkillCode)
                    ? "Select a cell on either side for Mass Holy Light."
                    : armedSkillCode == "cleansing_circle"
                        ? "Select a friendly cell. Cleansing Circle removes debuffs there and in adjacent cells."
                        : armedSkillCode == "rest_in_peace"
                            ? "Select a cell containing a corpse."
                            : armedSkillCode == "animate_dead_i"
                                ? "Select a cell containing a level 1 non-Undead corpse. Enemy corpses cost 50 mana."
                                : armedSkillCode == "move"
                                    ? "Select a cell containing one of your living combatants."
                                    : "Select an enemy cell to use " + skill.name + ".";
            // Refreshes the grid highlights for the newly armed skill.
            UpdateAvailableTargetHighlights();
        }

        private bool IsBookUpgradeSlot(BattleUnitDto unit)
        {
            // Every spellbook unit treats slot 4 as the upgrade slot, whatever skills it has.
            return IsSpellbookUnit(unit);
        }

        private void PerformBookUpgrade()
        {
            // A false result from TryGetBookUpgrade is read as "already at maximum level". Its
            // nextLevel and cost feed the message and the aether check.
            if (!TryGetBookUpgrade(out int currentLevel, out int nextLevel, out int cost))
            {
                battleMessage.text = "This book is already fully upgraded.";
                return;
            }

            PlayerResourcesDto resources = FindResources(currentUserId);
            // Only aether is checked locally, and the check is skipped when resources are unknown.
            if (resources != null && resources.aether < cost)
            {
                battleMessage.text = "Not enough aether. Requires " + cost + ".";
                return;
            }

            // Sets the pending flag before the request so that skill selection and cell clicks are
            // ignored until the callback clears it, on both success and failure. nextLevel is
            // captured by the callback for the success text.
            skillCastPending = true;
            battleMessage.text = "Upgrading book to level " + nextLevel + "...";
            StartCoroutine(apiClient.BattleAction(BookUpgradeAction, delegate (ApiResult response)
            {
                skillCastPending = false;
                if (!response.Success)
                {
                    battleMessage.text = response.ErrorMessage;
                    return;
                }

                battleMessage.text = "Book upgraded to level " + nextLevel + ".";
            }));
        }

        /// <summary>
        /// Sends a skip without setting skillCastPending. Only a failed response changes the
        /// message.
        /// </summary>
        private void SkipTurn()
        {
            StartCoroutine(apiClient.BattleAction("skip", delegate (ApiResult response)
            {
                if (!response.Success)
                {
                    battleMessage.text = response.ErrorMessage;
                }
            }));
        }

        /// <summary>
        /// Arms a summon from a 0-based spell slot. Skill targeting is cleared first, and
        /// selectedSpellSlot is stored even when the summon is refused. Arming needs the player's
        /// own spellbook turn and a remaining count other than exactly zero.
        /// </summary>
        private void SelectSpellSlot(int index)
        {
            CancelSkillTargeting();
            selectedSpellSlot = index;
            string unitType = GetSummonUnitType(index);
            if (!string.IsNullOrEmpty(unitType))
            {
                if (!IsOwnSpellbookTurn())
                {
                    summonArmed = false;
                    battleMessage.text = "Summoning is available only during your spellbook turn.";
                    return;
                }

                // Only a count of exactly 0 blocks the summon, so any other value, including a
                // negative one, lets it arm.
                if (GetRemainingSummonCount(index) == 0)
                {
                    summonArmed = false;
                    battleMessage.text = "No " + UnitDisplayName(unitType) + " summons remain in this book.";
                    return;
                }

                summonArmed = true;
                HideSpellbookOverlay();
                // The corpse-offering sentence is added only when the unit template carries the
                // offering passive.
                battleMessage.text = "Select a cell on your side to summon the " + UnitDisplayName(unitType) + "." + (HasCorpseOffering(unitType) ? " A non-undead corpse there reduces the health cost by half its maximum health." : string.Empty);
            }
            else
            {
                summonArmed = false;
                battleMessage.text = "That spell slot is empty.";
            }
        }

        /// <summary>
        /// Resets skill and move targeting, but not summon state, then redraws the highlights.
        /// </summary>
        private void CancelSkillTargeting()
        {
            attackArmed = false;
            armedSkillCode = null;
            moveSourceCellIndex = -1;
            UpdateAvailableTargetHighlights();
        }

        /// <summary>
        /// Clears the summon selection without redrawing the highlights. Setting the slot to -1
        /// makes GetSummonUnitType return null, which disarms summon clicks.
        /// </summary>
        private void CancelSummonTargeting()
        {
            summonArmed = false;
            selectedSpellSlot = -1;
        }

        private string GetSummonUnitType(int spellSlotIndex)
        {
            // The index is bounds-checked against spellSlotUnitTypes even when the default table
            // will be used, so any index outside that array, such as -1, gives null.
            if (spellSlotIndex < 0 || spellSlotIndex >= spellSlotUnitTypes.Length)
            {
                return null;
            }

            // Shows the loaded book's unit types only once the books are revealed. Before that,
            // slots show the default types by index.
            return BattleBooksAreRevealed(currentBattle) ? spellSlotUnitTypes[spellSlotIndex] : GetDefaultSummonUnitType(spellSlotIndex);
        }

        private bool HasCorpseOffering(string unitType)
        {
            // True only when the unit template exists and one of its non-null passives has a hook
            // equal to CorpseOfferingHook, compared without case.
            return TryGetUnitTemplate(unitType, out UnitTemplateDto template) && template.passives != null && template.passives.Any(passive => passive != null && string.Equals(passive.hook, CorpseOfferingHook, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Works out how much the summon health cost drops from a corpse in the target cell, and
        /// returns that corpse through the out parameter. The corpse must be one of the player's
        /// own units at that cell index with health 0 or less, and it may be neither a spellbook
        /// nor tagged undead. The largest maxHealth wins.
        /// </summary>
        private int GetCorpseOfferingDiscount(string unitType, int cellIndex, out BattleUnitDto corpse)
        {
            corpse = null;
            if (!HasCorpseOffering(unitType) || !TryGetUnitTemplate(unitType, out UnitTemplateDto template))
            {
                return 0;
            }

            foreach (BattleUnitDto unit in battleUnits.Values)
            {
                if (unit == null || !SameId(unit.ownerId, currentUserId) || unit.cellIndex != cellIndex || unit.health > 0 || IsSpellbookUnit(unit) || (unit.tags != null && unit.tags.Any(tag => string.Equals(tag, "undead", StringComparison.OrdinalIgnoreCase))))
                {
                    continue;
                }

                // Strictly greater replaces the current pick, so on equal maxHealth the first
                // corpse in battleUnits iteration order is kept.
                if (corpse == null || unit.maxHealth > corpse.maxHealth)
                {
                    corpse = unit;
                }
            }

            // Integer halving, capped at the template's hp. A corpse with maxHealth 25 and
            // template hp 10 gives min(10, 12) = 10. A corpse with maxHealth 15 and template hp 30
            // gives 7. No corpse gives 0.
            return corpse == null ? 0 : Mathf.Min(template.hp, corpse.maxHealth / 2);
        }

        /// <summary>
        /// Maps a 0-based spell slot to the book slot number. A loaded value above 0 is used as it
        /// is. Otherwise the slot index plus one is used, so slot 2 with nothing loaded gives 3.
        /// Out-of-range indexes give 0.
        /// </summary>
        private int GetSummonBookSlotIndex(int spellSlotIndex)
        {
            if (spellSlotIndex < 0 || spellSlotIndex >= spellSlotBookSlotIndexes.Length)
            {
                return 0;
            }

            int loadedBookSlot = spellSlotBookSlotIndexes[spellSlotIndex];
            return loadedBookSlot > 0 ? loadedBookSlot : spellSlotIndex + 1;
        }

        /// <summary>
        /// The fallback types cover only indexes 0 to 4. Any other index gives null, which reads as
        /// an empty slot.
        /// </summary>
        private static string GetDefaultSummonUnitType(int spellSlotIndex)
        {
            switch (spellSlotIndex)
            {
                case 0:
                    return "soldier";
                case 1:
                    return "mage";
                case 2:
                    return "priest";
                case 3:
                    return "archer";
                case 4:
                    return "armored_soldier";
                default:
                    return null;
            }
        }

        private static (Vector2 size, Vector2 offset) GetSpellbookIconPlacement(string unitType)
        {
            // Every unit type gets the same icon size and offset.
            return (new Vector2(104f, 100f), new Vector2(0f, 4f));
        }

        /// <summary>
        /// Handles a cell click in this order: an armed summon takes precedence, then an armed
        /// skill. "move" uses two clicks (source cell, then destination). Any other skill resolves
        /// a target unit on the clicked grid and sends the action.
        /// </summary>
        private void HandleHexCellClicked(HexBattleGrid grid, int cellIndex, Vector2 localCellCenter)
        {
            // Any open skill tooltip is hidden on every click, including clicks that are then
            // ignored.
            HideSkillTooltip();

            string unitType = GetSummonUnitType(selectedSpellSlot);
            if (summonArmed && !string.IsNullOrEmpty(unitType))
            {
                // Summons go only to the player's own grid.
                if (!grid.IsOwnSide)
                {
                    battleMessage.text = "Summoning can target only a cell on your side.";
                    return;
                }
                SummonAtCell(cellIndex);
                return;
            }
            // Clicks do nothing while nothing is armed or while a request is still pending.
            if (!attackArmed || skillCastPending)
            {
                return;
            }

            // Checks again that the current active unit still has the armed skill, because the
            // active unit in currentBattleState can change between arming and clicking.
            if (string.IsNullOrEmpty(currentBattleState?.activeUnitId) || !TryGetBattleUnit(currentBattleState.activeUnitId, out BattleUnitDto attacker) || FindSkillByCode(attacker, armedSkillCode) == null)
            {
                battleMessage.text = "The active cell cannot use that skill.";
                return;
            }

            if (string.Equals(armedSkillCode, "move", StringComparison.OrdinalIgnoreCase))
            {
                if (!grid.IsOwnSide)
                {
                    battleMessage.text = "Move can target only a cell on your side.";
                    return;
                }
                // The first move click records the source cell, which must hold one of the
                // player's own living, non-spellbook combatants. The second click picks the
                // destination.
                if (moveSourceCellIndex < 0)
                {
                    BattleUnitDto sourceUnit = GetUnitsAtCell(grid, cellIndex).FirstOrDefault(unit => unit.health > 0 && !IsSpellbookUnit(unit) && SameId(unit.ownerId, currentUserId));
                    if (sourceUnit == null)
                    {
                        battleMessage.text = "Select a cell containing one of your living combatants.";
                        return;
                    }

                    moveSourceCellIndex = cellIndex;
                    battleMessage.text = "Select a destination cell. A cell containing a living combatant swaps the two positions.";
                    UpdateAvailableTargetHighlights();
                    return;
                }

                // Destination cell indexes of 0 or below are refused.
                if (cellIndex <= 0)
                {
                    battleMessage.text = "Select a battlefield destination cell.";
                    return;
                }

                MoveSelectedUnitToCell(cellIndex);
                return;
            }

            // When a target is found, it only confirms the click. UseSkillAtCell sends the owner
            // and cell, not the unit id.
            SkillDto selectedSkill = FindSkillByCode(attacker, armedSkillCode);
            BattleUnitDto target = ResolveSkillTargetAtCell(grid, cellIndex, attacker, selectedSkill);

            if (target == null)
            {
                battleMessage.text = GetInvalidCellTargetMessage(selectedSkill);
                return;
            }

            UseSkillAtCell(attacker, selectedSkill, grid, cellIndex, target);
        }

        /// <summary>
        /// Cell indexes repeat across the two grids, so units are also filtered by the grid their
        /// owner maps to.
        /// </summary>
        private IEnumerable<BattleUnitDto> GetUnitsAtCell(HexBattleGrid grid, int cellIndex)
        {
            return battleUnits.Values.Where(unit => unit != null && unit.cellIndex == cellIndex && GetGridForOwner(unit.ownerId) == grid);
        }

        /// <summary>
        /// Mass Holy Light looks at every unit on the clicked grid, whatever cell was clicked.
        /// Other skills look only at units in that cell. Valid targets rank living before dead,
        /// then higher maxHealth, then id ascending without case. For example, a living unit with
        /// maxHealth 20 beats a corpse with 40, and between two living units with 30, "a2" beats
        /// "B1".
        /// </summary>
        private BattleUnitDto ResolveSkillTargetAtCell(HexBattleGrid grid, int cellIndex, BattleUnitDto attacker, SkillDto skill)
        {
            IEnumerable<BattleUnitDto> candidates = IsMassHolyLightSkill(skill?.code)
                ? battleUnits.Values.Where(unit => unit != null && GetGridForOwner(unit.ownerId) == grid)
                : GetUnitsAtCell(grid, cellIndex);

            return candidates
                .Where(unit => IsValidSkillTarget(attacker, unit, skill))
                .OrderByDescending(unit => unit.health > 0)
                .ThenByDescending(unit => unit.maxHealth)
                .ThenBy(unit => unit.id, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
        }

        /// <summary>
        /// Each message matches the prompt that SelectSkillAction gave for the same skill code. A
        /// null skill gets a generic message.
        /// </summary>
        private static string GetInvalidCellTargetMessage(SkillDto skill)
        {
            if (skill == null)
            {
                return "That cell is not a valid target.";
            }

            if (IsSingleHolyLightSkill(skill.code))
            {
                return "Select a cell containing a wounded living combatant or an Undead combatant.";
            }

            if (IsMassHolyLightSkill(skill.code))
            {
                return "Select a cell on a side where Mass Holy Light can affect a living combatant.";
            }

            if (string.Equals(skill.code, "cleansing_circle", StringComparison.OrdinalIgnoreCase))
            {
                return "Select a friendly cell whose area contains at least one debuffed living combatant.";
            }

            if (string.Equals(skill.code, "rest_in_peace", StringComparison.OrdinalIgnoreCase))
            {
                return "Select a cell containing a corpse.";
            }

            if (string.Equals(skill.code, "animate_dead_i", StringComparison.OrdinalIgnoreCase))
            {
                return "Select a cell containing an uncovered level 1 non-Undead corpse.";
            }

            return "Select an enemy cell containing a reachable living target.";
        }

        /// <summary>
        /// Adds a unit to the board once per id. The unit is recorded in battleUnits even when it
        /// cannot be placed, for example when its owner is neither player or its cell is outside
        /// the grid, so lookups still find it.
        /// </summary>
        private void RenderBattleUnit(BattleUnitDto unit, bool playSummon)
        {
            if (unit == null || string.IsNullOrEmpty(unit.id) || battleUnitObjects.ContainsKey(unit.id))
            {
                return;
            }

            battleUnits[unit.id] = unit;
            HexBattleGrid grid = GetGridForOwner(unit.ownerId);
            if (grid == null || unit.cellIndex < 0 || unit.cellIndex >= grid.CellCount)
            {
                return;
            }

            Vector2 cellCenter = grid.GetCellCenter(unit.cellIndex);
            CreateBattleUnitObject(unit, grid, cellCenter, playSummon);
        }

        private HexBattleGrid GetGridForOwner(string ownerId)
        {
            // Player 1's units always go on the left grid and player 2's on the right. Any other
            // owner, or no battle, gives null.
            if (currentBattle == null)
            {
                return null;
            }

            if (currentBattle.player1 != null && SameId(currentBattle.player1.id, ownerId))
            {
                return leftBattleGrid;
            }

            if (currentBattle.player2 != null && SameId(currentBattle.player2.id, ownerId))
            {
                return rightBattleGrid;
            }

            return null;
        }

        /// <summary>
        /// The inverse of GetGridForOwner. It gives the owner id sent to the server for a clicked
        /// grid.
        /// </summary>
        private string GetOwnerIdForGrid(HexBattleGrid grid)
        {
            if (grid == null || currentBattle == null)
            {
                return null;
            }

            if (grid == leftBattleGrid)
            {
                return currentBattle.player1?.id;
            }

            if (grid == rightBattleGrid)
            {
                return currentBattle.player2?.id;
            }

            return null;
        }

        private void CreateBattleUnitObject(BattleUnitDto unit, HexBattleGrid grid, Vector2 localCellCenter, bool playSummon)
        {
            // Without the sprites, no object is created and nothing is added to battleUnitObjects,
            // so a later RenderBattleUnit call for the same unit tries again.
            if (soldierFrames == null || spellbookBaseSprite == null)
            {
                battleMessage.text = "Battle sprites are missing.";
                return;
            }

            bool spellbook = IsSpellbookUnit(unit);
            GameObject unitObject = new GameObject(unit.unitType + " Unit");
            unitObject.transform.SetParent(grid.transform, false);

            RectTransform unitRect = unitObject.AddComponent<RectTransform>();
            unitRect.anchorMin = new Vector2(0.5f, 0.5f);
            unitRect.anchorMax = new Vector2(0.5f, 0.5f);
            // Books use a taller rect with a lower pivot and sit 4 units below the cell center.
            // Other units use 92x92 and sit 4 units above it.
            unitRect.pivot = new Vector2(0.5f, spellbook ? 0.18f : 0.35f);
            unitRect.sizeDelta = spellbook ? new Vector2(118f, 190f) : new Vector2(92f, 92f);
            unitRect.anchoredPosition = localCellCenter + new Vector2(0f, spellbook ? -4f : 4f);
            // The placed position is recorded per unit id as its resting position.
            battleUnitBasePositions[unit.id] = unitRect.anchoredPosition;
            Image unitBackground = unitObject.AddComponent<Image>();
            unitBackground.color = Color.clear;
            // The root image is transparent and ignores raycasts so that clicks reach the hex cell
            // underneath.
            unitBackground.raycastTarget = false;

            GameObject visualObject = new GameObject("Unit Visual");
            visualObject.transform.SetParent(unitObject.transform, false);
            RectTransform soldierRect = visualObject.AddComponent<RectTransform>();
            Stretch(soldierRect);
            float visualScale = GetUnitVisualScale(unit.unitType);
            // On a mirrored grid the visual is flipped by a negative x scale, and both axes share
            // the type's visual scale.
            soldierRect.localScale = new Vector3((grid.Mirror ? -1f : 1f) * visualScale, visualScale, 1f);

            Image soldierImage = visualObject.AddComponent<Image>();
            soldierImage.sprite = GetUnitSprite(unit);
            soldierImage.preserveAspect = true;
            soldierImage.raycastTarget = false;
            // Only animated types get an animator, and only they play a summon effect. When the
            // unit has no summon frames, the generic VFX plays instead.
            if (IsAnimatedUnitType(unit.unitType))
            {
                UnitSpriteAnimator animator = visualObject.AddComponent<UnitSpriteAnimator>();
                int heldFrame = GetIdleHoldFrameIndex(unit.unitType);
                animator.Configure(soldierImage, GetUnitFrames(unit, UnitAnimation.Idle, false), false, heldFrame, heldFrame >= 0 ? 1f : 0f);
                if (playSummon && !PlayUnitSummonAnimation(unit, animator))
                {
                    PlaySummonVfx(unitObject);
                }
            }

            // Spellbooks get no health bar, so their queue badge hangs from the unit object
            // instead.
            if (!spellbook)
            {
                GameObject healthBack = CreatePanel("Health Bar Back", unitObject.transform, new Color(0.12f, 0.05f, 0.04f, 0.92f));
                healthBack.GetComponent<Image>().raycastTarget = false;
                RectTransform healthBackRect = healthBack.GetComponent<RectTransform>();
                // The health bar is a 70x8 strip 50 units below the unit's center, with a fill
                // inset by 1 on each side.
                SetChildRect(healthBackRect, 0f, -50f, 70f, 8f);

                GameObject healthFill = CreatePanel("Health Bar Fill", healthBack.transform, new Color(0.18f, 0.85f, 0.2f, 1f));
                healthFill.GetComponent<Image>().raycastTarget = false;
                RectTransform fillRect = healthFill.GetComponent<RectTransform>();
                Stretch(fillRect, 1f, 1f, 1f, 1f);
                SetHealthFill(fillRect, unit);
                CreateUnitQueueNumberBadge(healthBack.transform, unit, true);
            }
            else
            {
                CreateUnitQueueNumberBadge(unitObject.transform, unit, false);
            }

            // The unit is registered only after its object is fully built. Display state and queue
            // number are then applied from current data.
            battleUnitObjects[unit.id] = unitObject;
            ApplyUnitDisplayState(unit);
            UpdateUnitQueueNumberBadge(unit.id);
        }

        /// <summary>
        /// Builds a hidden badge that UpdateUnitQueueNumberBadge later fills and shows. Its child
        /// names "Queue Number Badge" and "Number" are the paths that the update looks up, so
        /// renaming them breaks the lookup.
        /// </summary>
        private void CreateUnitQueueNumberBadge(Transform parent, BattleUnitDto unit, bool attachedToHealthBar)
        {
            if (parent == null || unit == null)
            {
                return;
            }

            GameObject badge = CreatePanel("Queue Number Badge", parent, new Color(0.075f, 0.06f, 0.045f, 0.98f));
            badge.GetComponent<Image>().raycastTarget = false;
            // Player 1's badges sit at positive x and everyone else's at negative x: 35 on a
            // health bar, 49 on a book.
            float xOffset = currentBattle?.player1 != null && SameId(unit.ownerId, currentBattle.player1.id) ? (attachedToHealthBar ? 35f : 49f) : (attachedToHealthBar ? -35f : -49f);
            SetChildRect(badge.GetComponent<RectTransform>(), xOffset, attachedToHealthBar ? 10f : -68f, 20f, 20f);

            GameObject border = new GameObject("Border");
            border.transform.SetParent(badge.transform, false);
            GothicFrameGraphic frame = border.AddComponent<GothicFrameGraphic>();
            frame.color = GothicGold;
            frame.raycastTarget = false;
            frame.OrnamentalCorners = false;
            frame.SingleBorder = true;
            Stretch(frame.rectTransform);

            Text label = CreateText(badge.transform, string.Empty, 12, TextAnchor.MiddleCenter, GothicIvory);
            label.name = "Number";
            label.fontStyle = FontStyle.Bold;
            label.raycastTarget = false;
            Stretch(label.rectTransform);
            AddTextOutline(label);
            badge.SetActive(false);
        }

        private void UpdateUnitQueueNumberBadges()
        {
            // Loops over a copy of the keys rather than the live dictionary.
            foreach (string unitId in battleUnitObjects.Keys.ToArray())
            {
                UpdateUnitQueueNumberBadge(unitId);
            }
        }

        /// <summary>
        /// Shows a unit's 1-based position in the turn queue, matched without case. For example,
        /// queue ["u7", "u3"] gives "U3" the number 2. The badge is visible only for a living unit
        /// that is in the queue.
        /// </summary>
        private void UpdateUnitQueueNumberBadge(string unitId)
        {
            if (string.IsNullOrEmpty(unitId) || !battleUnitObjects.TryGetValue(unitId, out GameObject unitObject) || unitObject == null)
            {
                return;
            }

            // Looks for the badge on the health bar first, then directly under the unit (the
            // spellbook placement).
            Transform badgeTransform = unitObject.transform.Find("Health Bar Back/Queue Number Badge") ?? unitObject.transform.Find("Queue Number Badge");
            GameObject badge = badgeTransform?.gameObject;

            if (badge == null)
            {
                return;
            }

            int queuePosition = -1;
            if (currentBattleState?.queue != null)
            {
                for (int i = 0; i < currentBattleState.queue.Length; i++)
                {
                    if (SameId(currentBattleState.queue[i], unitId))
                    {
                        queuePosition = i + 1;
                        break;
                    }
                }
            }

            bool alive = TryGetBattleUnit(unitId, out BattleUnitDto unit) && unit.health > 0;
            badge.SetActive(alive && queuePosition > 0);
            if (!badge.activeSelf)
            {
                return;
            }

            Text label = badge.transform.Find("Number")?.GetComponent<Text>();
            if (label != null)
            {
                label.text = queuePosition.ToString();
            }
        }

        /// <summary>
        /// Adds a stretched VFX child that extends past the unit's rect. Making it the first
        /// sibling draws it behind the unit visual, and the coroutine destroys it when done.
        /// </summary>
        private void PlaySummonVfx(GameObject unitObject)
        {
            if (unitObject == null)
            {
                return;
            }

            GameObject effectObject = new GameObject("Summon VFX");
            effectObject.transform.SetParent(unitObject.transform, false);
            Stretch(effectObject.AddComponent<RectTransform>(), -30f, -54f, -30f, -20f);
            effectObject.transform.SetAsFirstSibling();
            UnitSummonVfx effect = effectObject.AddComponent<UnitSummonVfx>();
            effect.raycastTarget = false;
            StartCoroutine(AnimateSummonVfx(effectObject, effect));
        }

        /// <summary>
        /// Returns false when the unit has no summon frames, so the caller plays the VFX instead.
        /// After playing, the animator holds the first idle frame, or the last summon frame when
        /// there are no idle frames.
        /// </summary>
        private bool PlayUnitSummonAnimation(BattleUnitDto unit, UnitSpriteAnimator animator)
        {
            if (animator == null)
            {
                return false;
            }

            Sprite[] frames = GetUnitFrames(unit, UnitAnimation.Summon, false);
            if (frames == null || frames.Length == 0)
            {
                return false;
            }

            Sprite[] idleFrames = GetUnitFrames(unit, UnitAnimation.Idle, true);
            Sprite heldFrame = idleFrames != null && idleFrames.Length > 0 ? idleFrames[0] : frames[frames.Length - 1];
            animator.PlayOnce(frames, heldFrame, UnitAnimationFrameDuration, -1, 0f);
            return true;
        }

        /// <summary>
        /// Advances Progress from 0 to 1 over 0.95 seconds of frame time, so about 57 frames at 60
        /// fps. It stops early if the object or effect is destroyed, and destroys the object at the
        /// end.
        /// </summary>
        private IEnumerator AnimateSummonVfx(GameObject effectObject, UnitSummonVfx effect)
        {
            const float duration = 0.95f;
            float elapsed = 0f;
            while (elapsed < duration && effectObject != null && effect != null)
            {
                elapsed += Time.deltaTime;
                effect.Progress = Mathf.Clamp01(elapsed / duration);
                effect.SetVerticesDirty();
                yield return null;
            }

            if (effectObject != null)
            {
                Destroy(effectObject);
            }
        }

        /// <summary>
        /// Sends the armed skill against a grid's owner and cell index. The resolved target is used
        /// only to gate the request and to price animate_dead_i. An empty armed code is sent as
        /// "normal_attack".
        /// </summary>
        private void UseSkillAtCell(BattleUnitDto attacker, SkillDto selectedSkill, HexBattleGrid targetGrid, int targetCellIndex, BattleUnitDto resolvedTarget)
        {
            if (attacker == null || selectedSkill == null || targetGrid == null || resolvedTarget == null || skillCastPending)
            {
                return;
            }
            string skillCode = string.IsNullOrEmpty(armedSkillCode) ? "normal_attack" : armedSkillCode;

            // Raising an enemy corpse costs 50 mana, so that cost is checked locally when the
            // corpse's owner differs from the caster's. Own corpses skip the check.
            if (skillCode == "animate_dead_i" && !SameId(resolvedTarget.ownerId, attacker.ownerId))
            {
                PlayerResourcesDto resources = FindResources(currentUserId);
                if (resources != null && resources.mana < 50)
                {
                    battleMessage.text = "Not enough mana. An enemy corpse requires 50.";
                    return;
                }
            }

            string ownerId = GetOwnerIdForGrid(targetGrid);
            if (string.IsNullOrEmpty(ownerId))
            {
                battleMessage.text = "That battlefield cell is unavailable.";
                return;
            }

            // On failure the skill stays armed so that another cell can be tried. Only success
            // clears the targeting and the prompt.
            skillCastPending = true;
            StartCoroutine(apiClient.BattleActionAtCell(skillCode, ownerId, targetCellIndex, delegate (ApiResult response)
            {
                skillCastPending = false;
                if (!response.Success)
                {
                    battleMessage.text = response.ErrorMessage;
                    return;
                }

                attackArmed = false;
                armedSkillCode = null;
                moveSourceCellIndex = -1;
                UpdateAvailableTargetHighlights();
                ClearSelectionPromptIfNeeded();
            }));
        }
    }
}
