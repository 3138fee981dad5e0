// Stand-in for the Unity engine: the input module's part. It raycasts the UI at a screen point
// and delivers pointer enter/exit/move/down/up/click/drag to the handlers of the object under
// the pointer, as the EventSystem does. The host calls it; it runs at the start of a frame.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public static class PointerInput
    {
        private static readonly List<GameObject> hovered = new List<GameObject>();
        private static GameObject pressed, clickTarget, dragTarget;

        internal static void Reset()
        {
            hovered.Clear();
            pressed = clickTarget = dragTarget = null;
        }

        /// <summary>The topmost raycast target under the screen point, or null.</summary>
        public static GameObject Raycast(Vector2 screenPoint)
        {
            GameObject best = null;
            (int order, int index) bestKey = (int.MinValue, int.MinValue);
            int index = 0;
            foreach (var go in World.AllGameObjects())
            {
                index++;
                if (!go.activeInHierarchy) continue;
                var graphic = go.GetComponent<Graphic>();
                if (graphic == null || !graphic.enabled || !graphic.raycastTarget) continue;
                if (!Hit((RectTransform)go.transform, screenPoint)) continue;
                var canvas = go.GetComponentInParent<Canvas>();
                if (canvas == null || !canvas.enabled) continue;
                var raycaster = canvas.rootCanvas.GetComponent<GraphicRaycaster>();
                if (raycaster != null && !raycaster.enabled) continue;
                if (!InsideMasks(go, screenPoint)) continue;
                var key = (SortingOrder(go), index);
                if (key.CompareTo(bestKey) > 0) { bestKey = key; best = go; }
            }
            return best;
        }

        private static bool Hit(RectTransform rect, Vector2 screenPoint) => RectTransformUtility.RectangleContainsScreenPoint(rect, screenPoint);

        private static bool InsideMasks(GameObject go, Vector2 screenPoint)
        {
            for (var t = go.transform.parent; t != null; t = t.parent)
            {
                var mask = (Behaviour)t.gameObject.GetComponent<RectMask2D>() ?? t.gameObject.GetComponent<Mask>();
                if (mask != null && mask.enabled && !Hit((RectTransform)t, screenPoint)) return false;
            }
            return true;
        }

        private static int SortingOrder(GameObject go)
        {
            for (var t = go.transform; t != null; t = t.parent)
            {
                var canvas = t.gameObject.GetComponent<Canvas>();
                if (canvas != null && canvas.isRootCanvas) return canvas.sortingOrder;
            }
            return 0;
        }

        /// <summary>The screen point at the centre of an object's rect, moved by an offset in its local units.</summary>
        public static Vector2 ScreenPointOf(GameObject target, Vector2 localOffset)
        {
            var rect = (RectTransform)target.transform;
            return rect.TransformPoint(rect.rect.center + localOffset);
        }

        /// <summary>The nearest object, from start upwards, with an enabled handler of the kind.</summary>
        private static GameObject Target<T>(GameObject start) where T : class
        {
            for (var t = start != null ? start.transform : null; t != null; t = t.parent)
                if (Handlers<T>(t.gameObject).Any()) return t.gameObject;
            return null;
        }

        /// <summary>Runs the event on every handler of the kind on that object, as ExecuteEvents does.</summary>
        private static void Execute<T>(GameObject target, System.Action<T> call) where T : class
        {
            if (target == null) return;
            foreach (var handler in Handlers<T>(target)) call(handler);
        }

        private static IEnumerable<T> Handlers<T>(GameObject go) where T : class =>
            go.components.OfType<T>().Where(c => c is Behaviour b && b.isActiveAndEnabled).ToList();

        /// <summary>
        /// Each call builds a new event data object with only position, button and pointer id set,
        /// whereas Unity's input modules keep one PointerEventData per pointer and fill in fields
        /// such as pointerPress, delta and clickCount.
        /// </summary>
        private static PointerEventData Data(Vector2 position, PointerEventData.InputButton button) => new PointerEventData(EventSystem.current)
        {
            position = position,
            button = button,
            pointerId = button == PointerEventData.InputButton.Left ? -1 : button == PointerEventData.InputButton.Right ? -2 : -3
        };

        /// <summary>Moves the pointer: exit and enter where the hovered chain changes, then move.</summary>
        public static void Move(Vector2 position)
        {
            Mouse.current.position = position;
            var hit = Raycast(position);
            var chain = new List<GameObject>();
            for (var t = hit != null ? hit.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            var data = Data(position, PointerEventData.InputButton.Left);
            foreach (var old in hovered.Where(h => h != null && !chain.Contains(h)).ToList())
                foreach (var handler in Handlers<IPointerExitHandler>(old)) handler.OnPointerExit(data);
            foreach (var go in chain.Where(c => !hovered.Contains(c)).Reverse().ToList())
                foreach (var handler in Handlers<IPointerEnterHandler>(go)) handler.OnPointerEnter(data);
            hovered.Clear();
            hovered.AddRange(chain);
            foreach (var go in chain)
                foreach (var handler in Handlers<IPointerMoveHandler>(go)) handler.OnPointerMove(data);
            // Drag starts on the first move while pressed and is sent on every move after it, with
            // no drag threshold and no begin or end drag, whereas Unity's input modules wait for
            // the pointer to pass the event system's pixelDragThreshold and then send OnBeginDrag,
            // OnDrag and OnEndDrag.
            if (pressed != null && dragTarget != null) Execute<IDragHandler>(dragTarget, h => h.OnDrag(data));
        }

        /// <summary>Presses at the point; a named target takes the press whatever lies above it.</summary>
        public static void Down(Vector2 position, PointerEventData.InputButton button, GameObject target = null)
        {
            Move(position);
            var hit = target ?? Raycast(position);
            var data = Data(position, button);
            var downTarget = Target<IPointerDownHandler>(hit);
            pressed = downTarget != null ? downTarget : hit;
            clickTarget = Target<IPointerClickHandler>(hit);
            dragTarget = Target<IDragHandler>(hit);
            if (EventSystem.current != null)
            {
                var selectable = hit != null ? hit.GetComponentInParent<Selectable>() : null;
                EventSystem.current.SetSelectedGameObject(selectable != null ? selectable.gameObject : null);
            }
            Execute<IPointerDownHandler>(downTarget, h => h.OnPointerDown(data));
        }

        public static void Up(Vector2 position, PointerEventData.InputButton button, GameObject target = null)
        {
            Move(position);
            var data = Data(position, button);
            var hit = target ?? Raycast(position);
            if (pressed != null) Execute<IPointerUpHandler>(Target<IPointerUpHandler>(pressed), h => h.OnPointerUp(data));
            var clicked = Target<IPointerClickHandler>(hit);
            if (clicked != null && clicked == clickTarget) Execute<IPointerClickHandler>(clicked, h => h.OnPointerClick(data));
            pressed = clickTarget = dragTarget = null;
        }
    }
}
