/*
 * Turns a nested object tree of string-keyed mappings, lists and string scalars into typed
 * configuration keyed by world level, recording problems as error and warning text instead of
 * throwing. Parse reads the top-level "groups" mapping into lowercased membership lists and hands
 * every other top-level mapping to the subclass through ParsePrimarySection, then calls Verify.
 * Subclasses read values through Section objects, which remember which keys were read so that
 * disposing a Section can warn about the rest. The Parse* helpers expand a value into a dictionary
 * over levels 0 through defaultWorldLevelDays.Length, and AssignConfig, AssignEnumConfig and
 * fillWorldLevels merge and pad those dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ServerSync;
using UnityEngine;

namespace CreatureLevelControl;

/// <summary>
/// Base for each config kind; one instance collects its own errors and warnings during parsing, and
/// groups maps a lowercase group name to its lowercase member names.
/// </summary>
public abstract class ConfigFile
{
	public readonly List<string> configErrors = new();
	public readonly List<string> configWarnings = new();
	protected readonly Dictionary<string, List<string>> groups = new();
	public static readonly Loader[] loaders = new Loader[] { new CreatureConfig.Loader(), new ItemConfig.Loader() };

	public interface Loader
	{
		ConfigFile InstantiateConfig();

		void ProcessConfig();

		ConfigFile? ConfigFile { get; set; }
		string FilePattern { get; }
		string EditButtonName { get; }
		CustomSyncedValue<List<string>> FileData { get; }
		bool Enabled { get; }
	}

	/// <summary>
	/// Logs every collected warning as one message under the prefix, leaving out the explanatory
	/// sentence when errors exist. Warnings are cleared afterwards so a later call does not log
	/// them again; errors are left untouched.
	/// </summary>
	public void DumpWarnings(string prefix)
	{
		if (configWarnings.Count > 0)
		{
			Debug.LogWarning(prefix + (configErrors.Count > 0 ? "" : " The config file was loaded, but may not yield expected results due to warnings:") + "\n" + string.Join("\n", configWarnings));
			configWarnings.Clear();
		}
	}

	/// <summary>
	/// The first non-null value wins: inConfig is taken only while newConfig is still null. There
	/// are two overloads because a nullable class and a nullable struct are different types in C#.
	/// </summary>
	protected void AssignConfig<T>(ref T? newConfig, T? inConfig) where T : class
	{
		newConfig ??= inConfig;
	}

	protected void AssignConfig<T>(ref T? newConfig, T? inConfig) where T : struct
	{
		newConfig ??= inConfig;
	}

	/// <summary>
	/// Merges at two levels, and values already in newConfig are kept. When newConfig is null, both
	/// dictionary levels are copied but the float arrays are shared. Missing world levels take
	/// inConfig's inner dictionary by reference, and missing enum keys are added to existing
	/// levels. Example: new {1:{A:[5]}} with in {1:{A:[9],B:[3]},2:{A:[1]}} gives
	/// {1:{A:[5],B:[3]},2:{A:[1]}}.
	/// </summary>
	protected void AssignEnumConfig<T>(ref Dictionary<int, Dictionary<T, float[]>>? newConfig, Dictionary<int, Dictionary<T, float[]>>? inConfig) where T : struct, IConvertible
	{
		if (inConfig == null) return;
		newConfig ??= inConfig.ToDictionary(kv => kv.Key, kv => kv.Value.ToDictionary(k => k.Key, k => k.Value));
		foreach (KeyValuePair<int, Dictionary<T, float[]>> kv in inConfig)
		{
			if (!newConfig.ContainsKey(kv.Key))
			{
				newConfig[kv.Key] = kv.Value;
			}
			else
			{
				foreach (KeyValuePair<T, float[]> kv2 in kv.Value)
				{
					if (!newConfig[kv.Key].ContainsKey(kv2.Key))
					{
						newConfig[kv.Key][kv2.Key] = kv2.Value;
					}
				}
			}
		}
	}

	/// <summary>
	/// Appends every group that contains name, directly or through other groups, to groupNames. The
	/// Contains check means a group is expanded only once, which also ends cycles. Group data is
	/// stored lowercased, so name must be lowercase to match. Example: groups a:[wolf], b:[a] with
	/// name "wolf" yields [a, b].
	/// </summary>
	protected void resolveGroupsForName(List<string> groupNames, string name)
	{
		foreach (KeyValuePair<string, List<string>> kv in groups)
		{
			if (!groupNames.Contains(kv.Key) && kv.Value.Contains(name))
			{
				groupNames.Add(kv.Key);
				resolveGroupsForName(groupNames, kv.Key);
			}
		}
	}

	/// <summary>
	/// Pads levels 0 through defaultWorldLevelDays.Length. A gap after the first defined level
	/// copies the last defined value, and levels before it copy the first defined value. Example
	/// with Length 4 and {2:x, 4:y}: level 3 becomes x and levels 0 and 1 become x, giving
	/// x,x,x,x,y. An empty dictionary stays empty because start remains -1 and the second loop does
	/// not run.
	/// </summary>
	protected void fillWorldLevels<T>(Dictionary<int, T>? config)
	{
		if (config == null) return;
		T prev = default!;
		int start = -1;
		for (int i = 0; i <= CreatureLevelControl.defaultWorldLevelDays.Length; i++)
		{
			if (config.TryGetValue(i, out T? value))
			{
				prev = value;
				if (start == -1)
				{
					start = i;
				}
			}
			else if (start != -1)
			{
				config[i] = prev;
			}
		}

		for (int i = 0; i < start; i++)
		{
			config[i] = config[start]!;
		}
	}

	/// <summary>
	/// Converts keys with ToString into a dictionary that compares keys case-insensitively in the
	/// current culture, so later lookups ignore key case.
	/// </summary>
	[JetBrains.Annotations.PublicAPI]
	protected static Dictionary<string, object> castDictToStringDict(Dictionary<object, object> dict) => new(dict.ToDictionary(kv => kv.Key.ToString()!, kv => kv.Value), StringComparer.CurrentCultureIgnoreCase);
	/// <summary>
	/// Returns a child Section only when the value under key is a mapping. Any other non-null value
	/// adds a warning and returns null, and an absent key returns null silently. Callers dispose
	/// the child to get its unknown-key warnings.
	/// </summary>
	protected Section? section(Section parent, string key)
	{
		object? obj = parent.Get(key);
		if (obj is Dictionary<object, object> dict)
		{
			return new Section(castDictToStringDict(dict), key, parent, this);
		}

		if (obj != null)
		{
			configWarnings.Add($"Expected a section containing further configuration values, got {obj.GetType()} for {parent.Path}.{key}");
		}

		return null;
	}

	/// <summary>
	/// A root that is not a mapping adds nothing, but Verify still runs. A group value may be one
	/// string or a list, and null list entries are dropped. Names are lowercased so that
	/// resolveGroupsForName can match them.
	/// </summary>
	public void Parse(object configObj)
	{
		if (configObj is Dictionary<object, object> rawDict)
		{
			Dictionary<string, object> obj = castDictToStringDict(rawDict);
			foreach (KeyValuePair<string, object> kv in obj)
			{
				if (kv.Key == "groups")
				{
					if (kv.Value is Dictionary<object, object> groupsList)
					{
						foreach (KeyValuePair<object, object> kv2 in groupsList)
						{
							string name = kv2.Key.ToString()!;
							List<string> list;
							if (kv2.Value is string str)
							{
								list = new List<string> { str };
							}
							else if (kv2.Value is List<object> lst)
							{
								list = lst.Where(s => s != null).Cast<string>().ToList();
							}
							else
							{
								configErrors.Add("groups." + name + " contains an invalid value (" + (kv2.Value?.GetType().Name ?? "null") + ")");
								continue;
							}

							groups[name.ToLower()] = list.Select(s => s.ToLower()).ToList();
						}
					}
					else
					{
						configErrors.Add("groups must contain a mapping from group to a list of group or creature names");
					}
				}
				else
				{
					// The temporary root wrapper has an empty key, so the child's Path is just the
					// top-level key. The wrapper is never disposed, so top-level keys are not
					// checked for being unknown.
					Section? s = section(new Section(obj, "", null, this), kv.Key);
					if (s != null)
					{
						ParsePrimarySection(s);
						// Disposing after the subclass has parsed the section means every key it
						// read is already known, and only the keys it never touched are reported.
						s.Dispose();
					}
					else
					{
						configErrors.Add("All top-level keys must be a mapping. Got unexpected " + (kv.Value?.GetType().ToString() ?? "null") + " for key '" + kv.Key + "'.");
					}
				}
			}
		}

		Verify();
	}

	protected virtual void Verify()
	{
	}

	protected abstract void ParsePrimarySection(Section primarySection);

	/// <summary>
	/// A view over one mapping that builds dotted paths for messages and tracks which keys callers
	/// asked for.
	/// </summary>
	protected class Section : IDisposable
	{
		private readonly Section? lastSection;
		private readonly Dictionary<string, object?> dict;
		public readonly string dictKey;
		private readonly ConfigFile configFile;
		/// <summary>
		/// An ancestor with an empty key adds no prefix. Example: root "", child "wolf", grandchild
		/// "sector" gives "wolf.sector".
		/// </summary>
		public string Path => (lastSection != null && lastSection.dictKey != "" ? lastSection.Path + "." : "") + dictKey;

		private readonly HashSet<string> knownKeys = new(StringComparer.CurrentCultureIgnoreCase);

		public Section(Dictionary<string, object?> dict, string key, Section? lastSection, ConfigFile file)
		{
			this.dict = dict;
			dictKey = key;
			this.lastSection = lastSection;
			configFile = file;
		}

		/// <summary>
		/// Marks the key as known even when it is absent. A key that is present with a null value
		/// adds an error and returns null, so callers treat it like a missing key.
		/// </summary>
		public object? Get(string key)
		{
			knownKeys.Add(key);
			if (dict.TryGetValue(key, out object? obj))
			{
				if (obj == null)
				{
					configFile.configErrors.Add(Path + "." + key + " cannot be empty");
				}
			}

			return obj;
		}

		/// <summary>
		/// Keys returned here are not marked as known; a caller must still Get each one, or Dispose
		/// will warn about it.
		/// </summary>
		public IEnumerable<string> KeysWithPrefix(string prefix) => dict.Keys.Where(k => k.StartsWith(prefix));

		public void Dispose()
		{
			IEnumerable<string> unknownKeys = dict.Keys.Where(key => !knownKeys.Contains(key)).ToArray();
			if (unknownKeys.Any())
			{
				configFile.configWarnings.Add(Path + " contains unknown keys " + string.Join(", ", unknownKeys));
			}
		}
	}

	/// <summary>
	/// Shared signature of the ref-target parsers, so callers can pass one as a delegate.
	/// </summary>
	protected delegate bool ParserDelegate<T>(ref T? target, Section sect, string key);

	/// <summary>
	/// Handles int, float, bool and Teleportable; any other T fails with default. Floats are parsed
	/// with the invariant culture, so "1.5" works in any locale. Boolean words are matched after
	/// lowercasing. Teleportable maps false to amount 0 and true to int.MaxValue. Each value is
	/// boxed to object before the cast to T because T is generic.
	/// </summary>
	private bool parseScalar<T>(string input, out T output) where T: struct
	{
		if (typeof(int) == typeof(T))
		{
			if (int.TryParse(input, out int res))
			{
				output = (T)(object)res;
				return true;
			}
		}
		else if (typeof(float) == typeof(T))
		{
			if (float.TryParse(input, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float res))
			{
				output = (T)(object)res;
				return true;
			}
		}
		else if (typeof(bool) == typeof(T) || typeof(T) == typeof(ItemConfig.Teleportable))
		{
			string[] falseValues = { "0", "false", "off", "no", "nope", "nah", "-", "hell no", "pls dont", "lol no", "certainly not", "absolutely not" };
			string[] trueValues = { "1", "true", "on", "yes", "yep", "yeah", "+", "hell yeah", "ok", "okay", "k", "yaaas", "certainly", "absolutely" };
			if (falseValues.Contains(input.ToLower()))
			{
				output = typeof(ItemConfig.Teleportable) == typeof(T) ? (T)(object)new ItemConfig.Teleportable { amount = 0 } : (T)(object)false;
				return true;
			}

			if (trueValues.Contains(input.ToLower()))
			{
				output = typeof(ItemConfig.Teleportable) == typeof(T) ? (T)(object)new ItemConfig.Teleportable { amount = int.MaxValue } : (T)(object)true;
				return true;
			}
		}

		output = default;
		return false;
	}

	/// <summary>
	/// Delegates to the nullable overload and leaves target unchanged when that overload fails.
	/// </summary>
	protected bool ParseScalarFromObject<T>(ref T target, Section sect, string key) where T: struct
	{
		T? tmp = null;
		if (ParseScalarFromObject(ref tmp, sect, key))
		{
			target = tmp.Value;
			return true;
		}

		return false;
	}

	/// <summary>
	/// An absent key returns false without an error. A value that is not a string, or a string that
	/// does not parse, adds an error and leaves target unchanged.
	/// </summary>
	protected bool ParseScalarFromObject<T>(ref T? target, Section sect, string key) where T: struct
	{
		if (sect.Get(key) is { } obj)
		{
			if (obj is string str && parseScalar(str, out T val))
			{
				target = val;
				return true;
			}

			configErrors.Add(sect.Path + "." + key + " is not a " + typeof(T).Name + " describing a " + key + " multiplier");
		}

		return false;
	}

	/// <summary>
	/// Fills a struct from a mapping by reflection over its public fields and fails only when T is
	/// primitive or an enum. A field that cannot be converted adds an error and keeps its default,
	/// and the method still returns true. The struct is boxed once so that each SetValue changes
	/// the same object rather than a discarded copy.
	/// </summary>
	private bool parseStructFromDict<T>(Dictionary<object, object> input, out T output, string path) where T: struct
	{
		output = default;
		if (typeof(T).IsPrimitive || typeof(T).IsEnum)
		{
			return false;
		}

		{
			object boxedOutput = output;
			HashSet<string> keys = new();
			foreach (FieldInfo field in typeof(T).GetFields()) 
			{
				if (input.TryGetValue(field.Name, out object obj))
				{
					keys.Add(field.Name);
					object?[] args;
					if (field.FieldType.IsPrimitive || field.FieldType.IsEnum)
					{
						args = new[] { obj, null };
						// The field type is known only at run time, so parseScalar is made generic
						// by reflection; Invoke writes the out value back into args[1].
						if (obj is not string || !(bool)typeof(ConfigFile).GetMethod("parseScalar", BindingFlags.Instance | BindingFlags.NonPublic)!.MakeGenericMethod(field.FieldType).Invoke(this, args)!)
						{
							configErrors.Add(path + "." + field.Name + " is not " + field.FieldType.Name);
							continue;
						}
					}
					else
					{
						args = new[] { obj, null, path + "." + field.FieldType.Name };
						if (obj is not Dictionary<object, object>)
						{
							configErrors.Add(path + "." + field.Name + " is not " + field.FieldType.Name);
							continue;
						}
						// Nested struct fields recurse the same way, with the sub-mapping as
						// input.
						typeof(ConfigFile).GetMethod("parseStructFromDict", BindingFlags.Instance | BindingFlags.NonPublic)!.MakeGenericMethod(field.FieldType).Invoke(this, args);
					}

					field.SetValue(boxedOutput, args[1]);
				}
			}

			// Reports every mapping key that matched no field, listing the allowed field names.
			foreach (object key in input.Keys)
			{
				if (!keys.Contains<object>(key))
				{
					configErrors.Add($"{path} contains invalid key '{key}'. Allowed keys are {string.Join(", ", typeof(T).GetFields().Select(f => f.Name))}.");
				}
			}

			output = (T)boxedOutput;
		}

		return true;
	}

	/// <summary>
	/// A non-list value returns null without an error, so callers can fall through to other shapes.
	/// An entry that cannot be parsed adds an error and stays 0 at its position, and an empty list
	/// gives an empty array.
	/// </summary>
	[JetBrains.Annotations.PublicAPI]
	protected float[]? ParseProbabilityMap(string path, object? value)
	{
		if (value is List<object> probabilities)
		{
			float[] probabilityArray = new float[probabilities.Count];
			for (int i = 0; i < probabilities.Count; ++i)
			{
				if (probabilities[i] is string str && float.TryParse(str, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float prob))
				{
					probabilityArray[i] = prob;
				}
				else
				{
					configErrors.Add($"{path}[{i}] is not a float denoting a probability");
				}
			}

			return probabilityArray;
		}

		return null;
	}

	/// <summary>
	/// Accepts "default" (every level null), a single scalar (the same value at every level), a
	/// mapping from level numbers to values, or a mapping of struct fields applied to every level.
	/// Levels not named in a per-level mapping are left out. The result is target != null, so a
	/// target set before the call still returns true when the key is absent.
	/// </summary>
	protected bool ParseWorldlevelToSingleScalar<T>(ref Dictionary<int, T?>? target, Section sect, string key) where T: struct
	{
		string scalarType = typeof(T).Name;
		if (sect.Get(key) is { } obj)
		{
			if (obj.ToString().ToLower() == "default")
			{
				// Length + 1 entries cover levels 0 through Length inclusive; with Length 4 the
				// keys are 0 to 4.
				target = Enumerable.Repeat(default(T?), CreatureLevelControl.defaultWorldLevelDays.Length + 1).Select((v, i) => new { v, i }).ToDictionary(k => k.i, k => k.v);
			}
			else if (obj is string str && parseScalar(str, out T val))
			{
				target = Enumerable.Repeat((T?)val, CreatureLevelControl.defaultWorldLevelDays.Length + 1).Select((v, i) => new { v, i }).ToDictionary(k => k.i, k => k.v);
			}
			else if (obj is Dictionary<object, object> dict)
			{
				target = new();
				bool firstKey = true;
				foreach (KeyValuePair<object, object> kv in dict)
				{
					if (int.TryParse(kv.Key.ToString(), out int index))
					{
						if (kv.Value?.ToString().ToLower() == "default")
						{
							target[index] = default;
						}
						else if (kv.Value is string str2 && parseScalar(str2, out val))
						{
							target[index] = val;
						}
						else if (kv.Value is Dictionary<object, object> dict2 && parseStructFromDict<T>(dict2, out val, $"{sect.Path}.{key}.{index}"))
						{
							target[index] = val;
						}
						else
						{
							configErrors.Add($"{sect.Path}.{key}.{index} is not 'default' nor {scalarType}");	
						}
					}
					else
					{
						// Reading the whole mapping as one struct is tried only on the first key.
						// If that works, the loop stops; otherwise each non-integer key is
						// reported. Once the struct is read, any level-number keys in it are
						// reported by parseStructFromDict as invalid fields.
						if (firstKey && !typeof(T).IsPrimitive && !typeof(T).IsEnum && parseStructFromDict<T>(dict, out val, sect.Path + "." + key))
						{
							target = Enumerable.Repeat((T?)val, CreatureLevelControl.defaultWorldLevelDays.Length + 1).Select((v, i) => new { v, i }).ToDictionary(k => k.i, k => k.v);
							break;
						}
						
						configErrors.Add($"{sect.Path}.{key} contains a non-integer key {kv.Key}");
					}

					firstKey = false;
				}
			}
			else
			{
				configErrors.Add(sect.Path + "." + key + " is not 'default', " + scalarType + " nor Map");
			}
		}

		return target != null;
	}

	/// <summary>
	/// Values become float arrays per level. For "stars", an integer N becomes N-1 zeros followed
	/// by 100, so 3 gives [0,0,100], and N of 0 or less gives an empty array. In a section keyed
	/// "sector" the integer is stored negated as one element, so 2 gives [-2] and 0 gives [0],
	/// while a negative value gives an empty array. Any other key takes a single float as a
	/// one-element array, or a list as a probability array.
	/// </summary>
	protected bool ParseWorldlevelToFloatMap(ref Dictionary<int, float[]?>? target, Section sect, string key)
	{
		if (sect.Get(key) is { } obj)
		{
			if (obj.ToString().ToLower() == "default")
			{
				target = Enumerable.Repeat(default(float[]), CreatureLevelControl.defaultWorldLevelDays.Length + 1).Select((v, i) => new { v, i }).ToDictionary(k => k.i, k => k.v);
			}
			else if (key == "stars" && obj is string str && int.TryParse(str, out int starAmount))
			{
				float[] starTable = sect.dictKey != "sector" ? starAmount <= 0 ? Array.Empty<float>() : Enumerable.Repeat(0f, starAmount - 1).Concat(new[] { 100f }).ToArray() : starAmount < 0 ? Array.Empty<float>() : new[] { (float)-starAmount };
				target = Enumerable.Repeat(starTable, CreatureLevelControl.defaultWorldLevelDays.Length + 1).Select((v, i) => new { v, i }).ToDictionary(k => k.i, k => k.v);
			}
			else if (key != "stars" && obj is string str2 && float.TryParse(str2, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float res))
			{
				target = Enumerable.Repeat(new[] { res }, CreatureLevelControl.defaultWorldLevelDays.Length + 1).Select((v, i) => new { v, i }).ToDictionary(k => k.i, k => k.v);
			}
			else if (ParseProbabilityMap(sect.Path + "." + key, obj) is { } lst)
			{
				target = Enumerable.Repeat(lst, CreatureLevelControl.defaultWorldLevelDays.Length + 1).Select((v, i) => new { v, i }).ToDictionary(k => k.i, k => k.v);
			}
			else if (obj is Dictionary<object, object> dict)
			{
				target = new();
				foreach (KeyValuePair<object, object> kv in dict)
				{
					if (int.TryParse(kv.Key.ToString(), out int index))
					{
						if (kv.Value?.ToString().ToLower() == "default")
						{
							// Null marks this level as using the default.
							target[index] = null;
						}
						else if (key == "stars" && kv.Value is string str3 && int.TryParse(str3, out int amount))
						{
							if (sect.dictKey != "sector")
							{
								target[index] = amount <= 0 ? Array.Empty<float>() : Enumerable.Repeat(0f, amount - 1).Concat(new[] { 100f }).ToArray();
							}
							else
							{
								target[index] = amount < 0 ? Array.Empty<float>() : new[] { (float)-amount };
							}
						}
						else if (key != "stars" && kv.Value is string str4 && float.TryParse(str4, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float amount2))
						{
							target[index] = new[] { amount2 };
						}
						else if (ParseProbabilityMap($"{sect.Path}.{key}.{index}", kv.Value) is { } probabilities)
						{
							target[index] = probabilities;
						}
						else
						{
							configErrors.Add($"{sect.Path}.{key}.{index} is not 'default', {(key == "stars" ? "integer" : "float")} nor List");	
						}
					}
					else
					{
						configErrors.Add($"{sect.Path}.{key} contains a non-integer key {kv.Key}");
					}
				}
			}
			else
			{
				configErrors.Add(sect.Path + "." + key + " is not 'default', " + (key == "stars" ? "integer" : "float") + " nor List nor Map");
			}
		}

		return target != null;
	}

	/// <summary>
	/// Holds either a parsed enum value, or an error text that lists the accepted names.
	/// </summary>
	private struct ParseResult<T>
	{
		public T value;
		public string? error;
	}

	/// <summary>
	/// Enum members whose value is zero are left out of allEnumValues. "default" maps every
	/// remaining member to null at every level. A single float gives every member that probability,
	/// or only ModifyDamage.All for that enum. A member name gets 100, and a list is accepted only
	/// for ModifyDamage. A mapping either holds levels or names members for every level.
	/// </summary>
	protected bool ParseEnumConfig<T>(ref Dictionary<int, Dictionary<T, float[]>>? target, Section sect, string key) where T : struct, IConvertible
	{
		List<T> allEnumValues = ((T[])Enum.GetValues(typeof(T))).Where(t => t.ToInt32(CultureInfo.InvariantCulture) != 0).ToList();
		ParseResult<T> ParseEnumValue(string name)
		{
			if (Enum.TryParse(name, true, out T value))
			{
				return new ParseResult<T> { value = value };
			}

			return new ParseResult<T> { error = string.Join(", ", allEnumValues.Select(t => t.ToString())) };
		}

		Dictionary<T, float[]> toValuePerEnumValue(float probability) => typeof(T) != typeof(CreatureLevelControl.ModifyDamage) 
			? allEnumValues.ToDictionary(k => k, _ => new[] { probability })
			: new() { { (T)(object)CreatureLevelControl.ModifyDamage.All, new[] { probability } } };

		Dictionary<T, float[]> parseDictionaryInDictionary(string path, Dictionary<object, object> affixes)
		{
			Dictionary<T, float[]> affixProbabilities = new();
			bool hasOther = false;
			float[]? otherValue = null;
			foreach (KeyValuePair<object, object> kv in affixes)
			{
				// "other" is accepted even though it is no enum name. Its value is applied after
				// the loop, so its place in the mapping does not matter.
				bool isOther = kv.Key.ToString().ToLower() == "other";
				ParseResult<T> result = ParseEnumValue(kv.Key.ToString());

				void assignProbability(float[]? probabilityArray)
				{
					if (isOther)
					{
						hasOther = true;
						otherValue = probabilityArray;
					}
					else
					{
						affixProbabilities[result.value] = probabilityArray!;
					}
				}

				if (isOther || result.error == null)
				{
					if (kv.Value?.ToString().ToLower() == "default")
					{
						assignProbability(null);
					}
					else if (kv.Value is string str && float.TryParse(str, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float probability))
					{
						assignProbability(new[] { probability });
					}
					else if (ParseProbabilityMap($"{path}.{kv.Key}", kv.Value) is { } probabilityArray)
					{
						assignProbability(probabilityArray);
					}
					else
					{
						configErrors.Add(string.Format("{0}.{1} (value '{2}') is not a float or list of floats denoting probabilities", path, kv.Key, kv.Value is string ? kv.Value : kv.Value?.GetType().Name ?? "null"));
					}
				}
				else
				{
					configErrors.Add(string.Format("{0} contains unexpected affix key {1}, expecting either other, {2}", path, kv.Key, result.error));
				}
			}

			if (hasOther)
			{
				// The value of "other" is split evenly, element by element, over the members not
				// named explicitly. Example: members A,B,C,D with {A: 10, other: 30} gives B, C
				// and D each [10]. If every member is named, nothing is added.
				int undefinedValueCount = allEnumValues.Count - affixProbabilities.Count;
				if (otherValue != null && undefinedValueCount > 0)
				{
					otherValue = otherValue.Select(p => p / undefinedValueCount).ToArray();
				}
				foreach (T enumValue in allEnumValues)
				{
					if (!affixProbabilities.ContainsKey(enumValue))
					{
						affixProbabilities[enumValue] = otherValue!;
					}
				}
			}

			return affixProbabilities;
		}

		if (sect.Get(key) is { } obj)
		{
			if (obj.ToString().ToLower() == "default")
			{
				target = Enumerable.Repeat(allEnumValues.ToDictionary(k => k, _ => default(float[])), CreatureLevelControl.defaultWorldLevelDays.Length + 1).Select((v, i) => new { v, i }).ToDictionary(k => k.i, k => k.v);
			}
			else if (obj is string str)
			{
				if (float.TryParse(str, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float probability))
				{
					target = Enumerable.Repeat(toValuePerEnumValue(probability), CreatureLevelControl.defaultWorldLevelDays.Length + 1).Select((v, i) => new { v, i }).ToDictionary(k => k.i, k => k.v);
				}
				else if (typeof(T) != typeof(CreatureLevelControl.ModifyDamage))
				{
					ParseResult<T> parsed = ParseEnumValue(str);
					if (parsed.error == null)
					{
						target = Enumerable.Repeat(new Dictionary<T, float[]> { { parsed.value, new[] { 100f } } }, CreatureLevelControl.defaultWorldLevelDays.Length + 1).Select((v, i) => new { v, i }).ToDictionary(k => k.i, k => k.v);
					}
					else {
						configErrors.Add(sect.Path + "." + key + " contains invalid value " + str + ", expecting default, float, " + parsed.error + " or dictionary");
					}
				}
				else
				{
					configErrors.Add(sect.Path + "." + key + " is not integer, List, 'default' nor Map");
				}
			}
			else if (typeof(T) == typeof(CreatureLevelControl.ModifyDamage) && ParseProbabilityMap(sect.Path + "." + key, obj) is { } probabilityList)
			{
				target = Enumerable.Repeat(new Dictionary<T, float[]> { { (T)(object)CreatureLevelControl.ModifyDamage.All, probabilityList } }, CreatureLevelControl.defaultWorldLevelDays.Length + 1).Select((v, i) => new { v, i }).ToDictionary(k => k.i, k => k.v);
			}
			else if (obj is Dictionary<object, object> dict)
			{
				target = new();
				if (dict.Count > 0)
				{
					// Only the first key decides the shape; a later key that is not a number is
					// reported as mixing levels and names. An empty mapping leaves target empty
					// but non-null.
					if (int.TryParse(dict.Keys.First().ToString(), out int _))
					{
						foreach (KeyValuePair<object, object> kv in dict)
						{
							if (int.TryParse(kv.Key.ToString(), out int index))
							{
								if (kv.Value?.ToString().ToLower() == "default")
								{
									target[index] = allEnumValues.ToDictionary(k => k, _ => default(float[]));
								}
								else if (kv.Value is string str2 && float.TryParse(str2, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float probability))
								{
									target[index] = toValuePerEnumValue(probability);
								}
								else if (kv.Value is Dictionary<object, object> affixes)
								{
									target[index] = parseDictionaryInDictionary($"{sect.Path}.{key}[{index}]", affixes);
								}
								else
								{
									configErrors.Add($"{sect.Path}.{key}[{index}] is not a mapping from affix names to probabilities");
								}
							}
							else
							{
								configErrors.Add(sect.Path + "." + key + " contains mixed world levels and affix names");
							}
						}
					}
					else
					{
						// Every level shares this one dictionary instance, so changing one level
						// changes all of them.
						Dictionary<T, float[]> value = parseDictionaryInDictionary(sect.Path + "." + key, dict);
						for (int index = 0; index <= CreatureLevelControl.defaultWorldLevelDays.Length; index++)
						{
							target[index] = value;
						}
					}
				}
			}
			else
			{
				configErrors.Add(sect.Path + "." + key + " is not integer" + (typeof(T) == typeof(CreatureLevelControl.ModifyDamage) ? ", List" : "") + ", 'default' nor Map");
			}
		}

		return target != null;
	}
}
