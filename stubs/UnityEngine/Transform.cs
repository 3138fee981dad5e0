// Stand-in for the Unity engine: the transform hierarchy and RectTransform's rect maths. Every
// GameObject here carries a RectTransform; the root canvas spans the screen, and a screen point
// is the world x/y of an overlay canvas.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public virtual Vector3 localPosition { get; set; }

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            Detach();
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this);
            else World.roots.Add(this);
            if (worldPositionStays) position = world;
            World.Sync(gameObject);
        }

        internal void Detach()
        {
            if (parentTransform != null) parentTransform.children.Remove(this);
            else World.roots.Remove(this);
            parentTransform = null;
        }

        private List<Transform> Siblings => parentTransform != null ? parentTransform.children : World.roots;

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(Siblings.Count - 1);

        public void SetSiblingIndex(int index)
        {
            var siblings = Siblings;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }

        public Transform Find(string path)
        {
            var current = this;
            foreach (var part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }

        internal IEnumerable<Transform> Walk()
        {
            yield return this;
            foreach (var child in children.ToList())
                foreach (var t in child.Walk()) yield return t;
        }

        public Vector3 lossyScale
        {
            get
            {
                var s = localScale;
                return parentTransform == null || IsScreenRoot ? s : Vector3.Scale(parentTransform.lossyScale, s);
            }
        }

        public Vector3 position
        {
            get => parentTransform == null || IsScreenRoot ? RootPosition : parentTransform.TransformPoint(localPosition);
            set { if (!IsScreenRoot) localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }

        internal virtual bool IsScreenRoot => false;
        internal virtual Vector3 RootPosition => localPosition;

        /// <summary>
        /// Rotation is not applied here: the point is only scaled by lossyScale and then offset by
        /// position, whereas Unity's TransformPoint also rotates it.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + Vector3.Scale(lossyScale, point);

        /// <summary>
        /// Like TransformPoint, this ignores rotation, which Unity's InverseTransformPoint undoes.
        /// </summary>
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var s = lossyScale;
            var d = point - position;
            return new Vector3(s.x == 0 ? 0 : d.x / s.x, s.y == 0 ? 0 : d.y / s.y, s.z == 0 ? 0 : d.z / s.z);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        internal override bool IsScreenRoot => IsRootCanvas;

        private bool IsRootCanvas
        {
            get
            {
                var canvas = attachedObject?.GetComponent<Canvas>();
                return canvas != null && canvas.isRootCanvas;
            }
        }

        private Rect ParentRect => parentTransform is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);

        public Rect rect
        {
            get
            {
                if (IsRootCanvas) return new Rect(-Screen.width / 2f, -Screen.height / 2f, Screen.width, Screen.height);
                var parentSize = ParentRect.size;
                var size = new Vector2(parentSize.x * (anchorMax.x - anchorMin.x), parentSize.y * (anchorMax.y - anchorMin.y)) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 AnchorReference
        {
            get
            {
                var p = ParentRect;
                var min = new Vector2(p.xMin + p.width * anchorMin.x, p.yMin + p.height * anchorMin.y);
                var max = new Vector2(p.xMin + p.width * anchorMax.x, p.yMin + p.height * anchorMax.y);
                return new Vector2(min.x + (max.x - min.x) * pivot.x, min.y + (max.y - min.y) * pivot.y);
            }
        }

        public override Vector3 localPosition
        {
            get => IsRootCanvas ? Vector3.zero : (Vector3)(AnchorReference + anchoredPosition);
            set => anchoredPosition = (Vector2)value - AnchorReference;
        }

        internal override Vector3 RootPosition => IsRootCanvas ? new Vector3(Screen.width / 2f, Screen.height / 2f, 0) : localPosition;

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }

    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored and the result is always true, whereas Unity casts a ray through
        /// the camera onto the rectangle's plane and returns false when the ray does not meet it.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera camera, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0));
            return true;
        }

        /// <summary>
        /// The camera is ignored and the world x and y are returned as they are, whereas Unity
        /// projects the point through a given camera.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 world) => new Vector2(world.x, world.y);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, null, out var local);
            return rect.rect.Contains(local);
        }
    }
}
