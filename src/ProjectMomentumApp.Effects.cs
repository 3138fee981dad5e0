using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.InputSystem.UI;
using UnityEngine.EventSystems;
#if UNITY_EDITOR
using UnityEditor;
#endif

namespace ProjectMomentum.Client
{
    public sealed partial class ProjectMomentumApp : MonoBehaviour
    {
        private void ShowFloatingDamage(string unitId, int damage)
        {
            if (damage <= 0 || !battleUnitObjects.TryGetValue(unitId, out var unitObject))
            {
                return;
            }

            var text = CreateText(unitObject.transform, "-" + damage.ToString(), 18, TextAnchor.MiddleCenter, new Color(1f, 0.16f, 0.12f, 1f));
            SetChildRect(text.rectTransform, 0f, 42f, 90f, 30f);
            StartCoroutine(FloatAndFade(text));
        }

        private void ShowFloatingHealing(string unitId, int amount)
        {
            if (amount <= 0 || !battleUnitObjects.TryGetValue(unitId, out var unitObject))
            {
                return;
            }

            var text = CreateText(unitObject.transform, "+" + amount.ToString(), 18, TextAnchor.MiddleCenter, new Color(.35f, 1f, .48f, 1f));
            SetChildRect(text.rectTransform, 0f, 42f, 90f, 30f);
            StartCoroutine(FloatAndFade(text));
        }

        private void PlayHealingEffect(string unitId)
        {
            if (string.IsNullOrEmpty(unitId) || !TryGetBattleCellPanelPoint(unitId, out var center))
            {
                return;
            }

            var effect = CreateHolyBeamEffect("Healing Ray", center + new Vector2(0f, 118f), 170f, 432f, false);
            StartCoroutine(AnimateHolyBeamEffect(effect, 0.76f));
        }

        private void PlayRestorationMantraEffect(string unitId)
        {
            PlaySaintessSpriteEffect("Restoration Mantra VFX", unitId, restorationMantraVfxSprite, new Vector2(145f, 180f), new Vector2(0f, 40f), 1.4f, false);
        }

        private void PlayCleansingCircleEffect(string unitId)
        {
            PlaySaintessSpriteEffect("Cleansing Circle VFX", unitId, cleansingCircleVfxSprite, new Vector2(220f, 180f), Vector2.zero, 1.5f, true);
        }

        private void PlaySaintessSpriteEffect(string effectName, string unitId, Sprite sprite, Vector2 size, Vector2 offset, float duration, bool rotate)
        {
            if (sprite == null || string.IsNullOrEmpty(unitId) || !TryGetBattleUnitFootPanelPoint(unitId, out var footPanel))
            {
                return;
            }

            var effect = new GameObject(effectName);
            effect.transform.SetParent(battlePanel.transform, false);
            var rect = effect.AddComponent<RectTransform>();
            SetChildRect(rect, footPanel.x + offset.x, footPanel.y + offset.y, size.x, size.y);
            var image = effect.AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            image.color = new Color(1f, 1f, 1f, 0f);
            var material = CreateSaintessVfxMaterial(rotate);
            if (material != null)
            {
                image.material = material;
            }

            effect.transform.SetAsLastSibling();
            StartCoroutine(AnimateSaintessSpriteEffect(effect, duration, rotate));
        }

        private Material CreateSaintessVfxMaterial(bool cleansingCircle)
        {
            if (saintessVfxShader == null)
            {
                return null;
            }

            var material = new Material(saintessVfxShader)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            material.SetFloat("_Progress", 0f);
            material.SetFloat("_Mode", cleansingCircle ? 1f : 0f);
            material.SetFloat("_TimeOffset", UnityEngine.Random.value * 8.31f);
            material.SetColor("_Tint", cleansingCircle ? new Color(0.42f, 0.88f, 1f, 1f) : new Color(0.92f, 0.78f, 1f, 1f));
            return material;
        }

