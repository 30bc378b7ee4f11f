/*
 * Checks the creature YAML: sections for creature name, group, biome, boss kind and all merge per
 * creature, values are chosen by world level, stars, mode and global key, and bad input is
 * reported with its path. Most tests parse text with Parse and inspect the processed result. One
 * test installs the result in PrefabConfig against a spawned boar and restores the shared plug-in
 * state in finally.
 */
using System.Collections.Generic;
using System.Linq;
using CreatureLevelControl;
using UnityEngine;
using Xunit;
using YamlDotNet.Serialization;
using Plugin = CreatureLevelControl.CreatureLevelControl;
using static CreatureLevelControl.CreatureConfig;

namespace Tests;

public class CreatureRulesTests
{
	public CreatureRulesTests() => TestGame.Start();

	/// <summary>
	/// Deserializes the YAML into plain lists and maps and parses them, returning the file so its
	/// errors and warnings stay checkable; callers run Process themselves.
	/// </summary>
	internal static CreatureConfig.ConfigFile Parse(string yaml)
	{
		CreatureConfig.ConfigFile file = new();
		file.Parse(new DeserializerBuilder().Build().Deserialize<object>(yaml));
		return file;
	}

	private static readonly CreatureFilter any = new();

	[Fact]
	public void SectionsMergePerCreatureByNameGroupBiomeAndKind()
	{
		Dictionary<string, CreatureConfig> configs = Parse(
			"groups:\n  pigs: [boar]\n  farm: [pigs, neck]\nboar:\n  size: 10\npigs:\n  health: 150\n  size: 99\nfarm:\n  loot: 3\n" +
			"meadows:\n  stars: 2\n$enemy_greydwarf:\n  health: 120\nTroll:\n  amount: 2\nboss:\n  health: 300\nall:\n  movement speed: 80\n").Process();

		// Boar keeps its own size 10 over the 99 from pigs, and takes health from pigs and loot
		// from farm, which reaches it through pigs. Meadows turns star count 2 into [0, 100].
		CreatureConfig boar = configs["$enemy_boar"];
		Assert.Equal(10f, boar.sizeScalingFactor[any]);
		Assert.Equal(new[] { 150f }, boar.baseHealth[any][0]);
		Assert.Equal(new[] { 3f }, boar.worldLevelToLootAmount[any][8]);
		Assert.Equal(new[] { 0f, 100f }, boar.worldLevelToStars[any][0]);
		Assert.Equal(new[] { 80f }, boar.baseMovementSpeed[any][0]);
		Assert.Equal(new[] { 3f }, configs["$enemy_neck"].worldLevelToLootAmount[any][0]);
		Assert.Equal(new[] { 120f }, configs["$enemy_greydwarf"].baseHealth[any][0]);
		// Troll, capitalised in the YAML, still matches; meadows gives it no star entry.
		Assert.Empty(configs["$enemy_troll"].worldLevelToStars);
		Assert.Equal(new[] { 2f }, configs["$enemy_troll"].spawnAmount[any][0]);
		Assert.Equal(new[] { 300f }, configs["$enemy_eikthyr"].baseHealth[any][0]);
		Assert.Empty(configs["$enemy_neck"].baseHealth);
	}

	[Fact]
	public void ValuesArePickedByWorldLevelStarsModeAndGlobalKey()
	{
		Dictionary<string, CreatureConfig> previous = Plugin.PrefabConfig;
		Plugin.creatureConfigFileActive.Value = Toggle.On;
		Character boar = TestGame.Spawn("Boar", new Vector3(10, 0, 10), 2);
		try
		{
			Plugin.PrefabConfig = Parse("boar:\n  health: [100, 150, 200]\n  night:\n    health: 400\n  tamed:\n    health: 50\n  key_defeated_eikthyr:\n    health: 600\n").Process();
			// At level 2 the boar reads the second value, 150; at level 5 the list runs out and
			// the last, 200, is used.
			Assert.Equal(150f, Utils.ReadWithWorldLevelAndStarsFromConfig(boar, c => c.baseHealth));
			boar.SetLevel(5);
			Assert.Equal(200f, Utils.ReadWithWorldLevelAndStarsFromConfig(boar, c => c.baseHealth));
			// Each later condition outranks the one before: night over the plain value, tamed over
			// night, the global key over tamed.
			ZNet.instance.m_netTime += 600;
			Assert.Equal(400f, Utils.ReadWithWorldLevelAndStarsFromConfig(boar, c => c.baseHealth));
			boar.m_nview.GetZDO().Set("tamed", true);
			Assert.Equal(50f, Utils.ReadWithWorldLevelAndStarsFromConfig(boar, c => c.baseHealth));
			ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
			Assert.Equal(600f, Utils.ReadWithWorldLevelAndStarsFromConfig(boar, c => c.baseHealth));
		}
		finally
		{
			ZNet.instance.m_netTime -= 600;
			ZoneSystem.instance.m_globalKeys.Clear();
			Plugin.creatureConfigFileActive.Value = Toggle.Off;
			Plugin.PrefabConfig = previous;
			ZNetScene.instance.Destroy(boar.gameObject);
		}
	}

