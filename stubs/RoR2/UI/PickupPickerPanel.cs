// Stand-in for the game's pickup picker panel (RoR2.UI.PickupPickerPanel) and UIElementAllocator: one button per option.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    // Keeps a container filled with the wanted number of instances of one element prefab.
    public partial class UIElementAllocator<T> where T : Component
    {
        readonly List<T> list = new List<T>();

        public UIElementAllocator(RectTransform containerTransform, GameObject elementPrefab)
        {
            this.containerTransform = containerTransform;
            this.elementPrefab = elementPrefab;
            elements = list.AsReadOnly();
        }

        public RectTransform containerTransform { get; }
        public GameObject elementPrefab { get; }
        public ReadOnlyCollection<T> elements { get; }

        public void AllocateElements(int desiredCount)
        {
            while (list.Count > desiredCount)
            {
                var last = list[list.Count - 1];
                list.RemoveAt(list.Count - 1);
                if (last)
                {
                    last.gameObject.SetActive(false);
                    Object.Destroy(last.gameObject);
                }
            }
            while (list.Count < desiredCount)
            {
                var element = Object.Instantiate(elementPrefab, containerTransform, false);
                element.SetActive(true);
                list.Add(element.GetComponent<T>());
            }
        }
    }

    public partial class PickupPickerPanel : MonoBehaviour
    {
        public GridLayoutGroup gridlayoutGroup;
        public RectTransform buttonContainer;
        public GameObject buttonPrefab;
        public MPButton cancelButton;
        public PickupPickerController pickerController;
        public TMP_Text headerLabel;
        PickupPickerController.Option[] pickupOptions = new PickupPickerController.Option[0];
        UIElementAllocator<MPButton> buttonAllocator;

        void Awake()
        {
            buttonAllocator = new UIElementAllocator<MPButton>(buttonContainer, buttonPrefab);
            if (cancelButton)
                cancelButton.onClick.AddListener(() => Destroy(gameObject));
        }

        public void SetPickupOptions(PickupPickerController.Option[] options)
        {
            pickupOptions = options ?? new PickupPickerController.Option[0];
            if (headerLabel && pickerController)
                headerLabel.text = Language.GetString(pickerController.contextString ?? "");
            buttonAllocator.AllocateElements(pickupOptions.Length);
            for (int i = 0; i < pickupOptions.Length; i++)
                UpdateButtonUI(i);
        }

        // Labels one button with its option's pickup name and wires it to submit that choice.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateButtonUI(int index)
        {
            var button = buttonAllocator.elements[index];
            var option = pickupOptions[index];
            var pickup = PickupCatalog.GetPickupDef(option.pickup.pickupIndex);
            button.interactable = option.available;
            // This stub gives each button only its name label, and the Icon image never gets the
            // pickup's sprite, whereas the game's picker shows each pickup's icon.
            var label = button.GetComponentInChildren<TMP_Text>(true);
            if (label)
                label.text = pickup != null ? Language.GetString(pickup.nameToken) : "";
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                if (pickerController)
                    pickerController.SubmitChoice(index);
            });
        }

        // The panel template (an asset): header, button grid, Cancel button; plus its separate button template.
        internal static GameObject CreatePrefab()
        {
            var root = new GameObject("PickupPickerPanel", typeof(RectTransform), typeof(Canvas), typeof(MPEventSystemProvider));
            root.isAssetRoot = true;
            var panel = root.AddComponent<PickupPickerPanel>();
            panel.headerLabel = HUD.Label(root.transform, "Header", "");
            var grid = HUD.Child("ButtonContainer", root.transform, typeof(GridLayoutGroup));
            panel.buttonContainer = (RectTransform)grid.transform;
            panel.gridlayoutGroup = grid.GetComponent<GridLayoutGroup>();
            panel.gridlayoutGroup.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            panel.gridlayoutGroup.constraintCount = 5;
            panel.cancelButton = HUD.Button(HUD.Child("CancelButton", root.transform));
            HUD.Label(panel.cancelButton.transform, "Label", "Cancel");
            var buttonPrefab = new GameObject("PickupButton");
            buttonPrefab.isAssetRoot = true;
            HUD.Button(buttonPrefab);
            HUD.Child("Icon", buttonPrefab.transform, typeof(Image));
            HUD.Label(buttonPrefab.transform, "Label", "");
            panel.buttonPrefab = buttonPrefab;
            return root;
        }
    }
}
