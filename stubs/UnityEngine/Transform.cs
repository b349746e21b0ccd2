// Stand-in for Unity's Transform, RectTransform, Canvas and Screen: a parent/child hierarchy with
// sibling order, positions and scales that compose down the tree, and rects whose world corners
// follow the positions that the layout gives. No rotation and no anchors.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;

        public Transform parent => _parent;

        public Transform root => _parent == null ? this : _parent.root;

        public int childCount => children.Count;

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position => _parent == null ? localPosition : _parent.TransformPoint(localPosition);

        /// <summary>
        /// Moves this transform to the end of the new parent's children. Becoming active in the
        /// hierarchy through the move wakes the moved components.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            DetachFromParent();
            _parent = newParent;
            if (newParent != null)
            {
                newParent.children.Add(this);
            }

            gameObject.ActivateTree();
        }

        internal void DetachFromParent()
        {
            if (_parent != null)
            {
                _parent.children.Remove(this);
                _parent = null;
            }
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public int GetSiblingIndex()
        {
            return _parent == null ? 0 : _parent.children.IndexOf(this);
        }

        public void SetSiblingIndex(int index)
        {
            if (_parent == null)
            {
                return;
            }

            _parent.children.Remove(this);
            _parent.children.Insert(Mathf.Clamp(index, 0, _parent.children.Count), this);
        }

        /// <summary>
        /// Finds a child by name, inactive ones included; a path such as "a/b" descends.
        /// </summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }

                if (next == null)
                {
                    return null;
                }

                current = next;
            }

            return current;
        }

        public Vector3 TransformPoint(Vector3 local)
        {
            return position + Vector3.Scale(lossyScale, local);
        }

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 scale = lossyScale;
            Vector3 offset = world - position;
            return new Vector3(offset.x / scale.x, offset.y / scale.y, scale.z == 0f ? 0f : offset.z / scale.z);
        }

        internal virtual void CopyValuesFrom(Transform other)
        {
            localPosition = other.localPosition;
            localScale = other.localScale;
        }
    }

    /// <summary>
    /// The rect spans sizeDelta around the pivot; anchoredPosition is the pivot's place in the
    /// parent's space.
    /// </summary>
    public class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal,
            Vertical
        }

        private Vector2 _sizeDelta = new Vector2(100f, 100f);

        public Vector2 pivot = new Vector2(0.5f, 0.5f);

        public Vector2 sizeDelta
        {
            get { return _sizeDelta; }
            set
            {
                if (_sizeDelta.x == value.x && _sizeDelta.y == value.y)
                {
                    return;
                }

                _sizeDelta = value;
                EngineLoop.Broadcast(gameObject, "OnRectTransformDimensionsChange");
            }
        }

        public Vector2 anchoredPosition
        {
            get { return new Vector2(localPosition.x, localPosition.y); }
            set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }

        public Rect rect => new Rect(-pivot.x * _sizeDelta.x, -pivot.y * _sizeDelta.y, _sizeDelta.x, _sizeDelta.y);

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, _sizeDelta.y) : new Vector2(_sizeDelta.x, size);
        }

        /// <summary>
        /// Bottom-left, top-left, top-right, bottom-right, in world space.
        /// </summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        internal override void CopyValuesFrom(Transform other)
        {
            base.CopyValuesFrom(other);
            if (other is RectTransform rt)
            {
                _sizeDelta = rt._sizeDelta;
                pivot = rt.pivot;
            }
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        WorldSpace
    }

    /// <summary>
    /// A screen-space root canvas takes the screen's size, with its origin at the bottom-left
    /// corner of the screen.
    /// </summary>
    public class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;

        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;

        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null)
                    {
                        top = c;
                    }
                }

                return top;
            }
        }

        /// <summary>
        /// Sizes a screen-space root canvas to the screen.
        /// </summary>
        public void FitToScreen()
        {
            if (renderMode == RenderMode.WorldSpace || !isRootCanvas || !(transform is RectTransform rt))
            {
                return;
            }

            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(Screen.width / 2f, Screen.height / 2f);
            rt.sizeDelta = new Vector2(Screen.width, Screen.height);
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;

        public static int height { get; private set; } = 1080;

        /// <summary>
        /// Resizes every screen-space root canvas, which tells the components below it that their
        /// dimensions changed.
        /// </summary>
        public static void SetResolution(int newWidth, int newHeight, bool fullscreen)
        {
            width = newWidth;
            height = newHeight;
            foreach (GameObject go in EngineLoop.AllObjects.ToArray())
            {
                Canvas canvas = go.GetComponent<Canvas>();
                if (canvas != null && go.transform.parent == null)
                {
                    canvas.FitToScreen();
                }
            }
        }
    }
}
