/*
 * Resolves per-item settings from YAML sections keyed by item name or group. After the object
 * database loads, each item prefab gets a fixed list of group names taken from its own data and
 * from the cultivator, smelter, blast furnace and charcoal kiln recipes. ParsePrimarySection
 * collects one ItemConfig per lowercase section key. Process then matches each item's names,
 * localizations, groups and "all" against those keys and merges the hits into one override per
 * prefab name. The Loader ties this to ItemConfig*.yml files, synced file data and the enable
 * toggle, and stores what Process returns.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using static CreatureLevelControl.CreatureLevelControl;

namespace CreatureLevelControl;

public class ItemConfig
{
  /// <summary>
  /// Maps prefab name to group names and is filled once per process; it stays empty until an
  /// ObjectDB.Awake runs with a scene present.
  /// </summary>
  private static readonly Dictionary<string, string[]> predefinedGroups = [];

  [HarmonyLib.HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
  public class LoadPredefinedGroups
  {
    /// <summary>
    /// Runs after other postfixes on ObjectDB.Awake. The count check stops the table from being
    /// built twice, and the scene check is needed because itemGroups looks up scene prefabs such as
    /// the smelter.
    /// </summary>
    [HarmonyLib.HarmonyPriority(Priority.Last)]
    // ReSharper disable once UnusedMember.Local
    private static void Postfix()
    {
      if (predefinedGroups.Count > 0 || !ZNetScene.instance)
        return;

      foreach (GameObject prefab in ObjectDB.instance.m_items)
      {
        if (prefab.GetComponent<ItemDrop>() is { } itemDrop)
        {
          predefinedGroups.Add(prefab.name, itemGroups(itemDrop.m_itemData.m_shared).ToArray());
        }
      }
    }
  }


  /// <summary>
  /// Each setting is nullable, so an unset value can be told apart from one set to zero or false.
  /// </summary>
  public float? itemWeight;
  public float? itemWeightFactor;

  /// <summary>
  /// Keyed by world level; Process completes these maps with fillWorldLevels after merging.
  /// </summary>
  public Dictionary<int, float?>? worldLevelToLootAmount;

  public int? itemStack;
  public float? itemStackFactor;



  public Dictionary<int, bool?>? worldLevelToLootPickup;

  public Dictionary<int, Teleportable?>? worldLevelToItemTeleportable;

  public bool? itemFloating;

  /// <summary>
  /// Gives four lowercase names a section can match: the prefab name, the item's name token, and
  /// its name in the current language and in English.
  /// </summary>
  private static List<string> prefabLocalizations(ItemDrop prefab) =>
  [
    prefab.name.ToLower(),
    prefab.m_itemData.m_shared.m_name.ToLower(),
    Localization.instance.Localize(prefab.m_itemData.m_shared.m_name).ToLower(),
    englishLocalization.Localize(prefab.m_itemData.m_shared.m_name).ToLower()
  ];

  private static IEnumerable<string> itemGroups(ItemDrop.ItemData.SharedData itemData)
  {
    // Both food values positive means food, and exactly one positive means potion; for example,
    // food 0 with stamina 20 is a potion.
    if (itemData is { m_food: > 0, m_foodStamina: > 0 })
      yield return "food";
    else if (itemData.m_food > 0 || itemData.m_foodStamina > 0)
      yield return "potion";

    switch (itemData.m_itemType)
    {
      case ItemDrop.ItemData.ItemType.Ammo:
        // Arrows and bolts get their own group before the shared ammo group; other ammo types get
        // only ammo.
        switch (itemData.m_ammoType)
        {
          case "$ammo_bolts":
            yield return "bolts";
            break;
          case "$ammo_arrows":
            yield return "arrows";
            break;
        }

        yield return "ammo";
        break;
      case ItemDrop.ItemData.ItemType.OneHandedWeapon:
      case ItemDrop.ItemData.ItemType.Bow:
      case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
        yield return "equipment";
        // Weapon is added only when the skill is one listed here, so a one- or two-handed item or
        // bow with another skill stays plain equipment.
        bool isWeapon = true;
        switch (itemData.m_skillType)
        {
          case Skills.SkillType.Swords:
            yield return "swords";
            break;
          case Skills.SkillType.Bows:
            yield return "bows";
            break;
          case Skills.SkillType.Crossbows:
            yield return "crossbows";
            break;
          case Skills.SkillType.Axes:
            yield return "axes";
            break;
          case Skills.SkillType.Clubs:
            yield return "clubs";
            break;
          case Skills.SkillType.Knives:
            yield return "knives";
            break;
          case Skills.SkillType.Pickaxes:
            yield return "pickaxes";
            break;
          case Skills.SkillType.Polearms:
            yield return "polearms";
            break;
          case Skills.SkillType.Spears:
            yield return "spears";
            break;
          default: isWeapon = false; break;
        }

        if (isWeapon) yield return "weapon";
        break;
      case ItemDrop.ItemData.ItemType.Torch:
        yield return "equipment";
        break;
      case ItemDrop.ItemData.ItemType.Trophy:
        string[] bossTrophies = ["eikthyr", "elder", "bonemass", "dragonqueen", "goblinking", "seekerqueen", "fader", "frozenking"];
        // A trophy counts as a boss trophy when its name token ends with one of these suffixes.
        yield return bossTrophies.Any(itemData.m_name.EndsWith) ? "boss trophy": "trophy";
        break;
      case ItemDrop.ItemData.ItemType.Material:
        // Looks for a cultivator piece whose only resource is this item. If its grown plant yields
        // more than one pickable, the item is a crop; otherwise it is a seed, which includes a
        // missing Plant or Pickable, because the lifted comparison with null is false.
        GameObject? piece = ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.FirstOrDefault(p =>
        {
          Piece.Requirement[] resources = p.GetComponent<Piece>().m_resources;
          return resources.Length == 1 && resources[0].m_resItem.m_itemData.m_shared.m_name == itemData.m_name;
        });
        if (piece != null)
        {
          yield return piece.GetComponent<Plant>()?.m_grownPrefabs[0].GetComponent<Pickable>()?.m_amount > 1 ? "crop" : "seed";
        }
        // An item used by both the smelter and the blast furnace gets the same group twice, for
        // example ore twice.
        if (ZNetScene.instance.GetPrefab("smelter").GetComponent<Smelter>().m_conversion.Any(c => c.m_from.m_itemData.m_shared.m_name == itemData.m_name))
          yield return "ore";
        if (ZNetScene.instance.GetPrefab("smelter").GetComponent<Smelter>().m_conversion.Any(c => c.m_to.m_itemData.m_shared.m_name == itemData.m_name))
          yield return "metal";
        if (ZNetScene.instance.GetPrefab("blastfurnace").GetComponent<Smelter>().m_conversion.Any(c => c.m_from.m_itemData.m_shared.m_name == itemData.m_name))
          yield return "ore";
        if (ZNetScene.instance.GetPrefab("blastfurnace").GetComponent<Smelter>().m_conversion.Any(c => c.m_to.m_itemData.m_shared.m_name == itemData.m_name))
          yield return "metal";
        // Charcoal kiln inputs and yggdrasil wood count as woods.
        if (ZNetScene.instance.GetPrefab("charcoal_kiln").GetComponent<Smelter>().m_conversion.Any(c => c.m_from.m_itemData.m_shared.m_name == itemData.m_name)
            || itemData.m_name == "$item_yggdrasilwood")
          yield return "woods";
        break;

      case ItemDrop.ItemData.ItemType.Shield:
        // A positive timed block bonus means a round shield and zero means a tower shield; a
        // negative bonus adds no shield groups.
        if (itemData.m_timedBlockBonus > 0)
        {
          yield return "equipment";
          yield return "shield";
          yield return "round shield";
        }
        else if (itemData.m_timedBlockBonus == 0)
        {
          yield return "equipment";
          yield return "shield";
          yield return "tower shield";
        }
        break;
      case ItemDrop.ItemData.ItemType.Chest:
        yield return "equipment";
        yield return "armor";
        yield return "chest";
        break;
      case ItemDrop.ItemData.ItemType.Shoulder:
        yield return "equipment";
        yield return "armor";
        yield return "cape";
        break;
      case ItemDrop.ItemData.ItemType.Helmet:
        yield return "equipment";
        yield return "armor";
        yield return "helmet";
        break;
      case ItemDrop.ItemData.ItemType.Legs:
        yield return "equipment";
        yield return "armor";
        yield return "pants";
        break;
      case ItemDrop.ItemData.ItemType.Tool:
        yield return "equipment";
        yield return "tool";
        break;
      case ItemDrop.ItemData.ItemType.Utility:
        yield return "equipment";
        yield return "special";
        break;
    }

    // These apply to every item type, and elderbark gets woods by name whatever its type.
    if (itemData.m_value > 0) yield return "valuable";
    if (itemData.m_maxStackSize > 1) yield return "stackable";
    if (itemData.m_name == "$item_elderbark") yield return "woods";
  }

  public class ConfigFile : global::CreatureLevelControl.ConfigFile
  {
    /// <summary>
    /// Maps each lowercased section key to its parsed settings.
    /// </summary>
    private readonly Dictionary<string, ItemConfig> configs = [];

    public Dictionary<string, ItemConfig> Process()
    {
      Dictionary<string, ItemConfig> itemOverrides = [];

      // Only ObjectDB items that carry an ItemDrop are used; the Where drops missing components
      // through Unity's bool conversion.
      foreach (ItemDrop prefab in ObjectDB.instance.m_items.Select(p => p.GetComponent<ItemDrop>()).Where(c => c))
      {
        List<string> localizationNames = prefabLocalizations(prefab);
        if (predefinedGroups.TryGetValue(prefab.name, out string[] names)) localizationNames.AddRange(names);

        // Iterates over a snapshot because resolveGroupsForName gets the live list, so changes to
        // it during the call cannot break the enumeration.
        foreach (string name in localizationNames.ToArray()) resolveGroupsForName(localizationNames, name);

        // "all" is matched last, after every specific name and group.
        localizationNames.Add("all");
        foreach (string name in localizationNames)
        {

          // Names are tried in list order, so a prefab-name section reaches AssignConfig before
          // group sections and "all"; a name listed twice is applied twice.
          if (configs.TryGetValue(name, out ItemConfig from))
          {
            // An override entry is created only when some name has a section, so items no section
            // matches are left out of the result.
            if (!itemOverrides.TryGetValue(prefab.name, out ItemConfig to)) to = itemOverrides[prefab.name] = new ItemConfig();

            AssignConfig(ref to.itemWeight, from.itemWeight);
            AssignConfig(ref to.itemWeightFactor, from.itemWeightFactor);
            AssignConfig(ref to.worldLevelToLootAmount, from.worldLevelToLootAmount);
            AssignConfig(ref to.itemStack, from.itemStack);
            AssignConfig(ref to.itemStackFactor, from.itemStackFactor);
            AssignConfig(ref to.worldLevelToLootPickup, from.worldLevelToLootPickup);
            AssignConfig(ref to.worldLevelToItemTeleportable, from.worldLevelToItemTeleportable);
            AssignConfig(ref to.itemFloating, from.itemFloating);
            AssignConfig(ref to.worldLevelToItemLoss, from.worldLevelToItemLoss);
          }
        }

        if (itemOverrides.TryGetValue(prefab.name, out ItemConfig config))
        {
          // Runs only after every matching section has been merged into this prefab's override.
          fillWorldLevels(config.worldLevelToLootAmount);
          fillWorldLevels(config.worldLevelToLootPickup);
          fillWorldLevels(config.worldLevelToItemTeleportable);
          fillWorldLevels(config.worldLevelToItemLoss);
        }
      }

      return itemOverrides;
    }

    protected override void ParsePrimarySection(Section itemSection)
    {
      // Keys are lowercased to match the lowercase names Process tries. Sections with the same
      // key, in any letter case, share one ItemConfig, so later sections parse into the earlier
      // one's object.
      string key = itemSection.dictKey.ToLower();
      if (!configs.TryGetValue(key, out ItemConfig config))
      {
        configs[key] = config = new ItemConfig();
      }
      ParseScalarFromObject(ref config.itemWeight, itemSection, "weight");
      ParseScalarFromObject(ref config.itemWeightFactor, itemSection, "weight factor");
      ParseWorldlevelToSingleScalar(ref config.worldLevelToLootAmount, itemSection, "amount");
      ParseScalarFromObject(ref config.itemStack, itemSection, "stack");
      ParseScalarFromObject(ref config.itemStackFactor, itemSection, "stack factor");
      ParseWorldlevelToSingleScalar(ref config.worldLevelToLootPickup, itemSection, "pickup");
      ParseWorldlevelToSingleScalar(ref config.worldLevelToItemTeleportable, itemSection, "teleportable");
      ParseScalarFromObject(ref config.itemFloating, itemSection, "floating");
      ParseWorldlevelToSingleScalar(ref config.worldLevelToItemLoss, itemSection, "loss");
    }
  }

  public class Loader : global::CreatureLevelControl.ConfigFile.Loader
  {
    public global::CreatureLevelControl.ConfigFile InstantiateConfig() => new ConfigFile();
    /// <summary>
    /// Process reads ObjectDB.instance, so this needs the object database to exist; before
    /// LoadPredefinedGroups has run, items just lack their derived groups.
    /// </summary>
    public void ProcessConfig() => CreatureLevelControl.ItemConfig = itemConfigFile.Process();

    public global::CreatureLevelControl.ConfigFile? ConfigFile
    {
      get => itemConfigFile;
      // The cast throws for a config of any other kind; null passes through.
      set => itemConfigFile = (ItemConfig.ConfigFile?)value;
    }
    public string                    FilePattern    => "ItemConfig*.yml";
    public string                    EditButtonName => LocalizationWrapper.getTranslation("Edit Item YAML config");
    public ServerSync.CustomSyncedValue<List<string>> FileData       => itemConfigFileData;
    public bool                      Enabled        => Utils.GetToggle(itemConfigFileActive);
  }


  /// <summary>
  /// Value type held per world level in worldLevelToItemTeleportable.
  /// </summary>
  public struct Teleportable
  {
    public int amount;
    public float cooldown;
    public float loss;
  }

  /// <summary>
  /// Parsed from the "loss" key, then merged and filled like the other world-level maps.
  /// </summary>
  public Dictionary<int, bool?>? worldLevelToItemLoss;
}
