/*
 * Checks effects on spawned creatures: boss affixes and the twin copy, extra effects, infusions
 * with their flames, and speed, size and YAML health reaching creatures already alive when a
 * setting changes. Each test spawns its creatures, changes shared plug-in settings, and in finally
 * restores those settings and destroys the creatures.
 */
using CreatureLevelControl;
using UnityEngine;
using Xunit;
using Plugin = CreatureLevelControl.CreatureLevelControl;

namespace Tests;

public class LiveCreatureTests
{
	public LiveCreatureTests() => TestGame.Start();

	/// <summary>
	/// Reads the start colour of the particle system on the creature's infusion flames child; it
	/// throws if that child is absent.
	/// </summary>
	private static Color flames(Character creature) => creature.transform.Find("infusion flames").GetComponent<ParticleSystem>().main.startColor;

	[Fact]
	public void TwinDoublesTheBossAndLeavingTwinRemovesTheCopy()
	{
		Plugin.bossSpecialEffects.Value = Toggle.On;
		Character boss = TestGame.Spawn("Eikthyr", new Vector3(100, 0, 100));
		try
		{
			Assert.Equal(500f, boss.GetMaxHealth());
			API.SetAffixBoss(boss, BossAffix.Twin);
			Character twin = API.GetTwinBoss(boss);
			Assert.True(twin && twin != boss);
			Assert.Equal(BossAffix.Twin, API.GetAffixBoss(twin));
			// Twin splits the boss's 500 health into 375 for each of the two, three quarters
			// apiece.
			Assert.Equal(375f, boss.GetMaxHealth());
			Assert.Equal(375f, twin.GetMaxHealth());

			API.SetAffixBoss(boss, BossAffix.None);
			// Removing Twin destroys the copy, so it now reads as false, and the boss gets back
			// its 500.
			Assert.False(twin);
			Assert.Null(API.GetTwinBoss(boss));
			Assert.Equal(500f, boss.GetMaxHealth());

			API.SetAffixBoss(boss, BossAffix.Summoner);
			Assert.Equal(BossAffix.Summoner, API.GetAffixBoss(boss));
			Character troll = TestGame.Spawn("Troll", new Vector3(100, 0, 100));
			API.SetAffixBoss(troll, BossAffix.Summoner);
			// Summoner is kept on the boss but does not take on a Troll, which stays at None.
			Assert.Equal(BossAffix.None, API.GetAffixBoss(troll));
			ZNetScene.instance.Destroy(troll.gameObject);
		}
		finally
		{
			Plugin.bossSpecialEffects.Value = Toggle.Off;
			ZNetScene.instance.Destroy(boss.gameObject);
		}
	}

	[Fact]
	public void EffectsAreStoredRolledAndArmoredIsWithheldFromHealthyCreatures()
	{
		Character boar = TestGame.Spawn("Boar", new Vector3(30, 0, 0));
		Character neck = TestGame.Spawn("Neck", new Vector3(30, 0, 0), 2);
		Character greydwarf = TestGame.Spawn("Greydwarf", new Vector3(30, 0, 0), 2);
		try
		{
			Assert.False(API.HasExtraEffectCreature(boar));
			API.SetExtraEffectCreature(boar, CreatureExtraEffect.Armored);
			Assert.True(API.HasExtraEffectCreature(boar));
			// The effect is stored on the starless boar but reported as None until SetLevel(2)
			// gives it a star.
			Assert.Equal(CreatureExtraEffect.None, API.GetExtraEffectCreature(boar));
			boar.SetLevel(2);
			Assert.Equal(CreatureExtraEffect.Armored, API.GetExtraEffectCreature(boar));

			Plugin.customCreatureAffixChances[CreatureExtraEffect.Armored].Value = 100f;
			API.SetExtraEffectCreature(neck);
			API.SetExtraEffectCreature(greydwarf);
			// At 100% chance the level 2 Neck rolls Armored, while the Greydwarf holds an effect
			// that still reads as None.
			Assert.Equal(CreatureExtraEffect.Armored, API.GetExtraEffectCreature(neck));
			Assert.True(API.HasExtraEffectCreature(greydwarf));
			Assert.Equal(CreatureExtraEffect.None, API.GetExtraEffectCreature(greydwarf));
		}
		finally
		{
			Plugin.customCreatureAffixChances[CreatureExtraEffect.Armored].Value = 10f;
			ZNetScene.instance.Destroy(boar.gameObject);
			ZNetScene.instance.Destroy(neck.gameObject);
			ZNetScene.instance.Destroy(greydwarf.gameObject);
		}
	}

