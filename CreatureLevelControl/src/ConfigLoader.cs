/*
 * Reads each loader's YAML files, parses them into a fresh config and publishes the raw
 * path/contents pairs through the loader's synced value. The initial load runs once, after the
 * start menu starts or when a dedicated server's network object wakes. A change handler on each
 * synced value re-parses the pairs, swaps in the new config only if every file parsed cleanly,
 * processes it once the world scene exists, and on the source of truth writes the contents back to
 * disk. File watchers re-read changed files and feed them into the synced value with the shared
 * skip flag set, so the handler does not rewrite files that were just read. On the first spawn,
 * every loader that has a config processes it.
 */
using BepInEx;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using System.IO;
using JetBrains.Annotations;
using UnityEngine;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using File = System.IO.File;

namespace CreatureLevelControl
{
	public static class ConfigLoader
	{
		/// <summary>
		/// Set only around the local assignment in the watcher handler, so the change handler skips
		/// writing back files that were just read from disk.
		/// </summary>
		public static bool SkipSavingOfValueChange;
		
		/// <summary>
		/// Both startup patches call the loader, so this flag makes the initial load and the
		/// watcher setup happen only once.
		/// </summary>
		private static bool initialized;
		private static readonly List<FileSystemWatcher> watchers = new();

		private static void loadConfigFile()
		{
			if (initialized)
			{
				return;
			}
			else
			{
				initialized = true;
				foreach (ConfigFile.Loader loader in ConfigFile.loaders)
				{
					loadConfigFile(loader);
				}
			}
		}

