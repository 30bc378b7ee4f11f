/*
 * Reads creature YAML sections into one settings object per lowercased section name, with each
 * setting keyed by a filter that combines mode flags, biome bits and required or forbidden global
 * keys. ParsePrimarySection builds a filter tree for each section with getSections and parses
 * every setting into filter-keyed sorted dictionaries. Verify then warns about chance totals above
 * 100%. Process maps biomes to the creatures that spawn there and registers biome names as groups.
 * It then merges every matching group into one config per creature, in name order, and fills
 * missing world levels. The Loader wires this file into the shared config machinery and publishes
 * the result of Process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace CreatureLevelControl;

public class CreatureConfig
{
	/// <summary>
	/// Mode flags use bits 0 to 4; biomes are shifted above them by biomeToCreatureMode, so one
	/// value can hold a mode and a biome together.
	/// </summary>
	[Flags]
	public enum CreatureMode
	{
		Default = 0,
		Tamed = 1 << 0,
		Day = 1 << 1,
		Night = 1 << 2,
		Dungeon = 1 << 3,
		Override = 1 << 4
	}

	private const int BiomeOffset = 5;

	/// <summary>
	/// Rebuilt on every access; None and BiomesMax are dropped, so only real biome values become
	/// filters or priority bits.
	/// </summary>
	private static Heightmap.Biome[] knownBiomes => ((Heightmap.Biome[])Enum.GetValues(typeof(Heightmap.Biome))).Where((Heightmap.Biome b) => b != Heightmap.Biome.None && b != Heightmap.Biome.BiomesMax).ToArray();

	/// <summary>
	/// Shifting by five places biome bits above the five mode flags. For example, a biome value of
	/// 2 becomes 64 and cannot collide with Tamed through Override.
	/// </summary>
	public static CreatureMode biomeToCreatureMode(Heightmap.Biome biome) => (CreatureMode)((int)biome << 5);

	/// <summary>
	/// Boss affix maps have no filter layer and stay null until an "affix" key is parsed.
	/// </summary>
	public Dictionary<int, Dictionary<BossAffix, float[]>>? worldLevelToBoss;
	public Dictionary<int, Dictionary<BossAffix, float[]>>? worldLevelToBossAffixFactor;
	/// <summary>
	/// The outer key is a filter and the inner int key is a world level. Sorting by
	/// CreatureFilter.CompareTo makes iteration visit the most specific filter first and the bare
	/// default filter last.
	/// </summary>
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float[]>?> worldLevelToStars = new SortedDictionary<CreatureFilter, Dictionary<int, float[]>>();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, Dictionary<CreatureExtraEffect, float[]>?>> worldLevelToCreatureEffect = new SortedDictionary<CreatureFilter, Dictionary<int, Dictionary<CreatureExtraEffect, float[]>>>();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, Dictionary<CreatureExtraEffect, float[]>?>> worldLevelToCreatureEffectFactor = new SortedDictionary<CreatureFilter, Dictionary<int, Dictionary<CreatureExtraEffect, float[]>>>();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, Dictionary<CreatureInfusion, float[]>?>> worldLevelToInfusion = new SortedDictionary<CreatureFilter, Dictionary<int, Dictionary<CreatureInfusion, float[]>>>();
	/// <summary>
	/// Size is one value per filter with no world level map; it is merged first-wins and skipped
	/// when world levels are filled.
	/// </summary>
	public readonly SortedDictionary<CreatureFilter, float> sizeScalingFactor = new SortedDictionary<CreatureFilter, float>();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float[]>> baseHealth = new SortedDictionary<CreatureFilter, Dictionary<int, float[]>>();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float?>> healthGainPerStar = new SortedDictionary<CreatureFilter, Dictionary<int, float?>>();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, Dictionary<CreatureLevelControl.ModifyDamage, float[]>>> baseDamage = new SortedDictionary<CreatureFilter, Dictionary<int, Dictionary<CreatureLevelControl.ModifyDamage, float[]>>>();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float?>> damageGainPerStar = new SortedDictionary<CreatureFilter, Dictionary<int, float?>>();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float[]>> baseMovementSpeed = new SortedDictionary<CreatureFilter, Dictionary<int, float[]>>();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float?>> movementSpeedGainPerStar = new SortedDictionary<CreatureFilter, Dictionary<int, float?>>();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float[]>> baseAttackSpeed = new SortedDictionary<CreatureFilter, Dictionary<int, float[]>>();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float?>> attackSpeedGainPerStar = new SortedDictionary<CreatureFilter, Dictionary<int, float?>>();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float[]>> spawnAmount = new SortedDictionary<CreatureFilter, Dictionary<int, float[]>>();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float[]>> sectorCount = new SortedDictionary<CreatureFilter, Dictionary<int, float[]>>();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float[]>> sectorStars = new SortedDictionary<CreatureFilter, Dictionary<int, float[]>>();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, Dictionary<CreatureLevelControl.ModifyDamage, float[]>>> worldLevelToDamageTakenModifier = new SortedDictionary<CreatureFilter, Dictionary<int, Dictionary<CreatureLevelControl.ModifyDamage, float[]>>>();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float[]>> worldLevelToLootAmount = new SortedDictionary<CreatureFilter, Dictionary<int, float[]>>();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float?>> worldLevelToLootPerStar = new SortedDictionary<CreatureFilter, Dictionary<int, float?>>();

	/// <summary>
	/// The default value (Mode 0, null keys) stands for the unfiltered top-level section; keys
	/// mapped to true must be present and keys mapped to false must be absent.
	/// </summary>
	public struct CreatureFilter : IComparable
	{
		public CreatureMode Mode;
		public Dictionary<string, bool>? GlobalKeys;

		/// <summary>
		/// Forbidden keys get a "!" prefix, so {a: true, b: false} renders as "Globalkeys a, !b".
		/// </summary>
		private string? globalKeys() => "Globalkeys " + string.Join(", ", (from kv in GlobalKeys
			select (kv.Value ? "" : "!") + kv.Key));

		public override string ToString()
		{
			if (Mode == CreatureMode.Default) { return globalKeys(); }
			return GlobalKeys == null
				? Mode.ToString()
				: $"{Mode}, {globalKeys()}";
		}

		/// <summary>
		/// Example: Tamed against Night passes the key checks with both key sets null, both lack
		/// Override, then only the first has Tamed, so -1 puts Tamed first.
		/// </summary>
		public int CompareTo(object? obj)
		{
			// Anything that is not a filter sorts before this one.
			if (obj is not CreatureFilter other) { return 1; }
			int result = 0;
			// Key counts decide only when both sides agree on Override; otherwise the Override
			// step of the loop below decides.
			if ((Mode & CreatureMode.Override) == 0 == ((other.Mode & CreatureMode.Override) == 0))
			{
				// A filter with key conditions sorts before one without.
				if (GlobalKeys == null ^ other.GlobalKeys == null)
				{
					return GlobalKeys == null ? 1 : -1;
				}
				// More key conditions sort first, so two keys come before one.
				if (GlobalKeys != null && GlobalKeys.Count != other.GlobalKeys!.Count)
				{
					return GlobalKeys.Count > other.GlobalKeys.Count ? -1 : 1;
				}
			}
			// A group set on one side only decides at once, in the order of modePriorities.
			foreach (CreatureMode priority in modePriorities)
			{
				if ((Mode & priority) == 0 != ((other.Mode & priority) == 0))
				{
					return (Mode & priority) == 0 ? 1 : -1;
				}

				// When both sides set different bits of the same group, the first such group
				// records a tie-break by whole Mode value. Day (2) against Night (4) gives -1. A
				// later group that one side lacks still wins over it.
				if (result == 0 && (Mode & priority) != (other.Mode & priority))
				{
					result = Mode < other.Mode ? -1 : 1;
				}
			}

			// Zero makes the two filters one SortedDictionary key, so a later assignment under it
			// replaces the earlier value.
			return result;
		}
	}

	/// <summary>
	/// Rebuilt on each access. All biome modes are ORed into one group, so having any biome ranks
	/// between Dungeon and Day/Night. Day and Night share a group, so Day against Night falls to
	/// the value tie-break.
	/// </summary>
	private static CreatureMode[] modePriorities => new[]
	{
		CreatureMode.Override,
		CreatureMode.Tamed,
		CreatureMode.Dungeon
	}.Concat(new[]
	{
		knownBiomes.Aggregate(CreatureMode.Default, (a, m) => a | biomeToCreatureMode(m))
	}).Concat(new[]
	{
		CreatureMode.Day | CreatureMode.Night
	}).ToArray();

	public class ConfigFile : global::CreatureLevelControl.ConfigFile
	{
		/// <summary>
		/// The merge function receives the accumulated value by ref so it can replace it.
		/// </summary>
		private delegate void Assigner<T>(ref T current, T input);

		/// <summary>
		/// Keyed by lowercased section name; ParsePrimarySection fills it, and Process and Verify
		/// read it.
		/// </summary>
		private readonly Dictionary<string, CreatureConfig> configs = new();
		/// <summary>
		/// Gives four lowercase names: the object name, the m_name token, its current-language text
		/// and its English text. Duplicates are kept.
		/// </summary>
		private static List<string> prefabLocalizations(Character prefab) => new()
		{
			prefab.name.ToLower(),
			prefab.m_name.ToLower(),
			Localization.instance.Localize(prefab.m_name).ToLower(),
			CreatureLevelControl.englishLocalization.Localize(prefab.m_name).ToLower()
		};
		/// <summary>
		/// Gives the enum name plus the current-language and English texts of "$biome_" + name,
		/// with duplicates removed.
		/// </summary>
		private static List<string> biomeLocalizations(Heightmap.Biome biome) => new[]
		{
			biome.ToString().ToLower(),
			Localization.instance.Localize("$biome_" + biome.ToString().ToLower()).ToLower(),
			CreatureLevelControl.englishLocalization.Localize("$biome_" + biome.ToString().ToLower()).ToLower()
		}.Distinct().ToList();

		public Dictionary<string, CreatureConfig> Process()
		{
			Dictionary<string, CreatureConfig> computedConfigs = new();

			// A creature that spawns in several biomes is filed only under the first biome of this
			// order.
			Heightmap.Biome[] biomeOrder =
			{
				Heightmap.Biome.Meadows,
				Heightmap.Biome.BlackForest,
				Heightmap.Biome.Ocean,
				Heightmap.Biome.Swamp,
				Heightmap.Biome.Mountain,
				Heightmap.Biome.Plains,
				Heightmap.Biome.Mistlands,
				Heightmap.Biome.DeepNorth,
				Heightmap.Biome.AshLands,
			};
			// Biomes missing from the list are appended, so every known biome can still match.
			biomeOrder = biomeOrder.Concat(knownBiomes.Where(b => !biomeOrder.Contains(b))).ToArray();

			Dictionary<Heightmap.Biome, List<GameObject>> spawnLists = new();
			// Grouping happens within each spawn list. Only entries with no required global key
			// and a Character component are counted.
			foreach (IGrouping<string, SpawnSystem.SpawnData> spawner in ZNetScene.instance.GetPrefab("_ZoneCtrl").GetComponent<SpawnSystem>().m_spawnLists.SelectMany(s => s.m_spawners.Where(p => p.m_requiredGlobalKey == ""  && p.m_prefab.gameObject.GetComponent<Character>()).GroupBy(p => p.m_prefab.name)))
			{
				// The biomes of all entries of one prefab are ORed into one mask.
				Heightmap.Biome biomes = spawner.Aggregate(Heightmap.Biome.None, (a, p) => a | p.m_biome);
				foreach (Heightmap.Biome bit in biomeOrder)
				{
					if (biomes.HasFlag(bit))
					{
						if (!spawnLists.TryGetValue(bit, out List<GameObject> spawns))
						{
							spawns = spawnLists[bit] = new List<GameObject>();
						}
						spawns.Add(spawner.First().m_prefab);
						// Stops after the first matching biome, so each group lands in exactly one
						// biome list.
						break;
					}
				}
			}
			foreach (KeyValuePair<Heightmap.Biome, List<GameObject>> spawner in spawnLists)
			{
				List<string> creatureLocalizations = spawner.Value.SelectMany(prefab => prefabLocalizations(prefab.GetComponent<Character>())).ToList();
				// A group that already uses a biome name is kept; only names still free map to
				// that biome's creatures.
				foreach (string localization in biomeLocalizations(spawner.Key).Where(biomeName => !groups.ContainsKey(biomeName)))
				{
					groups[localization] = creatureLocalizations;
				}
			}

			// The bool cast is Unity's null check and skips prefabs without a Character; players
			// are excluded.
			foreach (Character prefab in ZNetScene.instance.m_prefabs.Select(p => p.GetComponent<Character>()).Where(c => (bool)c && !c.IsPlayer()))
			{
				List<string> names = prefabLocalizations(prefab);
				// The array copy is iterated because resolveGroupsForName may append to names.
				foreach (string name in names.ToArray())
				{
					resolveGroupsForName(names, name);
				}
				// Generic names come last, so specific names and groups are merged before
				// "boss"/"creature" and "all".
				names.Add(prefab.IsBoss() ? "boss" : "creature");
				names.Add("all");
				foreach (string name in names)
				{
					// Names without a config section contribute nothing.
					if (!configs.TryGetValue(name, out CreatureConfig creatureConfig))
					{
						continue;
					}
					// Results are keyed by m_name, so prefabs that share a display name share one
					// merged config.
					if (!computedConfigs.TryGetValue(prefab.m_name, out CreatureConfig computedConfig))
					{
						computedConfig = computedConfigs[prefab.m_name] = new CreatureConfig();
					}

					// Walks the union of both key sets, copied to a list because newConfig is
					// written in the loop. A filter present in both sets is visited twice, and on
					// each visit inConfig is merged into it.
					static void assignNestedConfig<T>(Assigner<T> assigner, SortedDictionary<CreatureFilter, T?>
						newConfig, SortedDictionary<CreatureFilter, T> inConfig) where T : class
					{
						foreach (CreatureFilter mode in newConfig.Keys.Concat(inConfig.Keys).ToList())
						{
							if (newConfig.TryGetValue(mode, out T? newValue))
							{
								if (inConfig.TryGetValue(mode, out T inValue))
								{
									// The value accumulated so far is the current value, so groups
									// merged earlier for this creature reach the assigner first.
									assigner(ref newValue, inValue);
									newConfig[mode] = newValue;
								}
							}
							else
							{
								if (inConfig.TryGetValue(mode, out T inValue))
								{
									// The group's own instance is stored, so the computed config
									// and the group config then reference the same object.
									newConfig[mode] = inValue;
								}
							}
						}
					}

					// Values are never combined; the first group that sets a filter keeps it.
					static void assignScalarConfig<T>(SortedDictionary<CreatureFilter, T> newConfig, SortedDictionary<CreatureFilter, T> inConfig) where T : struct
					{
						foreach (CreatureFilter mode in newConfig.Keys.Concat(inConfig.Keys).ToList())
						{
							if (!newConfig.ContainsKey(mode) && inConfig.TryGetValue(mode, out T inValue))
							{
								newConfig[mode] = inValue;
							}
						}
					}

					assignNestedConfig(AssignConfig, computedConfig.worldLevelToStars,
						creatureConfig.worldLevelToStars);
					assignScalarConfig(computedConfig.sizeScalingFactor, creatureConfig.sizeScalingFactor);
					assignNestedConfig(AssignConfig, computedConfig.baseHealth, creatureConfig.baseHealth);
					assignNestedConfig(AssignConfig, computedConfig.healthGainPerStar,
						creatureConfig.healthGainPerStar);
					assignNestedConfig(AssignConfig, computedConfig.baseDamage, creatureConfig.baseDamage);
					assignNestedConfig(AssignConfig, computedConfig.damageGainPerStar,
						creatureConfig.damageGainPerStar);
					assignNestedConfig(AssignConfig, computedConfig.attackSpeedGainPerStar,
						creatureConfig.attackSpeedGainPerStar);
					assignNestedConfig(AssignConfig, computedConfig.movementSpeedGainPerStar,
						creatureConfig.movementSpeedGainPerStar);
					assignNestedConfig(AssignConfig, computedConfig.baseMovementSpeed,
						creatureConfig.baseMovementSpeed);
					assignNestedConfig(AssignConfig, computedConfig.baseAttackSpeed,
						creatureConfig.baseAttackSpeed);
					assignNestedConfig(AssignConfig, computedConfig.spawnAmount, creatureConfig.spawnAmount);
					assignNestedConfig(AssignConfig, computedConfig.sectorCount, creatureConfig.sectorCount);
					assignNestedConfig(AssignConfig, computedConfig.sectorStars, creatureConfig.sectorStars);
					assignNestedConfig(AssignConfig, computedConfig.worldLevelToLootAmount,
						creatureConfig.worldLevelToLootAmount);
					assignNestedConfig(AssignConfig, computedConfig.worldLevelToLootPerStar,
						creatureConfig.worldLevelToLootPerStar);
					assignNestedConfig(AssignEnumConfig, computedConfig.worldLevelToCreatureEffect,
						creatureConfig.worldLevelToCreatureEffect);
					assignNestedConfig(AssignEnumConfig, computedConfig.worldLevelToCreatureEffectFactor,
						creatureConfig.worldLevelToCreatureEffectFactor);
					// Boss affixes are merged directly because they have no filter layer.
					AssignEnumConfig(ref computedConfig.worldLevelToBoss, creatureConfig.worldLevelToBoss);
					AssignEnumConfig(ref computedConfig.worldLevelToBossAffixFactor,
						creatureConfig.worldLevelToBossAffixFactor);
					assignNestedConfig(AssignEnumConfig, computedConfig.worldLevelToInfusion,
						creatureConfig.worldLevelToInfusion);
					assignNestedConfig(AssignEnumConfig, computedConfig.worldLevelToDamageTakenModifier,
						creatureConfig.worldLevelToDamageTakenModifier);
				}

				// World levels are filled only after every matching group has been merged for this
				// creature.
				if (computedConfigs.TryGetValue(prefab.m_name, out CreatureConfig unassignedConfig))
				{
					void assignConfigWorldLevels<T>(SortedDictionary<CreatureFilter, Dictionary<int, T>> config)
					{
						config.Values.ToList().ForEach(fillWorldLevels);
					}

					// Size has no world level map and is left out here.
					assignConfigWorldLevels(unassignedConfig.worldLevelToStars);
					assignConfigWorldLevels(unassignedConfig.worldLevelToCreatureEffect);
					assignConfigWorldLevels(unassignedConfig.worldLevelToCreatureEffectFactor);
					fillWorldLevels(unassignedConfig.worldLevelToBoss);
					fillWorldLevels(unassignedConfig.worldLevelToBossAffixFactor);
					assignConfigWorldLevels(unassignedConfig.worldLevelToInfusion);
					assignConfigWorldLevels(unassignedConfig.worldLevelToDamageTakenModifier);
					assignConfigWorldLevels(unassignedConfig.baseHealth);
					assignConfigWorldLevels(unassignedConfig.healthGainPerStar);
					assignConfigWorldLevels(unassignedConfig.baseDamage);
					assignConfigWorldLevels(unassignedConfig.damageGainPerStar);
					assignConfigWorldLevels(unassignedConfig.baseMovementSpeed);
					assignConfigWorldLevels(unassignedConfig.movementSpeedGainPerStar);
					assignConfigWorldLevels(unassignedConfig.baseAttackSpeed);
					assignConfigWorldLevels(unassignedConfig.attackSpeedGainPerStar);
					assignConfigWorldLevels(unassignedConfig.spawnAmount);
					assignConfigWorldLevels(unassignedConfig.sectorCount);
					assignConfigWorldLevels(unassignedConfig.sectorStars);
					assignConfigWorldLevels(unassignedConfig.worldLevelToLootAmount);
					assignConfigWorldLevels(unassignedConfig.worldLevelToLootPerStar);
				}
			}

			// Creatures that no configured name matched get no entry.
			return computedConfigs;
		}

		protected override void ParsePrimarySection(Section creatureSection)
		{
			// Sections with the same name, in any matched file, merge into one CreatureConfig.
			string dictKey = creatureSection.dictKey.ToLower();
			if (!configs.TryGetValue(dictKey, out CreatureConfig cfg))
			{
				configs[dictKey] = cfg = new CreatureConfig();
			}
			SortedDictionary<CreatureFilter, Section> sections = getSections(creatureSection);
			// Parses one key for every filter section and stores it under that filter.
			static void assignCreatureMode<T>(ParserDelegate<T> parser, SortedDictionary<CreatureFilter, T?> target,
				SortedDictionary<CreatureFilter, Section> sections, string key)
			{
				foreach (KeyValuePair<CreatureFilter, Section> section in sections)
				{
					// The default filter sorts last, so filter sections parse starting from
					// whatever an earlier call for the same name stored under the default, or from
					// the type's default when nothing is stored.
					target.TryGetValue(default, out T? currentValue);
					// A parser that returns false leaves the target unchanged for that filter.
					if (parser(ref currentValue, section.Value, key))
					{
						target[section.Key] = currentValue;
					}
				}
			}

			assignCreatureMode(ParseWorldlevelToFloatMap, cfg.worldLevelToStars, sections, "stars");
			assignCreatureMode(ParseWorldlevelToFloatMap, cfg.worldLevelToLootAmount, sections, "loot");
			assignCreatureMode(ParseWorldlevelToSingleScalar<float>, cfg.worldLevelToLootPerStar, sections,
				"loot per star");
			assignCreatureMode(ParseScalarFromObject<float>, cfg.sizeScalingFactor, sections, "size");
			assignCreatureMode(ParseWorldlevelToFloatMap, cfg.baseHealth, sections, "health");
			assignCreatureMode(ParseWorldlevelToSingleScalar<float>, cfg.healthGainPerStar, sections,
				"health per star");
			assignCreatureMode(ParseEnumConfig<CreatureLevelControl.ModifyDamage>, cfg.baseDamage, sections, "damage");
			assignCreatureMode(ParseWorldlevelToSingleScalar<float>, cfg.damageGainPerStar, sections,
				"damage per star");
			assignCreatureMode(ParseWorldlevelToFloatMap, cfg.baseAttackSpeed, sections, "attack speed");
			assignCreatureMode(ParseWorldlevelToSingleScalar<float>, cfg.attackSpeedGainPerStar, sections,
				"attack speed per star");
			assignCreatureMode(ParseWorldlevelToFloatMap, cfg.baseMovementSpeed, sections, "movement speed");
			assignCreatureMode(ParseWorldlevelToSingleScalar<float>, cfg.movementSpeedGainPerStar, sections,
				"movement speed per star");
			assignCreatureMode(ParseEnumConfig<CreatureLevelControl.ModifyDamage>, cfg.worldLevelToDamageTakenModifier, sections,
				"damage taken");
			assignCreatureMode(ParseWorldlevelToFloatMap, cfg.spawnAmount, sections, "amount");
			assignCreatureMode(ParseEnumConfig<CreatureExtraEffect>, cfg.worldLevelToCreatureEffect, sections, "effect");
			assignCreatureMode(ParseEnumConfig<CreatureExtraEffect>, cfg.worldLevelToCreatureEffectFactor, sections, "effect power");
			// Affixes are read from the top-level section only and ignore mode and key
			// subsections.
			ParseEnumConfig(ref cfg.worldLevelToBoss, creatureSection, "affix");
			ParseEnumConfig(ref cfg.worldLevelToBossAffixFactor, creatureSection, "affix power");
			assignCreatureMode(ParseEnumConfig<CreatureInfusion>, cfg.worldLevelToInfusion, sections, "infusion");
			using Section? sectorSection = section(creatureSection, "sector");
			if (sectorSection != null)
			{
				// Sector settings get their own filter tree, built under the "sector" section.
				SortedDictionary<CreatureFilter, Section> sectorSections = getSections(sectorSection);
				assignCreatureMode(ParseWorldlevelToFloatMap, cfg.sectorCount, sectorSections, "count");
				assignCreatureMode(ParseWorldlevelToFloatMap, cfg.sectorStars, sectorSections, "stars");
			}
			// The default entry is creatureSection itself, which the caller owns, so it is removed
			// before the rest are disposed.
			sections.Remove(default);
			foreach (Section section in sections.Values)
			{
				section.Dispose();
			}
		}

		private SortedDictionary<CreatureFilter, Section> getSections(Section parentSection)
		{
			// The unfiltered entry maps to the section passed in.
			SortedDictionary<CreatureFilter, Section> sections = new() { [new CreatureFilter { Mode = CreatureMode.Default, GlobalKeys = null }] = parentSection };
			// Each single flag is looked up by its lowercase name, such as "tamed" or "override".
			foreach (CreatureMode mode in ((CreatureMode[])Enum.GetValues(typeof(CreatureMode))).Where(v => v != CreatureMode.Default))
			{
				// Recursion lets nested sections combine: a "night" section inside "tamed" yields
				// Tamed|Night.
				resolveSections(mode, new[] { mode.ToString().ToLower() });
			}
			foreach (Heightmap.Biome biome in knownBiomes)
			{
				resolveSections(biomeToCreatureMode(biome), biomeLocalizations(biome));
			}
			// Keys named key_x require global key x, and keys named nokey_x require its absence.
			resolveGlobalKeys("key_", true);
			resolveGlobalKeys("nokey_", false);
			return sections;

			void resolveGlobalKeys( string prefix, bool present)
			{
				foreach (string globalKey in parentSection.KeysWithPrefix(prefix))
				{
					Section? section = this.section(parentSection, globalKey);
					if (section != null)
					{
						foreach (KeyValuePair<CreatureFilter, Section> nested in getSections(section))
						{
							CreatureFilter mode = nested.Key;
							// The key set is copied so filters built from the same nested section
							// do not share one dictionary.
							mode.GlobalKeys = mode.GlobalKeys != null ? new Dictionary<string, bool>(mode.GlobalKeys) : new Dictionary<string, bool>();
							// The prefix is stripped, so "key_x" stores x.
							mode.GlobalKeys[globalKey.Substring(prefix.Length)] = present;
							// A later section whose filter compares equal replaces an earlier one.
							sections[mode] = nested.Value;
						}
					}
				}
			}

			void resolveSections(CreatureMode mode, IEnumerable<string> localizations)
			{
				// Only the first localized name that exists as a subsection is used.
				Section? section = localizations.Select(localizedKey => this.section(parentSection, localizedKey))
					.FirstOrDefault(section => section != null);
				if (section != null)
				{
					foreach (KeyValuePair<CreatureFilter, Section> nested in getSections(section))
					{
						CreatureFilter creatureFilter = nested.Key;
						creatureFilter.Mode |= mode;
						sections[creatureFilter] = nested.Value;
					}
				}
			}
		}

		protected override void Verify()
		{
			foreach (KeyValuePair<string, CreatureConfig> configKv in configs)
			{
				// Checks, per filter, world level and star index, whether the explicit chances
				// plus global defaults for unset members exceed 100%.
				void verifyNestedScalarConfig<T>(SortedDictionary<CreatureFilter, Dictionary<int, Dictionary<T, float[]>?>>? config,
					Dictionary<T, ConfigEntry<float>> defaultsDict, string nameString)
					where T : struct, IConvertible
				{
					// A null map produces no warnings.
					if (config == null)
					{
						return;
					}
					foreach (KeyValuePair<CreatureFilter, Dictionary<int, Dictionary<T, float[]>?>> section in config)
					{
						Dictionary<T, float>? currentMessage = null;
						foreach (KeyValuePair<int, Dictionary<T, float[]>?> worldLevelToChances in section.Value)
						{
							// Runs once per index of the longest chance array. A null array counts
							// as length 1, and an empty or missing map still gives one pass.
							for (int maxIndex = (worldLevelToChances.Value?.Select(v => (v.Value ?? new[] { 0f }).Length) ?? Enumerable.Empty<int>()).DefaultIfEmpty(1).Max(), index = 0; index < maxIndex; ++index)
							{
								bool nonZeroDefaults = false;
								Dictionary<T, float> values = new();
								Dictionary<T, float> activeValues = new();
								// The zero-valued enum member is skipped. Every other member must
								// have an entry in defaultsDict, or the indexer throws.
								foreach (T effect in ((T[])Enum.GetValues(typeof(T))).Where(e =>
									         e.ToInt32(CultureInfo.InvariantCulture) != 0))
								{
									float chance;
									if (worldLevelToChances.Value?.TryGetValue(effect, out float[]? value) == true && value != null && value.Length > 0)
									{
										// Indexes past the end reuse the last value, so [10, 20]
										// at index 3 gives 20.
										chance = value[index >= value.Length ? value.Length - 1 : index];
										activeValues[effect] = chance;
									}
									else
									{
										// An unset member falls back to its global chance; a
										// positive default marks that defaults add to the sum.
										chance = defaultsDict[effect].Value;
										if (chance > 0)
										{
											nonZeroDefaults = true;
										}
									}

									values[effect] = chance;
								}
								// Example: explicit A=40 with default B=70 totals 110, above
								// 101.1, and 40 is more than 1.1 from 100, so it warns. Explicit
								// chances summing to 100 never warn. A result identical to the
								// previous warning is not repeated.
								if (values.Values.Sum() > 101.1f && Mathf.Abs(activeValues.Values.Sum() - 100) > 1.1f && !(currentMessage?.SequenceEqual(values) ?? false))
								{
									// When the explicit chances stay below 100%, the message lists
									// the defaults too, since only they push the sum over.
									bool atLeastOnePredefinedZero = activeValues.Values.Sum() < 100;
									currentMessage = values;
									configWarnings.Add(
										$"{configKv.Key}{(section.Key.Equals(default(CreatureFilter)) ? "" : $" in configuration {section.Key}")} has a sum of {nameString} chances greater than 100% for {index} stars at world level {worldLevelToChances.Key}{(nonZeroDefaults & atLeastOnePredefinedZero ? " (including default probabilities from config)" : "")}. Some effects may not happen at all with the current configuration. Specified chances are: {string.Join(", ", (atLeastOnePredefinedZero ? values : activeValues).Select(kv => $"{kv.Key}: {kv.Value}%"))}.");
								}

							}
						}
					}
				}

				foreach (KeyValuePair<CreatureFilter, Dictionary<int, float[]>?> section in configKv.Value
					         .worldLevelToStars)
				{
					float[]? currentMessage = null;
					foreach (
						KeyValuePair<int, float[]>
							worldLevelToChances in section.Value!)
					{
						// The tolerance absorbs float rounding. A null array sums to 0 and is
						// skipped. An array equal to the last one warned about is not reported
						// again.
						if ((worldLevelToChances.Value?.Sum() ?? 0f) > 100.0001f &&
						    (currentMessage == null || !currentMessage.SequenceEqual(worldLevelToChances.Value!)))
						{
							currentMessage = worldLevelToChances.Value!;
							configWarnings.Add(
								$"{configKv.Key}{(section.Key.Equals(default(CreatureFilter)) ? "" : $" in {section.Key} mode")} has a sum of probabilities greater than 100% for its 'stars' setting at world level {worldLevelToChances.Key}. Note that the sum of probabilites for individual star levels MUST be equal or lower than 100%, otherwise probabilities exceeding 100% will be ignored.\nWith the current configuration this group would have the following base probabilities: {string.Join(", ", API.zeroProbabilities(worldLevelToChances.Value!, 0).Select((p, i) => $"{i} stars: {p}%"))}.");
						}
					}
				}

				verifyNestedScalarConfig(configKv.Value.worldLevelToCreatureEffect,
					CreatureLevelControl.customCreatureAffixChances, "creature special effect");
				verifyNestedScalarConfig(configKv.Value.worldLevelToInfusion,
					CreatureLevelControl.customCreatureInfusionChances, "creature infusion");
				// Boss affixes are wrapped under the default filter so the same check can run on
				// them.
				SortedDictionary<CreatureFilter, Dictionary<int, Dictionary<BossAffix, float[]>?>> wrapper = new();
				if (configKv.Value.worldLevelToBoss != null)
				{
					wrapper[default] = configKv.Value.worldLevelToBoss;
				}
				verifyNestedScalarConfig(wrapper, CreatureLevelControl.customBossAffixChances, "boss affix");
			}
		}
	}

	public class Loader : global::CreatureLevelControl.ConfigFile.Loader
	{
		public global::CreatureLevelControl.ConfigFile InstantiateConfig() => new CreatureConfig.ConfigFile();
		/// <summary>
		/// Publishes the merged per-creature result as PrefabConfig.
		/// </summary>
		public void ProcessConfig() => CreatureLevelControl.PrefabConfig = CreatureLevelControl.creatureConfigFile.Process();
		/// <summary>
		/// The setter casts, so only this ConfigFile type can be assigned.
		/// </summary>
		public global::CreatureLevelControl.ConfigFile? ConfigFile { get => CreatureLevelControl.creatureConfigFile; set => CreatureLevelControl.creatureConfigFile = (CreatureConfig.ConfigFile)value!; }
		/// <summary>
		/// The wildcard lets several YAML files feed one ConfigFile, whose configs merge by section
		/// name.
		/// </summary>
		public string FilePattern => "CreatureConfig*.yml";
		public string EditButtonName => LocalizationWrapper.getTranslation("Edit Creature YAML config");

		public ServerSync.CustomSyncedValue<List<string>> FileData => CreatureLevelControl.creatureConfigFileData;

		/// <summary>
		/// Loading is controlled by the creature config toggle.
		/// </summary>
		public bool Enabled => Utils.GetToggle(CreatureLevelControl.creatureConfigFileActive);
	}
}
