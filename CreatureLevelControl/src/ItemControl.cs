using System.Collections.Generic;
using UnityEngine;

namespace CreatureLevelControl;

/// <summary>
/// Applies the item yaml's weight, stack and floating to every item, from the items' own values,
/// which an item without a rule, or every item while the item yaml is off, gets back.
/// </summary>
public static class ItemControl
{
	private struct Original
	{
		public float weight;
		public int stack;
		public bool floating;
	}

	private static readonly Dictionary<string, Original> originals = new();

	public static void UpdateAllItemAttributesFromConfig()
	{
		if (!ObjectDB.instance)
		{
			return;
		}

		foreach (GameObject prefab in ObjectDB.instance.m_items)
		{
			if (prefab.GetComponent<ItemDrop>() is not { } item)
			{
				continue;
			}

			ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
			if (!originals.TryGetValue(prefab.name, out Original original))
			{
				originals[prefab.name] = original = new Original { weight = shared.m_weight, stack = shared.m_maxStackSize, floating = prefab.GetComponent<Floating>() };
			}

			ItemConfig? config = Utils.ReadItemConfig(prefab);
			shared.m_weight = (config?.itemWeight ?? original.weight) * (config?.itemWeightFactor ?? 1f);
			shared.m_maxStackSize = Mathf.Max(1, Mathf.RoundToInt((config?.itemStack ?? original.stack) * (config?.itemStackFactor ?? 1f)));
			bool floating = config?.itemFloating ?? original.floating;
			if (floating && !prefab.GetComponent<Floating>())
			{
				prefab.AddComponent<Floating>();
			}
			else if (!floating && prefab.GetComponent<Floating>() is { } floater)
			{
				Object.Destroy(floater);
			}
		}
	}
}
