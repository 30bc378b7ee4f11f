/*
 * Checks how API.GetWorldLevel follows the chosen second difficulty factor. It also checks how
 * API.LevelProbabilities and API.LevelRand turn the difficulty, custom rows, boss list, and
 * minimum and maximum spawn levels into per-level chances. Each test changes plugin settings or
 * game state and undoes them in a finally block.
 */
using CreatureLevelControl;
using UnityEngine;
using Xunit;
using Plugin = CreatureLevelControl.CreatureLevelControl;

namespace Tests;

public class WorldLevelTests
{
	public WorldLevelTests() => TestGame.Start();

	/// <summary>
	/// Places the local player at distance along the x axis and marks each boss as defeated, both
	/// as a global key and as a player key, then reads the world level under factor. The finally
	/// block clears every global key and returns the player to the origin and the factor to Fluid.
	/// </summary>
	private static int worldLevelAt(Plugin.DifficultySecondFactor factor, float distance, params string[] bosses)
	{
		Player player = Player.m_localPlayer;
		player.transform.position = new Vector3(distance, 0, 0);
		foreach (string boss in bosses)
		{
			ZoneSystem.instance.SetGlobalKey("defeated_" + boss);
			player.AddUniqueKey("defeated_" + boss);
		}
		Plugin.difficultySecondFactor.Value = factor;
		try
		{
			return API.GetWorldLevel();
		}
		finally
		{
			Plugin.difficultySecondFactor.Value = Plugin.DifficultySecondFactor.Fluid;
			ZoneSystem.instance.m_globalKeys.Clear();
			foreach (string boss in bosses) player.m_uniques.Remove("defeated_" + boss);
			player.transform.position = Vector3.zero;
		}
	}

	[Fact]
	public void EachSecondFactorGivesItsWorldLevel()
	{
		Assert.Equal(0, worldLevelAt(Plugin.DifficultySecondFactor.Distance, 100));
		Assert.Equal(1, worldLevelAt(Plugin.DifficultySecondFactor.Distance, 1000));
		Assert.Equal(8, worldLevelAt(Plugin.DifficultySecondFactor.Distance, 9000));
		Assert.Equal(0, worldLevelAt(Plugin.DifficultySecondFactor.Age_of_world, 0));
		// Adding 12 * 1800 to net time lifts the age-based level to 2; it is taken off again
		// before the next check.
		ZNet.instance.m_netTime += 12 * 1800;
		Assert.Equal(2, worldLevelAt(Plugin.DifficultySecondFactor.Age_of_world, 0));
		ZNet.instance.m_netTime -= 12 * 1800;
		Assert.Equal(2, worldLevelAt(Plugin.DifficultySecondFactor.BossesKilled, 0, "eikthyr", "gdking"));
		Assert.Equal(3, worldLevelAt(Plugin.DifficultySecondFactor.None, 0));
	}

	[Fact]
	public void TheFluidLevelFollowsTheBiomeAndTheFurthestBossDefeated()
	{
		Assert.Equal(0, worldLevelAt(Plugin.DifficultySecondFactor.Fluid, 0));
		Assert.Equal(2, worldLevelAt(Plugin.DifficultySecondFactor.Fluid, 0, "eikthyr"));
		Assert.Equal(1, worldLevelAt(Plugin.DifficultySecondFactor.Fluid, 2500, "eikthyr", "gdking"));
		Assert.Equal(3, worldLevelAt(Plugin.DifficultySecondFactor.Fluid, 4500, "eikthyr"));
		Assert.Equal(8, worldLevelAt(Plugin.DifficultySecondFactor.Fluid, 0, "frozenking"));
	}

	[Fact]
	public void ChancesComeFromTheDifficultyCustomRowsOrBossListAndRollALevel()
	{
		Assert.Equal(new[] { 97f, 3f, 0f, 0f, 0f, 0f }, API.LevelProbabilities(null!, 0, false));
		Plugin.difficulty.Value = Plugin.Difficulty.Custom;
		Plugin.customLevelChances[2].Value = "80, 40";
		Plugin.customBossLevelChances.Value = "40, 10";
		Character boss = TestGame.Spawn("Eikthyr", Vector3.zero);
		try
		{
			// The custom row 80, 40 sums to 120: index 0 gets nothing and the last chance is cut
			// to 20 so the row totals 100.
			Assert.Equal(new[] { 0f, 80f, 20f }, API.LevelProbabilities(null!, 2, false));
			// The boss row 40, 10 leaves the remaining 50 at index 0.
			Assert.Equal(new[] { 50f, 40f, 10f }, API.LevelProbabilities(boss, 2, false));
			Plugin.customLevelChances[0].Value = "100";
			// With row 0 at 100 every chance sits at index 1, so the boar at the origin, where the
			// world level is 0, rolls level 2.
			Assert.Equal(2, API.LevelRand(TestGame.Spawn("Boar", Vector3.zero)));
		}
		finally
		{
			Plugin.difficulty.Value = Plugin.Difficulty.Medium;
			Plugin.customLevelChances[0].Value = (string)Plugin.customLevelChances[0].DefaultValue;
			Plugin.customLevelChances[2].Value = (string)Plugin.customLevelChances[2].DefaultValue;
			Plugin.customBossLevelChances.Value = (string)Plugin.customBossLevelChances.DefaultValue;
			ZNetScene.instance.Destroy(boss.gameObject);
		}
	}

	[Fact]
	public void ChancesBelowTheMinimumAndAboveTheMaximumFoldOntoThem()
	{
		Plugin.difficulty.Value = Plugin.Difficulty.Insane;
		Plugin.minimumLevel.Value = Plugin.SpawnLevel.One;
		Plugin.maximumLevel.Value = Plugin.SpawnLevel.Two;
		try
		{
			Assert.Equal(new[] { 0f, 55f, 45f }, API.LevelProbabilities(null!, 8, false));
			Plugin.difficulty.Value = Plugin.Difficulty.Medium;
			Plugin.minimumLevel.Value = Plugin.SpawnLevel.Four;
			Plugin.maximumLevel.Value = Plugin.SpawnLevel.Five;
			// Chances for levels below the minimum fold onto index 4, and chances above the
			// maximum fold onto index 5.
			Assert.Equal(new[] { 0f, 0f, 0f, 0f, 99.25f, 0.75f }, API.LevelProbabilities(null!, 4, false));
			Plugin.minimumLevel.Value = Plugin.SpawnLevel.Five;
			Assert.Equal(new[] { 0f, 0f, 0f, 0f, 0f, 100f }, API.LevelProbabilities(null!, 4, false));
		}
		finally
		{
			Plugin.difficulty.Value = Plugin.Difficulty.Medium;
			Plugin.minimumLevel.Value = Plugin.SpawnLevel.None;
			Plugin.maximumLevel.Value = Plugin.SpawnLevel.Five;
		}
	}
}
