using System;
using System.Diagnostics;
using System.IO;
using BepInEx.Bootstrap;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// One game per test process, started as the example starts it: the plug-ins loaded, the main
/// menu, then a world with its first spawn.
/// </summary>
public static class TestGame
{
	private static readonly Lazy<string> folder = new(() =>
	{
		string game = Directory.CreateTempSubdirectory().FullName;
		Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
		File.WriteAllText(Path.Combine(game, "BepInEx", "config", "CreatureConfig.yml"), "boar:\n  health: 200\n");
		File.WriteAllText(Path.Combine(game, "BepInEx", "config", "ItemConfig.yml"), "ore:\n  weight: 20\n");
		GameHost.LoadPlugins(game);
		GameHost.StartMainMenu();
		GameHost.StartWorld();
		return game;
	});

	public static void Start() => _ = folder.Value;
	public static string ConfigFolder => Path.Combine(folder.Value, "BepInEx", "config");
	public static CreatureLevelControl.CreatureLevelControl Plugin => folder.Value != null ? Chainloader.ManagerObject.GetComponent<CreatureLevelControl.CreatureLevelControl>() : null!;

	// Spawns as the game does: the creature's ZDO, with its level, is made first.
	public static Character Spawn(string prefab, Vector3 position, int level = 1)
	{
		Start();
		ZDO zdo = ZDOMan.instance.CreateNewZDO(position, prefab.GetStableHashCode());
		zdo.Set("level", level);
		return ZNetScene.instance.CreateObject(zdo).GetComponent<Character>();
	}

	/// <summary>
	/// Runs the example as its own process with the given standard input; returns what it printed.
	/// </summary>
	public static string RunExample(string gameFolder, string input)
	{
		ProcessStartInfo start = new("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" \"{gameFolder}\"")
		{
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
		};
		using Process process = Process.Start(start)!;
		process.StandardInput.Write(input);
		process.StandardInput.Close();
		string output = process.StandardOutput.ReadToEnd();
		process.WaitForExit();
		return output.Replace("\r", "");
	}
}
