/*
 * Drives the in-game YAML editor through a test window whose OnGUI calls every setting's custom
 * drawer each frame. The test covers validation, auto-indent on Return and Tab, applying without
 * saving, and the Save lock when the config sync is not the source of truth. It also covers
 * discarding, then restores the file and waits for the plugin to reload it.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using CreatureLevelControl;
using UnityEngine;
using Xunit;
using Plugin = CreatureLevelControl.CreatureLevelControl;

namespace Tests;

/// <summary>
/// Draws every setting's custom drawer, as a configuration manager does.
/// </summary>
public class ConfigurationManagerWindow : MonoBehaviour
{
	private void OnGUI()
	{
		foreach (ConfigEntryBase entry in TestGame.Plugin.Config.Entries)
			foreach (ConfigurationManagerAttributes attributes in entry.Description.Tags.OfType<ConfigurationManagerAttributes>())
				attributes.CustomDrawer?.Invoke(entry);
	}
}

public class YamlEditorTests
{
	private static readonly string file = Path.Combine(TestGame.ConfigFolder, "CreatureConfig.yml");

	private static void frames(int count = 1)
	{
		for (int i = 0; i < count; ++i) Engine.Tick();
	}

	private static void open()
	{
		GUI.Click("Edit Creature YAML config");
		frames(2);
		// The text area is named after the file path; focusing it lets GUI.Type and key presses
		// reach it.
		GUI.FocusControl($"cllc yaml textarea for {file}");
		frames();
	}

	private static bool enabled(string button) => GUI.buttons.Single(b => b.text == button).enabled;

	[Fact]
	public void TheEditorValidatesIndentsAppliesSavesAndDiscards()
	{
		GameObject manager = new("ConfigurationManager");
		manager.AddComponent<ConfigurationManagerWindow>();
		string original = File.ReadAllText(file);
		try
		{
			frames();
			Assert.Contains(GUI.buttons, b => b.text == "Edit Item YAML config");
			Cursor.lockState = CursorLockMode.Locked;
			open();
			// Opening the editor frees a locked cursor.
			Assert.Equal(CursorLockMode.None, Cursor.lockState);
			Assert.Contains("Configuration syntax is valid.", GUI.labels);

			GUI.Type("neck:\n  stars: many");
			frames(2);
			Assert.Contains(GUI.labels, l => l.Contains("There are errors in your CreatureConfig.yml config:\nneck.stars is not"));
			Assert.False(enabled("Save"));
			// Save is disabled while the text has errors, so this click must leave the file
			// unchanged.
			GUI.Click("Save");
			frames();
			GUI.Click("Discard");
			frames();
			Assert.DoesNotContain(GUI.buttons, b => b.text == "Save");
			Assert.Equal(original, File.ReadAllText(file));

			open();
			GUI.Type("neck:\n  size: 10");
			frames();
			GUI.PressKey(KeyCode.Return);
			frames();
			GUI.Type("health: 300");
			frames();
			GUI.PressKey(KeyCode.Tab);
			frames();
			// Return kept the two-space indent of the previous line, and Tab added two spaces at
			// the end of the text.
			Assert.Contains(original + "neck:\n  size: 10\n  health: 300  ", GUI.textAreas);
			GUI.Click("Apply without saving");
			frames();
			Assert.Equal(10f, Plugin.PrefabConfig["$enemy_neck"].sizeScalingFactor[new CreatureConfig.CreatureFilter()]);
			Assert.Equal(original, File.ReadAllText(file));

			Plugin.configSync.IsSourceOfTruth = false;
			open();
			Assert.DoesNotContain(GUI.buttons, b => b.text == "Apply without saving");
			Assert.False(enabled("Save"));
			Plugin.configSync.IsSourceOfTruth = true;
			// Save becomes usable again one frame after the config sync is the source of truth
			// once more.
			frames();
			GUI.Click("Save");
			frames();
			Assert.Equal(original + "neck:\n  size: 10\n  health: 300  ", File.ReadAllText(file));
		}
		finally
		{
			Plugin.configSync.IsSourceOfTruth = true;
			Object.Destroy(manager);
			File.WriteAllText(file, original);
			YamlFileTests.waitForReload(() => Plugin.creatureConfigFileData.Value[1] == original);
		}
	}
}
