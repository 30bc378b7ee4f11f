using System;
using System.Collections.Generic;
using System.Text;
using YamlDotNet.Serialization;

namespace LocalizationWrapper
{
	/// <summary>
	/// Marks an enum value whose displayed name is the translation of its key.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class LocalizedAttribute : Attribute
	{
		public readonly string Key;
		public LocalizedAttribute(object value) => Key = value.ToString()!;
	}
}

namespace CreatureLevelControl
{
	/// <summary>
	/// Texts from the embedded language files (CreatureLevelControl.&lt;language&gt;.yml). A text
	/// missing in the selected language comes from English, and a setting or group without an entry
	/// keeps its own name.
	/// </summary>
	public static class LocalizationWrapper
	{
		public class SettingTexts
		{
			public string? display;
			public string desc = "";
		}

		public class Language
		{
			private readonly Dictionary<string, string> texts;
			public Language(Dictionary<string, string> texts) => this.texts = texts;

			public string? getTranslationInternal(string key) => texts.TryGetValue(key, out string? text) ? text : null;

			public SettingTexts SettingTranslation(string name) => new() { display = getTranslationInternal(name), desc = getTranslationInternal(name + " (description)") ?? name };
		}

		public static readonly Language English = load("English")!;
		private static Language current = English;

		private static Language? load(string language)
		{
			byte[] file = Utils.ReadEmbeddedFileBytes(language + ".yml");
			return file.Length == 0 ? null : new Language(new DeserializerBuilder().Build().Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(file)));
		}

		public static void LoadLanguage(string language) => current = load(language) ?? English;

		public static string getTranslation(string key) => current.getTranslationInternal(key) ?? English.getTranslationInternal(key) ?? key;

		/// <summary>
		/// Placeholders come in name/value pairs: ("level", "3") replaces {level} with 3.
		/// </summary>
		public static string getTranslationWithPlaceholders(string key, params string[] placeholders)
		{
			string text = getTranslation(key);
			for (int i = 0; i + 1 < placeholders.Length; i += 2)
			{
				text = text.Replace("{" + placeholders[i] + "}", placeholders[i + 1]);
			}
			return text;
		}

		public static string getSettingGroupTranslation(string group) => getTranslation(group);

		public static SettingTexts getSettingTranslation(string name) => new()
		{
			display = current.getTranslationInternal(name) ?? English.getTranslationInternal(name),
			desc = current.getTranslationInternal(name + " (description)") ?? English.SettingTranslation(name).desc,
		};
	}
}
