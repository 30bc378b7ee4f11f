/*
 * Holds the plugin's shared configuration state as static fields: a ServerSync ConfigSync that the
 * synced values register with, ConfigEntry handles that start as null!, attribute objects that
 * group settings for the configuration manager, and default tables. Level chances are generated
 * rather than listed, with one table per difficulty built from a single step. Lookup dictionaries
 * tie bound entries to world levels, spawn distances, level-chance rows and affix or infusion
 * kinds. The YAML editor's instance fields hold the open window's text, and save pushes that text
 * into the active synced value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;

namespace CreatureLevelControl;

// The settings that Awake binds, the tables behind their defaults, and the state they feed.
public partial class CreatureLevelControl
{
	/// <summary>
	/// ServerSync shares the values registered with this instance; because MinimumRequiredVersion
	/// is set to ModVersion, peers must run at least this same version.
	/// </summary>
	public static readonly ConfigSync configSync = new("org.bepinex.plugins.creaturelevelcontrol") { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion };

	/// <summary>
	/// Every ConfigEntry field starts as null! and holds nothing until it is bound, so reading
	/// Value before binding throws a NullReferenceException.
	/// </summary>
	private static ConfigEntry<Toggle> serverConfigLocked = null!;
	public static ConfigEntry<Toggle> creatureConfigFileActive = null!;
	public static ConfigEntry<Toggle> itemConfigFileActive = null!;
	public static ConfigEntry<float> multiplayerHPfactor = null!;
	public static ConfigEntry<float> multiplayerDMGfactor = null!;
	public static ConfigEntry<int> minimumMultiplayerPlayerCount = null!;
	public static ConfigEntry<int> maximumMultiplayerPlayerCount = null!;
	public static ConfigEntry<int> additionalMultiplayerPlayerCount = null!;
	public static ConfigEntry<float> multiplayerScalingRange = null!;
	public static ConfigEntry<float> mouseOverNamePlateRange = null!;
	private static ConfigEntry<VisualLevelIndicator> visualLevelIndicator = null!;
	private static ConfigEntry<AllowedConsoleCommands> allowedConsoleCommands = null!;
	public static ConfigEntry<Toggle> detailedDamageLogging = null!;
	public static ConfigEntry<Difficulty> difficulty = null!;
	public static ConfigEntry<DifficultySecondFactor> difficultySecondFactor = null!;
	public static ConfigEntry<Toggle> displayDistanceFromSpawnCircles = null!;
	public static ConfigEntry<Toggle> creatureSpecialEffects = null!;
	private static ConfigEntry<VisualExtraEffectIndicator> visualExtraEffectIndicator = null!;
	public static ConfigEntry<Toggle> creatureInfusionEffects = null!;
	public static ConfigEntry<Toggle> creatureInfusionName = null!;
	public static ConfigEntry<float> creatureInfusionVisualEffects = null!;
	public static ConfigEntry<SpawnLevel> minimumLevel = null!;
	public static ConfigEntry<SpawnLevel> maximumLevel = null!;
	public static ConfigEntry<int> noStarCreatureChanceShift = null!;
	public static ConfigEntry<int> dungeonCreatureRespawnTime = null!;
	public static ConfigEntry<int> campCreatureRespawnTime = null!;
	public static ConfigEntry<int> enemyScaling = null!;
	public static ConfigEntry<Toggle> enemyScalingDungeon = null!;
	public static ConfigEntry<float> creatureBaseHealth = null!;
	public static ConfigEntry<float> creatureHealthGainPerStar = null!;
	public static ConfigEntry<float> creatureBaseDamage = null!;
	public static ConfigEntry<float> creatureDamageGainPerStar = null!;
	public static ConfigEntry<float> creatureMovementSpeed = null!;
	public static ConfigEntry<float> creatureAttackSpeed = null!;
	public static ConfigEntry<CreatureSectorWorldLevel> creatureSectorStartLevel = null!;
	public static ConfigEntry<int> creatureSectorResetTime = null!;
	public static ConfigEntry<string> creatureSectorLevelUp = null!;
	public static ConfigEntry<CreatureSectorAnnouncementScope> creatureSectorAnnouncementScope = null!;
	public static ConfigEntry<int> creatureSectorPingTime = null!;
	public static ConfigEntry<Toggle> displayCreatureSectorLevel = null!;
	public static ConfigEntry<LootSystem> lootSystem = null!;
	public static ConfigEntry<int> additionalLootChancePerLevelCreature = null!;
	public static ConfigEntry<int> additionalLootChancePerLevelBoss = null!;
	public static ConfigEntry<float> creatureLootMultiplier = null!;
	public static ConfigEntry<float> bossLootMultiplier = null!;
	public static ConfigEntry<Toggle> multipleTrophies = null!;
	public static ConfigEntry<Toggle> multipleBossTrophies = null!;
	public static ConfigEntry<float> lootMultiplierPassive = null!;
	public static ConfigEntry<int> dungeonRespawnTime = null!;
	public static ConfigEntry<Toggle> bossSpecialEffects = null!;
	public static ConfigEntry<Toggle> bossLevelUseCreatureLevel = null!;
	public static ConfigEntry<string> customBossLevelChances = null!;
	public static ConfigEntry<int> bossScaling = null!;
	public static ConfigEntry<float> bossHealthGainPerStar = null!;
	public static ConfigEntry<float> bossDamageGainPerStar = null!;
	public static ConfigEntry<string> infusionProbabilityModifiersByLevelString = null!;
	public static ConfigEntry<float> bossAffixPowerReflective = null!;
	public static ConfigEntry<float> bossAffixPowerShielded = null!;
	public static ConfigEntry<float> bossAffixPowerMending = null!;
	public static ConfigEntry<int> bossAffixPowerSummoner = null!;
	public static ConfigEntry<float> bossAffixPowerElementalist = null!;
	public static ConfigEntry<float> bossAffixPowerEnraged = null!;
	public static ConfigEntry<float> bossAffixPowerTwin = null!;
	public static ConfigEntry<float> bossAffixPowerSturdy = null!;

	// Shared by the settings that one other setting shows or hides.
	private static readonly ConfigurationManagerAttributes distanceLevelSettingAttributes = new();
	/// <summary>
	/// There is one instance per group, so a change made to it applies to every setting bound with
	/// that instance, and this is how a single setting can show or hide a whole group.
	/// </summary>
	private static readonly ConfigurationManagerAttributes creatureAffixSettingAttributes = new();
	private static readonly ConfigurationManagerAttributes creatureInfusionSettingAttributes = new();
	private static readonly ConfigurationManagerAttributes levelSpanSettingAttributes = new();
	private static readonly ConfigurationManagerAttributes creatureSectorSettingAttributes = new();
	private static readonly ConfigurationManagerAttributes lootSystemSettingAttributes = new();
	private static readonly ConfigurationManagerAttributes bossLevelSettingAttributes = new();
	private static readonly ConfigurationManagerAttributes worldLevelSettingAttributes = new();
	private static readonly ConfigurationManagerAttributes customLevelSettingAttributes = new();
	private static readonly ConfigurationManagerAttributes bossAffixSettingAttributes = new();

	/// <summary>
	/// The next order per group; it counts down from 0 as settings are bound.
	/// </summary>
	private static readonly Dictionary<string, int> _configOrderCount = new();

	public static List<string> configFilePaths = null!;
	public static Localization englishLocalization = null!;
	/// <summary>
	/// The lookup runs once, at type initialization, over the assemblies already loaded; if
	/// ConfigurationManager loads later, this field stays null.
	/// </summary>
	private static readonly Assembly? bepinexConfigManager = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "ConfigurationManager");

	private static GameObject infusionList = null!;
	private static AssetBundle asset = null!;
	/// <summary>
	/// infusionVisuals starts empty. infusionColors is a separate map that can be reassigned, so
	/// changing it never alters defaultInfusionColors.
	/// </summary>
	public static readonly Dictionary<CreatureInfusion, GameObject> infusionVisuals = new();
	public static Dictionary<CreatureInfusion, Color> infusionColors = new();
	/// <summary>
	/// All five colours share alpha 0.8; Chaos has no entry here even though it has an infusion
	/// chance below.
	/// </summary>
	public static readonly Dictionary<CreatureInfusion, Color> defaultInfusionColors = new()
	{
		{ CreatureInfusion.Fire, new Color(1f, 0.35f, 0f, 0.8f) },
		{ CreatureInfusion.Frost, new Color(0.4f, 0.8f, 1f, 0.8f) },
		{ CreatureInfusion.Poison, new Color(0.3f, 0.9f, 0.2f, 0.8f) },
		{ CreatureInfusion.Lightning, new Color(1f, 1f, 0.3f, 0.8f) },
		{ CreatureInfusion.Spirit, new Color(0.9f, 0.9f, 1f, 0.8f) },
	};

	internal static Dictionary<string, CreatureConfig> prefabConfig = new();
	internal static Dictionary<string, ItemConfig> itemConfig = new();
	public static CreatureConfig.ConfigFile? creatureConfigFile;
	public static ItemConfig.ConfigFile? itemConfigFile;
	/// <summary>
	/// Each synced value registers with configSync under its own name and starts as an empty list;
	/// save writes the flattened path/contents form into whichever one the editor has open.
	/// </summary>
	public static readonly CustomSyncedValue<List<string>> creatureConfigFileData = new(configSync, "creature config", new List<string>());
	public static readonly CustomSyncedValue<List<string>> itemConfigFileData = new(configSync, "item config", new List<string>());

	// World level i+1 starts at the i-th entry; world levels run from 0 to its length.
	public static readonly int[] defaultWorldLevelDays = { 5, 10, 20, 30, 45, 60, 80, 100 };
	/// <summary>
	/// Eight distances from 500 to 7500 in steps of 1000, the same length as defaultWorldLevelDays.
	/// </summary>
	public static readonly int[] defaultSpawnDistance = { 500, 1500, 2500, 3500, 4500, 5500, 6500, 7500 };

	/// <summary>
	/// One row per world level, each the chances for one through five stars; the step makes a
	/// difficulty harder.
	/// </summary>
	private static float[][] levelChances(float step) => Enumerable.Range(0, defaultWorldLevelDays.Length + 1).Select(w => new[] { step * (w + 1), step * w / 2, step * w / 4, step * w / 8, step * w / 16 }).ToArray();

	/// <summary>
	/// Uses step 3, so it starts out equal to Medium's table. Traced through levelChances, row 0 is
	/// {3, 0, 0, 0, 0} and row 2 is {9, 3, 1.5, 0.75, 0.375}; from two stars on, each chance is
	/// half the one before, and there are nine rows for world levels 0 to 8.
	/// </summary>
	public static readonly float[][] defaultCustomLevelChances = levelChances(3);
	/// <summary>
	/// Only Very_easy through Insane have rows, built with steps 1 to 6; for Custom or None the
	/// indexer throws KeyNotFoundException.
	/// </summary>
	public static readonly Dictionary<Difficulty, float[][]> levelConfig = new()
	{
		{ Difficulty.Very_easy, levelChances(1) },
		{ Difficulty.Easy, levelChances(2) },
		{ Difficulty.Medium, levelChances(3) },
		{ Difficulty.Hard, levelChances(4) },
		{ Difficulty.Very_hard, levelChances(5) },
		{ Difficulty.Insane, levelChances(6) },
	};

	/// <summary>
	/// The creature affix default lists only Armored, at 10.
	/// </summary>
	public static readonly Dictionary<CreatureExtraEffect, float> defaultCustomCreatureAffixChances = new() { { CreatureExtraEffect.Armored, 10f } };
	/// <summary>
	/// The elemental infusions default to 2 each, and Chaos defaults to 1.
	/// </summary>
	public static readonly Dictionary<CreatureInfusion, float> defaultCustomCreatureInfusionChances = new()
	{
		{ CreatureInfusion.Fire, 2f }, { CreatureInfusion.Frost, 2f }, { CreatureInfusion.Poison, 2f }, { CreatureInfusion.Lightning, 2f }, { CreatureInfusion.Spirit, 2f }, { CreatureInfusion.Chaos, 1f },
	};
	/// <summary>
	/// Six modifiers rising by 0.25 from 0, with the last two both at 1.
	/// </summary>
	public static readonly float[] defaultInfusionProbabilityModifiersByLevel = { 0f, 0.25f, 0.5f, 0.75f, 1f, 1f };
	/// <summary>
	/// Built by reflection over BossAffix: every member except None gets 10, so a newly added
	/// member receives that default without changes to this line.
	/// </summary>
	public static readonly Dictionary<BossAffix, float> defaultCustomBossAffixChances = Enum.GetValues(typeof(BossAffix)).Cast<BossAffix>().Where(a => a != BossAffix.None).ToDictionary(a => a, _ => 10f);

	/// <summary>
	/// Keyed by the bound entry, so the entry itself looks up its int; customLevelChances runs the
	/// other way, from an int to its entry.
	/// </summary>
	public static readonly Dictionary<ConfigEntry<int>, int> worldLevels = new();
	public static readonly Dictionary<ConfigEntry<int>, int> spawnDistance = new();
	public static readonly Dictionary<int, ConfigEntry<string>> customLevelChances = new();
	public static readonly Dictionary<CreatureExtraEffect, ConfigEntry<float>> customCreatureAffixChances = new();
	public static readonly Dictionary<CreatureInfusion, ConfigEntry<float>> customCreatureInfusionChances = new();
	public static readonly Dictionary<BossAffix, ConfigEntry<float>> customBossAffixChances = new();

	// The YAML editor's state; activeConfigFileData is null while the window is closed.
	private CustomSyncedValue<List<string>>? activeConfigFileData;
	private Func<ConfigFile> activeConfigFileDataInstantiator = null!;
	/// <summary>
	/// Keyed by file path, with the file's text as the value; save flattens it in enumeration
	/// order, so a single pair a.yml to x becomes the list a.yml, x.
	/// </summary>
	private Dictionary<string, string> currentYamlInput = new();
	private readonly Dictionary<string, bool> collapsed = new();
	private readonly Dictionary<string, Vector2> yamlTextareaScrollPosition = new();
	private bool hasErrors;

	/// <summary>
	/// Hands the edited files back as path/contents pairs, the form that ConfigLoader builds, so
	/// that the loader's ValueChanged handler parses, applies and writes them.
	/// </summary>
	private void save() => activeConfigFileData!.Value = currentYamlInput.SelectMany(kv => new[] { kv.Key, kv.Value }).ToList();
}
