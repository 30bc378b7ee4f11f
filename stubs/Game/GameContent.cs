// Stand-in for the game's content (global namespace): a small set of creature, item, station and
// spawner prefabs with the fields the plug-in reads, and the English texts of their names. The
// scene (ZNetScene), the object database (ObjectDB) and the localisation load it.
using System.Collections.Generic;
using UnityEngine;
using static Heightmap;
using static ItemDrop.ItemData;

public static class GameContent
{
	private static GameObject holder;
	private static List<GameObject> prefabs;
	private static List<GameObject> items;

	public static List<GameObject> Prefabs
	{
		get
		{
			if (prefabs == null) Build();
			return prefabs;
		}
	}

	public static List<GameObject> Items
	{
		get
		{
			if (items == null) Build();
			return items;
		}
	}

	/// <summary>
	/// Only English and only these tokens are here; the game has many languages and far more texts.
	/// </summary>
	public static readonly Dictionary<string, Dictionary<string, string>> Translations = new()
	{
		["English"] = new Dictionary<string, string>
		{
			["enemy_boar"] = "Boar", ["enemy_neck"] = "Neck", ["enemy_greydwarf"] = "Greydwarf", ["enemy_troll"] = "Troll", ["enemy_eikthyr"] = "Eikthyr",
			["biome_meadows"] = "Meadows", ["biome_blackforest"] = "Black Forest", ["biome_swamp"] = "Swamp", ["biome_mountain"] = "Mountain",
			["biome_plains"] = "Plains", ["biome_mistlands"] = "Mistlands", ["biome_ashlands"] = "Ashlands", ["biome_deepnorth"] = "Deep North", ["biome_ocean"] = "Ocean",
			["item_cultivator"] = "Cultivator", ["item_carrotseeds"] = "Carrot seeds", ["item_barley"] = "Barley", ["item_copperore"] = "Copper ore",
			["item_copper"] = "Copper", ["item_wood"] = "Wood", ["item_coal"] = "Coal", ["item_cookedmeat"] = "Cooked meat", ["item_swordbronze"] = "Bronze sword",
			["item_trophy_boar"] = "Boar trophy", ["item_trophy_eikthyr"] = "Eikthyr trophy", ["item_arrowwood"] = "Wood arrow",
		},
	};

	private static GameObject Prefab(string name, params System.Type[] components)
	{
		GameObject prefab = new(name, components);
		prefab.transform.SetParent(holder.transform, false);
		return prefab;
	}

	private static GameObject Creature(string name, string token, float health, bool boss = false)
	{
		GameObject prefab = Prefab(name, typeof(ZNetView), typeof(Rigidbody), typeof(MonsterAI));
		Character character = prefab.AddComponent<Character>();
		character.m_name = token;
		character.m_health = health;
		character.m_boss = boss;
		return prefab;
	}

	private static ItemDrop Item(string name, ItemType type, int maxStack = 1, float weight = 1f)
	{
		GameObject prefab = Prefab(name, typeof(ZNetView));
		ItemDrop item = prefab.AddComponent<ItemDrop>();
		item.m_itemData.m_shared.m_name = "$item_" + name.ToLower();
		item.m_itemData.m_shared.m_itemType = type;
		item.m_itemData.m_shared.m_maxStackSize = maxStack;
		item.m_itemData.m_shared.m_weight = weight;
		item.m_itemData.m_dropPrefab = prefab;
		items.Add(prefab);
		return item;
	}

