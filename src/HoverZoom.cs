/*
 * Enlarges a UI element while the pointer hovers over it. Pointer handlers only set a target
 * scale; Update eases the real scale toward it on unscaled time, so it animates even when time
 * scale is zero.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace ProjectMomentum.Client
{
    public sealed class HoverZoom : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private const float HoverScale = 1.08f;

        private RectTransform rectTransform;
        private Vector3 targetScale = Vector3.one;

        private void Awake()
        {
            rectTransform = GetComponent<RectTransform>();
        }

        private void OnEnable()
        {
            targetScale = Vector3.one;
            if (rectTransform != null)
            {
                rectTransform.localScale = Vector3.one;
            }
        }

        private void Update()
        {
            if (rectTransform == null)
            {
                return;
            }

            // Factor 14 × delta is about 0.23 at 60 fps, closing roughly a quarter of the
            // remaining gap each frame.
            rectTransform.localScale = Vector3.Lerp(rectTransform.localScale, targetScale, Time.unscaledDeltaTime * 14.0f);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            targetScale = Vector3.one * HoverScale;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            targetScale = Vector3.one;
        }
    }
}