        private IEnumerator AnimateSaintessSpriteEffect(GameObject effect, float duration, bool rotate)
        {
            if (effect == null)
            {
                yield break;
            }

            var rect = effect.GetComponent<RectTransform>();
            var image = effect.GetComponent<Image>();
            var material = image != null && image.material != null && saintessVfxShader != null && image.material.shader == saintessVfxShader ? image.material : null;
            if (rect == null || image == null)
            {
                Destroy(effect);
                yield break;
            }

            var elapsed = 0f;
            while (elapsed < duration && currentBattle != null && effect != null && rect != null && image != null)
            {
                elapsed += Time.deltaTime;
                var progress = Mathf.Clamp01(elapsed / duration);
                var alpha = progress < 0.42f
                    ? Mathf.SmoothStep(0f, 1f, progress / 0.42f)
                    : 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((progress - 0.78f) / 0.22f));
                image.color = new Color(1f, 1f, 1f, alpha * 0.78f);
                rect.localScale = Vector3.one;
                if (material != null)
                {
                    material.SetFloat("_Progress", progress);
                }

                if (rotate)
                {
                    rect.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(-6f, 6f, progress));
                }

                yield return null;
            }

            if (material != null)
            {
                Destroy(material);
            }

            if (effect != null)
            {
                Destroy(effect);
            }
        }

        private void PlayRestInPeaceEffect(string removedUnitId)
        {
            if (!battleUnitObjects.TryGetValue(removedUnitId, out _))
            {
                RemoveBattleUnitImmediately(removedUnitId);
                return;
            }

            StartCoroutine(RemoveBattleUnitAfterEffect(removedUnitId, .85f));
            if (!TryGetBattleCellPanelPoint(removedUnitId, out var center))
            {
                return;
            }

            var beam = CreateHolyBeamEffect("Rest In Peace Ray", center + new Vector2(0f, 112f), 230f, 430f, true);
            StartCoroutine(AnimateHolyBeamEffect(beam, 1.08f));
            var angel = new GameObject("Rest In Peace Angel");
            angel.transform.SetParent(battlePanel.transform, false);
            var rect = angel.AddComponent<RectTransform>();
            SetChildRect(rect, center.x, center.y + 250f, 250f, 270f);
            var image = angel.AddComponent<Image>();
            image.sprite = LoadSpriteByKey("icon_rest_in_peace");
            image.preserveAspect = true;
            image.raycastTarget = false;
            image.material = CreateHolyAngelMaterial();
            angel.transform.SetAsLastSibling();
            StartCoroutine(AnimateHolyAngelDescent(angel, center + new Vector2(0f, 112f), 1.08f));
        }

        private bool TryGetBattleCellPanelPoint(string unitId, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (battlePanel == null || !TryGetBattleUnit(unitId, out var unit) || GetGridForOwner(unit.ownerId) is not HexBattleGrid grid || unit.cellIndex < 0 || unit.cellIndex >= grid.CellCount)
            {
                return false;
            }

            var hexLocal = grid.GetCellCenter(unit.cellIndex);
            var world = grid.rectTransform.TransformPoint(hexLocal);
            var screen = RectTransformUtility.WorldToScreenPoint(null, world);
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(
                battlePanel.GetComponent<RectTransform>(),
                screen,
                null,
                out localPoint);
        }

        private bool TryGetBattleUnitFootPanelPoint(string unitId, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (battlePanel == null || !battleUnitObjects.TryGetValue(unitId, out var unitObject) || unitObject == null)
            {
                return TryGetBattleCellPanelPoint(unitId, out localPoint);
            }

            var visualRect = unitObject.transform.Find("Unit Visual") as RectTransform;
            var rect = unitObject.GetComponent<RectTransform>();
            var target = visualRect != null ? visualRect : rect;
            if (target == null)
            {
                return TryGetBattleCellPanelPoint(unitId, out localPoint);
            }

            var corners = new Vector3[4];
            target.GetWorldCorners(corners);
            var bottomCenterWorld = Vector3.Lerp(corners[0], corners[3], 0.5f);
            var screen = RectTransformUtility.WorldToScreenPoint(null, bottomCenterWorld);
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(
                battlePanel.GetComponent<RectTransform>(),
                screen,
                null,
                out localPoint);
        }

        private GameObject CreateHolyBeamEffect(string name, Vector2 center, float width, float height, bool fullWidth)
        {
            var effect = new GameObject(name);
            effect.transform.SetParent(battlePanel.transform, false);
            var rect = effect.AddComponent<RectTransform>();
            SetChildRect(rect, center.x, center.y, width, height);
            var image = effect.AddComponent<Image>();
            image.raycastTarget = false;
            image.material = CreateHolyBeamMaterial(fullWidth);
            effect.transform.SetAsLastSibling();
            return effect;
        }

        private IEnumerator AnimateHolyBeamEffect(GameObject effect, float duration)
        {
            if (effect == null)
            {
                yield break;
            }

            var rect = effect.GetComponent<RectTransform>();
            var image = effect.GetComponent<Image>();
            var material = image != null && image.material != null && holyBeamShader != null && image.material.shader == holyBeamShader ? image.material : null;
            if (rect == null || image == null)
            {
                if (effect != null)
                {
                    Destroy(effect);
                }

                yield break;
            }

            var elapsed = 0f;
            while (elapsed < duration && currentBattle != null && effect != null && rect != null && image != null)
            {
                elapsed += Time.deltaTime;
                var byDuration = Mathf.Clamp01(elapsed / duration);
                if (material != null)
                {
                    material.SetFloat("_Progress", byDuration);
                }
                else
                {
                    var alpha = byDuration < .18f ? byDuration / .18f : 1f - Mathf.Clamp01((byDuration - .76f) / .24f);
                    var color = image.color;
                    image.color = new Color(color.r, color.g, color.b, alpha);
                    rect.localScale = new Vector3(Mathf.Lerp(.25f, 1f, byDuration), 1f, 1f);
                }
                yield return null;
            }

            if (effect != null)
            {
                Destroy(effect);
            }

            if (material != null)
            {
                Destroy(material);
            }
        }

        private IEnumerator AnimateHolyAngelDescent(GameObject effect, Vector2 end, float duration)
        {
            if (effect == null)
            {
                yield break;
            }

            var rect = effect.GetComponent<RectTransform>();
            var image = effect.GetComponent<Image>();
            var material = image != null && image.material != null && holyAngelShader != null && image.material.shader == holyAngelShader ? image.material : null;
            if (rect == null || image == null)
            {
                if (effect != null)
                {
                    Destroy(effect);
                }

                if (material != null)
                {
                    Destroy(material);
                }

                yield break;
            }

            var start = rect.anchoredPosition;
            var elapsed = 0f;
            while (elapsed < duration && currentBattle != null && effect != null && rect != null && image != null)
            {
                elapsed += Time.deltaTime;
                var t = Mathf.Clamp01(elapsed / duration);
                var eased = 1f - Mathf.Pow(1f - t, 2f);
                rect.anchoredPosition = Vector2.Lerp(start, end + new Vector2(0f, 38f * t), eased);
                rect.localScale = Vector3.one * Mathf.Lerp(.86f, 1.18f, Mathf.Sin(t * Mathf.PI));
                if (material != null)
                {
                    material.SetFloat("_Progress", t);
                }
                else
                {
                    var alpha = t < .18f ? t / .18f : 1f - Mathf.Clamp01((t - .76f) / .24f);
                    var color = image.color;
                    image.color = new Color(color.r, color.g, color.b, alpha);
                }
                yield return null;
            }

            if (effect != null)
            {
                Destroy(effect);
            }

            if (material != null)
            {
                Destroy(material);
            }
        }

        private Material CreateHolyBeamMaterial(bool fullWidth)
        {
            if (holyBeamShader == null)
            {
                return null;
            }

            var material = new Material(holyBeamShader)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            material.SetFloat("_Progress", 0f);
            material.SetFloat("_FullWidth", fullWidth ? 1f : 0f);
            material.SetFloat("_TimeOffset", UnityEngine.Random.value * 7.41f);
            return material;
        }

        private Material CreateHolyAngelMaterial()
        {
            if (holyAngelShader == null)
            {
                return null;
            }

            var material = new Material(holyAngelShader)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            material.SetFloat("_Progress", 0f);
            material.SetFloat("_TimeOffset", UnityEngine.Random.value * 4.87f);
            return material;
        }

        private IEnumerator RemoveBattleUnitAfterEffect(string unitId, float delay)
        {
            var scheduledBattleId = currentBattle?.id;
            var scheduledDuringReplay = replayMode;
            var scheduledReplayRevision = replayStateRevision;
            yield return new WaitForSeconds(delay);
            if (currentBattle == null || !SameId(currentBattle.id, scheduledBattleId) || scheduledDuringReplay && (!replayMode || replayStateRevision != scheduledReplayRevision))
            {
                yield break;
            }

            RemoveBattleUnitImmediately(unitId);
        }

        private void RemoveBattleUnitImmediately(string unitId)
        {
            if (string.IsNullOrEmpty(unitId))
            {
                return;
            }

            if (battleUnitObjects.TryGetValue(unitId, out var unitObject))
            {
                if (unitObject != null)
                {
                    unitObject.SetActive(false);
                    Destroy(unitObject);
                }
                battleUnitObjects.Remove(unitId);
            }

            ClearBattleUnitVisualState(unitId);
            battleUnits.Remove(unitId);
            deadUnitIds.Remove(unitId);
        }

        private void ClearBattleUnitVisualState(string unitId)
        {
            if (string.IsNullOrEmpty(unitId))
            {
                return;
            }

            if (hitFeedbackCoroutines.TryGetValue(unitId, out var routine))
            {
                StopCoroutine(routine);
                hitFeedbackCoroutines.Remove(unitId);
            }

            battleUnitBasePositions.Remove(unitId);
        }

        private void ShowResourceChanges(ResourceChangeDto[] changes)
        {
            if (changes == null) return;

            var grouped = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            foreach (var change in changes)
            {
                if (change == null || change.amount == 0 || string.IsNullOrEmpty(change.ownerId)) continue;

                if (!grouped.TryGetValue(change.ownerId, out var amounts))
                {
                    amounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    grouped[change.ownerId] = amounts;
                }

                amounts.TryGetValue(change.resource, out var existing);
                amounts[change.resource] = existing + change.amount;
            }

            foreach (var ownerChange in grouped)
            {
                ShowFloatingResources(ownerChange.Key, ownerChange.Value);
            }
        }

        private void AppendRoundGainsToCombatLog(ResourceChangeDto[] changes)
        {
            if (changes == null) return;

            var grouped = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            foreach (var change in changes)
            {
                if (change == null || change.amount <= 0 || string.IsNullOrEmpty(change.ownerId)) continue;
                if (!string.Equals(change.reason, "round", StringComparison.OrdinalIgnoreCase)) continue;
                if (!grouped.TryGetValue(change.ownerId, out var amounts))
                {
                    amounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    grouped[change.ownerId] = amounts;
                }

                amounts.TryGetValue(change.resource, out var existing);
                amounts[change.resource] = existing + change.amount;
            }

            foreach (var ownerChange in grouped)
            {
                var parts = new List<string>();
                AddResourceGainIfPresent(ownerChange.Value, parts, "health");
                AddResourceGainIfPresent(ownerChange.Value, parts, "mana");
                AddResourceGainIfPresent(ownerChange.Value, parts, "aether");
                if (parts.Count == 0) continue;
                AppendCombatLog(GetPlayerName(ownerChange.Key) + " gained " + JoinWithAnd(parts) + " at the beginning of the round.");
            }
        }

        private static void AddResourceGainIfPresent(Dictionary<string, int> gains, List<string> parts, string resource)
        {
            if (gains.TryGetValue(resource, out var amount) && amount > 0)
            {
                parts.Add(amount.ToString() + " " + resource);
            }
        }

        private static string JoinWithAnd(List<string> parts)
        {
            if (parts.Count == 1) return parts[0];
            if (parts.Count == 2) return parts[0] + " and " + parts[1];
            return string.Join(", ", parts.GetRange(0, parts.Count - 1)) + ", and " + parts[parts.Count - 1];
        }

        private void ShowFloatingResources(string ownerId, Dictionary<string, int> resourceAmounts)
        {
            var spellbook = FindSpellbook(ownerId);
            if (spellbook == null || !battleUnitObjects.TryGetValue(spellbook.id, out var spellbookObject) || resourceAmounts == null || resourceAmounts.Count == 0)
            {
                return;
            }

            var needsNewFloat = !activeResourceFloats.TryGetValue(ownerId, out var state) || state.Holder == null;
            if (needsNewFloat)
            {
                var holder = new GameObject("Resource Float");
                holder.transform.SetParent(spellbookObject.transform, false);
                state = new ResourceFloatState { Holder = holder, Rect = holder.AddComponent<RectTransform>() };
                activeResourceFloats[ownerId] = state;
            }

            foreach (var entry in resourceAmounts)
            {
                state.Amounts.TryGetValue(entry.Key, out var existing);
                state.Amounts[entry.Key] = existing + entry.Value;
            }

            state.UpdatedAt = Time.unscaledTime;
            RebuildResourceFloat(state);
            if (needsNewFloat) StartCoroutine(FloatAndFadeResources(ownerId, state));
        }

        private void RebuildResourceFloat(ResourceFloatState state)
        {
            for (var i = state.Holder.transform.childCount - 1; i >= 0; i--)
            {
                var child = state.Holder.transform.GetChild(i).gameObject;
                child.SetActive(false);
                Destroy(child);
            }
            state.Graphics.Clear();

            var orderedChanges = new List<KeyValuePair<string, int>>();
            AddResourceChangeIfPresent(state.Amounts, orderedChanges, "health");
            AddResourceChangeIfPresent(state.Amounts, orderedChanges, "mana");
            AddResourceChangeIfPresent(state.Amounts, orderedChanges, "aether");
            SetChildRect(state.Rect, 0f, 72f, Mathf.Max(106f, orderedChanges.Count * 74f), 28f);

            var startX = -(orderedChanges.Count - 1) * 37f;
            for (var i = 0; i < orderedChanges.Count; i++)
            {
                var resource = orderedChanges[i].Key;
                var amount = orderedChanges[i].Value;
                var x = startX + i * 74f;
                var iconObject = new GameObject(resource + " Icon");
                iconObject.transform.SetParent(state.Holder.transform, false);
                var image = iconObject.AddComponent<Image>();
                image.sprite = GetResourceSprite(resource);
                image.preserveAspect = true;
                image.raycastTarget = false;
                SetChildRect(image.rectTransform, x - 16f, 0f, 24f, 24f);
                state.Graphics.Add(image);
                var color = amount < 0 ? new Color(1f, .16f, .12f, 1f) : new Color(.65f, .95f, 1f, 1f);
                var text = CreateText(state.Holder.transform, (amount > 0 ? "+" : string.Empty) + amount.ToString(), 17, TextAnchor.MiddleLeft, color);
                SetChildRect(text.rectTransform, x + 18f, 0f, 46f, 26f);
                state.Graphics.Add(text);
            }
        }

        private static void AddResourceChangeIfPresent(Dictionary<string, int> resourceAmounts, List<KeyValuePair<string, int>> orderedChanges, string resource)
        {
            if (!resourceAmounts.TryGetValue(resource, out var amount) || amount == 0)
            {
                return;
            }

            orderedChanges.Add(new KeyValuePair<string, int>(resource, amount));
        }

        private Sprite GetResourceSprite(string resource)
        {
            if (string.Equals(resource, "health", StringComparison.OrdinalIgnoreCase)) return healthIconSprite;
            if (string.Equals(resource, "mana", StringComparison.OrdinalIgnoreCase)) return manaIconSprite;
            if (string.Equals(resource, "aether", StringComparison.OrdinalIgnoreCase)) return aetherIconSprite;
            return null;
        }

        private IEnumerator FloatAndFade(Text text)
        {
            if (text == null)
            {
                yield break;
            }

            var rect = text.rectTransform;
            if (rect == null)
            {
                yield break;
            }

            var start = rect.anchoredPosition;
            var duration = 1.05f;
            var elapsed = 0f;
            var startColor = text.color;
            while (elapsed < duration && text != null && rect != null)
            {
                elapsed += Time.deltaTime;
                var t = Mathf.Clamp01(elapsed / duration);
                rect.anchoredPosition = start + new Vector2(0f, 42f * t);
                text.color = new Color(startColor.r, startColor.g, startColor.b, 1f - t);
                yield return null;
            }

            if (text != null)
            {
                Destroy(text.gameObject);
            }
        }

        private IEnumerator FloatAndFadeResources(string ownerId, ResourceFloatState state)
        {
            var duration = 1.05f;
            while (state.Holder != null)
            {
                var elapsed = Time.unscaledTime - state.UpdatedAt;
                if (elapsed >= duration)
                {
                    break;
                }

                var t = Mathf.Clamp01(elapsed / duration);
                state.Rect.anchoredPosition = new Vector2(0f, 72f + 42f * t);
                for (var i = 0; i < state.Graphics.Count; i++)
                {
                    if (state.Graphics[i] == null)
                    {
                        continue;
                    }

                    var color = state.Graphics[i].color;
                    state.Graphics[i].color = new Color(color.r, color.g, color.b, 1f - t);
                }
                yield return null;
            }

            if (activeResourceFloats.TryGetValue(ownerId, out var activeState) && ReferenceEquals(activeState, state))
            {
                activeResourceFloats.Remove(ownerId);
            }

            if (state.Holder != null)
            {
                Destroy(state.Holder);
            }
        }
    }
}
