// Stand-in for UnityEngine.UI Slider, ScrollRect and RectMask2D: values kept, events fired.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class Slider : Selectable
    {
        [Serializable]
        public partial class SliderEvent : UnityEvent<float>
        {
        }

        float current;

        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public RectTransform handleRect { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float value
        {
            get { return current; }
            set { Set(value, true); }
        }

        public void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        /// <summary>
        /// Only the stored value changes here; Unity's Slider also moves handleRect and the fill to
        /// match.
        /// </summary>
        void Set(float input, bool notify)
        {
            float next = Mathf.Clamp(input, Math.Min(minValue, maxValue), Math.Max(minValue, maxValue));
            if (wholeNumbers)
                next = Mathf.Round(next);
            if (current == next)
                return;
            current = next;
            if (notify)
                onValueChanged.Invoke(next);
        }
    }

    public partial class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped
        }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;

        /// <summary>
        /// Range uses only the two rect heights here, while Unity works it out from the content
        /// bounds relative to the viewport.
        /// </summary>
        float Range => content && viewport ? Math.Max(0f, content.rect.height - viewport.rect.height) : 0f;

        // 1 is the top, 0 the bottom; the content moves up by the scrolled distance.
        public float verticalNormalizedPosition
        {
            get { return Range <= 0f ? 1f : 1f - content.anchoredPosition.y / Range; }
            set
            {
                if (!content)
                    return;
                var position = content.anchoredPosition;
                position.y = (1f - Mathf.Clamp01(value)) * Range;
                content.anchoredPosition = position;
            }
        }
    }

    public partial class RectMask2D : UIBehaviour
    {
    }
}
