namespace ElveZa.Data
{
    /// <summary>
    /// How a title's matcher is compared with the scanned achievements: the "id:", "name:" or
    /// "auto:" prefix of a Title Rewards entry.
    /// </summary>
    internal enum AchievementMatchMode
    {
        Id,
        Name,
        Auto
    }
}
