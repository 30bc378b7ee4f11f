using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.UI;

namespace CreatureLevelControl;

public partial class CreatureLevelControl
{
	/// <summary>
	/// The enemy HUD's indicators: stars beyond the two the game shows, the special effect (by
	/// colour, text or both), redrawn when a creature or the indicator settings change, and the
	/// infusion in the name.
	/// </summary>
	[HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
	public static class ShowStar
	{
		/// <summary>
		/// The HUD drawn for each character since it last changed. A character missing here has its
		/// indicators drawn anew at the next HUD update.
		/// </summary>
		public static readonly Dictionary<Character, EnemyHud.HudData> NeedsUpdate = new();

		public static void ForceUpdate() => NeedsUpdate.Clear();

		[UsedImplicitly]
		private static void Postfix(EnemyHud __instance)
		{
			foreach (Character gone in NeedsUpdate.Keys.Where(c => !c).ToList())
			{
				NeedsUpdate.Remove(gone);
			}

			foreach (EnemyHud.HudData hud in __instance.m_huds.Values)
			{
				Character character = hud.m_character;
				if (!character)
				{
					continue;
				}

				// The name follows its setting at every update.
				CreatureInfusion infusion = API.GetInfusionCreature(character);
				hud.m_name.text = (infusion != CreatureInfusion.None && creatureInfusionName.GetToggle() ? LocalizationWrapper.getTranslation(infusion.ToString()) + " " : "") + character.GetHoverName();
				if (NeedsUpdate.TryGetValue(character, out EnemyHud.HudData drawn) && drawn == hud)
				{
					continue;
				}

				NeedsUpdate[character] = hud;
				bool showLevel = visualLevelIndicator.Value switch
				{
					VisualLevelIndicator.On => true,
					VisualLevelIndicator.BossesOff => !character.IsBoss(),
					VisualLevelIndicator.CreaturesOff => character.IsBoss(),
					_ => false,
				};
				indicator(hud, "cllc stars").text = showLevel && character.GetLevel() > 3 ? new string('★', character.GetLevel() - 1) : "";

				// Bosses show their affix, creatures their special effect; None shows nothing.
				string effect = character.IsBoss() ? API.GetAffixBoss(character).ToString() : API.GetExtraEffectCreature(character).ToString();
				bool hasEffect = effect != nameof(CreatureExtraEffect.None);
				indicator(hud, "cllc effect").text = hasEffect && visualExtraEffectIndicator.Value != VisualExtraEffectIndicator.Color ? LocalizationWrapper.getTranslation(effect) : "";
				hud.m_name.color = hasEffect && visualExtraEffectIndicator.Value != VisualExtraEffectIndicator.Text ? Color.yellow : Color.white;
			}
		}

		private static Text indicator(EnemyHud.HudData hud, string name)
		{
			if (hud.m_gui.transform.Find(name) is { } existing)
			{
				return existing.GetComponent<Text>();
			}

			GameObject obj = new(name);
			obj.transform.SetParent(hud.m_gui.transform, false);
			return obj.AddComponent<Text>();
		}
	}

	/// <summary>
	/// An enemy HUD that starts after the nameplate range changed takes the setting too.
	/// </summary>
	[HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.Awake))]
	private static class SetNamePlateRange
	{
		[UsedImplicitly]
		private static void Postfix(EnemyHud __instance) => __instance.m_maxShowDistance = mouseOverNamePlateRange.Value;
	}
}
