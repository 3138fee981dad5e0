/*
 * Builds and switches the client's menu screens: the connected-users list, the login, registration
 * and password-reset forms, the replay browser, and the book setup and constructor views. User
 * rows live in userRows keyed by user id, and the selection in selectedUserId decides whether the
 * attack and defend buttons are enabled. Replay loading chains coroutines: local scan, then server
 * list, then legacy-cache migration, then a second local scan. A shared replayLoadRequestId drops
 * callbacks from superseded loads. Book screens share editingBookSlotIndex, editingBook,
 * editingTemplateIndex and editingBookLevel between the overview and the per-level editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace ProjectMomentum.Client
{
    public sealed partial class ProjectMomentumApp : MonoBehaviour
    {
        /// <summary>
        /// Adds a clickable row for another connected user. A null user or the current user gets no
        /// row. A user id that already has a row is left as it is, so a changed username is not
        /// redrawn.
        /// </summary>
        private void AddOrUpdateUserRow(ConnectedUserDto user)
        {
            if (user == null || user.id == currentUserId)
            {
                return;
            }

            if (userRows.ContainsKey(user.id))
            {
                return;
            }

            // The starting colour is the same unselected colour that SelectUser restores, so new
            // rows match deselected ones.
            var row = CreatePanel("User " + user.username, usersContent, new Color32(35, 28, 29, 255));
            var rowButton = row.AddComponent<Button>();
            rowButton.targetGraphic = row.GetComponent<Image>();
            // Transition is None so the button adds no tint of its own; the selection highlight
            // comes only from SelectUser setting the Image colour.
            rowButton.transition = Selectable.Transition.None;
            rowButton.onClick.AddListener(() => SelectUser(user.id));
            Stretch(CreateText(row.transform, user.username, 17, TextAnchor.MiddleLeft, GothicIvory).rectTransform, 16, 0, 16, 0);
            // The row is stored before the reflow so that ReflowUserRows lays it out together with
            // the existing rows.
            userRows[user.id] = row;
            ReflowUserRows();
        }

        /// <summary>
        /// Removing an id that has no row does nothing.
        /// </summary>
        private void RemoveUserRow(string userId)
        {
            GameObject row;
            if (!userRows.TryGetValue(userId, out row))
            {
                return;
            }

            Destroy(row);
            userRows.Remove(userId);
            // If the removed user was selected, the selection is cleared and the role buttons are
            // disabled, so they are not left active for a user no longer listed.
            if (selectedUserId == userId)
            {
                selectedUserId = null;
                SetBattleRoleButtonsInteractable(false);
            }
            ReflowUserRows();
        }

        /// <summary>
        /// Stacks rows from the top of usersContent in the order userRows.Values enumerates them.
        /// Each row is 40 high with a centre pivot, placed at -24 - index*48. For example, row 0
        /// spans -4 to -44 and row 1 is centred at -72, which leaves an 8-unit gap between rows.
        /// </summary>
        private void ReflowUserRows()
        {
            var rowIndex = 0;
            foreach (var row in userRows.Values)
            {
                var rect = row.GetComponent<RectTransform>();
                rect.anchorMin = new Vector2(0, 1);
                rect.anchorMax = new Vector2(1, 1);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = new Vector2(-8, 40);
                rect.anchoredPosition = new Vector2(0, -24 - rowIndex * 48);
                rowIndex++;
            }
            if (usersContent != null)
            {
                // The content height never drops below 274; otherwise it is 48 per row, so 7 rows
                // give 336.
                usersContent.sizeDelta = new Vector2(0, Mathf.Max(274, userRows.Count * 48));
            }
        }

        /// <summary>
        /// Enables the role buttons for any id passed, without checking that it has a row, then
        /// recolours every row: red for the selected one, the base colour for the rest.
        /// </summary>
        private void SelectUser(string userId)
        {
            selectedUserId = userId;
            SetBattleRoleButtonsInteractable(true);
            foreach (var pair in userRows)
            {
                pair.Value.GetComponent<Image>().color = pair.Key == selectedUserId
                    ? new Color32(87, 27, 32, 255)
                    : new Color32(35, 28, 29, 255);
            }
        }

        /// <summary>
        /// Each button is null-checked on its own, so screens built without one of them still work.
        /// </summary>
        private void SetBattleRoleButtonsInteractable(bool interactable)
        {
            if (attackButton != null)
            {
                attackButton.interactable = interactable;
            }
            if (defendButton != null)
            {
                defendButton.interactable = interactable;
            }
        }

        /// <summary>
        /// Clears the selection before destroying rows so the role buttons never stay enabled with
        /// an empty list.
        /// </summary>
        private void ClearUserRows()
        {
            selectedUserId = null;
            SetBattleRoleButtonsInteractable(false);
            foreach (var row in userRows.Values)
            {
                Destroy(row);
            }
            userRows.Clear();
            // userRows is already empty here, so the reflow only shrinks usersContent back to its
            // 274 minimum.
            ReflowUserRows();
        }

        private void ShowLogin()
        {
            // Dismisses menus and restores input handling before the panel switch, so a stale
            // dropdown or a disabled raycaster cannot block the login form.
            ResetFrontendInteractionState();
            ShowOnly(loginPanel);
            if (loginPanel != null)
            {
                // Moving the login panel to the last sibling makes it render above its sibling
                // panels.
                loginPanel.transform.SetAsLastSibling();
            }
            if (loginMessage != null)
            {
                loginMessage.text = string.Empty;
            }
            RefreshSavedCredentials();
            // Forces a canvas layout pass so the input field is laid out before it gets focus.
            Canvas.ForceUpdateCanvases();
            FocusInput(loginUsernameInput);
        }

        /// <summary>
        /// Undoes interaction state other screens may leave behind: closes the input context menu
        /// and the constructor dropdown, re-enables the canvas and its GraphicRaycaster when
        /// present, and clears the EventSystem selection.
        /// </summary>
        private void ResetFrontendInteractionState()
        {
            InputFieldContextMenu.DismissActiveMenu();
            CloseConstructorDropdown();
            if (canvas != null)
            {
                canvas.enabled = true;
                var raycaster = canvas.GetComponent<GraphicRaycaster>();
                if (raycaster != null)
                {
                    raycaster.enabled = true;
                }
            }
            EnsureEventSystem().SetSelectedGameObject(null);
        }
        private void ShowMainMenu()
        {
            if (mainMenuTitle != null)
            {
                // The title combines a fixed label with the logged-in name, uppercased
                // culture-independently.
                mainMenuTitle.text = ("MAIN MENU - " + currentUsername).ToUpperInvariant();
            }
            if (mainMenuMessage != null)
            {
                mainMenuMessage.text = string.Empty;
            }
            ShowOnly(mainMenuPanel);
        }

        private void ShowReplays()
        {
            // Playback is stopped and battle state dropped before the replay list is shown, so no
            // replay keeps driving battle units in the background.
            StopReplayPlayback();
            currentBattle = null;
            currentBattleState = null;
            ClearBattleUnits();
            HideBattleTransientUi();
            ShowOnly(replayPanel);
            LoadReplays();
            // Unloading the static battle scene starts only when an authored battle view exists
            // and no unload coroutine is already running, so a second unload is never started on
            // top of one in progress.
            if (authoredBattleView != null && battleSceneUnloadRoutine == null)
            {
                battleSceneUnloadRoutine = StartCoroutine(UnloadStaticBattleScene());
            }
        }

        private void LoadReplays()
        {
            // Each call takes a new id. Every callback below compares against it and returns if a
            // later LoadReplays call has run, so only the newest load updates the list.
            var requestId = ++replayLoadRequestId;
            if (replayMessage != null)
            {
                replayMessage.text = "Loading replays...";
            }
            ClearReplayRows();

            // These locals are captured by all the callbacks below and hold the combined state of
            // both sources between responses.
            var serverReplays = Array.Empty<ReplaySummaryDto>();
            var localReplays = Array.Empty<LocalReplayFile>();
            var serverCompleted = false;
            var localCompleted = false;
            var invalidLocalFileCount = 0;
            var serverError = string.Empty;
            var localError = string.Empty;

            Action render = () =>
            {
                // Rendering is skipped for a superseded request or when the replay panel is
                // missing or hidden, so a late response does not build rows off-screen.
                if (requestId != replayLoadRequestId || replayPanel == null || !replayPanel.activeInHierarchy)
                {
                    return;
                }
                RenderReplayRows(serverReplays, localReplays, serverCompleted, localCompleted, invalidLocalFileCount, serverError, localError);
            };
            // On failure only the error is recorded and the earlier local list is kept, so a
            // failed rescan does not remove rows that an earlier scan found.
            Action<LocalReplayScanResult> acceptLocalScan = response =>
            {
                if (requestId != replayLoadRequestId)
                {
                    return;
                }
                if (response.Success)
                {
                    localReplays = response.Replays ?? Array.Empty<LocalReplayFile>();
                    invalidLocalFileCount = response.InvalidFileCount;
                    localError = string.Empty;
                }
                else
                {
                    localError = response.ErrorMessage;
                }
                localCompleted = true;
                render();
            };

            // The server request starts only after the first local scan returns, so local rows can
            // appear while the server list is still loading.
            StartCoroutine(ApiClient.ScanLocalReplays(response =>
            {
                if (requestId != replayLoadRequestId)
                {
                    return;
                }
                acceptLocalScan(response);
                StartCoroutine(apiClient.GetReplays(serverResponse =>
                {
                    if (requestId != replayLoadRequestId)
                    {
                        return;
                    }
                    serverCompleted = true;
                    // A failed server request still marks the server side as completed so the
                    // final message shows, and the migration and rescan are skipped.
                    if (!serverResponse.Success)
                    {
                        serverError = serverResponse.ErrorMessage;
                        render();
                        return;
                    }
                    serverReplays = serverResponse.ReplayList?.replays ?? Array.Empty<ReplaySummaryDto>();
                    serverError = string.Empty;
                    render();
                    // After the server list renders, the legacy replay cache is migrated using the
                    // server summaries. The Replays folder is then scanned again and the list
                    // re-rendered with the result.
                    StartCoroutine(ApiClient.MigrateLegacyReplayCache(serverReplays, () =>
                    {
                        if (requestId != replayLoadRequestId)
                        {
                            return;
                        }
                        StartCoroutine(ApiClient.ScanLocalReplays(finalScan =>
                        {
                            if (requestId == replayLoadRequestId)
                            {
                                acceptLocalScan(finalScan);
                            }
                        }));
                    }));
                }));
            }));
        }

        /// <summary>
        /// Rebuilds the replay list from scratch. Local files missing a summary, path or payload
        /// hash are dropped. Files sharing a hash, compared case-insensitively, collapse to the one
        /// whose finishedAt sorts last by ordinal comparison. For example, two files A and B with
        /// the same hash, where B's finishedAt sorts later, leave only B.
        /// </summary>
        private void RenderReplayRows(
            IReadOnlyCollection<ReplaySummaryDto> serverReplays,
            IReadOnlyCollection<LocalReplayFile> localReplays,
            bool serverCompleted,
            bool localCompleted,
            int invalidLocalFileCount,
            string serverError,
            string localError)
        {
            ClearReplayRows();
            var uniqueLocalReplays = (localReplays ?? Array.Empty<LocalReplayFile>())
                .Where(local => local != null
                    && local.summary != null
                    && !string.IsNullOrEmpty(local.path)
                    && !string.IsNullOrEmpty(local.payloadSha256))
                .GroupBy(local => local.payloadSha256, StringComparer.OrdinalIgnoreCase)
                .Select(group => group
                    .OrderByDescending(local => local.summary.finishedAt, StringComparer.Ordinal)
                    .First())
                .ToArray();
            var usedLocalPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Server replays come first, each paired with a local file of the same payload hash
            // when one exists; that file's path is then marked as used.
            foreach (var replay in serverReplays ?? Array.Empty<ReplaySummaryDto>())
            {
                if (replay == null)
                {
                    continue;
                }
                var localReplay = uniqueLocalReplays.FirstOrDefault(candidate =>
                    string.Equals(candidate.payloadSha256, replay.payloadSha256, StringComparison.OrdinalIgnoreCase));
                AddReplayRow(replay, localReplay, true);
                if (localReplay != null)
                {
                    usedLocalPaths.Add(localReplay.path);
                }
            }
            // Local files that did not match any server replay are added after the server rows as
            // local-only rows.
            foreach (var localReplay in uniqueLocalReplays.Where(local => !usedLocalPaths.Contains(local.path)))
            {
                AddReplayRow(localReplay.summary, localReplay, false);
            }

            if (replayMessage == null)
            {
                return;
            }
            // While either source is still pending, only a running count is shown and no error
            // text is added.
            if (!serverCompleted || !localCompleted)
            {
                replayMessage.text = "Loading replays... " + replayRows.Count + " found";
                return;
            }
            // For example, 3 rows and 1 invalid file give "3 replays     1 invalid local file
            // ignored". Any server or local error is then appended after it.
            var message = replayRows.Count == 0
                ? "No replays found. Add replay files to the Replays folder."
                : replayRows.Count + (replayRows.Count == 1 ? " replay" : " replays");
            if (invalidLocalFileCount > 0)
            {
                message += "     " + invalidLocalFileCount + " invalid local " + (invalidLocalFileCount == 1 ? "file" : "files") + " ignored";
            }
            if (!string.IsNullOrEmpty(serverError))
            {
                message += "     Server: " + serverError;
            }
            if (!string.IsNullOrEmpty(localError))
            {
                message += "     Local: " + localError;
            }
            replayMessage.text = message;
        }

        /// <summary>
        /// Adds one replay row. Server rows are keyed "server:" plus battleId, and local-only rows
        /// "local:" plus the file path. A replay with no battleId, or no replayContent, adds
        /// nothing.
        /// </summary>
        private void AddReplayRow(ReplaySummaryDto replay, LocalReplayFile localReplay, bool hasServerMetadata)
        {
            if (replay == null || replayContent == null || string.IsNullOrEmpty(replay.battleId))
            {
                return;
            }
            var rowKey = hasServerMetadata ? "server:" + replay.battleId : "local:" + localReplay?.path;
            var row = CreatePanel("Replay " + rowKey, replayContent, new Color32(35, 28, 29, 255));
            var rect = row.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0, 1);
            rect.anchorMax = new Vector2(1, 1);
            rect.pivot = new Vector2(0.5f, 1);
            // The pivot is at the top and the height 54. The row is placed at -count*62 using the
            // count before this row is added, so row 0 starts at the top and rows are 8 apart.
            rect.sizeDelta = new Vector2(-8, 54);
            rect.anchoredPosition = new Vector2(0, -replayRows.Count * 62);
            var playedAt = ParseDateTime(replay.finishedAt).ToLocalTime();
            // For example, durationMs 125000 gives 125 seconds, shown below as "02:05".
            var durationSeconds = Mathf.Max(0, replay.durationMs / 1000);
            string detail;
            if (hasServerMetadata)
            {
                // The opponent is player2 when player1 is the current user, otherwise player1. A
                // missing opponent shows as "Unknown".
                var opponent = SameId(replay.player1?.id, currentUserId) ? replay.player2 : replay.player1;
                // An empty winnerId counts as a draw; otherwise the result depends on whether the
                // winner is the current user.
                var result = string.IsNullOrEmpty(replay.winnerId) ? "DRAW" : SameId(replay.winnerId, currentUserId) ? "WIN" : "LOSS";
                detail = playedAt.ToString("yyyy-MM-dd HH:mm") + "     " + result + "     vs " + (opponent?.username ?? "Unknown") + "     " + (durationSeconds / 60).ToString("00") + ":" + (durationSeconds % 60).ToString("00");
            }
            else
            {
                detail = playedAt.ToString("yyyy-MM-dd HH:mm") + "     LOCAL     " + (localReplay?.fileName ?? "Replay") + "     " + (durationSeconds / 60).ToString("00") + ":" + (durationSeconds % 60).ToString("00");
            }
            Stretch(CreateText(row.transform, detail, 17, TextAnchor.MiddleLeft, GothicIvory).rectTransform, 18, 0, 18, 0);
            var rowButton = row.AddComponent<Button>();
            rowButton.targetGraphic = row.GetComponent<Image>();
            rowButton.colors = GothicButtonColors();
            // Rows without a local file download the replay. Rows with one play the file, and only
            // server-backed rows may fall back to downloading if the file fails to load.
            rowButton.onClick.AddListener(() =>
            {
                if (localReplay == null)
                {
                    DownloadAndPlayReplay(replay);
                }
                else
                {
                    LoadAndPlayLocalReplay(replay, localReplay, hasServerMetadata);
                }
            });
            replayRows[rowKey] = row;
            // The list height never drops below 430 and otherwise grows 62 per row.
            replayContent.sizeDelta = new Vector2(0, Mathf.Max(430, replayRows.Count * 62));
        }

        /// <summary>
        /// Destroys every replay row and resets the content height to its 430 minimum.
        /// </summary>
        private void ClearReplayRows()
        {
            foreach (var row in replayRows.Values)
            {
                Destroy(row);
            }
            replayRows.Clear();
            if (replayContent != null)
            {
                replayContent.sizeDelta = new Vector2(0, 430);
            }
        }

        /// <summary>
        /// Fetches a server replay and starts playback. On failure the server's error message is
        /// shown and nothing plays.
        /// </summary>
        private void DownloadAndPlayReplay(ReplaySummaryDto summary)
        {
            if (replayMessage != null)
            {
                replayMessage.text = "Loading replay...";
            }
            StartCoroutine(apiClient.DownloadReplay(summary, response =>
            {
                if (!response.Success)
                {
                    if (replayMessage != null)
                    {
                        replayMessage.text = response.ErrorMessage;
                    }
                    return;
                }
                StartReplayPlayback(summary, response.Replay);
            }));
        }

        /// <summary>
        /// Plays a replay from disk. When loading fails and canDownloadFallback is set, the server
        /// download is tried instead; otherwise the load error is shown.
        /// </summary>
        private void LoadAndPlayLocalReplay(ReplaySummaryDto summary, LocalReplayFile localReplay, bool canDownloadFallback)
        {
            if (replayMessage != null)
            {
                replayMessage.text = "Loading local replay...";
            }
            StartCoroutine(ApiClient.LoadLocalReplay(localReplay, response =>
            {
                if (!response.Success)
                {
                    if (canDownloadFallback)
                    {
                        DownloadAndPlayReplay(summary);
                        return;
                    }
                    if (replayMessage != null)
                    {
                        replayMessage.text = response.ErrorMessage;
                    }
                    return;
                }
                StartReplayPlayback(summary, response.Replay);
            }));
        }

        /// <summary>
        /// Tab order for the two-field login form: username goes to password, and password or
        /// anything else, including nothing selected, goes to username.
        /// </summary>
        private void FocusNextLoginField()
        {
            if (EventSystem.current == null)
            {
                return;
            }
            var current = EventSystem.current.currentSelectedGameObject;
            if (current == loginUsernameInput.gameObject)
            {
                FocusInput(loginPasswordInput);
            }
            else if (current == loginPasswordInput.gameObject)
            {
                FocusInput(loginUsernameInput);
            }
            else
            {
                FocusInput(loginUsernameInput);
            }
        }

        private void FocusNextRegistrationField(bool reverse)
        {
            if (EventSystem.current == null)
            {
                return;
            }
            // Only fields that exist, are interactable and are active take part, so the hidden
            // verification field is skipped until it is shown.
            var fields = new[] { registerUsernameInput, registerEmailInput, registerPasswordInput, verificationCodeInput }.Where(field => field != null && field.interactable && field.gameObject.activeInHierarchy).ToArray();
            if (fields.Length == 0)
            {
                return;
            }
            var selected = EventSystem.current.currentSelectedGameObject;
            // The index is -1 when no listed field is selected. Forward then goes to the first
            // field and reverse to the last. For example, with 3 fields, forward from index 2
            // wraps to 0 and reverse from 0 wraps to 2.
            var index = Array.FindIndex(fields, field => field.gameObject == selected);
            var next = reverse
                ? index <= 0 ? fields.Length - 1 : index - 1
                : (index + 1) % fields.Length;
            FocusInput(fields[next]);
        }

        private void FocusNextPasswordResetField(bool reverse)
        {
            if (EventSystem.current == null)
            {
                return;
            }
            // Unlike registration, all four reset fields are always cycled, with no filtering by
            // visibility or interactability.
            var fields = new[] { passwordResetEmailInput, passwordResetCodeInput, passwordResetNewPasswordInput, passwordResetConfirmPasswordInput };
            var selected = EventSystem.current.currentSelectedGameObject;
            var index = Array.FindIndex(fields, field => field.gameObject == selected);
            var next = reverse
                ? index <= 0 ? fields.Length - 1 : index - 1
                : (index + 1) % fields.Length;
            FocusInput(fields[next]);
        }

        /// <summary>
        /// Selects the field in the EventSystem and activates it so the caret appears at once. It
        /// does nothing without a field or an EventSystem.
        /// </summary>
        private static void FocusInput(InputField input)
        {
            if (input == null || EventSystem.current == null)
            {
                return;
            }
            EventSystem.current.SetSelectedGameObject(input.gameObject);
            input.ActivateInputField();
        }

        private void ShowForgotPassword()
        {
            // The email field is prefilled with the trimmed login name only if it contains "@";
            // the code, password and message fields are cleared.
            passwordResetEmailInput.SetTextWithoutNotify(loginUsernameInput.text.Contains("@", StringComparison.Ordinal) ? loginUsernameInput.text.Trim() : string.Empty);
            passwordResetCodeInput.SetTextWithoutNotify(string.Empty);
            passwordResetNewPasswordInput.SetTextWithoutNotify(string.Empty);
            passwordResetConfirmPasswordInput.SetTextWithoutNotify(string.Empty);
            passwordResetMessage.text = string.Empty;
            ShowOnly(passwordResetPanel);
            FocusInput(passwordResetEmailInput);
        }

        /// <summary>
        /// Returns registration to its first stage: clears the pending email, unlocks the three
        /// entry fields, hides the verification code and restores the submit label.
        /// </summary>
        private void ShowRegister()
        {
            pendingVerificationEmail = string.Empty;
            registerUsernameInput.interactable = true;
            registerEmailInput.interactable = true;
            registerPasswordInput.interactable = true;
            verificationCodeInput.SetTextWithoutNotify(string.Empty);
            SetVerificationInputVisible(false);
            var submitText = registerSubmitButton.GetComponentInChildren<Text>(true);
            if (submitText != null)
            {
                submitText.text = "Register";
            }
            ShowOnly(registerPanel);
            registerMessage.text = string.Empty;
            FocusInput(registerUsernameInput);
        }

        /// <summary>
        /// Shows or hides the code input together with its label. The label is found as a direct
        /// child of the same parent whose text is "EMAIL VERIFICATION CODE", ignoring case, so
        /// changing that label text stops it from being toggled.
        /// </summary>
        private void SetVerificationInputVisible(bool visible)
        {
            if (verificationCodeInput == null)
            {
                return;
            }
            verificationCodeInput.gameObject.SetActive(visible);
            var parent = verificationCodeInput.transform.parent;
            var label = parent.GetComponentsInChildren<Text>(true)
                .FirstOrDefault(candidate => candidate.transform.parent == parent && string.Equals(candidate.text, "EMAIL VERIFICATION CODE", StringComparison.OrdinalIgnoreCase));
            if (label != null)
            {
                label.gameObject.SetActive(visible);
            }
        }

        private void ShowOptions(GameObject returnPanel)
        {
            // The calling panel is remembered so BackFromOptions returns to it.
            optionsReturnPanel = returnPanel;
            ShowOptionsCategory();
            ShowOnly(optionsPanel);
        }

        private void BackFromOptions()
        {
            // Falls back to the login panel when no return panel was recorded.
            ShowOnly(optionsReturnPanel != null ? optionsReturnPanel : loginPanel);
        }

        private void ShowBookSetup()
        {
            ShowOnly(bookSetupPanel);
            LoadBooksForSetup();
        }

        /// <summary>
        /// Fetches the account's books. Unit templates from the response are applied before the
        /// slots are rebuilt, so the slot summaries can use them. On failure the previous books are
        /// kept and the error is shown.
        /// </summary>
        private void LoadBooksForSetup()
        {
            if (bookSetupMessage != null)
            {
                bookSetupMessage.text = "Loading books...";
            }
            StartCoroutine(apiClient.GetBooks(response =>
            {
                if (!response.Success)
                {
                    if (bookSetupMessage != null)
                    {
                        bookSetupMessage.text = response.ErrorMessage;
                    }
                    return;
                }
                currentBooks = response.Books;
                if (currentBooks.unitTemplates != null)
                {
                    ApplyUnitTemplates(currentBooks.unitTemplates);
                }
                RebuildBookSlots();
                if (bookSetupMessage != null)
                {
                    bookSetupMessage.text = string.Empty;
                }
            }));
        }

        private void RebuildBookSlots()
        {
            // When authored slot views exist, only their labels are refreshed and nothing is
            // built.
            if (authoredBookSlotViews != null && authoredBookSlotViews.Length > 0)
            {
                foreach (var slot in authoredBookSlotViews)
                {
                    var existing = FindAccountBookBySlot(slot.SlotIndex);
                    var text = existing != null ? DisplayBookName(existing) + "\n" + FormatBookUnitSummary(existing) : "+\nEmpty slot";
                    slot.SetLabel(text);
                }
                return;
            }
            if (bookSlotsContent == null)
            {
                return;
            }
            // Otherwise every existing child is destroyed, walking backwards by index, and three
            // slot panels are generated.
            for (var index = bookSlotsContent.childCount - 1; index >= 0; index--)
            {
                Destroy(bookSlotsContent.GetChild(index).gameObject);
            }
            for (var slot = 1; slot <= 3; slot++)
            {
                var existing = FindAccountBookBySlot(slot);
                // Slots 1, 2 and 3 sit at x = -220, 0 and 220 around the centre.
                var x = (slot - 2) * 220;
                var row = CreatePanel("Book Slot " + slot, bookSlotsContent, new Color32(35, 28, 29, 255));
                AddGothicFrame(row, false);
                SetChildRect(row.GetComponent<RectTransform>(), x, 0, 180, 220);
                var button = row.AddComponent<Button>();
                button.targetGraphic = row.GetComponent<Image>();
                // A for loop shares one slot variable across iterations, so each listener captures
                // its own copy; without it every button would open slot 4.
                var capturedSlot = slot;
                button.onClick.AddListener(() => OpenBookConstructor(capturedSlot));
                var text = existing != null ? DisplayBookName(existing) + "\n" + FormatBookUnitSummary(existing) : "+\nEmpty slot";
                var label = CreateText(row.transform, text, 18, TextAnchor.MiddleCenter, GothicIvory);
                label.resizeTextForBestFit = true;
                label.resizeTextMinSize = 12;
                label.resizeTextMaxSize = 18;
                Stretch(label.rectTransform, 14, 12, 14, 12);
            }
        }

        /// <summary>
        /// Loads the book in the chosen slot, or null for an empty slot, and its template index
        /// (template id 0 when there is no book). It seeds the constructor and shows the overview
        /// when authored summary views exist, otherwise the generated constructor.
        /// </summary>
        private void OpenBookConstructor(int slotIndex)
        {
            editingBookSlotIndex = slotIndex;
            editingBook = FindAccountBookBySlot(slotIndex);
            editingTemplateIndex = FindTemplateIndex(editingBook?.bookTemplateId ?? 0);
            SeedConstructorSlots(editingBook);
            UpdateBookConstructorTitle();
            if (authoredConstructorSummaryLevelViews != null)
            {
                RebuildBookOverview();
                bookConstructorPanel.GetComponent<BookConstructorView>().ShowOverview();
            }
            else
            {
                RebuildBookConstructor();
            }
            ShowOnly(bookConstructorPanel);
        }

        private void OpenBookLevelEditor(int level)
        {
            // The level is clamped to 1 to 3, so 0 opens level 1 and 5 opens level 3.
            editingBookLevel = Mathf.Clamp(level, 1, 3);
            SeedConstructorSlots(editingBook);
            bookConstructorPanel.GetComponent<BookConstructorView>().ShowEditor(editingBookLevel);
            RebuildBookConstructor();
        }

        private void CloseBookEditor()
        {
            // Closes any open dropdown, resets the template index and slots from editingBook, then
            // rebuilds and shows the overview.
            CloseConstructorDropdown();
            editingTemplateIndex = FindTemplateIndex(editingBook?.bookTemplateId ?? 0);
            SeedConstructorSlots(editingBook);
            RebuildBookOverview();
            bookConstructorPanel.GetComponent<BookConstructorView>().ShowOverview();
        }

        private void UpdateBookConstructorTitle()
        {
            if (bookConstructorTitle != null)
            {
                // An empty slot shows "NEW BOOK"; otherwise the book's display name, both
                // uppercased.
                bookConstructorTitle.text = (editingBook != null ? DisplayBookName(editingBook) : "NEW BOOK").ToUpperInvariant();
            }
        }
    }
}
