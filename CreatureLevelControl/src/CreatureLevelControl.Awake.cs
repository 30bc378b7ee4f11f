/*
 * Sets up the plugin when Unity wakes it. It creates hidden infusion effect objects from an asset
 * bundle, prepares an English Localization instance, binds every configuration entry, and links
 * entries to handlers that hide or show related settings and refresh creatures already in the
 * scene. Harmony patches are applied last, after all entries exist. The static handlers further
 * down recompute infusion colours, resize creatures or reapply movement speed across all matching
 * scene objects. FixedUpdate advances Utils.serverTime by one physics step on each tick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using Object = UnityEngine.Object;
using UnityEngine;
using System.Globalization;
using BepInEx.Logging;

namespace CreatureLevelControl;

public partial class CreatureLevelControl : BaseUnityPlugin
{
    public void Awake()
    {
        // Two lookup directories: the folder holding this plugin's BepInEx config file and the
        // folder holding the plugin assembly itself.
        configFilePaths = new List<string>
        {
            Path.GetDirectoryName(Config.ConfigFilePath),
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
        };
        
        // Parent for the effect instances below. Deactivating it keeps every child inactive in the
        // hierarchy, so the instances act as templates rather than visible effects, and
        // DontDestroyOnLoad keeps them across scene loads.
        infusionList = new GameObject("CLLC Infusion List");
        infusionList.SetActive(false);
        DontDestroyOnLoad(infusionList);
        asset = Utils.GetAssetBundle("cllc_vfx");
        // Fills infusionVisuals for every key of defaultInfusionColors. calculateInfusionColors
        // indexes infusionVisuals by those same keys, so this loop must run before it.
        foreach (CreatureInfusion creatureInfusion in defaultInfusionColors.Keys)
        {
            infusionVisuals[creatureInfusion] = Instantiate(asset.LoadAsset<GameObject>("CLLC_Eff"), infusionList.transform);
        }

        // Chaos gets its own instance, with a ChaosInfusion component added that the other
        // infusions do not have.
        infusionVisuals[CreatureInfusion.Chaos] = Instantiate(asset.LoadAsset<GameObject>("CLLC_Eff"), infusionList.transform);
        infusionVisuals[CreatureInfusion.Chaos].AddComponent<ChaosInfusion>();

        LocalizationWrapper.LoadLanguage(Localization.instance.GetSelectedLanguage());
        englishLocalization = new Localization();
        // SetupLanguage is reached through reflection and run on a fresh instance with "English".
        // This leaves englishLocalization holding English text separately from the player's
        // selected language loaded above.
        AccessTools.DeclaredMethod(typeof(Localization), "SetupLanguage").Invoke(englishLocalization, new object[] { "English" });

        // Both values fall back to null when bepinexConfigManager is null or the type or component
        // cannot be found.
        Type? configManagerType = bepinexConfigManager?.GetType("ConfigurationManager.ConfigurationManager");
        object? configManager = configManagerType == null ? null : Chainloader.ManagerObject.GetComponent(configManagerType);

        serverConfigLocked = config("1 - General", "Lock Configuration", Toggle.On);
        // Registers the toggle with configSync, the ServerSync instance, as its locking entry.
        configSync.AddLockingConfigEntry(serverConfigLocked);

        creatureConfigFileActive = config("1 - General", "Use creature configuration yaml", Toggle.Off);
        // Assigns PrefabConfig its own value each time the yaml toggle changes, so the assignment
        // runs again with the new toggle state.
        creatureConfigFileActive.SettingChanged += (_, _) => PrefabConfig = PrefabConfig;
        
        itemConfigFileActive = config("1 - General", "Use item configuration yaml", Toggle.Off);
        // Turning the item yaml on or off reapplies item attributes from config to all items at
        // once.
        itemConfigFileActive.SettingChanged += (_, _) => ItemControl.UpdateAllItemAttributesFromConfig();

        // This entry's return value is not kept. Its attributes hide the name and the default
        // button and draw it with DrawYamlEditorButton instead.
        config("1 - General", "nexusID", 495, false,
            new ConfigurationManagerAttributes
            {
                HideSettingName = true, HideDefaultButton = true, CustomDrawer = DrawYamlEditorButton
            });
        multiplayerHPfactor = config("1 - General", "HP increase per player in multiplayer (percentage)", 40f, new AcceptableValueRange<float>(0f, 200f));
        multiplayerDMGfactor = config("1 - General", "DMG increase per player in multiplayer (percentage)", 4f, new AcceptableValueRange<float>(0f, 200f));
        minimumMultiplayerPlayerCount = config("1 - General", "Minimum player count for multiplayer scaling", 1, new AcceptableValueRange<int>(1, 25));
        maximumMultiplayerPlayerCount = config("1 - General", "Maximum player count for multiplayer scaling", 10, new AcceptableValueRange<int>(1, 25));
        additionalMultiplayerPlayerCount = config("1 - General", "Player count to be added to the actual player count for multiplayer scaling (0 is disabled)", 0, new AcceptableValueRange<int>(0, 25));
        multiplayerScalingRange = config("1 - General", "Multiplayer scaling per player range (0 is unlimited)", 200f, new AcceptableValueRange<float>(0f, 10000f));
        mouseOverNamePlateRange = config("1 - General", "Nameplate display on mouseover range", 50f, new AcceptableValueRange<float>(0f, 100f));
        // Pushes the new range straight to every EnemyHud in the scene, so a change takes effect
        // without reloading.
        mouseOverNamePlateRange.SettingChanged += (_, _)
            => FindObjectsOfType<EnemyHud>().ToList().ForEach(hud => hud.m_maxShowDistance = mouseOverNamePlateRange.Value);
        visualLevelIndicator = config("1 - General", "Visual indicators for level", VisualLevelIndicator.On);
        visualLevelIndicator.SettingChanged += (_, _) => ShowStar.ForceUpdate();
        allowedConsoleCommands = config("1 - General", "Console commands allowed to be used by users on a server", AllowedConsoleCommands.InformationCommands);
        detailedDamageLogging = config("1 - General", "Detailed damage log", Toggle.Off, false);

        difficulty = config("2 - Creatures", "Difficulty", Difficulty.Medium);
        difficultySecondFactor = config("2 - Creatures", "Second factor", DifficultySecondFactor.Fluid);
        // One of three handlers on this entry. Changing it redraws the distance circles; the
        // handlers at 125 and 143 also switch which settings group is visible.
        difficultySecondFactor.SettingChanged += DistanceFromSpawnOnSettingChanged;
        displayDistanceFromSpawnCircles = config("2 - Creatures", "Display circles on the map for distance from spawn option", Toggle.On, distanceLevelSettingAttributes);
        displayDistanceFromSpawnCircles.SettingChanged += DistanceFromSpawnOnSettingChanged;
        creatureSpecialEffects = config("2 - Creatures", "Creatures can spawn with special effects", Toggle.On);
        visualExtraEffectIndicator = config("2 - Creatures", "Visual indicator for special effects", VisualExtraEffectIndicator.Both, false, creatureAffixSettingAttributes);
        visualExtraEffectIndicator.SettingChanged += (_, _) => ShowStar.ForceUpdate();
        creatureInfusionEffects = config("2 - Creatures", "Creatures can spawn with elemental infusions", Toggle.On);
        creatureInfusionName = config("2 - Creatures", "Add the infusion to the creatures name", Toggle.On, creatureInfusionSettingAttributes);
        creatureInfusionVisualEffects = config("2 - Creatures", "Brightness for the elemental infusions visual indicator (percentage)", 100f, new AcceptableValueRange<float>(0f, 200f), creatureInfusionSettingAttributes);
        minimumLevel = config("2 - Creatures", "Minimum stars", SpawnLevel.None, levelSpanSettingAttributes);
        maximumLevel = config("2 - Creatures", "Maximum stars", SpawnLevel.Five, levelSpanSettingAttributes);
        noStarCreatureChanceShift = config("2 - Creatures", "Shift level up chance for no star vanilla creatures", 2);
        dungeonCreatureRespawnTime = config("2 - Creatures", "Time until creatures in dungeons respawn in minutes (0 means disabled, 30 is one ingame day)", 30);
        campCreatureRespawnTime = config("2 - Creatures", "Time until creatures in camps respawn in minutes (0 means disabled, 30 is one ingame day)", 30);
        enemyScaling = config("2 - Creatures", "Creature size increase per star (percentage)", 10, new AcceptableValueRange<int>(0, 40));
        enemyScalingDungeon = config("2 - Creatures", "Increase creature size even in dungeons (where they might get stuck)", Toggle.Off);
        creatureBaseHealth = config("2 - Creatures", "Base health for creatures (percentage)", 100f, new AcceptableValueRange<float>(1f, 500f));
        creatureHealthGainPerStar = config("2 - Creatures", "Health gained per star for creatures (percentage)", 100f, new AcceptableValueRange<float>(1f, 500f));
        creatureBaseDamage = config("2 - Creatures", "Base damage for creatures (percentage)", 100f, new AcceptableValueRange<float>(1f, 500f));
        creatureDamageGainPerStar = config("2 - Creatures", "Damage gained per star for creatures (percentage)", 50f, new AcceptableValueRange<float>(1f, 500f));
        creatureMovementSpeed = config("2 - Creatures", "Base movement speed for creatures (percentage)", 100f, new AcceptableValueRange<float>(1f, 300f));
        creatureAttackSpeed = config("2 - Creatures", "Base attack speed for creatures (percentage)", 100f, new AcceptableValueRange<float>(1f, 500f));
        creatureSectorStartLevel = config("2 - Creatures", "World level required to enable creature sectors", CreatureSectorWorldLevel.Disabled);
        // Uses the shared creatureSectorSettingAttributes, so these sector settings are shown or
        // hidden together by the rule at 130.
        creatureSectorResetTime = config("2 - Creatures", "Time until each creature sector is reset (0 is no reset)", 60, creatureSectorSettingAttributes);
        // Stored as one comma-separated string, not as separate numeric entries.
        creatureSectorLevelUp = config<string>("2 - Creatures", "Kills required in a sector for each bonus level", "20, 50, 100", creatureSectorSettingAttributes);
        creatureSectorAnnouncementScope = config("2 - Creatures", "Sets the scope for creature sector level up announcements", CreatureSectorAnnouncementScope.Local, creatureSectorSettingAttributes);
        creatureSectorPingTime = config("2 - Creatures", "Duration of the map ping for creature sector level ups in seconds (0 is disabled)", 0, creatureSectorSettingAttributes);
        displayCreatureSectorLevel = config("2 - Creatures", "Displays the current creature sector level on the minimap", Toggle.Off, creatureSectorSettingAttributes);

        lootSystem = config("3 - Loot", "Loot system to be used", LootSystem.CalculateChance);
        additionalLootChancePerLevelCreature = config("3 - Loot", "Chance for additional loot per star for creatures", 50, new AcceptableValueRange<int>(0, 100), lootSystemSettingAttributes);
        additionalLootChancePerLevelBoss = config("3 - Loot", "Chance for additional loot per star for bosses", 50, new AcceptableValueRange<int>(0, 100), lootSystemSettingAttributes);
        creatureLootMultiplier = config("3 - Loot", "Multiplier for dropped creature items", 1f, new AcceptableValueRange<float>(0, 5), lootSystemSettingAttributes);
        bossLootMultiplier = config("3 - Loot", "Multiplier for dropped boss items", 1f, new AcceptableValueRange<float>(0, 5), lootSystemSettingAttributes);
        multipleTrophies = config("3 - Loot", "Creatures can drop multiple trophies", Toggle.Off);
        multipleBossTrophies = config("3 - Loot", "Bosses can drop multiple trophies", Toggle.Off);
        lootMultiplierPassive = config("3 - Loot", "Drop multiplier for passive creatures (like Seagulls and Crows)", 1f, new AcceptableValueRange<float>(1, 5));
        dungeonRespawnTime = config("3 - Loot", "Time until items in dungeons respawn in minutes (0 means disabled, 30 is one ingame day)", 150);

        bossSpecialEffects = config("4 - Bosses", "Bosses can spawn with special effects", Toggle.Off);
        bossLevelUseCreatureLevel = config("4 - Bosses", "Use creature level chances for bosses", Toggle.Off);
        // A comma-separated list of nine percentages, kept as a single string entry.
        customBossLevelChances = config<string>("4 - Bosses", "Star chances for bosses (percentages)", "0, 0, 0, 0, 0, 0, 0, 0, 0", bossLevelSettingAttributes);
        bossScaling = config("4 - Bosses", "Boss size increase per star (percentage)", 5, new AcceptableValueRange<int>(0, 40));
        bossHealthGainPerStar = config("4 - Bosses", "Health gained per star for bosses (percentage)", 25f, new AcceptableValueRange<float>(1, 500f));
        bossDamageGainPerStar = config("4 - Bosses", "Damage gained per star for bosses (percentage)", 10f, new AcceptableValueRange<float>(1, 500f));

        // Each attribute object is shared by a whole group of entries. Setting Browsable once from
        // the current value and again on every change shows or hides that whole group in the
        // configuration manager as the controlling option changes.
        worldLevelSettingAttributes.Browsable = difficultySecondFactor.Value == DifficultySecondFactor.Age_of_world;
        difficultySecondFactor.SettingChanged += (_, _) => worldLevelSettingAttributes.Browsable = difficultySecondFactor.Value == DifficultySecondFactor.Age_of_world;

        lootSystemSettingAttributes.Browsable = lootSystem.Value != LootSystem.Vanilla;
        lootSystem.SettingChanged += (_, _) => lootSystemSettingAttributes.Browsable = lootSystem.Value != LootSystem.Vanilla;

        creatureSectorSettingAttributes.Browsable = creatureSectorStartLevel.Value != CreatureSectorWorldLevel.Disabled;
        creatureSectorStartLevel.SettingChanged += (_, _) => creatureSectorSettingAttributes.Browsable = creatureSectorStartLevel.Value != CreatureSectorWorldLevel.Disabled;

        bossLevelSettingAttributes.Browsable = bossLevelUseCreatureLevel.Value == Toggle.Off;
        bossLevelUseCreatureLevel.SettingChanged += (_, _) => bossLevelSettingAttributes.Browsable = bossLevelUseCreatureLevel.Value == Toggle.Off;

        // Runs from 1 to defaultWorldLevelDays.Length. The name template carries a {level}
        // placeholder with the loop number passed beside it, while worldLevels stores the
        // zero-based index. With three default days, for example, entries 1, 2 and 3 map to 0, 1
        // and 2.
        for (int i = 1; i <= defaultWorldLevelDays.Length; ++i)
        {
            ConfigEntry<int> entry = config("5 - Age of world", "World level {level} start (days)", i.ToString(), defaultWorldLevelDays[i - 1], worldLevelSettingAttributes);
            worldLevels.Add(entry, i - 1);
        }

        distanceLevelSettingAttributes.Browsable = difficultySecondFactor.Value == DifficultySecondFactor.Distance;
        difficultySecondFactor.SettingChanged += (_, _) => distanceLevelSettingAttributes.Browsable = difficultySecondFactor.Value == DifficultySecondFactor.Distance;
        // Bounded by defaultWorldLevelDays.Length but reads defaultSpawnDistance by the same
        // index. Each entry also redraws the minimap circles when it changes.
        for (int i = 1; i <= defaultWorldLevelDays.Length; ++i)
        {
            ConfigEntry<int> entry = config("5 - Distance from Spawn", "Distance from spawn for level {level} start", i.ToString(), defaultSpawnDistance[i - 1], new AcceptableValueRange<int>(0, 25000), distanceLevelSettingAttributes);
            spawnDistance.Add(entry, i - 1);
            entry.SettingChanged += DistanceFromSpawnOnSettingChanged;
        }

        // Setting both flags here and again in the handler keeps the level span and custom chance
        // groups in step with the current difficulty, both at startup and later.
        levelSpanSettingAttributes.Browsable = difficulty.Value != Difficulty.None;
        customLevelSettingAttributes.Browsable = difficulty.Value == Difficulty.Custom;
        difficulty.SettingChanged += (_, _) =>
        {
            levelSpanSettingAttributes.Browsable = difficulty.Value != Difficulty.None;
            customLevelSettingAttributes.Browsable = difficulty.Value == Difficulty.Custom;
        };

        // Unlike the two loops above, this one starts at 0, so the dictionary keys and the numbers
        // passed with the names both begin at zero.
        for (int i = 0; i < defaultCustomLevelChances.Length; ++i)
        {
            // Each row of default chances becomes one string. InvariantCulture keeps '.' as the
            // decimal mark, so a locale that uses ',' for decimals cannot clash with the ", "
            // separator.
            ConfigEntry<string> entry = config("5 - Custom level chances", "Chances for stars at world level {level} (percent)", i.ToString(), string.Join(", ", defaultCustomLevelChances[i].Select(f => f.ToString(CultureInfo.InvariantCulture))), customLevelSettingAttributes);
            customLevelChances.Add(i, entry);
        }

        // Boss scaling, creature scaling and the dungeon toggle all use one handler, which resizes
        // every EnemyLevelData in the scene.
        bossScaling.SettingChanged += enemyScaling_SettingChanged;
        enemyScaling.SettingChanged += enemyScaling_SettingChanged;
        enemyScalingDungeon.SettingChanged += enemyScaling_SettingChanged;

        creatureInfusionVisualEffects.SettingChanged += infusionVisualEffects_SettingChanged;
        // Must follow the binding of creatureInfusionVisualEffects at 86 and the filling of
        // infusionVisuals at 33, because it reads both.
        calculateInfusionColors();

        creatureMovementSpeed.SettingChanged += creatureMovementSpeed_SettingChanged;

        // One float entry per affix in defaultCustomCreatureAffixChances, keyed by the enum value.
        // The enum description gives the per-effect name argument.
        foreach (KeyValuePair<CreatureExtraEffect, float> kv in defaultCustomCreatureAffixChances)
        {
            string key = Utils.GetEnumDescription(kv.Key);
            // The doubled braces in the interpolated string produce a literal {effect} in the
            // name, not an interpolation.
            ConfigEntry<float> entry = config("6 - Creature Affix chances", $"Chance for {{effect}} effect to spawn (percentage)", key, kv.Value, new AcceptableValueRange<float>(0f, 100f), creatureAffixSettingAttributes);
            customCreatureAffixChances.Add(kv.Key, entry);
        }

        creatureAffixSettingAttributes.Browsable = creatureSpecialEffects.Value == Toggle.On;
        creatureSpecialEffects.SettingChanged += (_, _) => creatureAffixSettingAttributes.Browsable = creatureSpecialEffects.Value == Toggle.On;

        foreach (KeyValuePair<CreatureInfusion, float> kv in defaultCustomCreatureInfusionChances)
        {
            string key = Utils.GetEnumDescription(kv.Key);
            // Here too, {{infusionDescription}} leaves a literal placeholder, and the enum
            // description is passed with it.
            ConfigEntry<float> entry = config("6 - Creature Infusion chances", $"Chance for {{infusionDescription}} infusion to spawn (percentage)", key, kv.Value, new AcceptableValueRange<float>(0f, 100f), creatureInfusionSettingAttributes);
            customCreatureInfusionChances.Add(kv.Key, entry);
        }

        creatureInfusionSettingAttributes.Browsable = creatureInfusionEffects.Value == Toggle.On;
        creatureInfusionEffects.SettingChanged += (_, _) => creatureInfusionSettingAttributes.Browsable = creatureInfusionEffects.Value == Toggle.On;

        // The per-star multipliers are joined with InvariantCulture, for the same reason as the
        // custom level chances at 161.
        infusionProbabilityModifiersByLevelString = config<string>("6 - Creature Infusion chances", $"Multiplier for infusion chances per star", string.Join(", ", defaultInfusionProbabilityModifiersByLevel.Select(f => f.ToString(CultureInfo.InvariantCulture))), creatureInfusionSettingAttributes);

        foreach (KeyValuePair<BossAffix, float> kv in defaultCustomBossAffixChances)
        {
            string key = Utils.GetEnumDescription(kv.Key);
            ConfigEntry<float> entry = config("7 - Boss Affix chances", $"Chance for {{affix}} affix to spawn (percentage)", key, kv.Value, new AcceptableValueRange<float>(0f, 100f), bossAffixSettingAttributes);
            customBossAffixChances.Add(kv.Key, entry);
        }

        // Every boss affix power entry shares bossAffixSettingAttributes, so the whole group is
        // visible only while boss special effects are on, as set at 212.
        bossAffixPowerReflective = config("8 - Boss Affix power", "Reflective base damage", 1f, new AcceptableValueRange<float>(0.01f, 10f), bossAffixSettingAttributes);
        bossAffixPowerShielded = config("8 - Boss Affix power", "Shielded damage reduction (percentage)", 50f, new AcceptableValueRange<float>(1f, 100f), bossAffixSettingAttributes);
        bossAffixPowerMending = config("8 - Boss Affix power", "Mending healing factor", 1f, new AcceptableValueRange<float>(0.01f, 10f), bossAffixSettingAttributes);
        bossAffixPowerSummoner = config("8 - Boss Affix power", "Number of summons for Summoners", 3, new AcceptableValueRange<int>(1, 10), bossAffixSettingAttributes);
        bossAffixPowerElementalist = config("8 - Boss Affix power", "Elementalist damage increase (percentage)", 20f, new AcceptableValueRange<float>(1f, 200f), bossAffixSettingAttributes);
        bossAffixPowerEnraged = config("8 - Boss Affix power", "Enraged damage increase (percentage)", 20f, new AcceptableValueRange<float>(1f, 200f), bossAffixSettingAttributes);
        bossAffixPowerTwin = config("8 - Boss Affix power", "Twin damage and health (percentage)", 75f, new AcceptableValueRange<float>(25f, 200f), bossAffixSettingAttributes);
        bossAffixPowerSturdy = config("8 - Boss Affix power", "Sturdy damage taken reduction (percentage)", 25f, new AcceptableValueRange<float>(1f, 200f), bossAffixSettingAttributes);

        bossAffixSettingAttributes.Browsable = bossSpecialEffects.Value == Toggle.On;
        bossSpecialEffects.SettingChanged += (_, _) => bossAffixSettingAttributes.Browsable = bossSpecialEffects.Value == Toggle.On;

        // Patches are applied last, once every configuration entry above has been bound.
        new Harmony("org.bepinex.plugins.creaturelevelcontrol").PatchAll(Assembly.GetExecutingAssembly());
    }

    /// <summary>
    /// Shared by the second factor option, the circle display toggle and each distance entry.
    /// </summary>
    private void DistanceFromSpawnOnSettingChanged(object sender, EventArgs e)
    {
        // Unity's bool check treats a missing or destroyed minimap as false, so a change made when
        // no minimap exists is skipped.
        if (Minimap.instance)
        {
            WorldLevelMinimapCircles.RedrawDistanceCircles(Minimap.instance);
        }
    }

    /// <summary>
    /// Rebuilds infusionColors as a new dictionary from the defaults, with alpha scaled by the
    /// brightness percentage, then applies each colour to its template in infusionVisuals.
    /// </summary>
    private static void calculateInfusionColors()
    {
        infusionColors = defaultInfusionColors.ToDictionary(kv => kv.Key, kv =>
            {
                Color c = kv.Value;
                // Alpha becomes the default alpha times brightness over 100. A default alpha of
                // 0.5 at 200 percent gives 1.0, and at 50 percent gives 0.25. The float multiply
                // happens before the divide.
                c.a = kv.Value.a * creatureInfusionVisualEffects.Value / 100;
                return c;
            }
        );
        foreach (KeyValuePair<CreatureInfusion, Color> kv in infusionColors)
        {
            // Safe to index here because infusionColors has exactly the keys of
            // defaultInfusionColors, and Awake created an infusionVisuals entry for each of them.
            SetInfusionColors(infusionVisuals[kv.Key], kv.Value);
        }
    }

    /// <summary>
    /// Recolours the templates first, then updates creatures already in the scene, whose effect
    /// copies the template recolour does not reach.
    /// </summary>
    private static void infusionVisualEffects_SettingChanged(object sender, EventArgs e)
    {
        calculateInfusionColors();
        foreach (Character creature in FindObjectsOfType<Character>())
        {
            CreatureInfusion creatureInfusion = API.GetInfusionCreature(creature);
            // None and Chaos are skipped before the lookup in infusionColors.
            if (creatureInfusion is CreatureInfusion.None or CreatureInfusion.Chaos) continue;
            // Only creatures that have a child named "infusion flames" are recoloured. Others are
            // left as they are.
            if (creature.transform.Find("infusion flames") is { } visual)
            {
                SetInfusionColors(visual.gameObject, infusionColors[creatureInfusion]);
            }
        }
    }

    /// <summary>
    /// Recomputes the size of every levelled creature in the scene from the current scaling
    /// settings.
    /// </summary>
    private static void enemyScaling_SettingChanged(object sender, EventArgs e)
    {
        foreach (EnemyLevelData data in FindObjectsOfType<EnemyLevelData>())
        {
            PatchSize(data);
        }
    }

    /// <summary>
    /// Goes through objects carrying OriginalCharacterData and reapplies persisted attributes, so
    /// the new base movement speed reaches creatures that are already spawned.
    /// </summary>
    private static void creatureMovementSpeed_SettingChanged(object sender, EventArgs e)
    {
        foreach (OriginalCharacterData data in FindObjectsOfType<OriginalCharacterData>())
        {
            // Assumes every OriginalCharacterData sits on an object that also has a Character
            // component. Otherwise character is null and IsBoss throws.
            Character character = data.GetComponent<Character>();
            // Bosses are skipped, since this setting applies to regular creatures only.
            if (!character.IsBoss())
            {
                SetPersistedCharacterAttributes(character);
            }
        }
    }
    
    private void FixedUpdate()
    {
        // Turns one fixed timestep into ticks, with 10,000,000 ticks per second. At 0.02 seconds
        // that is 200,000 ticks, added once per physics step. The cast to long drops any fraction
        // of a tick.
        Utils.serverTime += new TimeSpan((long)(Time.fixedDeltaTime * TimeSpan.TicksPerSecond));
    }
}
