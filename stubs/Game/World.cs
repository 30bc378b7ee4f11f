// Stand-in for the game's world (global namespace): zones, biomes, global keys, days, the game
// session with its respawn, localisation, the main menu and the console.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
	public static ZoneSystem instance;
	public readonly HashSet<string> m_globalKeys = new();
	public readonly Dictionary<string, Vector3> m_locationIcons = new() { ["StartTemple"] = Vector3.zero };

	private void Awake() => instance = this;
	public static Vector2s GetZone(Vector3 point) => new((int)Math.Floor((point.x + 32f) / 64f), (int)Math.Floor((point.z + 32f) / 64f));
	public static Vector3 GetZonePos(Vector2s id) => new(id.x * 64f, 0f, id.y * 64f);
	public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLower());
	public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLower());
	public bool GetLocationIcon(string name, out Vector3 pos) => m_locationIcons.TryGetValue(name, out pos);
}

public class Heightmap
{
	[Flags]
	public enum Biome
	{
		None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512,
	}

	// The stand-in world: rings of 1000 units around the centre, from Meadows outwards.
	private static readonly Biome[] rings = { Biome.Meadows, Biome.BlackForest, Biome.Swamp, Biome.Mountain, Biome.Plains, Biome.Mistlands, Biome.AshLands, Biome.DeepNorth };

	public static Biome FindBiome(Vector3 point)
	{
		int ring = (int)(Mathf.Sqrt(point.x * point.x + point.z * point.z) / 1000f);
		return ring < rings.Length ? rings[ring] : Biome.Ocean;
	}
}

public class EnvMan : MonoBehaviour
{
	public static EnvMan instance;
	public long m_dayLengthSec = 1800;

	private void Awake() => instance = this;
	public int GetDay(double time) => (int)(time / m_dayLengthSec);

	// The first 15% and the last 25% of a day are night.
	public static bool IsDay()
	{
		if (!instance || !ZNet.instance) return true;
		double fraction = ZNet.instance.GetTimeSeconds() % instance.m_dayLengthSec / instance.m_dayLengthSec;
		return fraction is >= 0.15 and < 0.75;
	}
}

public class Game : MonoBehaviour
{
	public static Game instance;
	public string m_StartLocation = "StartTemple";
#pragma warning disable CS0414 // read by the plug-in's patch through its name
	private bool m_firstSpawn = true;
#pragma warning restore CS0414
	private bool m_requestRespawn;

	private void Awake() => instance = this;

	/// <summary>
	/// Both arguments are ignored, and the spawn happens on the next Update, unlike the game, which
	/// waits out the given delay first.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void RequestRespawn(float delay, bool afterDeath = false) => m_requestRespawn = true;

	// Spawns the local player at the start location on the next frame.
	private void Update()
	{
		if (!m_requestRespawn) return;
		m_requestRespawn = false;
		if (!Player.m_localPlayer)
		{
			ZoneSystem.instance.GetLocationIcon(m_StartLocation, out Vector3 start);
			Player.m_localPlayer = Instantiate(ZNetScene.instance.GetPrefab("Player"), start, Quaternion.identity).GetComponent<Player>();
		}
		m_firstSpawn = false;
	}
}

public class FejdStartup : MonoBehaviour
{
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Start() => Debug.Log("Main menu");
}

public class Localization
{
	private static Localization s_instance;
	public static Localization instance => s_instance ??= Create();
	private string m_language = "English";
	private Dictionary<string, string> m_translations = new();

	private static Localization Create()
	{
		Localization localization = new();
		localization.SetupLanguage("English");
		return localization;
	}

	public string GetSelectedLanguage() => m_language;

	private bool SetupLanguage(string language)
	{
		m_language = language;
		m_translations = GameContent.Translations.TryGetValue(language, out Dictionary<string, string> t) ? t : new Dictionary<string, string>();
		return true;
	}

	// Replaces each $token with its translation; unknown tokens stay as they are.
	public string Localize(string text) => System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\$[\w]+", m => m_translations.TryGetValue(m.Value.Substring(1), out string t) ? t : m.Value);
}

public class Console : MonoBehaviour
{
	public static Console instance;
	public string m_input = "";
	public bool m_cheat;
	public readonly List<string> m_output = new();

	private void Awake() => instance = this;

	// Compares the first typed word with the literal the cheat command is read from.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void InputText()
	{
		string text = m_input;
		string[] words = text.Split(' ');
		if (words[0] == "devcommands")
		{
			m_cheat = !m_cheat;
			Print("Dev commands: " + m_cheat);
		}
		else
		{
			Print("Unknown command " + words[0]);
		}
	}

	public void Print(string text)
	{
		m_output.Add(text);
		System.Console.WriteLine(text);
	}
}
