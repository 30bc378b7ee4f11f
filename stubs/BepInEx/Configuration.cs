// Stand-in for the plug-in loader's settings (BepInEx.Configuration): a .cfg file that Bind reads
// and writes ([Section], ## description, Key = Value), entries with ranges and change events.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
	public class ConfigFile
	{
		private readonly Dictionary<(string section, string key), string> fileValues = new();
		private readonly List<ConfigEntryBase> entries = new();
		private readonly bool saveOnInit;

		public ConfigFile(string configPath, bool saveOnInit)
		{
			ConfigFilePath = configPath;
			this.saveOnInit = saveOnInit;
			if (File.Exists(configPath)) Reload();
		}

		public string ConfigFilePath { get; }
		public IEnumerable<ConfigEntryBase> Entries => entries;

		private void Reload()
		{
			string section = "";
			foreach (string raw in File.ReadAllLines(ConfigFilePath))
			{
				string line = raw.Trim();
				if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
				else if (!line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
					fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
			}
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
		{
			if (entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key) is { } existing) return existing;
			ConfigEntry<T> entry = new(this, new ConfigDefinition(section, key), defaultValue, configDescription ?? ConfigDescription.Empty);
			if (fileValues.TryGetValue((section, key), out string text)) entry.SetSerializedValue(text);
			entries.Add(entry);
			if (saveOnInit) Save();
			return entry;
		}

		public void Save()
		{
			StringBuilder sb = new();
			// Only bound entries are written, so values read from the file that no Bind asked for
			// are lost on save. No setting type, default value or range lines are written either,
			// while BepInEx keeps such orphaned values and adds those lines.
			foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
			{
				sb.Append('[').Append(section.Key).Append("]\n\n");
				foreach (ConfigEntryBase entry in section)
				{
					if (!string.IsNullOrEmpty(entry.Description.Description)) sb.Append("## ").Append(entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
					sb.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
				}
			}
			File.WriteAllText(ConfigFilePath, sb.ToString());
		}
	}

	public class ConfigDefinition
	{
		public ConfigDefinition(string section, string key) { Section = section; Key = key; }
		public string Section { get; }
		public string Key { get; }
	}

	public class ConfigDescription
	{
		public static ConfigDescription Empty { get; } = new("");

		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
		{
			Description = description;
			AcceptableValues = acceptableValues;
			Tags = tags ?? Array.Empty<object>();
		}

		public string Description { get; }
		public AcceptableValueBase AcceptableValues { get; }
		public object[] Tags { get; }
	}

	public abstract class AcceptableValueBase
	{
		public abstract object Clamp(object value);
	}

	public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		/// <summary>
		/// The bounds are not checked here; BepInEx throws an ArgumentException unless the minimum
		/// is below the maximum.
		/// </summary>
		public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
		public T MinValue { get; }
		public T MaxValue { get; }
		public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
	}

	public abstract class ConfigEntryBase
	{
		protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, ConfigDescription description)
		{
			ConfigFile = file;
			Definition = definition;
			SettingType = settingType;
			Description = description;
		}

		public ConfigFile ConfigFile { get; }
		public ConfigDefinition Definition { get; }
		public ConfigDescription Description { get; }
		public Type SettingType { get; }
		public abstract object BoxedValue { get; set; }

		public string GetSerializedValue() => BoxedValue is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : BoxedValue?.ToString() ?? "";

		public void SetSerializedValue(string value)
		{
			try
			{
				BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, value, true) : TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(value);
			}
			catch (Exception e) when (e is FormatException or ArgumentException or NotSupportedException)
			{
				UnityEngine.Debug.LogWarning($"Config value of setting \"{Definition.Key}\" could not be parsed and will be ignored: {value}");
			}
		}
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase
	{
		private T value;

		internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description) : base(file, definition, typeof(T), description)
		{
			DefaultValue = defaultValue;
			value = Clamp(defaultValue);
		}

		public event EventHandler SettingChanged;
		public T DefaultValue { get; }

		public T Value
		{
			get => value;
			set
			{
				value = Clamp(value);
				if (Equals(this.value, value)) return;
				this.value = value;
				ConfigFile.Save();
				SettingChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public override object BoxedValue { get => Value; set => Value = (T)value; }
		private T Clamp(T v) => Description.AcceptableValues is { } range ? (T)range.Clamp(v) : v;
	}
}
