/*
 * Puts item and equipment descriptions on UI buttons as hover and selection tooltips. BindPickup
 * picks a description token and calls BindText. BindText fills a TooltipProvider and attaches an
 * ArenaDescriptionTooltip, which shows and repositions the tooltip itself through
 * TooltipController. A Harmony postfix on PickupPickerPanel.UpdateButtonUI runs for each option
 * button while the plugin is active. It relabels the picker's cancel label to "Back" and binds
 * each item or equipment option's description.
 */
using HarmonyLib;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ArenaPvP {
    static class ArenaDescriptions {
        internal static void BindPickup(MPButton button, PickupIndex index) {
            PickupDef pickup = PickupCatalog.GetPickupDef(index);
            if (pickup == null) return;
            ItemDef item = ItemCatalog.GetItemDef(pickup.itemIndex);
            EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef(pickup.equipmentIndex);
            // Prefers the item's description token, then the equipment's, then the pickup token.
            string key = item ? item.descriptionToken : (equipment ? equipment.descriptionToken : pickup.pickupToken);
            string text = Language.GetString(key ?? "");
            // A lookup that returns nothing or returns the key itself counts as missing text, and
            // the pickup token is used instead.
            if (string.IsNullOrEmpty(text) || text == key) text = Language.GetString(pickup.pickupToken ?? "");
            BindText(button, Language.GetString(pickup.nameToken), text, pickup.baseColor);
        }

        internal static void BindText(MPButton button, string title, string body, Color color) {
            if (!button) return;
            // An existing provider is reused, so binding the same button again does not add a
            // second one.
            TooltipProvider provider = button.GetComponent<TooltipProvider>() ?? button.gameObject.AddComponent<TooltipProvider>();
            // This includes the button's own provider, because GetComponentsInChildren also
            // returns components on the button's own object. From here on, showing the tooltip is
            // left to ArenaDescriptionTooltip.
            foreach (TooltipProvider disabled in button.GetComponentsInChildren<TooltipProvider>(true)) disabled.enabled = false;
            provider.AllowTooltipOnNavigationSelect = false;
            // A clear pickup colour is replaced with white so the title stays visible.
            provider.SetContent(new TooltipContent { overrideTitleText = title, overrideBodyText = body,
                titleColor = color == Color.clear ? Color.white : color, bodyColor = Color.white, disableTitleRichText = false, disableBodyRichText = false });
            (button.GetComponent<ArenaDescriptionTooltip>() ?? button.gameObject.AddComponent<ArenaDescriptionTooltip>()).Bind(button, provider);
        }
    }

    /// <summary>
    /// Execution order 1000 makes its LateUpdate run after scripts with the default order, so its
    /// tooltip position is applied later in the frame.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    sealed class ArenaDescriptionTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler, IUpdateSelectedHandler {
        /// <summary>
        /// Shared by every instance. While one button is hovered, other selected buttons do not
        /// show their tooltip, so the pointer takes priority over gamepad selection.
        /// </summary>
        static ArenaDescriptionTooltip hovered;
        MPButton button;
        TooltipProvider provider;
        bool selected;
        Vector2 pointer;
        internal void Bind(MPButton owner, TooltipProvider content) { button = owner; provider = content; selected = false; }
        public void OnPointerEnter(PointerEventData data) { hovered = this; pointer = data.position; Show(pointer); }
        /// <summary>
        /// Leaving with the pointer keeps the tooltip up if the button is still selected.
        /// </summary>
        public void OnPointerExit(PointerEventData data) { if (hovered == this) hovered = null; if (!selected) Remove(); }
        public void OnSelect(BaseEventData data) { selected = true; if (!hovered || hovered == this) Show(SelectionPosition()); }
        public void OnDeselect(BaseEventData data) { selected = false; if (hovered != this) Remove(); }
        /// <summary>
        /// Unity calls this every frame while the object is selected. The tooltip follows the last
        /// pointer position if this button is hovered, and the button centre otherwise.
        /// </summary>
        public void OnUpdateSelected(BaseEventData data) { selected = true; if (!hovered || hovered == this) Show(hovered == this ? pointer : SelectionPosition()); }
        /// <summary>
        /// Converts the rect's centre to screen space. Overlay canvases pass a null camera, as
        /// RectTransformUtility expects for that mode.
        /// </summary>
        Vector2 SelectionPosition() {
            RectTransform rect = (RectTransform)transform;
            Canvas canvas = GetComponentInParent<Canvas>();
            return RectTransformUtility.WorldToScreenPoint(canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null, rect.TransformPoint(rect.rect.center));
        }
        void Show(Vector2 position) {
            // Does nothing unless an Arena match or the Arena lobby is active, or if the button,
            // its event system or the provider is gone.
            if ((!Plugin.Active && !ArenaLobby.Selected) || !button || !button.eventSystem || !provider) return;
            MPEventSystem events = button.eventSystem;
            TooltipController.SetTooltip(events, provider, position, null);
            if (events.currentTooltip) {
                // The labels are rewritten from the provider after SetTooltip, so the shown text
                // always matches the bound content.
                if (events.currentTooltip.titleLabel) events.currentTooltip.titleLabel.text = provider.titleText;
                if (events.currentTooltip.bodyLabel) events.currentTooltip.bodyLabel.text = provider.bodyText;
                Canvas canvas = events.currentTooltip.GetComponent<Canvas>();
                // Forces the tooltip canvas into overlay mode with sorting order 30000, so it
                // draws above UI canvases with a lower order.
                if (canvas) { canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.overrideSorting = true; canvas.sortingOrder = 30000; }
                events.currentTooltip.tooltipCenterTransform.position = position;
            }
        }
        void LateUpdate() {
            if (!button || !button.eventSystem || !provider) return;
            Vector2 cursor;
            // A hovered button tracks the live cursor each frame. Otherwise a selected button
            // shows at its centre, but only while no button is hovered.
            if (hovered == this) { if (button.eventSystem.GetCursorPosition(out cursor)) pointer = cursor; Show(pointer); }
            else if (selected && !hovered) Show(SelectionPosition());
        }
        void Remove() { if (provider) TooltipController.RemoveTooltip(provider); }
        /// <summary>
        /// Clears the shared hover and the selected flag, so a disabled button can neither block
        /// others nor reappear when enabled again.
        /// </summary>
        void OnDisable() { if (hovered == this) hovered = null; selected = false; Remove(); }
        void OnDestroy() { if (hovered == this) hovered = null; Remove(); }
    }

    [HarmonyPatch(typeof(PickupPickerPanel), "UpdateButtonUI")]
    static class ArenaNativePickerDescriptions {
        static void Postfix(PickupPickerPanel __instance, int index, PickupPickerController.Option[] ___pickupOptions, UIElementAllocator<MPButton> ___buttonAllocator) {
            // The index must be valid for both the option array and the allocated buttons, which
            // can differ in length.
            if (!Plugin.Active || ___pickupOptions == null || ___buttonAllocator == null || index < 0 || index >= ___pickupOptions.Length || index >= ___buttonAllocator.elements.Count) return;
            // Relabeling runs only on the index-0 call, once per pass. It matches a label whose
            // text is "Cancel" or whose language token contains "CANCEL".
            if (index == 0) {
                foreach (TMP_Text label in __instance.GetComponentsInChildren<TMP_Text>(true)) {
                    LanguageTextMeshController language = label.GetComponent<LanguageTextMeshController>();
                    if (label.text != "Cancel" && (!language || !(language.token ?? "").ToUpperInvariant().Contains("CANCEL"))) continue;
                    // The language controller is disabled before the text is set, so the
                    // controller no longer drives the label from its token.
                    if (language) language.enabled = false;
                    label.text = "Back";
                }
            }
            PickupIndex pickupIndex = ___pickupOptions[index].pickup.pickupIndex;
            PickupDef pickup = PickupCatalog.GetPickupDef(pickupIndex);
            // Options that are neither an item nor equipment keep their default button tooltip.
            if (pickup == null || (pickup.itemIndex == ItemIndex.None && pickup.equipmentIndex == EquipmentIndex.None)) return;
            ArenaDescriptions.BindPickup(___buttonAllocator.elements[index], pickupIndex);
        }
    }
}
