// Stand-in for Unity's UI packages: UnityEngine.Events, UnityEngine.UI (Button, LayoutElement,
// VerticalLayoutGroup, RectOffset, LayoutRebuilder) and TextMeshPro's text components. The layout
// is a plain top-to-bottom stack; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            _listeners.Add(call);
        }

        public void RemoveAllListeners()
        {
            _listeners.Clear();
        }

        public void Invoke()
        {
            foreach (UnityAction listener in _listeners.ToArray())
            {
                listener();
            }
        }

        internal UnityEvent Copy()
        {
            var copy = (UnityEvent)Activator.CreateInstance(GetType());
            copy._listeners.AddRange(_listeners);
            return copy;
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public bool interactable = true;

        /// <summary>
        /// What a pointer click does: only an interactable button on an active object reacts.
        /// </summary>
        public void Press()
        {
            // Unity's Button also refuses a press while an enclosing CanvasGroup is not
            // interactable; this stub checks only the button's own flag and its active state.
            if (interactable && isActiveAndEnabled)
            {
                onClick.Invoke();
            }
        }
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minHeight = -1f;
        public float preferredHeight = -1f;
    }

    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    /// <summary>
    /// Stacks the active children from the top down, left-aligned inside the padding. A child's
    /// height is its LayoutElement's preferred height when set, else its own.
    /// </summary>
    public class VerticalLayoutGroup : MonoBehaviour
    {
        public float spacing;
        public RectOffset padding = new RectOffset();

        /// <summary>
        /// This stub lays out only when LayoutRebuilder calls it, while Unity also rebuilds dirty
        /// layouts on its own. It ignores child alignment, width control and minHeight.
        /// </summary>
        internal void Layout()
        {
            if (!(transform is RectTransform container))
            {
                return;
            }

            Rect area = container.rect;
            float y = area.yMax - padding.top;
            for (int i = 0; i < container.childCount; i++)
            {
                if (!(container.GetChild(i) is RectTransform child) || !child.gameObject.activeSelf)
                {
                    continue;
                }

                LayoutElement element = child.GetComponent<LayoutElement>();
                if (element != null && element.preferredHeight > 0f)
                {
                    child.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, element.preferredHeight);
                }

                Vector2 size = child.sizeDelta;
                child.anchoredPosition = new Vector2(area.xMin + padding.left + size.x * child.pivot.x, y - size.y * (1f - child.pivot.y));
                y -= size.y + spacing;
            }
        }
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null)
            {
                return;
            }

            foreach (VerticalLayoutGroup group in layoutRoot.GetComponentsInChildren<VerticalLayoutGroup>(true))
            {
                group.Layout();
            }
        }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextWrappingModes
    {
        NoWrap,
        Normal
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis
    }

    public class TMP_Text : MonoBehaviour
    {
        public string text;
        public float fontSize = 36f;
        public float fontSizeMin;
        public float fontSizeMax;
        public bool enableAutoSizing;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode = TextOverflowModes.Overflow;
        public Vector4 margin;

        public RectTransform rectTransform => transform as RectTransform;

        public Canvas canvas => GetComponentInParent<Canvas>(true);
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
