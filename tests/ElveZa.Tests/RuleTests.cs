/*
 * These tests start the plug-in through Session, feed it config values, achievement unlocks and
 * files on disk, and then check the captured console log, the parsed TitleRewardCatalog, hover
 * names and the title selection file. Catalog values are ';'-separated entries, and each entry is
 * '|'-separated fields: matcher, title id, display name, then an optional name format and colour.
 * Every test opens its sessions with using, so the engine quits and the console is restored before
 * the next test starts.
 */
using System.IO;
using System.Linq;
using ElveZa.Configuration;
using ElveZa.Data;
using ElveZa.Runtime;
using HarmonyLib;

namespace ElveZa.Tests
{
    /// <summary>The rules the jobs rest on: parsing, matching, formatting, the selection file, migrations and the start.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Each bad entry comes first and a valid entry follows it. The log must therefore report
        /// the bad one as entry #1, and the valid entry proves that parsing goes on past a skipped
        /// one.
        /// </summary>
        [Theory]
        [InlineData("id:Arrived|a", "expected 3-5 '|' separated fields, got 2.")]
        [InlineData("id:Arrived|a|A|{player} {title}|#FFF|x", "expected 3-5 '|' separated fields, got 6.")]
        [InlineData("|a|A", "vanilla achievement matcher is empty.")]
        [InlineData("id: |a|A", "achievement matcher is empty after its prefix.")]
        [InlineData("steam:Arrived|a|A", "unsupported matcher prefix 'steam'.")]
        [InlineData("id:Arrived|a/b|A", "TitleId 'a/b' is invalid.")]
        [InlineData("id:Arrived|a| |", "display name is empty.")]
        [InlineData("id:Arrived|a|A|{player} alone", "NameFormat must contain both {player} and {title}.")]
        public void BadCatalogEntryIsSkippedWithItsReason(string entry, string reason)
        {
            using Session session = new Session();

            // The valid entry has five fields with an empty name format and colour. The asserts
            // below show that the empty format becomes "{player} the {title}" and the empty colour
            // stays "".
            session.Set("Title Rewards", entry + ";id:Arrived|ok|OK||");

            Assert.Contains("Skipping title reward entry #1: " + reason, session.Log);
            // Single fails unless the bad entry was dropped and only the valid entry was kept.
            TitleDefinition kept = TitleRewardCatalog.Definitions.Single();
            Assert.Equal(("ok", "{player} the {title}", ""), (kept.TitleId, kept.NameFormat, kept.ColorHex));
        }

        [Fact]
        public void EachTitleResolvesToTheUniqueBestScoringAchievement()
        {
            using Session session = new Session();
            // Traced against the scan below: "auto:boss 1 eikthyr" still reaches Boss1Eikthyr
            // despite the spaces and case. "name:Same" ties between two achievements. ":Arrived"
            // picks the internal-id match over Other, whose display name is "Arrived".
            // "name:Arrived" reaches Other.
            session.Set("Title Rewards", "auto:Arrived|a|A;auto:boss 1 eikthyr|b|B;name:Same|c|C;:Arrived|d|D;name:Arrived|e|E;id:Nothing|f|F");
            AchievementScanResult scan = new AchievementScanResult();
            scan.Achievements.Add(new AchievementSnapshot { StableKey = "id:Arrived", InternalId = "Arrived", DisplayName = "Same", Unlocked = true });
            scan.Achievements.Add(new AchievementSnapshot { StableKey = "id:Boss1Eikthyr", InternalId = "Boss1Eikthyr", DisplayName = "Same", Unlocked = true });
            scan.Achievements.Add(new AchievementSnapshot { StableKey = "id:Other", InternalId = "Other", DisplayName = "Arrived" });

            TitleRewardCatalog.ResolveRequirements(scan);

            string[] keys = TitleRewardCatalog.Definitions.Select(definition => definition.ResolvedAchievementKey).ToArray();
            // Keys appear in entry order. A null key means the matcher was either ambiguous ("c")
            // or found nothing ("f").
            Assert.Equal(new[] { "id:Arrived", "id:Boss1Eikthyr", null, "id:Arrived", "id:Other", null }, keys);
            TitleRewardCatalog.TryGet("c", out TitleDefinition ambiguous);
            Assert.True(ambiguous.AmbiguousRequirement);
            // The tie keeps "c" locked even though both achievements it matches are unlocked in
            // the scan.
            Assert.False(TitleRewardCatalog.IsUnlocked(ambiguous, scan));
            Assert.Contains("Title 'c' matcher 'Same' matches multiple vanilla achievements equally.", session.Log);
            Assert.Contains("Title 'f' could not resolve vanilla achievement matcher 'Nothing'.", session.Log);
        }

