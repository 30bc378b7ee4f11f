/*
 * Provides the public entry points for reading the mod's config toggles, working out the current
 * world level, building star-level probability tables, and reading or writing the effect, infusion
 * and boss-affix values that live on a character's networked ZDO. GetWorldLevel feeds
 * LevelProbabilities, and LevelRand turns that table into one star level through
 * Utils.LevelFromProbabilities. Creature effects and boss affixes share the ZDO key "CL&LC
 * effect", infusions use "CL&LC infusion", and a twin boss is found through "CL&LC twin boss".
 * Each setter writes the ZDO first and then removes the character from ShowStar.NeedsUpdate.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using JetBrains.Annotations;
using UnityEngine;

namespace CreatureLevelControl
{

  [PublicAPI]
  public static class API
  {
    /// <summary>
    /// A simple method to check if Creature Level Control and Loot Control is enabled
    /// </summary>
    public static bool IsEnabled() => true;
    
    /// <summary>Returns the infusion status from the config settings</summary>
    public static bool IsInfusionEnabled() => CreatureLevelControl.creatureInfusionEffects.GetToggle();

    /// <summary>Returns the special effects creature status from the config settings</summary>
    public static bool IsExtraEffectEnabled() => CreatureLevelControl.creatureSpecialEffects.GetToggle();

    /// <summary>Returns the affix boss status from the config settings</summary>
    public static bool IsAffixEnabled() => CreatureLevelControl.bossSpecialEffects.GetToggle();

    /// <summary>The method determines the world level depending on the PVX and state of the world</summary>
    public static int GetWorldLevel()
    {
      // Before the zone system and game exist there is no world to measure, so the level is 0.
      if (!ZoneSystem.instance || !Game.instance)
        return 0;

      // The keys are listed in progression order, and Fluid mode depends on that: the index of the
      // last defeated boss is compared with a biome index.
      string[] bosses =
        {"eikthyr", "gdking", "bonemass", "dragon", "goblinking", "queen", "fader", "frozenking"};
      // If no threshold matches in Distance or Age_of_world mode, this count is the result.
      int worldLevel = CreatureLevelControl.worldLevels.Count;
      if (CreatureLevelControl.difficultySecondFactor.Value == CreatureLevelControl.DifficultySecondFactor.Distance)
      {
        // The distance is measured from the start location's icon position. A missing local player
        // counts as standing at the origin.
        ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out Vector3 startPoint);
        Vector3 distVector = (Player.m_localPlayer?.transform.localPosition ?? new Vector3()) - startPoint;
        // Only the horizontal x/z distance counts, so height does not change the level.
        float dist = Mathf.Sqrt(Mathf.Pow(distVector.x, 2) + Mathf.Pow(distVector.z, 2));
        // Thresholds are checked in the dictionary's enumeration order, and the first one above
        // the distance decides the level.
        foreach (ConfigEntry<int> spawn_distance in CreatureLevelControl.spawnDistance.Keys)
        {
          if (dist < spawn_distance.Value)
          {
            worldLevel = CreatureLevelControl.spawnDistance[spawn_distance];
            break;
          }
        }
      }
      else if (CreatureLevelControl.difficultySecondFactor.Value ==
               CreatureLevelControl.DifficultySecondFactor.Age_of_world)
      {
        // The world's age in days is matched against thresholds the same way the distance is
        // matched above.
        int worldAge = EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
        foreach (ConfigEntry<int> world_level in CreatureLevelControl.worldLevels.Keys)
        {
          if (worldAge < world_level.Value)
          {
            worldLevel = CreatureLevelControl.worldLevels[world_level];
            break;
          }
        }
      }
      else if (CreatureLevelControl.difficultySecondFactor.Value ==
               CreatureLevelControl.DifficultySecondFactor.BossesKilled)
        worldLevel = bosses.Count(boss => ZoneSystem.instance.GetGlobalKey("defeated_" + boss));
      else if (CreatureLevelControl.difficultySecondFactor.Value ==
               CreatureLevelControl.DifficultySecondFactor.Fluid)
      {
        // Fluid mode is judged per player, so without a local player it falls back to 0.
        Player player = Player.m_localPlayer;
        if (player == null)
          return 0;

        // A biome not listed here, such as one for open ocean, counts as index 3.
        int playerStartLevel = Heightmap.FindBiome(player.transform.position) switch
        {
          Heightmap.Biome.Meadows => 0,
          Heightmap.Biome.BlackForest => 1,
          Heightmap.Biome.Swamp => 2,
          Heightmap.Biome.Mountain => 3,
          Heightmap.Biome.Plains => 4,
          Heightmap.Biome.Mistlands => 5,
          Heightmap.Biome.AshLands => 6,
          Heightmap.Biome.DeepNorth => 7,
          _ => 3
        };
        // This is the position of the latest boss in the list that this player has a unique kill
        // key for, not a count of kills.
        int lastBossDefeatedIndex = Array.FindLastIndex(bosses, boss => player.HaveUniqueKey("defeated_" + boss));
        // Examples: in Meadows with no kills the result is 0. In Plains (4) with Bonemass (index
        // 2) last, 2+1 < 4 gives 3. In Swamp (2) with gdking (1) last, min(1-2+2, count) gives 1.
        // A player who is behind their biome is set to 3.
        if (lastBossDefeatedIndex == -1 && playerStartLevel == 0)
          worldLevel = 0;
        else if (lastBossDefeatedIndex + 1 < playerStartLevel)
          worldLevel = 3;
        else
          worldLevel = Math.Min(lastBossDefeatedIndex - playerStartLevel + 2,CreatureLevelControl.worldLevels.Count);
      }
      else
      {
        // Any other factor setting uses a fixed level of 3.
        worldLevel = 3;
      }
      return worldLevel;
    }

    /// <summary>
    /// Caps the running total of p at 100 by shrinking the entry that crosses it and zeroing every
    /// entry after it; p is changed in place. The result has shift+1 leading slots, and the
    /// leftover share goes into slot shift. So p[i] lands at index i+shift+1. Example: p={30,20},
    /// shift 0 gives {50,30,20}. Example: p={60,50}, shift 1 gives {0,0,60,40}.
    /// </summary>
    internal static float[] zeroProbabilities(float[] p, int shift = 0)
    {
      // reduce total probability to 100 or less
      float sum = 100f;
      for (int i = 0; i < p.Length; i++)
      {
        sum -= p[i];
        if (sum < 0)
        {
          p[i] += sum;
          sum = 0;
        }
      }

      float[] probabilities = new float[shift + 1].Concat(p).ToArray();
      probabilities[shift] = sum;
      return probabilities;
    }

    /// <summary>Returns the chance to get a certain level from the config settings
    /// or from the Level config (from the mod author)
    /// depending on the settings - if character is null it'll return mod author's values
    /// </summary>
    public static float[] LevelProbabilities(Character character, int worldLevel, bool includeZoneBonusLevel)
    {
      // With the zone bonus on, the sector bonus comes from the character's own sector, or from
      // the local player's sector when the character has no ZDO. This fallback needs a local
      // player to exist.
      int sectorBonusLevel = !includeZoneBonusLevel ? 0 : character?.GetComponent<ZNetView>()?.GetZDO() == null
        ? CreatureSector.sectorBonusLevel(
          Player.m_localPlayer.GetComponent<ZNetView>().GetZDO().GetSector())
        : CreatureSector.sectorBonusLevel(character);
      // The sector bonus shifts the whole distribution upward by that many levels.
      int starStart = sectorBonusLevel;
      float[] levelValues;
      // A per-creature config entry for this world level takes priority over everything else.
      // Bosses ignore the sector shift.
      if (character != null && (levelValues = character.ReadWithWorldLevelFromConfig(c => c.worldLevelToStars)) is { } )
      {
        return zeroProbabilities(levelValues, character.IsBoss() ? 0 : starStart);
      }

      // When bosses have their own chances, the custom boss string is used unshifted and skips the
      // min/max clamp below.
      if (character?.IsBoss() is true && CreatureLevelControl.bossLevelUseCreatureLevel.GetToggle() == false)
        return zeroProbabilities(Utils.ParseStringProbabilities(CreatureLevelControl.customBossLevelChances.Value));

      // Custom difficulty reads one chance string per world level, so worldLevel must be a valid
      // index into customLevelChances.
      if (CreatureLevelControl.difficulty.Value == CreatureLevelControl.Difficulty.Custom)
        return zeroProbabilities(
          Utils.ParseStringProbabilities(CreatureLevelControl.customLevelChances[worldLevel].Value), starStart);

      // A difficulty with no preset table falls back to the Medium presets.
      if (!CreatureLevelControl.levelConfig.TryGetValue(CreatureLevelControl.difficulty.Value, out float[][] worldLevels))
      {
        worldLevels = CreatureLevelControl.levelConfig[CreatureLevelControl.Difficulty.Medium];
      }

      float[] probabilities = zeroProbabilities(worldLevels[worldLevel], starStart);

      // The table is clamped into [minimum, maximum]. Mass below the minimum moves onto the
      // minimum level, and mass above the maximum moves onto the maximum level. A maximum below
      // the minimum is raised to the minimum.
      int minimumLevel = (int)CreatureLevelControl.minimumLevel.Value;
      int maximumLevel = Math.Max(minimumLevel, (int)CreatureLevelControl.maximumLevel.Value);

      float lowerProb = probabilities.Take(minimumLevel).Sum();
      float upperProb = probabilities.Skip(maximumLevel + 1).Sum();
      
      // Example: {10,50,30,10} with min 1 and max 2 gives lower=10 and upper=10. The result is
      // {0,50,30}, then {0,60,30}, then {0,60,40}.
      probabilities = new float[minimumLevel].Concat(
        probabilities.Skip(minimumLevel).Take(maximumLevel + 1 - minimumLevel))
        .ToArray();
        
      // This needs the table to reach past index minimumLevel, otherwise the index is out of
      // range.
      probabilities[minimumLevel] += lowerProb;
      if (upperProb > 0)
      {
        // Zeros are padded on so that index maximumLevel exists before the upper mass is added to
        // it.
        probabilities = probabilities.Concat(new float[Mathf.Max(0, maximumLevel + 1 - probabilities.Length)]).ToArray();
        probabilities[maximumLevel] += upperProb;
      }

      return probabilities;
    }

    /// <summary>Gets a random star for a character depending on the level rates of the world settings and some other variables</summary>
    public static int LevelRand(Character character) =>
      Utils.LevelFromProbabilities(LevelProbabilities(character, GetWorldLevel(), true));

    /// <summary>Gets a boolean if the boss has a affix effect</summary>
    public static bool HasAffixBoss(Character character) => HasExtraEffectCreature(character);

    /// <summary>Gets the boss affix status of the boss</summary>
    public static BossAffix GetAffixBoss(Character character)
    {
      ZNetView znetView = character.GetComponent<ZNetView>();
      // When boss effects are off or there is no ZDO, the value 0 is cast to BossAffix.
      return (BossAffix)((CreatureLevelControl.bossSpecialEffects.GetToggle() && znetView?.GetZDO() != null)
        ? znetView.GetZDO().GetInt("CL&LC effect")
        : 0);
    }

    /// <summary>Set the effect of a boss to a status, this doesn't depend on the config randomization chances</summary>
    public static void SetAffixBoss(Character character, BossAffix affix)
    {
      // These are prefab names. "(Clone)" is stripped from the instance name before matching, and
      // Summoner on any other character becomes None.
      string[] bosses = { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader", "FrozenKing" };
      if (affix == BossAffix.Summoner &&
          !bosses.Contains(character.name.Replace("(Clone)", "")))
      {
        affix = BossAffix.None;
      }

      // Leaving Twin destroys the linked twin. Health is divided by the same factor that was
      // multiplied in when Twin was set.
      if (GetAffixBoss(character) == BossAffix.Twin)
      {
        if (affix != BossAffix.Twin)
          if (GetTwinBoss(character) is {} twin)
            ZNetScene.instance.Destroy(twin.gameObject);
        // The per-creature factor for this world level and star count is used when one is
        // configured. Otherwise the global percentage is used, so 150 becomes a factor of 1.5.
        var hpFactor = character.ReadValueFromEnumWithWorldLevelAndStarsFromConfig(BossAffix.Twin, (CreatureConfig c) =>c.worldLevelToBossAffixFactor) ?? CreatureLevelControl.bossAffixPowerTwin.Value / 100f;
        character.m_health /= hpFactor;
        character.SetupMaxHealth();
      }
      else if (affix == BossAffix.Twin)
      {
        // Twin is only applied while boss effects are enabled; otherwise the request becomes None.
        if (CreatureLevelControl.bossSpecialEffects.GetToggle())
        {
          var hpFactor = character.ReadValueFromEnumWithWorldLevelAndStarsFromConfig(BossAffix.Twin, (CreatureConfig c) => c.worldLevelToBossAffixFactor) ?? CreatureLevelControl.bossAffixPowerTwin.Value / 100f;
          character.m_health *= hpFactor;
          character.SetupMaxHealth();
          // The affix is written before the ZDO is serialized, so the clone carries Twin and the
          // boosted health too.
          setAffixBossZDO(character, affix);
          
          // clone logic from the summoner logic from BirdSlaves
          ZPackage zpackage = new ZPackage();
          // The boss's ZDO is serialized and read back into a fresh ZDO, then given a new id so it
          // is a separate network object.
          character.m_nview.GetZDO().Serialize(zpackage);
          zpackage.SetPos(0);
          ZDO cloneZDO = new ZDO();
          cloneZDO.Init();
          cloneZDO.m_uid = Utils.GenerateNewZDOID();
          cloneZDO.Deserialize(zpackage);
          cloneZDO.SetRotation(UnityEngine.Quaternion.Euler(0.0f, UnityEngine.Random.Range(0.0f, 360f), 0.0f));
          // The clone spawns within half a unit of the boss with a random yaw.
          cloneZDO.SetPosition(character.transform.localPosition + UnityEngine.Random.insideUnitSphere * 0.5f);
          // The clone is owned by this session and registered in m_objectsByID before CreateObject
          // instantiates it.
          cloneZDO.SetOwnerInternal(ZDOMan.GetSessionID());
          ZDOMan.instance.m_objectsByID.Add(cloneZDO.m_uid, cloneZDO);
          Character component = ZNetScene.instance.CreateObject(cloneZDO).GetComponent<Character>();
          Vector3 vec = UnityEngine.Random.insideUnitSphere;
          // The push vector is mirrored upward so the clone is never forced down into the ground.
          if (vec.y < 0.0)
            vec.y = -vec.y;
          component.GetComponent<Rigidbody>().AddForce(vec * 5f, ForceMode.VelocityChange);
          // This links boss and clone; GetTwinBoss later finds the clone through this link.
          CreatureLevelControl.SetTwinBoss(character, component);
        }
        else
        {
          affix = BossAffix.None;
        }

      }

      // This write runs on every path, so a downgraded None or a removed Twin is also stored.
      setAffixBossZDO(character, affix);

      // Rerunning Awake refreshes the captured character data. A character without the component
      // gets one added.
      var originalCharacterData = character.GetComponent<OriginalCharacterData>();
      if (originalCharacterData is not null)
      {
        originalCharacterData.Awake();
      }
      else
      {
        character.gameObject.AddComponent<OriginalCharacterData>();
      }
      
      // Removing the character from NeedsUpdate forces its star display to be rebuilt with the new
      // affix.
      CreatureLevelControl.ShowStar.NeedsUpdate.Remove(character);
    }

    private static void setAffixBossZDO(Character character, BossAffix affix)
    {
      ZNetView znetView = character.GetComponent<ZNetView>();
      znetView.GetZDO().Set("CL&LC effect", (int)affix);
    }

    /// <summary>Gets a boolean if the creature has a effect</summary>
    public static bool HasExtraEffectCreature(Character character)
    {
      ZNetView znetView = character.GetComponent<ZNetView>();
      // -1 is the default for a missing key, so any stored value counts, including 0.
      return !(znetView.GetZDO().GetInt("CL&LC effect", -1) == -1);
    }

    /// <summary>Gets the effect status of a creature</summary>
    public static CreatureExtraEffect GetExtraEffectCreature(Character character)
    {
      ZNetView znetView = character.GetComponent<ZNetView>();
      // An effect is only reported for a character of level 2 or higher (at least one star) while
      // creature effects are enabled; otherwise 0 is returned.
      return (CreatureExtraEffect)((CreatureLevelControl.creatureSpecialEffects.GetToggle() && znetView?.GetZDO() != null && character.GetLevel() > 1)
        ? znetView.GetZDO().GetInt("CL&LC effect")
        : 0);
    }

    /// <summary>Set the effect status of a creature depending on the config status</summary>
    public static void SetExtraEffectCreature(Character character)
    {
      // A per-creature config roll wins when it gives a value. Otherwise the leftover roll is
      // walked through the global chances, skipping filtered effects, until it drops below zero.
      // For a roll of 25 with chances 10 and 20, the walk goes 15 and then -5, so the second
      // effect is picked.
      if (Utils.RandomWithProbabilityFromConfig(character, (CreatureConfig c) => c.worldLevelToCreatureEffect, out float probability, out var filtered) is not { } affix)
      {
        affix = CreatureExtraEffect.None;
        foreach (var configEntry in CreatureLevelControl.customCreatureAffixChances)
        {
          CreatureExtraEffect key = configEntry.Key;
          if (!filtered.Contains(key) && (probability -= configEntry.Value.Value) < 0)
          {
            // Armored becomes None when the creature already has more health than the average for
            // its spawn point's biome. Without a spawn point or a known biome average, Armored is
            // kept.
            affix = key == CreatureExtraEffect.Armored && character.GetBaseAI()?.m_spawnPoint is { } point && 
                    character.m_health > (CreatureConfig.averageBiomeCreatureHealth.TryGetValue(Heightmap.FindBiome(point), out var a) ? a : int.MaxValue) 
              ? CreatureExtraEffect.None 
              : key;
            break;
          }
        }
      }
      API.SetExtraEffectCreature(character, affix);
    }

    /// <summary>Set the effect status of a creature to a specific status</summary>
    public static void SetExtraEffectCreature(Character character, CreatureExtraEffect effect)
    {
      ZNetView znetView = character.GetComponent<ZNetView>();
      znetView.GetZDO().Set("CL&LC effect", (int)effect);
      // Persisted attributes are applied straight after the effect is stored, so they match the
      // new effect.
      CreatureLevelControl.SetPersistedCharacterAttributes(character);

      CreatureLevelControl.ShowStar.NeedsUpdate.Remove(character);
    }


    /// <summary>Gets a boolean if the creature has a infusion</summary>
    public static bool HasInfusionCreature(Character character)
    {
      ZNetView znetView = character.GetComponent<ZNetView>();
      // Uses the same -1 rule as HasExtraEffectCreature, on the infusion key.
      return !(znetView.GetZDO().GetInt("CL&LC infusion", -1) == -1);
    }

    /// <summary>Gets the infusion status of a creature</summary>
    public static CreatureInfusion GetInfusionCreature(Character character)
    {
      ZNetView znetView = character.GetComponent<ZNetView>();
      // While infusions are disabled or the ZDO is missing, 0 is returned whatever is stored.
      return (CreatureInfusion)((CreatureLevelControl.creatureInfusionEffects.GetToggle() &&
                                 znetView?.GetZDO() != null)
        ? znetView.GetZDO().GetInt("CL&LC infusion")
        : 0);
    }

    /// <summary>Set the infusion status of a creature depending on the config status</summary>
    public static void SetInfusionCreature(Character character)
    {
      // A config-driven roll, when present, is used directly and skips the level gate below.
      var random = Utils.RandomWithProbabilityFromConfig(character,
        (CreatureConfig c) => c.worldLevelToInfusion, out float probability, out var filtered);
      CreatureInfusion infusion = random ?? CreatureInfusion.None;
      if (!random.HasValue)
      {
        // Levels without a modifier use 1, so the roll below always passes.
        if (!CreatureLevelControl.infusionProbabilityModifiersByLevel.TryGetValue(character.GetLevel(),
              out float prob))
        {
          prob = 1f;
        }

        // This gate decides whether any infusion is picked at all. If it fails, the infusion stays
        // None.
        if (UnityEngine.Random.Range(0f, 1f) <= prob)
        {
          foreach (var configEntry in CreatureLevelControl.customCreatureInfusionChances)
          {
            CreatureInfusion key = configEntry.Key;
            // The same subtraction walk as for effects is used, skipping infusions filtered out by
            // the config.
            if (!filtered.Contains(key) && (probability -= configEntry.Value.Value) < 0)
            {
              infusion = key;
              break;
            }
          }
        }
      }
      SetInfusionCreature(character, infusion);
    }

    /// <summary>Set the infusion status of a creature to a status</summary>
    public static void SetInfusionCreature(Character character, CreatureInfusion infusion)
    {
      ZNetView znetView = character.GetComponent<ZNetView>();
      znetView.GetZDO().Set("CL&LC infusion", (int)infusion);

      var originalCharacterData = character.GetComponent<OriginalCharacterData>();
      if (originalCharacterData is not null)
      {
        // The flag is only set when OriginalCharacterData is already attached.
        originalCharacterData.immutableExtra = true;
      }

      // Flames are attached straight after the infusion is written, so they reflect the new value.
      CreatureLevelControl.AttachInfusionFlames(character);
      CreatureLevelControl.ShowStar.NeedsUpdate.Remove(character);
    }

    /// <summary>Gets the twin boss of a boss</summary>
    [CanBeNull]
    public static Character GetTwinBoss(Character boss)
    {
      ZNetView znetView = boss.GetComponent<ZNetView>();
      // Null is returned when the stored id has no ZDO or that ZDO is not instantiated in the
      // current scene.
      ZDOID zdoid = znetView.GetZDO().GetZDOID("CL&LC twin boss");
      if (ZDOMan.instance.m_objectsByID.TryGetValue(zdoid, out ZDO zdo) && ZNetScene.s_instance.m_instances.TryGetValue(zdo, out ZNetView twinZnetView))
      {
        return twinZnetView.GetComponent<Character>();
      }
      return null;
    }
    
    /// <summary>
    /// Queried before adding item to the death drop list. Uses the item config if it defines a rule,
    /// otherwise returns true if item has false `m_questItem` and `m_equipped` values
    /// </summary>
    public static bool DropItemOnDeath(ItemDrop.ItemData item) => item.ReadWithWorldLevelFromConfig(c => c.worldLevelToItemLoss) is {} result ? result : !(item.m_shared.m_questItem || item.m_equipped);
  }
}
