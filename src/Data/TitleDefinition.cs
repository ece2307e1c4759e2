/*
 * Describes one title reward: the achievement it is tied to, its display name and name format, and
 * an optional color parsed from a hex string.
 */
using System;
using UnityEngine;

namespace ElveZa.Data
{
    internal sealed class TitleDefinition
    {
        internal AchievementMatchMode MatchMode;
        internal string AchievementMatcher;
        internal string TitleId;
        internal string DisplayName;
        internal string NameFormat;
        internal string ColorHex;
        internal string ResolvedAchievementKey;
        internal string ResolvedAchievementDisplayName;
        internal bool AmbiguousRequirement;

        /// <summary>
        /// Returns false and white when ColorHex is blank or cannot be parsed. A missing '#' is
        /// added first, so "FF8800" is parsed as "#FF8800".
        /// </summary>
        internal bool TryGetColor(out Color color)
        {
            color = Color.white;
            if (string.IsNullOrWhiteSpace(ColorHex))
            {
                return false;
            }

            string value = ColorHex.Trim();
            if (!value.StartsWith("#", StringComparison.Ordinal))
            {
                value = "#" + value;
            }

            return ColorUtility.TryParseHtmlString(value, out color);
        }
    }
}
