/*
 * Builds the battle screen's overlay and HUD widgets with Unity UI: the post-battle statistics
 * panel, the book-choice dialog, the release-notes viewer, the per-side resource counters and
 * their tooltips, the scrolling combat log and the unit stats popup. Each Build method parents its
 * objects to battlePanel or a screen panel, stores the parts later code fills in as fields, and
 * leaves modal overlays inactive until shown. EnsurePostCombatStatisticsContent rebuilds the
 * statistics widgets on an existing result panel when any of them is missing. The changelog path
 * runs ShowPendingChangelog, then ClosePendingChangelog through the Continue button, which hides
 * the overlay and acknowledges the shown version through apiClient. Resource tooltips depend on
 * the object layout made by CreateResourceCounter.
 */
using System.Linq;
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectMomentum.Client {
    public sealed partial class ProjectMomentumApp : MonoBehaviour {
        /// <summary>
        /// Builds a full-screen dimmer at 62% black over the battle panel with a framed result
        /// panel on top. The panel holds a headline, a statistics message line and two player
        /// columns. Every per-player array is sized 2 and indexed by player: 0 is the left column
        /// (x -260) and 1 is the right (x 260). The overlay is deactivated at the end, so it stays
        /// hidden until shown.
        /// </summary>
        void BuildBattleResultOverlay() {
            battleResultOverlay = new GameObject("Battle Result Overlay");
            battleResultOverlay.transform.SetParent(battlePanel.transform, false);
            battleResultOverlay.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.62f);
            Stretch(battleResultOverlay.GetComponent<RectTransform>());

            var panel = CreatePanel("Battle Result Panel", battleResultOverlay.transform, GothicPanel);
            AddGothicFrame(panel, true);
            SetChildRect(panel.GetComponent<RectTransform>(), 0f, 0f, 1080f, 650f);
            battleResultText = CreateText(panel.transform, string.Empty, 32, TextAnchor.MiddleCenter, Color.white);
            battleResultText.raycastTarget = false;
            SetChildRect(battleResultText.rectTransform, 0f, 285f, 940f, 48f);
            battleResultStatisticsMessage = CreateText(panel.transform, string.Empty, 15, TextAnchor.MiddleCenter, GothicGold);
            SetChildRect(battleResultStatisticsMessage.rectTransform, 0f, 247f, 940f, 28f);
            // These three arrays are what EnsurePostCombatStatisticsContent checks for
            // completeness, so they must stay length 2 with no null entries.
            battleResultPlayerNames = new Text[2];
            battleResultResourceBlocks = new ResourceAmountBlock[2];
            battleResultUnitContents = new RectTransform[2];

            for (var playerIndex = 0; playerIndex < 2; playerIndex++) {
                // Each column is 500 wide, so centres at ±260 leave a 20-unit gap between the
                // columns.
                var x = playerIndex == 0 ? -260f : 260f;
                var column = CreatePanel("Player " + (playerIndex + 1) + " Statistics", panel.transform,
                    new Color32(20, 17, 18, 238));
                SetChildRect(column.GetComponent<RectTransform>(), x, -8f, 500f, 470f);
                battleResultPlayerNames[playerIndex] = CreateText(column.transform, string.Empty, 22,
                    TextAnchor.MiddleCenter, GothicIvory);
                SetChildRect(battleResultPlayerNames[playerIndex].rectTransform, 0f, 194f, 450f, 36f);

                var resourcesObject = new GameObject("Resources", typeof(RectTransform));
                resourcesObject.transform.SetParent(column.transform, false);
                battleResultResourceBlocks[playerIndex] = resourcesObject.AddComponent<ResourceAmountBlock>();
                SetChildRect(resourcesObject.GetComponent<RectTransform>(), 0f, 122f, 460f, 52f);
                ConfigureResourceAmountBlock(battleResultResourceBlocks[playerIndex], 14);
                // Starts the block empty so no resource lines show until real results are set.
                battleResultResourceBlocks[playerIndex].SetLines(Array.Empty<ResourceAmountLine>());

                // Header x offsets run left to right for UNIT TYPE, DEALT, TAKEN, HEALED and
                // KILLS. Rows added to the unit content container further down have to line up
                // with these columns.
                CreateBattleStatisticsHeader(column.transform, "UNIT TYPE", -145f, 170f, TextAnchor.MiddleLeft);
                CreateBattleStatisticsHeader(column.transform, "DEALT", -25f, 70f, TextAnchor.MiddleCenter);
                CreateBattleStatisticsHeader(column.transform, "TAKEN", 55f, 70f, TextAnchor.MiddleCenter);
                CreateBattleStatisticsHeader(column.transform, "HEALED", 135f, 70f, TextAnchor.MiddleCenter);
                CreateBattleStatisticsHeader(column.transform, "KILLS", 200f, 60f, TextAnchor.MiddleCenter);

                // Empty container 250 high under the headers. Per-unit-type rows are added here
                // later.
                var unitContentObject = new GameObject("Unit Type Statistics", typeof(RectTransform));
                unitContentObject.transform.SetParent(column.transform, false);
                battleResultUnitContents[playerIndex] = unitContentObject.GetComponent<RectTransform>();
                SetChildRect(battleResultUnitContents[playerIndex], 0f, -76f, 460f, 250f);
            }

            // The OK button hands control to ConfirmBattleResult.
            CreateChildButton(panel.transform, "OK", 0f, -292f, 220f, 46f, ConfirmBattleResult);
            battleResultOverlay.SetActive(false);
        }

        /// <summary>
        /// Creates one bold gold column label at height 70 in a statistics column. Only x, width
        /// and alignment change, so all five headers sit on one row. The Text is returned, but the
        /// shown callers ignore it.
        /// </summary>
        Text CreateBattleStatisticsHeader(Transform parent, string label, float x, float width,
            TextAnchor alignment) {
            var header = CreateText(parent, label, 13, alignment, GothicGold);
            header.fontStyle = FontStyle.Bold;
            SetChildRect(header.rectTransform, x, 70f, width, 24f);
            return header;
        }

        /// <summary>
        /// Adds the two-column statistics layout to a result panel that already exists, using the
        /// same sizes and offsets as BuildBattleResultOverlay. It does nothing when
        /// battleResultText is null, because the panel is found only through that text's parent. It
        /// also does nothing when every statistics field is present with two non-null entries, so
        /// it can be called repeatedly.
        /// </summary>
        void EnsurePostCombatStatisticsContent() {
            if (battleResultText == null) {
                return;
            }
            // Passes only if all three arrays have exactly two entries and each entry is non-null.
            // For example, a missing right-hand resource block (index 1 null) fails this check and
            // causes a full rebuild.
            if (battleResultStatisticsMessage != null && battleResultPlayerNames != null &&
                battleResultPlayerNames.Length == 2 && battleResultPlayerNames.All(value => value != null) &&
                battleResultResourceBlocks != null && battleResultResourceBlocks.Length == 2 &&
                battleResultResourceBlocks.All(value => value != null) && battleResultUnitContents != null &&
                battleResultUnitContents.Length == 2 && battleResultUnitContents.All(value => value != null)) {
                return;
            }

            // The `as` cast gives null if the parent is a plain Transform. The method then stops
            // before resizing anything.
            var panelRect = battleResultText.transform.parent as RectTransform;
            if (panelRect == null) {
                return;
            }
            var panel = panelRect.transform;
            // Resizes the existing panel and headline to the values BuildBattleResultOverlay uses,
            // so the new columns fit.
            SetChildRect(panelRect, 0f, 0f, 1080f, 650f);
            battleResultText.fontSize = 32;
            SetChildRect(battleResultText.rectTransform, 0f, 285f, 940f, 48f);
            battleResultStatisticsMessage = CreateText(panel, string.Empty, 15, TextAnchor.MiddleCenter, GothicGold);
            battleResultStatisticsMessage.gameObject.name = "Statistics Message";
            SetChildRect(battleResultStatisticsMessage.rectTransform, 0f, 247f, 940f, 28f);
            // Replaces all three arrays at once, so the fields that pass the check above all come
            // from this one rebuild.
            battleResultPlayerNames = new Text[2];
            battleResultResourceBlocks = new ResourceAmountBlock[2];
            battleResultUnitContents = new RectTransform[2];

            for (var playerIndex = 0; playerIndex < 2; playerIndex++) {
                var x = playerIndex == 0 ? -260f : 260f;
                var column = CreatePanel("Player " + (playerIndex + 1) + " Statistics", panel,
                    new Color32(20, 17, 18, 238));
                SetChildRect(column.GetComponent<RectTransform>(), x, -8f, 500f, 470f);
                battleResultPlayerNames[playerIndex] = CreateText(column.transform, string.Empty, 22,
                    TextAnchor.MiddleCenter, GothicIvory);
                SetChildRect(battleResultPlayerNames[playerIndex].rectTransform, 0f, 194f, 450f, 36f);
                var resourcesObject = new GameObject("Resources", typeof(RectTransform));
                resourcesObject.transform.SetParent(column.transform, false);
                battleResultResourceBlocks[playerIndex] = resourcesObject.AddComponent<ResourceAmountBlock>();
                SetChildRect(resourcesObject.GetComponent<RectTransform>(), 0f, 122f, 460f, 52f);
                ConfigureResourceAmountBlock(battleResultResourceBlocks[playerIndex], 14);
                battleResultResourceBlocks[playerIndex].SetLines(Array.Empty<ResourceAmountLine>());
                CreateBattleStatisticsHeader(column.transform, "UNIT TYPE", -145f, 170f, TextAnchor.MiddleLeft);
                CreateBattleStatisticsHeader(column.transform, "DEALT", -25f, 70f, TextAnchor.MiddleCenter);
                CreateBattleStatisticsHeader(column.transform, "TAKEN", 55f, 70f, TextAnchor.MiddleCenter);
                CreateBattleStatisticsHeader(column.transform, "HEALED", 135f, 70f, TextAnchor.MiddleCenter);
                CreateBattleStatisticsHeader(column.transform, "KILLS", 200f, 60f, TextAnchor.MiddleCenter);
                var unitContentObject = new GameObject("Unit Type Statistics", typeof(RectTransform));
                unitContentObject.transform.SetParent(column.transform, false);
                battleResultUnitContents[playerIndex] = unitContentObject.GetComponent<RectTransform>();
                SetChildRect(battleResultUnitContents[playerIndex], 0f, -76f, 460f, 250f);
            }

            // Passing true includes inactive objects in the search. The first Button under the
            // panel is treated as the OK button and moved below the columns.
            var okButton = panel.GetComponentInChildren<Button>(true);
            if (okButton != null) {
                SetChildRect((RectTransform)okButton.transform, 0f, -292f, 220f, 46f);
            }
        }

        /// <summary>
        /// Builds a hidden modal over the battle panel: a 68% black dimmer, a framed 560×420 panel
        /// titled OPEN A BOOK, an empty content container and a message line.
        /// battleBookChoiceContent and battleBookChoiceMessage are left empty for later code to
        /// fill.
        /// </summary>
        void BuildBattleBookChoiceOverlay() {
            battleBookChoiceOverlay = new GameObject("Battle Book Choice Overlay");
            battleBookChoiceOverlay.transform.SetParent(battlePanel.transform, false);
            battleBookChoiceOverlay.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.68f);
            Stretch(battleBookChoiceOverlay.GetComponent<RectTransform>());

            var panel = CreatePanel("Battle Book Choice Panel", battleBookChoiceOverlay.transform, GothicPanel);
            AddGothicFrame(panel, true);
            SetChildRect(panel.GetComponent<RectTransform>(), 0f, -20f, 560f, 420f);
            var title = CreateText(panel.transform, "OPEN A BOOK", 27, TextAnchor.MiddleCenter, GothicIvory);
            title.font = titleFont; title.fontStyle = FontStyle.Bold;
            SetChildRect(title.rectTransform, 0f, 158f, 480f, 48f);
            battleBookChoiceContent = new GameObject("Battle Book Choice Content").AddComponent<RectTransform>();
            battleBookChoiceContent.transform.SetParent(panel.transform, false);
            SetChildRect(battleBookChoiceContent, 0f, 12f, 500f, 250f);
            battleBookChoiceMessage = CreateText(panel.transform, string.Empty, 15, TextAnchor.MiddleCenter, GothicGold);
            SetChildRect(battleBookChoiceMessage.rectTransform, 0f, -160f, 500f, 34f);

            battleBookChoiceOverlay.SetActive(false);
        }

        /// <summary>
        /// Builds the release-notes modal. It has a vertically scrolling text area with a thin gold
        /// scrollbar on the right and a Continue button wired to ClosePendingChangelog. The text's
        /// height grows with its content, so the ScrollRect can scroll long notes.
        /// </summary>
        void BuildChangelogOverlay() {
            changelogOverlay = CreateScreenPanel("Changelog Overlay");
            // Alpha 188 of 255 darkens what is behind the overlay by about 74%.
            changelogOverlay.GetComponent<Image>().color = new Color32(0, 0, 0, 188);

            var panel = CreatePanel("Release Notes", changelogOverlay.transform, GothicPanel);
            AddGothicFrame(panel, true);
            SetChildRect(panel.GetComponent<RectTransform>(), 0f, 0f, 760f, 600f);
            var title = CreateText(panel.transform, "RELEASE NOTES", 28, TextAnchor.MiddleCenter, GothicIvory);
            title.font = titleFont; title.fontStyle = FontStyle.Bold;
            SetChildRect(title.rectTransform, 0f, 258f, 640f, 46f);

            var scrollObject = CreatePanel("Release Notes Scroll", panel.transform, GothicPanelInset);
            SetChildRect(scrollObject.GetComponent<RectTransform>(), 0f, 20f, 660f, 410f);
            var scroll = scrollObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement stops the content at its edges instead of letting it bounce past
            // them.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 28f;

            var viewport = new GameObject("Viewport");
            viewport.transform.SetParent(scrollObject.transform, false);
            // A Mask clips to its own graphic, so the viewport needs an Image. Alpha 0.01 together
            // with showMaskGraphic = false keeps the clipping area and hides the image.
            viewport.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f);
            viewport.AddComponent<Mask>().showMaskGraphic = false;
            var viewportRect = viewport.GetComponent<RectTransform>();
            Stretch(viewportRect, 14f, 12f, 24f, 12f);

            changelogText = CreateText(viewport.transform, string.Empty, 15, TextAnchor.UpperLeft, GothicIvory);
            changelogText.horizontalOverflow = HorizontalWrapMode.Wrap;
            changelogText.verticalOverflow = VerticalWrapMode.Overflow;
            var content = changelogText.rectTransform;
            // Anchors the text across the top of the viewport with a top pivot, so it grows
            // downward from the top as text is added.
            content.anchorMin = new Vector2(0f, 1f); content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f); content.anchoredPosition = Vector2.zero;
            content.sizeDelta = Vector2.zero;
            // PreferredSize makes the rect's height follow the wrapped text height. That height is
            // what the ScrollRect measures to work out how far the content can scroll.
            changelogText.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scrollbar = new GameObject("Scrollbar");
            scrollbar.transform.SetParent(scrollObject.transform, false);
            scrollbar.AddComponent<Image>().color = new Color32(28, 23, 21, 255);
            var scrollbarRect = scrollbar.GetComponent<RectTransform>();
            scrollbarRect.anchorMin = new Vector2(1f, 0f); scrollbarRect.anchorMax = new Vector2(1f, 1f);
            // The offsets pin the bar to the right edge: x from -18 to -8 makes it 10 units wide,
            // and it is inset 12 units at the top and bottom.
            scrollbarRect.pivot = new Vector2(1f, 0.5f); scrollbarRect.offsetMin = new Vector2(-18f, 12f);
            scrollbarRect.offsetMax = new Vector2(-8f, -12f);
            var handle = new GameObject("Handle");
            handle.transform.SetParent(scrollbar.transform, false);
            var handleImage = handle.AddComponent<Image>(); handleImage.color = GothicGold;
            // The handle is inset 1 unit on each side, so a strip of the darker track shows around
            // it.
            Stretch(handle.GetComponent<RectTransform>(), 1f, 1f, 1f, 1f);
            var scrollbarComponent = scrollbar.AddComponent<Scrollbar>();
            scrollbarComponent.handleRect = handle.GetComponent<RectTransform>();
            scrollbarComponent.targetGraphic = handleImage;
            // BottomToTop matches the ScrollRect's vertical normalized position, where 0 is the
            // bottom.
            scrollbarComponent.direction = Scrollbar.Direction.BottomToTop;
            scroll.viewport = viewportRect;
            scroll.content = content;
            scroll.verticalScrollbar = scrollbarComponent;

            CreateChildButton(panel.transform, "Continue", 0f, -258f, 240f, 46f, ClosePendingChangelog);
            changelogOverlay.SetActive(false);
        }

        /// <summary>
        /// Shows the given release notes. It returns early if BuildChangelogOverlay has not run.
        /// changelog must be non-null, because FormatChangelog reads its fields directly.
        /// </summary>
        void ShowPendingChangelog(ChangelogReleaseDto changelog) {
            if (changelogOverlay == null || changelogText == null) {
                return;
            }
            // Stored so ClosePendingChangelog knows which version to acknowledge.
            visibleChangelog = changelog;
            changelogText.text = FormatChangelog(changelog);
            if (canvas != null) {
                // Raises the whole canvas to sorting order 10 while the notes are open.
                // HidePendingChangelog puts it back to 0.
                canvas.sortingOrder = 10;
            }
            changelogOverlay.SetActive(true);
            // Last sibling draws on top of the other children of the same parent.
            changelogOverlay.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Handler for the Continue button. It hides the notes and then acknowledges the version
        /// that was shown.
        /// </summary>
        void ClosePendingChangelog() {
            // The version has to be read before HidePendingChangelog, because that call sets
            // visibleChangelog to null.
            var version = visibleChangelog?.version;
            HidePendingChangelog();
            if (!string.IsNullOrEmpty(version)) {
                // Sends the acknowledgement only when a version is known. The callback does
                // nothing, so the reply has no effect here.
                StartCoroutine(apiClient.AcknowledgeChangelog(version, _ => { }));
            }
        }

        /// <summary>
        /// Clears the stored changelog, resets canvas sorting to 0 and hides the overlay. Each step
        /// is skipped if its object is null, so this can be called whether or not the overlay was
        /// built.
        /// </summary>
        void HidePendingChangelog() {
            visibleChangelog = null;
            if (canvas != null) {
                canvas.sortingOrder = 0;
            }
            if (changelogOverlay != null) {
                changelogOverlay.SetActive(false);
            }
        }

        /// <summary>
        /// Turns a release into plain text. The first line is the title, or "Release " plus the
        /// version when the title is null or empty. Highlights and Changes follow, then Balance
        /// changes. For example, an admin change labelled "Knight" with one field hp 100→120 gives
        /// "- Knight" followed by "  hp: 100 -&gt; 120".
        /// </summary>
        static string FormatChangelog(ChangelogReleaseDto changelog) {
            var text = new StringBuilder();
            text.AppendLine(string.IsNullOrEmpty(changelog.title) ? "Release " + changelog.version : changelog.title);
            AppendSection(text, "Highlights", changelog.highlights);
            AppendSection(text, "Changes", changelog.changes);
            // The Balance changes heading is written whenever the array has entries, even if every
            // entry is null and no lines follow it.
            if (changelog.adminChanges != null && changelog.adminChanges.Length > 0) {
                text.AppendLine();
                text.AppendLine("Balance changes");
                foreach (var change in changelog.adminChanges) {
                    if (change == null) {
                        continue;
                    }
                    text.AppendLine("- " + change.label);
                    // Null labels or values concatenate as empty text, so a field with a null
                    // before gives "  hp:  -> 120".
                    if (change.fields != null) {
                        foreach (var field in change.fields) {
                            if (field != null) {
                                text.AppendLine("  " + field.name + ": " + field.before + " -> " + field.after);
                            }
                        }
                    }
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// Appends a titled bullet list preceded by a blank line. A null or empty array adds
        /// nothing, not even the heading. Null or empty items are skipped, but the heading is still
        /// written if every item is skipped.
        /// </summary>
        static void AppendSection(StringBuilder text, string title, string[] items) {
            if (items == null || items.Length == 0) {
                return;
            }
            text.AppendLine();
            text.AppendLine(title);
            foreach (var item in items) {
                if (!string.IsNullOrEmpty(item)) {
                    text.AppendLine("- " + item);
                }
            }
        }

        /// <summary>
        /// Builds one side's row of three counters (health, mana, aether) at x ±510, y -166. The
        /// returned Text objects go into the left or right fields, and those fields are what
        /// ConfigureBattleResourceTooltips later reads.
        /// </summary>
        void CreateResourceBar(bool rightSide) {
            var parent = new GameObject(rightSide ? "Right Resources" : "Left Resources");
            parent.transform.SetParent(battlePanel.transform, false);
            SetRect(parent.AddComponent<RectTransform>(), rightSide ? 510f : -510f, -166f, 230f, 30f);
            // Counters sit 66 apart, and each counter is 62 wide. Health starts at "500", and mana
            // and aether start at "0" until updated.
            var health = CreateResourceCounter(parent.transform, healthIconSprite, "500", -66f);
            var mana = CreateResourceCounter(parent.transform, manaIconSprite, "0", 0f);
            var aether = CreateResourceCounter(parent.transform, aetherIconSprite, "0", 66f);
            if (rightSide) {
                rightHealthText = health;
                rightManaText = mana;
                rightAetherText = aether;
            } else {
                leftHealthText = health;
                leftManaText = mana;
                leftAetherText = aether;
            }
        }

        /// <summary>
        /// Creates a 62-wide counter object holding an icon named "Icon" at x -17 and a value text
        /// at x 16. The Text is returned, and its parent is the counter object.
        /// ConfigureBattleResourceTooltip relies on that parent and on the "Icon" name.
        /// </summary>
        Text CreateResourceCounter(Transform parent, Sprite sprite, string value, float x) {
            var counter = new GameObject("Resource");
            counter.transform.SetParent(parent, false);
            SetChildRect(counter.AddComponent<RectTransform>(), x, 0f, 62f, 28f);

            var icon = new GameObject("Icon");
            icon.transform.SetParent(counter.transform, false);
            var image = icon.AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            // The icon ignores raycasts, so hovering it does not target the image itself.
            image.raycastTarget = false;
            SetChildRect(image.rectTransform, -17f, 0f, 24f, 24f);

            var text = CreateText(counter.transform, value, 15, TextAnchor.MiddleLeft,
                new Color(0.92f, 0.94f, 1f, 1f));
            SetChildRect(text.rectTransform, 16f, 0f, 34f, 24f);
            return text;
        }

        /// <summary>
        /// Gives each side's health, mana and aether counters the same title and description. Each
        /// call returns without doing anything if the counter has not been created yet.
        /// </summary>
        void ConfigureBattleResourceTooltips() {
            ConfigureBattleResourceTooltip(leftHealthText, "Health",
                "Used to summon units. When it reaches 0, you lose the game.");
            ConfigureBattleResourceTooltip(rightHealthText, "Health",
                "Used to summon units. When it reaches 0, you lose the game.");
            ConfigureBattleResourceTooltip(leftManaText, "Mana",
                "Used to activate units' skills.");
            ConfigureBattleResourceTooltip(rightManaText, "Mana",
                "Used to activate units' skills.");
            ConfigureBattleResourceTooltip(leftAetherText, "Aether",
                "Used to summon advanced units.");
            ConfigureBattleResourceTooltip(rightAetherText, "Aether",
                "Used to summon advanced units.");
        }

        /// <summary>
        /// Turns a counter into one hover area. It finds the counter through the value text's
        /// parent, makes that parent the only raycast target, and attaches a SkillHoverTarget that
        /// carries a plain title and description instead of a skill.
        /// </summary>
        void ConfigureBattleResourceTooltip(Text valueText, string title, string description) {
            // The pattern match fails when the parent is not a RectTransform. That happens if the
            // Text was not made by CreateResourceCounter.
            if (valueText == null || !(valueText.transform.parent is RectTransform rect)) {
                return;
            }
            // With raycasts off on the text, pointer events pass through it to the counter behind.
            valueText.raycastTarget = false;
            var graphic = rect.GetComponent<Graphic>();
            if (graphic == null) {
                // A UI element needs a Graphic to receive raycasts. A fully clear Image gives the
                // counter one without drawing anything.
                graphic = rect.gameObject.AddComponent<Image>();
                graphic.color = Color.clear;
            }
            graphic.raycastTarget = true;
            var icon = rect.Find("Icon")?.GetComponent<Graphic>();
            if (icon != null) {
                // The parent rectangle owns the complete hover area.
                icon.raycastTarget = false;
            }

            // Every field on the hover target is overwritten, so calling this again for the same
            // counter resets it rather than mixing old values in.
            var target = EnsureComponent<SkillHoverTarget>(rect.gameObject);
            target.Skill = null;
            target.TooltipTitle = title;
            target.TooltipDescription = description;
            target.Hotkey = string.Empty;
            // Resource hovers go through the same handler as skill hovers, with Skill set to null
            // and an empty hotkey.
            target.HoverChanged = HandleSkillHover;
        }

        /// <summary>
        /// Builds the scrolling combat log in the bottom-left corner, 360×160. It uses the same
        /// viewport, mask, growing-text and right-side scrollbar setup as the release notes. Later
        /// code writes to combatLogText and scrolls combatLogScroll.
        /// </summary>
        void BuildCombatLog() {
            var panel = CreatePanel("Combat Log", battlePanel.transform, GothicPanelInset);
            AddGothicFrame(panel, false);
            SetBottomLeftRect(panel.GetComponent<RectTransform>(), 16f, 16f, 360f, 160f);
            combatLogScroll = panel.AddComponent<ScrollRect>();
            combatLogScroll.horizontal = false;
            combatLogScroll.vertical = true;
            combatLogScroll.movementType = ScrollRect.MovementType.Clamped;
            combatLogScroll.scrollSensitivity = 24f;

            var viewport = new GameObject("Viewport");
            viewport.transform.SetParent(panel.transform, false);
            viewport.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f);
            viewport.AddComponent<Mask>().showMaskGraphic = false;
            var viewportRect = viewport.GetComponent<RectTransform>();
            // The larger third inset (24) leaves room for the 10-wide scrollbar on the right edge.
            Stretch(viewportRect, 12f, 10f, 24f, 10f);

            combatLogText = CreateText(viewport.transform, string.Empty, 13, TextAnchor.UpperLeft,
                new Color(0.88f, 0.91f, 0.98f, 1f));
            combatLogText.horizontalOverflow = HorizontalWrapMode.Wrap;
            combatLogText.verticalOverflow = VerticalWrapMode.Overflow;
            var contentRect = combatLogText.rectTransform;
            contentRect.anchorMin = new Vector2(0f, 1f); contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.anchoredPosition = Vector2.zero;
            contentRect.sizeDelta = Vector2.zero;
            // The height follows the text, so every appended line makes the scrollable content
            // taller.
            combatLogText.gameObject.AddComponent<ContentSizeFitter>()
                .verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scrollbar = new GameObject("Scrollbar");
            scrollbar.transform.SetParent(panel.transform, false);
            scrollbar.AddComponent<Image>().color = new Color(0.12f, 0.14f, 0.19f, 0.90f);
            var scrollbarRect = scrollbar.GetComponent<RectTransform>();
            scrollbarRect.anchorMin = new Vector2(1f, 0f); scrollbarRect.anchorMax = new Vector2(1f, 1f);
            // Inset 10 at the top and bottom to match the viewport's vertical insets.
            scrollbarRect.pivot = new Vector2(1f, 0.5f); scrollbarRect.offsetMin = new Vector2(-18f, 10f);
            scrollbarRect.offsetMax = new Vector2(-8f, -10f);
            var handle = new GameObject("Handle");
            handle.transform.SetParent(scrollbar.transform, false);
            var handleImage = handle.AddComponent<Image>();
            handleImage.color = GothicGold;
            Stretch(handle.GetComponent<RectTransform>(), 1f, 1f, 1f, 1f);
            var scrollbarComponent = scrollbar.AddComponent<Scrollbar>();
            scrollbarComponent.handleRect = handle.GetComponent<RectTransform>();
            scrollbarComponent.targetGraphic = handleImage;
            scrollbarComponent.direction = Scrollbar.Direction.BottomToTop;

            combatLogScroll.viewport = viewportRect;
            combatLogScroll.content = contentRect;
            combatLogScroll.verticalScrollbar = scrollbarComponent;
        }

        /// <summary>
        /// Builds a hidden 600×260 unit info popup. It holds a header text, a resource block and a
        /// buff container, all anchored to the top edge. Raycasts are off on the panel background
        /// and the header text, so the popup does not intercept pointer input over the battlefield.
        /// </summary>
        void BuildUnitStatsPanel() {
            unitStatsPanel = CreatePanel("Unit Stats", battlePanel.transform, GothicPanel);
            AddGothicFrame(unitStatsPanel, true);
            unitStatsPanel.GetComponent<Image>().raycastTarget = false;
            SetChildRect(unitStatsPanel.GetComponent<RectTransform>(), 0f, 0f, 600f, 260f);
            unitStatsText = CreateText(unitStatsPanel.transform, string.Empty, 20,
                TextAnchor.UpperLeft, GothicIvory);
            unitStatsText.raycastTarget = false;
            // Truncate cuts off lines that do not fit in the 76-unit-high text box.
            unitStatsText.verticalOverflow = VerticalWrapMode.Truncate;
            AddPopupTextShadow(unitStatsText);
            unitStatsText.rectTransform.anchorMin = new Vector2(0f, 1f);
            unitStatsText.rectTransform.anchorMax = new Vector2(1f, 1f);
            unitStatsText.rectTransform.pivot = new Vector2(0.5f, 1f);
            unitStatsText.rectTransform.anchoredPosition = new Vector2(0f, -8f);
            // -20 width makes the text 20 narrower than the panel, 10 each side. The box is 76
            // high, starting 8 below the top.
            unitStatsText.rectTransform.sizeDelta = new Vector2(-20f, 76f);

            var resources = new GameObject("Resources");
            resources.transform.SetParent(unitStatsPanel.transform, false);
            unitStatsResources = resources.AddComponent<ResourceAmountBlock>();
            var resourceRect = resources.GetComponent<RectTransform>();
            resourceRect.anchorMin = new Vector2(0f, 1f);
            resourceRect.anchorMax = new Vector2(1f, 1f);
            resourceRect.pivot = new Vector2(0.5f, 1f);
            resourceRect.anchoredPosition = new Vector2(0f, -92f);
            // The block is 40 narrower than the panel, 20 each side, with zero height from the
            // anchors. Its top sits 92 below the panel's top, just under the 8 + 76 text box.
            resourceRect.sizeDelta = new Vector2(-40f, 0f);
            ConfigureResourceAmountBlock(unitStatsResources, 16);
            unitStatsResources.SetLines(Array.Empty<ResourceAmountLine>());

            var buffs = new GameObject("Buffs");
            buffs.transform.SetParent(unitStatsPanel.transform, false);
            unitBuffContainer = buffs.AddComponent<RectTransform>();
            unitBuffContainer.anchorMin = new Vector2(0f, 1f);
            unitBuffContainer.anchorMax = new Vector2(1f, 1f);
            unitBuffContainer.pivot = new Vector2(0.5f, 1f);
            // The buff container's top is at the same -92 position as the resource block, and its
            // width matches the panel exactly.
            unitBuffContainer.anchoredPosition = new Vector2(0f, -92f);
            unitBuffContainer.sizeDelta = Vector2.zero;
            unitStatsPanel.SetActive(false);
        }
    }
}
