/*
 * Resolves creature and item settings from the loaded config dictionaries, picking values by world
 * level and by the creature's star level, and also handles weighted rolls, server-time sync over
 * RPC, embedded resources and new ZDO ids. For filtered settings, ModeReader turns a creature's
 * config (or a default when it has none) into filter/thunk pairs. CreatureModeChooser then builds
 * the character's current mode flags (tamed, biome, day/night, dungeon) and feeds each matching
 * entry, in dictionary order, to an accumulator. The accumulator either stops at the first usable
 * value or merges all matches. For server time, the Harmony postfix registers the RPC handlers per
 * connection, which RequestServerTime depends on, and the reply lands in serverTime.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CreatureLevelControl;

public static class Utils
{

	public static bool GetToggle(this ConfigEntry<Toggle> toggle) => toggle.Value == Toggle.On;

	/// <summary>
	/// Splits on commas and parses each piece with the invariant culture; a piece that does not
	/// parse becomes 0 instead of failing, so "10,x,5" gives [10, 0, 5]. Index i holds the weight
	/// for level i + 1 in LevelFromProbabilities.
	/// </summary>
	public static float[] ParseStringProbabilities(string probabilities) => probabilities.Split(',')
		.Select(str => float.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
			? value
			: 0).ToArray();

	/// <summary>
	/// Rolls a level from percentage weights by subtracting each weight from a roll in 0..100 until
	/// the remainder goes negative. Example: weights [50, 30, 20] and a roll of 65 give 65 - 50 =
	/// 15, then 15 - 30 = -15, so the result is level 2.
	/// </summary>
	public static int LevelFromProbabilities(float[] probabilities)
	{
		double val = UnityEngine.Random.Range(0f, 100f);
		for (int i = 0; i < probabilities.Length; i++)
		{
			val -= probabilities[i];
			if (val < 0)
			{
				return 1 + i;
			}
		}

		// Reached when the weights sum to less than the roll. The result is then the level of the
		// first non-zero weight. First throws if the array is empty or all weights are zero.
		return 1 + probabilities.Select((p, i) => new { p, i })
			.Where(v => v.p != 0f).Select(v => v.i).First();
	}

	private delegate U FromConfigReader<in T, out U>(T configGetter);
	
	/// <summary>
	/// Mutable holder for a value type, so a lambda can write into it through an out argument;
	/// lambdas cannot capture the enclosing method's out parameters.
	/// </summary>
	public class IHateCSharpStruct<T> where T : struct { public T value; }

	/// <summary>
	/// Receives the running result by ref together with a newly read value; returning true ends the
	/// scan over the remaining filters.
	/// </summary>
	private delegate bool CreatureModeAccumulator<T>(ref T current, T input);

	/// <summary>
	/// Replaces the result with the latest input and stops once a non-null value arrives, so the
	/// first matching filter that yields a value wins.
	/// </summary>
	private static bool CreatureModeDefaultAccumulator<T>(ref T? current, T? input) where T : struct
	{
		current = input;
		return input is not null;
	}

	private static bool CreatureModeDefaultAccumulator<T>(ref T current, T input) where T : class
	{
		current = input;
		return input is not null;
	}

	/// <summary>
	/// Each mode value is a thunk, so a filter's config entry is only read if that filter matches
	/// the character.
	/// </summary>
	private struct ModeInfo<T>
	{
		public Character character;
		public IEnumerable<KeyValuePair<CreatureConfig.CreatureFilter, Func<T>>> modes;
	}

	/// <summary>
	/// With no creature config, it yields a single entry: an empty filter returning defaultValue.
	/// Otherwise it maps each entry of the sorted filter dictionary to a thunk around configReader.
	/// The Select is deferred, so configReader runs only when CreatureModeChooser invokes a thunk.
	/// </summary>
	private static ModeInfo<U> ModeReader<T, U>(Character character,
		FromConfigReader<T, U> configReader,
		Func<CreatureConfig, SortedDictionary<CreatureConfig.CreatureFilter, T>> configGetter,
		U defaultValue)
	{
		ModeInfo<U> modeInfo = new()
		{
			character = character
		};
		CreatureConfig? creatureConfig = readCharacterConfig(character);
		modeInfo.modes = creatureConfig is null
			? new[]
				{ new KeyValuePair<CreatureConfig.CreatureFilter, Func<U>>(new CreatureConfig.CreatureFilter(), () => defaultValue) }
			: configGetter(creatureConfig)
				.Select(kv =>
					new KeyValuePair<CreatureConfig.CreatureFilter, Func<U>>(kv.Key, () => configReader(kv.Value)));
		return modeInfo;
	}

	private static T CreatureModeChooser<T>(T initialValue, CreatureModeAccumulator<T> accumulator,
		ModeInfo<T> modeInfo)
	{
		T output = initialValue;
		// A lone entry with an empty filter, which covers the no-config default, is applied
		// unconditionally and skips the mode, biome and global-key checks.
		if (modeInfo.modes.Count() == 1 && modeInfo.modes.First().Key.Equals(new CreatureConfig.CreatureFilter()))
		{
			accumulator(ref output, modeInfo.modes.First().Value());
			return output;
		}

		Character character = modeInfo.character;
		// Override starts set, so a filter whose mode is only Override matches every character.
		CreatureConfig.CreatureMode creatureMode = CreatureConfig.CreatureMode.Override;
		// The Tamed flag is only considered when the character's net view has a ZDO.
		if (character.m_nview?.GetZDO() is not null && character.IsTamed())
		{
			creatureMode |= CreatureConfig.CreatureMode.Tamed;
		}

		// Biome, day/night and dungeon flags are only added while a local player exists; without
		// one, only Override and Tamed can match.
		if (Player.m_localPlayer)
		{
			// Uses the AI's spawn point, falling back to the player's position. A y of exactly 0
			// is treated as unset and replaced by the character's current position.
			Vector3 monsterSpawnPoint = character.GetBaseAI()?.m_spawnPoint ?? Player.m_localPlayer.transform.position;
			if (monsterSpawnPoint.y == 0f)
			{
				monsterSpawnPoint = character.transform.position;
			}
			creatureMode |= CreatureConfig.biomeToCreatureMode(Heightmap.FindBiome(monsterSpawnPoint));
			creatureMode |= EnvMan.IsDay() ? CreatureConfig.CreatureMode.Day : CreatureConfig.CreatureMode.Night;
			// A spawn point above height 4500 adds the Dungeon flag.
			if (monsterSpawnPoint.y > 4500f)
			{
				creatureMode |= CreatureConfig.CreatureMode.Dungeon;
			}
		}

		foreach (var kv in modeInfo.modes)
		{
			// An entry that lists global keys is skipped unless every listed key's current state
			// equals the required bool.
			if (kv.Key.GlobalKeys is not null && kv.Key.GlobalKeys.Any(kv => ZoneSystem.instance.GetGlobalKey(kv.Key) != kv.Value))
			{
				continue;
			}

			// Subset test: every flag the filter requires must be present. Example: a filter of
			// Tamed|Night matches a tamed creature at night but not a tamed creature by day.
			if ((kv.Key.Mode & creatureMode) != kv.Key.Mode)
			{
				continue;
			}

			// Entries are read in sorted filter order, and only an accumulator returning true
			// stops the scan early.
			if (accumulator(ref output, kv.Value()))
			{
				break;
			}
		}

		return output;
	}

	/// <summary>
	/// Wires the default accumulator with a null start, so the result stays null when no matching
	/// filter yields a value.
	/// </summary>
	private static U? CreatureModeChooser<T, U>(Character character,
		FromConfigReader<T, U?> configReader,
		Func<CreatureConfig, SortedDictionary<CreatureConfig.CreatureFilter, T>> configGetter) where U : struct
		where T : class =>
		CreatureModeChooser(default(U?),
			static (ref U? current, U? input) => CreatureModeDefaultAccumulator(ref current, input),
			ModeReader(character, configReader, configGetter, default(U?)));

	private static U? CreatureModeChooser<T, U>(Character character,
		FromConfigReader<T, U?> configReader,
		Func<CreatureConfig, SortedDictionary<CreatureConfig.CreatureFilter, T>> configGetter) where U : class
		where T : class => CreatureModeChooser(default(U?),
		static (ref U? current, U? input) => CreatureModeDefaultAccumulator(ref current, input),
		ModeReader(character, configReader, configGetter, default(U?)));

	private static T? CreatureModeChooser<T>(Character character,
		FromConfigReader<T, T?> configReader,
		Func<CreatureConfig, SortedDictionary<CreatureConfig.CreatureFilter, T>> configGetter) where T : struct =>
		CreatureModeChooser(default(T?),
			static (ref T? current, T? input) => CreatureModeDefaultAccumulator(ref current, input),
			ModeReader(character, configReader, configGetter, default(T?)));

	/// <summary>
	/// Runs the single-dictionary roll for each matching filter, stopping at the first filter whose
	/// dictionary had any usable key at the current world level, even if that roll picked nothing.
	/// The rand and processed set come from the last filter evaluated; if none was evaluated, they
	/// are the initial roll and an empty set.
	/// </summary>
	public static T? RandomWithProbabilityFromConfig<T>(Character character,
		Func<CreatureConfig, SortedDictionary<CreatureConfig.CreatureFilter, Dictionary<int, Dictionary<T, float[]>>>>
			configGetter, out float rand, out HashSet<T> processedProbabilities) where T : struct
	{
		float randValue = UnityEngine.Random.Range(0f, 100f);
		HashSet<T> probabilities = new();
		T? result = CreatureModeChooser(default(T?), (ref T? output, T? input) =>
			{
				output = input;
				// The probabilities variable has been reassigned by the inner call's out argument,
				// so this checks the set that the current filter produced.
				return probabilities.Count > 0;
			},
			ModeReader(character, (Dictionary<int, Dictionary<T, float[]>>? dict) => RandomWithProbabilityFromConfig(character, dict, out randValue, out probabilities), configGetter, default(T?)));
		rand = randValue;
		processedProbabilities = probabilities;
		return result;
	}

	public static T? RandomWithProbabilityFromConfig<T>(Character character,
		Func<CreatureConfig, Dictionary<int, Dictionary<T, float[]>>?> configGetter, out float rand,
		out HashSet<T> processedProbabilities) where T : struct =>
		RandomWithProbabilityFromConfig(character, ReadFromConfig(character, configGetter), out rand, out processedProbabilities);

	public static T? RandomWithProbabilityFromConfig<T>(Character character,
		Dictionary<int, Dictionary<T, float[]>>? config, out float rand, out HashSet<T> processedProbabilities)
		where T : struct
	{
		// The world level selects the inner dictionary. Each key's weight is taken at the star
		// index, or at the array's last entry when the array is shorter. The first key whose
		// weight drives the roll below zero wins. Example: A:[10], B:[30] with a roll of 25 gives
		// 25 - 10 = 15, then 15 - 30 = -15, so B is returned.
		rand = UnityEngine.Random.Range(0f, 100f);
		HashSet<T> probabilities = new();
		processedProbabilities = probabilities;
		if (config != null && config.TryGetValue(API.GetWorldLevel(), out Dictionary<T, float[]>? dictionary))
		{
			// CreatureExtraEffect is indexed two below the level, other types one below, clamped
			// at 0; a level-3 creature reads index 1 for effects and index 2 otherwise.
			int level = Mathf.Max(0, character.GetLevel() - (typeof(T) == typeof(CreatureExtraEffect) ? 2 : 1));
			foreach (T key in dictionary.Keys)
			{
				float[]? probArray = dictionary[key];
				if (probArray is not { Length: > 0 })
				{
					continue;
				}

				// Only keys with a non-empty array are recorded, and keys after the winning key
				// are never added.
				probabilities.Add(key);
				float prob = level < probArray.Length ? probArray[level] : probArray.Last();
				rand -= prob;
				if (rand < 0)
				{
					return key;
				}
			}
		}

		return null;
	}

	/// <summary>
	/// Adds only keys not already present, so for each key the earliest matching filter wins.
	/// Returning false lets every matching filter contribute.
	/// </summary>
	private static bool enumReaderAccumulator<T, U>(ref Dictionary<T, U> current, Dictionary<T, U> input)
	{
		foreach (KeyValuePair<T, U> kv in input)
		{
			if (!current.ContainsKey(kv.Key))
			{
				current[kv.Key] = kv.Value;
			}
		}

		return false;
	}

	public static U? ReadValueFromEnumWithWorldLevelAndStarsFromConfig<T, U>(Character character, T enumValue,
		Func<CreatureConfig, SortedDictionary<CreatureConfig.CreatureFilter, Dictionary<int, Dictionary<T, U[]>>>>?
			configGetter) where T : struct where U : struct =>
		ReadEnumWithWorldLevelAndStarsFromConfig(character, configGetter).TryGetValue(enumValue, out U value) ? value : null;

	public static U? ReadValueFromEnumWithWorldLevelAndStarsFromConfig<T, U>(this Character character, T enumValue,
		Func<CreatureConfig, Dictionary<int, Dictionary<T, U[]>>>? configGetter) where T : struct where U : struct =>
		ReadEnumWithWorldLevelAndStarsFromConfig(character, configGetter).TryGetValue(enumValue, out U value) ? value : null;

	public static Dictionary<T, U> ReadEnumWithWorldLevelAndStarsFromConfig<T, U>(Character character,
		Func<CreatureConfig, SortedDictionary<CreatureConfig.CreatureFilter, Dictionary<int, Dictionary<T, U[]>>>>?
			configGetter) where T : struct where U : struct =>
		ReadEnumWithWorldLevelAndStarsFromConfig(character, configGetter, out _);

	/// <summary>
	/// mergedUsedStars aliases the out parameter because the lambda cannot capture it; star indexes
	/// are merged with the same first-filter-wins rule as the values.
	/// </summary>
	public static Dictionary<T, U> ReadEnumWithWorldLevelAndStarsFromConfig<T, U>(Character character,
		Func<CreatureConfig, SortedDictionary<CreatureConfig.CreatureFilter, Dictionary<int, Dictionary<T, U[]>>>>?
			configGetter, out Dictionary<T, int> usedStars) where T : struct where U : struct
	{
		Dictionary<T, int> mergedUsedStars = usedStars = new Dictionary<T, int>();
		return CreatureModeChooser(
			new Dictionary<T, U>(),
			enumReaderAccumulator,
			ModeReader(character,
				dict =>
				{
					Dictionary<T, U> values = ReadEnumWithWorldLevelAndStarsFromConfig(character, dict, out Dictionary<T, int> usedStars);
					foreach (KeyValuePair<T, int> kv in usedStars)
					{
						if (!mergedUsedStars.ContainsKey(kv.Key))
						{
							mergedUsedStars[kv.Key] = kv.Value;
						}
					}

					return values;
				}, configGetter, new Dictionary<T, U>()));
	}

	public static Dictionary<T, U> ReadEnumWithWorldLevelAndStarsFromConfig<T, U>(Character character,
		Func<CreatureConfig, Dictionary<int, Dictionary<T, U[]>>>? configGetter)
		where T : struct where U : struct =>
		ReadEnumWithWorldLevelAndStarsFromConfig(character, ReadFromConfig(character, configGetter), out _);

	public static Dictionary<T, U> ReadEnumWithWorldLevelAndStarsFromConfig<T, U>(Character character,
		Func<CreatureConfig, Dictionary<int, Dictionary<T, U[]>>>? configGetter,
		out Dictionary<T, int> usedStars)
		where T : struct where U : struct =>
		ReadEnumWithWorldLevelAndStarsFromConfig(character, ReadFromConfig(character, configGetter), out usedStars);

	/// <summary>
	/// For each key with a non-empty array, the star index is the level minus one, clamped to the
	/// last element. Example: a level-5 creature with an array of length 3 reads index 2.
	/// </summary>
	public static Dictionary<T, U> ReadEnumWithWorldLevelAndStarsFromConfig<T, U>(Character character,
		Dictionary<int, Dictionary<T, U[]>>? config, out Dictionary<T, int> usedStars)
		where T : struct where U : struct
	{
		Dictionary<T, U> values = new();
		usedStars = new Dictionary<T, int>();
		if (config != null && config.TryGetValue(API.GetWorldLevel(), out Dictionary<T, U[]>? dictionary))
		{
			int level = Mathf.Max(0, character.GetLevel() - 1);
			foreach (T key in dictionary.Keys)
			{
				U[]? value = dictionary[key];
				if (value is not { Length: > 0 })
				{
					continue;
				}

				int stars = level < value.Length ? level : value.Length - 1;
				values[key] = value[stars];
				usedStars[key] = stars;
			}
		}

		return values;
	}

	public static T? ReadWithWorldLevelAndStarsFromConfig<T>(Character character,
		Func<CreatureConfig, SortedDictionary<CreatureConfig.CreatureFilter, Dictionary<int, T[]>>> configGetter)
		where T : struct => ReadWithWorldLevelAndStarsFromConfig(character, configGetter, out _);

	public static T? ReadWithWorldLevelAndStarsFromConfig<T>(Character character,
		Func<CreatureConfig, SortedDictionary<CreatureConfig.CreatureFilter, Dictionary<int, T[]>>> configGetter, out int usedStars)
		where T : struct
	{
		// With several matching filters, each evaluated one overwrites starHolder, so usedStars
		// reflects the last filter read.
		IHateCSharpStruct<int> starHolder = new();
		T? val = CreatureModeChooser(character,
			dict => ReadWithWorldLevelAndStarsFromConfig(character, dict, out starHolder.value), configGetter);
		usedStars = starHolder.value;
		return val;
	}

	public static T? ReadWithWorldLevelAndStarsFromConfig<T>(Character character,
		Func<CreatureConfig, Dictionary<int, T[]>>? configGetter) where T : struct =>
		ReadWithWorldLevelAndStarsFromConfig(character, configGetter, out _);

	public static T? ReadWithWorldLevelAndStarsFromConfig<T>(Character character,
		Func<CreatureConfig, Dictionary<int, T[]>>? configGetter, out int usedStars)
		where T : struct => ReadWithWorldLevelAndStarsFromConfig(character, ReadFromConfig(character, configGetter),
		out usedStars);

	/// <summary>
	/// Gives 0 stars and null when the world level has no non-empty array; otherwise the index is
	/// the level minus one, clamped to the array's last slot.
	/// </summary>
	public static T? ReadWithWorldLevelAndStarsFromConfig<T>(Character character, Dictionary<int, T[]>? dict,
		out int usedStars) where T : struct
	{
		T[]? arr = ReadWithWorldLevelFromConfig(dict);
		if (arr is { Length: > 0 })
		{
			int starIndex = Math.Max(character.GetLevel() - 1, 0);
			usedStars = starIndex < arr.Length ? starIndex : arr.Length - 1;
			return arr[usedStars];
		}

		usedStars = 0;
		return null;
	}

	public static T? ReadWithWorldLevelFromConfig<T>(this Character character,
		Func<CreatureConfig, SortedDictionary<CreatureConfig.CreatureFilter, Dictionary<int, T>>> configGetter) where T : class =>
		CreatureModeChooser(character, ReadWithWorldLevelFromConfig, configGetter);

	public static T? ReadWithWorldLevelFromConfig<T>(Character character,
		Func<CreatureConfig, Dictionary<int, T>>? configGetter) where T : class =>
		ReadWithWorldLevelFromConfig(ReadFromConfig(character, configGetter));

	public static T? ReadWithWorldLevelFromConfig<T>(ItemDrop.ItemData item,
		Func<ItemConfig, Dictionary<int, T>>? configGetter) where T : class =>
		ReadWithWorldLevelFromConfig(ReadFromConfig(item, configGetter));

	/// <summary>
	/// Yields null when the config is null or has no entry for the current world level.
	/// </summary>
	private static T? ReadWithWorldLevelFromConfig<T>(Dictionary<int, T>? config) where T : class
	{
		T? val = default;
		config?.TryGetValue(API.GetWorldLevel(), out val);
		return val;
	}

	public static T? ReadWithWorldLevelFromConfig<T>(Character character,
		Func<CreatureConfig, SortedDictionary<CreatureConfig.CreatureFilter, Dictionary<int, T?>>> configGetter) where T : struct =>
		CreatureModeChooser(character, ReadWithWorldLevelFromConfig, configGetter);

	public static T? ReadWithWorldLevelFromConfig<T>(Character character,
		Func<CreatureConfig, Dictionary<int, T?>>? configGetter) where T : struct =>
		ReadWithWorldLevelFromConfig(ReadFromConfig(character, configGetter));

	public static T? ReadWithWorldLevelFromConfig<T>(this ItemDrop.ItemData item,
		Func<ItemConfig, Dictionary<int, T?>>? configGetter) where T : struct =>
		ReadWithWorldLevelFromConfig(ReadFromConfig(item, configGetter));

	public static T? ReadWithWorldLevelFromConfig<T>(ItemDrop item,
		Func<ItemConfig, Dictionary<int, T?>>? configGetter) where T : struct =>
		ReadWithWorldLevelFromConfig(ReadFromConfig(item, configGetter));

	private static T? ReadWithWorldLevelFromConfig<T>(Dictionary<int, T?>? config) where T : struct
	{
		T? val = default;
		config?.TryGetValue(API.GetWorldLevel(), out val);
		return val;
	}

	/// <summary>
	/// Identity reader: returns the stored value of the first matching filter that has one.
	/// </summary>
	public static T? ReadFromConfig<T>(Character character,
		Func<CreatureConfig, SortedDictionary<CreatureConfig.CreatureFilter, T>> configGetter) where T : struct =>
		CreatureModeChooser(character, (T v) => v, configGetter);

	/// <summary>
	/// Null when the character has no creature config or the creature config file is switched off.
	/// </summary>
	public static T? ReadFromConfig<T>(Character character, Func<CreatureConfig, T?> configGetter) where T : struct =>
		readCharacterConfig(character) is not { } creatureConfig ? null : configGetter(creatureConfig);

	/// <summary>
	/// Item configs are keyed by the drop prefab's name; an item without a drop prefab yields null.
	/// </summary>
	public static T? ReadFromConfig<T>(ItemDrop.ItemData item, Func<ItemConfig, T?> configGetter) where T : struct
	{
		GameObject? itemPrefab = item.m_dropPrefab;
		return itemPrefab is null || ReadItemConfig(itemPrefab) is not { } itemConfig
			? null
			: configGetter(itemConfig);
	}

	public static T? ReadFromConfig<T>(ItemDrop item, Func<ItemConfig, T?> configGetter) where T : struct =>
		ReadFromConfig(item.m_itemData, configGetter);

	/// <summary>
	/// Returns null when there is no creature config, despite the non-nullable return type.
	/// </summary>
	public static T ReadFromConfig<T>(Character character, Func<CreatureConfig, T> configGetter) where T : class =>
		readCharacterConfig(character) is not { } creatureConfig ? null! : configGetter(creatureConfig);

	public static T? ReadFromConfig<T>(ItemDrop.ItemData item, Func<ItemConfig, T> configGetter) where T : class
	{
		GameObject? itemPrefab = item.m_dropPrefab;
		return itemPrefab is null || ReadItemConfig(itemPrefab) is not { } itemConfig
			? null
			: configGetter(itemConfig);
	}

	public static T? ReadFromConfig<T>(ItemDrop item, Func<ItemConfig, T> configGetter) where T : class =>
		ReadFromConfig(item.m_itemData, configGetter);

	/// <summary>
	/// Returns null whenever the item config file toggle is off, even if an entry exists.
	/// </summary>
	public static ItemConfig? ReadItemConfig(GameObject itemPrefab)
	{
		if (CreatureLevelControl.itemConfigFileActive.GetToggle() && CreatureLevelControl.ItemConfig.TryGetValue(itemPrefab.name, out ItemConfig? c))
		{
			return c;
		}

		return null;
	}

	private static CreatureConfig? readCharacterConfig(Character character)
	{
		// Strips "(Clone)" from the instance name and uses the registered prefab's
		// Character.m_name as the lookup key, falling back to the instance's own m_name when the
		// scene or prefab is missing.
		string? prefabName = ZNetScene.instance?.GetPrefab(character.name.Replace("(Clone)", ""))?.GetComponent<Character>()?.m_name ?? character.m_name;
		if (CreatureLevelControl.creatureConfigFileActive.GetToggle() && CreatureLevelControl.PrefabConfig.TryGetValue(prefabName, out CreatureConfig? c))
		{
			return c;
		}

		return null;
	}

	/// <summary>
	/// Returns the text of the enum field's Description attribute, or the enum name when the field
	/// has none.
	/// </summary>
	public static string GetEnumDescription(Enum value)
	{
		FieldInfo field = value.GetType().GetField(value.ToString())!;

		if (field.GetCustomAttributes(typeof(DescriptionAttribute), false) is DescriptionAttribute[] attributes &&
			attributes.Any())
		{
			return attributes.First().Description;
		}

		return value.ToString();
	}

	/// <summary>
	/// Lowers m_level by one for the lookup so the star index becomes level minus two, matching the
	/// effect offset used in the roll. The finally block restores the level even if the lookup
	/// throws.
	/// </summary>
	public static float? ReadEffectPowerFromConfig(Character character, CreatureExtraEffect effect)
	{
		try
		{
			--character.m_level;
			return ReadValueFromEnumWithWorldLevelAndStarsFromConfig(character, effect,
				(CreatureConfig c) => c.worldLevelToCreatureEffectFactor);
		}
		finally
		{
			++character.m_level;
		}
	}

	/// <summary>
	/// Holds the local clock until a server reply arrives.
	/// </summary>
	public static DateTime serverTime = DateTime.Now;

	/// <summary>
	/// Does nothing without ZNet. The server sets the time from its own clock. A client sends a
	/// request through the server peer's RPC, so serverTime stays unchanged until the asynchronous
	/// reply is handled.
	/// </summary>
	public static void RequestServerTime()
	{
		ZNet? instance = ZNet.instance;
		if (instance is not null)
		{
			if (instance.IsServer())
			{
				// The rpc argument is unused by the handler, so null is passed.
				onServerTimeReceived(null!, DateTime.Now.Ticks);
			}
			else
			{
				ZNetPeer? peer = instance.GetServerPeer();
				peer?.m_rpc?.Invoke("CLLC GetServerTime");
			}
		}
	}

	private static void onServerTimeReceived(ZRpc rpc, long time)
	{
		serverTime = new DateTime(time);
	}

	private static void onServerTimeRequest(ZRpc rpc)
	{
		rpc.Invoke("CLLC GetServerTime", DateTime.Now.Ticks);
	}

	/// <summary>
	/// The same RPC name gets different handlers per side: the server answers the parameterless
	/// request, and the client accepts the long reply. It is registered on each new connection
	/// because every peer has its own ZRpc.
	/// </summary>
	[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
	private static class AddRPCs
	{
		private static void Postfix(ZNet __instance, ZNetPeer peer)
		{
			if (__instance.IsServer())
			{
				peer.m_rpc.Register("CLLC GetServerTime", onServerTimeRequest);
			}
			else
			{
				peer.m_rpc.Register<long>("CLLC GetServerTime", onServerTimeReceived);
			}
		}
	}

	public static AssetBundle GetAssetBundle(string filename)
	{
		Assembly execAssembly = Assembly.GetExecutingAssembly();
		// Single throws unless exactly one resource name ends with the given filename.
		string resourceName = execAssembly.GetManifestResourceNames().Single(str => str.EndsWith(filename));

		using Stream? stream = execAssembly.GetManifestResourceStream(resourceName);
		return AssetBundle.LoadFromStream(stream);
	}

	public static byte[] ReadEmbeddedFileBytes(string name)
	{
		using MemoryStream memoryStream = new MemoryStream();
		// Resource names are prefixed with "CreatureLevelControl."; a missing resource leaves the
		// stream empty and returns an empty array.
		Assembly.GetExecutingAssembly().GetManifestResourceStream("CreatureLevelControl." + name)?.CopyTo(memoryStream);

		return memoryStream.ToArray();
	}

	/// <summary>
	/// Builds an id from the session id and the manager's counter, retrying until the id is not in
	/// use. The counter advances on every attempt, so a skipped value is never handed out again.
	/// </summary>
	public static ZDOID GenerateNewZDOID()
	{
		ZDOMan instance = ZDOMan.instance;
		ZDOID zdoid = new ZDOID(instance.m_sessionID, instance.m_nextUid++);
		while (instance.GetZDO(zdoid) != null)
		{
			zdoid = new ZDOID(instance.m_sessionID, instance.m_nextUid++);
		}

		return zdoid;
	}
}
