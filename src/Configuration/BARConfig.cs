/*
 * Binds the plugin's BepInEx settings and registers the reward entries with ServerSync so a server
 * can push them to clients. Initialize needs ServerSyncBridge.Initialize to have run first,
 * because the bridge throws otherwise. Appearance and diagnostics entries stay client-local. After
 * binding, an untouched earlier default catalog is replaced by DefaultTitleRewards, and change
 * handlers are attached that rebuild the catalog and refresh the title UI.
 */
using System;
using ServerSync;
using ElveZa.Core;
using BepInEx.Configuration;
using ElveZa.Utils;
using ElveZa.Runtime;
using ElveZa.UI;

namespace ElveZa.Configuration
{
    /// <summary>
    /// Defines its configuration, all of which are stored in the config file.
    /// </summary>
    internal static class BARConfig
    {
        /// <summary>
        /// Entries are separated by ';' and each has matcher|TitleId|DisplayName, without the
        /// optional NameFormat and color fields. For example,
        /// "id:Boss1Eikthyr|stormtouched|Stormtouched" maps the achievement whose internal id is
        /// Boss1Eikthyr to title id stormtouched, shown as Stormtouched.
        /// </summary>
        internal const string DefaultTitleRewards =
            "id:AllBosses|forsakensbane|Forsaken's Bane;" +
            "id:AllBossesHard|doomwalker|Doomwalker;" +
            "id:AllBossesNormal|realmwarden|Realmwarden;" +
            "id:AllBuildPieces|masterbuilder|Master Builder;" +
            "id:AllFoodCooked|masterchef|Master Chef;" +
            "id:AllFoodEaten|ironstomach|Iron Stomach;" +
            "id:AllItemCraft|masterartisan|Master Artisan;" +
            "id:AllMiniBosses|legendhunter|Legend Hunter;" +
            "id:AllWeaponCraft|arsenalkeeper|Arsenal Keeper;" +
            "id:Arrived|newblood|New Blood;" +
            "id:BigFish|masterangler|Master Angler;" +
            "id:Boss1Eikthyr|stormtouched|Stormtouched;" +
            "id:Boss2Elder|rootbreaker|Rootbreaker;" +
            "id:Boss3Bonemass|lightbringer|Lightbringer;" +
            "id:Boss4Moder|dragonsbane|Dragonsbane;" +
            "id:Boss5Yagluth|kingsbane|Kingsbane;" +
            "id:Boss6Queen|hivebreaker|Hivebreaker;" +
            "id:Boss7Fader|flamebreaker|Flamebreaker;" +
            "id:Boss8FrozenKing|chainbreaker|Chainbreaker;" +
            "id:BuildDyrnwyn|flameforged|Flameforged;" +
            "id:BuildHigh|skybuilder|Skybuilder;" +
            "id:BuildHighWorld|cloudpiercer|Cloudpiercer;" +
            "id:BuildHouse|homesteader|Homesteader;" +
            "id:BuildVillage|hearthjarl|Hearth Jarl;" +
            "id:ChildOfOdin|odinschosen|Odin's Chosen;" +
            "id:DeathByAllTypes|deathscompanion|Death's Companion;" +
            "id:DeathByObliterator|atomized|Atomized;" +
            "id:DeathByTree|timbered|Timbered;" +
            "id:DeathByTreeAll|treemagnet|Tree Magnet;" +
            "id:ExploreNSEW|wayfinder|Wayfinder;" +
            "id:ExploreNSEWNoMap|pathless|Pathless;" +
            "id:FindAllTrophies|trophykeeper|Trophy Keeper;" +
            "id:FirstDeath|returned|Returned;" +
            "id:GrindBuild|architect|Architect;" +
            "id:GrindComfort|hearthkeeper|Hearthkeeper;" +
            "id:GrindCook|cookfireveteran|Cookfire Veteran;" +
            "id:GrindDays|survivor|Survivor;" +
            "id:GrindEat|bottomless|Bottomless;" +
            "id:GrindFish|fishmaster|Fishmaster;" +
            "id:GrindForager|wildharvester|Wild Harvester;" +
            "id:GrindHarvest|harvestlord|Harvest Lord;" +
            "id:GrindHoney|beekeeper|Beekeeper;" +
            "id:GrindLeviathan|leviathansbane|Leviathan's Bane;" +
            "id:GrindSail|searover|Sea Rover;" +
            "id:GrindSailHelm|helmsman|Helmsman;" +
            "id:GrindTreasure|treasurehunter|Treasure Hunter;" +
            "id:GrindTrees|woodsman|Woodsman;" +
            "id:KillAllCreatures|beastbane|Beastbane;" +
            "id:KillAllCreaturesHard|apexhunter|Apex Hunter;" +
            "id:KingsQueens|crownbreaker|Crownbreaker;" +
            "id:MultiplayerBoss|oathbound|Oathbound;" +
            "id:SailEdge|edgewalker|Edgewalker;" +
            "id:SoloBoss|lonewolf|Lone Wolf";

