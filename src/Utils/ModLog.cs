/*
 * Writes messages to the BepInEx log source passed to Initialize; before that, or after Reset,
 * every call does nothing. Debug writes at Info level with a prefix, and only when VerboseLogging
 * is set and true. WarningOnce and ErrorOnce record their keys with a 'W:' or 'E:' prefix, so the
 * same key can fire once as a warning and once as an error until Initialize or Reset clears them.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using ElveZa.Configuration;

namespace ElveZa.Utils
{
    internal static class ModLog
    {
        private static readonly HashSet<string> OnceKeys = new HashSet<string>();
        private static ManualLogSource _log;

        internal static void Initialize(ManualLogSource log)
        {
            _log = log;
            OnceKeys.Clear();
        }

        internal static void Info(string message)
        {
            if (_log != null)
                _log.LogInfo(message);
        }

        internal static void Warning(string message)
        {
            if (_log != null)
                _log.LogWarning(message);
        }

        internal static void Error(string message)
        {
            if (_log != null)
                _log.LogError(message);
        }

        internal static void Debug(string message)
        {
            if (_log != null && BARConfig.VerboseLogging != null && BARConfig.VerboseLogging.Value)
                _log.LogInfo("[DEBUG] " + message);
        }

        internal static void WarningOnce(string key, string message)
        {
            // HashSet.Add returns false for a key already recorded, which suppresses the repeat.
            if (!OnceKeys.Add("W:" + key))
                return;
            Warning(message);
        }

        internal static void ErrorOnce(string key, string message)
        {
            if (!OnceKeys.Add("E:" + key))
                return;
            Error(message);
        }

        internal static void Reset()
        {
            OnceKeys.Clear();
            _log = null;
        }
    }
}
