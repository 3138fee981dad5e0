/*
 * Creates one persistent application object that outlives scene loads, connects an API client to
 * the preferred server and then builds the whole client interface before showing the login screen.
 * Awake picks the server and loads theme and fonts, and the Start coroutine waits for the frontend
 * scene, runs BuildUi, applies the server URL and opens login. BuildUi binds authored scene views
 * when a complete FrontendView exists, falls back to a code-built canvas otherwise, then builds
 * every panel still missing. Update polls keyboard shortcuts and battle timers each frame, and the
 * many fields hold the UI references and session, battle and replay state shared by these methods.
 */
using ProjectMomentum.Client.GothicUI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
    public sealed partial class ProjectMomentumApp : MonoBehaviour
    {
        private const string LocalServerUrl = "http://localhost:5000";
        private const string ZurichServerUrl = "https://api.battle-server.example";
        private const string LastServerUrlPreference = "ProjectMomentum.LastServerUrl";
        private const string ServerSelectionPreference = "ProjectMomentum.UseLiveServer";
        private const string BookUpgradeAction = "upgrade_book";
        private const string StunBuffCode = "stun";
        private const string BrainRotBuffCode = "brain_rot";
        private const string CorpseOfferingHook = "consume_corpse_on_summon";
        /// <summary>
        /// One twelfth of a second, about 0.0833 s, which is twelve animation frames per second; at
        /// this rate 24 frames last exactly 2 seconds.
        /// </summary>
        private const float UnitAnimationFrameDuration = 1f / 12f;
        /// <summary>
        /// Kept in milliseconds as a float, the same unit and type as the float millisecond clocks
        /// replayPlaybackClockMs and replayCinematicAccumulatorMs declared below.
        /// </summary>
        private const float ReplayCinematicFrameDelayMs = 800f;

        private ApiClient apiClient;
        private ProjectMomentumSceneRouter sceneRouter;
        private GothicUiTheme gothicUiTheme;
        private Canvas canvas;
        private RectTransform safeAreaRoot;
        private Font uiFont;
        private Font titleFont;
        private GameObject loginPanel;
        private GameObject registerPanel;
        private GameObject optionsPanel;
        private Text optionsTitle;
        private GameObject optionsCategoryGroup;
        private GameObject gameOptionsGroup;
        private GameObject desktopVideoOptionsGroup;
        private GameObject mobileVideoOptionsGroup;
        private InputField replayCacheSizeInput;
        private Text replayCacheUsageText;
        private GameObject mainMenuPanel;
        private GameObject bookSetupPanel;
        private GameObject bookConstructorPanel;
        private GameObject roomPanel;
        private GameObject replayPanel;
        private GameObject battlePanel;
        private BattleView authoredBattleView;
        private RectTransform battleSafeAreaRoot;
        private Coroutine battleSceneLoadRoutine;
        private Coroutine battleSceneUnloadRoutine;
        private BattleDto pendingBattle;
        private string pendingBattleMessage;
        private GameObject changelogOverlay;
        private Text changelogText;
        private ChangelogReleaseDto visibleChangelog;
        private Button serverSelectionButton;
        private Text serverSelectionButtonText;
        private Text loginVersionText;
        private InputField loginUsernameInput;
        private InputField loginPasswordInput;
        private Toggle savePasswordToggle;
        private Button loginRegisterButton;
        private Button forgotPasswordButton;
        private Text loginMessage;
        private GameObject passwordResetPanel;
        private InputField passwordResetEmailInput;
        private InputField passwordResetCodeInput;
        private InputField passwordResetNewPasswordInput;
        private InputField passwordResetConfirmPasswordInput;
        private Text passwordResetMessage;
        private InputField registerUsernameInput;
        private InputField registerEmailInput;
        private InputField registerPasswordInput;
        private InputField verificationCodeInput;
        private Button registerSubmitButton;
        private Text registerMessage;
        private string pendingVerificationEmail;
        private Text roomTitle;
        private Text mainMenuTitle;
        private Text mainMenuMessage;
        private RectTransform bookSlotsContent;
        private BookSlotView[] authoredBookSlotViews;
        private BookConstructorSummaryLevelView[] authoredConstructorSummaryLevelViews;
        private BookConstructorLevelView[] authoredConstructorLevelViews;
        private Text bookSetupMessage;
        private Text bookConstructorTitle;
        private Text bookConstructorMessage;
        private RectTransform bookConstructorContent;
        private InputField bookNameInput;
        private Text bookTemplateText;
        private Text bookDescriptionText;
        private ResourceAmountBlock bookOverviewUpgradeCosts;
        private ResourceAmountBlock bookEditorUpgradeCosts;
        private RectTransform usersContent;
        private ScrollRect usersScroll;
        private Text roomMessage;
        private Button attackButton;
        private Button defendButton;
        private Text chatText;
        private ScrollRect chatScroll;
        private InputField chatInput;
        private RectTransform replayContent;
        private Text replayMessage;
        private Text battleLeftName;
        private Text battleRightName;
        private Text battleTurnLabel;
        private Text battleTimer;
        private Text battleRoundCounter;
        private Text battleElapsedTimeCounter;
        private Text battleMessage;
        private GameObject battleResultOverlay;
        private Text battleResultText;
        private Text battleResultStatisticsMessage;
        private GameObject battleBookChoiceOverlay;
        private RectTransform battleBookChoiceContent;
        private Text battleBookChoiceMessage;
        private GameObject spellbookOverlay;
        private Sprite closedSpellbookSprite;
        private Sprite openSpellbookSprite;
        private Sprite spellbookBaseSprite;
        private Sprite actionPanelSprite;
        private Sprite menuBackgroundSprite;
        private Sprite menuButtonSprite;
        private Sprite battleBackgroundSprite;
        private Sprite queueFrameSprite;
        private Sprite attackIconSprite;
        private Sprite endTurnIconSprite;
        private Sprite healthIconSprite;
        private Sprite manaIconSprite;
        private Sprite aetherIconSprite;
        private Sprite bookUpgradeIconSprite;
        private Shader fireballExplosionShader;
        private Shader arrowProjectileShader;
        private Shader magicMissileProjectileShader;
        private Shader deathBoltProjectileShader;
        private Shader holyBeamShader;
        private Shader holyAngelShader;
        private Shader brainRotSmokeShader;
        private Shader saintessVfxShader;
        private Sprite brainRotSmokeSprite;
        private Sprite restorationMantraVfxSprite;
        private Sprite cleansingCircleVfxSprite;
        /// <summary>
        /// Each unit type has its own two-dimensional table of sprites, so one field per unit kind
        /// is loaded and indexed separately.
        /// </summary>
        private Sprite[,] soldierFrames;
        private Sprite[,] mageFrames;
        private Sprite[,] priestFrames;
        private Sprite[,] saintessFrames;
        private Sprite[,] archerFrames;
        private Sprite[,] armoredSoldierFrames;
        private Sprite[,] skeletonFrames;
        private Sprite[,] skeletonArcherFrames;
        private Sprite[,] necromancerFrames;
        private Sprite[,] mummyFrames;
        private HexBattleGrid leftBattleGrid;
        private HexBattleGrid rightBattleGrid;
        private Text queueText;
        private RectTransform queueContent;
        private GameObject actionBar;
        private Button attackActionButton;
        private Button[] skillActionButtons;
        private Button endTurnActionButton;
        private Text combatLogText;
        private ScrollRect combatLogScroll;
        private GameObject unitStatsPanel;
        private Text unitStatsText;
        private ResourceAmountBlock unitStatsResources;
        private RectTransform unitBuffContainer;
        private GameObject skillTooltipPanel;
        private Text skillTooltipText;
        private ResourceAmountBlock skillTooltipResources;
        private GameObject replayHud;
        private Button replayPreviousRoundButton;
        private Button replayPreviousFrameButton;
        private Button replayPlayPauseButton;
        private Button replayNextFrameButton;
        private Button replayNextRoundButton;
        private Button replaySpeedButton;
        private Button replayCinematicButton;
        private Text replayHudStatusText;
        private Text leftHealthText;
        private Text leftManaText;
        private Text leftAetherText;
        private Text rightHealthText;
        private Text rightManaText;
        private Text rightAetherText;
        private BattleStateDto currentBattleState;
        private bool attackArmed;
        private bool skillCastPending;
        private string armedSkillCode;
        private bool timeoutPassSent;
        private bool summonArmed;
        private string rightMouseUnitStatsUnitId;
        /// <summary>
        /// Held so that OnDestroy can shut the live event stream through CloseEventStream before
        /// the object goes away.
        /// </summary>
        private UnityWebRequest eventStream;
        private Coroutine reconnectRoutine;
        private GameObject optionsReturnPanel;
        /// <summary>
        /// A non-empty value here is what makes OnDestroy send a logout request to the server.
        /// </summary>
        private string authToken;
        private string currentUserId;
        private string currentUsername;
        private string selectedUserId;
        private BooksResponse currentBooks;
        private AccountBookDto editingBook;
        private int editingBookSlotIndex;
        private int editingTemplateIndex;
        private GameObject constructorDropdownList;
        private BattleDto currentBattle;
        private ReplaySummaryDto currentReplaySummary;
        private ReplayPayloadDto currentReplay;
        private Coroutine replayPlaybackRoutine;
        private bool replayMode;
        private bool replayPaused;
        private bool replayCinematic;
        private int replayFrameIndex;
        private int replayPlaybackSpeedIndex;
        private int replayElapsedMs;
        private int replayTurnStartedOffsetMs;
        private int replayLoadRequestId;
        private int postCombatStatisticsRequestId;
        private float replayPlaybackClockMs;
        private float replayCinematicAccumulatorMs;
        private int replayStateRevision;
        private System.DateTime battleStartedAt;
        private float battleResultNotBefore;
        private string selectedServerUrl;
        private GameObject diagnosticsOverlay;
        private Text diagnosticsText;
        private float diagnosticsFrameAccumulator;
        private int diagnosticsFrameCount;
        private float diagnosticsFps;
        private float diagnosticsNextPingAt;
        private bool diagnosticsPingInFlight;
        private int serverVersionRequestId;
        private Rect lastAppliedSafeArea;

        /// <summary>
        /// Unity calls this once, after the first scene has loaded, with no scene setup needed. The
        /// early return keeps an instance already placed in a scene from gaining a second copy, and
        /// DontDestroyOnLoad keeps the new root alive through later scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (FindAnyObjectByType<ProjectMomentumApp>() != null) return;
            GameObject root = new GameObject("Project Momentum App");
            DontDestroyOnLoad(root);
            root.AddComponent<ProjectMomentumApp>();
        }

        private void Awake()
        {
            // Repeated here so that an instance placed in a scene by hand, which skips Bootstrap,
            // also survives scene changes.
            DontDestroyOnLoad(gameObject);
            // The server URL has to be settled first because the ApiClient built on the next line
            // takes it as its base address.
            selectedServerUrl = ResolvePreferredServerUrl();
            apiClient = new ApiClient(selectedServerUrl);
            sceneRouter = GetComponent<ProjectMomentumSceneRouter>();
            // A router already on this object is reused; a new one is added only when none exists,
            // so the object never carries two of them.
            if (sceneRouter == null) sceneRouter = gameObject.AddComponent<ProjectMomentumSceneRouter>();
            gothicUiTheme = GothicUiTheme.LoadDefault();
            uiFont = LoadFont();
            titleFont = LoadTitleFont();
            ApplyMobileDisplaySettings();
            Debug.Log($"Project Momentum client version {Application.version}.");
        }

        /// <summary>
        /// Runs as a coroutine after Awake. BuildUi starts only once the frontend scene has
        /// finished loading, so its search for an authored FrontendView can find the objects in
        /// that scene.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            yield return sceneRouter.EnsureFrontendLoaded();
            BuildUi();
            ApplyServerUrl();
            ShowLogin();
        }

        private void Update()
        {
            ApplySafeAreaIfNeeded(false);
            HandleDiagnosticsOverlay();
            // The turn timer and timeline advance only while the battle panel is visible and a
            // battle is loaded; on every other screen both are skipped.
            if (battlePanel != null && battlePanel.activeSelf && currentBattle != null)
            {
                UpdateTurnTimer();
                UpdateBattleTimeline();
            }
            // Keyboard.current is null on devices with no keyboard, which is why each shortcut
            // block checks it. Enter sends chat only while the chat input is the selected UI
            // object, so pressing Enter elsewhere sends nothing.
            if (chatInput != null && EventSystem.current != null
                && EventSystem.current.currentSelectedGameObject == chatInput.gameObject
                && Keyboard.current != null && Keyboard.current.enterKey.wasPressedThisFrame)
            {
                SendChat();
            }
            // Tab and Enter are read on separate lines, so both can act in the same frame. Here
            // only the main Enter key submits, while the register and reset panels below also
            // accept numpad Enter.
            if (loginPanel != null && loginPanel.activeSelf && Keyboard.current != null
                && Keyboard.current.tabKey.wasPressedThisFrame)
            {
                FocusNextLoginField();
            }
            if (loginPanel != null && loginPanel.activeSelf && Keyboard.current != null
                && Keyboard.current.enterKey.wasPressedThisFrame)
            {
                Login();
            }
            if (registerPanel != null && registerPanel.activeSelf && Keyboard.current != null)
            {
                // FocusNextRegistrationField is told whether Shift is held while Tab is pressed.
                if (Keyboard.current.tabKey.wasPressedThisFrame)
                    FocusNextRegistrationField(Keyboard.current.shiftKey.isPressed);
                if (Keyboard.current.enterKey.wasPressedThisFrame
                    || Keyboard.current.numpadEnterKey.wasPressedThisFrame)
                    Register();
            }
            if (passwordResetPanel != null && passwordResetPanel.activeSelf && Keyboard.current != null)
            {
                if (Keyboard.current.tabKey.wasPressedThisFrame)
                    FocusNextPasswordResetField(Keyboard.current.shiftKey.isPressed);
                if (Keyboard.current.enterKey.wasPressedThisFrame
                    || Keyboard.current.numpadEnterKey.wasPressedThisFrame)
                {
                    // One Enter key serves both steps of the reset: if the code field is empty or
                    // only whitespace, for example "   ", RequestPasswordReset runs, and any other
                    // text sends ResetPassword.
                    if (string.IsNullOrWhiteSpace(passwordResetCodeInput.text)) RequestPasswordReset();
                    else ResetPassword();
                }
            }
            // These three handlers run every frame, after the panel-specific input above,
            // whichever panel is on screen.
            HandleRightMouseUnitInfoRelease();
            HandleReplayHotkeys();
            HandleBattleHotkeys();
        }

        private void OnDestroy()
        {
            // Because the object is kept with DontDestroyOnLoad, scene changes do not trigger
            // this; it runs when the object itself is destroyed, such as on quit.
            CloseEventStream();
            // The server is told to log out only when a token is held. The result callback is
            // empty because the app is closing and nothing remains to update. No coroutine can
            // start on an object being destroyed, so the request is sent by the first step alone.
            if (!string.IsNullOrEmpty(authToken))
            {
                apiClient.Logout(authToken, _ => { }).MoveNext();
            }
        }

        private void BuildUi()
        {
            // uGUI buttons and input fields take no clicks or key focus without an EventSystem in
            // the scene.
            EnsureEventSystem();
            // Loaded before the authored views are bound, since their buttons use the menu sprite.
            LoadBattleSprites();
            FrontendView authoredFrontendView = FindAnyObjectByType<FrontendView>();
            // A FrontendView is used only when it reports itself configured, and then its canvas
            // and safe-area root replace the ones BuildRuntimeUiRoot would create.
            if (authoredFrontendView != null && authoredFrontendView.IsConfigured)
            {
                canvas = authoredFrontendView.Canvas;
                safeAreaRoot = authoredFrontendView.SafeAreaRoot;
                BindLoginView(authoredFrontendView.LoginView);
                BindRegisterView(authoredFrontendView.RegisterView);
                BindOptionsView(authoredFrontendView.OptionsView);
                BindMainMenuView(authoredFrontendView.MainMenuView);
                BindBookSetupView(authoredFrontendView.BookSetupView);
                BindBookConstructorView(authoredFrontendView.BookConstructorView);
                // A matchWidthOrHeight of 1 scales by height alone on mobile, while 0.5 on desktop
                // blends width and height; the same rule is applied to the runtime canvas in
                // BuildRuntimeUiRoot.
                var mobileScaler = canvas.GetComponent<CanvasScaler>();
                if (mobileScaler != null)
                    mobileScaler.matchWidthOrHeight = Application.isMobilePlatform ? 1f : 0.5f;
            }
            else
            {
                // An authored view that exists but is incomplete is switched off, so its partial
                // panels don't show on top of the runtime-built interface.
                if (authoredFrontendView != null)
                {
                    Debug.LogWarning("FrontendView is incomplete; using the runtime UI fallback.");
                    authoredFrontendView.gameObject.SetActive(false);
                }
                BuildRuntimeUiRoot();
            }
            // Called here with true, against false in the per-frame call from Update, now that
            // safeAreaRoot is set by either branch above.
            ApplySafeAreaIfNeeded(true);
            // The null checks build only the panels the authored views did not bind, so the
            // fallback path builds all of them. The reset, replay, room, changelog and diagnostics
            // panels are built in both paths.
            if (loginPanel == null) BuildLoginPanel();
            if (registerPanel == null) BuildRegisterPanel();
            BuildPasswordResetPanel();
            ConfigureForgotPasswordEntryPoint();
            if (optionsPanel == null) BuildOptionsPanel();
            if (mainMenuPanel == null) BuildMainMenuPanel();
            BuildReplayPanel();
            if (bookSetupPanel == null) BuildBookSetupPanel();
            if (bookConstructorPanel == null) BuildBookConstructorPanel();
            BuildRoomPanel();
            BuildChangelogOverlay();
            BuildDiagnosticsOverlay();
            // Runs last so it reaches every input field created above, including those on panels
            // that are hidden now.
            InstallInputFieldContextMenus();
        }

        /// <summary>
        /// Gives every InputField in loaded scenes a context menu, inactive ones included, so
        /// hidden panels get one before they open. Fields that already had the component are not
        /// given a second one, yet they are still counted, so the logged number is every field
        /// covered and not just those changed in this call.
        /// </summary>
        private static void InstallInputFieldContextMenus()
        {
            int installed = 0;
            var fields = FindObjectsByType<InputField>(FindObjectsInactive.Include);
            foreach (var field in fields)
            {
                if (field.GetComponent<InputFieldContextMenu>() == null)
                    field.gameObject.AddComponent<InputFieldContextMenu>();
                installed++;
            }
            Debug.Log($"Input context menus enabled for {installed} fields.");
        }

        private void BuildRuntimeUiRoot()
        {
            GameObject canvasObject = new GameObject("Project Momentum Canvas");
            // Parenting the canvas to the app object lets the whole runtime UI share its
            // DontDestroyOnLoad lifetime.
            canvasObject.transform.SetParent(transform, false);
            canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            CanvasScaler scaler = canvasObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // For example, at a 2560x1080 screen the width ratio is 2 and the height ratio is 1.5.
            // Matching height (1) on mobile gives a scale of 1.5, and the 0.5 blend on desktop
            // averages the ratios on a log scale, 2^((1 + 0.585) / 2), about 1.73.
            scaler.referenceResolution = new Vector2(1280f, 720f);
            scaler.matchWidthOrHeight = Application.isMobilePlatform ? 1f : 0.5f;
            canvasObject.AddComponent<GraphicRaycaster>();

            GameObject background = CreatePanel("Background", canvas.transform, GothicBlack);
            Stretch(background.GetComponent<RectTransform>());
            // If the sprite does not load, the background stays a plain GothicBlack panel.
            menuBackgroundSprite = LoadUiSprite("UI/gothic_menu_background");
            if (menuBackgroundSprite != null)
            {
                Image backgroundImage = background.GetComponent<Image>();
                backgroundImage.sprite = menuBackgroundSprite;
                backgroundImage.type = Image.Type.Tiled;
                // The tint multiplies the tiled sprite's colours, so a white texel is drawn at
                // about 44% red, 39% green and 40% blue, which darkens the texture under the
                // menus.
                backgroundImage.color = new Color32(112, 100, 101, 255);
            }

            // The safe-area root is a sibling created after the background, so it draws above it.
            // The background still fills the whole screen, and only the content placed under
            // safeAreaRoot is kept inside the safe area.
            GameObject safeArea = new GameObject("Safe Area");
            safeArea.transform.SetParent(canvas.transform, false);
            safeAreaRoot = safeArea.AddComponent<RectTransform>();
            Stretch(safeAreaRoot);
        }

        /// <summary>
        /// The view's controls are copied into the shared fields and their events wired to the
        /// app's handlers. The server button, version label and saved credentials are refreshed
        /// only after the fields they touch are assigned.
        /// </summary>
        private void BindLoginView(LoginView view)
        {
            loginPanel = view.gameObject;
            loginVersionText = view.VersionText;
            serverSelectionButton = view.ServerSelectionButton;
            serverSelectionButtonText = view.ServerSelectionText;
            loginUsernameInput = view.UsernameInput;
            loginPasswordInput = view.PasswordInput;
            savePasswordToggle = view.SavePasswordToggle;
            loginRegisterButton = view.RegisterButton;
            loginMessage = view.MessageText;
            view.ServerSelectionButton.onClick.AddListener(ToggleServerSelection);
            savePasswordToggle.onValueChanged.AddListener(HandleSavePasswordChanged);
            view.LoginButton.onClick.AddListener(Login);
            loginRegisterButton.onClick.AddListener(ShowRegister);
            // The login panel is passed to ShowOptions here, just as the main menu passes its own
            // panel.
            view.OptionsButton.onClick.AddListener(() => ShowOptions(loginPanel));
            view.ExitButton.onClick.AddListener(ExitGame);
            UpdateServerSelectionButton();
            UpdateLoginVersionText();
            RefreshSavedCredentials();
            Debug.Log("Static LoginView bound.");
        }

        private void BindRegisterView(RegisterView view)
        {
            registerPanel = view.gameObject;
            registerUsernameInput = view.UsernameInput;
            registerEmailInput = view.EmailInput;
            registerPasswordInput = view.PasswordInput;
            verificationCodeInput = view.VerificationCodeInput;
            registerSubmitButton = view.RegisterButton;
            registerMessage = view.MessageText;
            view.RegisterButton.onClick.AddListener(Register);
            view.BackButton.onClick.AddListener(ShowLogin);
        }

        private void BindOptionsView(OptionsView view)
        {
            optionsPanel = view.gameObject;
            // If the options view has no child named Heading, Find returns null, the ?. stops the
            // call and optionsTitle stays null.
            optionsTitle = optionsPanel.transform.Find("Heading")?.GetComponent<Text>();
            desktopVideoOptionsGroup = view.DesktopGroup;
            mobileVideoOptionsGroup = view.MobileGroup;
            // Both presets pass false for fullscreen, so each switches to a window of 1280x720 or
            // 1920x1080.
            view.Window720Button.onClick.AddListener(() => Screen.SetResolution(1280, 720, false));
            view.Window1080Button.onClick.AddListener(() => Screen.SetResolution(1920, 1080, false));
            view.DesktopBackButton.onClick.AddListener(ShowOptionsCategory);
            view.NativeLandscapeButton.onClick.AddListener(ApplyMobileDisplaySettings);
            view.MobileBackButton.onClick.AddListener(ShowOptionsCategory);
            // The category groups are built before ShowOptionsCategory runs, so the category view
            // is the first thing the options panel shows.
            BuildOptionsCategoryGroups();
            ShowOptionsCategory();
            Debug.Log("Static OptionsView bound.");
        }

        private void BindMainMenuView(MainMenuView view)
        {
            mainMenuPanel = view.gameObject;
            mainMenuTitle = view.TitleText;
            mainMenuMessage = view.MessageText;
            view.BookSetupButton.onClick.AddListener(ShowBookSetup);
            view.FightingRoomButton.onClick.AddListener(EnterRoomFromMenu);
            // The main-menu buttons form a column 58 units apart at -144, -202, -260, -318 and
            // -376, all 360 wide and 50 high. The Replays button is made in code to fill the -260
            // slot between the fighting room and options buttons, and the message label sits below
            // at -444.
            SetRect(view.BookSetupButton.GetComponent<RectTransform>(), 0f, -144f, 360f, 50f);
            SetRect(view.FightingRoomButton.GetComponent<RectTransform>(), 0f, -202f, 360f, 50f);
            CreateButton(mainMenuPanel.transform, "Replays", -260f, 360f, ShowReplays, 0f);
            SetRect(view.OptionsButton.GetComponent<RectTransform>(), 0f, -318f, 360f, 50f);
            SetRect(view.LogoutButton.GetComponent<RectTransform>(), 0f, -376f, 360f, 50f);
            SetRect(view.MessageText.rectTransform, 0f, -444f, 500f, 34f);
            view.OptionsButton.onClick.AddListener(() => ShowOptions(mainMenuPanel));
            view.LogoutButton.onClick.AddListener(Logout);
            Debug.Log("Static MainMenuView bound.");
        }

        private void BindBookSetupView(BookSetupView view)
        {
            bookSetupPanel = view.gameObject;
            bookSlotsContent = view.SlotsContent;
            authoredBookSlotViews = view.Slots;
            bookSetupMessage = view.MessageText;
            view.BackButton.onClick.AddListener(ShowMainMenu);
            view.RefreshButton.onClick.AddListener(LoadBooksForSetup);
            foreach (BookSlotView slot in authoredBookSlotViews)
            {
                // The slot's own SlotIndex, read when binding and not its position in the array,
                // is captured so each listener opens the constructor for its own slot.
                int capturedSlot = slot.SlotIndex;
                slot.Button.onClick.AddListener(() => OpenBookConstructor(capturedSlot));
            }
            Debug.Log("Static BookSetupView bound.");
        }
    }
}
