/*
 * Turns per-creature YAML sections into merged CreatureConfig objects keyed by creature name.
 * ParsePrimarySection splits each section into nestable filtered subsections (mode names, biome
 * names, key_/nokey_ global keys) and parses every setting into SortedDictionaries keyed by
 * CreatureFilter. Repeated section names merge into one CreatureConfig. Process reads ZNetScene
 * and localization to build biome groups and average health, then merges every matching named
 * config per non-player creature before filling world levels. Verify scans the parsed chances for
 * sums above 100% and records warnings, and the Loader hooks all of this into the shared
 * config-file handling.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ServerSync;
using static CreatureLevelControl.CreatureLevelControl;

namespace CreatureLevelControl;

public class CreatureConfig
{
	/// <summary>
	/// Biome flags are shifted left by this many bits so they sit above the five mode bits Tamed to
	/// Override (bits 0 to 4); for example, a biome flag of 1 becomes 1 &lt;&lt; 5 = 32.
	/// </summary>
	private const int BiomeOffset = 5;

	/// <summary>
	/// Every Biome enum value except None, rebuilt on each access.
	/// </summary>
	private static Heightmap.Biome[] knownBiomes =>
		((Heightmap.Biome[])Enum.GetValues(typeof(Heightmap.Biome))).Where(b => b != Heightmap.Biome.None).ToArray();
	public static CreatureMode biomeToCreatureMode(Heightmap.Biome biome) => (CreatureMode)((int)biome << BiomeOffset);

	[Flags]
	public enum CreatureMode
	{
		Default = 0, // Default section. Configuration that is applied to all creatures alike
		Tamed = 1 << 0, // Tame creatures take priority
		Day = 1 << 1,
		Night = 1 << 2,
		Dungeon = 1 << 3,
		Override = 1 << 4,
	}

	/// <summary>
	/// Masks checked in this order by CreatureFilter.CompareTo; when one filter has bits in an
	/// earlier mask that the other lacks, the filter with those bits sorts first.
	/// </summary>
	private static CreatureMode[] modePriorities
	{
		get
		{
			CreatureMode[] priorities = new CreatureMode[]
				{ CreatureMode.Override, CreatureMode.Tamed, CreatureMode.Dungeon, CreatureMode.Default, CreatureMode.Day | CreatureMode.Night};
			// Slot 3 is replaced with the OR of all shifted biome flags, so any biome counts as
			// one priority tier between Dungeon and Day/Night.
			priorities[3] = knownBiomes.Aggregate(CreatureMode.Default, (a, m) => a | biomeToCreatureMode(m));
			return priorities;
		}
	}

	/// <summary>
	/// Filled by Process: for each biome, the ceiling of the mean base health of the creatures
	/// assigned to it.
	/// </summary>
	public static Dictionary<Heightmap.Biome, int> averageBiomeCreatureHealth = new();

	/// <summary>
	/// Each setting maps a filter to values per world level; iteration order follows
	/// CreatureFilter.CompareTo.
	/// </summary>
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float[]>> worldLevelToStars = new();
	/// <summary>
	/// Boss affix settings are not split by filter; they are parsed only from the top creature
	/// section and can stay null.
	/// </summary>
	public Dictionary<int, Dictionary<BossAffix, float[]>> worldLevelToBoss;
	public Dictionary<int, Dictionary<BossAffix, float[]>> worldLevelToBossAffixFactor;
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, Dictionary<CreatureExtraEffect, float[]>>> worldLevelToCreatureEffect = new();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, Dictionary<CreatureExtraEffect, float[]>>> worldLevelToCreatureEffectFactor = new();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, Dictionary<CreatureInfusion, float[]>>> worldLevelToInfusion = new();
	public readonly SortedDictionary<CreatureFilter, float> sizeScalingFactor = new();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float[]>> baseHealth = new();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float?>> healthGainPerStar = new();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, Dictionary<ModifyDamage, float[]>>> baseDamage = new();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float?>> damageGainPerStar = new();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float[]>> baseMovementSpeed = new();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float?>> movementSpeedGainPerStar = new();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float[]>> baseAttackSpeed = new();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float?>> attackSpeedGainPerStar = new();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float[]>> spawnAmount = new();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float[]>> sectorCount = new();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float[]>> sectorStars = new();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, Dictionary<ModifyDamage, float[]>>> worldLevelToDamageTakenModifier = new();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float[]>> worldLevelToLootAmount = new();
	public readonly SortedDictionary<CreatureFilter, Dictionary<int, float?>> worldLevelToLootPerStar = new();

	/// <summary>
	/// Key for a filtered subsection: a mode and biome bitmask, plus global keys that must be
	/// present (true) or absent (false). Null GlobalKeys means no key condition, and the default
	/// value is the unfiltered section.
	/// </summary>
	public struct CreatureFilter : IComparable
	{
		public CreatureMode Mode;
		public Dictionary<string, bool> GlobalKeys;

		/// <summary>
		/// Absent-key conditions are printed with a leading '!'.
		/// </summary>
		private string globalKeys() 
			=> "Globalkeys " + string.Join(", ", from kv in GlobalKeys select (kv.Value ? "" : "!") + kv.Key);

		public override string ToString()
		{
			if (Mode == CreatureMode.Default)
			{
				return globalKeys();
			}
			return GlobalKeys == null ? Mode.ToString() : $"{Mode}, {globalKeys()}";
		}

		/// <summary>
		/// Orders filters so that more specific ones come first. Override filters precede all
		/// others, and key conditions come next. Then the priority masks are checked, and key names
		/// are used last.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (obj is not CreatureFilter filter) return 1;
			int diff = 0;
			if ((Mode & CreatureMode.Override) != 0 == ((filter.Mode & CreatureMode.Override) != 0))
			{
				// When the Override state matches, filters with key conditions sort before those
				// without, and more keys sort before fewer.
				if (GlobalKeys == null != (filter.GlobalKeys == null)) return GlobalKeys == null ? 1 : -1;
				if (GlobalKeys != null && GlobalKeys.Count != filter.GlobalKeys.Count)
					return GlobalKeys.Count > filter.GlobalKeys.Count ? -1 : 1;
			}
			foreach (CreatureMode m in modePriorities)
			{
				// For example, Night against the default filter: neither has Override, Tamed,
				// Dungeon or biome bits, but Day|Night differs, so Night returns -1 and the
				// unfiltered default sorts after it.
				if ((Mode & m) != 0 != ((filter.Mode & m) != 0)) return (Mode & m) == 0 ? 1 : -1;
				// When both have different bits within the same mask, the first such mask records
				// a tie-break from the whole Mode integer. Later masks can still decide the order
				// by presence alone.
				if (diff != 0 || ((int)Mode & (int)m) == ((int)filter.Mode & (int)m)) continue;
				diff = (int) Mode < (int) filter.Mode ? -1 : 1;
			}
			// Keys are compared only when the modes tie and both filters have keys; the count
			// check above has already made the counts equal.
			if (diff != 0 || GlobalKeys == null || filter.GlobalKeys == null) return diff;
			// Keys are sorted by name so insertion order does not matter. For the same name, a
			// required key sorts before a forbidden one.
			List<KeyValuePair<string, bool>> keys = GlobalKeys.OrderBy(kv => kv.Key).ToList();
			List<KeyValuePair<string, bool>> keys2 = filter.GlobalKeys.OrderBy(kv => kv.Key).ToList();
			for (int i = 0; i < keys.Count; ++i)
			{
				int cmpName = string.Compare(keys[i].Key, keys2[i].Key, StringComparison.Ordinal);
				if (cmpName != 0) return cmpName;
				if (keys[i].Value != keys2[i].Value) return keys[i].Value ? -1 : 1;
			}
			return diff;
		}
	}

	public class ConfigFile: global::CreatureLevelControl.ConfigFile
	{
		/// <summary>
		/// Parsed configs keyed by lowercased section name; repeated sections with the same name
		/// fill one shared entry.
		/// </summary>
		private readonly Dictionary<string, CreatureConfig> configs = new();

		/// <summary>
		/// Merges inConfig into newConfig filter by filter. A filter found only in inConfig is
		/// stored as that same instance, and one found in both is combined through assigner. One
		/// found only in newConfig is left as is. The key list is copied first because newConfig is
		/// written during the loop.
		/// </summary>
		private static void assignConfig<T>(Assigner<T> assigner,
			SortedDictionary<CreatureFilter, T> newConfig,
			SortedDictionary<CreatureFilter, T> inConfig) where T : class
		{
			foreach (CreatureFilter filter in newConfig.Keys.Concat(inConfig.Keys).ToList())
			{
				if (!newConfig.TryGetValue(filter, out T val))
				{
					if (inConfig.TryGetValue(filter, out T thisConfig))
						newConfig[filter] = thisConfig;
				}
				else
				{
					if (!inConfig.TryGetValue(filter, out T thatConfig)) continue;
					assigner(ref val, thatConfig);
					newConfig[filter] = val;
				}
			}
		}

		/// <summary>
		/// Value-typed settings are not combined: an entry already in newConfig wins, so the first
		/// matching name in Process decides.
		/// </summary>
		internal static void MergeValueConfig<T>(SortedDictionary<CreatureFilter, T> newConfig,
			SortedDictionary<CreatureFilter, T> inConfig) where T : struct
		{
			foreach (CreatureFilter filter in newConfig.Keys.Concat(inConfig.Keys).ToList())
			{
				if (!newConfig.ContainsKey(filter) && inConfig.TryGetValue(filter, out T thisConfig))
					newConfig[filter] = thisConfig;
			}
		}

		/// <summary>
		/// Four lowercased names a creature can be addressed by: prefab name, name token,
		/// current-language name and English name; duplicates are kept.
		/// </summary>
		private static List<string> prefabLocalizations(Character prefab) =>
			new() { prefab.gameObject.name.ToLower(), prefab.m_name.ToLower(),
				Localization.instance.Localize(prefab.m_name).ToLower(), CreatureLevelControl.englishLocalization.Localize(prefab.m_name).ToLower() };

		/// <summary>
		/// Three lowercased spellings of a biome (enum name, current-language name, English name),
		/// with duplicates removed.
		/// </summary>
		private static List<string> biomeLocalizations(Heightmap.Biome biome) => new string[]
			{ biome.ToString().ToLower(), Localization.instance.Localize("$biome_" + biome.ToString().ToLower()).ToLower(),
			CreatureLevelControl.englishLocalization.Localize("$biome_" + biome.ToString().ToLower()).ToLower() }.Distinct().ToList();

		public Dictionary<string, CreatureConfig> Process()
		{
			Dictionary<string, CreatureConfig> outConfigs = new();
			// This fixed order decides which single biome a creature that spawns in several
			// belongs to; biomes not listed follow after it.
			Heightmap.Biome[] biomeOrder = {
				Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Ocean,
				Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains,
				Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
			};
			biomeOrder = biomeOrder.Concat(knownBiomes.Where(b => !biomeOrder.Contains(b))).ToArray();

			// Map out what creatures can spawn in which biomes and find the average base health
			Dictionary<Heightmap.Biome, List<GameObject>> spawnLists = new();
			SpawnSystem spawners = ZNetScene.instance.GetPrefab("_ZoneCtrl").GetComponent<SpawnSystem>();
			// Counts only spawns without a required global key whose prefab has a Character,
			// grouped by prefab name.
			foreach (IGrouping<string, SpawnSystem.SpawnData> group in spawners.m_spawnLists.SelectMany(s => s.m_spawners
				.Where(p => p.m_requiredGlobalKey == "" && p.m_prefab.gameObject.GetComponent<Character>())
				.GroupBy(p => p.m_prefab.name)))
			{
				// The biome flags of all of a prefab's spawn entries are ORed together, and the
				// prefab is put under the first biome of biomeOrder it has. For example, a
				// creature spawning in BlackForest and Swamp is listed only under BlackForest.
				Heightmap.Biome biome = group.Aggregate(Heightmap.Biome.None, (a, p) => a | p.m_biome);
				foreach (Heightmap.Biome compareBiome in biomeOrder)
				{
					if (!biome.HasFlag(compareBiome)) continue;
					if (!spawnLists.TryGetValue(compareBiome, out List<GameObject> prefabs))
						prefabs = spawnLists[compareBiome] = new List<GameObject>();
					prefabs.Add(group.First().m_prefab);
					break;
				}
			}

			// Ceiling of the mean m_health; for example, 20 and 25 average 22.5, which is stored
			// as 23.
			averageBiomeCreatureHealth = spawnLists.ToDictionary(kv => kv.Key,
				kv => Mathf.CeilToInt(kv.Value.Average(prefab => prefab.GetComponent<Character>().m_health)));

			// Assemble what prefab names belong to which biome group
			foreach (KeyValuePair<Heightmap.Biome, List<GameObject>> kv in spawnLists)
			{
				List<string> prefabNames = kv.Value
					.SelectMany(prefab => prefabLocalizations(prefab.GetComponent<Character>())).ToList();
				// Each localized biome name becomes a group holding every name of that biome's
				// creatures, unless a group with that name already exists.
				foreach (string biomeName in biomeLocalizations(kv.Key).Where(biomeName => !groups.ContainsKey(biomeName)))
				{
					groups[biomeName] = prefabNames;
				}
			}

			// Every non-player Character prefab is checked, not only those found in spawn lists.
			foreach (Character creature in ZNetScene.instance.m_prefabs.Select(p => p.GetComponent<Character>()).Where(c => c && !c.IsPlayer()))
			{
				List<string> names = prefabLocalizations(creature);

				// Loops over a copy, so the names list passed to resolveGroupsForName may change
				// without breaking the enumeration.
				foreach (string name in names.ToArray()) resolveGroupsForName(names, name);
				// Name order sets precedence: the creature's own names, then group names, then
				// 'boss' or 'creature', then 'all'. The first match seeds outConfig, and later
				// matches go through the assigners or are ignored for value settings.
				names.Add(creature.IsBoss() ? "boss" : "creature");
				names.Add("all");

				foreach (string name in names)
				{
					if (!configs.TryGetValue(name, out CreatureConfig configGroup))
						continue;
					// A CreatureConfig is created only for creatures with at least one matching
					// section, keyed by m_name.
					if (!outConfigs.TryGetValue(creature.m_name, out CreatureConfig outConfig))
						outConfig = outConfigs[creature.m_name] = new CreatureConfig();

					assignConfig(AssignConfig, outConfig.worldLevelToStars, configGroup.worldLevelToStars);
					MergeValueConfig(outConfig.sizeScalingFactor, configGroup.sizeScalingFactor);
					assignConfig(AssignConfig, outConfig.baseHealth, configGroup.baseHealth);
					assignConfig(AssignConfig, outConfig.healthGainPerStar, configGroup.healthGainPerStar);
					assignConfig(AssignConfig, outConfig.baseDamage, configGroup.baseDamage);
					assignConfig(AssignConfig, outConfig.damageGainPerStar, configGroup.damageGainPerStar);
					assignConfig(AssignConfig, outConfig.attackSpeedGainPerStar, configGroup.attackSpeedGainPerStar);
					assignConfig(AssignConfig, outConfig.movementSpeedGainPerStar, configGroup.movementSpeedGainPerStar);
					assignConfig(AssignConfig, outConfig.baseMovementSpeed, configGroup.baseMovementSpeed);
					assignConfig(AssignConfig, outConfig.baseAttackSpeed, configGroup.baseAttackSpeed);
					assignConfig(AssignConfig, outConfig.spawnAmount, configGroup.spawnAmount);
					assignConfig(AssignConfig, outConfig.sectorCount, configGroup.sectorCount);
					assignConfig(AssignConfig, outConfig.sectorStars, configGroup.sectorStars);
					assignConfig(AssignConfig, outConfig.worldLevelToLootAmount, configGroup.worldLevelToLootAmount);
					assignConfig(AssignConfig, outConfig.worldLevelToLootPerStar, configGroup.worldLevelToLootPerStar);

					assignConfig(AssignEnumConfig, outConfig.worldLevelToCreatureEffect, configGroup.worldLevelToCreatureEffect);
					assignConfig(AssignEnumConfig, outConfig.worldLevelToCreatureEffectFactor, configGroup.worldLevelToCreatureEffectFactor);
					// Boss affixes have no filter layer, so they are merged directly.
					AssignEnumConfig(ref outConfig.worldLevelToBoss, configGroup.worldLevelToBoss);
					AssignEnumConfig(ref outConfig.worldLevelToBossAffixFactor, configGroup.worldLevelToBossAffixFactor);
					assignConfig(AssignEnumConfig, outConfig.worldLevelToInfusion, configGroup.worldLevelToInfusion);
					assignConfig(AssignEnumConfig, outConfig.worldLevelToDamageTakenModifier, configGroup.worldLevelToDamageTakenModifier);
				}

				// Creatures with no matching section get no entry and skip the world-level fill.
				if (!outConfigs.TryGetValue(creature.m_name, out CreatureConfig globalCreatureConfig)) continue;
				// Every per-world-level setting goes through fillWorldLevels after all names are
				// merged. sizeScalingFactor holds one float per filter and is not filled.
				foreach (Dictionary<int, float[]> config in globalCreatureConfig.worldLevelToStars.Values)
					fillWorldLevels(config);
				foreach (Dictionary<int, Dictionary<CreatureExtraEffect, float[]>> c in globalCreatureConfig.worldLevelToCreatureEffect.Values)
					fillWorldLevels(c);
				foreach (Dictionary<int, Dictionary<CreatureExtraEffect, float[]>> c in globalCreatureConfig.worldLevelToCreatureEffectFactor.Values)
					fillWorldLevels(c);
				fillWorldLevels(globalCreatureConfig.worldLevelToBoss);
				fillWorldLevels(globalCreatureConfig.worldLevelToBossAffixFactor);
				foreach (Dictionary<int, Dictionary<CreatureInfusion, float[]>> c in globalCreatureConfig.worldLevelToInfusion.Values)
					fillWorldLevels(c);
				foreach (Dictionary<int, Dictionary<ModifyDamage, float[]>> c in globalCreatureConfig.worldLevelToDamageTakenModifier.Values)
					fillWorldLevels(c);

				foreach (Dictionary<int, float[]> config in globalCreatureConfig.baseHealth.Values)
					fillWorldLevels(config);
				foreach (Dictionary<int, float?> config in globalCreatureConfig.healthGainPerStar.Values)
					fillWorldLevels(config);
				foreach (Dictionary<int, Dictionary<ModifyDamage, float[]>> config in globalCreatureConfig.baseDamage.Values)
					fillWorldLevels(config);
				foreach (Dictionary<int, float?> config in globalCreatureConfig.damageGainPerStar.Values)
					fillWorldLevels(config);
				foreach (Dictionary<int, float?> config in globalCreatureConfig.movementSpeedGainPerStar.Values)
					fillWorldLevels(config);
				foreach (Dictionary<int, float[]> config in globalCreatureConfig.baseMovementSpeed.Values)
					fillWorldLevels(config);
				foreach (Dictionary<int, float[]> config in globalCreatureConfig.baseAttackSpeed.Values)
					fillWorldLevels(config);
				foreach (Dictionary<int, float?> config in globalCreatureConfig.attackSpeedGainPerStar.Values)
					fillWorldLevels(config);
				foreach (Dictionary<int, float[]> config in globalCreatureConfig.spawnAmount.Values)
					fillWorldLevels(config);
				foreach (Dictionary<int, float[]> config in globalCreatureConfig.sectorCount.Values)
					fillWorldLevels(config);
				foreach (Dictionary<int, float[]> config in globalCreatureConfig.sectorStars.Values)
					fillWorldLevels(config);
				foreach (Dictionary<int, float[]> config in globalCreatureConfig.worldLevelToLootAmount.Values)
					fillWorldLevels(config);
				foreach (Dictionary<int, float?> config in globalCreatureConfig.worldLevelToLootPerStar.Values)
					fillWorldLevels(config);
			}

			return outConfigs;
		}

		/// <summary>
		/// Collects every filtered subsection under parentSection, recursing into each one found.
		/// Mode, biome, key_ and nokey_ subsections each add their condition to the filters of
		/// their children.
		/// </summary>
		private SortedDictionary<CreatureFilter, Section> getSections(Section parentSection)
		{
			// The unfiltered default filter maps to the parent section itself.
			SortedDictionary<CreatureFilter, Section> sections = new() { [new CreatureFilter()] = parentSection };
			foreach (CreatureMode mode in ((CreatureMode[])Enum.GetValues(typeof(CreatureMode))).Where(v => v != CreatureMode.Default))
				addSectionsForLocalizations(mode, new[] { mode.ToString().ToLower() });
			foreach (Heightmap.Biome biome in knownBiomes)
				addSectionsForLocalizations(biomeToCreatureMode(biome), biomeLocalizations(biome));
			addKeysWithPrefix("key_", true);
			addKeysWithPrefix("nokey_", false);
			return sections;

			void addSectionsForLocalizations(CreatureMode mode, IEnumerable<string> localizations)
			{
				// Uses the first spelling that exists as a subsection, so a biome can be written
				// in English or in the current language.
				Section? thisSection = localizations.Select(localizedKey => section(parentSection, localizedKey))
					.FirstOrDefault(section => section != null);
				if (thisSection == null) return;
				// Recursion lets filters nest. For example, 'night' containing 'tamed' yields
				// Night for the night section and Night|Tamed for the inner one. A later entry
				// that compares equal replaces an earlier one.
				foreach (KeyValuePair<CreatureFilter, Section> kv in getSections(thisSection))
				{
					CreatureFilter filter = kv.Key;
					filter.Mode |= mode;
					sections[filter] = kv.Value;
				}
			}

			void addKeysWithPrefix(string prefix, bool present)
			{
				foreach (string key in parentSection.KeysWithPrefix(prefix))
				{
					Section? thisSection = section(parentSection, key);
					if (thisSection == null) continue;
					foreach (KeyValuePair<CreatureFilter, Section> kv in getSections(thisSection))
					{
						CreatureFilter filter = kv.Key;
						// The dictionary is copied because the struct copy still shares the
						// GlobalKeys instance returned by the recursive call.
						filter.GlobalKeys = filter.GlobalKeys != null ? new Dictionary<string, bool>(filter.GlobalKeys) : new Dictionary<string, bool>();
						// 'key_X' requires global key X, and 'nokey_X' requires it to be absent.
						filter.GlobalKeys[key.Substring(prefix.Length)] = present;
						sections[filter] = kv.Value;
					}
				}
			}
		}

		/// <summary>
		/// Parses one top-level creature section into the CreatureConfig for its lowercased name,
		/// filling each setting for every filtered subsection.
		/// </summary>
		protected override void ParsePrimarySection(Section creatureSection)
		{

			string key = creatureSection.dictKey.ToLower();
			if (!configs.TryGetValue(key, out CreatureConfig creatureConfig))
				configs[key] = creatureConfig = new CreatureConfig();

			SortedDictionary<CreatureFilter, Section> sections = getSections(creatureSection);
			AssignCreatureMode(ParseWorldlevelToFloatMap, creatureConfig.worldLevelToStars, sections, "stars");
			AssignCreatureMode(ParseWorldlevelToFloatMap, creatureConfig.worldLevelToLootAmount, sections, "loot");
			AssignCreatureMode(ParseWorldlevelToSingleScalar<float>, creatureConfig.worldLevelToLootPerStar, sections, "loot per star");
			AssignCreatureMode(ParseScalarFromObject<float>, creatureConfig.sizeScalingFactor, sections, "size");
			AssignCreatureMode(ParseWorldlevelToFloatMap, creatureConfig.baseHealth, sections, "health");
			AssignCreatureMode(ParseWorldlevelToSingleScalar<float>, creatureConfig.healthGainPerStar, sections, "health per star");
			AssignCreatureMode(ParseEnumConfig<ModifyDamage>, creatureConfig.baseDamage, sections, "damage");
			AssignCreatureMode(ParseWorldlevelToSingleScalar<float>, creatureConfig.damageGainPerStar, sections, "damage per star");
			AssignCreatureMode(ParseWorldlevelToFloatMap, creatureConfig.baseAttackSpeed, sections, "attack speed");
			AssignCreatureMode(ParseWorldlevelToSingleScalar<float>, creatureConfig.attackSpeedGainPerStar, sections, "attack speed per star");
			AssignCreatureMode(ParseWorldlevelToFloatMap, creatureConfig.baseMovementSpeed, sections, "movement speed");
			AssignCreatureMode(ParseWorldlevelToSingleScalar<float>, creatureConfig.movementSpeedGainPerStar, sections, "movement speed per star");
			AssignCreatureMode(ParseEnumConfig<ModifyDamage>, creatureConfig.worldLevelToDamageTakenModifier, sections, "damage taken");
			AssignCreatureMode(ParseWorldlevelToFloatMap, creatureConfig.spawnAmount, sections, "amount");
			AssignCreatureMode(ParseEnumConfig<CreatureExtraEffect>, creatureConfig.worldLevelToCreatureEffect, sections, "effect");
			AssignCreatureMode(ParseEnumConfig<CreatureExtraEffect>, creatureConfig.worldLevelToCreatureEffectFactor, sections, "effect power");
			// Boss affixes are read only from the top creature section, ignoring filters.
			ParseEnumConfig(ref creatureConfig.worldLevelToBoss, creatureSection, "affix");
			ParseEnumConfig(ref creatureConfig.worldLevelToBossAffixFactor, creatureSection, "affix power");
			AssignCreatureMode(ParseEnumConfig<CreatureInfusion>, creatureConfig.worldLevelToInfusion, sections, "infusion");

			// The sector subsection gets its own filter tree for count and stars.
			using (Section? sectorSection = section(creatureSection, "sector"))
			{
				if (sectorSection != null)
				{
					SortedDictionary<CreatureFilter, Section> sectorSections = getSections(sectorSection);
					AssignCreatureMode(ParseWorldlevelToFloatMap, creatureConfig.sectorCount, sectorSections, "count");
					AssignCreatureMode(ParseWorldlevelToFloatMap, creatureConfig.sectorStars, sectorSections, "stars");
					// The default filter points at sectorSection itself, which the using block
					// disposes, so it is removed before the subsections are disposed.
					sectorSections.Remove(new CreatureFilter());
					foreach (Section subSection in sectorSections.Values)
						subSection.Dispose();
				}
				// Likewise, the default entry here is creatureSection, which this method does not
				// dispose.
				sections.Remove(new CreatureFilter());
				foreach (Section subSection in sections.Values)
					subSection.Dispose();
			}
		}

		/// <summary>
		/// For each filtered section, the parser starts from the value currently stored for the
		/// unfiltered filter, or default(T) if there is none yet. The result is stored under that
		/// filter only when the parser returns true.
		/// </summary>
		private static void AssignCreatureMode<T>(ParserDelegate<T> parser, 
			SortedDictionary<CreatureFilter, T> target,
			SortedDictionary<CreatureFilter, Section> sections, string key)
		{
			foreach (KeyValuePair<CreatureFilter, Section> kv in sections)
			{
				target.TryGetValue(new CreatureFilter(), out T defaultValue);
				if (!parser(ref defaultValue, kv.Value, key)) continue;
				target[kv.Key] = defaultValue;
			}
		}

		/// <summary>
		/// Adds a warning for each group whose star chances, creature effect chances, infusion
		/// chances or boss affix chances add up to more than 100%.
		/// </summary>
		protected override void Verify()
		{
			foreach (KeyValuePair<string, CreatureConfig> configKv in configs)
			{
				foreach (KeyValuePair<CreatureFilter, Dictionary<int, float[]>> filterKv in configKv.Value.worldLevelToStars)
				{
					float[]? lastWarned = null;
					foreach (KeyValuePair<int, float[]> worldLevelKv in filterKv.Value)
					{
						// A null array passes, as does a sum up to 100 within a small float
						// tolerance. A failing array equal to the last one reported is skipped, so
						// consecutive world levels with the same setting give one warning.
						if (!(worldLevelKv.Value?.Sum() > 100.0001f) || (lastWarned != null && lastWarned.SequenceEqual(worldLevelKv.Value))) continue;
						lastWarned = worldLevelKv.Value;
						configWarnings.Add(
							$"{configKv.Key}{(filterKv.Key.Equals(new CreatureFilter()) ? "" : $" in {filterKv.Key} mode")} has a sum of probabilities greater than 100% for its 'stars' setting at world level {worldLevelKv.Key}. Note that the sum of probabilites for individual star levels MUST be equal or lower than 100%, otherwise probabilities exceeding 100% will be ignored.\nWith the current configuration this group would have the following base probabilities: {string.Join(", ", API.zeroProbabilities(worldLevelKv.Value).Select((p, i) => $"{i} stars: {p}%"))}.");
					}
				}

				verifyWorldLevelFloatConfigs(configKv.Value.worldLevelToCreatureEffect, CreatureLevelControl.customCreatureAffixChances, "creature special effect", configKv);
				verifyWorldLevelFloatConfigs(configKv.Value.worldLevelToInfusion, CreatureLevelControl.customCreatureInfusionChances, "creature infusion", configKv);
				SortedDictionary<CreatureFilter, Dictionary<int, Dictionary<BossAffix, float[]>>> bossAffixConfigs = new();
				// Boss affixes are wrapped under the default filter so the same check applies to
				// them.
				if (configKv.Value.worldLevelToBoss != null) bossAffixConfigs[new CreatureFilter()] = configKv.Value.worldLevelToBoss;
				verifyWorldLevelFloatConfigs(bossAffixConfigs, CreatureLevelControl.customBossAffixChances, "boss affix", configKv);
			}

			// Checks the chances per filter, world level and star count, filling unconfigured enum
			// values with their global defaults.
			void verifyWorldLevelFloatConfigs<T>(SortedDictionary<CreatureFilter, Dictionary<int, Dictionary<T, float[]>>> dict,
				Dictionary<T, ConfigEntry<float>> defaultsDict, string nameString, KeyValuePair<string, CreatureConfig> configKv) where T : struct, IConvertible
			{
				foreach (KeyValuePair<CreatureFilter, Dictionary<int, Dictionary<T, float[]>>> outerKv in dict)
				{
					Dictionary<T, float>? lastWarned = null;
					foreach (KeyValuePair<int, Dictionary<T, float[]>> kv in outerKv.Value)
						for (int i = kv.Value.Values.Select(v => (v ?? new float[1]).Length).DefaultIfEmpty(1).Max(), j = 0; j < i; ++j)
						{
							bool known = false;
							Dictionary<T, float> dictMessage = new();
							Dictionary<T, float> messageValues = new();
							// Enum values equal to 0 are skipped.
							foreach (T e in ((T[])Enum.GetValues(typeof(T))).Where(e => e.ToInt32(CultureInfo.InvariantCulture) != 0))
							{
								float value;
								if (kv.Value.TryGetValue(e, out float[] arr) && arr != null && arr.Length != 0)
								{
									// Shorter arrays repeat their last value; for example, [10,
									// 20] gives 20 for 3 stars.
									value = arr[j < arr.Length ? j : arr.Length - 1];
									messageValues[e] = value;
								}
								else
								{
									// Unconfigured entries take the global default chance from
									// config.
									value = defaultsDict[e].Value;
									if (value > 0f)
										known = true;
								}
								dictMessage[e] = value;
							}
							// Warns only when three things hold: configured plus default chances
							// exceed 101.1, the configured chances alone are not within 1.1 of
							// 100, and the values differ from the last warning. For example,
							// configured chances of 60 and 30 with a default of 20 give 110 and
							// 90, so it warns and lists the defaults too.
							if (!(dictMessage.Values.Sum() > 101.1f
									&& Mathf.Abs(messageValues.Values.Sum() - 100f) > 1.1f
									&& (lastWarned == null || !lastWarned.SequenceEqual(dictMessage)))) continue;
							bool subunitary = messageValues.Values.Sum() < 100f;
							lastWarned = dictMessage;
							configWarnings.Add(
								$"{configKv.Key}{(outerKv.Key.Equals(new CreatureFilter()) ? "" : $" in configuration {outerKv.Key}")} has a sum of {nameString} chances greater than 100% for {j} stars at world level {kv.Key}{(known && subunitary ? " (including default probabilities from config)" : "")}. Some effects may not happen at all with the current configuration. Specified chances are: {string.Join(", ", (subunitary ? dictMessage : messageValues).Select(kv => $"{kv.Key}: {kv.Value}%"))}.");
						}
				}
			}
		}

		/// <summary>
		/// Combines input into current, possibly replacing the current value through the ref.
		/// </summary>
		private delegate void Assigner<T>(ref T current, T input);
	}

	/// <summary>
	/// Binds this parser to the creature config file state: instantiation, processing into
	/// PrefabConfig, file pattern, edit button text, synced file data and the enable toggle.
	/// </summary>
	public class Loader: global::CreatureLevelControl.ConfigFile.Loader
	{
		public global::CreatureLevelControl.ConfigFile InstantiateConfig() => new ConfigFile();
		/// <summary>
		/// Runs Process on the current creature config file and publishes the merged per-creature
		/// result.
		/// </summary>
		public void ProcessConfig() => CreatureLevelControl.PrefabConfig = CreatureLevelControl.creatureConfigFile.Process();
		public global::CreatureLevelControl.ConfigFile? ConfigFile { get => CreatureLevelControl.creatureConfigFile; set => CreatureLevelControl.creatureConfigFile = (ConfigFile)value; }
		/// <summary>
		/// Matches every YAML file whose name begins with CreatureConfig.
		/// </summary>
		public string FilePattern => "CreatureConfig*.yml";
		public string EditButtonName => LocalizationWrapper.getTranslation("Edit Creature YAML config");
		public CustomSyncedValue<List<string>> FileData => CreatureLevelControl.creatureConfigFileData;
		public bool Enabled => Utils.GetToggle(CreatureLevelControl.creatureConfigFileActive);
	}
}
