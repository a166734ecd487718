// Stand-in for UnityEngine.UI.Selectable and Button: interactable state, navigation, colours and onClick.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public partial struct Navigation
    {
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4
        }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }

        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    [Serializable]
    public partial struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(.96f, .96f, .96f),
            pressedColor = new Color(.78f, .78f, .78f),
            selectedColor = new Color(.96f, .96f, .96f),
            disabledColor = new Color(.78f, .78f, .78f, .5f),
            colorMultiplier = 1f,
            fadeDuration = .1f
        };
    }

    public partial class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler
    {
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic { get; set; }

        public Image image
        {
            get { return targetGraphic as Image; }
            set { targetGraphic = value; }
        }

        /// <summary>
        /// This stub returns only the flag, while Unity also gives false when a parent CanvasGroup
        /// disallows interaction.
        /// </summary>
        public virtual bool IsInteractable()
        {
            return interactable;
        }

        /// <summary>
        /// Empty here, while Unity's Selectable updates its selection state and colour transition
        /// on select and deselect.
        /// </summary>
        public virtual void OnSelect(BaseEventData eventData)
        {
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
        }
    }

    public partial class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public partial class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
                Press();
        }

        void Press()
        {
            if (IsActive() && IsInteractable())
                onClick.Invoke();
        }
    }
}
