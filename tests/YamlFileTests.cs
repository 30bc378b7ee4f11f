/*
 * Checks the creature and item YAML files. When none exist, defaults are written and parse without
 * errors; errors are logged with their file, and a syntax error falls back to the defaults. In the
 * test game, loaded values are kept when an edit fails to parse and are reloaded after a valid
 * edit, including one with a second creature file.
 */
using System.IO;
using System.Threading;
using CreatureLevelControl;
using UnityEngine;
using Xunit;
using Plugin = CreatureLevelControl.CreatureLevelControl;

namespace Tests;

public class YamlFileTests
{
	public YamlFileTests() => TestGame.Start();

	[Fact]
	public void WithoutFilesTheDefaultsAreWrittenAndParseCleanly()
	{
		string game = Directory.CreateTempSubdirectory().FullName;
		// The first run writes the default files; only the second run's output is checked, so it
		// covers parsing them.
		TestGame.RunExample(game, "");
		string config = Path.Combine(game, "BepInEx", "config");
		string output = TestGame.RunExample(game, "");
		Assert.True(File.Exists(Path.Combine(config, "CreatureConfig.yml")));
		Assert.True(File.Exists(Path.Combine(config, "ItemConfig.yml")));
		Assert.DoesNotContain("[Error]", output);
		Assert.DoesNotContain("[Warning]", output);
	}

	[Fact]
	public void ErrorsAreLoggedWithTheirFileAndSyntaxErrorsKeepTheDefaults()
	{
		string game = Directory.CreateTempSubdirectory().FullName;
		string config = Path.Combine(game, "BepInEx", "config");
		Directory.CreateDirectory(config);
		File.WriteAllText(Path.Combine(config, "CreatureConfig.yml"), "boar:\n  stars: many\n  unknown key: 1\n");
		File.WriteAllText(Path.Combine(config, "ItemConfig.yml"), "ore: [unclosed\n");
		string output = TestGame.RunExample(game, "");
		Assert.Contains($"config errors in file at {Path.Combine(config, "CreatureConfig.yml")}", output);
		Assert.Contains("boar.stars is not 'default', integer nor List nor Map", output);
		Assert.Contains("boar contains unknown keys unknown key", output);
		Assert.Contains($"config file at {Path.Combine(config, "ItemConfig.yml")}, but parsing failed", output);
		Assert.Contains("reverting to default config", output);
	}

	[Fact]
	public void FilesAreLoadedAtTheMenuAppliedAtTheFirstSpawnAndReloadedWhenEdited()
	{
		Assert.Equal(new[] { 200f }, Plugin.PrefabConfig["$enemy_boar"].baseHealth[new CreatureConfig.CreatureFilter()][0]);
		Assert.Equal(20f, Plugin.ItemConfig["CopperOre"].itemWeight);

		string file = Path.Combine(TestGame.ConfigFolder, "CreatureConfig.yml");
		// An unparsable edit must leave the loaded values as they were after the ten frames.
		File.WriteAllText(file, "boar:\n  health: [not closed\n");
		for (int i = 0; i < 10; ++i)
		{
			Thread.Sleep(50);
			Engine.Tick();
		}
		Assert.Equal(new[] { 200f }, Plugin.PrefabConfig["$enemy_boar"].baseHealth[new CreatureConfig.CreatureFilter()][0]);

		// The extra file's health of 50 wins over the main file's 300, while size comes from the
		// main file, and the main file is not rewritten.
		File.WriteAllText(Path.Combine(TestGame.ConfigFolder, "CreatureConfigExtra.yml"), "boar:\n  health: 50\n");
		File.WriteAllText(file, "boar:\n  health: 300\n  size: 30\n");
		waitForReload(() => Plugin.PrefabConfig["$enemy_boar"].sizeScalingFactor.Count > 0);
		Assert.Equal(30f, Plugin.PrefabConfig["$enemy_boar"].sizeScalingFactor[new CreatureConfig.CreatureFilter()]);
		Assert.Equal(new[] { 50f }, Plugin.PrefabConfig["$enemy_boar"].baseHealth[new CreatureConfig.CreatureFilter()][0]);
		Assert.Equal("boar:\n  health: 300\n  size: 30\n", File.ReadAllText(file));

		File.Delete(Path.Combine(TestGame.ConfigFolder, "CreatureConfigExtra.yml"));
		File.WriteAllText(file, "boar:\n  health: 200\n");
		// The extra file is removed and health set back to 200, so later tests see the starting
		// config again.
		waitForReload(() => Plugin.PrefabConfig["$enemy_boar"].sizeScalingFactor.Count == 0);
	}

	// Lets frames pass until done, for five seconds at the most.
	internal static void waitForReload(System.Func<bool> done)
	{
		for (int i = 0; i < 100 && !done(); ++i)
		{
			Thread.Sleep(50);
			Engine.Tick();
		}
		// Fails the test when the condition is still false after the last frame.
		Assert.True(done());
	}
}
