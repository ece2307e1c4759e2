/*
 * Plain data holders: one record per game achievement, and a scan result that carries platform
 * status flags, an error text and the list of achievements.
 */
using System.Collections.Generic;

namespace ElveZa.Data
{
    internal sealed class AchievementSnapshot
    {
        internal string StableKey;
        internal string InternalId;
        internal string PlatformId;
        internal string NameTextId;
        internal string DisplayName;
        internal string DescriptionTextId;
        internal string DisplayDescription;
        internal bool Unlocked;
    }

    internal sealed class AchievementScanResult
    {
        internal bool ManagerAvailable;
        internal bool PlatformInitialized;
        /// <summary>
        /// Nullable: TitleRuntime reports a blocked session only when this has a value and that
        /// value is false.
        /// </summary>
        internal bool? CanGetAchievements;
        internal string Error;
        internal List<AchievementSnapshot> Achievements = new List<AchievementSnapshot>();
    }
}
