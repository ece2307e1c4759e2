/*
 * Wraps a BepInEx ConfigEntry for ServerSync; Value reads and writes the wrapped entry directly.
 */
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync;

[PublicAPI]
internal abstract class OwnConfigEntryBase
{
	public object? LocalBaseValue;
	public abstract ConfigEntryBase BaseConfig { get; }
	public bool SynchronizedConfig = true;
}

[PublicAPI]
internal class SyncedConfigEntry<T> : OwnConfigEntryBase
{
	public readonly ConfigEntry<T> SourceConfig;

	public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

	public override ConfigEntryBase BaseConfig => SourceConfig;

	public T Value { get => SourceConfig.Value; set => SourceConfig.Value = value; }

	/// <summary>
	/// While LocalBaseValue is null, the value goes straight into the config entry. Once it holds
	/// something, only LocalBaseValue is replaced and the live config value is left unchanged.
	/// </summary>
	public void AssignLocalValue(T value)
	{
		if (LocalBaseValue is null)
		{
			Value = value;
		}
		else
		{
			LocalBaseValue = value;
		}
	}
}
