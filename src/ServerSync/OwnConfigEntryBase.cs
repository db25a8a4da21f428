using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync;

[PublicAPI]
internal abstract class OwnConfigEntryBase
{
	/// <summary>
	/// Null means no synced value is overriding the local one. Otherwise this holds the local
	/// value.
	/// </summary>
	public object? LocalBaseValue;
	public bool SynchronizedConfig = true;
	public abstract ConfigEntryBase BaseConfig { get; }
}

[PublicAPI]
internal class SyncedConfigEntry<T>(ConfigEntry<T> sourceConfig) : OwnConfigEntryBase
{
	public readonly ConfigEntry<T> SourceConfig = sourceConfig;

	public override ConfigEntryBase BaseConfig => SourceConfig;

	public T Value
	{
		get => SourceConfig.Value;
		set => SourceConfig.Value = value;
	}

	/// <summary>
	/// With no override the config entry is written directly. Otherwise only the stored local value
	/// changes.
	/// </summary>
	public void AssignLocalValue(T value)
	{
		if (this.LocalBaseValue == null)
		{
			Value = value;
		}
		else
		{
			this.LocalBaseValue = value;
		}
	}
}

[PublicAPI]
internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
{
	public T Value
	{
		get => (T)this.BoxedValue;
		set => this.BoxedValue = value!;
	}

	public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default!, int priority = 0) : base(configSync, identifier, typeof(T), priority)
	{
		Value = value;
	}

	/// <summary>
	/// The owner writes the live value. Other peers update only the stored local copy.
	/// </summary>
	public void AssignLocalValue(T value)
	{
		if (this.localIsOwner)
		{
			Value = value;
		}
		else
		{
			this.LocalBaseValue = value;
		}
	}
}
