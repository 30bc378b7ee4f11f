/*
 * Provides an in-game YAML editor and helpers for declaring settings. A button drawn in the
 * configuration manager picks a loader and copies its files into editable text areas. While a file
 * set is open, each frame unlocks the cursor, draws a full-screen window and re-parses every text
 * area to show errors and warnings. Saving is possible only when parsing finds no errors. Other
 * helpers bind translated, ordered and synced config entries, push new creature and item configs
 * to live objects, and derive level limits and per-level probability modifiers.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using ServerSync;
using UnityEngine;

namespace CreatureLevelControl;

[BepInPlugin("org.bepinex.plugins.creaturelevelcontrol", ModName, ModVersion)]
[BepInDependency("com.bepis.bepinex.configurationmanager", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("org.bepinex.plugins.devmod", BepInDependency.DependencyFlags.SoftDependency)]
[BepInIncompatibility("org.bepinex.plugins.valheim_plus")]
public partial class CreatureLevelControl : BaseUnityPlugin
{
	private const int WindowId = -69;

	private Rect yamlWindowRect;
	private Vector2 yamlErrorsScrollPosition;

	public const string ModName = "Creature Level & Loot Control"; // Used in window titles and others to display our name
	[PublicAPI] public const string ModVersion = "5.0.2";

	private void DrawYamlEditorButton(ConfigEntryBase _)
	{
		GUILayout.BeginVertical();
		foreach (ConfigFile.Loader loader in ConfigFile.loaders)
		{
			// Loaders with no file data get no button.
			if (loader.FileData.Value.Count > 0 && GUILayout.Button(loader.EditButtonName, GUILayout.ExpandWidth(true)))
			{
				activeConfigFileData = loader.FileData;
				activeConfigFileDataInstantiator = loader.InstantiateConfig;
				// The flat FileData list alternates path and content, so items are grouped in
				// pairs by index / 2: ["a.yml", "textA", "b.yml", "textB"] becomes {a.yml: textA,
				// b.yml: textB}.
				currentYamlInput = activeConfigFileData.Value.Select((f, index) => new { f, index }).GroupBy(g => g.index / 2).ToDictionary(g => g.First().f, g => g.Last().f);
				foreach (string filePath in currentYamlInput.Keys)
				{
					if (!collapsed.ContainsKey(filePath))
					{
						// Only files not seen before get defaults, and they start collapsed once
						// the dictionary already holds four or more entries, so the first files
						// opened are shown expanded.
						collapsed[filePath] = collapsed.Count > 3;
						yamlTextareaScrollPosition[filePath] = new Vector2();
					}
				}
			}
		}
		GUILayout.EndVertical();
	}

	private void Update()
	{
		// activeConfigFileData being non-null is the sole marker that the editor is open; every
		// close path sets it back to null.
		if (activeConfigFileData != null)
		{
			Cursor.lockState = CursorLockMode.None;
			Cursor.visible = true;
		}
	}

	private void LateUpdate() => Update(); // Make sure the cursor stays free at the end of the frame, in case something else changed the cursor state in an update loop.

	private void OnGUI()
	{
		if (activeConfigFileData == null)
		{
			return;
		}

		Update();

		// Recomputed every frame so the window keeps a 10-pixel margin even if the screen size
		// changes.
		yamlWindowRect = new Rect(10, 10, Screen.width - 20, Screen.height - 20);
		GUILayout.Window(WindowId, yamlWindowRect, yamlWindowDrawer, ModName + " YAML Editor");
	}

	private void yamlWindowDrawer(int id)
	{
		GUI.Box(new Rect(0, 0, Screen.width, Screen.height), Texture2D.blackTexture);
		GUILayout.BeginHorizontal();
		// hasErrors still holds the previous frame's parse result here, because it is reset and
		// recomputed only after the buttons are drawn. Saving also needs the synced config to be
		// unlocked or this instance to be its source of truth.
		GUI.enabled = !hasErrors && (configSync.IsLocked == false || configSync.IsSourceOfTruth);
		if (GUILayout.Button(LocalizationWrapper.getTranslation("ConfigEditorSave")) && !hasErrors)
		{
			save();
			activeConfigFileData = null;
		}

		if (configSync.IsSourceOfTruth)
		{
			if (GUILayout.Button(LocalizationWrapper.getTranslation("ConfigEditorApplyNoSave")) && !hasErrors)
			{
				// The flag is raised only for the duration of this save call and lowered right
				// after.
				ConfigLoader.SkipSavingOfValueChange = true;
				save();
				ConfigLoader.SkipSavingOfValueChange = false;
				activeConfigFileData = null;
			}
		}

		GUI.enabled = true;
		if (GUILayout.Button(LocalizationWrapper.getTranslation("ConfigEditorDiscard")))
		{
			activeConfigFileData = null;
		}

		GUILayout.EndHorizontal();

		hasErrors = false;

		string errors = "";
		string warnings = "";

		foreach (string filePath in currentYamlInput.Keys.ToList())
		{
			// The focused control is matched by the name given to each text area just before it is
			// drawn. This lets key events be intercepted before the TextArea handles them.
			if (GUI.GetNameOfFocusedControl() == $"cllc yaml textarea for {filePath}" &&
				(Event.current.type == EventType.KeyDown || Event.current.type == EventType.KeyUp) &&
				Event.current.isKey)
			{
				// YAML forbids tabs for indentation, so Tab is swallowed and two spaces are
				// inserted instead. The text is edited only on KeyUp, but the event is used on
				// both KeyDown and KeyUp so that no tab reaches the field.
				if (Event.current.keyCode == KeyCode.Tab || Event.current.character == '\t')
				{
					if (Event.current.type == EventType.KeyUp)
					{
						TextEditor editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
						editor.Insert(' ');
						editor.Insert(' ');
						currentYamlInput[filePath] = editor.text;
					}

					Event.current.Use();
				}

				// Enter auto-indents. The new line copies the leading spaces of the line that
				// holds the cursor.
				if (Event.current.keyCode is KeyCode.KeypadEnter or KeyCode.Return || Event.current.character == '\n')
				{
					if (Event.current.type == EventType.KeyUp)
					{
						TextEditor editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
						string currentText = editor.text;
						int lineStartIdx = editor.cursorIndex;
						// Walks back from the cursor to the character after the previous newline,
						// or to index 0.
						while (lineStartIdx > 0)
						{
							if (currentText[lineStartIdx - 1] == '\n')
							{
								break;
							}
							--lineStartIdx;
						}

						int currentLineIndent = lineStartIdx;
						while (currentLineIndent < currentText.Length && currentText[currentLineIndent] == ' ')
						{
							++currentLineIndent;
						}

						// A line made only of spaces, or spaces at the end of the text, gets no
						// indent. A cursor placed inside the leading spaces also gets none.
						// Example: in "a:\n  b: 1" with the cursor at the end, lineStartIdx is 3
						// and currentLineIndent is 5, so a newline and two spaces are inserted.
						if (currentLineIndent >= currentText.Length || currentText[currentLineIndent] == '\n')
						{
							currentLineIndent = lineStartIdx;
						}

						if (currentLineIndent > editor.cursorIndex)
						{
							currentLineIndent = lineStartIdx;
						}

						editor.Insert('\n');
						for (int i = currentLineIndent - lineStartIdx; i > 0; i--)
						{
							editor.Insert(' ');
						}
						currentYamlInput[filePath] = editor.text;
					}

					Event.current.Use();
				}
			}

			// With several files, each gets a boxed, clickable file-name header that toggles its
			// collapsed state. A lone file is always kept expanded.
			if (currentYamlInput.Count > 1)
			{
				GUILayout.BeginVertical(GUI.skin.box);
				if (GUILayout.Button(Path.GetFileName(filePath), new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, wordWrap = true, stretchWidth = true, fontSize = 15 }, GUILayout.ExpandWidth(true)))
				{
					collapsed[filePath] = !collapsed[filePath];
				}
			}
			else
			{
				collapsed[filePath] = false;
			}

			if (!collapsed[filePath])
			{
				yamlTextareaScrollPosition[filePath] = GUILayout.BeginScrollView(yamlTextareaScrollPosition[filePath], GUILayout.ExpandHeight(true));
				GUI.SetNextControlName($"cllc yaml textarea for {filePath}");
				currentYamlInput[filePath] = GUILayout.TextArea(currentYamlInput[filePath], GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
				GUILayout.EndScrollView();
			}

			if (currentYamlInput.Count > 1)
			{
				GUILayout.EndVertical();
			}

			try
			{
				// Each file is parsed every frame into a fresh config from the loader's
				// instantiator. Errors and warnings are therefore always current, and the open
				// file set itself is not changed by this check. Only YAML syntax exceptions are
				// caught here.
				object result = new YamlDotNet.Serialization.DeserializerBuilder().Build().Deserialize<object>(currentYamlInput[filePath]);
				ConfigFile config = activeConfigFileDataInstantiator();
				config.Parse(result);

				if (config.configErrors.Count > 0)
				{
					hasErrors = true;
					errors += $"There are errors in your {Path.GetFileName(filePath)} config:\n" + string.Join("\n", config.configErrors) + "\n";
				}

				if (config.configWarnings.Count > 0)
				{
					warnings += $"Found some warnings while parsing your {Path.GetFileName(filePath)} config. These are not critical, but results may be unexpected.\n" + string.Join("\n", config.configWarnings) + "\n";
				}
			}
			catch (YamlDotNet.Core.YamlException err)
			{
				hasErrors = true;
				errors += $"The syntax of your {Path.GetFileName(filePath)} config is invalid, parsing failed:\n" + err.Message + (err.InnerException != null ? ": " + err.InnerException.Message : "") + "\n";
			}
		}

		GUILayout.BeginVertical(GUI.skin.box);
		yamlErrorsScrollPosition = GUILayout.BeginScrollView(yamlErrorsScrollPosition, GUILayout.Height(100));
		if (errors != "")
		{
			// Red is set both on the style and on GUI.contentColor, and the previous content color
			// is restored so later controls are not tinted.
			GUIStyle errorStyle = new GUIStyle(GUI.skin.label) { normal = { textColor = new Color32(200, 50, 50, 255) } };
			Color prevContentColor = GUI.contentColor;
			GUI.contentColor = new Color32(200, 50, 50, 255);
			GUILayout.Label(errors, errorStyle);
			GUI.contentColor = prevContentColor;
		}
		else
		{
			GUILayout.Label("Configuration syntax is valid.");
		}

		if (warnings != "")
		{
			GUILayout.Label(warnings);
		}
		GUILayout.EndScrollView();
		GUILayout.EndVertical();
	}

	public static Dictionary<string, CreatureConfig> PrefabConfig
	{
		get => CreatureLevelControl.prefabConfig;
		set
		{
			CreatureLevelControl.prefabConfig = value;
			// Assigning a new dictionary immediately reapplies it to every character in the scene
			// that carries an OriginalCharacterData component.
			foreach (OriginalCharacterData originalCharacterData in Object.FindObjectsOfType<OriginalCharacterData>())
			{
				UpdateCharacterAttributesFromConfig(originalCharacterData.GetComponent<Character>());
			}
		}
	}

	public static Dictionary<string, ItemConfig> ItemConfig
	{
		get => CreatureLevelControl.itemConfig;
		set
		{
			CreatureLevelControl.itemConfig = value;
			ItemControl.UpdateAllItemAttributesFromConfig();
		}
	}

	/// <summary>
	/// At least 5, or the length of the longest custom level-chance array if that is larger.
	/// </summary>
	public static int maximumPossibleLevel => Mathf.Max(5, customLevelChances.Values.Max(c => c.Value.Length));

	private ConfigEntry<T> config<T>(string group, string name, string placeholderValue, T value, AcceptableValueBase acceptableValue, bool synchronizedSetting, params object[] tags)
	{
		// Order starts at 0 for a new group and is decremented after each bind, so entries in a
		// group get 0, -1, -2 and so on in declaration order.
		_configOrderCount.TryGetValue(group, out int order);
		// A leading ordering prefix such as "1 - " is kept untranslated, and only the rest of the
		// group name is translated.
		string groupOrderingString = System.Text.RegularExpressions.Regex.Match(group, @"\d+ - ").Value;
		string categoryTranslated = groupOrderingString + LocalizationWrapper.getSettingGroupTranslation(group.Substring(groupOrderingString.Length));
		string descriptionEnglish = LocalizationWrapper.English.SettingTranslation(name).desc;
		LocalizationWrapper.SettingTexts configurationManagerTranslations = LocalizationWrapper.getSettingTranslation(name);
		string descriptionTranslated = configurationManagerTranslations.desc;
		string displayTranslated = configurationManagerTranslations.display ?? name;
		// The first {...} token in the name is replaced with the English placeholder in the key
		// and English description, and with the translated placeholder in the displayed name and
		// description. The bound key therefore stays English whatever the language.
		if (placeholderValue != null)
		{
			string placeholder = System.Text.RegularExpressions.Regex.Match(name, @"\{.+?\}").Value;
			string placeholderEnglish = LocalizationWrapper.English.getTranslationInternal(placeholderValue) ?? placeholderValue;
			placeholderValue = LocalizationWrapper.getTranslation(placeholderValue);
			name = name.Replace(placeholder, placeholderEnglish);
			descriptionEnglish = descriptionEnglish.Replace(placeholder, placeholderEnglish);
			descriptionTranslated = descriptionTranslated.Replace(placeholder, placeholderValue);
			displayTranslated = displayTranslated.Replace(placeholder, placeholderValue);
		}
		ConfigDescription extendedConfigDescription = new(descriptionEnglish, acceptableValue, tags.AddItem(new ConfigurationManagerAttributes { Order = order, Category = categoryTranslated, DispName = displayTranslated, Description = descriptionTranslated }).ToArray());

		_configOrderCount[group] = --order;
		ConfigEntry<T> configEntry = Config.Bind(group, name, value, extendedConfigDescription);
		// Every entry is registered with ServerSync. synchronizedSetting decides whether the
		// server's value overrides the local one.
		SyncedConfigEntry<T> syncedConfigEntry = configSync.AddConfigEntry(configEntry);
		syncedConfigEntry.SynchronizedConfig = synchronizedSetting;

		return configEntry;
	}

	/// <summary>
	/// The overloads below all forward to the full version. Every overload except the one taking an
	/// explicit flag marks the entry as synchronized.
	/// </summary>
	private ConfigEntry<T> config<T>(string group, string name, string placeholder, T value, AcceptableValueBase acceptableValue, params object[] tags) => this.config(group, name, placeholder, value, acceptableValue, true, tags);

	private ConfigEntry<T> config<T>(string group, string name, string placeholderValue, T value, params object[] tags) => this.config(group, name, placeholderValue, value, null, true, tags);

	private ConfigEntry<T> config<T>(string group, string name, T value, AcceptableValueBase acceptableValue, params object[] tags) => this.config(group, name, null, value, acceptableValue, true, tags);

	private ConfigEntry<T> config<T>(string group, string name, T value, bool synchronizedSetting, params object[] tags) => this.config(group, name, null, value, null, synchronizedSetting, tags);

	private ConfigEntry<T> config<T>(string group, string name, T value, params object[] tags) => this.config(group, name, null, value, null, true, tags);

	/// <summary>
	/// The comma-separated string maps position i to level i + 1, using invariant culture. An
	/// unparseable item falls back to 1, so "1,0.5,x" gives {1: 1, 2: 0.5, 3: 1}. The result is
	/// rebuilt on every access.
	/// </summary>
	public static Dictionary<int, float> infusionProbabilityModifiersByLevel => infusionProbabilityModifiersByLevelString.Value.Split(',').Select((str, i) => new System.Tuple<int, float>(i + 1, float.TryParse(str, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float result) ? result : 1f)).ToDictionary(k => k.Item1, k => k.Item2);
}
