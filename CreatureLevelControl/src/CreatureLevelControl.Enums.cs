/*
 * Declares the nested enums that type the plugin's choice settings, such as the level and effect
 * indicators, difficulty, loot system and creature sector options. Every member outside
 * ModifyDamage carries a Localized attribute that names that same member. Values follow
 * declaration order from 0 unless they are written out, and where they are written out they pin
 * the number each member stands for.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using LocalizationWrapper;
using UnityEngine;

namespace CreatureLevelControl;

public partial class CreatureLevelControl : BaseUnityPlugin
{
	private enum VisualExtraEffectIndicator
	{
		[Localized(VisualExtraEffectIndicator.Color)]
		Color = 0,
		[Localized(VisualExtraEffectIndicator.Text)]
		Text = 1,
		[Localized(VisualExtraEffectIndicator.Both)]
		Both = 2,
	}

	private enum VisualLevelIndicator
	{
		[Localized(VisualLevelIndicator.Off)]
		Off = 0,
		[Localized(VisualLevelIndicator.On)]
		On = 1,
		[Localized(VisualLevelIndicator.BossesOff)]
		BossesOff = 2,
		[Localized(VisualLevelIndicator.CreaturesOff)]
		CreaturesOff = 3,
	}

	private enum AllowedConsoleCommands
	{
		[Localized(AllowedConsoleCommands.CreatureCommands)]
		CreatureCommands = 0,
		[Localized(AllowedConsoleCommands.InformationCommands)]
		InformationCommands = 1,
		[Localized(AllowedConsoleCommands.None)]
		None = 2,
	}

	/// <summary>
	/// None is 0 and Five is 5, so the underlying value equals the number the name spells;
	/// minimumLevel and maximumLevel are typed with this enum.
	/// </summary>
	public enum SpawnLevel
	{
		[Localized(SpawnLevel.None)]
		None,
		[Localized(SpawnLevel.One)]
		One,
		[Localized(SpawnLevel.Two)]
		Two,
		[Localized(SpawnLevel.Three)]
		Three,
		[Localized(SpawnLevel.Four)]
		Four,
		[Localized(SpawnLevel.Five)]
		Five
	}

	/// <summary>
	/// The only enum here without Localized attributes; it mixes damage types such as Fire and
	/// Slash with weapon groups such as Bows and Swords, and All comes first at 0.
	/// </summary>
	public enum ModifyDamage
	{
		All,
		Fire,
		Frost,
		Poison,
		Lightning,
		Spirit,
		Elemental,
		Blunt,
		Slash,
		Pierce,
		Chop,
		Physical,
		Knives,
		Bows,
		Crossbows,
		ElementalMagic,
		BloodMagic,
		Swords,
		Spears,
		Pickaxes,
		Axes,
		Clubs,
		Polearms,
		Weapons,
		Unarmed
	}
	
	/// <summary>
	/// Custom is 0 and None is last; levelConfig has rows only for Very_easy through Insane, built
	/// with steps 1 to 6.
	/// </summary>
	public enum Difficulty 
	{ 
		[Localized(Difficulty.Custom)]
		Custom, 
		[Localized(Difficulty.Very_easy)]
		Very_easy,
		[Localized(Difficulty.Easy)]
		Easy,
		[Localized(Difficulty.Medium)]
		Medium, 
		[Localized(Difficulty.Hard)]
		Hard, 
		[Localized(Difficulty.Very_hard)]
		Very_hard, 
		[Localized(Difficulty.Insane)]
		Insane,
		[Localized(Difficulty.None)]
		None,
	}  

	public enum LootSystem
	{
		[Localized(LootSystem.Vanilla)]
		Vanilla,
		[Localized(LootSystem.Linear)]
		Linear,
		[Localized(LootSystem.CalculateChance)]
		CalculateChance,
		[Localized(LootSystem.CalculateAmount)]
		CalculateAmount,
	}

	public enum DifficultySecondFactor
	{
		[Localized(DifficultySecondFactor.None)]
		None,
		[Localized(DifficultySecondFactor.Age_of_world)]
		Age_of_world,
		[Localized(DifficultySecondFactor.Distance)]
		Distance,
		[Localized(DifficultySecondFactor.BossesKilled)]
		BossesKilled,
		[Localized(DifficultySecondFactor.Fluid)]
		Fluid,
	}

	/// <summary>
	/// Disabled is -1 so that None through Eight keep the values 0 to 8, matching the nine rows
	/// that levelChances builds from the eight-entry day table.
	/// </summary>
	public enum CreatureSectorWorldLevel
	{
		[Localized(CreatureSectorWorldLevel.Disabled)]
		Disabled = -1,
		[Localized(CreatureSectorWorldLevel.None)]
		None = 0,
		[Localized(CreatureSectorWorldLevel.One)]
		One = 1,
		[Localized(CreatureSectorWorldLevel.Two)]
		Two = 2,
		[Localized(CreatureSectorWorldLevel.Three)]
		Three = 3,
		[Localized(CreatureSectorWorldLevel.Four)]
		Four = 4,
		[Localized(CreatureSectorWorldLevel.Five)]
		Five = 5,
		[Localized(CreatureSectorWorldLevel.Six)]
		Six = 6,
		[Localized(CreatureSectorWorldLevel.Seven)]
		Seven = 7,
		[Localized(CreatureSectorWorldLevel.Eight)]
		Eight = 8
	} 

	public enum CreatureSectorAnnouncementScope
	{
		[Localized(CreatureSectorAnnouncementScope.Local)]
		Local,
		[Localized(CreatureSectorAnnouncementScope.Global)]
		Global,       
		[Localized(CreatureSectorAnnouncementScope.Off)]
		Off
	}
}
