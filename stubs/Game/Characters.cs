// Stand-in for the game's creatures and players (global namespace): the data the plug-in reads
// and writes, kept on the object and its ZDO.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
	public string m_name = "";
	public float m_health = 10f;
	public bool m_boss;
	public float m_speed = 2f;
	public float m_runSpeed = 4f;
	public int m_level = 1;
	public ZNetView m_nview;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public virtual void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		if (m_nview?.GetZDO() is { } zdo)
		{
			m_level = zdo.GetInt("level", m_level);
			if (zdo.GetFloat("max_health") <= 0f) SetupMaxHealth();
		}
	}

	public int GetLevel() => m_level;

	public void SetLevel(int level)
	{
		m_level = level;
		m_nview?.GetZDO()?.Set("level", level);
		SetupMaxHealth();
	}

	public bool IsBoss() => m_boss;
	public bool IsPlayer() => this is Player;
	public bool IsTamed() => m_nview?.GetZDO()?.GetBool("tamed") ?? false;
	public BaseAI GetBaseAI() => GetComponent<BaseAI>();
	public virtual string GetHoverName() => Localization.instance.Localize(m_name);
	public float GetMaxHealth() => m_nview?.GetZDO()?.GetFloat("max_health", m_health) ?? m_health;

	// Maximum health is the base health; current health keeps its share of the maximum.
	public void SetupMaxHealth()
	{
		// The level is not used here, unlike the game, which multiplies the base health by the
		// level, so higher levels do not raise maximum health in this stub.
		ZDO zdo = m_nview?.GetZDO();
		if (zdo == null) return;
		float oldMax = zdo.GetFloat("max_health", m_health);
		float share = oldMax > 0f ? zdo.GetFloat("health", oldMax) / oldMax : 1f;
		zdo.Set("max_health", m_health);
		zdo.Set("health", m_health * share);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnDeath() => ZNetScene.instance.Destroy(gameObject);
}

public class Player : Character
{
	public static Player m_localPlayer;
	private static readonly List<Player> s_players = new();
	public readonly HashSet<string> m_uniques = new();
	public readonly List<string> m_messages = new();

	public override void Awake()
	{
		base.Awake();
		s_players.Add(this);
	}

	private void OnDestroy() => s_players.Remove(this);
	public static List<Player> GetAllPlayers() => s_players;
	public string GetPlayerName() => m_name;
	public override string GetHoverName() => m_name;
	public bool HaveUniqueKey(string name) => m_uniques.Contains(name);
	public void AddUniqueKey(string name) => m_uniques.Add(name);

	public void Message(MessageHud.MessageType type, string msg)
	{
		m_messages.Add(msg);
		Debug.Log($"[{m_name}] {msg}");
	}
}

public class BaseAI : MonoBehaviour
{
	public Vector3 m_spawnPoint;

	// The spawn point is where the creature wakes.
	private void Awake() => m_spawnPoint = transform.position;
}

public class MonsterAI : BaseAI
{
}

public static class MessageHud
{
	public enum MessageType { TopLeft = 1, Center = 2 }
}
