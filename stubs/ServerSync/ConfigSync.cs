// Stand-in for ServerSync's ConfigSync, which hands back this plug-in's own ServerSync types and is
// compiled into ElveZa.dll (see src/ElveZa.csproj). No server exists here, so no value is ever
// received: the local values stay in effect, and a value set on an entry takes effect at once, as if
// the server had sent it.
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync;

[PublicAPI]
internal sealed class ConfigSync
{
	public string? DisplayName;
	public string? CurrentVersion;
	public string? MinimumRequiredVersion;

	public ConfigSync(string name)
	{
	}

	public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry) => new(configEntry);

	/// <summary>
	/// The locking entry would keep server-synchronized values from being changed locally; with no
	/// server, nothing is locked.
	/// </summary>
	public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) => AddConfigEntry(lockingConfig);
}

[PublicAPI]
internal abstract class CustomSyncedValueBase
{
	public object? LocalBaseValue;

	/// <summary>
	/// With no server, this client owns every value.
	/// </summary>
	protected bool localIsOwner = true;

	public object? BoxedValue { get; set; }

	protected CustomSyncedValueBase(ConfigSync configSync, string identifier, System.Type type, int priority)
	{
	}
}
