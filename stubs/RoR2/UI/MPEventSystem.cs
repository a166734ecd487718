// Stand-in for RoR2.UI's multiplayer event system parts: MPEventSystem, its provider/locator and MPButton.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoR2.UI
{
    public partial class MPEventSystem : EventSystem
    {
        static readonly List<MPEventSystem> instancesList = new List<MPEventSystem>();
        public static readonly ReadOnlyCollection<MPEventSystem> readOnlyInstancesList = instancesList.AsReadOnly();

        // Menus that want the cursor raise these counts while open; the cursor shows while any is above zero.
        public int cursorOpenerCount;
        public int cursorOpenerForGamepadCount;
        public TooltipController currentTooltip;
        public Vector2 cursorPosition; // host control: where the host's pointer is

        public bool isCursorVisible => cursorOpenerCount > 0;

        public bool GetCursorPosition(out Vector2 position)
        {
            position = cursorPosition;
            return isCursorVisible;
        }

        public void SetSelectedObject(GameObject target)
        {
            SetSelectedGameObject(target);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!instancesList.Contains(this))
                instancesList.Add(this);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            instancesList.Remove(this);
        }

        internal static MPEventSystem Main => current as MPEventSystem ?? (instancesList.Count > 0 ? instancesList[0] : null);
    }

    // Names the event system that drives the UI below it.
    public partial class MPEventSystemProvider : MonoBehaviour
    {
        public MPEventSystem eventSystem;
        public bool fallBackToMainEventSystem = true;

        public MPEventSystem resolvedEventSystem => eventSystem ? eventSystem : fallBackToMainEventSystem ? MPEventSystem.Main : null;
    }

    // Finds the event system for its object from the nearest provider above it.
    public partial class MPEventSystemLocator : MonoBehaviour
    {
        internal static MPEventSystem Locate(GameObject target)
        {
            var provider = target.GetComponentInParent<MPEventSystemProvider>(true);
            return provider ? provider.resolvedEventSystem : MPEventSystem.Main;
        }
    }

    public partial class MPButton : Button
    {
        public MPEventSystem eventSystem => MPEventSystemLocator.Locate(gameObject);
    }
}
