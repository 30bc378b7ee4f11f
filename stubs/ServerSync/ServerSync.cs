// Stand-in for ServerSync on a single machine: this machine is the source of truth unless told
// otherwise; synced entries and values are stored here and nothing crosses a network.
using System;
using BepInEx.Configuration;

namespace ServerSync
{
	public class ConfigSync
	{
		private ConfigEntryBase lockEntry;

		public ConfigSync(string name) => Name = name;

		public string Name { get; }
		public string DisplayName;
		public string CurrentVersion;
		public string MinimumRequiredVersion;
		public bool IsSourceOfTruth { get; set; } = true;
		public bool IsLocked => lockEntry != null && Convert.ToInt32(lockEntry.BoxedValue) != 0;

		public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry) => new(configEntry);
		public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
		{
			lockEntry = lockingConfig;
			return new SyncedConfigEntry<T>(lockingConfig);
		}
	}

	public class SyncedConfigEntry<T>
	{
		public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;
		public ConfigEntry<T> SourceConfig { get; }
		public bool SynchronizedConfig = true;
	}

	public class CustomSyncedValue<T>
	{
		private readonly ConfigSync configSync;
		private T value;

		public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default)
		{
			this.configSync = configSync;
			Identifier = identifier;
			this.value = value;
		}

		public string Identifier { get; }
		public T LocalBaseValue { get; private set; }
		public event Action ValueChanged;

		public T Value
		{
			get => value;
			set
			{
				this.value = value;
				ValueChanged?.Invoke();
			}
		}

		// A local value takes effect only where this machine is the source of truth.
		public void AssignLocalValue(T value)
		{
			LocalBaseValue = value;
			if (configSync.IsSourceOfTruth) Value = value;
		}
	}
}
