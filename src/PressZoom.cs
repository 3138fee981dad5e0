/*
 * Pops a UI element to a larger scale while it is pressed and during a brief pulse, which Pulse
 * can also start from code. Update picks the enlarged target while the pointer is down or the
 * pulse timer runs, then eases toward it faster than HoverZoom does.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace ProjectMomentum.Client
{
    public sealed class PressZoom : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
    {
        private const float PressScale = 1.12f;

        private RectTransform rectTransform;
        private float pulseTimer;
        private bool pointerDown;

        private void Awake()
        {
            rectTransform = GetComponent<RectTransform>();
        }

        private void OnEnable()
        {
            pointerDown = false;
            pulseTimer = 0.0f;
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

            if (pulseTimer > 0.0f)
            {
                pulseTimer -= Time.unscaledDeltaTime;
            }

            Vector3 target = pointerDown || pulseTimer > 0.0f ? Vector3.one * PressScale : Vector3.one;
            rectTransform.localScale = Vector3.Lerp(rectTransform.localScale, target, Time.unscaledDeltaTime * 22.0f);
        }

        public void Pulse()
        {
            // Lasts 0.12 s of unscaled time, so a quick tap still shows the enlarged scale even if
            // released at once.
            pulseTimer = 0.12f;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            pointerDown = true;
            Pulse();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            pointerDown = false;
        }

        /// <summary>
        /// Leaving ends the press, so the target reverts once any pulse has run out.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            pointerDown = false;
        }
    }
}
