/*
 * Builds and updates the client's UI screens: the options sub-views, account and login screens,
 * main menu, replay list, book setup and constructor, fighting room with chat, and the battle
 * screen with its replay controls. Each Build method creates one screen from shared helpers such
 * as CreateScreenPanel, CreatePanel, CreateButton and SetRect, then keeps the widgets it needs
 * later in fields. Options views show or hide GameObject groups and read and write the replay
 * cache limit through ApiClient. Some steps must run in order: roomPanel and battlePanel must be
 * assigned before their child builders run, and the forgot-password entry point needs the login
 * panel and its register button to exist first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.Rendering;

namespace ProjectMomentum.Client
{
    public sealed partial class ProjectMomentumApp : MonoBehaviour
    {
        /// <summary>
        /// Switches the options screen to the game sub-view: it hides the category picker and both
        /// video groups, then refreshes the replay cache field and usage text so they show
        /// ApiClient's current values each time the view opens.
        /// </summary>
        private void ShowGameOptions()
        {
            SetOptionsTitle("Game settings");
            SetOptionsGroupVisible(optionsCategoryGroup, false);
            SetOptionsGroupVisible(gameOptionsGroup, true);
            SetOptionsGroupVisible(desktopVideoOptionsGroup, false);
            SetOptionsGroupVisible(mobileVideoOptionsGroup, false);
            UpdateReplayCacheSetting();
        }

        /// <summary>
        /// Only one video group is shown, chosen by Application.isMobilePlatform, so desktop and
        /// mobile settings never appear together. The category and game groups are hidden, and the
        /// replay cache text is not refreshed because it is not visible here.
        /// </summary>
        private void ShowVideoOptions()
        {
            SetOptionsTitle("Video options");
            SetOptionsGroupVisible(optionsCategoryGroup, false);
            SetOptionsGroupVisible(gameOptionsGroup, false);
            SetOptionsGroupVisible(desktopVideoOptionsGroup, !Application.isMobilePlatform);
            SetOptionsGroupVisible(mobileVideoOptionsGroup, Application.isMobilePlatform);
        }

        /// <summary>
        /// Uppercases the title with invariant culture, so the heading's casing does not change
        /// with the device locale (for example, Turkish dotted and dotless i). A missing title Text
        /// is skipped quietly.
        /// </summary>
        private void SetOptionsTitle(string title)
        {
            if (optionsTitle != null)
            {
                optionsTitle.text = title.ToUpperInvariant();
            }
        }

        /// <summary>
        /// Null-tolerant SetActive. An options group that was never assigned is ignored instead of
        /// throwing, so every options view can toggle all four groups without checking each one.
        /// </summary>
        private static void SetOptionsGroupVisible(GameObject group, bool visible)
        {
            if (group != null)
            {
                group.SetActive(visible);
            }
        }

        /// <summary>
        /// Input that does not parse as an int, such as "abc" or an empty string, leaves the limit
        /// unchanged. Either way the refresh below rewrites the field from ApiClient, so bad text
        /// is replaced by the stored limit. Parsed values, including zero or negatives, go to
        /// ApiClient as they are, and the field then shows whatever limit ApiClient holds
        /// afterwards.
        /// </summary>
        private void ApplyReplayCacheSize(string value)
        {
            if (int.TryParse(value, out var limitMb))
            {
                ApiClient.SetReplayCacheLimitMb(limitMb);
            }

            UpdateReplayCacheSetting();
        }

        /// <summary>
        /// Copies ApiClient's limit and current usage into the options widgets. Both widgets may be
        /// missing, and each is updated on its own.
        /// </summary>
        private void UpdateReplayCacheSetting()
        {
            if (replayCacheSizeInput != null)
            {
                // SetTextWithoutNotify changes the text without raising the field's change events,
                // so this refresh does not re-trigger listeners attached to the input.
                replayCacheSizeInput.SetTextWithoutNotify(ApiClient.ReplayCacheLimitMb.ToString());
            }

            if (replayCacheUsageText != null)
            {
                replayCacheUsageText.text = "CURRENTLY STORED: " + FormatStorageSize(ApiClient.ReplayCacheUsageBytes);
            }
        }

        /// <summary>
        /// Turns a byte count into a label with 1024-based units, checking from the largest unit
        /// down. Format "0.##" keeps at most two decimals and drops trailing zeros. So 1,572,864
        /// bytes gives "1.5 MB", 1536 gives "1.5 KB", exactly 2 GiB gives "2 GB", and 1023 stays
        /// "1023 B". ToString follows the current culture, so the decimal separator can be a comma.
        /// </summary>
        private static string FormatStorageSize(long bytes)
        {
            // The thresholds are long products, so the comparisons do no int arithmetic. The
            // division is done in float, which is precise enough for two decimals at these sizes.
            if (bytes >= 1024L * 1024L * 1024L)
            {
                return (bytes / (1024f * 1024f * 1024f)).ToString("0.##") + " GB";
            }

            if (bytes >= 1024L * 1024L)
            {
                return (bytes / (1024f * 1024f)).ToString("0.##") + " MB";
            }

            if (bytes >= 1024L)
            {
                return (bytes / 1024f).ToString("0.##") + " KB";
            }

            return bytes + " B";
        }

        /// <summary>
        /// Lays out the registration form top to bottom at fixed y offsets spaced 86 apart, then
        /// the submit and back buttons and a message line. The submit button is stored in a field
        /// so other code can reach it, while the back button is not kept.
        /// </summary>
        private void BuildRegisterPanel()
        {
            registerPanel = CreateCenteredPanel("Register", 520, 680);
            CreateHeading(registerPanel.transform, "Create Account", -40);
            registerUsernameInput = CreateLabeledInput(registerPanel.transform, "Username", string.Empty, -108, false);
            registerEmailInput = CreateLabeledInput(registerPanel.transform, "Email", string.Empty, -194, false);
            registerPasswordInput = CreateLabeledInput(registerPanel.transform, "Account password", string.Empty, -280, true);
            // Uses the CreateLabeledInput overload that also takes placeholder text, which shows
            // "6-digit email code" inside the empty field.
            verificationCodeInput = CreateLabeledInput(registerPanel.transform, "Email verification code", "6-digit email code", string.Empty, -366, true);
            registerSubmitButton = CreateButton(registerPanel.transform, "Register", -466, 360, Register);
            CreateButton(registerPanel.transform, "Back to Login", -530, 360, ShowLogin);
            registerMessage = CreateMessage(registerPanel.transform, -604);
        }

        /// <summary>
        /// Same layout as the register panel. The two action buttons share one row at y -466,
        /// placed at opposite offsets of -95 and 95 with width 170, so together they cover roughly
        /// the 360-unit width of the full buttons below.
        /// </summary>
        private void BuildPasswordResetPanel()
        {
            passwordResetPanel = CreateCenteredPanel("Password Reset", 520, 680);
            CreateHeading(passwordResetPanel.transform, "Reset Password", -40);
            passwordResetEmailInput = CreateLabeledInput(passwordResetPanel.transform, "Email", string.Empty, -108, false);
            passwordResetCodeInput = CreateLabeledInput(passwordResetPanel.transform, "Reset code", "6-digit email code", string.Empty, -194, false);
            passwordResetNewPasswordInput = CreateLabeledInput(passwordResetPanel.transform, "New password", string.Empty, -280, true);
            passwordResetConfirmPasswordInput = CreateLabeledInput(passwordResetPanel.transform, "Confirm new password", string.Empty, -366, true);
            CreateButton(passwordResetPanel.transform, "Send code", -466, 170, RequestPasswordReset, -95);
            CreateButton(passwordResetPanel.transform, "Reset password", -466, 170, ResetPassword, 95);
            CreateButton(passwordResetPanel.transform, "Back to Login", -530, 360, ShowLogin);
            passwordResetMessage = CreateMessage(passwordResetPanel.transform, -604);
        }

        /// <summary>
        /// Adds a "Forgot password" button to an existing login panel by splitting the register
        /// button's row in two. It returns early if the login panel or register button has not been
        /// built, or if forgotPasswordButton already exists. That last check stops repeated calls
        /// from shifting the register button again or adding duplicate buttons.
        /// </summary>
        private void ConfigureForgotPasswordEntryPoint()
        {
            if (loginPanel == null || loginRegisterButton == null || forgotPasswordButton != null)
            {
                return;
            }

            var rect = loginRegisterButton.GetComponent<RectTransform>();
            // Reuses the register button's current y so the two buttons stay on the same row
            // wherever the login layout placed it. The register button is resized to 170 by 50 on
            // the left half, and the new button takes the right half.
            var y = rect.anchoredPosition.y;
            SetRect(rect, -95, y, 170, 50);
            forgotPasswordButton = CreateButton(loginPanel.transform, "Forgot password", y, 170, ShowForgotPassword, 95);
        }

        /// <summary>
        /// Menu buttons are stacked 58 units apart from y -144. The Options button passes
        /// mainMenuPanel to ShowOptions, as the room and battle screens pass their own panels.
        /// </summary>
        private void BuildMainMenuPanel()
        {
            mainMenuPanel = CreateCenteredPanel("Main Menu", 520, 520);
            mainMenuTitle = CreateHeading(mainMenuPanel.transform, "Main Menu", -54);
            CreateButton(mainMenuPanel.transform, "Book setup", -144, 360, ShowBookSetup);
            CreateButton(mainMenuPanel.transform, "Fighting room", -202, 360, EnterRoomFromMenu);
            CreateButton(mainMenuPanel.transform, "Replays", -260, 360, ShowReplays);
            CreateButton(mainMenuPanel.transform, "Options", -318, 360, () => ShowOptions(mainMenuPanel));
            CreateButton(mainMenuPanel.transform, "Log out", -376, 360, Logout);
            mainMenuMessage = CreateMessage(mainMenuPanel.transform, -444);
        }

        /// <summary>
        /// The early return makes this builder safe to call more than once: later calls keep the
        /// existing panel and its replayContent instead of building a second list. The panel is
        /// left inactive at the end, so building it does not show it.
        /// </summary>
        private void BuildReplayPanel()
        {
            if (replayPanel != null) { return; }

            replayPanel = CreateScreenPanel("Replays");
            CreateHeading(replayPanel.transform, "Replays", -44);
            var shell = CreatePanel("Replay List Shell", replayPanel.transform, GothicPanelInset);
            AddGothicFrame(shell, false);
            SetRect(shell.GetComponent<RectTransform>(), 0, -330, 820, 480);

            var viewport = new GameObject("Viewport");
            viewport.transform.SetParent(shell.transform, false);
            // Mask needs a Graphic to define its clipping area. The image is almost fully
            // transparent and showMaskGraphic is false, so it clips rows to the inset area without
            // drawing anything.
            viewport.AddComponent<Image>().color = new Color(0, 0, 0, 0.01f);
            viewport.AddComponent<Mask>().showMaskGraphic = false;
            var viewportRect = viewport.GetComponent<RectTransform>();
            Stretch(viewportRect, 22, 22, 22, 22);

            // replayContent is anchored across the top edge with a top pivot, so its height grows
            // downward from the top of the viewport. It starts 430 tall, which the ScrollRect
            // below scrolls within.
            replayContent = new GameObject("Replay Rows").AddComponent<RectTransform>();
            replayContent.transform.SetParent(viewport.transform, false);
            replayContent.anchorMin = new Vector2(0, 1);
            replayContent.anchorMax = new Vector2(1, 1);
            replayContent.pivot = new Vector2(0.5f, 1);
            replayContent.anchoredPosition = Vector2.zero;
            replayContent.sizeDelta = new Vector2(0, 430);

            var scroll = shell.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement stops the list at its ends with no elastic overshoot. Scrolling is
            // vertical only.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 32f;
            scroll.viewport = viewportRect;
            scroll.content = replayContent;

            CreateButton(replayPanel.transform, "Back", -642, 230, ShowMainMenu, -135);
            CreateButton(replayPanel.transform, "Refresh", -642, 230, LoadReplays, 135);
            replayMessage = CreateMessage(replayPanel.transform, -686);
            replayPanel.SetActive(false);
        }

        /// <summary>
        /// The slot area is a stretched RectTransform inside a framed shell, with uneven margins
        /// (42 at the top, 36 at the bottom). It has no ScrollRect, unlike the replay and user
        /// lists, so slot content must fit in the shell.
        /// </summary>
        private void BuildBookSetupPanel()
        {
            bookSetupPanel = CreateScreenPanel("Book Setup");
            CreateHeading(bookSetupPanel.transform, "Book Setup", -44);

            var shell = CreatePanel("Book Slots Shell", bookSetupPanel.transform, GothicPanelInset);
            AddGothicFrame(shell, false);
            SetRect(shell.GetComponent<RectTransform>(), 0, -280, 760, 330);

            bookSlotsContent = new GameObject("Book Slots Content").AddComponent<RectTransform>();
            bookSlotsContent.transform.SetParent(shell.transform, false);
            Stretch(bookSlotsContent, 28, 42, 28, 36);

            CreateButton(bookSetupPanel.transform, "Back", -620, 260, ShowMainMenu, -150);
            CreateButton(bookSetupPanel.transform, "Refresh", -620, 260, LoadBooksForSetup, 150);
            bookSetupMessage = CreateMessage(bookSetupPanel.transform, -670);
        }

        /// <summary>
        /// Same structure as the book setup screen with a larger shell. bookConstructorTitle is
        /// kept so the heading can be changed later. Back returns to book setup, not the main menu.
        /// </summary>
        private void BuildBookConstructorPanel()
        {
            bookConstructorPanel = CreateScreenPanel("Book Constructor");
            bookConstructorTitle = CreateHeading(bookConstructorPanel.transform, "Book Constructor", -44);

            var shell = CreatePanel("Book Constructor Shell", bookConstructorPanel.transform, GothicPanelInset);
            AddGothicFrame(shell, false);
            SetRect(shell.GetComponent<RectTransform>(), 0, -335, 900, 470);

            bookConstructorContent = new GameObject("Book Constructor Content").AddComponent<RectTransform>();
            bookConstructorContent.transform.SetParent(shell.transform, false);
            Stretch(bookConstructorContent, 24, 40, 24, 40);

            CreateButton(bookConstructorPanel.transform, "Back", -644, 250, ShowBookSetup, -155);
            CreateButton(bookConstructorPanel.transform, "Save", -644, 250, SaveEditingBook, 155);
            bookConstructorMessage = CreateMessage(bookConstructorPanel.transform, -690);
        }

        /// <summary>
        /// Builds the fighting room: a scrollable player list on the right, the chat window on the
        /// left, and the role, options and exit buttons. BuildChatWindow reads roomPanel, so
        /// roomPanel must be assigned before that call.
        /// </summary>
        private void BuildRoomPanel()
        {
            roomPanel = CreateScreenPanel("Room");
            roomTitle = CreateHeading(roomPanel.transform, "Room", -40);

            var userPanel = CreatePanel("User List Shell", roomPanel.transform, GothicPanelInset);
            AddGothicFrame(userPanel, false);
            SetRect(userPanel.GetComponent<RectTransform>(), 220, -275, 660, 360);
            var listLabel = CreateText(userPanel.transform, "Connected players", 18, TextAnchor.MiddleLeft, Color.white);
            SetRect(listLabel.rectTransform, 0, -28, 600, 34);

            var userViewport = new GameObject("Users Viewport").AddComponent<RectTransform>();
            userViewport.transform.SetParent(userPanel.transform, false);
            Stretch(userViewport, 24, 62, 24, 24);
            // RectMask2D clips by rectangle and needs no Graphic, unlike the Image plus Mask pair
            // used in the replay list and chat.
            userViewport.gameObject.AddComponent<RectMask2D>();

            usersContent = new GameObject("Users Content").AddComponent<RectTransform>();
            usersContent.transform.SetParent(userViewport, false);
            usersContent.anchorMin = new Vector2(0, 1);
            usersContent.anchorMax = new Vector2(1, 1);
            usersContent.pivot = new Vector2(0.5f, 1);
            usersContent.anchoredPosition = Vector2.zero;
            usersContent.sizeDelta = new Vector2(0, 274);

            usersScroll = userPanel.AddComponent<ScrollRect>();
            usersScroll.viewport = userViewport;
            usersScroll.content = usersContent;
            usersScroll.horizontal = false;
            usersScroll.vertical = true;
            usersScroll.movementType = ScrollRect.MovementType.Clamped;
            usersScroll.scrollSensitivity = 48f;
            BuildChatWindow();

            // StartBattle gets false for Attack and true for Defend. Both buttons are made
            // non-interactable right after creation, so a battle cannot start until other code
            // enables them through SetBattleRoleButtonsInteractable.
            attackButton = CreateButton(roomPanel.transform, "Attack", -500, 160, () => StartBattle(false), 330);
            defendButton = CreateButton(roomPanel.transform, "Defend", -500, 160, () => StartBattle(true), 510);
            SetBattleRoleButtonsInteractable(false);
            CreateButton(roomPanel.transform, "Options", -560, 140, () => ShowOptions(roomPanel), 350);
            CreateButton(roomPanel.transform, "Quit game", -560, 140, QuitGame, 505);
            CreateButton(roomPanel.transform, "Main menu", -640, 140, ReturnToMainMenuFromRoom, 505);
            roomMessage = CreateMessage(roomPanel.transform, -705);
        }

        /// <summary>
        /// Builds the chat box inside roomPanel, which must already be set. The message Text is
        /// itself the scroll content, with a custom scrollbar at its right edge and a single-line
        /// input and Send button under it.
        /// </summary>
        private void BuildChatWindow()
        {
            var shell = CreatePanel("Chat Shell", roomPanel.transform, GothicPanelInset);
            AddGothicFrame(shell, false);
            SetRect(shell.GetComponent<RectTransform>(), -463, -578, 330, 260);
            var chatLabel = CreateText(shell.transform, "Room chat", 16, TextAnchor.MiddleLeft, Color.white);
            SetRect(chatLabel.rectTransform, 0, -24, 290, 28);

            var viewport = new GameObject("Chat Viewport");
            viewport.transform.SetParent(shell.transform, false);
            viewport.AddComponent<Image>().color = new Color(0, 0, 0, 0.01f);
            viewport.AddComponent<Mask>().showMaskGraphic = false;
            var viewportRect = viewport.GetComponent<RectTransform>();
            SetRect(viewportRect, 0, -118, 290, 140);

            // chatText wraps horizontally and overflows vertically, so long messages make it
            // taller instead of cutting it off. The ContentSizeFitter below sets its height to the
            // preferred height of the text, which gives the ScrollRect a content rect that grows
            // as messages arrive.
            chatText = CreateText(viewport.transform, string.Empty, 13, TextAnchor.UpperLeft, new Color(0.86f, 0.9f, 1f, 1f));
            chatText.horizontalOverflow = HorizontalWrapMode.Wrap;
            chatText.verticalOverflow = VerticalWrapMode.Overflow;
            var contentRect = chatText.rectTransform;
            contentRect.anchorMin = new Vector2(0, 1);
            contentRect.anchorMax = new Vector2(1, 1);
            contentRect.pivot = new Vector2(0.5f, 1);
            contentRect.anchoredPosition = Vector2.zero;
            // A width delta of -14 makes the text 14 units narrower than the viewport, so wrapped
            // lines keep clear of the 10-unit scrollbar placed on the right edge.
            contentRect.sizeDelta = new Vector2(-14, 0);
            chatText.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            chatScroll = viewport.AddComponent<ScrollRect>();
            chatScroll.horizontal = false;
            chatScroll.vertical = true;
            chatScroll.movementType = ScrollRect.MovementType.Clamped;
            chatScroll.scrollSensitivity = 24f;
            chatScroll.viewport = viewportRect;
            chatScroll.content = contentRect;
            var scrollbarObject = new GameObject("Chat Scrollbar");
            scrollbarObject.transform.SetParent(viewport.transform, false);
            var track = scrollbarObject.AddComponent<Image>();
            track.color = new Color(0.12f, 0.14f, 0.19f, 0.9f);
            var trackRect = scrollbarObject.GetComponent<RectTransform>();
            // The track is anchored to the viewport's right edge over its full height, 10 units
            // wide with a 2-unit gap at the top and bottom.
            trackRect.anchorMin = new Vector2(1, 0);
            trackRect.anchorMax = new Vector2(1, 1);
            trackRect.pivot = new Vector2(1, 0.5f);
            trackRect.offsetMin = new Vector2(-10, 2);
            trackRect.offsetMax = new Vector2(0, -2);
            var handle = new GameObject("Handle");
            handle.transform.SetParent(scrollbarObject.transform, false);
            var handleImage = handle.AddComponent<Image>();
            handleImage.color = GothicGold;
            Stretch(handle.GetComponent<RectTransform>(), 1, 1, 1, 1);
            var scrollbar = scrollbarObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = handle.GetComponent<RectTransform>();
            scrollbar.targetGraphic = handleImage;
            // BottomToTop matches the ScrollRect's vertical normalized position, where 0 is the
            // bottom, so the handle tracks the scroll position.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            chatScroll.verticalScrollbar = scrollbar;

            // The input is created at a temporary position, then SetRect below moves it to the
            // shell's bottom row (y -218) beside the Send button at x 110.
            chatInput = CreateInput(shell.transform, "Message", string.Empty, -260, false);
            chatInput.lineType = InputField.LineType.SingleLine;
            SetRect(chatInput.GetComponent<RectTransform>(), -48, -218, 200, 34);
            CreateButton(shell.transform, "Send", -218, 76, SendChat, 110);
        }

        /// <summary>
        /// Builds the battle screen in child order, and that order is the drawing order. Backdrop
        /// and veil go first so everything else draws on top, then names, resource bars, the turn
        /// queue, timers, grids and buttons. Overlays and the replay HUD come last. BuildReplayHud
        /// is called at the end because it needs battlePanel to exist.
        /// </summary>
        private void BuildBattlePanel()
        {
            battlePanel = CreateScreenPanel("Battle");
            CreateBattleBackdrop();
            battleLeftName = CreateText(battlePanel.transform, "Player A", 30, TextAnchor.MiddleCenter, Color.white);
            SetRect(battleLeftName.rectTransform, -510, -120, 220, 60);
            CreateResourceBar(false);
            battleRightName = CreateText(battlePanel.transform, "Player B", 30, TextAnchor.MiddleCenter, Color.white);
            SetRect(battleRightName.rectTransform, 510, -120, 220, 60);
            CreateResourceBar(true);
            queueContent = new GameObject("Queue Icons").AddComponent<RectTransform>();
            queueContent.transform.SetParent(battlePanel.transform, false);
            // The queue frame and queueContent get the same 650 by 108 rect at y -72. The frame
            // has raycastTarget off so it does not block pointer events on elements beneath it.
            var queueFrameObject = new GameObject("Queue Frame");
            queueFrameObject.transform.SetParent(battlePanel.transform, false);
            var queueFrame = queueFrameObject.AddComponent<Image>();
            queueFrame.sprite = queueFrameSprite;
            queueFrame.preserveAspect = true;
            queueFrame.color = Color.white;
            queueFrame.raycastTarget = false;
            SetRect(queueFrameObject.GetComponent<RectTransform>(), 0, -72, 650, 108);
            // Moves the frame to the third position among the panel's children. Siblings after
            // that index draw over it, which puts the frame early in the stack just above the
            // backdrop layers.
            queueFrameObject.transform.SetSiblingIndex(2);
            SetRect(queueContent, 0, -72, 650, 108);
            battleTurnLabel = CreateText(battlePanel.transform, "Your turn", 18, TextAnchor.MiddleCenter, new Color(0.86f, 0.9f, 1f, 1f));
            SetRect(battleTurnLabel.rectTransform, 0, -118, 180, 30);
            battleTimer = CreateText(battlePanel.transform, "60", 28, TextAnchor.MiddleCenter, new Color(1f, 0.84f, 0.38f, 1f));
            SetRect(battleTimer.rectTransform, 0, -152, 150, 50);
            battleRoundCounter = CreateText(battlePanel.transform, "ROUND --", 18, TextAnchor.MiddleLeft, GothicGold);
            battleRoundCounter.fontStyle = FontStyle.Bold;
            AddTextOutline(battleRoundCounter);
            // The round and elapsed-time counters are pinned to the top-left corner, 28 units
            // apart. The outline keeps the bold text readable over the backdrop.
            SetTopLeftRect(battleRoundCounter.rectTransform, 18, 18, 190, 28);
            battleElapsedTimeCounter = CreateText(battlePanel.transform, "TIME 00:00", 18, TextAnchor.MiddleLeft, GothicIvory);
            battleElapsedTimeCounter.fontStyle = FontStyle.Bold;
            AddTextOutline(battleElapsedTimeCounter);
            SetTopLeftRect(battleElapsedTimeCounter.rectTransform, 18, 46, 190, 28);
            // The two grids sit at different x offsets (-260 and 380) on the same row. The last
            // argument is false for the left grid and true for the right one.
            leftBattleGrid = CreateBattleGrid(battlePanel.transform, -260, -390, false);
            rightBattleGrid = CreateBattleGrid(battlePanel.transform, 380, -390, true);
            CreateButton(battlePanel.transform, "Quit", -42, 110, QuitBattle, 575);
            CreateButton(battlePanel.transform, "Options", -42, 140, () => ShowOptions(battlePanel), 440);
            BuildCombatLog();
            BuildActionBar();
            CreateSpellbookHud();
            BuildSpellbookOverlay();
            BuildBattleResultOverlay();
            BuildBattleBookChoiceOverlay();
            BuildUnitStatsPanel();
            BuildSkillTooltipPanel();
            ConfigureBattleResourceTooltips();
            battleMessage = CreateMessage(battlePanel.transform, -620);
            ConfigureBattleMessageLayout(battleMessage);
            BuildReplayHud();
        }

        /// <summary>
        /// Builds the replay controls as a strip along the bottom of the battle panel. It returns
        /// early without a battlePanel or when the HUD already exists, so it runs once per panel.
        /// The HUD starts hidden, and UpdateReplayHud runs right away so labels and state match the
        /// current replay before it is first shown.
        /// </summary>
        private void BuildReplayHud()
        {
            if (battlePanel == null || replayHud != null) { return; }

            replayHud = new GameObject("Replay HUD");
            replayHud.transform.SetParent(battlePanel.transform, false);
            // The HUD spans the full width at the bottom, 150 tall and raised 8 units. Child rows
            // are placed by offsets from that bottom edge.
            var hudRect = replayHud.AddComponent<RectTransform>();
            hudRect.anchorMin = new Vector2(0, 0);
            hudRect.anchorMax = new Vector2(1, 0);
            hudRect.pivot = new Vector2(0.5f, 0);
            hudRect.sizeDelta = new Vector2(0, 150);
            hudRect.anchoredPosition = new Vector2(0, 8);

            var buttonPanel = CreatePanel("Replay Navigation", replayHud.transform, new Color32(15, 12, 13, 244));
            AddGothicFrame(buttonPanel, false);
            var buttonPanelRect = buttonPanel.GetComponent<RectTransform>();
            buttonPanelRect.anchorMin = new Vector2(0, 0);
            buttonPanelRect.anchorMax = new Vector2(1, 0);
            buttonPanelRect.pivot = new Vector2(0.5f, 0);
            // The navigation bar stretches from 392 units in from the left to 16 units in from the
            // right, with a height of 62 from the HUD's bottom.
            buttonPanelRect.offsetMin = new Vector2(392, 0);
            buttonPanelRect.offsetMax = new Vector2(-16, 62);

            var navigationButtons = CreateReplayHudButtonRow(buttonPanel.transform, 10, 8);

            var playbackPanel = CreatePanel("Replay Playback", replayHud.transform, new Color32(15, 12, 13, 244));
            AddGothicFrame(playbackPanel, false);
            var playbackRect = playbackPanel.GetComponent<RectTransform>();
            playbackRect.anchorMin = new Vector2(1, 0);
            playbackRect.anchorMax = new Vector2(1, 0);
            playbackRect.pivot = new Vector2(1, 0);
            playbackRect.sizeDelta = new Vector2(320, 62);
            // The playback panel is pinned to the right edge, 320 by 62, at y 76, which puts it
            // just above the 62-tall navigation bar with a small gap.
            playbackRect.anchoredPosition = new Vector2(-16, 76);

            var playbackButtons = CreateReplayHudButtonRow(playbackPanel.transform, 10, 8);
            // Buttons are added only after both rows exist. The last argument is the
            // flexible-width weight in its row: the two playback buttons use 0.8 and 1.2, so
            // CINEMA takes more of the spare width than SPEED. The hotkey string is passed only to
            // the hover tooltip here.
            replayPreviousRoundButton = CreateReplayHudButton(navigationButtons, "|< ROUND", PreviousReplayRound, "Previous round", "Jump to the beginning of the previous recorded round and pause.", "Page Down", 1f);
            replayPreviousFrameButton = CreateReplayHudButton(navigationButtons, "< FRAME", PreviousReplayFrame, "Previous frame", "Step back by one recorded frame and pause.", "Left Arrow", 1f);
            replayPlayPauseButton = CreateReplayHudButton(navigationButtons, "PAUSE", ToggleReplayPlayback, "Play or pause", "Pause playback or resume it from the current frame.", "Space", 1f);
            replayNextFrameButton = CreateReplayHudButton(navigationButtons, "FRAME >", NextReplayFrame, "Next frame", "Advance by one recorded frame and pause.", "Right Arrow", 1f);
            replayNextRoundButton = CreateReplayHudButton(navigationButtons, "ROUND >|", NextReplayRound, "Next round", "Jump to the beginning of the next recorded round and pause.", "Page Up", 1f);
            replaySpeedButton = CreateReplayHudButton(playbackButtons, "SPEED 1x", IncreaseReplaySpeed, "Playback speed", "Cycle playback speed upward. Use the arrow keys to increase or decrease it.", "Up / Down", 0.8f);
            replayCinematicButton = CreateReplayHudButton(playbackButtons, "CINEMA OFF", ToggleReplayCinematic, "Cinematic mode", "Toggle evenly paced playback with an 800 ms delay between recorded frames at 1x speed.", "C", 1.2f);

            var statusPanel = CreatePanel("Replay Status", replayHud.transform, new Color32(24, 18, 15, 252));
            AddGothicFrame(statusPanel, false);
            var statusRect = statusPanel.GetComponent<RectTransform>();
            statusRect.anchorMin = new Vector2(0.5f, 0);
            statusRect.anchorMax = new Vector2(0.5f, 0);
            statusRect.pivot = new Vector2(0.5f, 0);
            statusRect.sizeDelta = new Vector2(390, 30);
            // The status box is centred horizontally at the same height as the playback panel. Its
            // text has raycastTarget off so it does not catch pointer events.
            statusRect.anchoredPosition = new Vector2(0, 76);
            replayHudStatusText = CreateText(statusPanel.transform, string.Empty, 15, TextAnchor.MiddleCenter, GothicIvory);
            replayHudStatusText.font = titleFont;
            replayHudStatusText.fontStyle = FontStyle.Bold;
            replayHudStatusText.raycastTarget = false;
            AddTextOutline(replayHudStatusText);
            Stretch(replayHudStatusText.rectTransform, 8, 2, 8, 2);

            replayHud.SetActive(false);
            UpdateReplayHud();
        }

        /// <summary>
        /// Creates a stretched row with an 8-unit top and bottom inset and a HorizontalLayoutGroup
        /// that controls and force-expands each child's width and height. In a 62-tall panel this
        /// leaves 46 for each button. The layout overrides the sizes the buttons were created with,
        /// and their widths come from LayoutElement settings.
        /// </summary>
        private RectTransform CreateReplayHudButtonRow(Transform parent, float horizontalInset, float spacing)
        {
            var content = new GameObject("Controls").AddComponent<RectTransform>();
            content.transform.SetParent(parent, false);
            Stretch(content, horizontalInset, 8, horizontalInset, 8);
            var layout = content.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = spacing;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = true;
            return content;
        }

        /// <summary>
        /// The 100 by 46 size passed here is only a starting value, since the parent row's layout
        /// resizes the button. The minimum width of 72 keeps labels usable when the row is narrow,
        /// and flexibleWidth shares out the extra width. The tooltip fields and HandleSkillHover
        /// reuse the skill tooltip path for replay buttons.
        /// </summary>
        private Button CreateReplayHudButton(Transform parent, string label, UnityAction action, string tooltipTitle, string tooltipDescription, string hotkey, float flexibleWidth = 1f)
        {
            var button = CreateChildButton(parent, label, 0, 0, 100, 46, action);
            var layout = button.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = 72f;
            layout.flexibleWidth = flexibleWidth;
            EnsureComponent<PressZoom>(button.gameObject);
            var hover = EnsureComponent<SkillHoverTarget>(button.gameObject);
            hover.TooltipTitle = tooltipTitle;
            hover.TooltipDescription = tooltipDescription;
            hover.Hotkey = hotkey;
            hover.HoverChanged = HandleSkillHover;
            return button;
        }

        /// <summary>
        /// Adds two full-screen, non-clickable layers as the first battle children: the background
        /// sprite, then a dark veil at alpha 104/255 (about 41%) that darkens the art so the grids
        /// stand out. Both have raycastTarget off, so clicks pass through to the controls above
        /// them.
        /// </summary>
        private void CreateBattleBackdrop()
        {
            var backdrop = new GameObject("Battle Backdrop");
            backdrop.transform.SetParent(battlePanel.transform, false);
            var image = backdrop.AddComponent<Image>();
            image.sprite = battleBackgroundSprite;
            image.color = Color.white;
            image.raycastTarget = false;
            Stretch(image.rectTransform);

            var veil = CreatePanel("Grid Contrast Veil", battlePanel.transform, new Color32(4, 3, 4, 104));
            veil.GetComponent<Image>().raycastTarget = false;
            Stretch(veil.GetComponent<RectTransform>());
        }
    }
}
