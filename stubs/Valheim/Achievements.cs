// Stand-in for Valheim's achievements and the platform behind them, which cannot run here: the 53
// vanilla achievements, unlocked and reset through the game's own methods and kept in a file as the
// platform would keep them.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps a single list of the vanilla achievement ids, built in Awake with lower-case $ach_ name
/// tokens, marks each id read from the text file as unlocked in Load, and rewrites that file with
/// every unlocked id whenever Unlock, ResetAchievement or ResetAllAchievements changes the state;
/// Unlock then calls the empty OnAchievementUnlocked hook. Load must run before any unlock or
/// reset, since Save writes to the path that Load keeps.
/// </summary>
public sealed class Achievement
{
    public string m_id;
    public string m_name;
    public string m_description;
    public bool m_unlocked;
}

public sealed class AchievementList
{
    public List<Achievement> m_achievements = new List<Achievement>();
}

public sealed class Achievements : MonoBehaviour
{
    private static readonly string[] VanillaIds =
    {
        "AllBosses", "AllBossesHard", "AllBossesNormal", "AllBuildPieces", "AllFoodCooked", "AllFoodEaten",
        "AllItemCraft", "AllMiniBosses", "AllWeaponCraft", "Arrived", "BigFish", "Boss1Eikthyr", "Boss2Elder",
        "Boss3Bonemass", "Boss4Moder", "Boss5Yagluth", "Boss6Queen", "Boss7Fader", "Boss8FrozenKing",
        "BuildDyrnwyn", "BuildHigh", "BuildHighWorld", "BuildHouse", "BuildVillage", "ChildOfOdin",
        "DeathByAllTypes", "DeathByObliterator", "DeathByTree", "DeathByTreeAll", "ExploreNSEW",
        "ExploreNSEWNoMap", "FindAllTrophies", "FirstDeath", "GrindBuild", "GrindComfort", "GrindCook",
        "GrindDays", "GrindEat", "GrindFish", "GrindForager", "GrindHarvest", "GrindHoney", "GrindLeviathan",
        "GrindSail", "GrindSailHelm", "GrindTreasure", "GrindTrees", "KillAllCreatures", "KillAllCreaturesHard",
        "KingsQueens", "MultiplayerBoss", "SailEdge", "SoloBoss"
    };

    public static Achievements m_instance;
    public static bool m_platformInitialized;

    public List<AchievementList> m_achievementLists = new List<AchievementList>();
    private string m_savePath;

    private void Awake()
    {
        m_instance = this;
        m_platformInitialized = false;
        AchievementList list = new AchievementList();
        foreach (string id in VanillaIds)
        {
            string token = "$ach_" + id.ToLowerInvariant();
            list.m_achievements.Add(new Achievement { m_id = id, m_name = token, m_description = token + "_desc" });
        }

        m_achievementLists.Add(list);
    }

    /// <summary>Reads the platform's record of unlocked achievements and keeps it there from now on.</summary>
    internal void Load(string savePath)
    {
        m_savePath = savePath;
        foreach (string id in File.Exists(savePath) ? File.ReadAllLines(savePath) : new string[0])
        {
            Achievement achievement = Find(id.Trim());
            if (achievement != null)
            {
                achievement.m_unlocked = true;
            }
        }
    }

    /// <summary>Whether the current character can earn achievements: only once the platform is ready.</summary>
    public static bool CanGetAchievements(bool ignoreCheats)
    {
        return m_instance != null && m_platformInitialized;
    }

    public static string GetAchievementInternalPlatformId(Achievement achievement)
    {
        return achievement.m_id;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlatformInitialized()
    {
        m_platformInitialized = true;
    }

    /// <summary>
    /// The game's progress code unlocks an achievement; the platform then reports it back through
    /// OnAchievementUnlocked. False for an unknown id.
    /// </summary>
    public bool Unlock(string id)
    {
        Achievement achievement = Find(id);
        if (achievement == null)
        {
            return false;
        }

        achievement.m_unlocked = true;
        Save();
        OnAchievementUnlocked(true);
        return true;
    }

    /// <summary>The platform's report on an unlock.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAchievementUnlocked(bool success)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetAchievement(string id)
    {
        Achievement achievement = Find(id);
        if (achievement != null)
        {
            achievement.m_unlocked = false;
            Save();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetAllAchievements()
    {
        foreach (AchievementList list in m_achievementLists)
        {
            list.m_achievements.ForEach(achievement => achievement.m_unlocked = false);
        }

        Save();
    }

    internal Achievement Find(string id)
    {
        foreach (AchievementList list in m_achievementLists)
        {
            Achievement found = list.m_achievements.Find(achievement => string.Equals(achievement.m_id, id, System.StringComparison.OrdinalIgnoreCase));
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    private void Save()
    {
        List<string> unlocked = new List<string>();
        foreach (AchievementList list in m_achievementLists)
        {
            list.m_achievements.FindAll(achievement => achievement.m_unlocked).ForEach(achievement => unlocked.Add(achievement.m_id));
        }

        File.WriteAllLines(m_savePath, unlocked);
    }
}
