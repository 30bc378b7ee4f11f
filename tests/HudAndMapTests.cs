/*
 * Checks the enemy HUD indicators and name, the nameplate range and the spawn-distance circles on
 * the map as plug-in settings change. Each test puts the shared settings back in finally.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using CreatureLevelControl;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Plugin = CreatureLevelControl.CreatureLevelControl;

namespace Tests;

public class HudAndMapTests
{
	public HudAndMapTests() => TestGame.Start();

	/// <summary>
	/// Finds the config entry by its key and parses the text into that setting's enum type, so it
	/// serves only enum settings; Single throws if the key is missing or repeated.
	/// </summary>
	private static void set(string setting, string value)
	{
		ConfigEntryBase entry = TestGame.Plugin.Config.Entries.Single(e => e.Definition.Key == setting);
		entry.BoxedValue = Enum.Parse(entry.SettingType, value);
	}

	private static string indicator(Character creature, string name) => EnemyHud.instance.m_huds[creature].m_gui.transform.Find(name).GetComponent<Text>().text;

	[Fact]
	public void TheEnemyHudShowsStarsEffectAndInfusionPerTheSettings()
	{
		Character boar = TestGame.Spawn("Boar", new Vector3(5, 0, 0), 5);
		try
		{
			API.SetExtraEffectCreature(boar, CreatureExtraEffect.Armored);
			API.SetInfusionCreature(boar, CreatureInfusion.Fire);
			// Tick runs a frame so the HUD picks up each change before its text is read.
			Engine.Tick();
			EnemyHud.HudData hud = EnemyHud.instance.m_huds[boar];
			// A level 5 boar shows four stars, one fewer than its level.
			Assert.Equal("★★★★", indicator(boar, "cllc stars"));
			Assert.Equal("Armored", indicator(boar, "cllc effect"));
			Assert.Equal("Fire Boar", hud.m_name.text);
			Assert.Equal(Color.yellow, hud.m_name.color);

			set("Visual indicators for level", "CreaturesOff");
			set("Visual indicator for special effects", "Text");
			Plugin.creatureInfusionName.Value = Toggle.Off;
			Engine.Tick();
			Assert.Equal("", indicator(boar, "cllc stars"));
			Assert.Equal(Color.white, hud.m_name.color);
			Assert.Equal("Boar", hud.m_name.text);
			API.SetExtraEffectCreature(boar, CreatureExtraEffect.None);
			Engine.Tick();
			Assert.Equal("", indicator(boar, "cllc effect"));
		}
		finally
		{
			set("Visual indicators for level", "On");
			set("Visual indicator for special effects", "Both");
			Plugin.creatureInfusionName.Value = Toggle.On;
			ZNetScene.instance.Destroy(boar.gameObject);
		}
	}

	[Fact]
	public void TheNameplateRangeReachesEveryEnemyHudIncludingLaterOnes()
	{
		Assert.Equal(50f, EnemyHud.instance.m_maxShowDistance);
		Plugin.mouseOverNamePlateRange.Value = 30f;
		GameObject later = new("later");
		try
		{
			Assert.Equal(30f, EnemyHud.instance.m_maxShowDistance);
			Assert.Equal(30f, later.AddComponent<EnemyHud>().m_maxShowDistance);
		}
		finally
		{
			Plugin.mouseOverNamePlateRange.Value = 50f;
			UnityEngine.Object.Destroy(later);
			// Points EnemyHud.instance back at the one HUD left, so later tests do not use the
			// destroyed one.
			EnemyHud.instance = UnityEngine.Object.FindObjectsOfType<EnemyHud>().Single();
		}
	}

	[Fact]
	public void TheMapShowsOneCirclePerSpawnDistanceOnlyForTheDistanceFactor()
	{
		int circles() => Enumerable.Range(0, Minimap.instance.transform.childCount).Count(i => Minimap.instance.transform.GetChild(i).name == "cllc distance circle");
		Assert.Equal(0, circles());
		Plugin.difficultySecondFactor.Value = Plugin.DifficultySecondFactor.Distance;
		try
		{
			// There is one circle per spawn distance, eight here. They are the last eight
			// children, so the first distance's circle sits at childCount - 8 and its size is the
			// diameter, 2 × 700 = 1400.
			Assert.Equal(8, circles());
			Plugin.spawnDistance.Keys.First().Value = 700;
			Assert.Equal(new Vector2(1400, 1400), ((RectTransform)Minimap.instance.transform.GetChild(Minimap.instance.transform.childCount - 8)).sizeDelta);
			Plugin.displayDistanceFromSpawnCircles.Value = Toggle.Off;
			Assert.Equal(0, circles());
		}
		finally
		{
			Plugin.spawnDistance.Keys.First().Value = 500;
			Plugin.displayDistanceFromSpawnCircles.Value = Toggle.On;
			Plugin.difficultySecondFactor.Value = Plugin.DifficultySecondFactor.Fluid;
		}
	}
}
