/*
 * Harmony hooks that connect game events to the title system. A player spawn reaches TitleRuntime,
 * and the hover-name postfix adds the published title. Achievement platform, unlock and reset
 * events mark the watcher dirty. InventoryGui lifecycle and achievement-list events drive the
 * title selection GUI. PatchInstaller applies all of these hooks in one call.
 */
using System;
using ElveZa.AchievementIntegration;
using ElveZa.Configuration;
using ElveZa.Data;
using ElveZa.Networking;
using ElveZa.Runtime;
using ElveZa.UI;
using ElveZa.Utils;
using HarmonyLib;

namespace ElveZa.Patches
{
    internal static class PatchInstaller
    {
        internal static void Install(Harmony harmony)
        {
            if (harmony == null)
            {
                throw new ArgumentNullException("harmony");
            }

            // PatchAll applies every [HarmonyPatch] class in this assembly, so declaring a new
            // patch class here is enough to install it.
            harmony.PatchAll(typeof(PatchInstaller).Assembly);
            ModLog.Info("Installed direct publicized Valheim API patches for vanilla achievement rewards, child-overlay click-to-title selection on unlocked AchElements, and player title presentation.");
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned", new Type[] { typeof(bool) })]
    internal static class PlayerOnSpawnedPatch
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player's spawn is forwarded; other Player instances are ignored.
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                TitleRuntime.OnLocalPlayerSpawned(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "GetHoverName")]
    internal static class PlayerGetHoverNamePatch
    {
        /// <summary>
        /// Last priority makes this postfix run after other postfixes, so it wraps the name they
        /// produced.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Player __instance, ref string __result)
        {
            // A null ShowTitlesAbovePlayers entry counts as off, while a null Enabled entry below
            // counts as on.
            if (__instance == null || BARConfig.ShowTitlesAbovePlayers == null || !BARConfig.ShowTitlesAbovePlayers.Value)
            {
                return;
            }

            if (BARConfig.Enabled != null && !BARConfig.Enabled.Value)
            {
                return;
            }

            // ReadPublishedTitle has already checked the ID against the catalog; the lookup below
            // fetches its definition.
            string titleId = TitleNetwork.ReadPublishedTitle(__instance);
            if (string.IsNullOrEmpty(titleId))
            {
                return;
            }

            TitleDefinition definition;
            if (!TitleRewardCatalog.TryGet(titleId, out definition))
            {
                return;
            }

            // Example: the hover name "Ragnar" with the title "Dragonslayer" and no NameFormat
            // becomes "Ragnar the Dragonslayer".
            __result = TitleTextFormatter.FormatHoverName(__result, definition);
        }
    }

    [HarmonyPatch(typeof(Achievements), "SetPlatformInitialized")]
    internal static class AchievementsSetPlatformInitializedPatch
    {
        private static void Postfix()
        {
            // Each achievement hook only marks the watcher dirty, with a text that names the hook
            // that caused it.
            AchievementWatcher.MarkDirty("Achievements.SetPlatformInitialized");
        }
    }

    [HarmonyPatch(typeof(Achievements), "OnAchievementUnlocked", new Type[] { typeof(bool) })]
    internal static class AchievementsOnAchievementUnlockedPatch
    {
        private static void Postfix()
        {
            AchievementWatcher.MarkDirty("Achievements.OnAchievementUnlocked");
        }
    }

    [HarmonyPatch(typeof(Achievements), "ResetAchievement", new Type[] { typeof(string) })]
    internal static class AchievementsResetAchievementPatch
    {
        private static void Postfix()
        {
            AchievementWatcher.MarkDirty("Achievements.ResetAchievement");
        }
    }

    [HarmonyPatch(typeof(Achievements), "ResetAllAchievements")]
    internal static class AchievementsResetAllAchievementsPatch
    {
        private static void Postfix()
        {
            AchievementWatcher.MarkDirty("Achievements.ResetAllAchievements");
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Awake")]
    internal static class InventoryGuiAwakeAchievementRewardsPatch
    {
        /// <summary>
        /// The InventoryGui hooks pass lifecycle events, and the GUI instance, on to
        /// TitleSelectionGui.
        /// </summary>
        private static void Postfix(InventoryGui __instance)
        {
            TitleSelectionGui.OnInventoryGuiAwake(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnOpenAchievements")]
    internal static class InventoryGuiOpenAchievementsRewardPatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            TitleSelectionGui.OnAchievementsOpened(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnCloseAchievements")]
    internal static class InventoryGuiCloseAchievementsRewardPatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            TitleSelectionGui.OnAchievementsClosed(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateAchievementsList")]
    internal static class InventoryGuiUpdateAchievementsListRewardPatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            TitleSelectionGui.OnVanillaAchievementsListUpdated(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    internal static class InventoryGuiHideAchievementRewardsPatch
    {
        /// <summary>
        /// Unlike the other InventoryGui hooks, this one passes no instance.
        /// </summary>
        private static void Postfix()
        {
            TitleSelectionGui.OnInventoryHidden();
        }
    }
}
