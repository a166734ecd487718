// Stand-in host side of UnityEngine.EventSystems.EventSystem: controls inside a captioned row (a value button, a slider).
using System;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public partial class EventSystem
    {
        // host control: clicks the control captioned text inside the control captioned row (e.g. a row's On/Off button);
        // false if none matches or it is not interactable.
        public static bool ClickTextIn(string row, string text, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            var outer = FindControl<Selectable>(row, c => !(c is TMPro.TMP_InputField));
            var control = outer ? outer.GetComponentsInChildren<Selectable>().Where(c => c != outer && c.IsActive())
                .FirstOrDefault(c => Captions(c).Any(t => string.Equals(t, text.Trim(), StringComparison.OrdinalIgnoreCase))) : null;
            if (!control || !control.IsInteractable())
                return false;
            Click(control.gameObject, button);
            return true;
        }

        // host control: moves the slider whose caption (or the row caption beside it) matches text to value, as a drag
        // would (its onValueChanged fires); false if none matches or it is not interactable.
        public static bool SlideText(string text, float value)
        {
            var slider = FindControl<Slider>(text, c => true);
            if (!slider || !slider.IsInteractable())
                return false;
            slider.value = value;
            return true;
        }
    }
}
