// Stand-in for the optional in-game menu plug-in (GUID com.Lodington.Aerolt) that ArenaAeroltCompatibility defers.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace Aerolt
{
    public enum AeroltKeyBind
    {
        OpenMenu
    }

    [BepInPlugin("com.Lodington.Aerolt", "Aerolt", "4.3.1")]
    public partial class AeroltPlugin : BaseUnityPlugin
    {
        public static Dictionary<AeroltKeyBind, ConfigEntry<KeyboardShortcut>> KeyBinds = new Dictionary<AeroltKeyBind, ConfigEntry<KeyboardShortcut>>();

        private void Awake()
        {
            KeyBinds[AeroltKeyBind.OpenMenu] = Config.Bind("Keybinds", "Open menu", new KeyboardShortcut(KeyCode.F1), "Opens or closes the menu.");
            Run.onRunStartGlobal += OnRunStart;
        }

        private void OnDestroy()
        {
            Run.onRunStartGlobal -= OnRunStart;
        }

        // Native startup: the menu is built and shown when a run starts.
        private void OnRunStart(Run run)
        {
            UI.AeroltUniverseUI.Bootstrap();
            UI.AeroltUniverseUI.SetVisible(true);
        }

        // The open key toggles the menu once it is built (the run start builds it).
        private void Update()
        {
            if (!KeyBinds.TryGetValue(AeroltKeyBind.OpenMenu, out ConfigEntry<KeyboardShortcut> open) || !GetKeyPressed(open)) return;
            if (UI.AeroltUniverseUI.IsReady) UI.AeroltUniverseUI.SetVisible(!UI.AeroltUniverseUI.Visible);
        }

        public static bool GetKeyPressed(ConfigEntry<KeyboardShortcut> bind)
        {
            return bind != null && bind.Value.IsDown();
        }
    }
}

namespace Aerolt.UI
{
    public static partial class AeroltUniverseUI
    {
        static readonly ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("Aerolt");

        public static bool IsReady { get; private set; }
        public static bool Visible { get; private set; }

        static AeroltUniverseUI()
        {
            EngineLoop.onReset += () => IsReady = Visible = false;
        }

        public static void Bootstrap()
        {
            if (IsReady) return;
            IsReady = true;
            log.LogInfo("Menu bootstrapped.");
        }

        public static void SetVisible(bool visible)
        {
            if (!IsReady || Visible == visible) return;
            Visible = visible;
            log.LogInfo(visible ? "Menu shown." : "Menu hidden.");
        }
    }
}
