/*
 * Parses a semicolon-separated config string into title definitions and links each one to a
 * vanilla achievement from an achievement scan. RebuildFromConfig fills an ordered list and a
 * case-insensitive lookup by TitleId, then calls ResolveRequirements. That method scores every
 * definition against every scanned achievement and stores the winning achievement's key and
 * display name on the definition. IsUnlocked, FindForAchievement and GetRequirementText read those
 * resolved fields, so they give their full answers only after a resolve pass with a non-empty
 * scan. All state is static and shared: Shutdown clears it and Initialize rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ElveZa.AchievementIntegration;
using ElveZa.Configuration;
using ElveZa.Data;
using ElveZa.Utils;
using UnityEngine;

namespace ElveZa.Runtime
{
    internal static class TitleRewardCatalog
    {
        /// <summary>
        /// A read-only view of the parsed definitions in config order. This order decides which
        /// definition wins in FindForAchievement.
        /// </summary>
        internal static IReadOnlyList<TitleDefinition> Definitions { get { return DefinitionsInternal; } }
        /// <summary>
        /// A hash of the raw config text from the last rebuild, or zero after Shutdown.
        /// </summary>
        internal static uint Fingerprint { get { return _fingerprint; } }

        private static readonly List<TitleDefinition> DefinitionsInternal = new List<TitleDefinition>();
        private static readonly Dictionary<string, TitleDefinition> ById = new Dictionary<string, TitleDefinition>(StringComparer.OrdinalIgnoreCase);
        private static uint _fingerprint;
        /// <summary>
        /// Holds the last coverage signature built by ValidateCoverage, so coverage is logged only
        /// when it changes. It is reset on each rebuild and Shutdown, so the next non-empty scan
        /// logs again.
        /// </summary>
        private static string _lastCoverageSignature;

        internal static void Initialize()
        {
            RebuildFromConfig();
        }

        internal static void Shutdown()
        {
            DefinitionsInternal.Clear();
            ById.Clear();
            _fingerprint = 0u;
            _lastCoverageSignature = null;
        }

        internal static void RebuildFromConfig()
        {
            string value = BARConfig.TitleRewards != null ? BARConfig.TitleRewards.Value : BARConfig.DefaultTitleRewards;
            // The fingerprint is taken before any validation, so it also reflects an empty or
            // entirely invalid config.
            _fingerprint = UnsafeTextHash.Compute(value ?? string.Empty);

            DefinitionsInternal.Clear();
            ById.Clear();
            _lastCoverageSignature = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                ModLog.Warning("Title reward catalog is empty.");
                return;
            }

            // Empty segments between semicolons are dropped, so "a;;b" yields two entries. Entry
            // numbers in the warnings count only the non-empty segments.
            string[] entries = value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < entries.Length; i++)
            {
                string error;
                TitleDefinition definition;
                if (!TryParse(entries[i], out definition, out error))
                {
                    ModLog.Warning("Skipping title reward entry #" + (i + 1).ToString(CultureInfo.InvariantCulture) + ": " + error);
                    continue;
                }
                // The lookup ignores case, so "Hero" and "hero" collide. The later one is skipped
                // and the first is kept.
                if (ById.ContainsKey(definition.TitleId))
                {
                    ModLog.Warning("Skipping duplicate TitleId '" + definition.TitleId + "'. Title IDs must be unique.");
                    continue;
                }

                DefinitionsInternal.Add(definition);
                ById.Add(definition.TitleId, definition);
            }

            // Uses whatever scan AchievementWatcher last stored. If that scan is null or empty,
            // definitions stay unresolved until ResolveRequirements is called again with real
            // data.
            ResolveRequirements(AchievementWatcher.LastScan);
            ModLog.Info("Loaded " + DefinitionsInternal.Count.ToString(CultureInfo.InvariantCulture) + " vanilla-achievement title reward(s). Catalog fingerprint 0x" + _fingerprint.ToString("X8", CultureInfo.InvariantCulture) + ".");
        }

        internal static bool TryGet(string titleId, out TitleDefinition definition)
        {
            definition = null;
            if (string.IsNullOrWhiteSpace(titleId))
            {
                return false;
            }
            // The ID is trimmed because stored IDs were trimmed during parsing, and matching
            // ignores case.
            return ById.TryGetValue(titleId.Trim(), out definition);
        }

        /// <summary>
        /// A definition whose resolved key equals "id:" plus the trimmed m_id is returned at once,
        /// as is an explicit id: matcher equal to m_id. A name: matcher match is only remembered,
        /// and the last such definition is returned when no id-based match exists anywhere in the
        /// list.
        /// </summary>
        internal static TitleDefinition FindForAchievement(Achievement achievement)
        {
            if (achievement == null)
            {
                return null;
            }

            string id = achievement.m_id == null ? string.Empty : achievement.m_id.Trim();
            string stableKey = string.IsNullOrEmpty(id) ? string.Empty : "id:" + id;
            string name = achievement.m_name == null ? string.Empty : achievement.m_name.Trim();
            TitleDefinition nameFallback = null;

            for (int i = 0; i < DefinitionsInternal.Count; i++)
            {
                TitleDefinition definition = DefinitionsInternal[i];
                if (!string.IsNullOrEmpty(stableKey) && string.Equals(definition.ResolvedAchievementKey, stableKey, StringComparison.Ordinal))
                {
                    return definition;
                }
                // Auto-mode definitions are not checked by matcher here. They can match only
                // through their resolved key above.
                if (definition.MatchMode == AchievementMatchMode.Id && !string.IsNullOrEmpty(id) && string.Equals(definition.AchievementMatcher, id, StringComparison.OrdinalIgnoreCase))
                {
                    return definition;
                }
                if (definition.MatchMode == AchievementMatchMode.Name && !string.IsNullOrEmpty(name) && string.Equals(definition.AchievementMatcher, name, StringComparison.OrdinalIgnoreCase))
                {
                    nameFallback = definition;
                }
            }

            return nameFallback;
        }

        /// <summary>
        /// For each definition, keeps the achievement with the highest GetMatchScore. A second
        /// achievement with the same top score but a different StableKey marks the definition as
        /// ambiguous. Example: two keys scoring 92 set the flag, but a later 100 replaces them and
        /// clears it.
        /// </summary>
        internal static void ResolveRequirements(AchievementScanResult scan)
        {
            // Earlier results are cleared first, so a definition that no longer matches in a new
            // scan loses its old key instead of keeping a stale one.
            for (int i = 0; i < DefinitionsInternal.Count; i++)
            {
                DefinitionsInternal[i].ResolvedAchievementKey = null;
                DefinitionsInternal[i].ResolvedAchievementDisplayName = null;
                DefinitionsInternal[i].AmbiguousRequirement = false;
            }

            // With no scan data, every definition stays unresolved and coverage is not checked.
            if (scan == null || scan.Achievements == null || scan.Achievements.Count == 0)
            {
                return;
            }

            for (int d = 0; d < DefinitionsInternal.Count; d++)
            {
                TitleDefinition definition = DefinitionsInternal[d];
                AchievementSnapshot best = null;
                int bestScore = 0;
                bool ambiguous = false;

                for (int s = 0; s < scan.Achievements.Count; s++)
                {
                    AchievementSnapshot snapshot = scan.Achievements[s];
                    int score = GetMatchScore(definition, snapshot);
                    if (score <= 0)
                    {
                        continue;
                    }

                    if (score > bestScore)
                    {
                        best = snapshot;
                        bestScore = score;
                        ambiguous = false;
                    }
                    else if (score == bestScore && best != null && !string.Equals(best.StableKey, snapshot.StableKey, StringComparison.Ordinal))
                    {
                        ambiguous = true;
                    }
                }

                // Ambiguous and unmatched definitions are left without a resolved key, so
                // IsUnlocked reports them as locked.
                if (best != null && !ambiguous)
                {
                    definition.ResolvedAchievementKey = best.StableKey;
                    definition.ResolvedAchievementDisplayName = best.DisplayName;
                    ModLog.Debug("Resolved title '" + definition.TitleId + "' -> vanilla achievement '" + best.DisplayName + "' [" + best.StableKey + "] score=" + bestScore.ToString(CultureInfo.InvariantCulture));
                }
                else if (ambiguous)
                {
                    definition.AmbiguousRequirement = true;
                    ModLog.WarningOnce("ambiguous_" + definition.TitleId, "Title '" + definition.TitleId + "' matcher '" + definition.AchievementMatcher + "' matches multiple vanilla achievements equally. Prefer an id: matcher.");
                }
                else
                {
                    ModLog.WarningOnce("unresolved_" + definition.TitleId, "Title '" + definition.TitleId + "' could not resolve vanilla achievement matcher '" + definition.AchievementMatcher + "'.");
                }
            }

            // Coverage is checked after every resolve, using the keys just assigned.
            ValidateCoverage(scan);
        }

        /// <summary>
        /// Finds the snapshot whose StableKey equals the resolved key and returns its Unlocked
        /// flag. An unresolved or ambiguous definition, or a key that is absent from this scan,
        /// counts as locked.
        /// </summary>
        internal static bool IsUnlocked(TitleDefinition definition, AchievementScanResult scan)
        {
            if (definition == null || scan == null || scan.Achievements == null || string.IsNullOrEmpty(definition.ResolvedAchievementKey))
            {
                return false;
            }

            for (int i = 0; i < scan.Achievements.Count; i++)
            {
                AchievementSnapshot snapshot = scan.Achievements[i];
                if (string.Equals(snapshot.StableKey, definition.ResolvedAchievementKey, StringComparison.Ordinal))
                {
                    return snapshot.Unlocked;
                }
            }

            return false;
        }

        internal static string GetRequirementText(TitleDefinition definition)
        {
            if (definition == null)
            {
                return string.Empty;
            }
            // Falls back to the raw matcher text when nothing was resolved, so an unresolved title
            // still shows what it requires.
            return string.IsNullOrWhiteSpace(definition.ResolvedAchievementDisplayName) ? definition.AchievementMatcher ?? string.Empty : definition.ResolvedAchievementDisplayName;
        }

        /// <summary>
        /// Counts how many scanned achievements have at least one resolved definition. It lists the
        /// rest by InternalId, or by StableKey when InternalId is blank.
        /// </summary>
        private static void ValidateCoverage(AchievementScanResult scan)
        {
            if (scan == null || scan.Achievements == null || scan.Achievements.Count == 0)
            {
                return;
            }

            int configured = 0;
            List<string> missing = new List<string>();
            HashSet<string> usedKeys = new HashSet<string>(StringComparer.Ordinal);

            for (int a = 0; a < scan.Achievements.Count; a++)
            {
                AchievementSnapshot snapshot = scan.Achievements[a];
                bool hasTitle = false;
                for (int d = 0; d < DefinitionsInternal.Count; d++)
                {
                    TitleDefinition definition = DefinitionsInternal[d];
                    if (!string.IsNullOrEmpty(definition.ResolvedAchievementKey) && string.Equals(definition.ResolvedAchievementKey, snapshot.StableKey, StringComparison.Ordinal))
                    {
                        hasTitle = true;
                        usedKeys.Add(definition.ResolvedAchievementKey);
                        break;
                    }
                }

                if (hasTitle)
                {
                    configured++;
                }
                else
                {
                    missing.Add(string.IsNullOrWhiteSpace(snapshot.InternalId) ? snapshot.StableKey : snapshot.InternalId);
                }
            }

            // The signature joins the count, total and missing list, as in "40/42:a,b". A later
            // scan that yields the same text logs nothing.
            string signature = configured.ToString(CultureInfo.InvariantCulture) + "/" + scan.Achievements.Count.ToString(CultureInfo.InvariantCulture) + ":" + string.Join(",", missing.ToArray());
            if (string.Equals(_lastCoverageSignature, signature, StringComparison.Ordinal))
            {
                return;
            }
            _lastCoverageSignature = signature;

            ModLog.Info("Vanilla achievement title coverage: " + configured.ToString(CultureInfo.InvariantCulture) + "/" + scan.Achievements.Count.ToString(CultureInfo.InvariantCulture) + ".");
            if (missing.Count > 0)
            {
                ModLog.Warning("Vanilla achievements without a configured title: " + string.Join(", ", missing.ToArray()));
            }
        }

        private static bool TryParse(string rawEntry, out TitleDefinition definition, out string error)
        {
            definition = null;
            error = null;
            string[] fields = rawEntry.Split(new[] { '|' }, StringSplitOptions.None);
            // Fields are split on '|' without dropping empties. So "x|y||z" has four fields, and
            // its empty NameFormat falls back to the default below.
            if (fields.Length < 3 || fields.Length > 5)
            {
                error = "expected 3-5 '|' separated fields, got " + fields.Length.ToString(CultureInfo.InvariantCulture) + ".";
                return false;
            }

            string rawMatcher = (fields[0] ?? string.Empty).Trim();
            string titleId = (fields[1] ?? string.Empty).Trim();
            string displayName = (fields[2] ?? string.Empty).Trim();
            // The fourth and fifth fields are optional. A missing NameFormat becomes "{player} the
            // {title}", and a missing color becomes empty.
            string nameFormat = fields.Length >= 4 ? (fields[3] ?? string.Empty).Trim() : "{player} the {title}";
            string colorHex = fields.Length >= 5 ? (fields[4] ?? string.Empty).Trim() : string.Empty;

            if (string.IsNullOrWhiteSpace(rawMatcher))
            {
                error = "vanilla achievement matcher is empty.";
                return false;
            }
            if (!IsValidTitleId(titleId))
            {
                error = "TitleId '" + titleId + "' is invalid. Use only letters, numbers, '.', '_' or '-'.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(displayName))
            {
                error = "display name is empty.";
                return false;
            }
            if (displayName.IndexOf('|') >= 0 || displayName.IndexOf(';') >= 0)
            {
                error = "display name contains a reserved delimiter ('|' or ';').";
                return false;
            }
            if (string.IsNullOrWhiteSpace(nameFormat))
            {
                nameFormat = "{player} the {title}";
            }
            // The placeholder check ignores case, so "{Player}" passes.
            if (nameFormat.IndexOf("{player}", StringComparison.OrdinalIgnoreCase) < 0 || nameFormat.IndexOf("{title}", StringComparison.OrdinalIgnoreCase) < 0)
            {
                error = "NameFormat must contain both {player} and {title}.";
                return false;
            }

            // A colon at index 0 is not taken as a prefix. Text without a colon, or starting with
            // one, gets prefix "auto" and keeps its whole text as the matcher. Example: "auto:x"
            // gives matcher "x", while ":x" gives ":x".
            int prefixIndex = rawMatcher.IndexOf(':');
            string prefix = prefixIndex > 0 ? rawMatcher.Substring(0, prefixIndex).Trim() : "auto";
            string matcher = prefixIndex > 0 ? rawMatcher.Substring(prefixIndex + 1).Trim() : rawMatcher;
            AchievementMatchMode mode;
            if (prefix.Equals("id", StringComparison.OrdinalIgnoreCase))
            {
                mode = AchievementMatchMode.Id;
            }
            else if (prefix.Equals("name", StringComparison.OrdinalIgnoreCase))
            {
                mode = AchievementMatchMode.Name;
            }
            else if (prefix.Equals("auto", StringComparison.OrdinalIgnoreCase))
            {
                mode = AchievementMatchMode.Auto;
            }
            else if (prefixIndex > 0)
            {
                error = "unsupported matcher prefix '" + prefix + "'. ElveZa 0.3.2 supports VANILLA achievements only: id:, name:, auto:.";
                return false;
            }
            else
            {
                mode = AchievementMatchMode.Auto;
                matcher = rawMatcher;
            }

            if (string.IsNullOrWhiteSpace(matcher))
            {
                error = "achievement matcher is empty after its prefix.";
                return false;
            }

            definition = new TitleDefinition
            {
                MatchMode = mode,
                AchievementMatcher = matcher,
                TitleId = titleId,
                DisplayName = displayName,
                NameFormat = nameFormat,
                ColorHex = colorHex
            };
            return true;
        }

        /// <summary>
        /// Accepts only letters, digits, '.', '_' and '-'. char.IsLetterOrDigit also accepts
        /// non-ASCII letters and digits.
        /// </summary>
        private static bool IsValidTitleId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (char.IsLetterOrDigit(c) || c == '.' || c == '_' || c == '-')
                {
                    continue;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// In Auto mode the ID scores (88 to 100) are tried first, and the name scores (80 to 86)
        /// only when no ID form matches. So an ID match always outranks a name match.
        /// </summary>
        private static int GetMatchScore(TitleDefinition definition, AchievementSnapshot snapshot)
        {
            if (definition == null || snapshot == null)
            {
                return 0;
            }

            string matcher = definition.AchievementMatcher ?? string.Empty;

            if (definition.MatchMode == AchievementMatchMode.Id)
            {
                return ScoreId(matcher, snapshot);
            }
            if (definition.MatchMode == AchievementMatchMode.Name)
            {
                return ScoreName(matcher, snapshot);
            }

            int idScore = ScoreId(matcher, snapshot);
            if (idScore > 0)
            {
                return idScore;
            }
            return ScoreName(matcher, snapshot);
        }

        /// <summary>
        /// Exact matches, trimmed and case-insensitive, score 100, 98 and 96 for InternalId,
        /// PlatformId and StableKey. After that, forms lowercased and reduced to letters and digits
        /// score 92, 90 and 88. Example: matcher "Kill_Troll" against InternalId "killtroll" fails
        /// exactly, but both sides normalize to "killtroll", so the score is 92.
        /// </summary>
        private static int ScoreId(string matcher, AchievementSnapshot snapshot)
        {
            if (EqualsLoose(matcher, snapshot.InternalId))
            {
                return 100;
            }
            if (EqualsLoose(matcher, snapshot.PlatformId))
            {
                return 98;
            }
            if (EqualsLoose(matcher, snapshot.StableKey))
            {
                return 96;
            }

            string normalized = Normalize(matcher);
            // A matcher with no letters or digits, such as "--", cannot match by normalized form.
            if (normalized.Length == 0)
            {
                return 0;
            }
            if (Normalize(snapshot.InternalId) == normalized)
            {
                return 92;
            }
            if (Normalize(snapshot.PlatformId) == normalized)
            {
                return 90;
            }
            if (Normalize(snapshot.StableKey) == normalized)
            {
                return 88;
            }
            return 0;
        }

        /// <summary>
        /// Exact matches on DisplayName and NameTextId score 86 and 84. Otherwise both sides are
        /// normalized and stripped by ReduceName, scoring 82 or 80. Example: "The Troll Slayer"
        /// becomes "thetrollslayer" and then "trollslayer", which equals DisplayName "Troll
        /// Slayer!" for a score of 82.
        /// </summary>
        private static int ScoreName(string matcher, AchievementSnapshot snapshot)
        {
            if (EqualsLoose(matcher, snapshot.DisplayName))
            {
                return 86;
            }
            if (EqualsLoose(matcher, snapshot.NameTextId))
            {
                return 84;
            }

            string normalized = ReduceName(Normalize(matcher));
            if (normalized.Length == 0)
            {
                return 0;
            }
            if (ReduceName(Normalize(snapshot.DisplayName)) == normalized)
            {
                return 82;
            }
            if (ReduceName(Normalize(snapshot.NameTextId)) == normalized)
            {
                return 80;
            }
            return 0;
        }

        private static bool EqualsLoose(string a, string b)
        {
            return !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased invariantly. Null or blank input gives an
        /// empty string.
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            System.Text.StringBuilder builder = new System.Text.StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (char.IsLetterOrDigit(c))
                {
                    builder.Append(char.ToLowerInvariant(c));
                }
            }
            return builder.ToString();
        }

        private static string ReduceName(string normalized)
        {
            if (string.IsNullOrEmpty(normalized))
            {
                return string.Empty;
            }
            string value = normalized;
            // The words are removed anywhere in the string, not only as whole words, so "username"
            // becomes "user". "achievements" is removed before "achievement" so the plural leaves
            // no stray "s".
            value = value.Replace("achievements", string.Empty).Replace("achievement", string.Empty).Replace("name", string.Empty).Replace("title", string.Empty);
            // A leading "the" is dropped only if something remains after it, so "the" on its own
            // stays "the".
            if (value.StartsWith("the", StringComparison.Ordinal) && value.Length > 3)
            {
                value = value.Substring(3);
            }
            return value;
        }
    }
}
