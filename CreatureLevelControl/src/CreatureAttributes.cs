using System.Linq;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace CreatureLevelControl;

/// <summary>
/// The character's own values, recorded once, that the settings and the yaml scale.
/// </summary>
public class OriginalCharacterData : MonoBehaviour
{
	public float health;
	public float speed;
	public float runSpeed;
	private bool recorded;
	/// <summary>
	/// Set once the creature's infusion was set, so that it is kept as it is.
	/// </summary>
	public bool immutableExtra;

	// Runs again whenever an affix changes, to apply the attributes anew.
	public void Awake()
	{
		Character character = GetComponent<Character>();
		if (!recorded)
		{
			health = character.m_health;
			speed = character.m_speed;
			runSpeed = character.m_runSpeed;
			recorded = true;
		}
		CreatureLevelControl.SetPersistedCharacterAttributes(character);
	}
}

/// <summary>
/// Keeps the creature's original scale, which its stars enlarge.
/// </summary>
public class EnemyLevelData : MonoBehaviour
{
	public Vector3 originalScale;

	[UsedImplicitly]
	private void Awake()
	{
		originalScale = transform.localScale;
		CreatureLevelControl.PatchSize(this);
	}
}

/// <summary>
/// On the Chaos visual: its colour cycles through the elemental infusions' colours, one a second.
/// </summary>
public class ChaosInfusion : MonoBehaviour
{
	[UsedImplicitly]
	private void Update()
	{
		if (CreatureLevelControl.infusionColors.Count > 0)
		{
			CreatureLevelControl.SetInfusionColors(gameObject, CreatureLevelControl.infusionColors.Values.ElementAt((int)Time.time % CreatureLevelControl.infusionColors.Count));
		}
	}
}

public partial class CreatureLevelControl
{
	[HarmonyPatch(typeof(Character), nameof(Character.Awake))]
	private static class AddCreatureComponents
	{
		[UsedImplicitly]
		private static void Postfix(Character __instance)
		{
			if (!__instance.IsPlayer())
			{
				__instance.gameObject.AddComponent<OriginalCharacterData>();
				__instance.gameObject.AddComponent<EnemyLevelData>();
			}
		}
	}

	[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
	private static class CountSectorKills
	{
		[UsedImplicitly]
		private static void Prefix(Character __instance)
		{
			if (!__instance.IsPlayer() && creatureSectorStartLevel.Value != CreatureSectorWorldLevel.Disabled && API.GetWorldLevel() >= (int)creatureSectorStartLevel.Value)
			{
				CreatureSector.increaseSectorKills(__instance);
			}
		}
	}

	/// <summary>
	/// Health and movement speed from the originals: the yaml's values for the creature's world
	/// level and stars, else the settings (per star ones for bosses: the boss settings), in percent.
	/// A boss keeps its own speed: the movement speed setting reaches only ordinary creatures.
	/// </summary>
	public static void SetPersistedCharacterAttributes(Character character)
	{
		if (character.GetComponent<OriginalCharacterData>() is not { } original)
		{
			return;
		}

		int stars = character.GetLevel() - 1;
		float baseHealth = Utils.ReadWithWorldLevelAndStarsFromConfig(character, c => c.baseHealth) ?? creatureBaseHealth.Value;
		float healthPerStar = Utils.ReadWithWorldLevelFromConfig(character, c => c.healthGainPerStar) ?? (character.IsBoss() ? bossHealthGainPerStar.Value : creatureHealthGainPerStar.Value);
		character.m_health = original.health * baseHealth / 100f * (1f + healthPerStar / 100f * stars);
		if (API.GetAffixBoss(character) == BossAffix.Twin)
		{
			character.m_health *= character.ReadValueFromEnumWithWorldLevelAndStarsFromConfig(BossAffix.Twin, (CreatureConfig c) => c.worldLevelToBossAffixFactor) ?? bossAffixPowerTwin.Value / 100f;
		}

		float speed = Utils.ReadWithWorldLevelAndStarsFromConfig(character, c => c.baseMovementSpeed) ?? (character.IsBoss() ? 100f : creatureMovementSpeed.Value);
		float speedPerStar = Utils.ReadWithWorldLevelFromConfig(character, c => c.movementSpeedGainPerStar) ?? 0f;
		float speedFactor = speed / 100f * (1f + speedPerStar / 100f * stars);
		character.m_speed = original.speed * speedFactor;
		character.m_runSpeed = original.runSpeed * speedFactor;
		character.SetupMaxHealth();
	}

	public static void UpdateCharacterAttributesFromConfig(Character character)
	{
		SetPersistedCharacterAttributes(character);
		if (character.GetComponent<EnemyLevelData>() is { } data)
		{
			PatchSize(data);
		}
	}

	/// <summary>
	/// Each star adds the size setting's (or the yaml size's) percentage of the original scale; in
	/// dungeons only when the dungeon setting allows it.
	/// </summary>
	public static void PatchSize(EnemyLevelData data)
	{
		Character character = data.GetComponent<Character>();
		float perStar = Utils.ReadFromConfig(character, c => c.sizeScalingFactor) ?? (character.IsBoss() ? bossScaling.Value : enemyScaling.Value);
		Vector3 spawnPoint = character.GetBaseAI()?.m_spawnPoint ?? character.transform.position;
		bool inDungeon = spawnPoint.y > 4500f && !enemyScalingDungeon.GetToggle();
		data.transform.localScale = data.originalScale * (inDungeon ? 1f : 1f + perStar / 100f * (character.GetLevel() - 1));
	}

	/// <summary>
	/// Replaces the creature's flames with a copy of its infusion's visual, in that infusion's colour.
	/// </summary>
	public static void AttachInfusionFlames(Character character)
	{
		if (character.transform.Find("infusion flames") is { } old)
		{
			Destroy(old.gameObject);
		}

		CreatureInfusion infusion = API.GetInfusionCreature(character);
		if (!infusionVisuals.TryGetValue(infusion, out GameObject visual))
		{
			return;
		}

		GameObject flames = Instantiate(visual, character.transform);
		flames.name = "infusion flames";
		if (infusionColors.TryGetValue(infusion, out Color color))
		{
			SetInfusionColors(flames, color);
		}
	}

	public static void SetInfusionColors(GameObject visual, Color color)
	{
		foreach (ParticleSystem particles in visual.GetComponentsInChildren<ParticleSystem>())
		{
			ParticleSystem.MainModule main = particles.main;
			main.startColor = color;
		}
	}

	public static void SetTwinBoss(Character boss, Character twin) => boss.m_nview.GetZDO().Set("CL&LC twin boss", twin.m_nview.GetZDO().m_uid);
}