	private static GameObject Sapling(string name, ItemDrop seed, int harvest)
	{
		GameObject pickable = Prefab("Pickable_" + name, typeof(Pickable));
		pickable.GetComponent<Pickable>().m_amount = harvest;
		GameObject sapling = Prefab("sapling_" + name, typeof(Piece), typeof(Plant));
		sapling.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = seed } };
		sapling.GetComponent<Plant>().m_grownPrefabs = new[] { pickable };
		return sapling;
	}

	private static GameObject Station(string name, params (ItemDrop from, ItemDrop to)[] conversions)
	{
		GameObject prefab = Prefab(name, typeof(ZNetView), typeof(Smelter));
		foreach ((ItemDrop from, ItemDrop to) in conversions) prefab.GetComponent<Smelter>().m_conversion.Add(new Smelter.ItemConversion { m_from = from, m_to = to });
		return prefab;
	}

	// The prefabs are templates under an inactive holder, so only their copies wake up.
	private static void Build()
	{
		holder = new GameObject("_GameContent");
		holder.SetActive(false);
		items = new List<GameObject>();

		GameObject boar = Creature("Boar", "$enemy_boar", 10f);
		GameObject neck = Creature("Neck", "$enemy_neck", 5f);
		GameObject greydwarf = Creature("Greydwarf", "$enemy_greydwarf", 40f);
		GameObject troll = Creature("Troll", "$enemy_troll", 600f);
		GameObject eikthyr = Creature("Eikthyr", "$enemy_eikthyr", 500f, true);
		GameObject player = Prefab("Player", typeof(ZNetView), typeof(Rigidbody));
		player.AddComponent<Player>().m_name = "Stranger";

		ItemDrop cultivator = Item("Cultivator", ItemType.Tool);
		ItemDrop carrotSeeds = Item("CarrotSeeds", ItemType.Material, 100, 0.1f);
		ItemDrop barley = Item("Barley", ItemType.Material, 50, 0.5f);
		ItemDrop copperOre = Item("CopperOre", ItemType.Material, 30, 10f);
		ItemDrop copper = Item("Copper", ItemType.Material, 30, 12f);
		ItemDrop wood = Item("Wood", ItemType.Material, 50, 2f);
		ItemDrop coal = Item("Coal", ItemType.Material, 50, 2f);
		ItemDrop meat = Item("CookedMeat", ItemType.Consumable, 20);
		meat.m_itemData.m_shared.m_food = 30;
		meat.m_itemData.m_shared.m_foodStamina = 10;
		ItemDrop sword = Item("SwordBronze", ItemType.OneHandedWeapon);
		sword.m_itemData.m_shared.m_skillType = Skills.SkillType.Swords;
		sword.m_itemData.m_shared.m_value = 0;
		ItemDrop trophyBoar = Item("TrophyBoar", ItemType.Trophy, 20);
		trophyBoar.m_itemData.m_shared.m_name = "$item_trophy_boar";
		ItemDrop trophyEikthyr = Item("TrophyEikthyr", ItemType.Trophy);
		trophyEikthyr.m_itemData.m_shared.m_name = "$item_trophy_eikthyr";
		ItemDrop arrow = Item("ArrowWood", ItemType.Ammo, 100, 0.1f);
		arrow.m_itemData.m_shared.m_ammoType = "$ammo_arrows";

		cultivator.m_itemData.m_shared.m_buildPieces = Prefab("_CultivatorPieceTable", typeof(PieceTable)).GetComponent<PieceTable>();
		cultivator.m_itemData.m_shared.m_buildPieces.m_pieces.Add(Sapling("carrot", carrotSeeds, 1));
		cultivator.m_itemData.m_shared.m_buildPieces.m_pieces.Add(Sapling("barley", barley, 2));

		GameObject zoneCtrl = Prefab("_ZoneCtrl", typeof(SpawnSystem));
		SpawnSystemList spawnList = Prefab("_SpawnList", typeof(SpawnSystemList)).GetComponent<SpawnSystemList>();
		zoneCtrl.GetComponent<SpawnSystem>().m_spawnLists.Add(spawnList);
		spawnList.m_spawners.AddRange(new[]
		{
			new SpawnSystem.SpawnData { m_prefab = boar, m_biome = Biome.Meadows },
			new SpawnSystem.SpawnData { m_prefab = neck, m_biome = Biome.Meadows },
			new SpawnSystem.SpawnData { m_prefab = greydwarf, m_biome = Biome.BlackForest | Biome.Meadows },
			new SpawnSystem.SpawnData { m_prefab = troll, m_biome = Biome.BlackForest },
			new SpawnSystem.SpawnData { m_prefab = troll, m_biome = Biome.Meadows, m_requiredGlobalKey = "defeated_eikthyr" },
		});

		// A handful of creatures, stations and items stands in for the game's full prefab set.
		prefabs = new List<GameObject>
		{
			boar, neck, greydwarf, troll, eikthyr, player, zoneCtrl,
			Station("smelter", (copperOre, copper)), Station("blastfurnace"), Station("charcoal_kiln", (wood, coal)),
		};
		prefabs.AddRange(items);
	}
}
