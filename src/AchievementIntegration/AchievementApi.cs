/*
 * Copies the game's achievement manager into a detached AchievementScanResult. Scan walks every
 * achievement list, turns each non-null achievement into an AchievementSnapshot through
 * ReadAchievement, and records the manager and platform state. When something is missing it also
 * sets an Error text. Scan catches its own exceptions, so callers get a result object instead of
 * an exception. Localize falls back to the raw text id whenever localization is unavailable or
 * yields nothing.
 */
using System;
using ElveZa.Data;
using ElveZa.Utils;

namespace ElveZa.AchievementIntegration
{
    internal static class AchievementApi
    {
        internal static AchievementScanResult Scan()
        {
            // Created before the try block, so every return path, including the catch, hands back
            // this object with whatever was filled in so far.
            AchievementScanResult result = new AchievementScanResult();
            try
            {
                Achievements manager = Achievements.m_instance;
                if (manager == null)
                {
                    result.ManagerAvailable = false;
                    // The platform flag is still reported when the manager is absent, so callers
                    // can tell which of the two is not ready yet.
                    result.PlatformInitialized = Achievements.m_platformInitialized;
                    result.Error = "Achievements.m_instance is not active yet.";
                    return result;
                }

                result.ManagerAvailable = true;
                result.PlatformInitialized = Achievements.m_platformInitialized;

                // Only query the platform once a local player and profile exist.
                if (Player.m_localPlayer != null && Game.instance != null && Game.instance.GetPlayerProfile() != null)
                {
                    // CanGetAchievements stays null when this query is skipped or throws;
                    // WriteDump prints that state as "unknown".
                    try { result.CanGetAchievements = Achievements.CanGetAchievements(false); }
                    catch (Exception ex) { ModLog.Debug("ValheimAchievements.CanGetAchievements(false) was not ready: " + ex.Message); }
                }

                // In this case ManagerAvailable is true but Achievements stays empty, so ScanNow
                // in the watcher treats the result as not ready.
                if (manager.m_achievementLists == null)
                {
                    result.Error = "Achievements.m_achievementLists is null.";
                    return result;
                }

                for (int listIndex = 0; listIndex < manager.m_achievementLists.Count; listIndex++)
                {
                    AchievementList list = manager.m_achievementLists[listIndex];
                    // Null lists, and lists without an inner collection, are skipped silently
                    // instead of failing the whole scan.
                    if (list == null || list.m_achievements == null)
                    {
                        continue;
                    }

                    for (int achievementIndex = 0; achievementIndex < list.m_achievements.Count; achievementIndex++)
                    {
                        Achievement achievement = list.m_achievements[achievementIndex];
                        if (achievement == null)
                        {
                            continue;
                        }

                        AchievementSnapshot snapshot = ReadAchievement(achievement);
                        if (snapshot != null)
                        {
                            result.Achievements.Add(snapshot);
                        }
                    }
                }

                // A walk that finds nothing is reported through Error, while the flags above keep
                // their values.
                if (result.Achievements.Count == 0)
                {
                    result.Error = "Achievements manager is active, but no achievement definitions are populated yet.";
                }
            }
            catch (Exception ex)
            {
                // Error keeps only the exception type and message, for example
                // "NullReferenceException: ..."; the full exception text goes to the log under the
                // key "achievement_scan".
                result.Error = ex.GetType().Name + ": " + ex.Message;
                ModLog.ErrorOnce("achievement_scan", "Direct achievement scan failed: " + ex);
            }

            return result;
        }

        internal static string Localize(string textId)
        {
            // Null or empty input returns an empty string, never null.
            if (string.IsNullOrEmpty(textId)) return string.Empty;
            try
            {
                if (Localization.instance != null)
                {
                    string localized = Localization.instance.Localize(textId);
                    // An empty localization result falls through to returning the raw id, so
                    // "$ach_x" comes back unchanged when no translation exists or when
                    // Localization.instance is null.
                    if (!string.IsNullOrEmpty(localized)) return localized;
                }
            }
            catch { }
            return textId;
        }

        private static AchievementSnapshot ReadAchievement(Achievement achievement)
        {
            // Null fields become empty strings so that the Trim calls and concatenations below
            // cannot throw.
            string internalId = achievement.m_id ?? string.Empty;
            string nameTextId = achievement.m_name ?? string.Empty;
            string descriptionTextId = achievement.m_description ?? string.Empty;
            string platformId = string.Empty;

            // A failing platform lookup leaves platformId empty instead of aborting this snapshot.
            try { platformId = Achievements.GetAchievementInternalPlatformId(achievement) ?? string.Empty; }
            catch { }

            string displayName = Localize(nameTextId);
            // Fallback order for the visible name: localized name text, then the internal id, then
            // the platform id. The result can still be empty if all three are blank.
            if (string.IsNullOrWhiteSpace(displayName))
            {
                displayName = !string.IsNullOrWhiteSpace(internalId) ? internalId : platformId;
            }

            // The key prefers the trimmed internal id, then the platform id, then the name text
            // id. For example, m_id "Boss1Eikthyr" gives "id:Boss1Eikthyr", which is the id: form
            // used by the Title Rewards entries. With all three blank the key is just "name:".
            // InternalId below keeps the untrimmed value.
            string stableKey = !string.IsNullOrWhiteSpace(internalId)
                ? "id:" + internalId.Trim()
                : (!string.IsNullOrWhiteSpace(platformId) ? "platform:" + platformId.Trim() : "name:" + nameTextId.Trim());

            return new AchievementSnapshot
            {
                StableKey = stableKey,
                InternalId = internalId,
                PlatformId = platformId,
                NameTextId = nameTextId,
                DisplayName = displayName,
                DescriptionTextId = descriptionTextId,
                DisplayDescription = Localize(descriptionTextId),
                Unlocked = achievement.m_unlocked
            };
        }
    }
}
