/*
 * Handles targeting and unit info on the hex battle boards. Move and summon requests go to the
 * server through apiClient coroutines, and a callback clears the armed state only when the request
 * succeeds. IsValidSkillTarget decides which units a skill may target; for melee it runs a
 * breadth-first search over (owner, cell) pairs built by GetBattleCellNeighbors. Hovering a cell
 * highlights queue icons and previews the armed skill's affected cells. The stats panel opens on
 * hover, or on a right-button hold on Windows, and is sized to fit its text, resource lines and
 * buff rows. The fields shared across these methods include skillCastPending, moveSourceCellIndex,
 * attackArmed, armedSkillCode, summonArmed, selectedSpellSlot and rightMouseUnitStatsUnitId.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.InputSystem.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
    public sealed partial class ProjectMomentumApp : MonoBehaviour
    {
        /// <summary>
        /// Sends a "move" battle action from moveSourceCellIndex to cellIndex. It does nothing
        /// while another request is in flight or when no source cell has been chosen (index below
        /// zero).
        /// </summary>
        private void MoveSelectedUnitToCell(int cellIndex)
        {
            if (skillCastPending || moveSourceCellIndex < 0)
            {
                return;
            }

            // Set before the coroutine starts, so clicks made while waiting for the response are
            // ignored. The callback resets it on both success and failure.
            skillCastPending = true;
            StartCoroutine(apiClient.BattleActionAtCell(
                "move",
                currentUserId,
                moveSourceCellIndex,
                cellIndex,
                response =>
                {
                    skillCastPending = false;
                    if (!response.Success)
                    {
                        // On failure the move source and armed state are kept, so the player can
                        // pick another cell without reselecting the unit.
                        battleMessage.text = response.ErrorMessage;
                        return;
                    }

                    // On success the armed skill and the move source are cleared before the
                    // highlights are recomputed, so no targets from the finished action are still
                    // shown.
                    attackArmed = false;
                    armedSkillCode = null;
                    moveSourceCellIndex = -1;
                    UpdateAvailableTargetHighlights();
                    ClearSelectionPromptIfNeeded();
                }));
        }

        /// <summary>
        /// Decides whether the attacker can reach the target. Ranged skills always can. Any attack
        /// type other than "ranged" or "melee", or a null skill, never can. Melee needs a path of
        /// neighbouring cells that are free of living units.
        /// </summary>
        private bool CanReachTarget(BattleUnitDto attacker, BattleUnitDto target, SkillDto skill)
        {
            if (skill == null)
            {
                return false;
            }

            if (string.Equals(skill.attackType, "ranged", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!string.Equals(skill.attackType, "melee", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Dead units do not block a path. The attacker and target are left out of this set, so
            // their own cells never count as blocked. Owner ids are lowercased so that the tuple
            // lookups below match regardless of case.
            var occupied = new HashSet<(string ownerId, int cellIndex)>();
            foreach (var occupiedUnit in battleUnits.Values)
            {
                if (occupiedUnit == null || occupiedUnit.health <= 0 || SameId(occupiedUnit.id, attacker.id) || SameId(occupiedUnit.id, target.id))
                {
                    continue;
                }

                occupied.Add((occupiedUnit.ownerId.ToLowerInvariant(), occupiedUnit.cellIndex));
            }

            (string ownerId, int cellIndex) attackerCell = (attacker.ownerId.ToLowerInvariant(), attacker.cellIndex);
            (string ownerId, int cellIndex) targetCell = (target.ownerId.ToLowerInvariant(), target.cellIndex);
            // Breadth-first search that starts on the attacker's cell, which is marked visited up
            // front so it is never queued again.
            var visited = new HashSet<(string ownerId, int cellIndex)> { attackerCell };
            var queue = new Queue<(string ownerId, int cellIndex)>();
            queue.Enqueue(attackerCell);

            while (queue.Count > 0)
            {
                var cell = queue.Dequeue();
                foreach (var neighbor in GetBattleCellNeighbors(cell.ownerId, cell.cellIndex))
                {
                    // visited.Add returns false for a cell already seen. Occupied cells are
                    // recorded as visited but never expanded, so the search routes around them.
                    if (!visited.Add(neighbor) || occupied.Contains(neighbor))
                    {
                        continue;
                    }

                    // The target only has to appear as a neighbour of a reachable cell. Being next
                    // to the attacker is therefore enough.
                    if (neighbor.ownerId == targetCell.ownerId && neighbor.cellIndex == targetCell.cellIndex)
                    {
                        return true;
                    }

                    queue.Enqueue(neighbor);
                }
            }

            return false;
        }

        /// <summary>
        /// Picks a rule by skill code. The specific codes are tested before the default enemy rule,
        /// so move, healing and corpse skills never need reachability. When no specific code
        /// matches, the target must be a living enemy that CanReachTarget accepts.
        /// </summary>
        private bool IsValidSkillTarget(BattleUnitDto attacker, BattleUnitDto target, SkillDto skill)
        {
            if (attacker == null || target == null || skill == null)
            {
                return false;
            }
            // Single holy light needs a living, non-spellbook target that is undead or below max
            // health.
            if (IsSingleHolyLightSkill(skill.code))
                return target.health > 0 && !IsSpellbookUnit(target) && (IsUndeadUnit(target) || target.health < target.maxHealth);
            if (skill.code == "move")
                return SameId(target.ownerId, attacker.ownerId) && target.health > 0 && !IsSpellbookUnit(target);
            // Rest in peace accepts any dead non-spellbook unit, on either side.
            if (skill.code == "rest_in_peace")
                return target.health <= 0 && !IsSpellbookUnit(target);
            if (skill.code == "animate_dead_i")
            {
                // Animate dead needs a dead, non-undead, non-spellbook corpse whose template is
                // level 1. No living unit of the same owner may stand on the corpse's cell. If the
                // template is not loaded yet, the corpse is rejected.
                return target.health <= 0
                    && !IsSpellbookUnit(target)
                    && !IsUndeadUnit(target)
                    && TryGetUnitTemplate(target.unitType, out var unit)
                    && unit.level == 1
                    && !IsCorpseCoveredByLivingUnit(target);
            }
            if (IsMassHolyLightSkill(skill.code))
            {
                // Mass holy light accepts any living non-spellbook target, as long as at least one
                // unit on the target's side is living, not a spellbook, and undead or wounded.
                return target.health > 0 && !IsSpellbookUnit(target) && battleUnits.Values.Any(unit => SameId(unit.ownerId, target.ownerId) && unit.health > 0 && !IsSpellbookUnit(unit) && (IsUndeadUnit(unit) || unit.health < unit.maxHealth));
            }
            if (skill.code == "cleansing_circle")
            {
                if (!SameId(target.ownerId, attacker.ownerId) || target.health <= 0 || IsSpellbookUnit(target))
                    return false;
                // The circle covers the target cell plus its same-side neighbours. It is valid
                // only if at least one of the caster's living non-spellbook units in that area has
                // a debuff.
                var affectedCells = GetSameSideNeighborCellIndices(target.cellIndex).Prepend(target.cellIndex).ToHashSet();
                return battleUnits.Values.Any(unit => unit != null && SameId(unit.ownerId, attacker.ownerId) && unit.health > 0 && !IsSpellbookUnit(unit) && affectedCells.Contains(unit.cellIndex) && HasActiveDebuff(unit));
            }

            return !SameId(attacker.ownerId, target.ownerId) && target.health > 0 && CanReachTarget(attacker, target, skill);
        }

        /// <summary>
        /// True when another living unit with the same owner occupies the corpse's cell. Animate
        /// dead uses this to reject corpses lying under a living unit.
        /// </summary>
        private bool IsCorpseCoveredByLivingUnit(BattleUnitDto corpse) => corpse != null && battleUnits.Values.Any(unit => unit != null && !SameId(unit.id, corpse.id) && SameId(unit.ownerId, corpse.ownerId) && unit.cellIndex == corpse.cellIndex && unit.health > 0);

        /// <summary>
        /// A null unit or null buff list counts as no debuff. Null entries and entries with no buff
        /// are skipped.
        /// </summary>
        private static bool HasActiveDebuff(BattleUnitDto unit) => unit?.activeBuffs != null
            && unit.activeBuffs.Any(active => active?.buff != null && active.buff.isDebuff);

        /// <summary>
        /// Adjacency comes from the coordinate table. Two cells are neighbours when they share x
        /// and their y values differ by 2, or when x differs by 3 and y by 1. For example, a cell
        /// at (3,1) neighbours (3,3), (3,-1), (0,0), (0,2), (6,0) and (6,2), wherever those exist.
        /// An index outside the table yields nothing.
        /// </summary>
        private static IEnumerable<int> GetSameSideNeighborCellIndices(int cellIndex)
        {
            if (cellIndex < 0 || cellIndex >= BattleCellCoordinates.Length)
                yield break;
            var current = BattleCellCoordinates[cellIndex];
            for (var candidate = 0; candidate < BattleCellCoordinates.Length; candidate++)
            {
                var other = BattleCellCoordinates[candidate];
                var hex = Math.Abs(current.x - other.x);
                var diagonal = Math.Abs(current.y - other.y);
                if ((hex == 0 && diagonal == 2) || (hex == 3 && diagonal == 1))
                    yield return candidate;
            }
        }

        /// <summary>
        /// Yields the same-side neighbours tagged with ownerId. For a cell index of 6 or more, it
        /// also yields every cell from 6 upward on the opposing owner's board. From such a cell,
        /// all of those opposing cells are one step away.
        /// </summary>
        private IEnumerable<(string ownerId, int cellIndex)> GetBattleCellNeighbors(string ownerId, int cellIndex)
        {
            if (cellIndex < 0 || cellIndex >= BattleCellCoordinates.Length)
            {
                yield break;
            }

            var current = BattleCellCoordinates[cellIndex];
            for (var candidate = 0; candidate < BattleCellCoordinates.Length; candidate++)
            {
                var other = BattleCellCoordinates[candidate];
                var hexDistance = Math.Abs(current.x - other.x);
                var diagonalDistance = Math.Abs(current.y - other.y);
                if ((hexDistance == 0 && diagonalDistance == 2) || (hexDistance == 3 && diagonalDistance == 1))
                {
                    yield return (ownerId, candidate);
                }
            }

            if (cellIndex < 6 || currentBattle == null)
            {
                yield break;
            }

            var player1Id = currentBattle.player1?.id?.ToLowerInvariant();
            var player2Id = currentBattle.player2?.id?.ToLowerInvariant();
            // The opponent is player2 when ownerId matches player1. Otherwise it is player1. The
            // cross-board step is skipped when no opponent id is known or when it matches ownerId.
            var otherOwner = SameId(ownerId, player1Id) ? player2Id : player1Id;
            if (string.IsNullOrEmpty(otherOwner) || SameId(ownerId, otherOwner))
            {
                yield break;
            }

            for (var candidate = 6; candidate < BattleCellCoordinates.Length; candidate++)
            {
                yield return (otherOwner, candidate);
            }
        }

        /// <summary>
        /// Summons the unit type held in the selected spell slot at cellIndex. It only runs while a
        /// summon is armed.
        /// </summary>
        private void SummonAtCell(int cellIndex)
        {
            var unitType = GetSummonUnitType(selectedSpellSlot);
            if (!summonArmed || string.IsNullOrEmpty(unitType))
            {
                return;
            }

            HideSkillTooltip();
            // The corpse discount only changes the message shown here; the request sends only the
            // cell, the unit type and the book slot. With hp 10 and a discount of 4 the message
            // reads "for 6 health". With a discount of 12 it reads 0, because of the Mathf.Max
            // clamp.
            var corpseBonus = GetCorpseOfferingDiscount(unitType, cellIndex, out var sacrificedUnit);
            battleMessage.text = corpseBonus > 0 && TryGetUnitTemplate(unitType, out var cost)
                ? $"Summoning {UnitDisplayName(unitType)} for {Mathf.Max(0, cost.hp - corpseBonus)} health. {UnitDisplayName(sacrificedUnit)} corpse contribution: {corpseBonus}."
                : $"Summoning {UnitDisplayName(unitType)}...";
            StartCoroutine(apiClient.SummonUnit(cellIndex, unitType, GetSummonBookSlotIndex(selectedSpellSlot), response =>
            {
                if (!response.Success)
                {
                    battleMessage.text = response.ErrorMessage;
                    return;
                }

                // The armed summon and the slot selection are cleared only on success. After an
                // error the player can click another cell with the same spell.
                summonArmed = false;
                selectedSpellSlot = -1;
            }));
        }

        /// <summary>
        /// Hover toggles the queue icon highlights of every unit on the cell and refreshes the area
        /// preview. It only drives the stats panel on platforms without right-mouse unit info.
        /// </summary>
        private void HandleHexCellHoverChanged(HexBattleGrid grid, int cellIndex, bool hovered)
        {
            foreach (var unit in GetUnitsAtCell(grid, cellIndex))
            {
                if (queueIconHighlights.TryGetValue(unit.id, out var highlight))
                {
                    highlight.SetActive(hovered);
                }
            }

            UpdateTargetAreaPreview(grid, cellIndex, hovered);

            if (UsesRightMouseUnitInfo())
            {
                return;
            }

            if (hovered && TryGetCellTooltipUnit(grid, cellIndex, out var cellUnit))
            {
                ShowUnitStats(grid, cellIndex, cellUnit);
            }
            else
            {
                HideUnitStats();
            }
        }
        /// <summary>
        /// Both grids' previews are cleared first, so at most one hovered cell is ever previewed
        /// and leaving a cell just clears it. A new preview needs an armed attack, a cell marked as
        /// an available target, a known active unit, and the armed skill found on that unit.
        /// </summary>
        private void UpdateTargetAreaPreview(HexBattleGrid grid, int cellIndex, bool hovered)
        {
            if (leftBattleGrid == null || rightBattleGrid == null)
                return;
            leftBattleGrid.SetPreviewTargetCells(Array.Empty<int>());
            rightBattleGrid.SetPreviewTargetCells(Array.Empty<int>());
            if (!hovered || !attackArmed || grid == null || !grid.IsAvailableTargetCell(cellIndex)
                || string.IsNullOrEmpty(currentBattleState?.activeUnitId) || !TryGetBattleUnit(currentBattleState.activeUnitId, out var attacker))
                return;
            var skill = FindSkillByCode(attacker, armedSkillCode);
            if (skill == null)
                return;
            grid.SetPreviewTargetCells(GetSkillAffectedCellPreview(skill, cellIndex, grid.CellCount));
        }

        /// <summary>
        /// Returns the cells a skill would affect from the chosen cell. Mass holy light and the
        /// "full" shape cover every cell. Otherwise the set holds the primary cell plus what the
        /// shape adds: all neighbours for aoe, one cell for splash or pierce. An unknown shape
        /// gives only the primary cell. The HashSet keeps each index once.
        /// </summary>
        private static IEnumerable<int> GetSkillAffectedCellPreview(SkillDto skill, int primaryCellIndex, int cellCount)
        {
            if (skill == null || primaryCellIndex < 0 || primaryCellIndex >= cellCount)
            {
                return Array.Empty<int>();
            }

            if (IsMassHolyLightSkill(skill.code) || string.Equals(skill.attackShape, "full", StringComparison.OrdinalIgnoreCase))
            {
                return Enumerable.Range(0, cellCount);
            }

            var cells = new HashSet<int> { primaryCellIndex };
            if (string.Equals(skill.attackShape, "aoe", StringComparison.OrdinalIgnoreCase))
            {
                cells.UnionWith(GetSameSideNeighborCellIndices(primaryCellIndex));
            }
            else if (string.Equals(skill.attackShape, "splash", StringComparison.OrdinalIgnoreCase))
            {
                var splashCell = GetTargetPreviewSplashCell(primaryCellIndex);
                if (splashCell >= 0)
                {
                    cells.Add(splashCell);
                }
            }
            else if (string.Equals(skill.attackShape, "pierce", StringComparison.OrdinalIgnoreCase))
            {
                var pierceCell = GetTargetPreviewPierceCell(primaryCellIndex);
                if (pierceCell >= 0)
                {
                    cells.Add(pierceCell);
                }
            }

            return cells;
        }

        /// <summary>
        /// Among the neighbours that share the cell's x, it picks the one whose y is closest to
        /// zero, and the lower y on a tie. From (3,1) the candidates (3,3) and (3,-1) give (3,-1).
        /// From (3,0) the candidates (3,2) and (3,-2) tie on 2, which gives (3,-2). It returns -1
        /// when there is no candidate.
        /// </summary>
        private static int GetTargetPreviewSplashCell(int cellIndex)
        {
            if (cellIndex < 0 || cellIndex >= BattleCellCoordinates.Length)
            {
                return -1;
            }

            var current = BattleCellCoordinates[cellIndex];
            return GetSameSideNeighborCellIndices(cellIndex)
                .Where(candidate => BattleCellCoordinates[candidate].x == current.x)
                .OrderBy(candidate => Math.Abs(BattleCellCoordinates[candidate].y))
                .ThenBy(candidate => BattleCellCoordinates[candidate].y)
                .DefaultIfEmpty(-1)
                .First();
        }

        /// <summary>
        /// Looks only at neighbours with a smaller x. These always differ in y by exactly 1, so the
        /// distance sort ties and the lower y wins. From (3,1) the candidates (0,0) and (0,2) give
        /// (0,0). It returns -1 when there is no such neighbour.
        /// </summary>
        private static int GetTargetPreviewPierceCell(int cellIndex)
        {
            if (cellIndex < 0 || cellIndex >= BattleCellCoordinates.Length)
            {
                return -1;
            }

            var current = BattleCellCoordinates[cellIndex];
            return GetSameSideNeighborCellIndices(cellIndex)
                .Where(candidate => BattleCellCoordinates[candidate].x < current.x)
                .OrderBy(candidate => Math.Abs(BattleCellCoordinates[candidate].y - current.y))
                .ThenBy(candidate => BattleCellCoordinates[candidate].y)
                .DefaultIfEmpty(-1)
                .First();
        }

        /// <summary>
        /// Right-button hold on a cell is used only on the right-mouse platforms. It records the
        /// shown unit's id so that HandleRightMouseUnitInfoRelease can close the panel later.
        /// </summary>
        private void HandleHexCellHoldChanged(HexBattleGrid grid, int cellIndex, bool held)
        {
            if (!UsesRightMouseUnitInfo())
            {
                return;
            }

            if (held && TryGetCellTooltipUnit(grid, cellIndex, out var cellUnit))
            {
                rightMouseUnitStatsUnitId = cellUnit.id;
                ShowUnitStats(grid, cellIndex, cellUnit);
            }
            else
            {
                rightMouseUnitStatsUnitId = null;
                HideUnitStats();
            }
        }

        /// <summary>
        /// Chooses one unit to describe when a cell holds several. Living units sort before dead
        /// ones (true sorts first when descending) and non-spellbook units before spellbooks.
        /// Higher max health comes next, then the id compared case-insensitively. A living unit
        /// standing on a corpse is therefore shown rather than the corpse.
        /// </summary>
        private bool TryGetCellTooltipUnit(HexBattleGrid grid, int cellIndex, out BattleUnitDto unit)
        {
            unit = GetUnitsAtCell(grid, cellIndex)
                .OrderByDescending(candidate => candidate.health > 0)
                .ThenBy(candidate => IsSpellbookUnit(candidate))
                .ThenByDescending(candidate => candidate.maxHealth)
                .ThenBy(candidate => candidate.id, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            return unit != null;
        }

        private void HandleQueueIconHover(string unitId, bool hovered)
        {
            SetUnitHover(unitId, hovered);
        }

        /// <summary>
        /// A release hides the panel only if this same unit's stats are showing, so releasing one
        /// icon does not close a panel opened for another unit.
        /// </summary>
        private void HandleUnitInfoHold(string unitId, bool held)
        {
            if (held && TryGetBattleUnit(unitId, out var unit))
            {
                rightMouseUnitStatsUnitId = unitId;
                ShowUnitStats(GetGridForOwner(unit.ownerId), unit.cellIndex, unit);
            }
            else if (SameId(rightMouseUnitStatsUnitId, unitId))
            {
                rightMouseUnitStatsUnitId = null;
                HideUnitStats();
            }
        }

        /// <summary>
        /// Closes a held stats panel when the right button is released, wherever the pointer is. It
        /// reads wasReleasedThisFrame, so it only catches the release if it runs during that frame.
        /// </summary>
        private void HandleRightMouseUnitInfoRelease()
        {
            if (string.IsNullOrEmpty(rightMouseUnitStatsUnitId) || Mouse.current == null)
            {
                return;
            }

            if (Mouse.current.rightButton.wasReleasedThisFrame)
            {
                rightMouseUnitStatsUnitId = null;
                HideUnitStats();
            }
        }

        /// <summary>
        /// True only in the Windows editor and Windows player. On every other platform, hover
        /// drives the stats panel.
        /// </summary>
        private static bool UsesRightMouseUnitInfo() => Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer;

        private void SetUnitHover(string unitId, bool hovered)
        {
            if (string.IsNullOrEmpty(unitId))
            {
                return;
            }

            if (queueIconHighlights.TryGetValue(unitId, out var highlight))
            {
                highlight.SetActive(hovered);
            }

            SetHoveredUnitHex(unitId, hovered);
        }

        /// <summary>
        /// Clearing sets the hovered cell to -1 on the unit's grid, whatever cell was marked
        /// before. Units that cannot be found, or whose grid is null, are ignored.
        /// </summary>
        private void SetHoveredUnitHex(string unitId, bool hovered)
        {
            if (!TryGetBattleUnit(unitId, out var unit))
            {
                return;
            }

            var grid = GetGridForOwner(unit.ownerId);
            if (grid == null)
            {
                return;
            }

            grid.SetHoveredCell(hovered ? unit.cellIndex : -1);
        }

        /// <summary>
        /// Fills and sizes the stats panel for one unit. If the panel, text or grid is missing,
        /// nothing is shown. The description and resource lines appear only when the unit's
        /// template is loaded.
        /// </summary>
        private void ShowUnitStats(HexBattleGrid grid, int cellIndex, BattleUnitDto unit)
        {
            if (unitStatsPanel == null || unitStatsText == null || grid == null)
            {
                return;
            }

            var unitDescription = TryGetUnitTemplate(unit.unitType, out var unitTemplate)
                ? $"{FormatUnitDescription(unitTemplate)}\nUpgrades from: {FormatUpgradeSources(unitTemplate)}\n"
                : string.Empty;
            if (unitTemplate != null)
                unitStatsResources?.SetLines(new[] {
                    new ResourceAmountLine("Cost/value", new[] { HealthAmount(unitTemplate.hp), AetherAmount(unitTemplate.aetherCost) }),
                    new ResourceAmountLine("Round gain", new[] { HealthAmount(unitTemplate.healthGain, null, true), ManaAmount(unitTemplate.manaGain, null, true) })
                });
            else
                unitStatsResources?.SetLines(Array.Empty<ResourceAmountLine>());
            var passiveText = FormatUnitPassives(unit);
            unitStatsText.text = $"<color=#D5A650><b>{UnitDisplayName(unit)}</b></color>\n{unitDescription}{FormatUnitTags(unit)}{passiveText}Health: {unit.health}/{unit.maxHealth}\nSpeed: {unit.speed}\nDamage: {unit.minDamage}-{unit.maxDamage}";
            var buffRows = RenderUnitBuffs(unit.activeBuffs);
            // The panel width is set before the text is measured, so preferredHeight reflects
            // wrapping at the new width. The width is 600 at most, 24 less than the battle panel,
            // and never below 1. A 500-wide battle panel gives 476.
            var stats = unitStatsPanel.GetComponent<RectTransform>();
            var panel = battlePanel.GetComponent<RectTransform>().rect;
            var width = Mathf.Min(600f, Mathf.Max(1f, panel.width - 24f));
            stats.sizeDelta = new Vector2(width, 260f);
            unitStatsText.rectTransform.sizeDelta = new Vector2(-40f, 220f);
            // The text keeps at least 180 height. Resource lines sit 12 below the text, and the
            // buff container sits 20 below the text and resources.
            var textHeight = Mathf.Max(180f, unitStatsText.preferredHeight + 8f);
            var resourceHeight = unitStatsResources != null ? unitStatsResources.PreferredHeight : 0f;
            if (unitStatsResources != null)
            {
                var resourceRectInner = unitStatsResources.GetComponent<RectTransform>();
                resourceRectInner.anchoredPosition = new Vector2(0f, -textHeight - 12f);
                resourceRectInner.sizeDelta = new Vector2(-40f, resourceHeight);
            }
            // The height adds 40 padding and 40 per buff row unit, capped at the battle panel
            // height minus 24. Text 200, resources 60 and 2 row units give 200+60+40+80 = 380.
            var height = Mathf.Min(textHeight + resourceHeight + 40f + buffRows * 40f, Mathf.Max(1f, panel.height - 24f));
            stats.sizeDelta = new Vector2(width, height);
            unitStatsText.rectTransform.sizeDelta = new Vector2(-40f, Mathf.Max(1f, Mathf.Min(textHeight, height - 32f)));
            if (unitBuffContainer != null)
            {
                unitBuffContainer.anchoredPosition = new Vector2(0f, -textHeight - resourceHeight - 20f);
            }

            if (cellIndex >= 0 && cellIndex < grid.CellCount)
            {
                var cellCenter = grid.GetCellCenter(cellIndex);
                var cellWorld = grid.rectTransform.TransformPoint(cellCenter);
                // The null camera treats the canvas as screen-space overlay. The point goes from
                // the cell centre to world space, then to screen space, then into the battle
                // panel's local space.
                var screenPoint = RectTransformUtility.WorldToScreenPoint(null, cellWorld);
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                        battlePanel.GetComponent<RectTransform>(),
                        screenPoint,
                        null,
                        out var localCenter))
                {
                    // The panel opens on the side away from the cell: to the left for cells right
                    // of centre, to the right otherwise. It is offset by half its size plus 24,
                    // then clamped inside the battle bounds.
                    var horizontalDirection = localCenter.x > 0f ? -1f : 1f;
                    var target = localCenter + new Vector2(horizontalDirection * (width * 0.5f + 24f), height * 0.5f + 24f);
                    ClampFloatingPanelToBattleBounds(stats, target);
                }
            }

            unitStatsPanel.SetActive(true);
        }

        /// <summary>
        /// Rebuilds the buff rows under the stats panel. Old rows are destroyed before any early
        /// return, so a unit with no buffs never shows stale rows.
        /// </summary>
        private int RenderUnitBuffs(ActiveBuffDto[] activeBuffs)
        {
            foreach (var row in unitBuffRows)
                if (row != null) Destroy(row);
            unitBuffRows.Clear();
            if (unitBuffContainer == null || activeBuffs == null)
                return 0;
            var validBuffs = new List<ActiveBuffDto>();
            foreach (var active in activeBuffs)
                if (active?.buff != null)
                    validBuffs.Add(active);
            // Rows with extra turn details are 76 high and the rest are 40. They stack downward
            // from the top of the container.
            var rowHeights = validBuffs.Select(activeBuff => HasDetailedTurnEffects(activeBuff.buff) ? 76f : 40f).ToArray();
            var totalHeight = rowHeights.Sum();
            unitBuffContainer.sizeDelta = new Vector2(0f, totalHeight);
            var y = 0f;
            for (var index = 0; index < validBuffs.Count; index++)
            {
                var activeBuff = validBuffs[index];
                var rowHeight = rowHeights[index];
                var row = new GameObject("Buff " + activeBuff.buff.code);
                row.transform.SetParent(unitBuffContainer, false);
                var rowRect = row.AddComponent<RectTransform>();
                rowRect.anchorMin = new Vector2(0.5f, 1f);
                rowRect.anchorMax = new Vector2(0.5f, 1f);
                rowRect.pivot = new Vector2(0.5f, 1f);
                rowRect.anchoredPosition = new Vector2(0f, -y);
                rowRect.sizeDelta = new Vector2(540f, rowHeight - 2f);
                y += rowHeight;
                var icon = new GameObject("Icon");
                icon.transform.SetParent(row.transform, false);
                var image = icon.AddComponent<Image>();
                image.sprite = LoadSpriteByKey(activeBuff.buff.spriteKey);
                image.preserveAspect = true;
                image.raycastTarget = false;
                SetChildRect(image.rectTransform, -250f, 0f, 30f, 30f);
                var text = CreateText(row.transform, FormatBuffEffect(activeBuff), 16, TextAnchor.MiddleLeft, new Color(0.84f, 0.9f, 1f, 1f));
                text.raycastTarget = false;
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
                text.verticalOverflow = VerticalWrapMode.Overflow;
                SetChildRect(text.rectTransform, 26f, 0f, 470f, rowHeight - 6f);
                unitBuffRows.Add(row);
            }
            // Returns the total height in 40-unit steps, rounded up, for ShowUnitStats to reserve.
            // Rows of 76 and 40 give 116/40, which rounds up to 3.
            return Mathf.CeilToInt(totalHeight / 40f);
        }

        /// <summary>
        /// Covers exactly the fields that add turn-related details in FormatBuffEffect. Buffs with
        /// any of them get the taller row.
        /// </summary>
        private static bool HasDetailedTurnEffects(BuffDto buff) => buff != null
            && (buff.manaGainModifier != 0 || buff.turnDamage > 0 || buff.turnAetherGain > 0 || buff.spreadsToAdjacent || !string.IsNullOrEmpty(buff.expireBuffCode));
        /// <summary>
        /// Builds "Name x2: detail; detail (duration)" for one active buff, or just "Name
        /// (duration)" when no details apply. A stack count below 1 is treated as 1. Zero or fewer
        /// remaining turns shows the buff's source label, or "continuous" when the label is empty.
        /// </summary>
        private static string FormatBuffEffect(ActiveBuffDto activeBuff)
        {
            if (activeBuff?.buff == null)
                return string.Empty;
            var stacks = Mathf.Max(1, activeBuff.stackCount);
            var stackText = stacks > 1 ? $" x{stacks}" : string.Empty;
            var duration = activeBuff.remainingTurns <= 0
                ? string.IsNullOrEmpty(activeBuff.buff.sourceLabel) ? "continuous" : activeBuff.buff.sourceLabel
                : activeBuff.remainingTurns == 1 ? "1 turn" : $"{activeBuff.remainingTurns} turns";
            var details = new List<string>();
            if (activeBuff.buff.damageReduction > 0f)
            {
                // Additive stacking multiplies the reduction by the stack count. A 0.1 reduction
                // with 3 stacks shows "30%" when additive and "10%" otherwise.
                var amount = string.Equals(activeBuff.buff.stacking, "additive", StringComparison.OrdinalIgnoreCase)
                    ? activeBuff.buff.damageReduction * stacks : activeBuff.buff.damageReduction;
                var tags = new List<string>();
                if (!string.IsNullOrEmpty(activeBuff.buff.requiredAttackType)) tags.Add(activeBuff.buff.requiredAttackType.ToLowerInvariant());
                if (activeBuff.buff.requiredSkillTags != null) tags.AddRange(activeBuff.buff.requiredSkillTags.Select(tag => tag.ToLowerInvariant()));
                var tagText = tags.Count == 0 ? string.Empty : string.Join(" ", tags.Distinct()) + " ";
                details.Add($"{Mathf.RoundToInt(amount * 100f)}% {tagText}damage reduction");
            }
            // A multiplier of 0 is treated as unset, and a multiplier near 1 adds nothing. A
            // multiplier of 1.25 shows "+25%"; 0.8 gives -20, which carries its own minus sign.
            if (activeBuff.buff.damageTakenMultiplier > 0f && !Mathf.Approximately(activeBuff.buff.damageTakenMultiplier, 1f))
            {
                var amount = Mathf.RoundToInt((activeBuff.buff.damageTakenMultiplier - 1f) * 100f);
                var tags = activeBuff.buff.requiredSkillTags != null && activeBuff.buff.requiredSkillTags.Length > 0
                    ? string.Join(" ", activeBuff.buff.requiredSkillTags.Select(tag => tag.ToLowerInvariant())) + " "
                    : string.Empty;
                details.Add($"{(amount >= 0 ? "+" : string.Empty)}{amount}% {tags}damage taken");
            }
            if (activeBuff.buff.immuneBuffCodes != null)
                details.AddRange(activeBuff.buff.immuneBuffCodes.Select(code => string.Equals(code, StunBuffCode, StringComparison.OrdinalIgnoreCase) ? "stun immunity" : code.Replace('_', ' ') + " immunity"));
            if (activeBuff.buff.manaGainModifier != 0)
                details.Add($"mana gain {(activeBuff.buff.manaGainModifier > 0 ? "+" : string.Empty)}{activeBuff.buff.manaGainModifier}");
            if (activeBuff.buff.turnDamage > 0)
            {
                var tagText = string.IsNullOrEmpty(activeBuff.buff.turnDamageTag) ? string.Empty : " " + activeBuff.buff.turnDamageTag.ToLowerInvariant();
                details.Add($"{activeBuff.buff.turnDamage}{tagText} damage/turn");
            }
            if (activeBuff.buff.turnAetherGain > 0) details.Add($"source +{activeBuff.buff.turnAetherGain} aether/turn");
            if (activeBuff.buff.spreadsToAdjacent) details.Add("spreads to an unaffected adjacent unit");
            if (!string.IsNullOrEmpty(activeBuff.buff.expireBuffCode)) details.Add($"grants {activeBuff.buff.expireBuffCode.Replace('_', ' ')} on expiry");
            return details.Count > 0 ? $"{activeBuff.buff.name}{stackText}: {string.Join("; ", details)} ({duration})" : $"{activeBuff.buff.name}{stackText} ({duration})";
        }
        /// <summary>
        /// When the template is not loaded it returns a loading notice instead of the details. When
        /// the template has no name, the display name for the unit type is used.
        /// </summary>
        private string FormatUnitTemplateTooltip(string unitType, bool summonContext)
        {
            if (!TryGetUnitTemplate(unitType, out var unit))
                return $"{UnitDisplayName(unitType)}\nUnit details are loading.";
            var name = string.IsNullOrEmpty(unit.name) ? UnitDisplayName(unitType) : unit.name;
            return $"{name}\n{FormatUnitDescription(unit)}\n\nStats: HP {unit.hp}    Speed {unit.speed}    Damage {unit.minDamage}-{unit.maxDamage}\nUpgrades from: {FormatUpgradeSources(unit)}\n{FormatTemplatePassives(unit)}{FormatTemplateSummonRule(unit, summonContext)}\n{FormatTemplateSkills(unit)}";
        }
    }
}
