/*
 * Checks plugin start-up in the test game: the written config file, the configuration lock, the
 * Harmony patches and the infusion visuals. It then checks how config entries carry their display
 * attributes, and, in separate example processes, that an edited setting survives a restart.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using CreatureLevelControl;
using HarmonyLib;
using Xunit;

namespace Tests;

public class StartTests
{
	/// <summary>
	/// Picks the single ConfigurationManagerAttributes tag that has an Order; Single throws if
	/// there are none or several, failing the test.
	/// </summary>
	private static ConfigurationManagerAttributes attributes(ConfigEntryBase entry) => entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Single(a => a.Order != null);

	[Fact]
	public void AwakeBindsEverySettingAndAppliesThePatches()
	{
		string cfg = File.ReadAllText(Path.Combine(TestGame.ConfigFolder, "org.bepinex.plugins.creaturelevelcontrol.cfg"));
		Assert.Contains("[1 - General]", cfg);
		Assert.Contains("World level 8 start (days) = 100", cfg);
		Assert.Contains("Chance for Armored effect to spawn (percentage) = 10", cfg);
		Assert.Contains("Sturdy damage taken reduction (percentage) = 25", cfg);
		// No brace left means every placeholder in keys and descriptions was filled.
		Assert.DoesNotContain("{", cfg);
		Assert.Contains(TestGame.Plugin.Config.Entries, e => e.Definition.Key == "Lock Configuration");
		Assert.True(CreatureLevelControl.CreatureLevelControl.configSync.IsLocked);
		Assert.Contains("org.bepinex.plugins.creaturelevelcontrol", Harmony.GetPatchInfo(AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.Awake))).Owners);
		Assert.NotNull(CreatureLevelControl.CreatureLevelControl.infusionVisuals[CreatureInfusion.Chaos].GetComponent<ChaosInfusion>());
	}

	[Fact]
	public void ConfigKeepsTheGroupPrefixFillsPlaceholdersAndCountsOrderDown()
	{
		ConfigEntryBase[] ageOfWorld = TestGame.Plugin.Config.Entries.Where(e => e.Definition.Section == "5 - Age of world").ToArray();
		Assert.Equal("World level 1 start (days)", ageOfWorld[0].Definition.Key);
		Assert.Equal("World level 1 start (days)", ageOfWorld[0].Description.Description);
		Assert.Equal("World level 1 start (days)", attributes(ageOfWorld[0]).DispName);
		Assert.Equal("5 - Age of world", attributes(ageOfWorld[0]).Category);
		// Order starts at 0 for the first entry of the section and drops by one for each entry
		// after it.
		Assert.Equal(new[] { 0, -1, -2 }, ageOfWorld.Take(3).Select(e => attributes(e).Order!.Value));
	}

	[Fact]
	public void AnEditedSettingIsReadBackOnTheNextStart()
	{
		string game = Directory.CreateTempSubdirectory().FullName;
		// The first run only creates the game folder's config, which the test then edits before
		// the second run.
		TestGame.RunExample(game, "");
		string cfg = Path.Combine(game, "BepInEx", "config", "org.bepinex.plugins.creaturelevelcontrol.cfg");
		File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Difficulty = Medium", "Difficulty = Hard"));
		TestGame.RunExample(game, "");
		Assert.Contains("Difficulty = Hard", File.ReadAllText(cfg));
	}
}
