/*
 * Builds the battle HUD widgets at runtime and drives the client's account, room, battle-entry and
 * replay flows. Each server request runs as a coroutine on apiClient. Its callback writes a status
 * text and updates fields shared across the class, such as authToken, selectedUserId,
 * pendingBattle and the replay counters. Entering a battle goes through EnterBattle. If no battle
 * panel exists yet, LoadBattleSceneAndEnter waits for any scene unload, loads the scene, then
 * binds the authored view or builds the fallback UI. After that, ApplyBattle runs with whichever
 * battle was stored last. Replay playback builds a battle from the first recorded frame, enters it
 * like a live battle, and then advances frames against a playback clock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ProjectMomentum.Client.Security;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
    public sealed partial class ProjectMomentumApp : MonoBehaviour
    {
        /// <summary>
        /// Builds the hidden hover tooltip under battlePanel, so battlePanel must already exist.
        /// The panel is 600x300 and holds a text area inset 12 by 10, with a resource-cost block
        /// below it that starts empty.
        /// </summary>
        void BuildSkillTooltipPanel()
        {
            skillTooltipPanel = CreatePanel("Skill Tooltip", battlePanel.transform, GothicPanel);
            AddGothicFrame(skillTooltipPanel, true);
            // With raycasts off on the panel and its text, a tooltip drawn over a button does not
            // block pointer events to the widgets beneath it.
            skillTooltipPanel.GetComponent<Image>().raycastTarget = false;
            SetChildRect(skillTooltipPanel.GetComponent<RectTransform>(), 0, 0, 600, 300);
            skillTooltipText = CreateText(skillTooltipPanel.transform, string.Empty, 20, TextAnchor.UpperLeft, GothicIvory);
            skillTooltipText.raycastTarget = false;
            // Text taller than the panel's inner area is cut off rather than drawn past the frame.
            skillTooltipText.verticalOverflow = VerticalWrapMode.Truncate;
            AddPopupTextShadow(skillTooltipText);
            Stretch(skillTooltipText.rectTransform, 12, 10, 12, 10);
            var resourcesGo = new GameObject("Resources");
            resourcesGo.transform.SetParent(skillTooltipPanel.transform, false);
            skillTooltipResources = resourcesGo.AddComponent<ResourceAmountBlock>();
            RectTransform resRect = resourcesGo.GetComponent<RectTransform>();
            // The block stretches across the panel's top edge, with its pivot at top centre. The
            // -220 offset places its top edge 220 units below the panel's top. The -24 width trims
            // 12 per side, which matches the text's horizontal inset.
            resRect.anchorMin = new Vector2(0, 1);
            resRect.anchorMax = new Vector2(1, 1);
            resRect.pivot = new Vector2(0.5f, 1);
            resRect.anchoredPosition = new Vector2(0, -220);
            resRect.sizeDelta = new Vector2(-24, 0);
            ConfigureResourceAmountBlock(skillTooltipResources, 16);
            // Starts with no cost lines, so a tooltip shown before any skill sets them lists
            // nothing.
            skillTooltipResources.SetLines(Array.Empty<ResourceAmountLine>());
            skillTooltipPanel.SetActive(false);
        }

        /// <summary>
        /// The shadow is near-black at alpha 225 of 255 and falls 2 units right and 2 down.
        /// useGraphicAlpha scales it by the text's own alpha, so fading text fades its shadow too.
        /// </summary>
        static void AddPopupTextShadow(Text text)
        {
            // The existing Shadow is reused, so calling this twice doesn't stack shadows. Unity's
            // own null check is used, since ?? would take the editor's placeholder for a missing one.
            var shadow = text.gameObject.GetComponent<Shadow>();
            if (shadow == null) shadow = text.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color32(0, 0, 0, 225);
            shadow.effectDistance = new Vector2(2, -2);
            shadow.useGraphicAlpha = true;
        }

        /// <summary>
        /// Creates the action bar with four skill buttons in positions 0 to 3 and the end-turn
        /// button in position 4. All five share the hover handler used by the spellbook button, and
        /// the bar starts hidden.
        /// </summary>
        void BuildActionBar()
        {
            // Parented directly to the battle root (not the battlefield) so it stays in place.
            actionBar = new GameObject("Action Bar");
            actionBar.transform.SetParent(battlePanel.transform, false);
            Image actionBarImage = actionBar.AddComponent<Image>();
            actionBarImage.sprite = actionPanelSprite;
            actionBarImage.preserveAspect = true;
            actionBarImage.color = Color.white;
            SetBottomRightRect(actionBar.GetComponent<RectTransform>(), 146, 18, 470, 122);

            skillActionButtons = new Button[4];
            for (int i = 0; i < skillActionButtons.Length; i++)
            {
                // A C# for-loop variable is shared by every iteration. Lambdas capturing i
                // directly would all see its final value, 4. The copy gives each button its own
                // slot, 1-based, so button 0 selects slot 1.
                int capturedSlot = i + 1;
                skillActionButtons[i] = CreateSkillButton(actionBar.transform, null, $"Skill Slot {i + 1}", i, () => SelectSkillAction(capturedSlot));
            }

            // The attack button is not a separate widget. It is the same Button object as skill
            // slot 1.
            attackActionButton = skillActionButtons[0];
            // Position index 4 maps to the rightmost centre, x = 154, in CreateSkillButton.
            endTurnActionButton = CreateSkillButton(actionBar.transform, endTurnIconSprite, "End Turn", 4, SkipTurn);
            SkillHoverTarget endTurnHover = endTurnActionButton.GetComponent<SkillHoverTarget>();
            endTurnHover.TooltipTitle = "End turn";
            endTurnHover.TooltipDescription = "Finish the active unit's turn without using another skill.";
            endTurnHover.Hotkey = "Space";
            actionBar.SetActive(false);
        }

        /// <summary>
        /// Each button is a transparent Image that serves as the hit area and target graphic, with
        /// no colour transition. It gets a PressZoom, a hover target wired to HandleSkillHover, and
        /// a non-clickable icon child.
        /// </summary>
        Button CreateSkillButton(Transform parent, Sprite iconSprite, string label, int slotIndex, UnityAction action)
        {
            var root = new GameObject($"{label} Skill");
            root.transform.SetParent(parent, false);
            root.transform.SetAsLastSibling();
            var rootImage = root.AddComponent<Image>();
            rootImage.color = Color.clear;
            var button = root.AddComponent<Button>();
            button.targetGraphic = rootImage;
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(action);

            root.AddComponent<PressZoom>();
            var hover = root.AddComponent<SkillHoverTarget>();
            hover.HoverChanged = HandleSkillHover;

            // slotIndex picks one of five x-centres spaced 77 apart: index 0 gives -154, and index
            // 2 gives 0. Any index outside 0 to 4 throws IndexOutOfRangeException.
            float[] slotCenters = { -154, -77, 0, 77, 154 };
            SetChildRect(button.GetComponent<RectTransform>(), slotCenters[slotIndex], -2, 64, 64);

            var iconGo = new GameObject("Icon");
            iconGo.transform.SetParent(root.transform, false);
            iconGo.transform.SetAsLastSibling();
            var icon = iconGo.AddComponent<Image>();
            icon.sprite = iconSprite;
            // BuildActionBar passes a null sprite for the skill slots, so their icons start
            // disabled instead of drawing a blank white square.
            icon.enabled = iconSprite != null;
            icon.preserveAspect = true;
            // The icon ignores raycasts, so clicks on it fall through to the root Image and reach
            // the Button.
            icon.raycastTarget = false;
            SetChildRect(icon.rectTransform, 0, -5, 50, 50);
            iconGo.transform.SetAsLastSibling();

            return button;
        }

        /// <summary>
        /// Places the closed-book button at the battle panel's bottom-right corner. Clicking it
        /// opens the spellbook overlay. Its tooltip text comes from the hover target's fields
        /// rather than from a skill.
        /// </summary>
        void CreateSpellbookHud()
        {
            var bookGo = new GameObject("Spellbook Button");
            bookGo.transform.SetParent(battlePanel.transform, false);
            var book = bookGo.AddComponent<Image>();
            book.sprite = closedSpellbookSprite;
            book.preserveAspect = true;
            book.color = Color.white;
            var button = bookGo.AddComponent<Button>();
            button.targetGraphic = book;
            button.onClick.AddListener(ShowSpellbookOverlay);
            bookGo.AddComponent<HoverZoom>();
            var hover = bookGo.AddComponent<SkillHoverTarget>();
            hover.TooltipTitle = "Spellbook";
            hover.TooltipDescription = "Open the spellbook to summon units during your spellbook's turn.";
            // This string is only tooltip text shown to the player, and nothing here binds the
            // key.
            hover.Hotkey = "Q";
            hover.HoverChanged = HandleSkillHover;
            SetBottomRightRect(bookGo.GetComponent<RectTransform>(), 28, 24, 118, 118);
        }

        /// <summary>
        /// Builds a hidden full-screen layer with the open book and its spell slots. The overlay's
        /// Image keeps the default raycast target, so while shown it absorbs clicks meant for the
        /// battle behind it.
        /// </summary>
        void BuildSpellbookOverlay()
        {
            spellbookOverlay = new GameObject("Spellbook Overlay");
            spellbookOverlay.transform.SetParent(battlePanel.transform, false);
            spellbookOverlay.AddComponent<Image>().color = new Color(0, 0, 0, .58f);
            Stretch(spellbookOverlay.GetComponent<RectTransform>());

            var bookGo = new GameObject("Open Spellbook");
            bookGo.transform.SetParent(spellbookOverlay.transform, false);
            var book = bookGo.AddComponent<Image>();
            book.sprite = openSpellbookSprite;
            book.preserveAspect = true;
            book.color = Color.white;
            RectTransform bookRect = bookGo.GetComponent<RectTransform>();
            SetRect(bookRect, 0, -360, 1024, 576);
            var contentGo = new GameObject("Open Spellbook Content");
            contentGo.transform.SetParent(bookGo.transform, false);
            // With preserveAspect on, the sprite may be drawn smaller than its 1024x576 rect. The
            // content rect is sized to the drawn area so the slot anchors and the closer's
            // coordinates line up with the visible artwork.
            Vector2 displaySize = GetPreservedAspectSize(bookRect.sizeDelta, openSpellbookSprite);
            var contentRect = contentGo.AddComponent<RectTransform>();
            SetChildRect(contentRect, 0, 0, displaySize.x, displaySize.y);
            CreateSpellSlots(contentGo.transform);

            // Transparent closer aligned to the sprite's original drawn X in the corner.
            var closerGo = new GameObject("Original Spellbook X Hit Area");
            closerGo.transform.SetParent(contentGo.transform, false);
            var closer = closerGo.AddComponent<Image>();
            closer.color = Color.clear;
            var closerButton = closerGo.AddComponent<Button>();
            closerButton.targetGraphic = closer;
            closerButton.onClick.AddListener(HideSpellbookOverlay);
            // The closer is a 72x96 transparent button centred at (300, 228) in the content rect.
            // It therefore moves and scales with the drawn book rather than with the outer rect.
            SetChildRect(closerGo.GetComponent<RectTransform>(), 300, 228, 72, 96);
            spellbookOverlay.SetActive(false);
        }

        /// <summary>
        /// Creates one slot per entry in SpellbookSlotAnchors. spellSlotObjects, spellSlotIcons and
        /// spellSlotRemainingTexts must each be at least that long, or CreateSpellSlot throws.
        /// </summary>
        void CreateSpellSlots(Transform bookTransform)
        {
            for (int i = 0; i < SpellbookSlotAnchors.Length; i++)
            {
                Vector2 anchor = SpellbookSlotAnchors[i];
                CreateSpellSlot(bookTransform, i, anchor.x, anchor.y);
            }
        }

        /// <summary>
        /// Each 126x106 slot is a SpellSlotView with an icon child and a bold remaining-count
        /// label. Its index is stored so the click and hover handlers know which slot fired. It
        /// starts inactive, so a slot with nothing in it stays hidden.
        /// </summary>
        void CreateSpellSlot(Transform bookTransform, int index, float x, float y)
        {
            var slotGo = new GameObject($"Spell Slot {index + 1}");
            slotGo.transform.SetParent(bookTransform, false);
            SetChildRect(slotGo.AddComponent<RectTransform>(), x, y, 126, 106);
            // The slot object, icon and count label are kept in parallel arrays at the same index,
            // so other code can reach each part by slot number.
            spellSlotObjects[index] = slotGo;
            var slot = slotGo.AddComponent<SpellSlotView>();
            slot.Index = index;
            slot.Clicked += SelectSpellSlot;
            slot.HoverChanged += HandleSpellSlotHover;
            // The slot itself catches the pointer. Its icon and label below opt out, so clicks on
            // them still reach the slot.
            slot.raycastTarget = true;
            var iconGo = new GameObject("Summon Icon");
            iconGo.transform.SetParent(slotGo.transform, false);
            var icon = iconGo.AddComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            spellSlotIcons[index] = icon;
            var count = CreateText(slotGo.transform, string.Empty, 18, TextAnchor.MiddleRight, GothicIvory);
            count.fontStyle = FontStyle.Bold;
            count.raycastTarget = false;
            // The effect is an Outline despite the variable name. It draws a gold edge offset 1.4
            // units around the count text.
            var countShadow = count.gameObject.AddComponent<Outline>();
            countShadow.effectColor = new Color(.95f, .82f, .46f, 1);
            countShadow.effectDistance = new Vector2(1.4f, -1.4f);
            SetChildRect(count.rectTransform, 42, -38, 64, 24);
            spellSlotRemainingTexts[index] = count;
            slotGo.SetActive(false);
        }

        /// <summary>
        /// Creates a 465x375 hex grid and routes its click, hover and hold events to the shared
        /// cell handlers. The mirror flag is set per side by the caller.
        /// </summary>
        HexBattleGrid CreateBattleGrid(Transform parent, float x, float y, bool mirror)
        {
            var go = new GameObject("Hex Grid");
            go.transform.SetParent(parent, false);
            SetRect(go.AddComponent<RectTransform>(), x, y, 465, 375);
            var grid = go.AddComponent<HexBattleGrid>();
            grid.Mirror = mirror;
            grid.CellClicked += HandleHexCellClicked;
            grid.CellHoverChanged += HandleHexCellHoverChanged;
            grid.CellHoldChanged += HandleHexCellHoldChanged;
            grid.raycastTarget = true;
            return grid;
        }

        /// <summary>
        /// The username and password are read before the request starts. The callback therefore
        /// receives the values that were sent, even if the fields are edited while the request is
        /// in flight.
        /// </summary>
        void Login()
        {
            ApplyServerUrl();
            loginMessage.text = "Logging in...";
            string username = loginUsernameInput.text;
            string password = loginPasswordInput.text;
            StartCoroutine(apiClient.Login(username, password, response => HandleLoginResult(response, username, password)));
        }

        void HandleLoginResult(AuthResult response, string username, string password)
        {
            // Saving is attempted only on success with the toggle on. If the store refuses, the
            // toggle is unticked without firing its listeners, so the screen no longer implies a
            // password was saved.
            if (response.Success && savePasswordToggle != null && savePasswordToggle.isOn && !SecureCredentialStore.Save(selectedServerUrl, username, password))
                savePasswordToggle.SetIsOnWithoutNotify(false);
            // The password field is cleared only after a successful login. A failed attempt leaves
            // it in place for retrying.
            if (response.Success && loginPasswordInput != null)
                loginPasswordInput.SetTextWithoutNotify(string.Empty);
            // Failures also go through HandleAuthResult, which writes the error text.
            HandleAuthResult(response);
        }

        /// <summary>
        /// Rejects a blank or whitespace-only email locally, with no request. The email is trimmed
        /// before both the check and the send.
        /// </summary>
        void RequestPasswordReset()
        {
            ApplyServerUrl();
            string email = passwordResetEmailInput.text.Trim();
            if (string.IsNullOrWhiteSpace(email))
            {
                passwordResetMessage.text = "Enter your account email.";
                FocusInput(passwordResetEmailInput);
                return;
            }
            passwordResetMessage.text = "Requesting a reset code...";
            StartCoroutine(apiClient.RequestPasswordReset(email, HandlePasswordResetRequestResult));
        }

        void HandlePasswordResetRequestResult(ApiResult response)
        {
            // The success text is the same whether or not the account exists. Focus moves to the
            // code field only on success.
            passwordResetMessage.text = response.Success ? "If the account exists, a reset code was sent." : response.ErrorMessage;
            if (response.Success) FocusInput(passwordResetCodeInput);
        }

        /// <summary>
        /// Validates locally before sending. The new password must be at least 6 characters and
        /// must equal the confirmation exactly under an ordinal comparison. The email and code are
        /// trimmed but not checked here, and the password is never trimmed.
        /// </summary>
        void ResetPassword()
        {
            ApplyServerUrl();
            string email = passwordResetEmailInput.text.Trim();
            string code = passwordResetCodeInput.text.Trim();
            string password = passwordResetNewPasswordInput.text;
            // For example, a 5-character password such as "abc12" stops here with focus on the
            // new-password field.
            if (password.Length < 6)
            {
                passwordResetMessage.text = "Password must be at least 6 characters.";
                FocusInput(passwordResetNewPasswordInput);
                return;
            }
            if (!string.Equals(password, passwordResetConfirmPasswordInput.text, StringComparison.Ordinal))
            {
                passwordResetMessage.text = "The new passwords do not match.";
                FocusInput(passwordResetConfirmPasswordInput);
                return;
            }
            passwordResetMessage.text = "Resetting password...";
            StartCoroutine(apiClient.ResetPassword(email, code, password, response => HandlePasswordResetResult(response, email)));
        }

        void HandlePasswordResetResult(ApiResult response, string email)
        {
            if (!response.Success)
            {
                passwordResetMessage.text = response.ErrorMessage;
                return;
            }
            // A password saved for this server no longer works after a reset, so it is deleted.
            // The login screen is then prefilled with the email in the username field and an empty
            // password.
            SecureCredentialStore.Delete(selectedServerUrl);
            ShowLogin();
            loginUsernameInput.SetTextWithoutNotify(email);
            loginPasswordInput.SetTextWithoutNotify(string.Empty);
            savePasswordToggle.SetIsOnWithoutNotify(false);
            loginMessage.text = "Password reset. Sign in with your new password.";
            FocusInput(loginPasswordInput);
        }

        /// <summary>
        /// The same submit button serves two stages. While pendingVerificationEmail is set, an
        /// empty code field asks for a new code and a filled one verifies the email. Otherwise a
        /// new account is registered.
        /// </summary>
        void Register()
        {
            ApplyServerUrl();
            if (!string.IsNullOrEmpty(pendingVerificationEmail))
            {
                if (string.IsNullOrWhiteSpace(verificationCodeInput.text))
                {
                    registerMessage.text = "Requesting a new code...";
                    StartCoroutine(apiClient.ResendVerification(pendingVerificationEmail, HandleRegistrationResendResult));
                }
                else
                {
                    registerMessage.text = "Verifying email...";
                    StartCoroutine(apiClient.VerifyEmail(pendingVerificationEmail, verificationCodeInput.text, HandleAuthResult));
                }
                return;
            }
            registerMessage.text = "Creating account...";
            StartCoroutine(apiClient.Register(registerUsernameInput.text, registerEmailInput.text, registerPasswordInput.text, HandleRegistrationResult));
        }

        void HandleRegistrationResult(RegistrationResult response)
        {
            // On failure only the message changes, so the fields stay editable for another
            // attempt.
            if (!response.Success) { registerMessage.text = response.ErrorMessage; return; }

            // Storing the email switches Register into its verification branch. The account fields
            // are locked so the email being verified cannot be changed. The button is relabelled
            // for that second stage.
            pendingVerificationEmail = response.Registration.email;
            registerUsernameInput.interactable = false; registerEmailInput.interactable = false; registerPasswordInput.interactable = false;
            SetVerificationInputVisible(true); verificationCodeInput.SetTextWithoutNotify(string.Empty);
            var label = registerSubmitButton.GetComponentInChildren<Text>(); if (label != null) label.text = "Verify Email";
            registerMessage.text = response.Registration.message; FocusInput(verificationCodeInput);
        }

        void HandleRegistrationResendResult(RegistrationResult response) => registerMessage.text = response.Success ? response.Registration.message : response.ErrorMessage;

        /// <summary>
        /// Handles login and email verification alike. A failure message goes to both the login and
        /// register texts, because either screen may have sent the request.
        /// </summary>
        void HandleAuthResult(AuthResult response)
        {
            if (!response.Success)
            {
                loginMessage.text = response.ErrorMessage;
                registerMessage.text = response.ErrorMessage;
                return;
            }

            // The token is kept both locally and on apiClient before the event stream is opened.
            authToken = response.Auth.token;
            currentUserId = response.Auth.user.id;
            currentUsername = response.Auth.user.username;
            ApplyUnitTemplates(response.Auth.unitTemplates);
            apiClient.AuthToken = authToken;
            OpenEventStream();

            // Reconnection needs location "battle", a battle object and revealed books. If the
            // books are not yet revealed, location "battle" matches neither branch and the player
            // lands on the main menu.
            bool reconnectingBattle = response.Auth.state != null
                && response.Auth.state.location == "battle"
                && response.Auth.battle != null
                && BattleBooksAreRevealed(response.Auth.battle);

            if (reconnectingBattle)
                EnterBattle(response.Auth.battle, "Reconnected to battle.");
            else if (response.Auth.state != null && response.Auth.state.location == "room")
                EnterRoom();
            else
                ShowMainMenu();

            // The changelog is shown after navigation, and only when it has a non-empty version.
            if (response.Auth.pendingChangelog != null && !string.IsNullOrEmpty(response.Auth.pendingChangelog.version))
                ShowPendingChangelog(response.Auth.pendingChangelog);
        }

        /// <summary>
        /// Clears every per-battle selection and armed flag. The value -1 marks no move source cell
        /// and no spell slot. The room panel is then shown and its player list is requested.
        /// </summary>
        void EnterRoom()
        {
            StopReplayPlayback();
            currentBattle = null;
            currentBattleState = null;
            selectedUserId = null;
            summonArmed = false;
            attackArmed = false;
            skillCastPending = false;
            armedSkillCode = null;
            moveSourceCellIndex = -1;
            selectedSpellSlot = -1;
            ClearBattleUnits();
            HideBattleTransientUi();
            SetBattleRoleButtonsInteractable(false);
            if (roomTitle != null) roomTitle.text = $"Room - {currentUsername}";
            ShowOnly(roomPanel);
            LoadRoomUsers();

            // Do not load the 3D battle scene while players are waiting in the
            // room. It is loaded only by EnterBattle() when battle actually starts.
            if (authoredBattleView != null && battleSceneUnloadRoutine == null)
                battleSceneUnloadRoutine = StartCoroutine(UnloadStaticBattleScene());
        }

        IEnumerator UnloadStaticBattleScene()
        {
            // Detach references to the old battle view before unloading.
            BattleView oldBattleView = authoredBattleView;
            // Bindings are cleared before the unload, and the routine handle is reset only after
            // it completes. LoadBattleSceneAndEnter waits on that handle, so it never loads while
            // the unload is still in progress.
            ClearBattleViewBindings(oldBattleView);
            yield return sceneRouter.UnloadBattle();
            battleSceneUnloadRoutine = null;
        }

        void EnterRoomFromMenu()
        {
            if (mainMenuMessage != null) mainMenuMessage.text = "Entering fighting room...";
            // The room is entered locally only after the server accepts. On failure the player
            // stays on the menu with the error shown.
            StartCoroutine(apiClient.EnterRoom(response =>
            {
                if (!response.Success)
                {
                    if (mainMenuMessage != null) mainMenuMessage.text = response.ErrorMessage;
                    return;
                }
                EnterRoom();
            }));
        }

        void ReturnToMainMenuFromRoom()
        {
            if (roomMessage != null) roomMessage.text = "Returning to main menu...";
            // The selection and player rows are cleared only once the server confirms the leave. A
            // failed leave keeps the room as it was.
            StartCoroutine(apiClient.LeaveRoom(response =>
            {
                if (!response.Success)
                {
                    if (roomMessage != null) roomMessage.text = response.ErrorMessage;
                    return;
                }

                selectedUserId = null;
                ClearUserRows();
                ShowMainMenu();
            }));
        }

        void LoadRoomUsers()
        {
            if (roomMessage != null) roomMessage.text = "Loading players...";
            StartCoroutine(apiClient.GetRoomUsers(response =>
            {
                // The response is dropped if the room panel was closed while the request was in
                // flight. Otherwise it could overwrite another screen's state.
                if (roomPanel == null || !roomPanel.activeInHierarchy) return;
                if (!response.Success)
                {
                    if (roomMessage != null) roomMessage.text = response.ErrorMessage;
                    return;
                }

                // Rows are rebuilt from scratch on each load. A missing lobby or user list leaves
                // the list empty and reports 0 players online.
                ClearUserRows();
                if (response.Lobby?.users != null)
                {
                    foreach (ConnectedUserDto user in response.Lobby.users)
                    {
                        AddOrUpdateUserRow(user);
                    }
                }
                if (roomMessage != null) roomMessage.text = (response.Lobby?.onlinePlayerCount ?? 0) + " player(s) online";
            }));
        }

        /// <summary>
        /// Requires a selected opponent. Both role buttons are disabled while the request is
        /// pending, to prevent duplicate challenges.
        /// </summary>
        void StartBattle(bool asDefender)
        {
            if (string.IsNullOrEmpty(selectedUserId))
            {
                if (roomMessage != null) roomMessage.text = "Select a player first.";
                return;
            }

            if (roomMessage != null) roomMessage.text = asDefender ? "Starting battle as defender..." : "Starting battle as attacker...";
            SetBattleRoleButtonsInteractable(false);
            StartCoroutine(apiClient.StartBattle(selectedUserId, asDefender, response =>
            {
                // A reply that arrives after the room panel closed is ignored, so it cannot pull
                // the player into a battle from another screen.
                if (roomPanel == null || !roomPanel.activeInHierarchy)
                    return;
                if (!response.Success)
                {
                    if (roomMessage != null) roomMessage.text = response.ErrorMessage;
                    // On failure the buttons are re-enabled only if an opponent is still selected.
                    SetBattleRoleButtonsInteractable(!string.IsNullOrEmpty(selectedUserId));
                    return;
                }

                EnterBattle(response.Battle, "Choose a book.");
            }));
        }

        /// <summary>
        /// If the battle panel already exists, the battle is applied at once. Otherwise it is
        /// stored as pending and a single scene load is started. A later call during that load
        /// replaces the pending battle, so the newest one is applied.
        /// </summary>
        void EnterBattle(BattleDto battle, string message)
        {
            if (battle == null)
            {
                if (roomMessage != null) roomMessage.text = "Server returned an invalid battle.";
                return;
            }
            pendingBattle = battle;
            pendingBattleMessage = message;
            if (battlePanel != null)
            {
                pendingBattle = null;
                pendingBattleMessage = null;
                ApplyBattle(battle, message);
                return;
            }
            if (battleSceneLoadRoutine == null) battleSceneLoadRoutine = StartCoroutine(LoadBattleSceneAndEnter());
        }

        IEnumerator LoadBattleSceneAndEnter()
        {
            // Waits for any running unload first, so loading the battle scene does not overlap
            // with unloading it.
            if (battleSceneUnloadRoutine != null) yield return battleSceneUnloadRoutine;
            yield return sceneRouter.EnsureBattleLoaded();
            // An authored BattleView is used only when it reports itself configured. Otherwise the
            // runtime panel is built, so battlePanel exists either way.
            BattleView battleView = UnityEngine.Object.FindAnyObjectByType<BattleView>();
            if (battleView != null && battleView.IsConfigured)
            {
                BindBattleView(battleView);
            }
            else
            {
                Debug.LogWarning("BattleView is missing or incomplete; using the runtime battle UI fallback.");
                BuildBattlePanel();
            }
            battleSceneLoadRoutine = null;
            // The pending fields are read after the load and cleared before applying. A battle
            // stored while the scene was loading is therefore the one applied, and it is applied
            // once.
            BattleDto battle = pendingBattle;
            string message = pendingBattleMessage;
            pendingBattle = null; pendingBattleMessage = null;
            if (battle != null && battlePanel != null) ApplyBattle(battle, message);
        }

        /// <summary>
        /// Resets the per-battle state, the timers and the log for the incoming battle. If books
        /// are not yet revealed, it shows the book-choice overlay with no units and returns.
        /// Otherwise it renders every unit, logs the opened books and applies the battle state.
        /// </summary>
        void ApplyBattle(BattleDto battle, string message)
        {
            if (battle == null)
            {
                if (roomMessage != null) roomMessage.text = "Server returned an invalid battle.";
                return;
            }

            currentBattle = battle;
            battleStartedAt = ParseDateTime(battle.createdAt);
            UpdateBattleTimeline();
            if (battleLeftName != null) battleLeftName.text = battle.player1.username;
            if (battleRightName != null) battleRightName.text = battle.player2.username;
            if (leftBattleGrid != null) leftBattleGrid.IsOwnSide = battle.player1.id == currentUserId;
            if (rightBattleGrid != null) rightBattleGrid.IsOwnSide = battle.player2.id == currentUserId;
            currentBattleState = battle.state;
            battleResultNotBefore = 0f;
            timeoutPassSent = false; attackArmed = false; skillCastPending = false; armedSkillCode = null;
            moveSourceCellIndex = -1;
            // The status message is hidden in replay mode but still receives the text.
            if (battleMessage != null) { battleMessage.gameObject.SetActive(!replayMode); battleMessage.text = message; }
            HideSpellbookOverlay();
            HideBattleResult();
            ClearBattleUnits();
            ClearCombatLog();

            if (!BattleBooksAreRevealed(battle))
            {
                AppendCombatLog("Battle started.");
                ShowOnly(battlePanel);
                ShowBattleBookChoiceOverlay();
                return;
            }

            HideBattleBookChoiceOverlay();
            if (battle.units != null)
            {
                foreach (BattleUnitDto unit in battle.units) RenderBattleUnit(unit, false);
            }
            AppendCombatLog("Battle started.");
            AppendOpenedBookLogs(battle);
            ApplyBattleState(currentBattleState);
            ShowOnly(battlePanel);
            UpdateReplayHud();
        }

        void StartReplayPlayback(ReplaySummaryDto summary, ReplayPayloadDto replay)
        {
            // Playback needs a summary and a replay in a supported format with at least one frame.
            // If any of these is missing, the message is shown and nothing is reset.
            if (summary == null || replay == null || !ReplayStatisticsAnalyzer.SupportsFormat(replay.formatVersion) || replay.frames == null || replay.frames.Length == 0)
            {
                if (replayMessage != null) replayMessage.text = "Replay format is not supported.";
                return;
            }
            // Any earlier replay is stopped before the shared counters are reset, so two playback
            // routines never drive the same state.
            StopReplayPlayback();
            replayMode = true;
            currentReplaySummary = summary;
            currentReplay = replay;
            replayPaused = false;
            replayCinematic = false;
            replayFrameIndex = 0;
            replayPlaybackSpeedIndex = 0;
            replayElapsedMs = 0;
            replayTurnStartedOffsetMs = 0;
            replayPlaybackClockMs = 0f;
            replayCinematicAccumulatorMs = 0f;
            replayUnitState.Clear();
            UpdateReplayHud();
            replayPlaybackRoutine = StartCoroutine(ReplayPlaybackRoutine());
        }

        /// <summary>
        /// Builds a battle from the first frame and enters it the same way as a live battle. It
        /// then advances frames each update until replayMode turns off or currentReplay becomes
        /// null.
        /// </summary>
        IEnumerator ReplayPlaybackRoutine()
        {
            ReplayFrameDto initialFrame = currentReplay.frames[0];
            // The first frame's unit changes fill replayUnitState, and the battle's units are
            // clones taken from it.
            ApplyReplayUnitChanges(initialFrame.changedUnits);
            BattleStateDto state = ToBattleState(initialFrame.state, 0);
            var battle = new BattleDto
            {
                id = currentReplaySummary.battleId,
                player1 = currentReplaySummary.player1,
                player2 = currentReplaySummary.player2,
                createdAt = currentReplaySummary.startedAt,
                units = replayUnitState.Values.Select(CloneBattleUnit).ToArray(),
                state = state,
                bookChoices = new[] {
                    new BattleBookChoiceDto { accountId = currentReplaySummary.player1.id },
                    new BattleBookChoiceDto { accountId = currentReplaySummary.player2.id }
                }
            };
            // Clearing currentBattle makes the wait below depend on EnterBattle applying this
            // replay's battle. A leftover battle with the same id cannot satisfy it.
            currentBattle = null;
            EnterBattle(battle, "Replay");
            // Waits, possibly across a scene load, until the replay battle is current and the
            // panel is active. It also stops waiting if the replay is stopped meanwhile.
            while (replayMode && (currentBattle == null || !SameId(currentBattle.id, currentReplaySummary.battleId) || battlePanel == null || !battlePanel.activeInHierarchy))
                yield return null;
            if (!replayMode) { replayPlaybackRoutine = null; yield break; }
            if (actionBar != null) actionBar.SetActive(false);
            replayFrameIndex = 0;
            // The first frame's offset is clamped into 0 to durationMs, and the clock starts from
            // there.
            replayElapsedMs = Mathf.Clamp(initialFrame.offsetMs, 0, currentReplay.durationMs);
            replayPlaybackClockMs = replayElapsedMs;
            if (replayHud != null) { replayHud.SetActive(true); replayHud.transform.SetAsLastSibling(); }
            UpdateReplayHud();
            while (replayMode && currentReplay != null)
            {
                // While paused or on the last frame the loop keeps running without advancing.
                // Unpausing, or a move to an earlier frame, lets playback continue.
                if (replayPaused || replayFrameIndex >= currentReplay.frames.Length - 1) { yield return null; continue; }
                // The speed index is clamped so an out-of-range value still selects the slowest or
                // fastest speed.
                float speed = ReplayPlaybackSpeeds[Mathf.Clamp(replayPlaybackSpeedIndex, 0, ReplayPlaybackSpeeds.Length - 1)];
                // Cinematic mode ignores the recorded offsets. It steps one frame each time
                // ReplayCinematicFrameDelayMs of speed-scaled real time builds up, at most one
                // frame per update. Any time left over carries into the next step.
                if (replayCinematic)
                {
                    replayCinematicAccumulatorMs += Time.unscaledDeltaTime * 1000f * speed;
                    float frameDelay = ReplayCinematicFrameDelayMs;
                    if (replayCinematicAccumulatorMs >= frameDelay)
                    {
                        replayCinematicAccumulatorMs -= frameDelay;
                        ApplyReplayFrameAtIndex(replayFrameIndex + 1, synchronizeClock: true);
                    }
                }
                else
                {
                    // Uses unscaled time, so Time.timeScale does not affect the replay. At speed
                    // 2, a 16 ms update advances the clock 32 ms, capped at durationMs.
                    replayPlaybackClockMs = Mathf.Min(currentReplay.durationMs, replayPlaybackClockMs + Time.unscaledDeltaTime * 1000f * speed);
                    replayElapsedMs = Mathf.FloorToInt(replayPlaybackClockMs);
                    // This applies every frame whose offset the clock has reached, keeping the
                    // running clock rather than resetting it to each frame's offset, so a large
                    // time step or a high speed catches up in one update instead of lagging behind.
                    while (replayFrameIndex < currentReplay.frames.Length - 1 && currentReplay.frames[replayFrameIndex + 1].offsetMs <= replayPlaybackClockMs)
                        ApplyReplayFrameAtIndex(replayFrameIndex + 1, synchronizeClock: false);
                }
                UpdateReplayHud();
                yield return null;
            }
            // Clearing the handle on exit lets a later StopReplayPlayback or StartReplayPlayback
            // see that no routine is running.
            replayPlaybackRoutine = null;
        }
    }
}
