// Stand-in for TMPro.TMP_InputField: holds the typed text, mirrors it to its text component, fires its events.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public partial class TMP_InputField : Selectable
    {
        public enum ContentType
        {
            Standard,
            Autocorrected,
            IntegerNumber,
            DecimalNumber,
            Alphanumeric,
            Name,
            EmailAddress,
            Password,
            Pin,
            Custom
        }

        public enum LineType
        {
            SingleLine,
            MultiLineSubmit,
            MultiLineNewline
        }

        [Serializable]
        public partial class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public partial class OnChangeEvent : UnityEvent<string>
        {
        }

        string content = "";

        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        // Focused while selected: selecting starts editing, deselecting ends it (firing onEndEdit).
        public bool isFocused { get; private set; }

        public string text
        {
            get { return content; }
            set
            {
                value = value ?? "";
                if (content == value)
                    return;
                content = value;
                // Copies the stored text to textComponent as it is. Unity's TMP_InputField, by
                // contrast, filters characters by contentType, strips newlines on a single line,
                // and masks Password content with asterisks. This stub ignores contentType and
                // lineType, so every character set here is kept and shown.
                Show();
                onValueChanged.Invoke(content);
            }
        }

        void Show()
        {
            if (textComponent)
                textComponent.text = content;
            if (placeholder)
                placeholder.enabled = content.Length == 0;
        }

        public override void OnSelect(BaseEventData eventData)
        {
            isFocused = interactable;
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            if (!isFocused)
                return;
            isFocused = false;
            onEndEdit.Invoke(content);
        }
    }
}
