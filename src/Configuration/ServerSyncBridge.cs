/*
 * Holds the single ConfigSync instance and forwards config registrations to it. Initialize must
 * run first: any registration before it, or after Reset, throws InvalidOperationException. The
 * current and minimum required versions are set to the same string.
 */
using BepInEx.Configuration;
using ServerSync;

namespace ElveZa.Configuration
{
    internal static class ServerSyncBridge
    {
        private static ConfigSync _syncObject;

        internal static void Initialize(string pluginGuid, string displayName, string version)
        {
            _syncObject = new ConfigSync(pluginGuid)
            {
                DisplayName = displayName,
                CurrentVersion = version,
                MinimumRequiredVersion = version
            };
        }

        internal static void AddLockingConfigEntry(ConfigEntry<bool> entry)
        {
            GetSync().AddLockingConfigEntry(entry);
        }

        internal static void AddConfigEntry<T>(ConfigEntry<T> entry)
        {
            SyncedConfigEntry<T> syncedEntry = GetSync().AddConfigEntry(entry);
            // Marks the entry as server-synchronized after it has been added.
            syncedEntry.SynchronizedConfig = true;
        }

        internal static void Reset()
        {
            _syncObject = null;
        }

        private static ConfigSync GetSync()
        {
            if (_syncObject == null)
            {
                throw new System.InvalidOperationException("ServerSyncBridge used before initialization.");
            }

            return _syncObject;
        }
    }
}
