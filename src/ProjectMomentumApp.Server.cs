/*
 * Handles the client side of server traffic: choosing a book at battle start, logout and quit,
 * room chat, the server event stream with its reconnect, and turning battle events into unit
 * visuals, combat log lines and chat. Server events enter through HandleServerEvent, which updates
 * the local battleUnits and battleUnitObjects registries. Most battle branches end with
 * ApplyUpdatedBattleUnits and then ApplyBattleState. For damage and skill events, unit health is
 * captured before any unit is updated, and damage or healing is worked out from the difference.
 * Hit feedback and the end-of-battle result are timed against battleResultNotBefore and
 * hitFeedbackCoroutines, which this file shares with the rest of the class.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
    public sealed partial class ProjectMomentumApp
    {
        /// <summary>
        /// A null or empty message falls back to a generic text, and nothing happens when the label
        /// is not bound.
        /// </summary>
        private void SetPostCombatStatisticsError(string message)
        {
            if (battleResultStatisticsMessage != null)
                battleResultStatisticsMessage.text = string.IsNullOrEmpty(message) ? "Replay statistics are unavailable." : message;
        }

        /// <summary>
        /// Goes from the last child to the first. Unity's Destroy takes effect at the end of the
        /// frame, so callers still see the children until then.
        /// </summary>
        private static void ClearChildren(Transform parent)
        {
            if (parent == null)
                return;
            for (int i = parent.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(parent.GetChild(i).gameObject);
        }

        /// <summary>
        /// Shows the overlay at once with a loading text, then fetches the account's books
        /// asynchronously and builds one button per book when the reply arrives.
        /// </summary>
        private void ShowBattleBookChoiceOverlay()
        {
            if (battleBookChoiceOverlay == null)
                return;

            battleBookChoiceOverlay.SetActive(true);
            // Moving the overlay to the last sibling makes it draw above the other UI under the
            // same parent.
            battleBookChoiceOverlay.transform.SetAsLastSibling();
            if (battleBookChoiceMessage != null)
                battleBookChoiceMessage.text = "Loading books...";
            StartCoroutine(apiClient.GetBooks((BooksResult response) =>
            {
                // The reply can arrive after the player has left the battle. In that case it is
                // dropped, so a hidden panel is not rebuilt.
                if (currentBattle == null || battlePanel == null || !battlePanel.activeInHierarchy)
                    return;
                if (!response.Success)
                {
                    if (battleBookChoiceMessage != null)
                        battleBookChoiceMessage.text = response.ErrorMessage;
                    return;
                }

                // RebuildBattleBookChoices reads currentBooks, so it has to be stored before the
                // rebuild.
                currentBooks = response.Books;
                RebuildBattleBookChoices();
            }));
        }

        private void HideBattleBookChoiceOverlay()
        {
            if (battleBookChoiceOverlay != null)
                battleBookChoiceOverlay.SetActive(false);
        }

        /// <summary>
        /// Clears the old rows and lays out one button and one summary line per book in a column.
        /// If the list is missing or empty, it shows a message instead.
        /// </summary>
        private void RebuildBattleBookChoices()
        {
            if (battleBookChoiceContent == null)
                return;
            // The old rows are only destroyed at the end of the frame, but the new ones are added
            // under the same parent right away.
            for (int i = battleBookChoiceContent.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(battleBookChoiceContent.GetChild(i).gameObject);

            if (currentBooks == null || currentBooks.books == null || currentBooks.books.Length == 0)
            {
                if (battleBookChoiceMessage != null)
                    battleBookChoiceMessage.text = "No books available.";
                return;
            }

            // Rows step down 82 units from y = 80, so index 0 sits at 80 and index 2 at -84. A
            // null entry is skipped but still takes up its slot, because the position comes from
            // the loop index.
            for (int count = 0; count < currentBooks.books.Length; count++)
            {
                // Copying the book into a local on each pass gives every click handler its own
                // book instead of the loop variable.
                AccountBookDto capturedBook = currentBooks.books[count];
                if (capturedBook == null)
                    continue;
                float yPosition = 80f - count * 82f;
                // The button is created with an empty handler. That handler is cleared right away
                // and replaced by the handler that selects this book.
                Button button = CreateChildButton(battleBookChoiceContent, DisplayBookName(capturedBook), 0f, yPosition, 420f, 54f, () => {});
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() => SelectBattleBook(capturedBook));
                // The summary is drawn 36 units below its button, with newlines turned into spaces
                // so it fits on one line.
                SetChildRect(CreateText(battleBookChoiceContent, FormatBookUnitSummary(capturedBook).Replace("\n", "   "), 13, TextAnchor.MiddleCenter, GothicMutedText).rectTransform, 0f, yPosition - 36f, 460f, 28f);
            }
            if (battleBookChoiceMessage != null)
                battleBookChoiceMessage.text = "Choose a book to open.";
        }

        /// <summary>
        /// Sends the chosen book id. A ready reply that carries a battle snapshot enters the
        /// battle, and any other successful reply means the opponent has not chosen yet.
        /// </summary>
        private void SelectBattleBook(AccountBookDto book)
        {
            if (book == null)
                return;
            if (battleBookChoiceMessage != null)
                battleBookChoiceMessage.text = "Opening " + DisplayBookName(book) + "...";
            StartCoroutine(apiClient.SelectBattleBook(book.id, (BattleBookSelectionResult response) =>
            {
                if (!response.Success)
                {
                    if (battleBookChoiceMessage != null)
                        battleBookChoiceMessage.text = response.ErrorMessage;
                    return;
                }
                if (response.Selection != null && response.Selection.ready && response.Selection.battle != null)
                {
                    // If the snapshot matches the battle already on screen, EnterBattle is
                    // skipped, so the view is not entered twice for the same state.
                    if (!IsCurrentBattleSnapshot(response.Selection.battle))
                        EnterBattle(response.Selection.battle, "Books opened.");
                }
                else if (battleBookChoiceMessage != null)
                    battleBookChoiceMessage.text = "Waiting for opponent...";
            }));
        }

        /// <summary>
        /// In replay mode, confirming only pauses playback and keeps the replay open. In a live
        /// game it returns to the room.
        /// </summary>
        private void ConfirmBattleResult()
        {
            HideBattleResult();
            if (replayMode)
            {
                replayPaused = true;
                UpdateReplayHud();
            }
            else
                EnterRoom();
        }

        /// <summary>
        /// The token is copied before local state is cleared, so the server logout request can
        /// still name the session. Because authToken is already null when the stream closes, an
        /// error reported by that close does not schedule a reconnect.
        /// </summary>
        private void Logout()
        {
            StopReplayPlayback();
            string tokenToClear = authToken;
            authToken = null;
            apiClient.AuthToken = null;
            HidePendingChangelog();
            CloseEventStream();
            ClearUserRows();
            // The logout result is ignored, and the login screen is shown without waiting for the
            // request.
            StartCoroutine(apiClient.Logout(tokenToClear, (ApiResult _) => {}));
            ShowLogin();
        }

        /// <summary>
        /// Runs the same sign-out steps as Logout, but does not stop replay playback or show the
        /// login screen. It quits right after starting the logout request.
        /// </summary>
        private void QuitGame()
        {
            string tokenToClear = authToken;
            authToken = null;
            apiClient.AuthToken = null;
            HidePendingChangelog();
            CloseEventStream();
            ClearUserRows();
            StartCoroutine(apiClient.Logout(tokenToClear, (ApiResult _) => {}));

            Application.Quit();
        }

        /// <summary>
        /// Quits without any sign-out request.
        /// </summary>
        private void ExitGame()
        {
            Application.Quit();
        }

        /// <summary>
        /// Surrounding whitespace is trimmed and empty messages are not sent. The input is cleared
        /// before the request, so a failure shows an error in the room message but does not restore
        /// the text.
        /// </summary>
        private void SendChat()
        {
            if (chatInput == null)
                return;

            string message = chatInput.text.Trim();
            if (message.Length == 0)
                return;

            chatInput.text = string.Empty;
            StartCoroutine(apiClient.SendChat(message, (ApiResult response) =>
            {
                if (!response.Success && roomMessage != null)
                    roomMessage.text = response.ErrorMessage;
            }));
        }

        /// <summary>
        /// Any existing stream is closed first, so at most one stream is open at a time.
        /// </summary>
        private void OpenEventStream()
        {
            CloseEventStream();
            eventStream = apiClient.OpenEventStream(HandleServerEvent, OnEventStreamError);
        }

        /// <summary>
        /// Aborts the request, disposes it and nulls the field, so a second call does nothing.
        /// </summary>
        private void CloseEventStream()
        {
            if (eventStream != null)
            {
                eventStream.Abort();
                eventStream.Dispose();
                eventStream = null;
            }
        }

        /// <summary>
        /// A reconnect is scheduled only while a token is set and no reconnect is already waiting.
        /// The stored routine stops repeated errors from piling up timers.
        /// </summary>
        private void OnEventStreamError(string error)
        {
            if (string.IsNullOrEmpty(authToken) || reconnectRoutine != null)
                return;
            reconnectRoutine = StartCoroutine(ReconnectEvents());
        }

        /// <summary>
        /// Waits two seconds of scaled time. The handle is cleared before reopening, so a failure
        /// of the new stream can schedule another attempt. The token is checked again in case the
        /// user logged out during the wait.
        /// </summary>
        private IEnumerator ReconnectEvents()
        {
            yield return new WaitForSeconds(2f);
            reconnectRoutine = null;
            if (!string.IsNullOrEmpty(authToken))
                OpenEventStream();
        }

        private void HandleServerEvent(ServerEvent serverEvent)
        {
            // Order matters here. battle_started and battle_books_revealed are checked before a
            // catch-all that drops any other battle_ event when no battle is current, so the
            // battle handlers further down only run while currentBattle is set.
            if (serverEvent == null || string.IsNullOrEmpty(serverEvent.type))
                return;

            if (serverEvent.type == "user_joined" && serverEvent.user != null)
            {
                AddOrUpdateUserRow(serverEvent.user);
            }
            else if (serverEvent.type == "user_left" && serverEvent.user != null)
            {
                RemoveUserRow(serverEvent.user.id);
            }
            else if (serverEvent.type == "battle_started" && serverEvent.battle != null)
            {
                // Both players leave the room's user list because they are now in a battle.
                RemoveUserRow(serverEvent.battle.player1.id);
                RemoveUserRow(serverEvent.battle.player2.id);
                EnterBattle(serverEvent.battle, "Choose a book.");
            }
            else if (serverEvent.type == "battle_books_revealed" && serverEvent.battle != null)
            {
                EnterBattle(serverEvent.battle, "Books opened.");
            }
            else if (serverEvent.type.StartsWith("battle_", StringComparison.Ordinal) && currentBattle == null)
            {
            }
            else if (serverEvent.type == "battle_ended")
            {
                // Clears every armed input mode (summon, spell slot, attack, pending skill, move
                // source), so no action stays selected once the battle is over.
                summonArmed = false;
                selectedSpellSlot = -1;
                attackArmed = false;
                skillCastPending = false;
                moveSourceCellIndex = -1;
                // A replay shows the result immediately. A live battle waits until
                // battleResultNotBefore so that pending attack animations can finish first.
                if (replayMode)
                {
                    replayPaused = true;
                    replayCinematicAccumulatorMs = 0f;
                    AppendCombatLog("Replay ended. " + GetPlayerName(serverEvent.winnerId) + " won.");
                    UpdateReplayHud();
                    ShowBattleResult(serverEvent.winnerId);
                }
                else
                    StartCoroutine(ShowBattleResultAfterPendingImpact(serverEvent.winnerId));
            }
            else if (serverEvent.type == "battle_unit_summoned" && serverEvent.unit != null)
            {
                // When the summon replaces an existing unit, that unit is removed before the new
                // one is rendered.
                if (!string.IsNullOrEmpty(serverEvent.removedUnitId))
                    RemoveBattleUnitImmediately(serverEvent.removedUnitId);
                RenderBattleUnit(serverEvent.unit, true);
                string summonLog = GetPlayerName(serverEvent.unit.ownerId) + " summoned " +
                    UnitDisplayName(serverEvent.unit) + ".";
                if (!string.IsNullOrEmpty(serverEvent.message))
                    summonLog += " " + serverEvent.message;
                AppendCombatLog(summonLog);
                // Side effects on other units and the battle state are applied after the summoned
                // unit is rendered.
                ApplyUpdatedBattleUnits(serverEvent.updatedUnits);
                ApplyBattleState(serverEvent.battleState);
            }
            else if (serverEvent.type == "battle_unit_upgraded" && serverEvent.unit != null)
            {
                // The old unit's name has to be read before its entry is removed below. "unit" is
                // used if the id is unknown.
                BattleUnitDto before;
                string previousName = TryGetBattleUnit(serverEvent.unit.id, out before) ? UnitDisplayName(before) : "unit";
                // The old object and both registry entries are dropped so that RenderBattleUnit
                // creates a fresh visual for the upgraded type instead of updating the old one.
                if (battleUnitObjects.TryGetValue(serverEvent.unit.id, out GameObject previousObject))
                {
                    ClearBattleUnitVisualState(serverEvent.unit.id);
                    battleUnitObjects.Remove(serverEvent.unit.id);
                    UnityEngine.Object.Destroy(previousObject);
                }
                battleUnits.Remove(serverEvent.unit.id);
                RenderBattleUnit(serverEvent.unit, true);
                AppendCombatLog(GetPlayerName(serverEvent.unit.ownerId) + " upgraded " + previousName +
                    " to " + UnitDisplayName(serverEvent.unit) + ".");
                ApplyUpdatedBattleUnits(serverEvent.updatedUnits);
                ApplyBattleState(serverEvent.battleState);
            }
            else if (serverEvent.type == "battle_unit_damaged" || serverEvent.type == "battle_skill_resolved")
            {
                // The event is handled only if it carries a unit, a unit list or a removed unit
                // id. Otherwise nothing changes.
                if (serverEvent.unit != null || serverEvent.units != null || !string.IsNullOrEmpty(serverEvent.removedUnitId))
                {
                    // The units list wins when it is non-empty. Otherwise the single unit is
                    // wrapped, which may be null, and later loops skip null entries.
                    BattleUnitDto[] resolvedUnits = serverEvent.units != null && serverEvent.units.Length > 0
                        ? serverEvent.units
                        : new[] { serverEvent.unit };
                    // Health is captured before any unit is updated, keyed case-insensitively; the
                    // first occurrence wins for duplicate ids. For example, a known unit at 10 HP
                    // that arrives with 6 counts as 4 damage. An unknown unit arriving with 6 of
                    // 10 max health counts the same way, because its previous health is taken as
                    // maxHealth.
                    var healthBeforeResolution = new System.Collections.Generic.Dictionary<string, int>(
                        StringComparer.OrdinalIgnoreCase);
                    foreach (BattleUnitDto resolvedUnit in resolvedUnits)
                    {
                        if (resolvedUnit == null || string.IsNullOrEmpty(resolvedUnit.id) ||
                            healthBeforeResolution.ContainsKey(resolvedUnit.id))
                            continue;
                        healthBeforeResolution[resolvedUnit.id] = battleUnits.TryGetValue(
                            resolvedUnit.id, out BattleUnitDto currentUnit)
                                ? currentUnit.health
                                : resolvedUnit.maxHealth;
                    }

                    // Stays zero for the block, animate_dead_i, rest_in_peace and cleansing_circle
                    // branches, which return before the timing step.
                    float attackDuration = 0f;
                    if (serverEvent.attacker != null)
                    {
                        // The attacker is refreshed with no delay before its animation. The
                        // projectile aims at the first listed unit, or at the single unit, and its
                        // target id may be null.
                        UpdateBattleUnit(serverEvent.attacker, 0f);
                        PlayAttackAnimation(serverEvent.attacker.id, serverEvent.skillCode);
                        BattleUnitDto projectileTarget = serverEvent.units != null && serverEvent.units.Length > 0
                            ? serverEvent.units[0]
                            : serverEvent.unit;
                        PlaySkillProjectile(
                            serverEvent.attacker.id,
                            projectileTarget?.id,
                            serverEvent.skillCode);
                        if (serverEvent.skillCode == "restoration_mantra")
                        {
                            PlayRestorationMantraEffect(serverEvent.attacker.id);
                        }
                        else if (serverEvent.skillCode == "cleansing_circle" && projectileTarget != null)
                        {
                            PlayCleansingCircleEffect(projectileTarget.id);
                        }
                    }

                    // Block only logs the use and applies the side updates. It skips the
                    // per-target damage pass.
                    if (serverEvent.skillCode == "block")
                    {
                        AppendCombatLog(UnitDisplayName(serverEvent.attacker) + " used " +
                            SkillDisplayName(serverEvent.attacker, serverEvent.skillCode) + ".");
                        ApplyUpdatedBattleUnits(serverEvent.updatedUnits);
                        ApplyBattleState(serverEvent.battleState);
                        return;
                    }
                    // The corpse is the first resolved unit. The summoned unit is the first
                    // updated unit not yet in battleUnits, so it has to be looked up before
                    // ApplyUpdatedBattleUnits adds it.
                    if (serverEvent.skillCode == "animate_dead_i" && !string.IsNullOrEmpty(serverEvent.removedUnitId))
                    {
                        BattleUnitDto removedCorpse = resolvedUnits.Length > 0 ? resolvedUnits[0] : null;
                        BattleUnitDto summonedUnit = serverEvent.updatedUnits?.FirstOrDefault(
                            unit => unit != null && !battleUnits.ContainsKey(unit.id));
                        AppendCombatLog(UnitDisplayName(serverEvent.attacker) + " animated " +
                            UnitDisplayName(removedCorpse) + " as " + UnitDisplayName(summonedUnit) + ".");
                        // The corpse is removed before the new unit is rendered, and
                        // ApplyUpdatedBattleUnits then refreshes the rest of the listed units.
                        RemoveBattleUnitImmediately(serverEvent.removedUnitId);
                        if (summonedUnit != null)
                            RenderBattleUnit(summonedUnit, true);
                        ApplyUpdatedBattleUnits(serverEvent.updatedUnits);
                        ApplyBattleState(serverEvent.battleState);
                        return;
                    }
                    // The restored amount appears only in the log line. It is half the corpse's
                    // max health when the attacker owns the corpse and a quarter otherwise, using
                    // integer division, so max health 9 gives 4 or 2.
                    if (serverEvent.skillCode == "rest_in_peace" && !string.IsNullOrEmpty(serverEvent.removedUnitId))
                    {
                        BattleUnitDto removedCorpse = resolvedUnits.Length > 0 ? resolvedUnits[0] : null;
                        int spellbookRestore = removedCorpse == null ? 0 :
                            SameId(removedCorpse.ownerId, serverEvent.attacker?.ownerId)
                                ? removedCorpse.maxHealth / 2 : removedCorpse.maxHealth / 4;
                        AppendCombatLog(UnitDisplayName(serverEvent.attacker) + " used Rest in Peace on " +
                            UnitDisplayName(removedCorpse) + ", restoring " + spellbookRestore +
                            " spellbook health.");
                        PlayRestInPeaceEffect(serverEvent.removedUnitId);
                        ApplyUpdatedBattleUnits(serverEvent.updatedUnits);
                        ApplyBattleState(serverEvent.battleState);
                        return;
                    }
                    // The circle effect was already played in the attacker block above, so this
                    // branch only logs and applies the updates.
                    if (serverEvent.skillCode == "cleansing_circle")
                    {
                        AppendCombatLog(UnitDisplayName(serverEvent.attacker) + " used " +
                            SkillDisplayName(serverEvent.attacker, serverEvent.skillCode) + ".");
                        ApplyUpdatedBattleUnits(serverEvent.updatedUnits);
                        ApplyBattleState(serverEvent.battleState);
                        return;
                    }
                    // This is the hit delay in seconds for skills with a travelling or drawn-out
                    // animation. Every other skill code gets 0, which shows its hits at once.
                    attackDuration = serverEvent.skillCode == "archer_normal_attack"
                        ? 0.38f
                        : serverEvent.skillCode == "death_bolt" ? 0.68f
                        : serverEvent.skillCode == "magic_missile" ? 0.765f
                        : serverEvent.skillCode == "fireball" ? 0.9f
                        : 0f;
                    // The result time only moves forward and uses unscaled time. For example, at
                    // time 100 a fireball pushes it to 100.9 unless it is already later.
                    battleResultNotBefore = Mathf.Max(
                        battleResultNotBefore,
                        Time.unscaledTime + attackDuration);

                    // The log reads the same health snapshot that ProcessResolvedUnit uses, so
                    // both see the same damage and healing figures.
                    AppendSkillResolutionLog(
                        serverEvent.attacker, resolvedUnits, serverEvent.skillCode,
                        healthBeforeResolution);

                    foreach (BattleUnitDto resolvedUnit in resolvedUnits)
                    {
                        ProcessResolvedUnit(
                            serverEvent.attacker, resolvedUnit, serverEvent.skillCode,
                            attackDuration, healthBeforeResolution);
                    }

                    ApplyUpdatedBattleUnits(serverEvent.updatedUnits);
                    ApplyBattleState(serverEvent.battleState);
                }
            }
            else if (serverEvent.type == "battle_state_changed")
            {
                ApplyUpdatedBattleUnits(serverEvent.updatedUnits);
                ApplyBattleState(serverEvent.battleState);
            }
            else if (serverEvent.type == "battle_book_upgraded")
            {
                AppendCombatLog(string.IsNullOrEmpty(serverEvent.message)
                    ? "Book upgraded."
                    : serverEvent.message);
                ApplyUpdatedBattleUnits(serverEvent.updatedUnits);
                ApplyBattleState(serverEvent.battleState);
            }
            else if (serverEvent.type == "room_chat" && serverEvent.chat != null)
            {
                AppendChat(serverEvent.chat);
            }
        }

        /// <summary>
        /// Null entries are skipped, and each unit is updated with no delay.
        /// </summary>
        private void ApplyUpdatedBattleUnits(BattleUnitDto[] updatedUnits)
        {
            if (updatedUnits == null)
                return;
            foreach (BattleUnitDto updatedUnit in updatedUnits)
            {
                if (updatedUnit != null)
                    UpdateBattleUnit(updatedUnit, 0f);
            }
        }

        /// <summary>
        /// Damage and healing come from the gap between the captured health and the new health, and
        /// at most one of them is positive: 12 going to 7 is 5 damage and no healing. The unit
        /// itself is updated with hitDelay so its visuals line up with the attack animation.
        /// </summary>
        private void ProcessResolvedUnit(
            BattleUnitDto attacker, BattleUnitDto damagedUnit, string skillCode, float hitDelay,
            System.Collections.Generic.IReadOnlyDictionary<string, int> healthBeforeResolution)
        {
            if (damagedUnit == null)
                return;
            int previousHealth = ResolvePreviousHealth(damagedUnit, healthBeforeResolution);
            int damage = Mathf.Max(0, previousHealth - damagedUnit.health);
            int healing = Mathf.Max(0, damagedUnit.health - previousHealth);
            UpdateBattleUnit(damagedUnit, hitDelay);

            // Damage feedback waits for the hit delay in a coroutine, while healing numbers appear
            // at once.
            if (damage > 0)
                StartCoroutine(ShowHitFeedback(damagedUnit.id, damage, hitDelay));
            else if (healing > 0)
                ShowFloatingHealing(damagedUnit.id, healing);
            // For holy light skills, the healing effect plays whenever health changed in either
            // direction.
            if ((damage > 0 || healing > 0) && IsHolyLightSkill(skillCode))
                PlayHealingEffect(damagedUnit.id);
            // A death line is logged whenever the resulting health is zero or below.
            if (damagedUnit.health <= 0)
                AppendCombatLog(UnitDisplayName(damagedUnit) + " died.");
        }

        /// <summary>
        /// Writes one combat log line for a skill use and nothing when there is no attacker. Each
        /// target is first turned into a "name: effect" entry.
        /// </summary>
        private void AppendSkillResolutionLog(
            BattleUnitDto attacker, BattleUnitDto[] resolvedUnits, string skillCode,
            System.Collections.Generic.IReadOnlyDictionary<string, int> healthBeforeResolution)
        {
            if (attacker == null)
                return;
            var results = new System.Collections.Generic.List<string>();
            if (resolvedUnits != null)
            {
                foreach (BattleUnitDto resolvedUnit in resolvedUnits)
                {
                    if (resolvedUnit == null)
                        continue;
                    int previousHealth = ResolvePreviousHealth(resolvedUnit, healthBeforeResolution);
                    int damage = Mathf.Max(0, previousHealth - resolvedUnit.health);
                    int healing = Mathf.Max(0, resolvedUnit.health - previousHealth);
                    string effect = damage > 0 ? damage + " damage"
                        : healing > 0 ? healing + " healing" : "no effect";
                    results.Add(UnitDisplayName(resolvedUnit) + ": " + effect);
                }
            }

            string skillName = SkillDisplayName(attacker, skillCode);
            string prefix = UnitDisplayName(attacker) + " used " + skillName;
            // A single entry is split at its first colon. For example, "Archer: 5 damage" gives "…
            // used Skill on Archer (5 damage)." Several entries are joined with commas, and no
            // entries leave just "… used Skill."
            if (results.Count == 1)
            {
                int separator = results[0].IndexOf(':');
                string targetName = separator >= 0 ? results[0].Substring(0, separator) : results[0];
                string effect = separator >= 0 ? results[0].Substring(separator + 2) : "no effect";
                AppendCombatLog(prefix + " on " + targetName + " (" + effect + ").");
            }
            else if (results.Count > 1)
                AppendCombatLog(prefix + " (" + string.Join(", ", results) + ").");
            else
                AppendCombatLog(prefix + ".");
        }

        /// <summary>
        /// Looks up health in the captured snapshot first, then the current registry, then the
        /// unit's max health. A null unit gives 0.
        /// </summary>
        private int ResolvePreviousHealth(
            BattleUnitDto unit,
            System.Collections.Generic.IReadOnlyDictionary<string, int> healthBeforeResolution)
        {
            if (unit != null && healthBeforeResolution != null &&
                healthBeforeResolution.TryGetValue(unit.id, out int previousHealth))
            {
                return previousHealth;
            }
            return unit != null && battleUnits.TryGetValue(unit.id, out BattleUnitDto currentUnit)
                ? currentUnit.health
                : unit?.maxHealth ?? 0;
        }

        /// <summary>
        /// Uses the attacker's skill name when one is found. Otherwise it builds one from the code:
        /// "magic_missile" becomes "Magic missile", and a blank code becomes "a skill".
        /// </summary>
        private static string SkillDisplayName(BattleUnitDto attacker, string skillCode)
        {
            SkillDto skill = FindSkillByCode(attacker, skillCode);
            if (!string.IsNullOrWhiteSpace(skill?.name))
                return skill.name;
            if (string.IsNullOrWhiteSpace(skillCode))
                return "a skill";
            string normalized = skillCode.Replace('_', ' ');
            return char.ToUpperInvariant(normalized[0]) + normalized.Substring(1).ToLowerInvariant();
        }

        /// <summary>
        /// Checks once per frame until unscaled time passes battleResultNotBefore. The result is
        /// dropped if the battle view is gone by then.
        /// </summary>
        private IEnumerator ShowBattleResultAfterPendingImpact(string winnerId)
        {
            while (Time.unscaledTime < battleResultNotBefore)
                yield return null;
            if (currentBattle == null || battlePanel == null || !battlePanel.activeInHierarchy)
                yield break;
            ShowBattleResult(winnerId);
        }

        /// <summary>
        /// The delay uses scaled time. The battle view is checked again after waiting because the
        /// player may have left in the meantime.
        /// </summary>
        private IEnumerator ShowHitFeedback(string unitId, int damage, float delay)
        {
            if (delay > 0f)
                yield return new WaitForSeconds(delay);
            if (currentBattle == null || battlePanel == null || !battlePanel.activeInHierarchy)
                yield break;
            ShowFloatingDamage(unitId, damage);
            PlayHitEffect(unitId);
        }

        /// <summary>
        /// The hit animation plays only for a living unit that has hit frames, and it ends on the
        /// first idle frame or else the last hit frame. The shake and flash run whenever the unit
        /// has a visual image and a RectTransform.
        /// </summary>
        private void PlayHitEffect(string unitId)
        {
            if (string.IsNullOrEmpty(unitId) || !battleUnitObjects.TryGetValue(unitId, out GameObject instance))
                return;

            Image image = instance.transform.Find("Unit Visual")?.GetComponent<Image>();
            if (image != null)
            {
                if (TryGetBattleUnit(unitId, out BattleUnitDto unit) && unit.health > 0)
                {
                    Sprite[] hitFrames = GetUnitFrames(unit, UnitAnimation.Hit);
                    if (hitFrames.Length > 0)
                    {
                        Sprite[] idleFrames = GetUnitFrames(unit, UnitAnimation.Idle, true);
                        Sprite restSprite = idleFrames.Length > 0 ? idleFrames[0] : hitFrames[hitFrames.Length - 1];
                        PlayUnitFramesOnce(image, hitFrames, restSprite, UnitAnimationFrameDuration);
                    }
                }

                RectTransform unitRect = instance.GetComponent<RectTransform>();
                if (unitRect != null)
                {
                    // A running shake for this unit is stopped, and the unit is put back at its
                    // base position and tint, so the new shake does not start from a shifted or
                    // tinted state.
                    if (hitFeedbackCoroutines.TryGetValue(unitId, out Coroutine existing))
                        StopCoroutine(existing);
                    ResetUnitHitFeedback(unitId, unitRect, image);
                    hitFeedbackCoroutines[unitId] = StartCoroutine(ShakeAndFlashHit(unitId, unitRect, image));
                }
            }
        }

        /// <summary>
        /// Restores the stored base position when one is known, and white tint with the current
        /// alpha kept.
        /// </summary>
        private void ResetUnitHitFeedback(string unitId, RectTransform unitRect, Image image)
        {
            if (unitRect != null && battleUnitBasePositions.TryGetValue(unitId, out Vector2 basePosition))
                unitRect.anchoredPosition = basePosition;
            if (image != null)
                image.color = new Color(1f, 1f, 1f, image.color.a);
        }

        /// <summary>
        /// Lasts 0.22 s of scaled time. The x offset climbs to 7 over the first 0.07 s and falls
        /// back over 0.15 s, while y eases from 2 to 0. The red tint follows a sine and peaks at
        /// 90%. At 0.11 s, for example, the offset is about 5.13 and the tint is at its peak.
        /// </summary>
        private IEnumerator ShakeAndFlashHit(string unitId, RectTransform unitRect, Image image)
        {
            Vector2 startPosition = battleUnitBasePositions.TryGetValue(unitId, out Vector2 basePosition)
                ? basePosition
                : unitRect.anchoredPosition;
            Color startColor = new Color(1f, 1f, 1f, image.color.a);
            image.color = startColor;

            float elapsed = 0f;
            while (elapsed < 0.22f && unitRect != null && image != null)
            {
                elapsed += Time.deltaTime;
                float normalized = Mathf.Clamp01(elapsed / 0.22f);
                float wave = elapsed < 0.07f
                    ? Mathf.Lerp(0f, 7f, elapsed / 0.07f)
                    : Mathf.Lerp(7f, 0f, (elapsed - 0.07f) / 0.15f);
                unitRect.anchoredPosition = startPosition + new Vector2(wave, 2f * (1f - normalized));

                float flash = Mathf.Sin(normalized * Mathf.PI);
                image.color = Color.Lerp(startColor, new Color(1.0f, 0.12f, 0.08f, startColor.a), flash * 0.9f);
                yield return null;
            }

            // Puts back the start position and tint, even if the loop stopped early because the
            // rect or image was destroyed, and removes the finished handle.
            if (unitRect != null)
                unitRect.anchoredPosition = startPosition;
            if (image != null)
                image.color = startColor;
            hitFeedbackCoroutines.Remove(unitId);
        }

        /// <summary>
        /// Keeps only the latest 200 lines. It scrolls to the bottom only if the view was already
        /// within 5% of it. ForceUpdateCanvases makes the layout include the new text before the
        /// scroll is set.
        /// </summary>
        private void AppendChat(ChatMessageDto chat)
        {
            string line = chat.senderUsername + ": " + chat.message;
            chatLines.Add(line);
            while (chatLines.Count > 200)
                chatLines.RemoveAt(0);

            if (chatText != null)
            {
                bool atBottom = chatScroll == null || chatScroll.verticalNormalizedPosition <= 0.05f;
                chatText.text = string.Join("\n", chatLines);
                Canvas.ForceUpdateCanvases();
                if (atBottom && chatScroll != null) chatScroll.verticalNormalizedPosition = 0f;
            }
        }

        /// <summary>
        /// Works the same way as chat, but skips blank lines.
        /// </summary>
        private void AppendCombatLog(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return;

            combatLogLines.Add(line);
            while (combatLogLines.Count > 200)
                combatLogLines.RemoveAt(0);

            if (combatLogText != null)
            {
                bool atBottom = combatLogScroll == null || combatLogScroll.verticalNormalizedPosition <= 0.05f;
                combatLogText.text = string.Join("\n", combatLogLines);
                Canvas.ForceUpdateCanvases();
                if (atBottom && combatLogScroll != null) combatLogScroll.verticalNormalizedPosition = 0f;
            }
        }

        /// <summary>
        /// Empties the stored lines and the label, and resets the scroll position.
        /// </summary>
        private void ClearCombatLog()
        {
            combatLogLines.Clear();
            if (combatLogText != null)
                combatLogText.text = string.Empty;
            if (combatLogScroll != null)
                combatLogScroll.verticalNormalizedPosition = 0f;
        }

        /// <summary>
        /// A null unit is shown as "Unit".
        /// </summary>
        private string UnitDisplayName(BattleUnitDto unit)
        {
            return unit == null ? "Unit" : UnitDisplayName(unit.unitType);
        }

        /// <summary>
        /// Rebuilds the template registry from scratch. Entries without a code are skipped, and a
        /// later duplicate code replaces an earlier one. The priest template's name is overwritten
        /// in place with the client display name.
        /// </summary>
        private void ApplyUnitTemplates(UnitTemplateDto[] templates)
        {
            unitTemplates.Clear();
            if (templates == null)
                return;
            foreach (UnitTemplateDto template in templates)
            {
                if (template == null || string.IsNullOrEmpty(template.code))
                    continue;
                if (string.Equals(template.code, "priest", StringComparison.OrdinalIgnoreCase))
                    template.name = UnitDisplayName(template.code);
                unitTemplates[template.code] = template;
            }
        }

        /// <summary>
        /// An empty type returns false with a null template, without touching the registry.
        /// </summary>
        private bool TryGetUnitTemplate(string unitType, out UnitTemplateDto template)
        {
            template = null;
            return !string.IsNullOrEmpty(unitType) && unitTemplates.TryGetValue(unitType, out template);
        }

        /// <summary>
        /// Codes are matched case-insensitively, with spellbook types checked first. Any code not
        /// listed maps to "Unit".
        /// </summary>
        private static string UnitDisplayName(string unitType)
        {
            if (IsSpellbookType(unitType))
                return "Spellbook";
            if (string.Equals(unitType, "mage", StringComparison.OrdinalIgnoreCase))
                return "Mage";
            if (string.Equals(unitType, "priest", StringComparison.OrdinalIgnoreCase))
                return "Priestess";
            if (string.Equals(unitType, "saintess", StringComparison.OrdinalIgnoreCase))
                return "Saintess";
            if (string.Equals(unitType, "archer", StringComparison.OrdinalIgnoreCase))
                return "Archer";
            if (string.Equals(unitType, "armored_soldier", StringComparison.OrdinalIgnoreCase))
                return "Armored Soldier";
            if (string.Equals(unitType, "skeleton", StringComparison.OrdinalIgnoreCase))
                return "Skeleton";
            if (string.Equals(unitType, "skeleton_archer", StringComparison.OrdinalIgnoreCase))
                return "Skeleton Archer";
            if (string.Equals(unitType, "necromancer", StringComparison.OrdinalIgnoreCase))
                return "Necromancer";
            if (string.Equals(unitType, "mummy", StringComparison.OrdinalIgnoreCase))
                return "Mummy";
            return string.Equals(unitType, "soldier", StringComparison.OrdinalIgnoreCase)
                ? "Soldier" : "Unit";
        }

        /// <summary>
        /// Checks the owner id against player1 and then player2. "Player" is used when no battle is
        /// current or neither id matches.
        /// </summary>
        private string GetPlayerName(string ownerId)
        {
            if (currentBattle?.player1 != null && SameId(currentBattle.player1.id, ownerId))
                return currentBattle.player1.username;
            if (currentBattle?.player2 != null && SameId(currentBattle.player2.id, ownerId))
                return currentBattle.player2.username;
            return "Player";
        }

        /// <summary>
        /// The left counters show player1 and the right counters show player2.
        /// </summary>
        private void UpdateResourceCounters()
        {
            UpdateResourceCounterForPlayer(currentBattle?.player1?.id, leftHealthText, leftManaText, leftAetherText);
            UpdateResourceCounterForPlayer(currentBattle?.player2?.id, rightHealthText, rightManaText, rightAetherText);
        }

        /// <summary>
        /// If the health label is missing or there is no owner id, all three counters are left
        /// unchanged. Resource health takes priority and is also copied into the spellbook unit, so
        /// both show the same value.
        /// </summary>
        private void UpdateResourceCounterForPlayer(
            string ownerId, Text health, Text mana, Text aether)
        {
            if (health == null || string.IsNullOrEmpty(ownerId))
                return;

            PlayerResourcesDto resources = FindResources(ownerId);
            BattleUnitDto spellbook = FindSpellbook(ownerId);
            if (resources != null && spellbook != null)
                spellbook.health = resources.health;

            health.text = resources != null ? resources.health.ToString()
                : spellbook != null ? spellbook.health.ToString() : "0";
            if (mana != null)
                mana.text = resources != null ? resources.mana.ToString() : "0";
            if (aether != null)
                aether.text = resources != null ? resources.aether.ToString() : "0";
        }

        /// <summary>
        /// Returns the first entry in the current battle state whose owner matches, or null when
        /// there is no state.
        /// </summary>
        private PlayerResourcesDto FindResources(string ownerId)
        {
            if (currentBattleState?.resources == null || string.IsNullOrEmpty(ownerId))
                return null;
            foreach (PlayerResourcesDto resources in currentBattleState.resources)
            {
                if (resources != null && SameId(resources.ownerId, ownerId))
                    return resources;
            }
            return null;
        }

        /// <summary>
        /// Returns the first owned spellbook found in the unit registry, or null if the owner has
        /// none.
        /// </summary>
        private BattleUnitDto FindSpellbook(string ownerId)
        {
            foreach (BattleUnitDto unit in battleUnits.Values)
            {
                if (SameId(unit.ownerId, ownerId) && IsSpellbookUnit(unit))
                    return unit;
            }
            return null;
        }
    }
}