		private static void loadConfigFile(ConfigFile.Loader loader)
		{
			// Sorting on a bool puts false first, so the file named exactly like the pattern
			// without its asterisk comes first and the rest follow alphabetically; for a pattern
			// such as "x*.yml", "x.yml" sorts before "x.a.yml".
			List<string> files = CreatureLevelControl.configFilePaths.SelectMany(path => Directory.GetFiles(path, loader.FilePattern)).OrderBy(p => Path.GetFileName(p) != loader.FilePattern.Replace("*", "")).ThenBy(Path.GetFileName).ToList();
			if (files.Count > 0)
			{
				Dictionary<string, string> fileContents = files.ToDictionary(p => p, File.ReadAllText);

				// Every file is parsed into this one fresh object, in the order sorted above.
				ConfigFile newConfig = loader.ConfigFile = loader.InstantiateConfig();

				foreach (KeyValuePair<string, string> kv in fileContents)
				{
					try
					{
						// Parsed as an untyped object graph; a YAML error drops only this file's
						// contribution while the remaining files still load.
						object parsedEntry = new DeserializerBuilder().Build().Deserialize<object>(kv.Value);
						newConfig.Parse(parsedEntry);

						newConfig.DumpWarnings($"Found warnings in Creature Level & Loot Control config in file at {kv.Key}.");
						if (newConfig.configErrors.Count > 0)
						{
							Debug.LogError($"Found Creature Level & Loot Control config errors in file at {kv.Key}. Please review the syntax of your file:\n{string.Join("\n", newConfig.configErrors)}");
							Debug.LogWarning($"Ignoring some configurations of Creature Level & Loot Control config file and defaulting to the other configuration options instead.");
							// Cleared so the next file's errors are reported on their own.
							newConfig.configErrors.Clear();
						}
					}
					catch (YamlException e)
					{
						Debug.LogError($"Found a Creature Level & Loot Control config file at {kv.Key}, but parsing failed with an error:\n" + e.Message + (e.InnerException != null ? $": {e.InnerException.Message}" : ""));
						Debug.LogWarning($"Ignoring Creature Level & Loot Control config file and reverting to default config instead.");
					}
				}
				// Flattened into alternating path and contents, for example two files become
				// [pathA, textA, pathB, textB]; the change handler below rebuilds the pairs from
				// this layout.
				loader.FileData.Value = fileContents.SelectMany(kv => new[] { kv.Key, kv.Value }).ToList();
			}
			else
			{
				if (loader.Enabled)
				{
					Debug.LogWarning($"Config file is set to active, but no {loader.FilePattern} file was found at {string.Join(" or ", CreatureLevelControl.configFilePaths)}.");
				}
				// When no file is found, the embedded default named after the pattern without its
				// asterisk is written into the first config directory, whether or not the loader
				// is enabled.
				string filename = loader.FilePattern.Replace("*", "");
				File.WriteAllBytes(CreatureLevelControl.configFilePaths[0] + "/" + filename, Utils.ReadEmbeddedFileBytes(filename));
			}

			// Runs on each later change of the synced data, whether it comes from a remote value
			// or from a local file reload.
			loader.FileData.ValueChanged += () =>
			{
				// Group pairs of file path and contents and create a dictionary out of them (file path => file contents).
				Dictionary<string, string> fileContents = loader.FileData.Value.Select((f, index) => new { f, index }).GroupBy(g => g.index / 2).ToDictionary(g => g.First().f, g => g.Last().f);

				// Any error in any file rejects the whole change, so the loader keeps its current
				// config.
				bool foundError = false;
				ConfigFile newConfig = loader.InstantiateConfig();

				foreach (KeyValuePair<string, string> kv in fileContents)
				{
					try
					{
						object parsedEntry = new DeserializerBuilder().Build().Deserialize<object>(kv.Value);
						newConfig.Parse(parsedEntry);

						newConfig.DumpWarnings($"Found warnings in received Creature Level & Loot Control yaml config data in file at {kv.Key}.");
						if (newConfig.configErrors.Count > 0)
						{
							Debug.LogError($"Received new Creature Level & Loot Control yaml config data, with errors in file at {kv.Key}. Please review the syntax of your file:\n{string.Join("\n", newConfig.configErrors)}");
							newConfig.configErrors.Clear();
							foundError = true;
						}
					}
					catch (YamlException e)
					{
						Debug.LogError($"Received new Creature Level & Loot Control yaml config data, but parsing of {kv.Key} failed with an error:\n" + e.Message + (e.InnerException != null ? $": {e.InnerException.Message}" : ""));
						foundError = true;
					}
				}

				if (foundError)
				{
					Debug.LogWarning($"Ignoring the changed Creature Level & Loot Control config data, retaining the originally received data. Dumping the config contents for inspection.");
					foreach (KeyValuePair<string, string> kv in fileContents)
					{
						Debug.LogWarning($"Contents of {kv.Key}:");
						Debug.Log(kv.Value);
					}
				}
				else
				{
					loader.ConfigFile = newConfig;
					// The config is processed here only once the zone control prefab is present;
					// before that, the first-spawn patch processes it instead.
					if (ZNetScene.instance?.GetPrefab("_ZoneCtrl") != null)
					{
						loader.ProcessConfig();
					}

					// Only the source of truth writes back, and not while a watcher reload is
					// assigning the value.
					if (!SkipSavingOfValueChange && CreatureLevelControl.configSync.IsSourceOfTruth)
					{
						foreach (KeyValuePair<string, string> kv in fileContents)
						{
							try
							{
								// Writing to a temporary file and then replacing the original
								// means the target file is never left half-written; a failed
								// replace is logged and the next file is still tried.
								string dst = kv.Key + ".temp";
								File.WriteAllText(dst, kv.Value);
								File.Replace(dst, kv.Key, null);
							}
							catch (IOException e)
							{
								Debug.LogError($"Failed writing config back to {kv.Key}, got error message: {e.Message}");
							}
						}
					}
				}
			};

			foreach (string path in CreatureLevelControl.configFilePaths)
			{
				// One watcher per config directory and pattern; the synchronizing object makes the
				// events run through the BepInEx threading helper rather than directly on the
				// watcher's thread.
				FileSystemWatcher watcher = new(path, loader.FilePattern);
				watcher.Changed += consumeConfigFileEvent;
				watcher.Created += consumeConfigFileEvent;
				watcher.Renamed += consumeConfigFileEvent;
				watcher.IncludeSubdirectories = true;
				watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
				watcher.EnableRaisingEvents = true;
				// Kept referenced, since a collected watcher stops raising events.
				watchers.Add(watcher);
			}
		}