        [Fact]
        public void HoverNameIsFormattedSafely()
        {
            using Session session = new Session();
            TitleDefinition title = new TitleDefinition { TitleId = "t", DisplayName = "<b>Bold</b>", NameFormat = "<i>{player}</i> the {title}", ColorHex = "FF8800" };

            // Angle brackets in both the name format and the display name become ‹ ›, so neither
            // can inject rich-text tags. The colour "FF8800", given without '#', still wraps only
            // the title in a color tag.
            Assert.Equal("‹i›Ragnar‹/i› the <color=#FF8800>‹b›Bold‹/b›</color>", TitleTextFormatter.FormatHoverName("Ragnar", title));
            // The invalid hex drops the color tag. The wrongly cased placeholders make the format
            // unusable, so the output is just the player name, a space and the escaped title.
            title.ColorHex = "#GG0000";
            title.NameFormat = "{Player} of {TITLE}";
            Assert.Equal("Ragnar ‹b›Bold‹/b›", TitleTextFormatter.FormatHoverName("Ragnar", title));
        }

        [Fact]
        public void SelectionFileSkipsBadLinesAndIgnoresAnUnknownFormat()
        {
            string folder;
            string saved;
            using (Session first = new Session())
            {
                first.ChooseNewBlood();
                folder = first.Folder;
                // Index 1 is the first line after the file's header, which holds Ragnar's saved
                // choice.
                saved = File.ReadAllLines(Path.Combine(first.ModFolder, "character_titles.v1.tsv"))[1];
            }

            string path = Path.Combine(folder, "BepInEx", "config", "ElveZa", "character_titles.v1.tsv");
            // Behind a valid header, the two malformed lines are skipped and the saved line after
            // them still applies.
            File.WriteAllLines(path, new[] { "BAR_TITLE_SELECTIONS_V1", "0123\t%%%", "no tab here", saved });
            using (Session second = new Session(folder))
            {
                Assert.Equal("Ragnar the New Blood", second.Spawn("Ragnar").GetHoverName());
            }

            // With an unknown header, no selection is applied and the file is left unrewritten, so
            // its first line survives.
            File.WriteAllLines(path, new[] { "SOME_OTHER_FORMAT", saved });
            using Session third = new Session(folder);
            Assert.Equal("Ragnar", third.Spawn("Ragnar").GetHoverName());
            Assert.Contains("Ignoring unknown title selection file format", third.Log);
            Assert.Equal("SOME_OTHER_FORMAT", File.ReadAllLines(path)[0]);
        }

        [Fact]
        public void OnlyUntouchedOldDefaultCatalogsAreMigrated()
        {
            // A value equal to the current default plus exactly these two entries is replaced by
            // the current default. Dropping one entry (edited02), or adding an entry to
            // JobTests.Legacy010, makes the value load unchanged.
            string release02 = BARConfig.DefaultTitleRewards + ";pickupsum:1000|gatherer|Gatherer;allskills:100|allstar|Allstar";
            string edited02 = BARConfig.DefaultTitleRewards + ";pickupsum:1000|gatherer|Gatherer";
            string edited010 = JobTests.Legacy010 + ";id:Arrived|newblood|New Blood";

            Assert.Equal(BARConfig.DefaultTitleRewards, LoadedCatalog(release02));
            Assert.Equal(edited02, LoadedCatalog(edited02));
            Assert.Equal(edited010, LoadedCatalog(edited010));
        }

        [Fact]
        public void SelectTitleRefusesLockedAndUnknownTitles()
        {
            using Session session = new Session();
            // This call fails because no player has been spawned yet.
            Assert.False(TitleRuntime.SelectTitle("newblood"));
            session.Spawn("Ragnar");

            Assert.False(TitleRuntime.SelectTitle("stormtouched"));
            Assert.False(TitleRuntime.SelectTitle("nosuchtitle"));

            Assert.Contains("Rejected title selection 'stormtouched'", session.Log);
            // After rejected selections, PreferredTitleId stays empty and no selection file is
            // written.
            Assert.Equal(string.Empty, TitleRuntime.PreferredTitleId);
            Assert.False(File.Exists(Path.Combine(session.ModFolder, "character_titles.v1.tsv")));
        }

        [Fact]
        public void StartThatFailsLogsAndDisablesThePlugin()
        {
            string folder = Directory.CreateTempSubdirectory("elveza").FullName;
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            // A plain file sits where the plug-in's own folder must be created, so its startup
            // fails.
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "ElveZa"), "a file where the plug-in's folder belongs");

            using Session session = new Session(folder);

            Assert.Contains("Initialization failed; ElveZa is disabling itself for this session", session.Log);
            Assert.False(session.Plugin.enabled);
            // The failed start leaves hover names unformatted.
            Assert.Equal("Ragnar", session.Spawn("Ragnar").GetHoverName());
            // GetPatchInfo returns null for a method with no patches, so the empty array makes the
            // check pass in that case too.
            Assert.DoesNotContain("brivovel.beldevio.ElveZa", Harmony.GetPatchInfo(typeof(Player).GetMethod("GetHoverName"))?.Owners.ToArray() ?? new string[0]);
        }

        private static string LoadedCatalog(string titleRewards)
        {
            using Session session = new Session(cfg: "[01 - Rewards]\nTitle Rewards = " + titleRewards + "\n");
            return BARConfig.TitleRewards.Value;
        }
    }
}
