// The loader's and the game's part of the start, shared by the example and the tests.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Example;

public static class GameHost
{
	// As the loader does: each [BepInPlugin] class beside this program is added to the manager
	// object, so its Awake runs.
	public static void LoadPlugins(string gameFolder)
	{
		Paths.ConfigPath = Path.Combine(Path.GetFullPath(gameFolder), "BepInEx", "config");
		Directory.CreateDirectory(Paths.ConfigPath);
		foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").OrderBy(f => f))
		{
			Type[] types;
			try
			{
				types = Assembly.LoadFrom(file).GetTypes();
			}
			catch (Exception e) when (e is BadImageFormatException or ReflectionTypeLoadException or FileLoadException)
			{
				continue;
			}
			foreach (Type type in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
			{
				Chainloader.ManagerObject.AddComponent(type);
			}
		}
	}

	public static void StartMainMenu()
	{
		new GameObject("_GameMain").AddComponent<FejdStartup>().Start();
		Engine.Tick();
	}

	// The world as the game starts it: network, scene, items, map, HUD, then the first spawn.
	public static void StartWorld()
	{
		GameObject world = new("_World");
		world.AddComponent<ZNet>();
		world.AddComponent<ZNetScene>();
		world.AddComponent<ObjectDB>();
		world.AddComponent<ZoneSystem>();
		world.AddComponent<EnvMan>();
		world.AddComponent<Game>();
		world.AddComponent<global::Console>();
		GameObject map = new("MiniMap", typeof(RectTransform));
		new GameObject("small", typeof(RectTransform)).transform.SetParent(map.transform, false);
		new GameObject("_Hud").AddComponent<Hud>();
		map.AddComponent<Minimap>();
		new GameObject("_EnemyHud").AddComponent<EnemyHud>();
		Game.instance.RequestRespawn(0f);
		Engine.Tick();
	}

	// Types a line into the game's console, then lets a frame pass.
	public static void Type(string line)
	{
		global::Console.instance.m_input = line;
		global::Console.instance.InputText();
		Engine.Tick();
	}
}
