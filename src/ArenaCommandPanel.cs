/*
 * Builds a replacement option grid for the Command pickup picker, reusing the native panel's
 * button prefab. Create checks a PickupPickerPanel template and adds a panel with an empty grid
 * container under the given root. Populate then fills the grid with one button per option, each
 * under its own artwork image. It links the buttons for keyboard and gamepad navigation in rows of
 * maxColumnCount.
 */
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ArenaPvP
{
    internal sealed class ArenaCommandPanel : MonoBehaviour
    {
        internal GridLayoutGroup gridlayoutGroup;
        internal RectTransform buttonContainer;
        internal GameObject buttonPrefab;
        internal Image[] coloredImages, darkColoredImages;
        internal int maxColumnCount;

        internal static ArenaCommandPanel Create(GameObject root, PickupPickerPanel template)
        {
            if (!template || !template.buttonContainer || !template.buttonPrefab || !template.gridlayoutGroup)
                throw new System.InvalidOperationException("The Command panel visual template is incomplete.");
            var panel = root.AddComponent<ArenaCommandPanel>();
            var container = new GameObject("Arena Options", typeof(RectTransform), typeof(GridLayoutGroup));
            container.transform.SetParent(root.transform, false);
            panel.gridlayoutGroup = container.GetComponent<GridLayoutGroup>();
            panel.gridlayoutGroup.childAlignment = TextAnchor.UpperCenter;
            panel.buttonContainer = container.GetComponent<RectTransform>();
            // Only the button prefab is taken from the template; its container and grid are
            // checked but not reused.
            panel.buttonPrefab = template.buttonPrefab;
            // Empty arrays rather than null.
            panel.coloredImages = new Image[0];
            panel.darkColoredImages = new Image[0];
            return panel;
        }

        internal MPButton[] Populate(PickupPickerController.Option[] options)
        {
            // Hide the previous rows so they never show alongside the new ones, then release them.
            foreach (Transform child in buttonContainer) { child.gameObject.SetActive(false); Destroy(child.gameObject); }
            var buttons = new MPButton[options.Length];
            for (int i = 0; i < options.Length; i++)
            {
                // Each option gets a plain host object as its grid cell, with the button stretched
                // to fill it and the artwork laid over it.
                var host = new GameObject("Arena Option " + i, typeof(RectTransform));
                host.transform.SetParent(buttonContainer, false);
                var go = Instantiate(buttonPrefab, host.transform, false);
                var rect = go.GetComponent<RectTransform>();
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = rect.offsetMax = Vector2.zero;
                rect.localScale = Vector3.one;
                go.SetActive(true);

                var button = go.GetComponent<MPButton>();
                if (!button) throw new System.InvalidOperationException("The Command button template has no MPButton.");
                // A fresh click event drops any listeners carried by the prefab; callers add their
                // own to the returned buttons.
                button.onClick = new Button.ButtonClickedEvent();
                // Unavailable options stay visible but can't be clicked, and their artwork is
                // tinted gray.
                button.interactable = options[i].available;
                foreach (var hint in go.GetComponentsInChildren<TooltipProvider>(true))
                {
                    hint.AllowTooltipOnNavigationSelect = false;
                    hint.enabled = false;
                }
                var locator = go.GetComponent<ChildLocator>();
                var vanillaIcon = locator ? locator.FindChild("Icon") : null;
                // The prefab's own icon is hidden; the image added next shows the option's artwork
                // instead.
                if (vanillaIcon) vanillaIcon.gameObject.SetActive(false);

                // Added after the button, the image draws above it, and with raycastTarget off,
                // clicks pass through to the button.
                var artHost = new GameObject("Persistent artwork", typeof(RectTransform), typeof(Image));
                artHost.transform.SetParent(host.transform, false);
                ArenaStyle.Fill(artHost.GetComponent<RectTransform>(), 4, 4, 4, 4);
                var image = artHost.GetComponent<Image>();
                image.preserveAspect = true;
                image.raycastTarget = false;
                image.color = options[i].available ? Color.white : Color.gray;
                var art = host.AddComponent<ArenaOptionArt>();
                art.Image = image;
                art.Bind(options[i].pickup.pickupIndex.value);
                buttons[i] = button;
            }

            for (int i = 0; i < buttons.Length; i++)
            {
                var navigation = buttons[i].navigation;
                navigation.mode = Navigation.Mode.Explicit;
                // Row-major grid. With four columns and six buttons, button 5 links left to 4 and
                // up to 1, with nothing right or below. Button 3 has no right neighbour because it
                // ends its row.
                navigation.selectOnLeft = i % maxColumnCount > 0 ? buttons[i - 1] : null;
                navigation.selectOnRight = i % maxColumnCount < maxColumnCount - 1 && i + 1 < buttons.Length ? buttons[i + 1] : null;
                navigation.selectOnUp = i >= maxColumnCount ? buttons[i - maxColumnCount] : null;
                navigation.selectOnDown = i + maxColumnCount < buttons.Length ? buttons[i + maxColumnCount] : null;
                buttons[i].navigation = navigation;
            }
            return buttons;
        }
    }
}