        /// <summary>
        /// Used only by MigrateLegacyDefaultCatalog to recognise a stored value equal to it
        /// character for character. Its entries use name: matchers with all five fields.
        /// </summary>
        private const string Legacy010TitleRewards =
            "name:$ach_boss1eikthyr|stormtouched|Stormtouched|{player} the {title}|#8FD3FF;" +
            "name:$ach_boss2elder|rootbreaker|Rootbreaker|{player} the {title}|#A7D46F;" +
            "name:$ach_boss3bonemass|lightbringer|Lightbringer|{player} the {title}|#E7F5B6;" +
            "name:$ach_boss4moder|dragonsbane|Dragonsbane|{player} the {title}|#C3E5FF;" +
            "name:$ach_boss5yagluth|kingsbane|Kingsbane|{player} the {title}|#FFB072;" +
            "name:$ach_boss6queen|hivebreaker|Hivebreaker|{player} the {title}|#D8B5FF;" +
            "name:$ach_boss7fader|flamebreaker|Flamebreaker|{player} the {title}|#7FFFC7;" +
            "name:$ach_boss8frozenking|chainbreaker|Chainbreaker|{player} the {title}|#C6EEFF;" +
            "name:$ach_multiplayerboss|oathbound|Oathbound|{player} the {title}|#FFD27A;" +
            "name:$ach_soloboss|lonewolf|Lone Wolf|{player} the {title}|#D0D0D0";

        /// <summary>
        /// These fields stay null until Initialize runs, which is why callers such as
        /// AchievementWatcher check for null before reading Value.
        /// </summary>
        internal static ConfigEntry<bool> LockConfiguration;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> TitleRewards;
        internal static ConfigEntry<bool> ShowTitlesAbovePlayers;
        internal static ConfigEntry<bool> ShowOwnNameplate;
        internal static ConfigEntry<float> OwnNameplateVerticalOffset;
        internal static ConfigEntry<bool> UseTitleColors;
        internal static ConfigEntry<bool> VerboseLogging;
        internal static ConfigEntry<bool> WriteAchievementDumpOnInitialize;

