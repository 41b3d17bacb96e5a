// Stand-in for Unity's Transform and RectTransform (UnityEngine): parent and children, sibling
// order, Find, and rect geometry computed from the parent's rect (a root canvas is the 1920x1080
// screen). No rotation, no layout pass.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get { return _parent; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t._parent != null) t = t._parent;
                return t;
            }
        }

        public int childCount => Children.Count;

        public virtual Vector3 position
        {
            // Adds the parent's position only; unlike Unity, the parent's scale and rotation are
            // not applied.
            get { return (_parent != null ? _parent.position : Vector3.zero) + localPosition; }
            set { localPosition = value - (_parent != null ? _parent.position : Vector3.zero); }
        }

        internal virtual void CopyFrom(Transform other)
        {
            localPosition = other.localPosition;
            localScale = other.localScale;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (ReferenceEquals(newParent, _parent)) return;
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 world = position;
            _parent?.Children.Remove(this);
            _parent = newParent;
            if (newParent != null)
            {
                newParent.Children.Add(this);
            }
            else
            {
                gameObject.SceneHandle = SceneManagement.SceneManager.ActiveHandle;
            }
            // A RectTransform keeps its anchored values on reparenting here, while Unity keeps its
            // world position when worldPositionStays is true.
            if (worldPositionStays && !(this is RectTransform)) position = world;
            bool nowActive = gameObject.activeInHierarchy;
            if (wasActive != nowActive && !gameObject.IsAsset) Lifecycle.ActiveChanged(this, nowActive);
        }

        public Transform GetChild(int index) => Children[index];

        public void SetSiblingIndex(int index)
        {
            // A root transform is left as it is here, whereas Unity also reorders root objects.
            if (_parent == null) return;
            List<Transform> list = _parent.Children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>Finds a child by name; "A/B" walks down the path.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.Children)
                {
                    if (!child.Destroyed && child.gameObject.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal
        }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        internal override void CopyFrom(Transform other)
        {
            base.CopyFrom(other);
            if (!(other is RectTransform r)) return;
            anchorMin = r.anchorMin;
            anchorMax = r.anchorMax;
            pivot = r.pivot;
            sizeDelta = r.sizeDelta;
            anchoredPosition = r.anchoredPosition;
        }

        private bool IsScreenRoot => GetComponent<Canvas>() != null && !(parent is RectTransform);

        /// <summary>The rect in world (screen) units.</summary>
        internal Rect WorldRect
        {
            get
            {
                if (IsScreenRoot) return new Rect(0f, 0f, Screen.width, Screen.height);
                Rect p = parent is RectTransform pr ? pr.WorldRect : new Rect(parent != null ? parent.position.x : 0f, parent != null ? parent.position.y : 0f, 0f, 0f);
                Vector2 aMin = p.min + Vector2.Scale(p.size, anchorMin);
                Vector2 aMax = p.min + Vector2.Scale(p.size, anchorMax);
                Vector2 size = aMax - aMin + sizeDelta;
                Vector2 reference = aMin + Vector2.Scale(aMax - aMin, pivot);
                Vector2 pivotWorld = reference + anchoredPosition;
                return new Rect(pivotWorld.x - pivot.x * size.x, pivotWorld.y - pivot.y * size.y, size.x, size.y);
            }
        }

        public Rect rect
        {
            get
            {
                Rect w = WorldRect;
                return new Rect(-pivot.x * w.width, -pivot.y * w.height, w.width, w.height);
            }
        }

        public override Vector3 position
        {
            get
            {
                Rect w = WorldRect;
                return new Vector3(w.x + pivot.x * w.width, w.y + pivot.y * w.height, 0f);
            }
            set
            {
                Vector3 now = position;
                anchoredPosition += new Vector2(value.x - now.x, value.y - now.y);
            }
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect w = WorldRect;
            corners[0] = new Vector3(w.xMin, w.yMin, 0f);
            corners[1] = new Vector3(w.xMin, w.yMax, 0f);
            corners[2] = new Vector3(w.xMax, w.yMax, 0f);
            corners[3] = new Vector3(w.xMax, w.yMin, 0f);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 parentSize = parent is RectTransform pr ? pr.WorldRect.size : Vector2.zero;
            Vector2 delta = sizeDelta;
            delta[i] = size - parentSize[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = delta;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920x1080; Unity reports the real screen or window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }
}
