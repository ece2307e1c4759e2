/*
 * Builds a prefixed text that identifies the current character, trying sources in a fixed order
 * and returning the first usable one. GetStableId asks GetCurrentProfile for the game's profile
 * and then falls back to the player's name. It returns null when nothing is available, and the
 * prefix shows which source produced the value.
 */
using System.Globalization;
using UnityEngine;

namespace ElveZa.Runtime
{
    internal static class CharacterIdentity
    {
        internal static string GetStableId(Player player)
        {
            PlayerProfile profile = GetCurrentProfile();
            if (profile != null)
            {
                long playerId = profile.GetPlayerID();
                // A player ID of zero counts as absent, so the method moves on to the file-name
                // sources.
                if (playerId != 0L)
                {
                    return "player-id:" + playerId.ToString(CultureInfo.InvariantCulture);
                }

                string fileName = profile.GetFilename();
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    return "profile-file:" + fileName.Trim();
                }

                if (!string.IsNullOrWhiteSpace(profile.m_filename))
                {
                    return "profile-file:" + profile.m_filename.Trim();
                }

                string profileName = profile.GetName();
                if (!string.IsNullOrWhiteSpace(profileName))
                {
                    return "profile-name-fallback:" + profileName.Trim();
                }
            }

            // Reached when there is no profile or every profile field was blank. player may also
            // be null here.
            if (player != null)
            {
                string playerName = player.GetPlayerName();
                if (!string.IsNullOrWhiteSpace(playerName))
                {
                    return "player-name-fallback:" + playerName.Trim();
                }
            }

            return null;
        }

        internal static PlayerProfile GetCurrentProfile()
        {
            if (Game.instance == null)
            {
                return null;
            }

            // Any exception from GetPlayerProfile is swallowed and reported as null, the same
            // result as having no game instance.
            try
            {
                return Game.instance.GetPlayerProfile();
            }
            catch
            {
                return null;
            }
        }
    }
}
