// Stand-in for the game's HUD (global namespace): the map with its pins, the HUD, and the enemy
// HUD that shows a name and up to two stars over each creature near the local player.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Splatform
{
	public struct PlatformUserID
	{
	}
}

public class Minimap : MonoBehaviour
{
	public static Minimap instance;
	public readonly List<PinData> m_pins = new();

	public enum PinType { EventArea }

	public class PinData
	{
		public string m_name;
		public PinType m_type;
		public Vector3 m_pos;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Awake() => instance = this;

	/// <summary>
	/// The body is empty here; in the game, Update redraws the map, its pins and the player markers
	/// every frame.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Update() { }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnDestroy() => instance = null;

	public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, Splatform.PlatformUserID author)
	{
		PinData pin = new() { m_name = name, m_type = type, m_pos = pos };
		m_pins.Add(pin);
		return pin;
	}

	public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public class Hud : MonoBehaviour
{
	public static Hud instance;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Awake() => instance = this;
}

public class EnemyHud : MonoBehaviour
{
	public static EnemyHud instance;
	public float m_maxShowDistance = 10f;
	public readonly Dictionary<Character, HudData> m_huds = new();

	public class HudData
	{
		public Character m_character;
		public GameObject m_gui;
		public Text m_name;
		public GameObject m_level2;
		public GameObject m_level3;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Awake() => instance = this;

	private void LateUpdate()
	{
		if (Player.m_localPlayer) UpdateHuds(Player.m_localPlayer, Time.deltaTime);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void UpdateHuds(Player player, float dt)
	{
		// Players are skipped, and bosses get the ordinary HUD here, while the game gives other
		// players and bosses HUDs of their own.
		foreach (Character character in FindObjectsOfType<Character>().Where(c => !c.IsPlayer()))
		{
			bool inRange = Vector3.Distance(character.transform.position, player.transform.position) <= m_maxShowDistance;
			if (inRange && !m_huds.ContainsKey(character))
			{
				GameObject gui = new("EnemyHud " + character.name);
				gui.transform.SetParent(transform, false);
				GameObject nameObject = new("Name");
				nameObject.transform.SetParent(gui.transform, false);
				m_huds[character] = new HudData { m_character = character, m_gui = gui, m_name = nameObject.AddComponent<Text>(), m_level2 = Child(gui, "level_2"), m_level3 = Child(gui, "level_3") };
			}
			else if (!inRange && m_huds.TryGetValue(character, out HudData gone))
			{
				Destroy(gone.m_gui);
				m_huds.Remove(character);
			}
		}
		foreach (KeyValuePair<Character, HudData> kv in m_huds.ToList())
		{
			if (!kv.Key)
			{
				Destroy(kv.Value.m_gui);
				m_huds.Remove(kv.Key);
				continue;
			}
			kv.Value.m_name.text = kv.Key.GetHoverName();
			kv.Value.m_level2.SetActive(kv.Key.GetLevel() == 2);
			kv.Value.m_level3.SetActive(kv.Key.GetLevel() == 3);
		}
	}

	private static GameObject Child(GameObject parent, string name)
	{
		GameObject child = new(name);
		child.transform.SetParent(parent.transform, false);
		child.SetActive(false);
		return child;
	}
}