	[Fact]
	public void InfusionsAreStoredRolledPerStarAndCarryColouredFlames()
	{
		Character boar = TestGame.Spawn("Boar", new Vector3(30, 0, 0));
		try
		{
			API.SetInfusionCreature(boar, CreatureInfusion.Fire);
			Assert.Equal(CreatureInfusion.Fire, API.GetInfusionCreature(boar));
			Assert.True(boar.GetComponent<OriginalCharacterData>().immutableExtra);
			Assert.Equal(Plugin.defaultInfusionColors[CreatureInfusion.Fire], flames(boar));
			Plugin.creatureInfusionVisualEffects.Value = 50f;
			Assert.Equal(0.4f, flames(boar).a, 3);

			foreach (var chance in Plugin.customCreatureInfusionChances.Values) chance.Value = 0f;
			Plugin.customCreatureInfusionChances[CreatureInfusion.Chaos].Value = 100f;
			// Only Chaos can roll. With modifiers 0, 1 the level 1 boar rolls no infusion and
			// loses its flames child, and at level 2 it rolls Chaos.
			Plugin.infusionProbabilityModifiersByLevelString.Value = "0, 1";
			API.SetInfusionCreature(boar);
			Assert.Equal(CreatureInfusion.None, API.GetInfusionCreature(boar));
			Assert.Null(boar.transform.Find("infusion flames"));
			boar.SetLevel(2);
			API.SetInfusionCreature(boar);
			Assert.Equal(CreatureInfusion.Chaos, API.GetInfusionCreature(boar));
			Assert.NotNull(boar.transform.Find("infusion flames").GetComponent<ChaosInfusion>());
		}
		finally
		{
			foreach (var kv in Plugin.defaultCustomCreatureInfusionChances) Plugin.customCreatureInfusionChances[kv.Key].Value = kv.Value;
			Plugin.infusionProbabilityModifiersByLevelString.Value = (string)Plugin.infusionProbabilityModifiersByLevelString.DefaultValue;
			Plugin.creatureInfusionVisualEffects.Value = 100f;
			ZNetScene.instance.Destroy(boar.gameObject);
		}
	}

	[Fact]
	public void SpeedSizeAndYamlSettingsReachEveryLiveCreature()
	{
		Character boar = TestGame.Spawn("Boar", new Vector3(30, 0, 0), 3);
		Character boss = TestGame.Spawn("Eikthyr", new Vector3(30, 0, 0), 3);
		Character dungeonBoar = TestGame.Spawn("Boar", new Vector3(30, 5000, 0), 3);
		var previous = Plugin.PrefabConfig;
		try
		{
			Assert.Equal(30f, boar.GetMaxHealth());
			Plugin.creatureMovementSpeed.Value = 150f;
			// A speed of 150% reaches the live boar, while the boss keeps its speed of 2.
			Assert.Equal(3f, boar.m_speed);
			Assert.Equal(2f, boss.m_speed);

			Plugin.enemyScaling.Value = 20;
			// Scale grows 20% per star, so a level 3 boar with two stars gets 1 + 2 × 0.2 = 1.4.
			// The boss gets 1.1, and the dungeon boar, spawned at height 5000, stays at 1 until
			// dungeon scaling is on.
			Assert.Equal(1.4f, boar.transform.localScale.x, 3);
			Assert.Equal(1.1f, boss.transform.localScale.x, 3);
			Assert.Equal(1f, dungeonBoar.transform.localScale.x, 3);
			Plugin.enemyScalingDungeon.Value = Toggle.On;
			Assert.Equal(1.4f, dungeonBoar.transform.localScale.x, 3);

			Plugin.PrefabConfig = CreatureRulesTests.Parse("boar:\n  health: 50\n  health per star: 0\n  size: 5\n").Process();
			// The YAML takes no effect until the creature file is active; then its health and size
			// replace the settings, and size 5 gives 1 + 2 × 0.05 = 1.1.
			Assert.Equal(30f, boar.GetMaxHealth());
			Plugin.creatureConfigFileActive.Value = Toggle.On;
			Assert.Equal(5f, boar.GetMaxHealth());
			Assert.Equal(2f, boss.m_speed);
			Assert.Equal(1.1f, boar.transform.localScale.x, 3);
		}
		finally
		{
			Plugin.creatureConfigFileActive.Value = Toggle.Off;
			Plugin.PrefabConfig = previous;
			Plugin.creatureMovementSpeed.Value = 100f;
			Plugin.enemyScaling.Value = 10;
			Plugin.enemyScalingDungeon.Value = Toggle.Off;
			ZNetScene.instance.Destroy(boar.gameObject);
			ZNetScene.instance.Destroy(boss.gameObject);
			ZNetScene.instance.Destroy(dungeonBoar.gameObject);
		}
	}
}
