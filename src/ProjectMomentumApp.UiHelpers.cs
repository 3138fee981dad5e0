/*
 * Builds and binds the app's UI. Code-built login and options panels sit beside a diagnostics
 * overlay showing FPS and ping, factories for texts and buttons, and RectTransform placement
 * helpers. Bind methods copy references from an authored BookConstructorView or BattleView into
 * fields and wire their listeners; ClearBattleViewBindings undoes BindBattleView by nulling those
 * fields. Sprites, shaders and unit frame sheets load from Resources, with single sprites cached
 * by key. The builders read shared fields: CreateOptionsGroup parents to optionsPanel, so
 * BuildOptionsPanel assigns it before any group, and CreateStyledButton falls back to a flat
 * colour when menuButtonSprite is missing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using ProjectMomentum.Client.GothicUI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
    public sealed partial class ProjectMomentumApp : MonoBehaviour
    {
        /// <summary>
        /// Seconds between diagnostics pings; only one ping is in flight at a time.
        /// </summary>
        private const float DiagnosticsPingInterval = 5f;

        private void BuildLoginPanel()
        {
            // The panel is 520 wide and 680 tall. The y values below count down from the panel's
            // top edge, per SetRect.
            loginPanel = CreateCenteredPanel("Login", 520, 680);
            CreateHeading(loginPanel.transform, "Project Momentum", -40);
            loginVersionText = CreateText(loginPanel.transform, string.Empty, 13, TextAnchor.MiddleCenter, GothicMutedText);
            SetRect(loginVersionText.rectTransform, 0, -82, 460, 22);
            // The label is a placeholder; UpdateServerSelectionButton at the end of this method
            // sets the real one.
            serverSelectionButton = CreateButton(loginPanel.transform, "LOCALHOST", -124, 360, ToggleServerSelection);
            // Kept so the label can be changed later without searching the button again.
            serverSelectionButtonText = serverSelectionButton.GetComponentInChildren<Text>();
            loginUsernameInput = CreateLabeledInput(loginPanel.transform, "Username or email", string.Empty, -172, false);
            loginPasswordInput = CreateLabeledInput(loginPanel.transform, "Password", string.Empty, -256, true);
            savePasswordToggle = CreateSavePasswordToggle(loginPanel.transform, -340);
            savePasswordToggle.onValueChanged.AddListener(HandleSavePasswordChanged);
            CreateButton(loginPanel.transform, "Login", -394, 360, Login);
            loginRegisterButton = CreateButton(loginPanel.transform, "Register", -452, 360, ShowRegister);
            // Options and Exit share the row at -510. Each is 170 wide and centred 95 to either
            // side, which leaves a 20-unit gap between them (2 × 95 − 170).
            CreateButton(loginPanel.transform, "Options", -510, 170, () => ShowOptions(loginPanel), -95);
            CreateButton(loginPanel.transform, "Exit", -510, 170, ExitGame, 95);
            loginMessage = CreateMessage(loginPanel.transform, -580);
            // Both updates run after the fields they write to exist.
            UpdateServerSelectionButton();
            UpdateLoginVersionText();
        }

        private void BuildOptionsPanel()
        {
            optionsPanel = CreateCenteredPanel("Options", 520, 520);
            optionsTitle = CreateHeading(optionsPanel.transform, "Options", -54);
            // Each group stretches over the whole panel, and the Show methods make one group
            // visible at a time.
            desktopVideoOptionsGroup = CreateOptionsGroup("Desktop Video Options");
            // The false argument requests windowed mode, not fullscreen.
            CreateButton(desktopVideoOptionsGroup.transform, "Window 1280 x 720", -144, 360, () => Screen.SetResolution(1280, 720, false));
            CreateButton(desktopVideoOptionsGroup.transform, "Window 1920 x 1080", -202, 360, () => Screen.SetResolution(1920, 1080, false));
            CreateButton(desktopVideoOptionsGroup.transform, "Back", -376, 360, ShowOptionsCategory);
            mobileVideoOptionsGroup = CreateOptionsGroup("Mobile Video Options");
            CreateButton(mobileVideoOptionsGroup.transform, "Native landscape", -144, 360, ApplyMobileDisplaySettings);
            CreateButton(mobileVideoOptionsGroup.transform, "Back", -376, 360, ShowOptionsCategory);
            // The category and game groups are added to the same panel, after the video groups.
            BuildOptionsCategoryGroups();
            // The panel opens on the category page.
            ShowOptionsCategory();
        }

        /// <summary>
        /// The category page and the game settings page sit on the options panel, whether that
        /// panel was authored or built in code.
        /// </summary>
        private void BuildOptionsCategoryGroups()
        {
            optionsCategoryGroup = CreateOptionsGroup("Options Categories");
            CreateButton(optionsCategoryGroup.transform, "Game settings", -144, 360, ShowGameOptions);
            CreateButton(optionsCategoryGroup.transform, "Video options", -202, 360, ShowVideoOptions);
            CreateButton(optionsCategoryGroup.transform, "Back", -376, 360, BackFromOptions);
            gameOptionsGroup = CreateOptionsGroup("Game Options");
            // onEndEdit fires when the edit is committed, not on every keystroke.
            replayCacheSizeInput = CreateLabeledInput(gameOptionsGroup.transform, "Replay cache size (MB)", string.Empty, -130, false);
            replayCacheSizeInput.onEndEdit.AddListener(ApplyReplayCacheSize);
            replayCacheUsageText = CreateText(gameOptionsGroup.transform, string.Empty, 14, TextAnchor.MiddleLeft, GothicMutedText);
            SetRect(replayCacheUsageText.rectTransform, 0, -222, 360, 24);
            CreateButton(gameOptionsGroup.transform, "Back", -376, 360, ShowOptionsCategory);
        }

        private GameObject CreateOptionsGroup(string name)
        {
            var group = new GameObject(name);
            // Passing false keeps the local layout instead of the world position.
            group.transform.SetParent(optionsPanel.transform, false);
            // The group fills the panel, so its children's offsets are relative to the panel's
            // edges.
            Stretch(group.AddComponent<RectTransform>());
            return group;
        }

        private void ShowOptionsCategory()
        {
            SetOptionsTitle("Options");
            // All four groups are set on every call, so only the category page shows.
            SetOptionsGroupVisible(optionsCategoryGroup, true);
            SetOptionsGroupVisible(gameOptionsGroup, false);
            SetOptionsGroupVisible(desktopVideoOptionsGroup, false);
            SetOptionsGroupVisible(mobileVideoOptionsGroup, false);
        }

        private void BuildDiagnosticsOverlay()
        {
            // Repeated calls keep the existing overlay.
            if (diagnosticsOverlay != null)
            {
                return;
            }

            // Alpha 170 of 255 lets the scene show through.
            diagnosticsOverlay = CreatePanel("Diagnostics Overlay", canvas.transform, new Color32(10, 8, 9, 170));
            // Neither the overlay nor its text blocks clicks on what lies beneath.
            diagnosticsOverlay.GetComponent<Image>().raycastTarget = false;
            // Placed 8 units in from the bottom-left corner, 210 by 24.
            SetBottomLeftRect(diagnosticsOverlay.GetComponent<RectTransform>(), 8, 8, 210, 24);
            diagnosticsText = CreateText(diagnosticsOverlay.transform, string.Empty, 13, TextAnchor.MiddleLeft, GothicMutedText);
            diagnosticsText.raycastTarget = false;
            // Inset 8 on the left and right and 2 on the top and bottom.
            Stretch(diagnosticsText.rectTransform, 8, 2, 8, 2);
        }

        /// <summary>
        /// Counts frames for the FPS figure and pings the selected server now and then. A ping of
        /// -1 is shown as not measured, which also covers a ping that failed.
        /// </summary>
        private void HandleDiagnosticsOverlay()
        {
            if (diagnosticsOverlay == null)
            {
                return;
            }

            // Set every frame, so the overlay follows diagnosticsVisible at once.
            diagnosticsOverlay.SetActive(diagnosticsVisible);
            if (!diagnosticsVisible)
            {
                return;
            }

            // Moved to the end of the sibling list so it draws over panels added later.
            diagnosticsOverlay.transform.SetAsLastSibling();
            // Unscaled time keeps the measurement running while timeScale is 0.
            diagnosticsFrameAccumulator += Time.unscaledDeltaTime;
            diagnosticsFrameCount++;
            // The figure is refreshed about twice a second; for example, 30 frames in 0.5 s gives
            // 60 FPS.
            if (diagnosticsFrameAccumulator >= 0.5f)
            {
                diagnosticsFps = diagnosticsFrameCount / diagnosticsFrameAccumulator;
                diagnosticsFrameAccumulator = 0f;
                diagnosticsFrameCount = 0;
            }

            // Waits for the previous ping to finish and for the interval to pass.
            if (!diagnosticsPingInFlight && Time.unscaledTime >= diagnosticsNextPingAt)
            {
                diagnosticsPingInFlight = true;
                // The next ping is timed from when this one starts, not from when it ends.
                diagnosticsNextPingAt = Time.unscaledTime + DiagnosticsPingInterval;
                // The URL is read now, so a server switch applies from the next ping on.
                StartCoroutine(PingSelectedServer(apiClient.BaseUrl));
            }

            // A ping of -1 is shown as "--", and the FPS is rounded to a whole number.
            diagnosticsText.text = "FPS " + Mathf.RoundToInt(diagnosticsFps) + "   PING " + (diagnosticsPingMs >= 0 ? diagnosticsPingMs + " ms" : "--");
        }

        private IEnumerator PingSelectedServer(string baseUrl)
        {
            // Started before the request is created, so the figure includes setup time as well as
            // the round trip.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            using var request = UnityWebRequest.Get(baseUrl + "/api/health");
            // A health check that takes longer than 3 seconds ends as a failure and shows as -1.
            request.timeout = 3;
            yield return request.SendWebRequest();
            // Only Result.Success records a time; any error gives -1.
            diagnosticsPingMs = request.result == UnityWebRequest.Result.Success ? (int)stopwatch.ElapsedMilliseconds : -1;
            // Clearing the flag lets HandleDiagnosticsOverlay start the next ping.
            diagnosticsPingInFlight = false;
        }

        private Text CreateText(Transform parent, string text, int fontSize, TextAnchor alignment, Color color)
        {
            var textObject = new GameObject("Text");
            textObject.transform.SetParent(parent, false);
            var label = textObject.AddComponent<Text>();
            // Every text starts in uiFont; CreateStyledButton switches button labels to titleFont.
            label.font = uiFont;
            label.text = text;
            label.fontSize = fontSize;
            label.alignment = alignment;
            label.color = color;
            // Lines wrap at the rect's width, and text past its height still draws instead of
            // being cut off.
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            return label;
        }

        private Text CreateMessage(Transform parent, float y)
        {
            var message = CreateText(parent, string.Empty, 16, TextAnchor.MiddleCenter, GothicIvory);
            // Centred 500 wide by 34 tall at the given distance below the parent's top.
            SetRect(message.rectTransform, 0, y, 500, 34);
            return message;
        }

        private Button CreateButton(Transform parent, string label, float y, float width, UnityAction onClick, float x = 0)
        {
            var button = CreateStyledButton(parent, label, 18, onClick);
            // Menu buttons are always 50 tall, centred at x, 0 by default.
            SetRect(button.GetComponent<RectTransform>(), x, y, width, 50);
            return button;
        }

        private Button CreateChildButton(Transform parent, string label, float x, float y, float width, float height, UnityAction onClick)
        {
            var button = CreateStyledButton(parent, label, 15, onClick);
            // Child buttons take any size, positioned from the parent's centre.
            SetChildRect(button.GetComponent<RectTransform>(), x, y, width, height);
            return button;
        }

        private Button CreateStyledButton(Transform parent, string label, int fontSize, UnityAction onClick)
        {
            // With a sprite the tint is white, so the sprite shows in its own colours; without one
            // the button is a flat inset colour.
            var buttonObject = CreatePanel(label + " Button", parent, menuButtonSprite != null ? Color.white : GothicPanelInset);
            var image = buttonObject.GetComponent<Image>();
            image.sprite = menuButtonSprite;
            AddGothicFrame(buttonObject, false);
            var button = buttonObject.AddComponent<Button>();
            button.targetGraphic = image;
            // GothicButtonColors supplies the tints for the button's interaction states.
            button.colors = GothicButtonColors();
            button.onClick.AddListener(onClick);
            var text = CreateText(buttonObject.transform, label, fontSize, TextAnchor.MiddleCenter, GothicIvory);
            // Overrides the uiFont that CreateText set.
            text.font = titleFont;
            text.fontStyle = FontStyle.Bold;
            // Clicks pass through the label to the button image.
            text.raycastTarget = false;
            Stretch(text.rectTransform, 6, 2, 6, 2);
            // Later code relabels buttons through GothicButtonStyle.SetLabel.
            buttonObject.AddComponent<GothicButtonStyle>();
            return button;
        }

        /// <summary>
        /// Top-centre anchored: y counts down from the parent's top edge to the rect's centre.
        /// </summary>
        private static void SetRect(RectTransform rect, float x, float y, float width, float height)
        {
            // Anchored at the parent's top centre with the pivot in the middle; for example, y -40
            // puts the rect's centre 40 units below the top edge.
            SetAnchoredRect(rect, new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f), new Vector2(x, y), width, height);
        }

        /// <summary>
        /// Centre anchored: x and y are offsets from the parent's centre.
        /// </summary>
        private static void SetChildRect(RectTransform rect, float x, float y, float width, float height)
        {
            SetAnchoredRect(rect, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(x, y), width, height);
        }

        private static void SetTopLeftRect(RectTransform rect, float left, float top, float width, float height)
        {
            // top is given as a positive distance downward and stored as a negative y.
            SetAnchoredRect(rect, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(left, -top), width, height);
        }

        private static void SetBottomLeftRect(RectTransform rect, float left, float bottom, float width, float height)
        {
            SetAnchoredRect(rect, Vector2.zero, Vector2.zero, new Vector2(left, bottom), width, height);
        }

        private static void SetBottomRightRect(RectTransform rect, float right, float bottom, float width, float height)
        {
            // right is given as a positive distance inward from the right edge and stored as a
            // negative x.
            SetAnchoredRect(rect, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-right, bottom), width, height);
        }

        private static void SetAnchoredRect(RectTransform rect, Vector2 anchor, Vector2 pivot, Vector2 position, float width, float height)
        {
            // With both anchors at one point, sizeDelta is the rect's actual size.
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = pivot;
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = position;
        }

        /// <summary>
        /// Fills the parent, inset by the given margins.
        /// </summary>
        private static void Stretch(RectTransform rect, float left = 0, float top = 0, float right = 0, float bottom = 0)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            // offsetMin holds the left and bottom insets. offsetMax holds the right and top insets
            // as negatives, pulling those edges inward.
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, -top);
        }

        private static void AddTextOutline(Text text)
        {
            var outline = text.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color32(0, 0, 0, 220);
            // A shadow offset of 1 unit right and 1 down in near-black.
            outline.effectDistance = new Vector2(1, -1);
        }

        private static T EnsureComponent<T>(GameObject target) where T : Component
        {
            var component = target.GetComponent<T>();
            // Unity's == treats a destroyed component as null, which the ternary honours and ??
            // would not.
            return component != null ? component : target.AddComponent<T>();
        }

        private void ConfigureResourceAmountBlock(ResourceAmountBlock block, int fontSize)
        {
            // Muted text is used for labels and ivory for values, in the given size.
            block.Configure(uiFont, GothicMutedText, GothicIvory, fontSize);
        }

        private static void ConfigureBattleMessageLayout(Text text)
        {
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.raycastTarget = false;
            // Fixed at 720 by 48, with the text wrapping inside that box.
            text.rectTransform.sizeDelta = new Vector2(720, 48);
            AddTextOutline(text);
        }

        private ResourceAmount HealthAmount(int amount, string prefix = null, bool signed = false)
        {
            // The three resource helpers differ only in their icon.
            return CreateResourceAmount(healthIconSprite, amount, prefix, signed);
        }

        private ResourceAmount ManaAmount(int amount, string prefix = null, bool signed = false)
        {
            return CreateResourceAmount(manaIconSprite, amount, prefix, signed);
        }

        private ResourceAmount AetherAmount(int amount, string prefix = null, bool signed = false)
        {
            return CreateResourceAmount(aetherIconSprite, amount, prefix, signed);
        }

        /// <summary>
        /// Signed amounts are gains: a positive value is shown with a plus sign.
        /// </summary>
        private static ResourceAmount CreateResourceAmount(Sprite icon, int amount, string prefix, bool signed)
        {
            // Signed 5 gives "+5"; signed 0 and -3 give "0" and "-3" with no sign added.
            var value = signed && amount > 0 ? "+" + amount : amount.ToString(CultureInfo.CurrentCulture);
            // A non-empty prefix gets a trailing space, so "Cost" becomes "Cost ". Null and empty
            // pass through unchanged.
            return new ResourceAmount(icon, value, string.IsNullOrEmpty(prefix) ? prefix : prefix + " ");
        }

        /// <summary>
        /// Server times are ISO-8601 UTC strings; text that does not parse counts as now.
        /// </summary>
        private static DateTime ParseDateTime(string value)
        {
            // AssumeUniversal reads a string without a zone as UTC, and AdjustToUniversal returns
            // the result in UTC.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
                ? parsed
                : DateTime.UtcNow;
        }

        private bool IsBattleResultRequestCurrent(int requestId)
        {
            // A reply is shown only if it belongs to the latest request and the result overlay is
            // still open; anything else is stale.
            return requestId == postCombatStatisticsRequestId && battleResultOverlay != null && battleResultOverlay.activeSelf;
        }

        /// <summary>
        /// The largest size with the sprite's aspect that fits the available size.
        /// </summary>
        private static Vector2 GetPreservedAspectSize(Vector2 available, Sprite sprite)
        {
            // A missing or zero-sized sprite leaves the available size unchanged.
            if (sprite == null || sprite.rect.width <= 0 || sprite.rect.height <= 0)
            {
                return available;
            }

            // For example, 200 by 100 available with a 50 by 50 sprite gives a scale of min(4, 2)
            // = 2, so the result is 100 by 100.
            float scale = Mathf.Min(available.x / sprite.rect.width, available.y / sprite.rect.height);
            return new Vector2(sprite.rect.width * scale, sprite.rect.height * scale);
        }

        /// <summary>
        /// The smallest part of the rect holding every pixel that is not fully transparent; the
        /// whole rect when there is none.
        /// </summary>
        private static Rect TrimTransparentPadding(Texture2D texture, Rect rect)
        {
            if (texture == null)
            {
                return rect;
            }

            // GetPixels32 needs a CPU-readable texture; the array runs row by row from the bottom.
            var pixels = texture.GetPixels32();
            // xMax stays -1 while no visible pixel has been found.
            int xMin = int.MaxValue, yMin = int.MaxValue, xMax = -1, yMax = -1;
            // The rect bounds are truncated to whole pixels.
            for (int y = (int)rect.yMin; y < (int)rect.yMax; y++)
            {
                for (int x = (int)rect.xMin; x < (int)rect.xMax; x++)
                {
                    // Row-major index: row y times texture width, plus x.
                    if (pixels[y * texture.width + x].a == 0)
                    {
                        continue;
                    }

                    xMin = Math.Min(xMin, x);
                    yMin = Math.Min(yMin, y);
                    xMax = Math.Max(xMax, x);
                    yMax = Math.Max(yMax, y);
                }
            }

            // Max bounds are exclusive, hence the +1. A single visible pixel at (3, 5) gives a 1
            // by 1 rect from (3, 5) to (4, 6).
            return xMax < 0 ? rect : Rect.MinMaxRect(xMin, yMin, xMax + 1, yMax + 1);
        }

        private string GetUnitOptionLabel(string unitCode)
        {
            // A template with a non-empty name wins; otherwise UnitDisplayName formats the code.
            return TryGetUnitTemplate(unitCode, out var template) && !string.IsNullOrEmpty(template.name)
                ? template.name
                : UnitDisplayName(unitCode);
        }

        private void CreateUnitPicker(Transform parent, List<string> options, int selectedIndex, float x, float y, float width, float height, Action<string> onSelected)
        {
            // Declared before assignment so the click delegate can reach the picker's own
            // transform.
            Button picker = null;
            // selectedIndex must be a valid index into options. The "  v" suffix marks the button
            // as a dropdown.
            picker = CreateChildButton(parent, GetUnitOptionLabel(options[selectedIndex]) + "  v", x, y, width, height,
                delegate () { ToggleAuthoredConstructorUnitList(picker.transform as RectTransform, options, onSelected); });
        }

        private void CreateConstructorAddButton(Transform parent, float x, float y, UnityAction onClick)
        {
            CreateChildButton(parent, "Add unit", x, y, 200f, 30f, onClick);
        }

        private void CreateConstructorStepperButton(Transform parent, string label, float x, float y, UnityAction onClick)
        {
            CreateChildButton(parent, label, x, y, 26f, 28f, onClick);
        }

        private void CloseConstructorDropdown()
        {
            if (constructorDropdownList != null)
            {
                Destroy(constructorDropdownList);
                // Destroy only takes effect at the end of the frame, so the null is what marks the
                // list as closed straight away.
                constructorDropdownList = null;
            }
        }

        /// <summary>
        /// Opens the unit list under the picker, or closes it when it is already open. Picking a
        /// unit closes the list before the choice is handed on.
        /// </summary>
        private void ToggleAuthoredConstructorUnitList(RectTransform anchor, List<string> options, Action<string> onSelected)
        {
            // A click on any picker while a list is open only closes that list.
            if (constructorDropdownList != null)
            {
                CloseConstructorDropdown();
                return;
            }

            const float rowHeight = 30f;
            // The list lives in the constructor content, so a rebuild of the content takes it along.
            constructorDropdownList = CreatePanel("Unit Dropdown", bookConstructorContent != null ? bookConstructorContent : UiRoot, GothicPanel);
            AddGothicFrame(constructorDropdownList, false);
            var listRect = constructorDropdownList.GetComponent<RectTransform>();
            // The pivot at the top centre makes the list hang down from its position.
            listRect.pivot = new Vector2(0.5f, 1f);
            // For example, 3 options under a 200-wide picker give a list 240 wide and 98 tall (3 ×
            // 30 + 8).
            listRect.sizeDelta = new Vector2(anchor.rect.width + 40f, options.Count * rowHeight + 8f);
            // The world point of the picker's bottom centre, so the list's top sits on the
            // picker's lower edge.
            listRect.position = anchor.TransformPoint(new Vector3(anchor.rect.center.x, anchor.rect.yMin, 0f));
            for (int i = 0; i < options.Count; i++)
            {
                // Copied per iteration so each delegate keeps its own unit code rather than the
                // shared loop index.
                string unitCode = options[i];
                // Row centres start at the list's top edge, go down 4 units of padding, then go
                // down by half a row plus whole rows. With 3 rows and height 98, the centres fall
                // at 30, 0 and -30.
                CreateChildButton(constructorDropdownList.transform, GetUnitOptionLabel(unitCode), 0f, listRect.sizeDelta.y / 2f - 4f - rowHeight * (i + 0.5f), anchor.rect.width + 32f, rowHeight - 2f,
                    delegate ()
                    {
                        // The list is closed before the choice is handed on, so a handler that
                        // rebuilds the content never meets it.
                        CloseConstructorDropdown();
                        onSelected(unitCode);
                    });
            }

            // Drawn above the content's other children.
            constructorDropdownList.transform.SetAsLastSibling();
        }

        private void BindBookConstructorView(BookConstructorView view)
        {
            bookConstructorPanel = view.gameObject;
            bookConstructorTitle = view.TitleText;
            bookConstructorMessage = view.MessageText;
            bookConstructorContent = view.ContentRoot;
            bookNameInput = view.NameInput;
            bookTemplateText = view.TemplateText;
            bookDescriptionText = view.DescriptionText;
            bookOverviewUpgradeCosts = view.OverviewUpgradeCosts;
            bookEditorUpgradeCosts = view.EditorUpgradeCosts;
            authoredConstructorSummaryLevelViews = view.SummaryLevels;
            authoredConstructorLevelViews = view.Levels;
            // Both cost blocks use the same styling at size 14.
            ConfigureResourceAmountBlock(bookOverviewUpgradeCosts, 14);
            ConfigureResourceAmountBlock(bookEditorUpgradeCosts, 14);
            view.BackButton.onClick.AddListener(ShowBookSetup);
            view.PreviousTemplateButton.onClick.AddListener(() => ChangeEditingTemplate(-1));
            view.NextTemplateButton.onClick.AddListener(() => ChangeEditingTemplate(1));
            view.EditorBackButton.onClick.AddListener(CloseBookEditor);
            view.SaveButton.onClick.AddListener(SaveEditingBook);
            foreach (BookConstructorSummaryLevelView summary in authoredConstructorSummaryLevelViews)
            {
                // Read now, so each Edit button opens its own level.
                int capturedLevel = summary.Level;
                summary.EditButton.onClick.AddListener(() => OpenBookLevelEditor(capturedLevel));
            }

            foreach (BookConstructorLevelView level in authoredConstructorLevelViews)
            {
                // Read now, so each Add button adds to its own level.
                int capturedLevel = level.Level;
                level.AddButton.onClick.AddListener(() => AddConstructorEntry(capturedLevel));
            }

            Debug.Log("Static BookConstructorView bound.");
        }

        /// <summary>
        /// Links the authored battle scene to this app, as BuildBattlePanel does for the runtime
        /// battle UI. The grids and spell slots get their behaviours here.
        /// </summary>
        private void BindBattleView(BattleView view)
        {
            authoredBattleView = view;
            battlePanel = view.Panel;
            battleSafeAreaRoot = view.SafeAreaRoot;
            // Applied as soon as the root is known, before any child is read.
            ApplySafeAreaToRoot(battleSafeAreaRoot);
            battleLeftName = view.LeftPlayerName;
            battleRightName = view.RightPlayerName;
            // The resource text arrays are read by position: 0 is health, 1 is mana, 2 is aether.
            leftHealthText = view.LeftResourceTexts[0];
            leftManaText = view.LeftResourceTexts[1];
            leftAetherText = view.LeftResourceTexts[2];
            rightHealthText = view.RightResourceTexts[0];
            rightManaText = view.RightResourceTexts[1];
            rightAetherText = view.RightResourceTexts[2];
            queueContent = view.QueueContent;
            battleTurnLabel = view.TurnLabel;
            battleTimer = view.TimerText;
            battleRoundCounter = view.RoundText;
            battleElapsedTimeCounter = view.ElapsedTimeText;
            leftBattleGrid = BindBattleGrid(view.LeftGridRoot, false);
            // Only the right grid is mirrored.
            rightBattleGrid = BindBattleGrid(view.RightGridRoot, true);
            view.QuitButton.onClick.AddListener(QuitBattle);
            view.OptionsButton.onClick.AddListener(() => ShowOptions(battlePanel));
            battleMessage = view.MessageText;
            combatLogText = view.CombatLogText;
            combatLogScroll = view.CombatLogScroll;
            actionBar = view.ActionBar;
            skillActionButtons = view.SkillButtons;
            for (int i = 0; i < skillActionButtons.Length; i++)
            {
                // Slots count from 1, so button 0 selects slot 1.
                int capturedSlot = i + 1;
                skillActionButtons[i].onClick.AddListener(() => SelectSkillAction(capturedSlot));
                // EnsureComponent reuses an existing SkillHoverTarget, and HoverChanged is
                // assigned rather than added, so a rebind replaces the handler.
                EnsureComponent<SkillHoverTarget>(skillActionButtons[i].gameObject).HoverChanged = HandleSkillHover;
            }

            // The first skill button doubles as the attack button.
            attackActionButton = skillActionButtons[0];
            endTurnActionButton = view.EndTurnButton;
            endTurnActionButton.onClick.AddListener(SkipTurn);
            view.SpellbookButton.onClick.AddListener(ShowSpellbookOverlay);
            spellbookOverlay = view.SpellbookOverlay;
            view.SpellbookCloseButton.onClick.AddListener(HideSpellbookOverlay);
            // Bounded by both arrays, so extra slots on either side are ignored.
            for (int i = 0; i < view.SpellSlots.Length && i < spellSlotObjects.Length; i++)
            {
                spellSlotObjects[i] = view.SpellSlots[i].gameObject;
                var slot = EnsureComponent<SpellSlotView>(spellSlotObjects[i]);
                slot.Index = i;
                // Clicked and HoverChanged are subscribed with +=, so each bind adds a
                // subscription to a reused SpellSlotView.
                slot.Clicked += SelectSpellSlot;
                slot.HoverChanged += HandleSpellSlotHover;
                spellSlotIcons[i] = view.SpellSlotIcons[i];
                spellSlotRemainingTexts[i] = view.SpellSlotRemainingTexts[i];
            }

            battleResultOverlay = view.ResultOverlay;
            battleResultText = view.ResultText;
            battleResultStatisticsMessage = view.ResultStatisticsMessage;
            battleResultPlayerNames = view.ResultPlayerNames;
            battleResultResourceBlocks = view.ResultResourceBlocks;
            battleResultUnitContents = view.ResultUnitContents;
            // A null array counts as empty, and null blocks are skipped.
            foreach (ResourceAmountBlock block in battleResultResourceBlocks ?? Array.Empty<ResourceAmountBlock>())
            {
                if (block != null)
                {
                    ConfigureResourceAmountBlock(block, 14);
                }
            }

            view.ResultConfirmButton.onClick.AddListener(ConfirmBattleResult);
            battleBookChoiceOverlay = view.BookChoiceOverlay;
            battleBookChoiceContent = view.BookChoiceContent;
            battleBookChoiceMessage = view.BookChoiceMessage;
            unitStatsPanel = view.UnitStatsPanel;
            unitStatsText = view.UnitStatsText;
            unitStatsResources = view.UnitStatsResources;
            unitBuffContainer = view.UnitBuffContainer;
            skillTooltipPanel = view.SkillTooltipPanel;
            skillTooltipText = view.SkillTooltipText;
            skillTooltipResources = view.SkillTooltipResources;
            if (unitStatsResources != null)
            {
                ConfigureResourceAmountBlock(unitStatsResources, 16);
            }

            if (skillTooltipResources != null)
            {
                ConfigureResourceAmountBlock(skillTooltipResources, 16);
            }

            // Runs after the resource texts and tooltip fields above have been assigned.
            ConfigureBattleResourceTooltips();
            // Builds the replay HUD once the battle fields are bound.
            BuildReplayHud();
            Debug.Log("Static BattleView bound.");
        }

        private HexBattleGrid BindBattleGrid(RectTransform root, bool mirror)
        {
            // Reuses a HexBattleGrid already on the root, or adds one.
            var grid = EnsureComponent<HexBattleGrid>(root.gameObject);
            grid.Mirror = mirror;
            // Subscribed with +=, so binding the same root twice adds a second set of handlers.
            grid.CellClicked += HandleHexCellClicked;
            grid.CellHoverChanged += HandleHexCellHoverChanged;
            grid.CellHoldChanged += HandleHexCellHoldChanged;
            return grid;
        }

        /// <summary>
        /// Drops every reference into the authored battle scene before it unloads, so nothing
        /// touches its destroyed objects afterwards.
        /// </summary>
        private void ClearBattleViewBindings(BattleView view)
        {
            // Only the bound view is cleared, so unloading an older scene cannot wipe a newer
            // binding.
            if (view == null || view != authoredBattleView)
            {
                return;
            }

            authoredBattleView = null;
            battlePanel = null;
            battleSafeAreaRoot = null;
            battleLeftName = battleRightName = battleTurnLabel = battleTimer = battleRoundCounter = battleElapsedTimeCounter = battleMessage = null;
            leftHealthText = leftManaText = leftAetherText = rightHealthText = rightManaText = rightAetherText = null;
            queueContent = null;
            leftBattleGrid = rightBattleGrid = null;
            combatLogText = null;
            combatLogScroll = null;
            actionBar = null;
            skillActionButtons = null;
            attackActionButton = endTurnActionButton = null;
            spellbookOverlay = null;
            // These arrays belong to the app and are emptied in place, keeping their lengths.
            Array.Clear(spellSlotObjects, 0, spellSlotObjects.Length);
            Array.Clear(spellSlotIcons, 0, spellSlotIcons.Length);
            Array.Clear(spellSlotRemainingTexts, 0, spellSlotRemainingTexts.Length);
            battleResultOverlay = battleBookChoiceOverlay = unitStatsPanel = skillTooltipPanel = replayHud = null;
            battleResultText = battleResultStatisticsMessage = battleBookChoiceMessage = unitStatsText = skillTooltipText = null;
            battleBookChoiceContent = unitBuffContainer = null;
            unitStatsResources = skillTooltipResources = null;
            // The result arrays are replaced with new two-element arrays, one entry per player.
            battleResultPlayerNames = new Text[2];
            battleResultResourceBlocks = new ResourceAmountBlock[2];
            battleResultUnitContents = new RectTransform[2];
        }

        private Sprite LoadUiSprite(string path)
        {
            // Paths are relative to a Resources folder; a missing sprite gives null.
            return Resources.Load<Sprite>(path);
        }

        /// <summary>
        /// Icons and other single sprites live under Resources/Sprites by key. Loaded sprites are
        /// cached by key; a missing key gives null, which is not cached.
        /// </summary>
        private Sprite LoadSpriteByKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            // A cached sprite is returned without touching Resources.
            if (spriteCache.TryGetValue(key, out var cached))
            {
                return cached;
            }

            // For example, key "icon_mana" loads "Sprites/icon_mana".
            var sprite = Resources.Load<Sprite>("Sprites/" + key);
            if (sprite != null)
            {
                // Only found sprites are cached, so a missing key is looked up again on each call.
                spriteCache[key] = sprite;
            }

            return sprite;
        }

        private Sprite GetUnitSprite(BattleUnitDto unit)
        {
            if (IsSpellbookUnit(unit))
            {
                // Spellbook units always draw the spellbook base sprite.
                return spellbookBaseSprite;
            }

            var idle = GetUnitIdleSprite(unit?.unitType);
            // The idle frame for the unit type comes first; the unit's spriteKey is the fallback.
            return idle != null ? idle : LoadSpriteByKey(unit?.spriteKey);
        }

        private void LoadBattleSprites()
        {
            closedSpellbookSprite = LoadUiSprite("UI/spellbook_closed");
            openSpellbookSprite = LoadUiSprite("UI/spellbook_open");
            spellbookBaseSprite = LoadUiSprite("UI/spellbook_base");
            actionPanelSprite = LoadUiSprite("UI/action_panel");
            menuButtonSprite = LoadUiSprite("UI/gothic_button");
            battleBackgroundSprite = LoadUiSprite("UI/battle_background");
            queueFrameSprite = LoadUiSprite("UI/queue_frame");
            endTurnIconSprite = LoadSpriteByKey("icon_end_turn");
            healthIconSprite = LoadSpriteByKey("icon_health");
            manaIconSprite = LoadSpriteByKey("icon_mana");
            aetherIconSprite = LoadSpriteByKey("icon_aether");
            bookUpgradeIconSprite = LoadSpriteByKey("icon_book_upgrade");
            brainRotSmokeSprite = LoadSpriteByKey("vfx_brain_rot_smoke");
            restorationMantraVfxSprite = LoadSpriteByKey("vfx_restoration_mantra");
            cleansingCircleVfxSprite = LoadSpriteByKey("vfx_cleansing_circle");
            // Shader.Find returns null for a shader it cannot find.
            fireballExplosionShader = Shader.Find("ProjectMomentum/FireballExplosion");
            arrowProjectileShader = Shader.Find("ProjectMomentum/ArrowProjectile");
            magicMissileProjectileShader = Shader.Find("ProjectMomentum/MagicMissileProjectile");
            deathBoltProjectileShader = Shader.Find("ProjectMomentum/DeathBoltProjectile");
            holyBeamShader = Shader.Find("ProjectMomentum/HolyBeam");
            holyAngelShader = Shader.Find("ProjectMomentum/HolyAngel");
            brainRotSmokeShader = Shader.Find("ProjectMomentum/BrainRotSmoke");
            saintessVfxShader = Shader.Find("ProjectMomentum/SaintessVfx");
            // The row count comes from each unit's animation row table. Archer, skeleton, skeleton
            // archer and mummy share the compact layout, and necromancer uses the mage layout.
            soldierFrames = LoadUnitFrames("soldier", SoldierAnimationRows.Count);
            mageFrames = LoadUnitFrames("mage", MageAnimationRows.Count);
            priestFrames = LoadUnitFrames("priest", PriestAnimationRows.Count);
            saintessFrames = LoadUnitFrames("saintess", SaintessAnimationRows.Count);
            archerFrames = LoadUnitFrames("archer", CompactUnitAnimationRows.Count);
            armoredSoldierFrames = LoadUnitFrames("armored_soldier", ArmoredSoldierAnimationRows.Count);
            skeletonFrames = LoadUnitFrames("skeleton", CompactUnitAnimationRows.Count);
            skeletonArcherFrames = LoadUnitFrames("skeleton_archer", CompactUnitAnimationRows.Count);
            necromancerFrames = LoadUnitFrames("necromancer", MageAnimationRows.Count);
            mummyFrames = LoadUnitFrames("mummy", CompactUnitAnimationRows.Count);
        }

        /// <summary>
        /// A unit sheet holds one animation per row, top row first, in square frames; the frame
        /// side is the sheet height over its row count.
        /// </summary>
        private static Sprite[,] LoadUnitFrames(string unitType, int rows)
        {
            var texture = Resources.Load<Texture2D>("Units/" + unitType);
            // A missing sheet or a zero row count gives null instead of frames.
            if (texture == null || rows <= 0)
            {
                return null;
            }

            // For example, a 512 by 256 sheet with 4 rows gives 64-pixel frames and 8 columns.
            // Pixels left over from the integer division are ignored.
            int side = texture.height / rows;
            // When rows exceed the sheet height, side is 0 and no columns are made, so there is no
            // division by zero.
            int columns = side > 0 ? texture.width / side : 0;
            var frames = new Sprite[rows, columns];
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    // Texture y starts at the bottom, so row 0, the top row, begins at height
                    // minus one frame side.
                    var rect = new Rect(column * side, texture.height - (row + 1) * side, side, side);
                    // Each frame has a centre pivot and 100 pixels per unit.
                    frames[row, column] = Sprite.Create(texture, rect, new Vector2(0.5f, 0.5f), 100f);
                }
            }

            return frames;
        }
    }
}
