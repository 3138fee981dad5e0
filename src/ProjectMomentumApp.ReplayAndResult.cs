/*
 * Plays back a recorded battle frame by frame and drives the end-of-battle result overlay. Replay
 * state lives in shared fields: currentReplay holds the frames, and replayUnitState maps unit ids
 * to cloned units. Stepping forward by one frame turns that frame into a ServerEvent and passes it
 * to HandleServerEvent, so it animates like live play. Stepping back or jumping instead rebuilds
 * replayUnitState from frame 0 with RestoreReplayFrame and redraws the board without animation.
 * The result overlay shows statistics taken either from the loaded replay or from two apiClient
 * requests, and postCombatStatisticsRequestId is bumped so that a load finishing late is dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ProjectMomentum.Client.GothicUI;

namespace ProjectMomentum.Client
{
    public sealed partial class ProjectMomentumApp : MonoBehaviour
    {
        /// <summary>
        /// Applies one frame on top of the current replayUnitState. Here it is only called for the
        /// frame right after replayFrameIndex, so earlier frames must already be reflected. When
        /// synchronizeClock is true, both clocks snap to the frame's offset. Reaching the last
        /// frame pauses playback and pins the clock to the full duration.
        /// </summary>
        private void ApplyReplayFrameAtIndex(int index, bool synchronizeClock)
        {
            // An out-of-range index, or a replay with no frames, does nothing and leaves
            // replayFrameIndex unchanged.
            if (currentReplay?.frames == null || index < 0 || index >= currentReplay.frames.Length)
            {
                return;
            }

            var frame = currentReplay.frames[index];
            ApplyReplayFrame(frame);
            replayFrameIndex = index;

            if (synchronizeClock)
            {
                // Keeps the clock inside the replay. With durationMs 5000, a frame offset of 5200
                // gives 5000 and a negative offset gives 0.
                replayElapsedMs = Mathf.Clamp(frame.offsetMs, 0, currentReplay.durationMs);
                replayPlaybackClockMs = replayElapsedMs;
            }

            // At the last frame the clock reads the full duration even if that frame's offset is
            // earlier, so the HUD and any later play press see the replay as finished.
            if (replayFrameIndex >= currentReplay.frames.Length - 1)
            {
                replayPaused = true;
                replayElapsedMs = currentReplay.durationMs;
                replayPlaybackClockMs = replayElapsedMs;
                replayCinematicAccumulatorMs = 0f;
            }

            UpdateReplayHud();
        }

        /// <summary>
        /// Turns a recorded frame into a ServerEvent. The order matters: snapshot the current
        /// units, apply changedUnits, resolve the listed ids and the actor, remove the removed
        /// units, then build and dispatch the event. A null frame is ignored.
        /// </summary>
        private void ApplyReplayFrame(ReplayFrameDto frame)
        {
            if (frame == null)
            {
                return;
            }

            // The elapsed clock only moves forward here. If elapsed is 3000 and the frame offset
            // is 2800, it stays at 3000.
            replayElapsedMs = Mathf.Max(replayElapsedMs, frame.offsetMs);
            // Copy of the unit state taken before this frame's changes, with case-insensitive
            // keys. It is used as a fallback lookup for ids the updated state does not return.
            var previousUnits = new Dictionary<string, BattleUnitDto>(replayUnitState, StringComparer.OrdinalIgnoreCase);
            ApplyReplayUnitChanges(frame.changedUnits);

            // Ids found in neither the updated nor the previous state are dropped, so units can be
            // shorter than unitIds. A null unitIds gives an empty array.
            var units = (frame.unitIds ?? Array.Empty<string>())
                .Select(id => replayUnitState.TryGetValue(id, out var unit)
                    ? unit
                    : previousUnits.TryGetValue(id, out var previous)
                        ? previous
                        : null)
                .Where(unit => unit != null)
                .ToArray();
            // The acting unit is resolved the same way as units. It is null when actorUnitId is
            // empty or unknown.
            var actor = !string.IsNullOrEmpty(frame.actorUnitId) && replayUnitState.TryGetValue(frame.actorUnitId, out var current)
                ? current
                : !string.IsNullOrEmpty(frame.actorUnitId) && previousUnits.TryGetValue(frame.actorUnitId, out var previousActor)
                    ? previousActor
                    : null;

            // Removal comes after the lookups, so a unit removed in this frame still appears in
            // units and attacker. It is left out of updatedUnits, which is built after this loop.
            foreach (var removedUnitId in frame.removedUnitIds ?? Array.Empty<string>())
            {
                replayUnitState.Remove(removedUnitId);
            }

            // Besides building the state, this call overwrites replayTurnStartedOffsetMs. It
            // returns null when the frame carries no state.
            var battleState = ToBattleState(frame.state, frame.offsetMs);
            // Every unit in the event is a fresh clone, so HandleServerEvent never holds the
            // objects stored in replayUnitState. unit is the first listed unit. removedUnitId
            // carries only the first removed id.
            var evt = new ServerEvent
            {
                type = frame.type,
                battleId = currentReplaySummary.battleId,
                unit = units.Select(CloneBattleUnit).FirstOrDefault(),
                units = units.Select(CloneBattleUnit).ToArray(),
                attacker = CloneBattleUnit(actor),
                skillCode = frame.skillCode,
                removedUnitId = frame.removedUnitIds?.FirstOrDefault(),
                battleState = battleState,
                updatedUnits = replayUnitState.Values.Select(CloneBattleUnit).ToArray(),
                winnerId = frame.winnerId
            };

            HandleServerEvent(evt);
            // Only the first removed id travels in the event. Any further removed ids are taken
            // off the board directly after the event has been handled.
            if (frame.removedUnitIds != null)
            {
                foreach (var removedUnitId in frame.removedUnitIds.Skip(1))
                {
                    RemoveBattleUnitImmediately(removedUnitId);
                }
            }
        }

        /// <summary>
        /// Inserts or replaces a clone of each changed unit, keyed by id, so a later entry with the
        /// same id wins. Null entries and entries without an id are skipped. Each clone's battleId
        /// is overwritten from currentReplaySummary, which must be set whenever a valid unit is
        /// present.
        /// </summary>
        private void ApplyReplayUnitChanges(BattleUnitDto[] changedUnits)
        {
            if (changedUnits == null)
            {
                return;
            }

            foreach (var changed in changedUnits)
            {
                if (changed != null && !string.IsNullOrEmpty(changed.id))
                {
                    var clone = CloneBattleUnit(changed);
                    clone.battleId = currentReplaySummary.battleId;
                    replayUnitState[clone.id] = clone;
                }
            }
        }

        /// <summary>
        /// Copies a unit so that the stored replay state and the displayed units can change
        /// independently. Arrays are copied with ToArray, and ActiveBuffDto entries are rebuilt,
        /// although each entry's buff reference is shared. A null unit returns null, and null
        /// arrays stay null.
        /// </summary>
        private static BattleUnitDto CloneBattleUnit(BattleUnitDto unit)
        {
            if (unit == null)
            {
                return null;
            }

            return new BattleUnitDto
            {
                id = unit.id,
                battleId = unit.battleId,
                ownerId = unit.ownerId,
                unitType = unit.unitType,
                cellIndex = unit.cellIndex,
                health = unit.health,
                maxHealth = unit.maxHealth,
                speed = unit.speed,
                minDamage = unit.minDamage,
                maxDamage = unit.maxDamage,
                spriteKey = unit.spriteKey,
                healthGain = unit.healthGain,
                manaGain = unit.manaGain,
                aetherCost = unit.aetherCost,
                tags = unit.tags?.ToArray(),
                skills = unit.skills?.ToArray(),
                passives = unit.passives?.ToArray(),
                activeBuffs = unit.activeBuffs?.Select(active => active == null ? null : new ActiveBuffDto
                {
                    buff = active.buff,
                    remainingTurns = active.remainingTurns,
                    stackCount = active.stackCount,
                    sourceOwnerId = active.sourceOwnerId
                }).ToArray(),
                displayState = unit.displayState
            };
        }

        /// <summary>
        /// Pressing play while paused on the last frame first rebuilds the state at frame 0, so
        /// playback restarts from the beginning instead of staying at the end. An empty replay or
        /// non-replay mode is ignored.
        /// </summary>
        private void ToggleReplayPlayback()
        {
            if (!replayMode || currentReplay?.frames == null || currentReplay.frames.Length == 0)
            {
                return;
            }

            if (replayPaused && replayFrameIndex >= currentReplay.frames.Length - 1)
            {
                RestoreReplayFrame(0);
            }

            replayPaused = !replayPaused;
            replayCinematicAccumulatorMs = 0f;
            UpdateReplayHud();
        }

        /// <summary>
        /// Going back has to rebuild the state from frame 0 because frames are only applied
        /// forward, so rebuildState is true.
        /// </summary>
        private void PreviousReplayFrame()
        {
            NavigateReplayToFrame(replayFrameIndex - 1, true);
        }

        /// <summary>
        /// With rebuildState false, a single forward step goes through ApplyReplayFrameAtIndex and
        /// is animated like live play.
        /// </summary>
        private void NextReplayFrame()
        {
            NavigateReplayToFrame(replayFrameIndex + 1, false);
        }

        /// <summary>
        /// Round jumps always rebuild, in either direction, so the board is redrawn and not
        /// animated.
        /// </summary>
        private void PreviousReplayRound()
        {
            if (!TryFindPreviousReplayRoundFrame(out var targetIndex))
            {
                return;
            }

            NavigateReplayToFrame(targetIndex, true);
        }

        private void NextReplayRound()
        {
            if (!TryFindNextReplayRoundFrame(out var targetIndex))
            {
                return;
            }

            NavigateReplayToFrame(targetIndex, true);
        }

        private void IncreaseReplaySpeed()
        {
            if (!replayMode)
            {
                return;
            }

            // Wraps around. If ReplayPlaybackSpeeds held four entries, index 3 would go to 0.
            replayPlaybackSpeedIndex = (replayPlaybackSpeedIndex + 1) % ReplayPlaybackSpeeds.Length;
            UpdateReplayHud();
        }

        private void DecreaseReplaySpeed()
        {
            if (!replayMode)
            {
                return;
            }

            // Adding Length before the modulo keeps the result non-negative, because C# % keeps
            // the sign of the dividend. With four entries, index 0 gives (0 - 1 + 4) % 4 = 3.
            replayPlaybackSpeedIndex = (replayPlaybackSpeedIndex - 1 + ReplayPlaybackSpeeds.Length) % ReplayPlaybackSpeeds.Length;
            UpdateReplayHud();
        }

        /// <summary>
        /// Turning cinematic mode off snaps both clocks back to the current frame's offset, which
        /// drops any time the clock had run past that frame. FloorToInt converts the float clock to
        /// the integer elapsed value.
        /// </summary>
        private void ToggleReplayCinematic()
        {
            if (!replayMode)
            {
                return;
            }

            replayCinematic = !replayCinematic;
            replayCinematicAccumulatorMs = 0f;
            if (!replayCinematic && currentReplay?.frames != null && replayFrameIndex >= 0 && replayFrameIndex < currentReplay.frames.Length)
            {
                replayPlaybackClockMs = currentReplay.frames[replayFrameIndex].offsetMs;
                replayElapsedMs = Mathf.FloorToInt(replayPlaybackClockMs);
            }

            UpdateReplayHud();
        }

        /// <summary>
        /// Ignores the request outside replay mode, for an out-of-range index, or for the frame
        /// already shown. Navigation always pauses playback. The incremental path is taken only
        /// when rebuildState is false and the target is exactly the next frame; everything else,
        /// including a round jump that lands on the next frame, goes through RestoreReplayFrame.
        /// </summary>
        private void NavigateReplayToFrame(int targetIndex, bool rebuildState)
        {
            if (!replayMode || currentReplay?.frames == null || targetIndex < 0 || targetIndex >= currentReplay.frames.Length || targetIndex == replayFrameIndex)
            {
                return;
            }

            replayPaused = true;
            replayCinematicAccumulatorMs = 0f;
            if (!rebuildState && targetIndex == replayFrameIndex + 1)
            {
                ApplyReplayFrameAtIndex(targetIndex, true);
            }
            else
            {
                RestoreReplayFrame(targetIndex);
            }

            UpdateReplayHud();
        }

        /// <summary>
        /// Rebuilds the replay state at targetIndex from scratch. Unit changes and removals of
        /// frames 0 through targetIndex are replayed with no events, then the whole board and HUD
        /// are redrawn. The cost grows with targetIndex.
        /// </summary>
        private void RestoreReplayFrame(int targetIndex)
        {
            if (currentReplay?.frames == null || targetIndex < 0 || targetIndex >= currentReplay.frames.Length)
            {
                return;
            }

            // Hides any result overlay left from reaching the end. HideBattleResult also bumps
            // postCombatStatisticsRequestId, so a statistics load still in flight is abandoned.
            // replayStateRevision is bumped here and in StopReplayPlayback each time the unit
            // state is discarded.
            HideBattleResult();
            replayStateRevision++;
            replayUnitState.Clear();
            ReplayBattleStateDto lastState = null;
            // The loop includes targetIndex. lastState keeps the latest non-null state, so a frame
            // without state inherits the earlier one. If frames 0 and 2 carry state, restoring to
            // frame 3 uses frame 2's state.
            for (var index = 0; index <= targetIndex; index++)
            {
                var frame = currentReplay.frames[index];
                ApplyReplayUnitChanges(frame.changedUnits);
                foreach (var removedUnitId in frame.removedUnitIds ?? Array.Empty<string>())
                {
                    replayUnitState.Remove(removedUnitId);
                }
                if (frame.state != null)
                {
                    lastState = frame.state;
                }
            }

            var currentFrame = currentReplay.frames[targetIndex];
            replayFrameIndex = targetIndex;
            replayElapsedMs = Mathf.Clamp(currentFrame.offsetMs, 0, currentReplay.durationMs);
            replayPlaybackClockMs = replayElapsedMs;
            // The turn start comes from the last known state, or 0 if no frame up to here carried
            // one.
            replayTurnStartedOffsetMs = lastState != null ? lastState.turnStartedOffsetMs : 0;
            battleResultNotBefore = 0f;

            // The board is cleared and every unit still in the state is drawn from a clone. Units
            // at zero health that were never removed get the dead look.
            ClearBattleUnits();
            foreach (var unit in replayUnitState.Values)
            {
                var displayedUnit = CloneBattleUnit(unit);
                RenderBattleUnit(displayedUnit, false);
                SetReplayUnitDeadVisual(displayedUnit);
            }

            // Builds the state from the last known one and the current frame's offset. It is null
            // when no frame carried state, and currentBattle gets clones so it shares no objects
            // with replayUnitState.
            currentBattleState = ToBattleState(lastState, currentFrame.offsetMs);
            if (currentBattle != null)
            {
                currentBattle.units = replayUnitState.Values.Select(CloneBattleUnit).ToArray();
                currentBattle.state = currentBattleState;
            }

            // The combat log is replaced by a single position line. For index 3 of 20 frames it
            // reads "frame 4 of 20". Every battle panel is then refreshed from the rebuilt state.
            ClearCombatLog();
            AppendCombatLog($"Replay positioned at frame {replayFrameIndex + 1} of {currentReplay.frames.Length}.");
            UpdateQueueText();
            UpdateActiveCellHighlight();
            UpdateAvailableTargetHighlights();
            UpdateActionBar();
            UpdateResourceCounters();
            UpdateSpellbookRemainingLabels();
            UpdateReplayHud();
        }

        /// <summary>
        /// Shows a unit as dead only when its health is 0 or below and it has a rendered object. It
        /// marks the id dead, syncs the status effects, hides the health bar, and freezes the
        /// sprite on the last dead frame. The child names looked up must match the names used when
        /// the unit object was built.
        /// </summary>
        private void SetReplayUnitDeadVisual(BattleUnitDto unit)
        {
            if (unit == null || unit.health > 0 || !battleUnitObjects.TryGetValue(unit.id, out var unitObject) || unitObject == null)
            {
                return;
            }

            deadUnitIds.Add(unit.id);
            SyncStunVfx(unit, unitObject);
            SyncBrainRotVfx(unit, unitObject);
            var healthBack = unitObject.transform.Find("Health Bar Back")?.gameObject;
            if (healthBack != null)
            {
                healthBack.SetActive(false);
            }

            var visual = unitObject.transform.Find("Unit Visual")?.GetComponent<Image>();
            if (visual == null)
            {
                return;
            }

            // The animator is disabled so it cannot replace the dead sprite set below.
            var animator = visual.GetComponent<UnitSpriteAnimator>();
            if (animator != null)
            {
                animator.enabled = false;
            }

            var deadFrames = GetUnitFrames(unit, UnitAnimation.Dead, false);
            // If there are no dead frames, the sprite is left as it is.
            if (deadFrames.Length > 0)
            {
                visual.sprite = deadFrames[deadFrames.Length - 1];
            }
        }

        /// <summary>
        /// Makes two passes over the frames before the current one. The first finds the highest
        /// round lower than the current round; the second finds the first frame carrying that
        /// round. With frame rounds [1,1,2,2,3] at index 4, previousRound is 2 and targetIndex is
        /// 2. It returns false when no earlier round of 1 or more exists.
        /// </summary>
        private bool TryFindPreviousReplayRoundFrame(out int targetIndex)
        {
            targetIndex = -1;
            var currentRound = GetReplayRoundAtFrame(replayFrameIndex);
            var previousRound = 0;

            for (var index = 0; index < replayFrameIndex; index++)
            {
                var state = currentReplay.frames[index].state;
                if (state != null && state.round < currentRound)
                {
                    previousRound = Mathf.Max(previousRound, state.round);
                }
            }

            if (previousRound <= 0)
            {
                return false;
            }

            for (var index = 0; index < replayFrameIndex; index++)
            {
                if (currentReplay.frames[index].state?.round == previousRound)
                {
                    targetIndex = index;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first later frame whose round is higher than the current one, skipping
        /// frames without state. With rounds [1,1,2] at index 0, targetIndex is 2.
        /// </summary>
        private bool TryFindNextReplayRoundFrame(out int targetIndex)
        {
            targetIndex = -1;
            if (currentReplay?.frames == null)
            {
                return false;
            }

            var currentRound = GetReplayRoundAtFrame(replayFrameIndex);
            for (var index = replayFrameIndex + 1; index < currentReplay.frames.Length; index++)
            {
                var state = currentReplay.frames[index].state;
                if (state != null && state.round > currentRound)
                {
                    targetIndex = index;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks back from frameIndex, capped at the last frame, to the nearest frame that carries
        /// state. It returns 0 when none does or when frameIndex is negative, and the HUD shows 0
        /// as "--".
        /// </summary>
        private int GetReplayRoundAtFrame(int frameIndex)
        {
            if (currentReplay?.frames == null || currentReplay.frames.Length == 0)
            {
                return 0;
            }

            for (var index = Mathf.Min(frameIndex, currentReplay.frames.Length - 1); index >= 0; index--)
            {
                if (currentReplay.frames[index].state != null)
                {
                    return currentReplay.frames[index].state.round;
                }
            }

            return 0;
        }

        /// <summary>
        /// Shows the replay controls only in replay mode with frames loaded and no result overlay
        /// visible. The status text, button labels and button enabled states are refreshed from the
        /// current index. Both round searches scan the frames on every call.
        /// </summary>
        private void UpdateReplayHud()
        {
            if (replayHud == null)
            {
                return;
            }

            var resultScreenVisible = battleResultOverlay != null && battleResultOverlay.activeSelf;
            var controlsVisible = replayMode && !resultScreenVisible && currentReplay?.frames != null && currentReplay.frames.Length > 0;
            replayHud.SetActive(controlsVisible);
            if (!controlsVisible)
            {
                return;
            }

            // Moving the HUD to last sibling draws it above its siblings.
            replayHud.transform.SetAsLastSibling();
            var timeline = currentReplay.frames;
            var currentRound = GetReplayRoundAtFrame(replayFrameIndex);

            if (replayHudStatusText != null)
            {
                replayHudStatusText.text = $"FRAME {replayFrameIndex + 1} / {timeline.Length}    ROUND {(currentRound > 0 ? currentRound.ToString() : "--")}";
            }

            SetReplayButtonLabel(replayPlayPauseButton, replayPaused ? "PLAY" : "PAUSE");
            // The clamp keeps the label valid even if the index is out of range. The "0" format
            // prints the speed as a whole number.
            SetReplayButtonLabel(replaySpeedButton, "SPEED " + ReplayPlaybackSpeeds[Mathf.Clamp(replayPlaybackSpeedIndex, 0, ReplayPlaybackSpeeds.Length - 1)].ToString("0") + "x");
            SetReplayButtonLabel(replayCinematicButton, replayCinematic ? "CINEMA ON" : "CINEMA OFF");
            if (replayPreviousFrameButton != null)
            {
                replayPreviousFrameButton.interactable = replayFrameIndex > 0;
            }
            if (replayNextFrameButton != null)
            {
                replayNextFrameButton.interactable = replayFrameIndex < timeline.Length - 1;
            }
            if (replayPreviousRoundButton != null)
            {
                replayPreviousRoundButton.interactable = TryFindPreviousReplayRoundFrame(out _);
            }
            if (replayNextRoundButton != null)
            {
                replayNextRoundButton.interactable = TryFindNextReplayRoundFrame(out _);
            }
        }

        /// <summary>
        /// Prefers the GothicButtonStyle label and falls back to the first child Text. A null
        /// button, or one with neither, is left alone.
        /// </summary>
        private static void SetReplayButtonLabel(Button button, string label)
        {
            var style = button != null ? button.GetComponent<GothicButtonStyle>() : null;
            if (style != null)
            {
                style.SetLabel(label);
                return;
            }

            var text = button != null ? button.GetComponentInChildren<Text>() : null;
            if (text != null)
            {
                text.text = label;
            }
        }

        /// <summary>
        /// Builds a live-style battle state from a replay state. turnStartedAt is an ISO-8601
        /// round-trip timestamp set back from now by the time already spent in the turn, so
        /// turn-timer code sees the right elapsed time. With a frame offset of 7500 and a turn
        /// start of 6000, it reads 1500 ms ago. Max(0) covers frames that come before the turn
        /// start.
        /// </summary>
        private BattleStateDto ToBattleState(ReplayBattleStateDto state, int frameOffsetMs)
        {
            if (state == null)
            {
                return null;
            }

            replayTurnStartedOffsetMs = state.turnStartedOffsetMs;
            var elapsedInTurnMs = Mathf.Max(0, frameOffsetMs - state.turnStartedOffsetMs);
            return new BattleStateDto
            {
                battleId = currentReplaySummary.battleId,
                round = state.round,
                activeUnitId = state.activeUnitId,
                activeOwnerId = state.activeOwnerId,
                turnStartedAt = DateTime.UtcNow.Subtract(TimeSpan.FromMilliseconds(elapsedInTurnMs)).ToString("O"),
                queue = state.queue ?? Array.Empty<string>(),
                resources = state.resources ?? Array.Empty<PlayerResourcesDto>(),
                resourceChanges = state.resourceChanges ?? Array.Empty<ResourceChangeDto>(),
                remainingSummons = Array.Empty<RemainingSummonDto>(),
                bookLevels = Array.Empty<BattleBookLevelDto>()
            };
        }

        /// <summary>
        /// Stops the playback coroutine, returns every replay field to its default, bumps
        /// replayStateRevision, hides the replay HUD and shows the battle message again.
        /// </summary>
        private void StopReplayPlayback()
        {
            if (replayPlaybackRoutine != null)
            {
                StopCoroutine(replayPlaybackRoutine);
                replayPlaybackRoutine = null;
            }

            replayMode = false;
            replayPaused = false;
            replayCinematic = false;
            replayFrameIndex = 0;
            replayPlaybackSpeedIndex = 0;
            currentReplay = null;
            currentReplaySummary = null;
            replayElapsedMs = 0;
            replayTurnStartedOffsetMs = 0;
            replayPlaybackClockMs = 0f;
            replayCinematicAccumulatorMs = 0f;
            replayStateRevision++;
            replayUnitState.Clear();
            if (replayHud != null)
            {
                replayHud.SetActive(false);
            }
            if (battleMessage != null)
            {
                battleMessage.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// True only when the battle has a state and at least two book choices.
        /// </summary>
        private static bool BattleBooksAreRevealed(BattleDto battle)
        {
            return battle != null
                && battle.state != null
                && battle.bookChoices != null
                && battle.bookChoices.Length >= 2;
        }

        /// <summary>
        /// Treats a battle as the current snapshot only when it has the same id, the current
        /// battle's books are revealed, and round, active unit and turnStartedAt all match.
        /// turnStartedAt is compared as an exact ordinal string.
        /// </summary>
        private bool IsCurrentBattleSnapshot(BattleDto battle)
        {
            return currentBattle != null
                && battle != null
                && SameId(currentBattle.id, battle.id)
                && BattleBooksAreRevealed(currentBattle)
                && currentBattleState != null
                && battle.state != null
                && currentBattleState.round == battle.state.round
                && SameId(currentBattleState.activeUnitId, battle.state.activeUnitId)
                && string.Equals(currentBattleState.turnStartedAt, battle.state.turnStartedAt, StringComparison.Ordinal);
        }

        /// <summary>
        /// Adds one log line per choice that has a book, in array order. Null choices are skipped.
        /// </summary>
        private void AppendOpenedBookLogs(BattleDto battle)
        {
            if (battle?.bookChoices == null)
            {
                return;
            }

            foreach (var choice in battle.bookChoices)
            {
                if (choice?.book != null)
                {
                    AppendCombatLog($"{GetPlayerName(choice.accountId)} opens {DisplayBookName(choice.book)}.");
                }
            }
        }

        /// <summary>
        /// In replay mode this returns to the replay list without calling the server. Otherwise a
        /// failed quit shows the error and stays in the battle, and only a successful quit enters
        /// the room.
        /// </summary>
        private void QuitBattle()
        {
            if (replayMode)
            {
                ShowReplays();
                return;
            }

            if (battleMessage != null)
            {
                battleMessage.text = "Leaving battle...";
            }

            StartCoroutine(apiClient.QuitBattle(response =>
            {
                if (!response.Success)
                {
                    if (battleMessage != null)
                    {
                        battleMessage.text = response.ErrorMessage;
                    }
                    return;
                }

                EnterRoom();
            }));
        }

        /// <summary>
        /// Without the overlay or its text, no results are shown and navigation goes straight on.
        /// The label compares winnerId with the viewing user, in replays too. UpdateReplayHud runs
        /// after the overlay is shown, which hides the replay controls.
        /// </summary>
        private void ShowBattleResult(string winnerId)
        {
            if (battleResultOverlay == null || battleResultText == null)
            {
                if (replayMode)
                {
                    ShowReplays();
                }
                else
                {
                    EnterRoom();
                }
                return;
            }

            EnsurePostCombatStatisticsContent();
            // Taking a new request id before any async work marks every earlier statistics load as
            // stale.
            var requestId = ++postCombatStatisticsRequestId;

            battleResultText.text = SameId(winnerId, currentUserId) ? "VICTORY" : "DEFEAT";
            ClearPostCombatStatistics();
            battleResultOverlay.SetActive(true);
            battleResultOverlay.transform.SetAsLastSibling();
            UpdateReplayHud();
            // A replay already holds its summary and frames, so statistics render at once. A live
            // battle shows the player names and a waiting message, then fetches the result and the
            // replay.
            if (replayMode && currentReplay != null && currentReplaySummary != null)
            {
                RenderPostCombatStatistics(currentReplaySummary, currentReplay);
            }
            else if (currentBattle != null)
            {
                SetPostCombatPlayerNames(currentBattle.player1, currentBattle.player2);
                if (battleResultStatisticsMessage != null)
                {
                    battleResultStatisticsMessage.text = "Analyzing replay...";
                }

                StartCoroutine(LoadPostCombatStatistics(requestId, currentBattle.id));
            }
        }

        /// <summary>
        /// Bumping the request id abandons any pending statistics load.
        /// </summary>
        private void HideBattleResult()
        {
            postCombatStatisticsRequestId++;
            if (battleResultOverlay != null)
            {
                battleResultOverlay.SetActive(false);
            }

            UpdateReplayHud();
        }

        /// <summary>
        /// Waits for the game result first, then for the replay. After each wait it stops without
        /// touching the UI if IsBattleResultRequestCurrent rejects requestId. If either request
        /// fails, one shared error message is shown.
        /// </summary>
        private IEnumerator LoadPostCombatStatistics(int requestId, string battleId)
        {
            var summaryRequest = apiClient.GetGameResult(battleId);
            yield return summaryRequest;

            var replayRequest = apiClient.GetReplay(battleId);
            if (!IsBattleResultRequestCurrent(requestId))
            {
                yield break;
            }

            yield return replayRequest;
            if (!IsBattleResultRequestCurrent(requestId))
            {
                yield break;
            }

            if (!summaryRequest.Result.Success || !replayRequest.Result.Success)
            {
                SetPostCombatStatisticsError("Replay analysis is unavailable.");
                yield break;
            }

            RenderPostCombatStatistics(summaryRequest.Result.Summary, replayRequest.Result.Payload);
        }

        /// <summary>
        /// Needs both participants and a replay. An ArgumentException from the analyzer becomes the
        /// on-screen error, while other exceptions propagate. Index 0 is player1 and index 1 is
        /// player2 for the resource blocks and the unit tables.
        /// </summary>
        private void RenderPostCombatStatistics(ReplaySummaryDto summary, ReplayPayloadDto replay)
        {
            if (summary?.player1 == null || summary.player2 == null || replay == null)
            {
                SetPostCombatStatisticsError("Replay statistics are unavailable.");
                return;
            }

            BattleStatistics statistics;
            try
            {
                statistics = ReplayStatisticsAnalyzer.Analyze(replay, new[] { summary.player1.id, summary.player2.id });
            }
            catch (ArgumentException exception)
            {
                SetPostCombatStatisticsError(exception.Message);
                return;
            }

            SetPostCombatPlayerNames(summary.player1, summary.player2);
            if (battleResultStatisticsMessage != null)
            {
                battleResultStatisticsMessage.text = "POSTCOMBAT STATISTICS";
            }

            var participants = new[] { summary.player1, summary.player2 };
            for (var index = 0; index < participants.Length; index++)
            {
                var playerStatistics = statistics.ForPlayer(participants[index].id);
                RenderPostCombatResources(index, playerStatistics);
                RenderPostCombatUnitTypes(index, playerStatistics);
            }
        }

        /// <summary>
        /// Fills as many name labels as both arrays allow. A null participant shows "Unknown
        /// player".
        /// </summary>
        private void SetPostCombatPlayerNames(BattleParticipantDto player1, BattleParticipantDto player2)
        {
            var participants = new[] { player1, player2 };
            for (var index = 0; index < battleResultPlayerNames.Length && index < participants.Length; index++)
            {
                if (battleResultPlayerNames[index] != null)
                {
                    battleResultPlayerNames[index].text = participants[index]?.username ?? "Unknown player";
                }
            }
        }

        /// <summary>
        /// Writes two lines, gained and spent, each with health, mana and aether in that order. A
        /// null statistics object, an out-of-range index or a missing block is skipped.
        /// </summary>
        private void RenderPostCombatResources(int index, PlayerBattleStatistics statistics)
        {
            if (statistics == null || index < 0 || index >= battleResultResourceBlocks.Length || battleResultResourceBlocks[index] == null)
            {
                return;
            }

            battleResultResourceBlocks[index].SetLines(new[]
            {
                new ResourceAmountLine(
                    "Resources gained",
                    new[]
                    {
                        HealthAmount(statistics.ResourcesGained.Health, null, false),
                        ManaAmount(statistics.ResourcesGained.Mana, null, false),
                        AetherAmount(statistics.ResourcesGained.Aether, null, false)
                    }),
                new ResourceAmountLine(
                    "Resources spent",
                    new[]
                    {
                        HealthAmount(statistics.ResourcesSpent.Health, null, false),
                        ManaAmount(statistics.ResourcesSpent.Mana, null, false),
                        AetherAmount(statistics.ResourcesSpent.Aether, null, false)
                    })
            });
        }

        /// <summary>
        /// Clears the old rows and lays out one row per unit type, sorted by display name ignoring
        /// case. Sort position sets each row's vertical position.
        /// </summary>
        private void RenderPostCombatUnitTypes(int index, PlayerBattleStatistics statistics)
        {
            if (statistics == null || index < 0 || index >= battleResultUnitContents.Length)
            {
                return;
            }

            var content = battleResultUnitContents[index];
            if (content == null)
            {
                return;
            }

            ClearChildren(content);
            var unitTypes = statistics.UnitTypes
                .OrderBy(unit => UnitDisplayName(unit.UnitType), StringComparer.OrdinalIgnoreCase)
                .ToArray();
            for (var rowIndex = 0; rowIndex < unitTypes.Length; rowIndex++)
            {
                CreatePostCombatUnitRow(content, unitTypes[rowIndex], rowIndex);
            }
        }

        /// <summary>
        /// Rows stretch across the top of content. They are 25 high and spaced 27 apart, so row 3
        /// sits at y -81 with a 2-pixel gap. Columns are name, damage dealt, damage taken, healing
        /// and kills, at fixed x offsets.
        /// </summary>
        private void CreatePostCombatUnitRow(RectTransform content, UnitTypeBattleStatistics statistics, int rowIndex)
        {
            var row = new GameObject("Unit Type " + statistics.UnitType, typeof(RectTransform));
            row.transform.SetParent(content, false);
            var rect = row.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, -rowIndex * 27f);
            rect.sizeDelta = new Vector2(0f, 25f);

            // Odd rows get a faint stripe. raycastTarget is turned off so the stripe does not
            // catch pointer input.
            if (rowIndex % 2 != 0)
            {
                var stripe = row.AddComponent<Image>();
                stripe.color = new Color32(213, 166, 80, 14);
                stripe.raycastTarget = false;
            }

            CreatePostCombatCell(row.transform, UnitDisplayName(statistics.UnitType), -145f, 170f, TextAnchor.MiddleLeft);
            CreatePostCombatCell(row.transform, statistics.DamageDealt.ToString(), -25f, 70f, TextAnchor.MiddleCenter);
            CreatePostCombatCell(row.transform, statistics.DamageTaken.ToString(), 55f, 70f, TextAnchor.MiddleCenter);
            CreatePostCombatCell(row.transform, statistics.HealingDone.ToString(), 135f, 70f, TextAnchor.MiddleCenter);
            CreatePostCombatCell(row.transform, statistics.Kills.ToString(), 200f, 60f, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Each cell is 14-point text, 25 high, placed at x with the given width. raycastTarget is
        /// off so cells let pointer input through.
        /// </summary>
        private void CreatePostCombatCell(Transform parent, string value, float x, float width, TextAnchor alignment)
        {
            var text = CreateText(parent, value, 14, alignment, GothicIvory);
            text.raycastTarget = false;
            SetChildRect(text.rectTransform, x, 0f, width, 25f);
        }

        /// <summary>
        /// Empties the message, the names, the resource blocks and the unit rows. Null arrays are
        /// treated as empty.
        /// </summary>
        private void ClearPostCombatStatistics()
        {
            if (battleResultStatisticsMessage != null)
            {
                battleResultStatisticsMessage.text = string.Empty;
            }

            foreach (var playerName in battleResultPlayerNames ?? Array.Empty<Text>())
            {
                if (playerName != null)
                {
                    playerName.text = string.Empty;
                }
            }

            foreach (var block in battleResultResourceBlocks ?? Array.Empty<ResourceAmountBlock>())
            {
                block?.SetLines(Array.Empty<ResourceAmountLine>());
            }

            foreach (var content in battleResultUnitContents ?? Array.Empty<RectTransform>())
            {
                ClearChildren(content);
            }
        }
    }
}