	[Fact]
	public void CyclicGroupsEndAndEachCreatureIsMergedOnce()
	{
		// Groups a and b contain each other, yet the walk ends, b's health reaches boar, and only
		// boar gets a config.
		Dictionary<string, CreatureConfig> configs = Parse("groups:\n  a: [b, boar]\n  b: [a]\nb:\n  health: 70\n").Process();
		Assert.Equal(new[] { 70f }, configs["$enemy_boar"].baseHealth[any][0]);
		Assert.Single(configs);
	}

	[Fact]
	public void FiltersSortOverrideThenGlobalKeysThenModesThenDefault()
	{
		CreatureFilter[] expected =
		{
			new() { Mode = CreatureMode.Override },
			new() { Mode = CreatureMode.Tamed, GlobalKeys = new Dictionary<string, bool> { ["a"] = true } },
			new() { GlobalKeys = new Dictionary<string, bool> { ["a"] = true } },
			new() { GlobalKeys = new Dictionary<string, bool> { ["a"] = false } },
			new() { Mode = CreatureMode.Tamed },
			new() { Mode = CreatureMode.Dungeon },
			new() { Mode = biomeToCreatureMode(Heightmap.Biome.Meadows) },
			new() { Mode = biomeToCreatureMode(Heightmap.Biome.Swamp) },
			new() { Mode = CreatureMode.Night },
			new(),
		};
		SortedDictionary<CreatureFilter, int> sorted = new();
		// Inserting in reverse makes the order come from the filters' comparison, not from
		// insertion.
		foreach (CreatureFilter filter in expected.Reverse()) sorted[filter] = 0;
		Assert.Equal(expected.Select(describe), sorted.Keys.Select(describe));

		static string describe(CreatureFilter f) => f.Mode + " " + string.Join(",", f.GlobalKeys?.Select(k => k.Value + k.Key) ?? []);
	}

	[Fact]
	public void WorldLevelsAreFilledFromTheNearestLevelBelowAndTheFirstAbove()
	{
		Dictionary<int, float[]> stars = Parse("boar:\n  stars:\n    2: [10]\n    4: [20]\n").Process()["$enemy_boar"].worldLevelToStars[any];
		// Levels 0 and 1 take the first level above, 2; level 3 takes the nearest below, 2; levels
		// 4 to 8 take 4.
		Assert.Equal(new[] { 10f, 10f, 10f, 10f, 20f, 20f, 20f, 20f, 20f }, Enumerable.Range(0, 9).Select(i => stars[i][0]));
	}

	[Fact]
	public void OtherSharesItsChanceAmongTheUnnamedValues()
	{
		// Other is split evenly over the five infusions not named: 50 / 5 = 10 and 25 / 5 = 5, so
		// Chaos gets [10, 5] and the map holds Fire plus five.
		Dictionary<CreatureInfusion, float[]> infusion = Parse("boar:\n  infusion:\n    Fire: 10\n    other: [50, 25]\n").Process()["$enemy_boar"].worldLevelToInfusion[any][3];
		Assert.Equal(new[] { 10f }, infusion[CreatureInfusion.Fire]);
		Assert.Equal(new[] { 10f, 5f }, infusion[CreatureInfusion.Chaos]);
		Assert.Equal(6, infusion.Count);
	}

	[Fact]
	public void InvalidKeysValuesAndSumsAreReportedWithTheirPaths()
	{
		CreatureConfig.ConfigFile file = Parse("boar:\n  infusion:\n    Water: 5\n  stars: [80, 40]\n  night:\n    health: lots\n    colour: red\nneck: 3\n");
		Assert.Contains("boar.infusion contains unexpected affix key Water, expecting either other, Fire, Frost, Poison, Lightning, Spirit, Chaos", file.configErrors);
		Assert.Contains("boar.night.health is not 'default', float nor List nor Map", file.configErrors);
		Assert.Contains("All top-level keys must be a mapping. Got unexpected System.String for key 'neck'.", file.configErrors);
		Assert.Contains("boar.night contains unknown keys colour", file.configWarnings);
		// Stars [80, 40] sums to 120%, a warning rather than an error.
		Assert.Contains(file.configWarnings, w => w.StartsWith("boar has a sum of probabilities greater than 100% for its 'stars' setting at world level 0."));
	}
}
