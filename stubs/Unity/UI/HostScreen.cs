// Stand-in host side of UnityEngine.EventSystems.EventSystem: find controls by their text, click them, dump visible text.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public partial class EventSystem
    {
        // host control: the visible UI text in hierarchy order, one line per label; labels on buttons are marked; a button
        // with no text (an icon) shows its hover title.
        public static string ScreenText()
        {
            var lines = new List<(string path, string line)>();
            var labelled = new HashSet<Selectable>();
            foreach (var label in FindObjectsOfType<TMP_Text>().Where(t => t.isActiveAndEnabled))
            {
                string text = label.GetParsedText().Trim();
                if (text.Length == 0)
                    continue;
                var control = label.GetComponentInParent<Selectable>() ?? Beside(label);
                if (control)
                    labelled.Add(control);
                lines.Add((Path(label), new string(' ', 2 * Math.Min(8, Depth(label.transform))) + Mark(control) + text.Replace("\n", " / ")));
            }
            foreach (var icon in FindObjectsOfType<Selectable>().Where(c => c.IsActive() && !labelled.Contains(c) && Hint(c).Length > 0))
                lines.Add((Path(icon), new string(' ', 2 * Math.Min(8, Depth(icon.transform))) + Mark(icon) + Hint(icon)));
            return string.Join("\n", lines.OrderBy(l => l.path, StringComparer.Ordinal).Select(l => l.line));
        }

        static string Mark(Selectable control) =>
            control is TMP_InputField ? "[field] " : !control ? "" : control.IsInteractable() ? "[button] " : "[button, disabled] ";

        // The title a control shows on hover (its tooltip), e.g. an icon button's pickup name.
        static string Hint(Selectable control) =>
            control.GetComponent<RoR2.UI.TooltipProvider>() is RoR2.UI.TooltipProvider tip ? (tip.titleText ?? "").Trim() : "";

        // host control: clicks the active control (not an input field) whose caption matches text (exact, then a line,
        // then a part); false if none matches or it is not interactable.
        public static bool ClickText(string text, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            var control = FindControl<Selectable>(text, c => !(c is TMP_InputField));
            if (!control || !control.IsInteractable())
                return false;
            Click(control.gameObject, button);
            return true;
        }

        // host control: types into the input field matching text (its name, placeholder or row caption) and ends the edit.
        public static bool TypeText(string field, string text)
        {
            var input = FindControl<TMP_InputField>(field, c => true);
            if (!input || !input.IsInteractable())
                return false;
            var system = current;
            if (system)
                system.SetSelectedGameObject(input.gameObject);
            else
                input.OnSelect(null);
            input.text = text;
            if (system)
                system.SetSelectedGameObject(null);
            else
                input.OnDeselect(null);
            return true;
        }

        static T FindControl<T>(string text, Func<T, bool> allowed) where T : Selectable
        {
            var wanted = text.Trim();
            var controls = FindObjectsOfType<T>().Where(c => c.IsActive() && allowed(c)).OrderBy(Path, StringComparer.Ordinal).ToArray();
            foreach (var rank in new Func<string, bool>[]
            {
                c => string.Equals(c, wanted, StringComparison.OrdinalIgnoreCase),
                c => c.Split('\n').Any(line => string.Equals(line.Trim(), wanted, StringComparison.OrdinalIgnoreCase)),
                c => c.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0
            })
            {
                var found = controls.Where(c => Captions(c).Any(rank)).ToArray();
                if (found.Length > 0)
                    return found.FirstOrDefault(c => c.IsInteractable()) ?? found[0];
            }
            return null;
        }

        // A control's captions: its own labels (not those of controls inside it; without any, the labels beside it, else
        // its hover title), for an input field also the labels beside it and its placeholder, and its name.
        static IEnumerable<string> Captions(Selectable control)
        {
            var own = control.GetComponentsInChildren<TMP_Text>().Where(t => t.GetComponentInParent<Selectable>() == control)
                .Select(t => t.GetParsedText().Trim()).Where(t => t.Length > 0).ToList();
            if ((own.Count == 0 || control is TMP_InputField) && control.transform.parent)
                foreach (Transform sibling in control.transform.parent)
                    own.AddRange(sibling.GetComponents<TMP_Text>().Where(t => t.isActiveAndEnabled).Select(t => t.GetParsedText().Trim()));
            foreach (var caption in own)
                yield return caption;
            if (own.Count == 0 && Hint(control).Length > 0)
                yield return Hint(control);
            if (control is TMP_InputField input && input.placeholder is TMP_Text placeholder)
                yield return placeholder.GetParsedText().Trim();
            yield return control.name;
        }

        // A control next to the label that has no text of its own (a caption drawn beside its button).
        static Selectable Beside(TMP_Text label)
        {
            var parent = label.transform.parent;
            if (!parent)
                return null;
            foreach (Transform sibling in parent)
                if (sibling.GetComponent<Selectable>() is Selectable control && control.IsActive()
                    && control.GetComponentsInChildren<TMP_Text>().All(t => t.GetParsedText().Trim().Length == 0))
                    return control;
            return null;
        }

        static int Depth(Transform t)
        {
            int depth = 0;
            for (; t.parent; t = t.parent)
                depth++;
            return depth;
        }

        // Sort key: the root's creation order, then the sibling index at each level.
        static string Path(Component c)
        {
            var parts = new List<string>();
            var t = c.transform;
            for (; t.parent; t = t.parent)
                parts.Insert(0, t.GetSiblingIndex().ToString("D5"));
            parts.Insert(0, t.gameObject.GetInstanceID().ToString("D9"));
            return string.Join(".", parts);
        }
    }
}
