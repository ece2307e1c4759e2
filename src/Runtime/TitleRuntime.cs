/*
 * Tracks the local player's unlocked titles and active title, and keeps the active title
 * published. Tick follows changes of Player.m_localPlayer and republishes the active title every
 * five seconds of unscaled time. Spawns, achievement snapshots and configuration changes rebuild
 * the unlocked set from the catalog and the watcher's last scan. The active title is the stored
 * preferred title, but only while rewards are enabled and that title is unlocked. Each change of
 * the active title is published at once and triggers GUI and HUD refreshes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ElveZa.AchievementIntegration;
using ElveZa.Configuration;
using ElveZa.Data;
using ElveZa.Networking;
using ElveZa.UI;
using ElveZa.Utils;
using UnityEngine;

namespace ElveZa.Runtime
{
    internal static class TitleRuntime
    {
        /// <summary>
        /// Case-insensitive, so a stored preference that differs only in letter case still counts
        /// as unlocked.
        /// </summary>
        private static readonly HashSet<string> UnlockedTitleIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static Player _localPlayer;
        private static string _preferredTitleId = string.Empty;
        private static string _activeTitleId = string.Empty;
        private static string _characterIdentity;
        /// <summary>
        /// The unscaled time at which Tick next republishes; 0 forces a publish on the next Tick.
        /// </summary>
        private static float _nextPublishTime;
        private static bool _initialized;

        internal static string ActiveTitleId => _activeTitleId;
        internal static string PreferredTitleId => _preferredTitleId;
        internal static string CharacterIdentityKey => _characterIdentity;

        internal static void Initialize()
        {
            // Initialize and Shutdown reset the same fields; only _initialized differs.
            UnlockedTitleIds.Clear();
            _localPlayer = null;
            _characterIdentity = null;
            _preferredTitleId = string.Empty;
            _activeTitleId = string.Empty;
            _nextPublishTime = 0f;
            _initialized = true;
        }

        internal static void Shutdown()
        {
            if (_localPlayer != null)
            {
                try
                {
                    // Clears the title that others see on this player before the reference is
                    // dropped.
                    TitleNetwork.Publish(_localPlayer, string.Empty);
                }
                catch
                {
                }
            }

            UnlockedTitleIds.Clear();
            _localPlayer = null;
            _characterIdentity = null;
            _preferredTitleId = string.Empty;
            _activeTitleId = string.Empty;
            _nextPublishTime = 0f;
            _initialized = false;
        }

        internal static void Tick(float now)
        {
            if (!_initialized)
            {
                return;
            }

            Player current = Player.m_localPlayer;
            // A reference comparison catches both a different player and a player that has gone
            // (null), without relying on the spawn hook.
            if (current != _localPlayer)
            {
                if (current != null)
                {
                    OnLocalPlayerSpawned(current);
                }
                else
                {
                    ClearLocalPlayer();
                }
            }

            if (_localPlayer != null && now >= _nextPublishTime)
            {
                // Example: a publish at now=12.0 schedules the next one at 17.0.
                // EvaluateActiveTitle also moves this time forward when it publishes.
                _nextPublishTime = now + 5f;
                TitleNetwork.Publish(_localPlayer, _activeTitleId);
            }
        }

        internal static void OnLocalPlayerSpawned(Player player)
        {
            if (!_initialized || player == null)
            {
                return;
            }

            _localPlayer = player;
            _characterIdentity = CharacterIdentity.GetStableId(player);
            _preferredTitleId = TitleSelectionStore.GetPreferredTitle(_characterIdentity);
            // Clearing the active title before evaluation makes any unlocked preferred title count
            // as a change, so it is published right away.
            _activeTitleId = string.Empty;
            _nextPublishTime = 0f;

            AchievementWatcher.MarkDirty("local player spawned");
            // This refresh is marked initial, so titles already unlocked at spawn raise no "Title
            // unlocked" toasts.
            RefreshUnlocks(AchievementWatcher.LastScan, true);
            EvaluateActiveTitle(false);
            TitleSelectionGui.RequestRefresh();
            LocalPlayerTitleHud.RequestRefresh();
            ModLog.Debug("Local character identity resolved: " + (_characterIdentity ?? "<none>") + "; preferred title='" + _preferredTitleId + "'.");
        }

        internal static void OnAchievementSnapshot(AchievementScanResult scan, IList<string> newlyUnlockedAchievementKeys, bool initial)
        {
            if (!_initialized)
            {
                return;
            }

            // Non-initial snapshots compare the old and new title sets and raise a toast for each
            // new title.
            RefreshUnlocks(scan, initial);
        }

        internal static void OnRewardConfigurationChanged()
        {
            RefreshUnlocks(AchievementWatcher.LastScan, true);
        }

        internal static bool IsTitleUnlocked(string titleId)
        {
            return !string.IsNullOrWhiteSpace(titleId) && UnlockedTitleIds.Contains(titleId.Trim());
        }

        internal static bool SelectTitle(string titleId)
        {
            if (_localPlayer == null || string.IsNullOrWhiteSpace(_characterIdentity))
            {
                return false;
            }

            // An empty selection clears the preference and needs no catalog check. Any other ID
            // must be in the catalog and unlocked.
            string selected = titleId == null ? string.Empty : titleId.Trim();
            if (!string.IsNullOrEmpty(selected))
            {
                TitleDefinition definition;
                if (!TitleRewardCatalog.TryGet(selected, out definition) || !IsTitleUnlocked(selected))
                {
                    ModLog.Warning("Rejected title selection '" + selected + "' because its vanilla achievement is not unlocked in the synchronized catalog.");
                    return false;
                }
            }

            _preferredTitleId = selected;
            // Stored per character identity; the store writes to disk at once when the value
            // changes.
            TitleSelectionStore.SetPreferredTitle(_characterIdentity, _preferredTitleId);
            // Passing true forces a publish even when the active title stays the same.
            EvaluateActiveTitle(true);
            TitleSelectionGui.RequestRefresh();
            LocalPlayerTitleHud.RequestRefresh();
            return true;
        }

        internal static TitleDefinition GetActiveDefinition()
        {
            TitleDefinition definition;
            return TitleRewardCatalog.TryGet(_activeTitleId, out definition) ? definition : null;
        }

        /// <summary>
        /// Checks run in order and the first match wins: disabled, manager missing, platform not
        /// ready, progress blocked, an error with no achievements, preferred title unavailable,
        /// then the count. Example: 3 of 10 definitions unlocked gives "Unlocked titles: 3/10".
        /// </summary>
        internal static string GetStatusText()
        {
            if (BARConfig.Enabled != null && !BARConfig.Enabled.Value)
            {
                return "Achievement title rewards are disabled by the server.";
            }

            AchievementScanResult scan = AchievementWatcher.LastScan;
            if (scan == null || !scan.ManagerAvailable)
            {
                return "Vanilla achievements are still initializing.";
            }

            if (!scan.PlatformInitialized)
            {
                return "Platform achievements are still initializing.";
            }

            if (scan.CanGetAchievements.HasValue && !scan.CanGetAchievements.Value)
            {
                return "Valheim currently blocks achievement progress for this character/session.";
            }

            if (!string.IsNullOrEmpty(scan.Error) && scan.Achievements.Count == 0)
            {
                return scan.Error;
            }

            if (!string.IsNullOrEmpty(_preferredTitleId) && string.IsNullOrEmpty(_activeTitleId))
            {
                return "Preferred title is not currently available or its vanilla achievement is no longer unlocked.";
            }

            return "Unlocked titles: " + UnlockedTitleIds.Count.ToString(CultureInfo.InvariantCulture) + "/" +
                   TitleRewardCatalog.Definitions.Count.ToString(CultureInfo.InvariantCulture);
        }

        private static void RefreshUnlocks(AchievementScanResult scan, bool initial)
        {
            if (!_initialized)
            {
                return;
            }

            // The old set and the old active ID are copied so the rebuild can detect changes and
            // new unlocks.
            HashSet<string> oldTitles = new HashSet<string>(UnlockedTitleIds, StringComparer.OrdinalIgnoreCase);
            string oldActive = _activeTitleId;
            UnlockedTitleIds.Clear();

            // When Enabled is missing or false the set stays empty, which also leaves no active
            // title.
            if (BARConfig.Enabled != null && BARConfig.Enabled.Value)
            {
                IReadOnlyList<TitleDefinition> definitions = TitleRewardCatalog.Definitions;
                for (int i = 0; i < definitions.Count; i++)
                {
                    TitleDefinition definition = definitions[i];
                    if (TitleRewardCatalog.IsUnlocked(definition, scan))
                    {
                        UnlockedTitleIds.Add(definition.TitleId);
                    }
                }
            }

            EvaluateActiveTitle(false);

            // Example: old {a} and new {a, b} differ, so the GUI and the HUD refresh. On a
            // non-initial refresh, b also raises a toast.
            bool changed = !oldTitles.SetEquals(UnlockedTitleIds) || !string.Equals(oldActive, _activeTitleId, StringComparison.OrdinalIgnoreCase);
            if (changed)
            {
                TitleSelectionGui.RequestRefresh();
                LocalPlayerTitleHud.RequestRefresh();
            }

            if (!initial)
            {
                foreach (string titleId in UnlockedTitleIds)
                {
                    if (!oldTitles.Contains(titleId))
                    {
                        TitleDefinition definition;
                        if (TitleRewardCatalog.TryGet(titleId, out definition))
                        {
                            TitleSelectionGui.ShowToast("Title unlocked: " + definition.DisplayName);
                        }
                    }
                }
            }

            ModLog.Debug("Vanilla achievement reward snapshot applied. Unlocked titles=" + UnlockedTitleIds.Count.ToString(CultureInfo.InvariantCulture) + ", active='" + _activeTitleId + "'.");
        }

        private static void EvaluateActiveTitle(bool immediatePublish)
        {
            string desired = string.Empty;
            // The preferred ID must be unlocked and in the catalog. The catalog's TitleId is used,
            // so its spelling wins over the stored one.
            if (BARConfig.Enabled != null && BARConfig.Enabled.Value &&
                !string.IsNullOrWhiteSpace(_preferredTitleId) && IsTitleUnlocked(_preferredTitleId))
            {
                TitleDefinition definition;
                if (TitleRewardCatalog.TryGet(_preferredTitleId, out definition))
                {
                    desired = definition.TitleId;
                }
            }

            if (!string.Equals(_activeTitleId, desired, StringComparison.OrdinalIgnoreCase))
            {
                _activeTitleId = desired;
                // A changed active title is always published, whatever the caller asked for.
                immediatePublish = true;
                LocalPlayerTitleHud.RequestRefresh();
            }

            if (immediatePublish && _localPlayer != null)
            {
                TitleNetwork.Publish(_localPlayer, _activeTitleId);
                // Moves Tick's periodic publish back, so it does not repeat this publish right
                // away.
                _nextPublishTime = Time.unscaledTime + 5f;
            }
        }

        private static void ClearLocalPlayer()
        {
            _localPlayer = null;
            _characterIdentity = null;
            _preferredTitleId = string.Empty;
            _activeTitleId = string.Empty;
            _nextPublishTime = 0f;
            TitleSelectionGui.OnLocalPlayerCleared();
            LocalPlayerTitleHud.Shutdown();
        }
    }
}
