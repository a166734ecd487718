/*
 * Optional adapter that holds back another plugin's menu startup until its open key is pressed.
 * When the game loads, Install finds that plugin, checks its exact version and binds its menu API
 * by reflection. It then patches the plugin's run-start handler with a prefix. The static prefix
 * reaches this component through instance and lets DeferredMenuStartup decide whether the handler
 * runs. While startup is waiting, Update polls readiness and the bound key, calls Bootstrap once
 * it is requested and shows the menu when it is ready. Any failure calls Stop, which unpatches and
 * resets so the plugin starts as it normally would.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using RoR2;
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace ArenaPvP
{
    internal sealed class ArenaAeroltCompatibility : MonoBehaviour
    {
        /// <summary>
        /// The same single-element array is passed to every SetVisible call.
        /// </summary>
        private static readonly object[] visibleArgument = { true };
        /// <summary>
        /// Lets the static Harmony prefix reach this component; OnDestroy clears it only if it
        /// still points to this object.
        /// </summary>
        private static ArenaAeroltCompatibility instance;
        private readonly DeferredMenuStartup startup = new DeferredMenuStartup();
        /// <summary>
        /// Filled each frame with the current key binding before GetKeyPressed is invoked.
        /// </summary>
        private readonly object[] keyArgument = new object[1];

        private Harmony patches;
        private MethodInfo isReady, bootstrap, setVisible, getKeyPressed;
        private FieldInfo keyBindings;
        private object menuKey;
        private bool installed;

        private void Awake()
        {
            instance = this;
            // Install runs on the application's load event, not in Awake.
            RoR2Application.onLoad += Install;
        }

        private void Install()
        {
            PluginInfo plugin;
            // With the plugin missing or without an instance, nothing is bound or patched and
            // installed stays false.
            if (!Chainloader.PluginInfos.TryGetValue("com.Lodington.Aerolt", out plugin) || !plugin.Instance)
                return;
            // Any other version is left unpatched, with a warning.
            if (plugin.Metadata.Version.ToString() != "4.3.1")
            {
                Plugin.Warn("Optional Aerolt adapter: unverified version; native startup retained.");
                return;
            }
            try
            {
                var pluginType = plugin.Instance.GetType();
                // Passing true makes a missing type throw, which reaches Stop through the catch
                // below.
                var universeType = pluginType.Assembly.GetType("Aerolt.UI.AeroltUniverseUI", true);
                var runStarted = pluginType.GetMethod("OnRunStart", BindingFlags.Instance | BindingFlags.NonPublic,
                    null, new[] { typeof(Run) }, null);
                isReady = universeType.GetProperty("IsReady", BindingFlags.Public | BindingFlags.Static)?.GetGetMethod();
                bootstrap = universeType.GetMethod("Bootstrap", BindingFlags.Public | BindingFlags.Static,
                    null, Type.EmptyTypes, null);
                setVisible = universeType.GetMethod("SetVisible", BindingFlags.Public | BindingFlags.Static,
                    null, new[] { typeof(bool) }, null);
                keyBindings = pluginType.GetField("KeyBinds", BindingFlags.Public | BindingFlags.Static);
                // KeyBinds must be a two-argument generic dictionary keyed by an enum; its value
                // type is the parameter type GetKeyPressed is looked up with.
                var typeArguments = keyBindings?.FieldType.GetGenericArguments();
                if (typeArguments == null || typeArguments.Length != 2 || !typeArguments[0].IsEnum ||
                    !typeof(IDictionary).IsAssignableFrom(keyBindings.FieldType))
                    throw new InvalidOperationException("Unverified public keybind contract.");
                // Throws if the enum has no OpenMenu member, which disables the adapter.
                menuKey = Enum.Parse(typeArguments[0], "OpenMenu");
                getKeyPressed = pluginType.GetMethod("GetKeyPressed", BindingFlags.Public | BindingFlags.Static,
                    null, new[] { typeArguments[1] }, null);
                // Every bound member is checked for presence and return type before anything is
                // patched, so a mismatch leaves the plugin untouched.
                if (runStarted == null || runStarted.ReturnType != typeof(void) || isReady == null || isReady.ReturnType != typeof(bool) ||
                    bootstrap == null || bootstrap.ReturnType != typeof(void) ||
                    setVisible == null || setVisible.ReturnType != typeof(void) ||
                    getKeyPressed == null || getKeyPressed.ReturnType != typeof(bool))
                    throw new InvalidOperationException("Unverified Aerolt menu API.");
                patches = new Harmony("com.alvalor.arenapvp.optional-aerolt-menu");
                patches.Patch(runStarted, prefix: new HarmonyMethod(typeof(ArenaAeroltCompatibility), nameof(BeforeRunStart)));
                // Set only after the patch succeeds, so Update and the prefix stay idle on any
                // earlier failure.
                installed = true;
                Plugin.Log("Optional Aerolt adapter enabled: Arena defers the menu until its configured open key is pressed.");
            }
            catch (Exception error)
            {
                Stop(error);
            }
        }

        /// <summary>
        /// Harmony prefix: returning true runs the plugin's run-start handler, and false skips it.
        /// </summary>
        private static bool BeforeRunStart()
        {
            // With no adapter or an inactive one, the original handler always runs.
            if (!instance || !instance.installed)
                return true;
            try
            {
                return instance.startup.OnRunStarting(Plugin.Active, instance.Ready());
            }
            catch (Exception error)
            {
                instance.Stop(error);
                // After a failure the adapter is disabled and the original handler runs.
                return true;
            }
        }

        private bool Ready()
        {
            // Install has already checked that this getter returns bool.
            return (bool)isReady.Invoke(null, null);
        }

        private void Update()
        {
            // Polling happens only while DeferredMenuStartup reports that startup is held back.
            if (!installed || !startup.Waiting)
                return;
            try
            {
                if (Ready())
                {
                    // Once the plugin reports ready, Complete decides whether to show the menu;
                    // key polling is skipped for that frame either way.
                    if (startup.Complete(true))
                        setVisible.Invoke(null, visibleArgument);
                    return;
                }

                var binds = keyBindings.GetValue(null) as IDictionary;
                // A missing dictionary or binding leaves null, which counts as not pressed, and
                // GetKeyPressed is not invoked.
                keyArgument[0] = binds == null ? null : binds[menuKey];
                var requested = keyArgument[0] != null && (bool)getKeyPressed.Invoke(null, keyArgument);
                // Request decides whether this frame's key state starts Bootstrap.
                if (startup.Request(requested))
                {
                    Plugin.Log("Aerolt menu requested: invoking its public Bootstrap API; native initialization may pause on first use.");
                    bootstrap.Invoke(null, null);
                }
            }
            catch (Exception error)
            {
                Stop(error);
            }
        }

        private void Stop(Exception error)
        {
            // Cleared first, so Update and the prefix stop using the bound members.
            installed = false;
            startup.Reset();
            patches?.UnpatchSelf();
            // Reflection wraps exceptions from invoked methods, so the inner exception's message
            // is reported when there is one.
            Plugin.Warn("Optional Aerolt adapter disabled; native startup retained: " + (error.InnerException ?? error).Message);
        }

        private void OnDestroy()
        {
            // Same teardown as Stop but without a warning, and it also unsubscribes from the load
            // event.
            RoR2Application.onLoad -= Install;
            startup.Reset();
            installed = false;
            patches?.UnpatchSelf();
            if (instance == this)
                instance = null;
        }
    }
}