        internal static void Initialize(Launch plugin)
        {
            LockConfiguration = plugin.Config.Bind(
                "00 - Server",
                "Lock Configuration",
                true,
                "Lock server-synchronized ElveZa settings to the server configuration.");
            // Registered as the ServerSync locking entry rather than as an ordinary synchronized
            // value.
            ServerSyncBridge.AddLockingConfigEntry(LockConfiguration);

            Enabled = plugin.Config.Bind(
                "01 - Rewards",
                "Enabled",
                true,
                "Enable achievement reward titles. Server-synchronized.");
            // The bridge also marks each registered entry as SynchronizedConfig.
            ServerSyncBridge.AddConfigEntry(Enabled);

            TitleRewards = plugin.Config.Bind(
                "01 - Rewards",
                "Title Rewards",
                DefaultTitleRewards,
                "Server-synchronized one-to-one mapping from VANILLA Valheim achievements to cosmetic titles. " +
                "Entries are separated by ';'. Fields: AchievementMatcher|TitleId|DisplayName|NameFormat|OptionalColor. " +
                "Supported matcher prefixes: id:, name:, auto:. Tokens in NameFormat: {player}, {title}. " +
                "This mod does not create custom achievements or custom progression conditions.");
            ServerSyncBridge.AddConfigEntry(TitleRewards);
            // This runs before the SettingChanged handlers are attached below, so rewriting the
            // value here does not trigger a catalog rebuild or UI refresh.
            MigrateLegacyDefaultCatalog();

            // None of the appearance entries are passed to ServerSyncBridge, so each client keeps
            // its own values.
            ShowTitlesAbovePlayers = plugin.Config.Bind(
                "10 - Client Appearance",
                "Show Titles Above Players",
                true,
                "Show active cosmetic titles in other players' native hover/name HUD. Client-local.");

            ShowOwnNameplate = plugin.Config.Bind(
                "10 - Client Appearance",
                "Show Own Nameplate",
                true,
                "Show your own character name and active title above your character using Valheim's native player HUD prefab. Client-local.");

            // The value is used as given; there is no clamping here.
            OwnNameplateVerticalOffset = plugin.Config.Bind(
                "10 - Client Appearance",
                "Own Nameplate Vertical Offset",
                0.30f,
                "Additional world-space height above the local player's head for the self nameplate. Valheim's native player HUD uses roughly 0.30. Client-local.");

            UseTitleColors = plugin.Config.Bind(
                "10 - Client Appearance",
                "Use Title Colors",
                true,
                "Render optional server-defined title colors using TextMeshPro rich text. Client-local.");

            VerboseLogging = plugin.Config.Bind(
                "90 - Diagnostics",
                "Verbose Logging",
                false,
                "Write detailed achievement matching and title state diagnostics. Client-local.");

            // When enabled, AchievementWatcher writes the dump once per Initialize, after its
            // first ready scan.
            WriteAchievementDumpOnInitialize = plugin.Config.Bind(
                "90 - Diagnostics",
                "Write Achievement Dump On Initialize",
                false,
                "Write discovered vanilla achievement identifiers and state to BepInEx/config/ElveZa/achievement_dump.txt after the achievement system initializes. Client-local.");

            // Reward entries trigger a full rebuild, while the appearance entries only refresh
            // their own UI. ShowTitlesAbovePlayers, VerboseLogging and the dump switch have no
            // handler here.
            Enabled.SettingChanged += delegate { OnSynchronizedRewardConfigurationChanged(); };
            TitleRewards.SettingChanged += delegate { OnSynchronizedRewardConfigurationChanged(); };
            UseTitleColors.SettingChanged += delegate { TitleSelectionGui.RequestRefresh(); };
            ShowOwnNameplate.SettingChanged += delegate { LocalPlayerTitleHud.RequestRefresh(); };
            OwnNameplateVerticalOffset.SettingChanged += delegate { LocalPlayerTitleHud.RequestRefresh(); };
        }

        private static void MigrateLegacyDefaultCatalog()
        {
            string current = TitleRewards.Value ?? string.Empty;
            // Only an exact ordinal match is replaced, so any edit, even whitespace, keeps the
            // user's value.
            if (string.Equals(current, Legacy010TitleRewards, StringComparison.Ordinal))
            {
                TitleRewards.Value = DefaultTitleRewards;
                ModLog.Info("Migrated the untouched 0.1.0 title catalog to the complete vanilla-achievement catalog.");
            }
            else if (current.StartsWith(DefaultTitleRewards + ";pickupsum:", StringComparison.Ordinal)
                && current.IndexOf("allskills:100|allstar|Allstar", StringComparison.Ordinal) >= 0)
            {
                TitleRewards.Value = DefaultTitleRewards;
                ModLog.Info("Migrated the untouched 0.2.x catalog: removed mod-side pseudo-achievements and retained all 53 vanilla achievement title mappings.");
            }
        }

        private static void OnSynchronizedRewardConfigurationChanged()
        {
            // The catalog is rebuilt before TitleRuntime is notified, so the runtime sees the new
            // mappings; the UI refreshes come last.
            TitleRewardCatalog.RebuildFromConfig();
            TitleRuntime.OnRewardConfigurationChanged();
            TitleSelectionGui.RequestRefresh();
            LocalPlayerTitleHud.RequestRefresh();
        }
    }
}
