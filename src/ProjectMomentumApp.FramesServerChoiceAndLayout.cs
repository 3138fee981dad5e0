/*
 * Plays battle unit sprite animations and builds the client's shell UI: server choice, the login
 * fields and the screen layout. A unit's frames come from a two-dimensional sprite sheet for its
 * type. GetUnitSheet picks the sheet, TryGetUnitAnimationRow maps the animation to a row through a
 * per-type row table, and GetFramesFromSheet copies that row, falling back to one Idle frame.
 * PlayUnitFramesOnce then hands the frames to the image's UnitSpriteAnimator or to the
 * PlayFramesOnce coroutine. Switching servers flips selectedServerUrl between LocalServerUrl and
 * ZurichServerUrl, saves it to PlayerPrefs, points apiClient at it, reloads saved credentials and
 * starts a version check; a request counter drops replies that arrive late. The remaining methods
 * build panels, inputs and toggles in code and fit the UI roots to the screen's safe area.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ProjectMomentum.Client.Security;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
    public sealed partial class ProjectMomentumApp : MonoBehaviour
    {
        /// <summary>
        /// Puts a unit into its death pose. The unit's object needs a "Unit Visual" child with an
        /// Image, and the unit must be one of the listed types. The looping animator is disabled,
        /// the health bar is hidden, and the Dead row plays once. If the sheet has no Dead row,
        /// GetUnitFrames falls back to a single Idle frame, and that frame is shown instead.
        /// </summary>
        private void PlayDeathAnimation(BattleUnitDto unit, GameObject unitObject)
        {
            if (unit == null || unitObject == null)
            {
                return;
            }

            // These comparisons are ordinal and case-sensitive. A type such as "Mage" passes the
            // case-insensitive IsAnimatedUnitType but returns here.
            if (unit.unitType != "soldier" && unit.unitType != "mage" &&
                unit.unitType != "priest" && unit.unitType != "saintess" && unit.unitType != "archer" &&
                unit.unitType != "armored_soldier" && unit.unitType != "skeleton" && unit.unitType != "skeleton_archer" &&
                unit.unitType != "necromancer" && unit.unitType != "mummy")
            {
                return;
            }

            var unitVisualTransform = unitObject.transform.Find("Unit Visual");
            var unitVisual = unitVisualTransform != null ? unitVisualTransform.GetComponent<Image>() : null;
            if (unitVisual == null)
            {
                return;
            }

            var animator = unitVisual.GetComponent<UnitSpriteAnimator>();
            if (animator != null)
            {
                // With the animator disabled, it no longer replaces the sprite while the death
                // coroutine runs. Because PlayUnitFramesOnce checks enabled, any later one-shot on
                // this image also goes through the coroutine.
                animator.enabled = false;
            }

            var healthBackTransform = unitObject.transform.Find("Health Bar Back");
            var healthBack = healthBackTransform != null ? healthBackTransform.gameObject : null;
            if (healthBack != null)
            {
                healthBack.SetActive(false);
            }

            var deadFrames = GetUnitFrames(unit, UnitAnimation.Dead);
            if (deadFrames.Length > 0)
            {
                // The last Dead frame is passed as the final sprite, so the corpse pose stays
                // after the loop ends.
                StartCoroutine(PlayFramesOnce(unitVisual, deadFrames, deadFrames[deadFrames.Length - 1], UnitAnimationFrameDuration));
            }
        }

        /// <summary>
        /// Uses the image's UnitSpriteAnimator only while that animator is enabled, so the
        /// component that owns the looping animation also runs the one-shot. With no animator, or a
        /// disabled one as after death, it starts PlayFramesOnce on this behaviour instead. A null
        /// image, or null or empty frames, does nothing.
        /// </summary>
        private void PlayUnitFramesOnce(Image image, Sprite[] frames, Sprite finalFrame, float frameDuration, int extraHoldFrameIndex = -1, float extraHoldDuration = 0f)
        {
            if (image == null || frames == null || frames.Length == 0)
            {
                return;
            }

            var animator = image.GetComponent<UnitSpriteAnimator>();
            if (animator != null && animator.enabled)
            {
                animator.PlayOnce(frames, finalFrame, frameDuration, extraHoldFrameIndex, extraHoldDuration);
                return;
            }

            StartCoroutine(PlayFramesOnce(image, frames, finalFrame, frameDuration, extraHoldFrameIndex, extraHoldDuration));
        }

        /// <summary>
        /// Shows each frame for frameDuration. The frame whose index equals extraHoldFrameIndex
        /// gets extraHoldDuration more, with negatives treated as 0, and the default -1 matches no
        /// frame. Example: 4 frames at 0.1s with hold index 2 and 0.3s extra wait 0.1, 0.1, 0.4 and
        /// 0.1, 0.7s in all, and then finalFrame is shown.
        /// </summary>
        private IEnumerator PlayFramesOnce(Image image, Sprite[] frames, Sprite finalFrame, float frameDuration, int extraHoldFrameIndex = -1, float extraHoldDuration = 0f)
        {
            if (image == null || frames == null || frames.Length == 0)
            {
                yield break;
            }

            for (var frameIndex = 0; frameIndex < frames.Length; frameIndex++)
            {
                // Unity's overloaded null check becomes true once the image is destroyed, so the
                // loop stops if the unit was removed during a wait.
                if (image == null)
                {
                    yield break;
                }

                image.sprite = frames[frameIndex];
                var duration = frameDuration + (frameIndex == extraHoldFrameIndex ? Mathf.Max(0f, extraHoldDuration) : 0f);
                yield return new WaitForSeconds(duration);
            }

            if (image != null)
            {
                image.sprite = finalFrame;
            }
        }

        private static void SetHealthFill(RectTransform fill, BattleUnitDto unit)
        {
            // Example: health 30 of maxHealth 120 gives 0.25, so anchorMax.x is 0.25 and the fill
            // covers the left quarter of the bar. A maxHealth of 0 or less gives an empty bar
            // instead of a division by zero, and Clamp01 keeps health above the maximum or below
            // zero within 0..1.
            var fraction = unit.maxHealth > 0 ? Mathf.Clamp01((float)unit.health / unit.maxHealth) : 0f;
            fill.anchorMin = new Vector2(0f, 0f);
            fill.anchorMax = new Vector2(fraction, 1f);
            // The one-unit inset on each side leaves the bar's back edge visible around the fill.
            fill.offsetMin = new Vector2(1f, 1f);
            fill.offsetMax = new Vector2(-1f, -1f);
        }

        /// <summary>
        /// Resets all per-battle view state. Unit objects are destroyed, running hit-feedback
        /// coroutines are stopped, the lookup collections are emptied, the right-click stats target
        /// is cleared, and the stats panel is hidden.
        /// </summary>
        private void ClearBattleUnits()
        {
            foreach (var unitObject in battleUnitObjects.Values)
            {
                if (unitObject != null)
                {
                    Destroy(unitObject);
                }
            }

            battleUnitObjects.Clear();
            battleUnits.Clear();
            // The coroutines are stopped before their dictionary is cleared; clearing first would
            // lose the only handles to them, and they would keep running.
            foreach (var coroutine in hitFeedbackCoroutines.Values)
            {
                if (coroutine != null)
                {
                    StopCoroutine(coroutine);
                }
            }

            hitFeedbackCoroutines.Clear();
            battleUnitBasePositions.Clear();
            queueIconHighlights.Clear();
            activeResourceFloats.Clear();
            deadUnitIds.Clear();
            rightMouseUnitStatsUnitId = null;
            HideUnitStats();
        }

        private void HideBattleTransientUi()
        {
            HideSpellbookOverlay();
            HideBattleBookChoiceOverlay();
            HideBattleResult();
            HideUnitStats();
        }

        /// <summary>
        /// A null unit gives a null type, which GetUnitSheet maps to a null sheet, so the result is
        /// an empty array.
        /// </summary>
        private Sprite[] GetUnitFrames(BattleUnitDto unit, UnitAnimation animation, bool singleFrame = false)
        {
            var unitType = unit != null ? unit.unitType : null;
            return GetFramesFromSheet(GetUnitSheet(unitType), unitType, animation, singleFrame);
        }

        /// <summary>
        /// Returns every column of the animation's row, or only column 0 when singleFrame is set.
        /// When the type has no table, the table has no such animation, or the row is past the
        /// sheet's height, Cast, Summon and Idle return empty. Any other animation, such as Dead,
        /// returns the first Idle frame.
        /// </summary>
        private Sprite[] GetFramesFromSheet(Sprite[,] sheet, string unitType, UnitAnimation animation, bool singleFrame)
        {
            if (sheet == null)
            {
                return new Sprite[0];
            }

            if (!TryGetUnitAnimationRow(unitType, animation, sheet.GetLength(0), out var row))
            {
                // Idle itself returns nothing too, so a sheet without a valid Idle row ends the
                // fallback instead of recursing forever.
                if (animation == UnitAnimation.Cast || animation == UnitAnimation.Summon || animation == UnitAnimation.Idle)
                {
                    return new Sprite[0];
                }

                return GetFramesFromSheet(sheet, unitType, UnitAnimation.Idle, true);
            }

            var availableFrameCount = sheet.GetLength(1);
            var frameCount = singleFrame ? 1 : availableFrameCount;
            // A single-frame request is capped at the sheet's column count.
            frameCount = Mathf.Clamp(frameCount, 1, availableFrameCount);
            var frames = new Sprite[frameCount];
            for (var frame = 0; frame < frames.Length; frame++)
            {
                frames[frame] = sheet[row, frame];
            }

            return frames;
        }

        /// <summary>
        /// Picks the row table by type, ignoring case. Mage and necromancer share
        /// MageAnimationRows; archer, skeleton, skeleton_archer and mummy share
        /// CompactUnitAnimationRows; each of the remaining types has its own table. Unknown types,
        /// animations missing from the table, and rows at or beyond availableRows all return false,
        /// so callers only index rows that exist.
        /// </summary>
        private static bool TryGetUnitAnimationRow(string unitType, UnitAnimation animation, int availableRows, out int row)
        {
            Dictionary<UnitAnimation, int> rows;
            if (string.Equals(unitType, "mage", StringComparison.OrdinalIgnoreCase))
            {
                rows = MageAnimationRows;
            }
            else if (string.Equals(unitType, "priest", StringComparison.OrdinalIgnoreCase))
            {
                rows = PriestAnimationRows;
            }
            else if (string.Equals(unitType, "saintess", StringComparison.OrdinalIgnoreCase))
            {
                rows = SaintessAnimationRows;
            }
            else if (string.Equals(unitType, "armored_soldier", StringComparison.OrdinalIgnoreCase))
            {
                rows = ArmoredSoldierAnimationRows;
            }
            else if (string.Equals(unitType, "soldier", StringComparison.OrdinalIgnoreCase))
            {
                rows = SoldierAnimationRows;
            }
            else if (string.Equals(unitType, "archer", StringComparison.OrdinalIgnoreCase))
            {
                rows = CompactUnitAnimationRows;
            }
            else if (string.Equals(unitType, "skeleton", StringComparison.OrdinalIgnoreCase))
            {
                rows = CompactUnitAnimationRows;
            }
            else if (string.Equals(unitType, "skeleton_archer", StringComparison.OrdinalIgnoreCase))
            {
                rows = CompactUnitAnimationRows;
            }
            else if (string.Equals(unitType, "necromancer", StringComparison.OrdinalIgnoreCase))
            {
                rows = MageAnimationRows;
            }
            else if (string.Equals(unitType, "mummy", StringComparison.OrdinalIgnoreCase))
            {
                rows = CompactUnitAnimationRows;
            }
            else
            {
                row = -1;
                return false;
            }

            // When the lookup fails, the out value is the default 0. Callers must not use it,
            // because false is returned.
            if (!rows.TryGetValue(animation, out row))
            {
                return false;
            }

            return row >= 0 && row < availableRows;
        }

        private static bool IsSpellbookUnit(BattleUnitDto unit)
        {
            // A unit counts as a spellbook either by its type or by its sprite key, so a unit with
            // another type but a spellbook sprite also matches.
            return unit != null && (IsSpellbookType(unit.unitType) || IsSpellbookSpriteKey(unit.spriteKey));
        }

        private static bool IsUndeadUnit(BattleUnitDto unit)
        {
            if (unit?.tags != null)
            {
                // Tags are matched ignoring case. A unit or tag list that is null gives false, and
                // null entries never match.
                return unit.tags.Any(tag => string.Equals(tag, "undead", StringComparison.OrdinalIgnoreCase));
            }
            return false;
        }

        private static bool IsHolyLightSkill(string skillCode)
        {
            // This set is exactly the union of the single and mass sets checked below.
            return string.Equals(skillCode, "lesser_heal", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(skillCode, "mass_lesser_heal", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(skillCode, "greater_holy_light", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(skillCode, "mass_greater_holy_light", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSingleHolyLightSkill(string skillCode)
        {
            return string.Equals(skillCode, "lesser_heal", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(skillCode, "greater_holy_light", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsMassHolyLightSkill(string skillCode)
        {
            return string.Equals(skillCode, "mass_lesser_heal", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(skillCode, "mass_greater_holy_light", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSpellbookType(string unitType)
        {
            return string.Equals(unitType, "spellbook", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSpellbookSpriteKey(string spriteKey)
        {
            return string.Equals(spriteKey, "spellbook", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(spriteKey, "spellbook_base", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Covers the same ten types that have sheets in GetUnitSheet and row tables in
        /// TryGetUnitAnimationRow, ignoring case.
        /// </summary>
        private static bool IsAnimatedUnitType(string unitType)
        {
            return string.Equals(unitType, "soldier", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(unitType, "mage", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(unitType, "priest", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(unitType, "saintess", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(unitType, "archer", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(unitType, "armored_soldier", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(unitType, "skeleton", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(unitType, "skeleton_archer", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(unitType, "necromancer", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(unitType, "mummy", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a size multiplier for a unit's visual. Types not listed, including null, use 1.
        /// </summary>
        private static float GetUnitVisualScale(string unitType)
        {
            if (string.Equals(unitType, "armored_soldier", StringComparison.OrdinalIgnoreCase))
            {
                return 1.1f;
            }

            if (string.Equals(unitType, "necromancer", StringComparison.OrdinalIgnoreCase))
            {
                return 1.8f;
            }

            if (string.Equals(unitType, "mummy", StringComparison.OrdinalIgnoreCase))
            {
                return 1.6f;
            }

            if (string.Equals(unitType, "priest", StringComparison.OrdinalIgnoreCase))
            {
                return 1.6f;
            }

            if (string.Equals(unitType, "saintess", StringComparison.OrdinalIgnoreCase))
            {
                return 1.45f;
            }

            if (string.Equals(unitType, "skeleton", StringComparison.OrdinalIgnoreCase)
                || string.Equals(unitType, "skeleton_archer", StringComparison.OrdinalIgnoreCase))
            {
                return 2f;
            }

            return 1f;
        }

        /// <summary>
        /// Queue icons use the same multiplier as the unit's visual on the battlefield.
        /// </summary>
        private static float GetQueueUnitVisualScale(string unitType)
        {
            return GetUnitVisualScale(unitType);
        }

        /// <summary>
        /// Returns a frame index for the given type. -1 is the same "no hold" value that
        /// PlayFramesOnce and PlayUnitFramesOnce use by default.
        /// </summary>
        private static int GetIdleHoldFrameIndex(string unitType)
        {
            if (string.Equals(unitType, "necromancer", StringComparison.OrdinalIgnoreCase))
            {
                return 3;
            }

            if (string.Equals(unitType, "priest", StringComparison.OrdinalIgnoreCase)
                || string.Equals(unitType, "saintess", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            if (string.Equals(unitType, "armored_soldier", StringComparison.OrdinalIgnoreCase)
                || string.Equals(unitType, "skeleton", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            return -1;
        }

        /// <summary>
        /// Returns the sheet field for the type, ignoring case. Unknown or null types return null,
        /// which GetFramesFromSheet turns into an empty array.
        /// </summary>
        private Sprite[,] GetUnitSheet(string unitType)
        {
            if (string.Equals(unitType, "soldier", StringComparison.OrdinalIgnoreCase))
            {
                return soldierFrames;
            }

            if (string.Equals(unitType, "mage", StringComparison.OrdinalIgnoreCase))
            {
                return mageFrames;
            }

            if (string.Equals(unitType, "priest", StringComparison.OrdinalIgnoreCase))
            {
                return priestFrames;
            }

            if (string.Equals(unitType, "saintess", StringComparison.OrdinalIgnoreCase))
            {
                return saintessFrames;
            }

            if (string.Equals(unitType, "archer", StringComparison.OrdinalIgnoreCase))
            {
                return archerFrames;
            }

            if (string.Equals(unitType, "armored_soldier", StringComparison.OrdinalIgnoreCase))
            {
                return armoredSoldierFrames;
            }

            if (string.Equals(unitType, "skeleton", StringComparison.OrdinalIgnoreCase))
            {
                return skeletonFrames;
            }

            if (string.Equals(unitType, "skeleton_archer", StringComparison.OrdinalIgnoreCase))
            {
                return skeletonArcherFrames;
            }

            if (string.Equals(unitType, "necromancer", StringComparison.OrdinalIgnoreCase))
            {
                return necromancerFrames;
            }

            if (string.Equals(unitType, "mummy", StringComparison.OrdinalIgnoreCase))
            {
                return mummyFrames;
            }

            return null;
        }

        /// <summary>
        /// Returns the first Idle frame of the type's sheet, or null when there is no sheet or no
        /// valid Idle row.
        /// </summary>
        private Sprite GetUnitIdleSprite(string unitType)
        {
            var frames = GetFramesFromSheet(GetUnitSheet(unitType), unitType, UnitAnimation.Idle, true);
            return frames.Length > 0 ? frames[0] : null;
        }

        private void ApplyServerUrl()
        {
            // Any value other than LocalServerUrl, after trimming and ignoring case, becomes
            // ZurichServerUrl before it reaches apiClient.
            selectedServerUrl = NormalizeSelectableServerUrl(selectedServerUrl);
            apiClient.BaseUrl = selectedServerUrl;
            UpdateServerSelectionButton();
            // This must run after BaseUrl is assigned, because the version fetch reads
            // apiClient.BaseUrl.
            RefreshSelectedServerVersion();
        }

        private void ToggleServerSelection()
        {
            // Flips between the two servers. IsZurichServerSelected is called again on the next
            // line after the assignment, so the saved flag matches the new choice.
            selectedServerUrl = IsZurichServerSelected() ? LocalServerUrl : ZurichServerUrl;
            PlayerPrefs.SetString(LastServerUrlPreference, selectedServerUrl);
            PlayerPrefs.SetInt(ServerSelectionPreference, IsZurichServerSelected() ? 1 : 0);
            PlayerPrefs.Save();
            ApplyServerUrl();
            // Credentials are stored per server URL, so the login fields are reloaded for the
            // newly selected server.
            RefreshSavedCredentials();
        }

        /// <summary>
        /// Needs all three login controls. When the store has credentials for the selected server,
        /// it fills both fields and ticks the toggle; otherwise it clears them and unticks it. The
        /// WithoutNotify setters do not fire change handlers, so loading does not call
        /// HandleSavePasswordChanged. The toggle can only be used when SecureCredentialStore
        /// reports support.
        /// </summary>
        private void RefreshSavedCredentials()
        {
            if (loginUsernameInput == null || loginPasswordInput == null || savePasswordToggle == null)
            {
                return;
            }

            savePasswordToggle.interactable = SecureCredentialStore.IsSupported;
            if (SecureCredentialStore.TryLoad(selectedServerUrl, out var username, out var password))
            {
                loginUsernameInput.SetTextWithoutNotify(username);
                loginPasswordInput.SetTextWithoutNotify(password);
                savePasswordToggle.SetIsOnWithoutNotify(true);
                return;
            }

            loginUsernameInput.SetTextWithoutNotify(string.Empty);
            loginPasswordInput.SetTextWithoutNotify(string.Empty);
            savePasswordToggle.SetIsOnWithoutNotify(false);
        }

        /// <summary>
        /// Unticking deletes the stored credentials for the current server at once. Ticking stores
        /// nothing here.
        /// </summary>
        private void HandleSavePasswordChanged(bool savePassword)
        {
            if (!savePassword)
            {
                SecureCredentialStore.Delete(selectedServerUrl);
            }
        }

        /// <summary>
        /// Tries three sources in order. First the saved URL, used only if it normalizes to one of
        /// the two selectable URLs. Next the integer flag, where 1 means ZurichServerUrl and any
        /// other value means LocalServerUrl. Otherwise ZurichServerUrl. Example: a saved
        /// LocalServerUrl with surrounding spaces and a trailing slash normalizes back to
        /// LocalServerUrl and is used.
        /// </summary>
        private static string ResolvePreferredServerUrl()
        {
            if (PlayerPrefs.HasKey(LastServerUrlPreference))
            {
                var savedServerUrl = NormalizeServerUrl(PlayerPrefs.GetString(LastServerUrlPreference, ZurichServerUrl));
                if (IsSelectableServerUrl(savedServerUrl))
                {
                    return savedServerUrl;
                }
            }

            if (PlayerPrefs.HasKey(ServerSelectionPreference))
            {
                return PlayerPrefs.GetInt(ServerSelectionPreference, 1) == 1
                    ? ZurichServerUrl
                    : LocalServerUrl;
            }

            return ZurichServerUrl;
        }

        /// <summary>
        /// Only LocalServerUrl survives, after normalizing and ignoring case. Every other input,
        /// including null or blank, maps to ZurichServerUrl.
        /// </summary>
        private static string NormalizeSelectableServerUrl(string serverUrl)
        {
            return string.Equals(NormalizeServerUrl(serverUrl), LocalServerUrl, StringComparison.OrdinalIgnoreCase)
                ? LocalServerUrl
                : ZurichServerUrl;
        }

        private static bool IsSelectableServerUrl(string serverUrl)
        {
            return string.Equals(serverUrl, LocalServerUrl, StringComparison.OrdinalIgnoreCase)
                || string.Equals(serverUrl, ZurichServerUrl, StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeServerUrl(string serverUrl)
        {
            return string.IsNullOrWhiteSpace(serverUrl)
                ? ZurichServerUrl
                : serverUrl.Trim().TrimEnd('/');
        }

        private bool IsZurichServerSelected()
        {
            return string.Equals(NormalizeServerUrl(selectedServerUrl), ZurichServerUrl, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shows "checking" at once and gives each request a new id from the counter. A reply to an
        /// earlier request then no longer matches the counter and is ignored.
        /// </summary>
        private void RefreshSelectedServerVersion()
        {
            selectedServerVersion = "checking";
            UpdateLoginVersionText();
            var requestId = ++serverVersionRequestId;
            StartCoroutine(FetchSelectedServerVersion(requestId, apiClient.BaseUrl));
        }

        private IEnumerator FetchSelectedServerVersion(int requestId, string baseUrl)
        {
            // Base URLs are normalized without a trailing slash, so appending the path does not
            // produce a double slash. The timeout is 3 seconds.
            using var request = UnityWebRequest.Get(baseUrl + "/api/version");
            request.timeout = 3;
            yield return request.SendWebRequest();

            // If another refresh started while this request waited, the newer one owns the
            // displayed text.
            if (requestId != serverVersionRequestId)
            {
                yield break;
            }

            if (request.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    // JsonUtility throws ArgumentException on malformed JSON, which is caught
                    // below. A reply without a version field shows "unknown".
                    var version = JsonUtility.FromJson<ServerVersionResponse>(request.downloadHandler.text);
                    selectedServerVersion = string.IsNullOrEmpty(version?.version)
                        ? "unknown"
                        : FormatServerVersion(version);
                }
                catch (ArgumentException)
                {
                    selectedServerVersion = "invalid response";
                }
            }
            else
            {
                selectedServerVersion = "unavailable";
            }

            UpdateLoginVersionText();
        }

        /// <summary>
        /// Adds a protocol note only when the server's protocol differs from the client's. Example:
        /// version "1.4" with server protocol 3 and client protocol 4 gives "1.4 (protocol 3,
        /// client 4)".
        /// </summary>
        private static string FormatServerVersion(ServerVersionResponse version)
        {
            var formatted = version.version;
            if (version.protocolVersion != ApiClient.ProtocolVersion)
            {
                formatted += " (protocol " + version.protocolVersion + ", client " + ApiClient.ProtocolVersion + ")";
            }

            return formatted;
        }

        private void UpdateLoginVersionText()
        {
            if (loginVersionText == null)
            {
                return;
            }

            loginVersionText.text = "Client: " + Application.version + "   |   Server: " + selectedServerVersion;
        }

        private void UpdateServerSelectionButton()
        {
            if (serverSelectionButtonText != null)
            {
                serverSelectionButtonText.text = IsZurichServerSelected() ? "ZURICH SERVER" : "LOCALHOST";
            }
        }

        /// <summary>
        /// First dismisses the context menu and closes the constructor dropdown, so neither stays
        /// over the new panel. Then each listed panel is active only if it is the given one, so
        /// passing null hides them all.
        /// </summary>
        private void ShowOnly(GameObject visiblePanel)
        {
            InputFieldContextMenu.DismissActiveMenu();
            CloseConstructorDropdown();
            SetPanelVisible(loginPanel, visiblePanel);
            SetPanelVisible(registerPanel, visiblePanel);
            SetPanelVisible(passwordResetPanel, visiblePanel);
            SetPanelVisible(optionsPanel, visiblePanel);
            SetPanelVisible(mainMenuPanel, visiblePanel);
            SetPanelVisible(bookSetupPanel, visiblePanel);
            SetPanelVisible(bookConstructorPanel, visiblePanel);
            SetPanelVisible(roomPanel, visiblePanel);
            SetPanelVisible(replayPanel, visiblePanel);
            SetPanelVisible(battlePanel, visiblePanel);
        }

        private static void SetPanelVisible(GameObject panel, GameObject visiblePanel)
        {
            if (panel != null)
            {
                panel.SetActive(panel == visiblePanel);
            }
        }

        private Transform UiRoot
        {
            // Falls back to the canvas transform when there is no safe-area root.
            get { return safeAreaRoot != null ? safeAreaRoot : canvas.transform; }
        }

        private void ApplyMobileDisplaySettings()
        {
            if (!Application.isMobilePlatform)
            {
                return;
            }

            // On mobile platforms only, forces full screen and a fixed landscape orientation.
            Screen.fullScreen = true;
            Screen.orientation = ScreenOrientation.LandscapeLeft;
        }

        /// <summary>
        /// Fits the safe-area roots to Screen.safeArea. Unless force is set, it does nothing while
        /// the screen size and the safe area match the cached values. The pixel rectangle is turned
        /// into normalized anchors. Example: on a 2400x1080 screen with a safe area from x 100 and
        /// width 2200, the x anchors are 100/2400 ≈ 0.042 and 2300/2400 ≈ 0.958.
        /// </summary>
        private void ApplySafeAreaIfNeeded(bool force = false)
        {
            if (safeAreaRoot == null || Screen.width <= 0 || Screen.height <= 0)
            {
                return;
            }

            var safeArea = Screen.safeArea;
            if (!force &&
                lastAppliedScreenWidth == Screen.width &&
                lastAppliedScreenHeight == Screen.height &&
                lastAppliedSafeArea == safeArea)
            {
                return;
            }

            // The cache is updated before the anchors are applied, so the next unchanged frame
            // returns early.
            lastAppliedScreenWidth = Screen.width;
            lastAppliedScreenHeight = Screen.height;
            lastAppliedSafeArea = safeArea;

            var anchorMin = safeArea.position;
            var anchorMax = safeArea.position + safeArea.size;

            anchorMin.x = Mathf.Clamp01(anchorMin.x / Screen.width);
            anchorMin.y = Mathf.Clamp01(anchorMin.y / Screen.height);
            anchorMax.x = Mathf.Clamp01(anchorMax.x / Screen.width);
            anchorMax.y = Mathf.Clamp01(anchorMax.y / Screen.height);

            ApplySafeAreaAnchors(safeAreaRoot, anchorMin, anchorMax);
            // The battle root gets the same anchors; a null battle root is skipped inside
            // ApplySafeAreaAnchors.
            ApplySafeAreaAnchors(battleSafeAreaRoot, anchorMin, anchorMax);
        }

        /// <summary>
        /// Zero offsets make the root fill exactly the anchored region.
        /// </summary>
        private static void ApplySafeAreaAnchors(RectTransform root, Vector2 anchorMin, Vector2 anchorMax)
        {
            if (root == null)
            {
                return;
            }

            root.anchorMin = anchorMin;
            root.anchorMax = anchorMax;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Does the same anchor computation for any given root. It does not read or update the
        /// cached screen values, so each call recomputes.
        /// </summary>
        private static void ApplySafeAreaToRoot(RectTransform root)
        {
            if (root == null || Screen.width <= 0 || Screen.height <= 0)
            {
                return;
            }

            var safeArea = Screen.safeArea;
            var anchorMin = safeArea.position;
            var anchorMax = safeArea.position + safeArea.size;

            anchorMin.x = Mathf.Clamp01(anchorMin.x / Screen.width);
            anchorMin.y = Mathf.Clamp01(anchorMin.y / Screen.height);
            anchorMax.x = Mathf.Clamp01(anchorMax.x / Screen.width);
            anchorMax.y = Mathf.Clamp01(anchorMax.y / Screen.height);

            ApplySafeAreaAnchors(root, anchorMin, anchorMax);
        }

        /// <summary>
        /// Builds a fixed-size panel centred on UiRoot, with the ornamental gold frame.
        /// </summary>
        private GameObject CreateCenteredPanel(string name, float width, float height)
        {
            var panel = CreatePanel(name, UiRoot, GothicPanel);
            var rect = panel.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = Vector2.zero;
            AddGothicFrame(panel, ornamentalCorners: true);
            return panel;
        }

        private GameObject CreateScreenPanel(string name)
        {
            // The panel is stretched to fill UiRoot, so it covers the whole safe area behind the
            // screen's content.
            var panel = CreatePanel(name, UiRoot, new Color32(10, 8, 9, 210));
            Stretch(panel.GetComponent<RectTransform>());
            return panel;
        }

        private GameObject CreatePanel(string name, Transform parent, Color color)
        {
            var panel = new GameObject(name);
            panel.transform.SetParent(parent, false);
            var image = panel.AddComponent<Image>();
            image.color = color;
            return panel;
        }

        /// <summary>
        /// The frame child is stretched inside the panel with a margin of 3. It has raycastTarget
        /// off, so it never catches pointer events meant for the panel's controls.
        /// </summary>
        private static void AddGothicFrame(GameObject panel, bool ornamentalCorners)
        {
            var frameObject = new GameObject("Gothic Frame");
            frameObject.transform.SetParent(panel.transform, false);
            var frame = frameObject.AddComponent<GothicFrameGraphic>();
            frame.color = GothicGold;
            frame.OrnamentalCorners = ornamentalCorners;
            frame.raycastTarget = false;
            Stretch(frame.rectTransform, 3, 3, 3, 3);
        }

        /// <summary>
        /// The tints multiply the button's graphic. The white normal and selected colours leave the
        /// sprite unchanged, and pressed and disabled darken it.
        /// </summary>
        private static ColorBlock GothicButtonColors()
        {
            return new ColorBlock
            {
                normalColor = Color.white,
                highlightedColor = new Color32(255, 249, 230, 255),
                pressedColor = new Color32(190, 180, 162, 255),
                selectedColor = Color.white,
                disabledColor = new Color32(105, 101, 94, 210),
                colorMultiplier = 1f,
                fadeDuration = 0.08f
            };
        }

        private Text CreateHeading(Transform parent, string text, float y)
        {
            // The heading text is upper-cased before display. The rect below is a fixed 420x50
            // centred at the given y.
            var label = CreateText(parent, text.ToUpperInvariant(), 31, TextAnchor.MiddleCenter, GothicIvory);
            label.font = titleFont;
            label.fontStyle = FontStyle.Bold;
            var shadow = label.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color32(0, 0, 0, 220);
            shadow.effectDistance = new Vector2(2, -2);
            SetRect(label.rectTransform, 0, y, 420, 50);
            return label;
        }

        private InputField CreateLabeledInput(Transform parent, string label, string value, float y, bool password)
        {
            // This overload uses the label text as the placeholder as well.
            return CreateLabeledInput(parent, label, label, value, y, password);
        }

        private InputField CreateLabeledInput(Transform parent, string label, string placeholder, string value, float y, bool password)
        {
            var labelText = CreateText(parent, label.ToUpperInvariant(), 14, TextAnchor.MiddleLeft, GothicMutedText);
            labelText.font = titleFont;
            labelText.fontStyle = FontStyle.Bold;
            SetRect(labelText.rectTransform, 0, y, 360, 24);
            // The label sits at y, and the input box is placed 38 units lower.
            return CreateInput(parent, placeholder, value, y - 38, password);
        }

        /// <summary>
        /// Builds an InputField from a tinted, outlined Image with a context-menu component. Its
        /// Text and placeholder children are stretched inside the box with the same margins. A
        /// password input uses the Password content type, so the shown text is masked.
        /// </summary>
        private InputField CreateInput(Transform parent, string placeholder, string value, float y, bool password)
        {
            var inputObject = new GameObject(placeholder + " Input");
            inputObject.transform.SetParent(parent, false);
            var image = inputObject.AddComponent<Image>();
            image.color = new Color32(226, 221, 207, 255);
            var outline = inputObject.AddComponent<Outline>();
            outline.effectColor = GothicIron;
            outline.effectDistance = new Vector2(1, -1);

            var input = inputObject.AddComponent<InputField>();
            inputObject.AddComponent<InputFieldContextMenu>();
            input.text = value;
            input.contentType = password ? InputField.ContentType.Password : InputField.ContentType.Standard;
            input.caretBlinkRate = 0.85f;
            input.customCaretColor = true;
            input.caretColor = GothicInk;
            SetRect(input.GetComponent<RectTransform>(), 0, y, 360, 42);

            var text = CreateText(inputObject.transform, value, 17, TextAnchor.MiddleLeft, GothicInk);
            Stretch(text.rectTransform, 12, 6, 12, 6);
            input.textComponent = text;

            var placeholderText = CreateText(inputObject.transform, placeholder, 17, TextAnchor.MiddleLeft, new Color32(102, 94, 87, 255));
            Stretch(placeholderText.rectTransform, 12, 6, 12, 6);
            input.placeholder = placeholderText;

            return input;
        }

        private Toggle CreateSavePasswordToggle(Transform parent, float y)
        {
            var toggleObject = new GameObject("Save Password Toggle");
            toggleObject.transform.SetParent(parent, false);
            var toggle = toggleObject.AddComponent<Toggle>();
            // The toggle row is 360 wide, the same width as the inputs above it.
            SetRect(toggle.GetComponent<RectTransform>(), 0, y, 360, 28);

            var background = new GameObject("Background");
            background.transform.SetParent(toggleObject.transform, false);
            var backgroundImage = background.AddComponent<Image>();
            backgroundImage.color = GothicIvory;
            var outline = background.AddComponent<Outline>();
            outline.effectColor = GothicIron;
            outline.effectDistance = new Vector2(1, -1);
            // The x position -168 and width 24 put the box's left edge at -180, the left edge of
            // the 360-wide row.
            SetChildRect(backgroundImage.rectTransform, -168, 0, 24, 24);

            var checkmark = new GameObject("Checkmark");
            checkmark.transform.SetParent(background.transform, false);
            var checkmarkImage = checkmark.AddComponent<Image>();
            checkmarkImage.color = GothicGold;
            Stretch(checkmarkImage.rectTransform, 5, 5, 5, 5);

            var label = CreateText(toggleObject.transform, "SAVE PASSWORD", 14, TextAnchor.MiddleLeft, GothicMutedText);
            label.font = titleFont;
            label.fontStyle = FontStyle.Bold;
            SetChildRect(label.rectTransform, 14, 0, 310, 28);

            toggle.targetGraphic = backgroundImage;
            toggle.graphic = checkmarkImage;
            // The toggle starts unticked; RefreshSavedCredentials later sets it from the
            // credential store without firing its handler.
            toggle.isOn = false;
            return toggle;
        }
    }
}
