/*
 * Checks the creature sector feature. Kills in a zone raise a bonus level for a block of nearby
 * zones, which is announced, pinged, shown on screen, and lapses or can be reset. Each test runs
 * inside withSectors, which restores every sector setting afterwards.
 */
using System.Linq;
using CreatureLevelControl;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Plugin = CreatureLevelControl.CreatureLevelControl;

namespace Tests;

public class SectorTests
{
	public SectorTests() => TestGame.Start();

	private static readonly Vector3 here = new(20, 0, 20);

	/// <summary>
	/// Spawns a level-1 creature and runs its death handler at once, which is what counts the kill
	/// in that position's sector.
	/// </summary>
	private static void kill(string prefab, Vector3 position) => TestGame.Spawn(prefab, position).OnDeath();

	/// <summary>
	/// Reads the bonus level by zone, with no creature, so positions without a spawn can be
	/// checked.
	/// </summary>
	private static int levelAt(Vector3 position) => CreatureSector.sectorBonusLevel(ZoneSystem.GetZone(position));

	private static void withSectors(System.Action test)
	{
		Plugin.creatureSectorStartLevel.Value = Plugin.CreatureSectorWorldLevel.None;
		// With these thresholds three kills in a sector give level 1 and five give level 2, as the
		// first test asserts.
		Plugin.creatureSectorLevelUp.Value = "2, 4";
		try
		{
			test();
		}
		finally
		{
			// Kills are cleared at both positions the tests use; a Neck is spawned there only to
			// get a network view in that sector.
			foreach (Vector3 position in new[] { here, new Vector3(1000, 0, 0) })
				CreatureSector.resetSectorKills(TestGame.Spawn("Neck", position).m_nview);
			Plugin.creatureSectorStartLevel.Value = Plugin.CreatureSectorWorldLevel.Disabled;
			Plugin.creatureSectorLevelUp.Value = "20, 50, 100";
			Plugin.creatureSectorResetTime.Value = 60;
			Plugin.creatureSectorPingTime.Value = 0;
			Plugin.displayCreatureSectorLevel.Value = Toggle.Off;
			Plugin.creatureSectorAnnouncementScope.Value = Plugin.CreatureSectorAnnouncementScope.Local;
			Plugin.creatureConfigFileActive.Value = Toggle.Off;
			Player.m_localPlayer.m_messages.Clear();
		}
	}

	[Fact]
	public void KillsRaiseTheLevelOfTheBlockAnnounceItPingItAndShowIt()
	{
		withSectors(() =>
		{
			Plugin.creatureSectorPingTime.Value = 5;
			Plugin.displayCreatureSectorLevel.Value = Toggle.On;
			for (int i = 0; i < 3; ++i) kill("Boar", here);
			Assert.Equal(1, levelAt(here));
			// Points 64 and 128 units away share the level and 192 units away does not, so one
			// kill count covers a block of neighbouring zones.
			Assert.Equal(1, levelAt(here + new Vector3(64, 0, -64)));
			Assert.Equal(1, levelAt(here + new Vector3(128, 0, 0)));
			Assert.Equal(0, levelAt(here + new Vector3(192, 0, 0)));
			Assert.Equal(new[] { "Stranger has angered the creatures of this area. They grow stronger." }, Player.m_localPlayer.m_messages);
			Assert.Single(Minimap.instance.m_pins);

			Engine.Tick();
			Assert.Equal("Sector Level: 1", GameObject.Find("sectorlevellabel").GetComponent<Text>().text);
			// A dedicated server has no map, and the ping it receives shows nowhere.
			Minimap map = Minimap.instance;
			Minimap.instance = null;
			try
			{
				for (int i = 0; i < 2; ++i) kill("Boar", here);
			}
			finally
			{
				Minimap.instance = map;
			}
			Assert.Equal(2, levelAt(here));
			Assert.Single(map.m_pins);
			// Six units of net time pass the ping time of 5, so the next frame removes the pin.
			ZNet.instance.m_netTime += 6;
			Engine.Tick();
			Assert.Empty(Minimap.instance.m_pins);
			Plugin.displayCreatureSectorLevel.Value = Toggle.Off;
			Assert.Null(GameObject.Find("sectorlevellabel"));

			Plugin.creatureSectorResetTime.Value = 1;
			ZNet.instance.m_netTime += 60;
			Assert.Equal(0, levelAt(here));
			// Takes back the 6 and 60 added above so the clock is where the other tests expect it.
			ZNet.instance.m_netTime -= 66;
		});
	}

	[Fact]
	public void NoKillCountsWhileSectorsAreDisabledAndAnnouncementsKeepTheirScope()
	{
		withSectors(() =>
		{
			Plugin.creatureSectorStartLevel.Value = Plugin.CreatureSectorWorldLevel.Disabled;
			for (int i = 0; i < 3; ++i) kill("Boar", here);
			Assert.Equal(0, levelAt(here));

			Plugin.creatureSectorStartLevel.Value = Plugin.CreatureSectorWorldLevel.None;
			for (int i = 0; i < 3; ++i) kill("Boar", new Vector3(1000, 0, 0));
			Assert.Equal(1, levelAt(new Vector3(1000, 0, 0)));
			// With Local scope no message reaches the local player for a level-up at this distant
			// sector; with Global scope the next one there is announced.
			Assert.Empty(Player.m_localPlayer.m_messages);
			Plugin.creatureSectorAnnouncementScope.Value = Plugin.CreatureSectorAnnouncementScope.Global;
			for (int i = 0; i < 2; ++i) kill("Boar", new Vector3(1000, 0, 0));
			Assert.Single(Player.m_localPlayer.m_messages);
		});
	}

	[Fact]
	public void TheYamlCountAndStarMultiplierApplyAndResetForgetsTheBlock()
	{
		withSectors(() =>
		{
			Plugin.creatureConfigFileActive.Value = Toggle.On;
			var previous = Plugin.PrefabConfig;
			Plugin.PrefabConfig = CreatureRulesTests.Parse("boar:\n  sector:\n    count: 3\n    stars: 2\n").Process();
			try
			{
				kill("Boar", here);
				Character boar = TestGame.Spawn("Boar", here);
				Assert.Equal(1, levelAt(here));
				Assert.Equal(2, CreatureSector.sectorBonusLevel(boar));
				// At world level 0 the chances are 97 and 3 at indices 0 and 1, as WorldLevelTests
				// asserts; the sector bonus of 2 moves both up two places.
				Assert.Equal(new[] { 0f, 0f, 97f, 3f }, API.LevelProbabilities(boar, 0, true).Take(4));
				CreatureSector.resetSectorKills(boar.m_nview);
				Assert.Equal(0, levelAt(here));
			}
			finally
			{
				Plugin.PrefabConfig = previous;
			}
		});
	}
}