		private static void consumeConfigFileEvent(object sender, FileSystemEventArgs args)
		{
			// An event from any watcher is checked against every loader, and only loaders whose
			// pattern prefix matches reload.
			foreach (ConfigFile.Loader loader in ConfigFile.loaders)
			{
				// The regex removes everything from the first asterisk onward, so "x*.yml" becomes
				// the prefix "x".
				if (!Path.GetFileName(args.Name).StartsWith(Regex.Replace(loader.FilePattern, "\\*.*", "")))
				{
					continue;
				}

				List<string> files = CreatureLevelControl.configFilePaths.SelectMany(path => Directory.GetFiles(path, loader.FilePattern)).OrderBy(p => Path.GetFileName(p) != loader.FilePattern.Replace("*", "")).ThenBy(Path.GetFileName).ToList();
				if (files.Count > 0)
				{
					Dictionary<string, string> fileContents = files.ToDictionary(p => p, File.ReadAllText);

					bool foundError = false;
					ConfigFile newConfig = loader.InstantiateConfig();

					foreach (KeyValuePair<string, string> kv in fileContents)
					{
						try
						{
							object parsedEntry = new DeserializerBuilder().Build().Deserialize<object>(kv.Value);
							newConfig.Parse(parsedEntry);

							newConfig.DumpWarnings($"Found warnings in Creature Level & Loot Control config in file at {kv.Key}.");
							if (newConfig.configErrors.Count > 0)
							{
								Debug.LogError($"Found Creature Level & Loot Control config errors in file at {kv.Key}. Please review the syntax of your file:\n{string.Join("\n", newConfig.configErrors)}");
								newConfig.configErrors.Clear();
								foundError = true;
							}
						}
						catch (YamlException e)
						{
							Debug.LogError($"Found a Creature Level & Loot Control config file at {kv.Key}, but parsing failed with an error:\n" + e.Message + (e.InnerException != null ? $": {e.InnerException.Message}" : ""));
							foundError = true;
						}
					}

					// As in the change handler, one bad file rejects the whole reload and the old
					// data stays.
					if (foundError)
					{
						Debug.LogWarning("Ignoring the changed config file, retaining the originally loaded file.");
					}
					else
					{
						// The flag is true only for this assignment, so the change handler does
						// not write the just-read files back to disk.
						SkipSavingOfValueChange = true;
						loader.FileData.AssignLocalValue(fileContents.SelectMany(kv => new[] { kv.Key, kv.Value }).ToList());
						SkipSavingOfValueChange = false;
						Debug.Log($"Successfully reloaded Creature Level & Loot Control {loader.FilePattern} yml config{(CreatureLevelControl.configSync.IsSourceOfTruth ? "" : ", but skipped applying as remote configuration is active currently.")}");
					}
				}
			}
		}

		[HarmonyPatch(typeof(Game), nameof(Game.RequestRespawn))]
		private class PatchConfigReading
		{
			[UsedImplicitly]
			[HarmonyPriority(Priority.VeryLow)]
			private static void Postfix(bool ___m_firstSpawn)
			{
				foreach (ConfigFile.Loader loader in ConfigFile.loaders)
				{
					if (___m_firstSpawn && loader.ConfigFile != null)
					{
						loader.ProcessConfig();
					}
				}
			}
		}

		[HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.Start))]
		private class DelayedConfigLoading
		{
			[UsedImplicitly]
			private static void Postfix() => loadConfigFile();
		}

		[HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
		private static class DedicatedServerConfigLoading
		{
			[UsedImplicitly]
			private static void Postfix(ZNet __instance)
			{
				// Loads configs on the dedicated server's path; the guard flag stops a second load
				// if the start-menu patch also ran.
				if (__instance.IsDedicated() && __instance.IsServer())
				{
					loadConfigFile();
				}
			}
		}
	}
}
