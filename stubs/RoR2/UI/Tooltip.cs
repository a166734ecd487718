// Stand-in for RoR2.UI tooltips: TooltipProvider holds the content, TooltipController shows it as a small text panel.
using System;
using System.Linq;
using TMPro;
using UnityEngine;

namespace RoR2.UI
{
    public partial struct TooltipContent
    {
        public string titleToken;
        public string bodyToken;
        public string overrideTitleText;
        public string overrideBodyText;
        public Color titleColor;
        public Color bodyColor;
        public bool disableTitleRichText;
        public bool disableBodyRichText;
    }

    public partial class TooltipProvider : MonoBehaviour
    {
        public string titleToken = "";
        public string bodyToken = "";
        public string overrideTitleText = "";
        public string overrideBodyText = "";
        public Color titleColor = Color.white;
        public Color bodyColor = Color.white;
        public bool disableTitleRichText;
        public bool disableBodyRichText;
        public bool AllowTooltipOnNavigationSelect = true;

        public string titleText => string.IsNullOrEmpty(overrideTitleText) ? Language.GetString(titleToken ?? "") : overrideTitleText;
        public string bodyText => string.IsNullOrEmpty(overrideBodyText) ? Language.GetString(bodyToken ?? "") : overrideBodyText;

        public void SetContent(TooltipContent content)
        {
            titleToken = content.titleToken;
            bodyToken = content.bodyToken;
            overrideTitleText = content.overrideTitleText;
            overrideBodyText = content.overrideBodyText;
            titleColor = content.titleColor;
            bodyColor = content.bodyColor;
            disableTitleRichText = content.disableTitleRichText;
            disableBodyRichText = content.disableBodyRichText;
        }

        void OnDisable()
        {
            TooltipController.RemoveTooltip(this);
        }
    }

    // The open tooltip of one event system: its own overlay canvas with a title and a body label.
    public partial class TooltipController : MonoBehaviour
    {
        public MPEventSystem owner;
        public TooltipProvider provider;
        public TextMeshProUGUI titleLabel;
        public TextMeshProUGUI bodyLabel;
        public RectTransform tooltipCenterTransform;

        public static void SetTooltip(MPEventSystem eventSystem, TooltipProvider newTooltipProvider, Vector2 tooltipPosition, RectTransform rectTransformToDisplayAt = null)
        {
            if (!eventSystem || !newTooltipProvider)
                return;
            var tooltip = eventSystem.currentTooltip;
            if (!tooltip || tooltip.provider != newTooltipProvider)
            {
                if (tooltip)
                    Close(tooltip);
                tooltip = Create(eventSystem, newTooltipProvider);
            }
            tooltip.titleLabel.text = newTooltipProvider.titleText;
            tooltip.titleLabel.color = newTooltipProvider.titleColor;
            tooltip.titleLabel.richText = !newTooltipProvider.disableTitleRichText;
            tooltip.bodyLabel.text = newTooltipProvider.bodyText;
            tooltip.bodyLabel.color = newTooltipProvider.bodyColor;
            tooltip.bodyLabel.richText = !newTooltipProvider.disableBodyRichText;
            tooltip.tooltipCenterTransform.position = rectTransformToDisplayAt ? rectTransformToDisplayAt.position : (Vector3)tooltipPosition;
        }

        public static void RemoveTooltip(TooltipProvider tooltipProvider)
        {
            foreach (var system in MPEventSystem.readOnlyInstancesList.ToArray())
                if (system && system.currentTooltip && system.currentTooltip.provider == tooltipProvider)
                    Close(system.currentTooltip);
        }

        static TooltipController Create(MPEventSystem eventSystem, TooltipProvider provider)
        {
            var root = new GameObject("Tooltip", typeof(RectTransform), typeof(Canvas));
            var tooltip = root.AddComponent<TooltipController>();
            tooltip.owner = eventSystem;
            tooltip.provider = provider;
            var center = new GameObject("Center", typeof(RectTransform));
            center.transform.SetParent(root.transform, false);
            tooltip.tooltipCenterTransform = (RectTransform)center.transform;
            tooltip.titleLabel = Label(center.transform, "Title");
            tooltip.bodyLabel = Label(center.transform, "Body");
            eventSystem.currentTooltip = tooltip;
            return tooltip;
        }

        static TextMeshProUGUI Label(Transform parent, string name)
        {
            var label = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            label.transform.SetParent(parent, false);
            label.font = HGTextMeshProUGUI.defaultLanguageFont;
            return label;
        }

        static void Close(TooltipController tooltip)
        {
            if (tooltip.owner && tooltip.owner.currentTooltip == tooltip)
                tooltip.owner.currentTooltip = null;
            tooltip.gameObject.SetActive(false);
            Destroy(tooltip.gameObject);
        }
    }
}
