/*
 * Brings up the mod's subsystems in a fixed order, drives their per-frame ticks and tears them
 * down. Awake initializes sync, configuration, the selection store, the reward catalog, the
 * achievement watcher and the title runtime. It installs the Harmony patches only after all of
 * those succeed. Any exception there runs the same shutdown path and disables the component.
 * Update passes unscaled time to the watcher and the runtime, then ticks the GUI and the HUD. A
 * shared _shutdown flag stops ticking and makes the shutdown run once.
 */
using System;
using ElveZa.AchievementIntegration;
using ElveZa.Configuration;
using ElveZa.Patches;
using ElveZa.Runtime;
using ElveZa.UI;
using ElveZa.Utils;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ElveZa.Core
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public sealed class Launch : BaseUnityPlugin
    {
        public const string PluginGUID = "brivovel.beldevio.ElveZa";
        public const string PluginName = "ElveZa";
        public const string PluginVersion = "0.3.2";

        /// <summary>
        /// Set at the start of Awake and cleared at the end of SafeShutdown.
        /// </summary>
        internal static Launch Instance { get; private set; }

        private Harmony _harmony;
        private bool _shutdown;

        private void Awake()
        {
            Instance = this;
            ModLog.Initialize(Logger);

            try
            {
                ServerSyncBridge.Initialize(PluginGUID, PluginName, PluginVersion);
                BARConfig.Initialize(this);
                TitleSelectionStore.Initialize();
                TitleRewardCatalog.Initialize();
                AchievementWatcher.Initialize();
                TitleRuntime.Initialize();

                _harmony = new Harmony(PluginGUID);
                PatchInstaller.Install(_harmony);
                ModLog.Info(PluginName + " " + PluginVersion + " initialized.");
            }
            catch (Exception ex)
            {
                ModLog.Error("Initialization failed; " + PluginName + " is disabling itself for this session: " + ex);
                SafeShutdown();
                // Disabling the component stops Unity from calling Update for the rest of the
                // session.
                enabled = false;
            }
        }

        private void Update()
        {
            // After a shutdown the static subsystems have been reset, so they are not ticked.
            if (_shutdown)
            {
                return;
            }

            try
            {
                // Unscaled time keeps the watcher and the runtime's five-second publish interval
                // independent of the game's time scale.
                AchievementWatcher.Tick(Time.unscaledTime);
                TitleRuntime.Tick(Time.unscaledTime);
                TitleSelectionGui.Tick();
                LocalPlayerTitleHud.Tick();
            }
            catch (Exception ex)
            {
                // Logged under one key, so an error that repeats every frame produces a single log
                // entry.
                ModLog.ErrorOnce("update_exception", "Runtime update failed: " + ex);
            }
        }

        private void OnDestroy()
        {
            SafeShutdown();
        }

        private void OnApplicationQuit()
        {
            try
            {
                // Flushes pending title selections at quit. If this write succeeds, the Flush in
                // SafeShutdown writes nothing, because Flush clears the dirty flag.
                TitleSelectionStore.Flush();
            }
            catch
            {
            }
        }

        private void SafeShutdown()
        {
            if (_shutdown)
            {
                return;
            }

            // Set before any step runs, so a second call returns at once, for example OnDestroy
            // after a failed Awake.
            _shutdown = true;
            // Each step has its own catch, so one failing subsystem does not stop the rest. The UI
            // goes first, then the runtime and data, then the Harmony patches.
            try { TitleSelectionGui.Shutdown(); } catch { }
            try { LocalPlayerTitleHud.Shutdown(); } catch { }
            try { TitleRuntime.Shutdown(); } catch { }
            try { AchievementWatcher.Shutdown(); } catch { }
            try { TitleRewardCatalog.Shutdown(); } catch { }
            try { TitleSelectionStore.Flush(); } catch { }
            try
            {
                if (_harmony != null)
                {
                    _harmony.UnpatchSelf();
                }
            }
            catch
            {
            }

            try { ServerSyncBridge.Reset(); } catch { }
            _harmony = null;
            Instance = null;
            ModLog.Reset();
        }
    }
}
