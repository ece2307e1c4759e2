/*
 * Polls the achievement scan on the client and turns changes in unlock state into input for the
 * title system. Initialize arms it, a caller drives Tick with a time value, and MarkDirty or
 * ScanImmediately force the next scan. ScanNow keeps PreviousUnlocked, keyed by StableKey, across
 * scans. A key that flips from locked to unlocked between two successful scans is reported as a
 * new unlock, and each ready scan is passed to TitleRewardCatalog and then TitleRuntime. WriteDump
 * writes the last scan, or a fresh one, to a text file under the BepInEx config folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ElveZa.Configuration;
using ElveZa.Data;
using ElveZa.Runtime;
using ElveZa.UI;
using ElveZa.Utils;
using BepInEx;
using UnityEngine;

namespace ElveZa.AchievementIntegration
{
    internal static class AchievementWatcher
    {
        /// <summary>
        /// Last seen unlocked flag per StableKey. Ordinal comparison means keys that differ only in
        /// case are kept apart.
        /// </summary>
        private static readonly Dictionary<string, bool> PreviousUnlocked = new Dictionary<string, bool>(StringComparer.Ordinal);
        private static bool _initialized;
        /// <summary>
        /// Stays false until a scan passes ScanNow's readiness check; it decides whether the next
        /// ready scan is treated as the first one.
        /// </summary>
        private static bool _hasSuccessfulScan;
        /// <summary>
        /// When set, the next eligible Tick scans regardless of _nextScanTime.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Compared against the now passed to Tick, so it is in whatever time units the caller
        /// uses; ScanImmediately passes Time.unscaledTime.
        /// </summary>
        private static float _nextScanTime;
        /// <summary>
        /// Limits the automatic dump to at most one per Initialize.
        /// </summary>
        private static bool _initialDumpWritten;
        /// <summary>
        /// Updated by every ScanNow, including scans that turn out not to be ready.
        /// </summary>
        internal static AchievementScanResult LastScan { get; private set; }

        internal static void Initialize()
        {
            // Clearing the cache means the first ready scan after Initialize only seeds it again,
            // without reporting unlocks.
            PreviousUnlocked.Clear();
            LastScan = null;
            _initialized = true;
            _hasSuccessfulScan = false;
            // Dirty with a zero timer makes the first Tick that has a local player scan at once.
            _dirty = true;
            _nextScanTime = 0.0f;
            _initialDumpWritten = false;
        }

        /// <summary>
        /// After this, Tick, MarkDirty and ScanImmediately return without scanning until Initialize
        /// runs again.
        /// </summary>
        internal static void Shutdown()
        {
            PreviousUnlocked.Clear();
            LastScan = null;
            _initialized = false;
            _hasSuccessfulScan = false;
            _dirty = false;
        }

        internal static void MarkDirty(string reason)
        {
            if (!_initialized)
            {
                return;
            }
            _dirty = true;
            // The timer is reset as well, so a later Tick path that checks only the time also
            // scans promptly.
            _nextScanTime = 0.0f;
            ModLog.Debug("Achievement rescan requested: " + reason);
        }

        internal static void Tick(float now)
        {
            if (!_initialized)
            {
                return;
            }

            // Dedicated servers never scan. The flag is cleared and the timer pushed 60 seconds
            // ahead on every call.
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                _dirty = false;
                _nextScanTime = now + 60.0f;
                return;
            }

            // Wait until the local player and profile exist before touching the achievement API.
            if (Player.m_localPlayer == null || Game.instance == null || Game.instance.GetPlayerProfile() == null)
            {
                // Staying dirty lets the first Tick after the player appears scan right away,
                // because the dirty check bypasses the 1-second timer.
                _dirty = true;
                _nextScanTime = now + 1.0f;
                return;
            }

            // For example, after a ready scan at now=100 the timer is 115, so Ticks before 115
            // return here unless MarkDirty was called.
            if (!_dirty && now < _nextScanTime)
            {
                return;
            }

            // Cleared before scanning; a not-ready scan does not set it again and instead retries
            // through the 1-second timer it sets.
            _dirty = false;
            ScanNow(now);
        }

        internal static void ScanImmediately(string reason)
        {
            MarkDirty(reason);

            // Before Initialize or after Shutdown nothing scans; without a local player, only the
            // dirty flag is left for Tick to act on.
            if (!_initialized || Player.m_localPlayer == null || Game.instance == null || Game.instance.GetPlayerProfile() == null) return;

            // _dirty set by MarkDirty is not cleared here, so the next Tick scans once more.
            ScanNow(Time.unscaledTime);
        }

        internal static string WriteDump()
        {
            // LastScan is reused only when it has entries. Otherwise a direct Scan is done, and
            // that scan updates neither LastScan nor the unlock cache.
            AchievementScanResult scan = LastScan;
            if (scan == null || scan.Achievements == null || scan.Achievements.Count == 0)
            {
                scan = AchievementApi.Scan();
            }

            // Paths.ConfigPath is the BepInEx config folder; CreateDirectory does nothing when the
            // folder already exists.
            string directory = Path.Combine(Paths.ConfigPath, "ElveZa");
            Directory.CreateDirectory(directory);
            string dumpPath = Path.Combine(directory, "achievement_dump.txt");

            StringBuilder builder = new StringBuilder(8 * 1024);
            builder.AppendLine("ElveZa vanilla achievement dump");
            builder.AppendLine("Generated: " + DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture));
            builder.AppendLine("ManagerAvailable=" + (scan != null && scan.ManagerAvailable));
            builder.AppendLine("PlatformInitialized=" + (scan != null && scan.PlatformInitialized));
            builder.AppendLine("CanGetAchievements=" + (scan != null && scan.CanGetAchievements.HasValue ? scan.CanGetAchievements.Value.ToString() : "unknown"));
            builder.AppendLine();
            builder.AppendLine("Use id:<InternalId> in Title Rewards whenever possible. auto:<name> is intended as a convenient fallback.");
            builder.AppendLine();

            if (scan != null)
            {
                for (int index = 0; index < scan.Achievements.Count; index++)
                {
                    AchievementSnapshot snapshot = scan.Achievements[index];
                    builder.Append("[").Append(index.ToString(CultureInfo.InvariantCulture)).AppendLine("]");
                    builder.Append("StableKey=").AppendLine(snapshot.StableKey ?? string.Empty);
                    builder.Append("InternalId=").AppendLine(snapshot.InternalId ?? string.Empty);
                    builder.Append("PlatformId=").AppendLine(snapshot.PlatformId ?? string.Empty);
                    builder.Append("NameTextId=").AppendLine(snapshot.NameTextId ?? string.Empty);
                    builder.Append("DisplayName=").AppendLine(snapshot.DisplayName ?? string.Empty);
                    builder.Append("Unlocked=").AppendLine(snapshot.Unlocked.ToString());
                    builder.AppendLine();
                }
            }

            // Written as UTF-8 without a byte order mark, replacing any earlier dump. IO
            // exceptions reach the caller, and ScanNow catches them for the automatic dump.
            File.WriteAllText(dumpPath, builder.ToString(), new UTF8Encoding(false));
            ModLog.Info("Achievement dump written to " + dumpPath);
            return dumpPath;
        }

        private static void ScanNow(float now)
        {
            AchievementScanResult scan = AchievementApi.Scan();
            LastScan = scan;

            // Ready means the manager exists, the platform is initialized and at least one
            // achievement was read; CanGetAchievements is not part of this check.
            bool scanReady = scan != null && scan.ManagerAvailable && scan.PlatformInitialized && scan.Achievements != null && scan.Achievements.Count > 0;
            if (!scanReady)
            {
                // LastScan already holds this not-ready result; the next attempt is one second
                // later.
                _nextScanTime = now + 1.0f;
                if (scan != null && !scan.PlatformInitialized)
                {
                    ModLog.Debug("Achievement scan waiting for platform initialization.");
                }
                else if (scan != null && !string.IsNullOrEmpty(scan.Error))
                {
                    ModLog.Debug("Achievement scan not ready: " + scan.Error);
                }
                return;
            }

            List<string> newUnlocks = new List<string>();
            // Captured before _hasSuccessfulScan is set below, so TitleRuntime can tell the
            // seeding scan apart.
            bool isFirstSuccessfulScan = !_hasSuccessfulScan;

            for (int index = 0; index < scan.Achievements.Count; index++)
            {
                AchievementSnapshot snapshot = scan.Achievements[index];
                bool previous;
                // Only a cached false followed by a current true counts. Keys seen for the first
                // time are never reported, even when already unlocked. Because the cache is
                // updated inside this loop, snapshots sharing a StableKey are compared with each
                // other in scan order.
                if (PreviousUnlocked.TryGetValue(snapshot.StableKey, out previous))
                {
                    if (!previous && snapshot.Unlocked)
                    {
                        newUnlocks.Add(snapshot.StableKey);
                    }
                }

                // The first successful scan only seeds the cache, so achievements unlocked earlier raise no events.
                PreviousUnlocked[snapshot.StableKey] = snapshot.Unlocked;
            }

            _hasSuccessfulScan = true;
            // Ready scans repeat every 15 seconds unless MarkDirty is called first.
            _nextScanTime = now + 15.0f;

            // Requirements are resolved against this scan before TitleRuntime receives it.
            TitleRewardCatalog.ResolveRequirements(scan);
            TitleRuntime.OnAchievementSnapshot(scan, newUnlocks, isFirstSuccessfulScan);

            // The null check covers the watcher running before BARConfig.Initialize. The flag is
            // set before writing, so a failed dump is logged and not retried.
            if (!_initialDumpWritten && BARConfig.WriteAchievementDumpOnInitialize != null && BARConfig.WriteAchievementDumpOnInitialize.Value)
            {
                _initialDumpWritten = true;
                try { WriteDump(); }
                catch (Exception ex) { ModLog.Warning("Could not write achievement dump: " + ex.Message); }
            }
        }
    }
}
