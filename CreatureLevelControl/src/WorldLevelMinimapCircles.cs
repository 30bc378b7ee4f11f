/*
 * Keeps a set of named RectTransform children on the map object, one per spawn distance key and
 * centred on the start location. A Harmony postfix on Minimap.Awake builds them, and the public
 * method can be called again because it first removes the earlier set.
 */
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace CreatureLevelControl;

/// <summary>
/// One circle on the map around the start location per spawn distance threshold, while the circles
/// are on and the second factor is the distance from spawn.
/// </summary>
[HarmonyPatch(typeof(Minimap), nameof(Minimap.Awake))]
public static class WorldLevelMinimapCircles
{
	private const string CircleName = "cllc distance circle";

	[UsedImplicitly]
	private static void Postfix(Minimap __instance) => RedrawDistanceCircles(__instance);

	public static void RedrawDistanceCircles(Minimap minimap)
	{
		// Old circles are removed by name before anything is added, so turning the setting off
		// leaves the map with none.
		for (int i = minimap.transform.childCount - 1; i >= 0; --i)
		{
			if (minimap.transform.GetChild(i).name == CircleName)
			{
				Object.Destroy(minimap.transform.GetChild(i).gameObject);
			}
		}

		if (!CreatureLevelControl.displayDistanceFromSpawnCircles.GetToggle() || CreatureLevelControl.difficultySecondFactor.Value != CreatureLevelControl.DifficultySecondFactor.Distance)
		{
			return;
		}

		Vector3 start = Vector3.zero;
		// Without a zone system or game the centre stays at the world origin; only x and z are
		// used.
		if (ZoneSystem.instance && Game.instance)
		{
			ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out start);
		}

		foreach (BepInEx.Configuration.ConfigEntry<int> distance in CreatureLevelControl.spawnDistance.Keys)
		{
			GameObject circle = new(CircleName, typeof(RectTransform));
			circle.transform.SetParent(minimap.transform, false);
			RectTransform rect = (RectTransform)circle.transform;
			rect.anchoredPosition = new Vector2(start.x, start.z);
			// The size is the diameter, so a threshold of 1000 gives a 2000 by 2000 rect.
			rect.sizeDelta = new Vector2(distance.Value * 2, distance.Value * 2);
		}
	}
}
