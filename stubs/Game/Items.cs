// Stand-in for the game's items, building pieces, smelters, spawners and object database (global
// namespace): the data-holding members the plug-in reads.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
	public ItemData m_itemData = new();

	public class ItemData
	{
		public SharedData m_shared = new();
		public bool m_equipped;
		public GameObject m_dropPrefab;

		public enum ItemType
		{
			None, Misc, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Trophy, TwoHandedWeapon, Torch, Shoulder, Utility, Tool,
		}

		public class SharedData
		{
			public string m_name = "";
			public ItemType m_itemType = ItemType.Misc;
			public float m_weight = 1f;
			public int m_maxStackSize = 1;
			public int m_value;
			public float m_food;
			public float m_foodStamina;
			public string m_ammoType = "";
			public Skills.SkillType m_skillType;
			public float m_timedBlockBonus = -1f;
			public bool m_questItem;
			public PieceTable m_buildPieces;
		}
	}
}

/// <summary>
/// The body is empty here, whereas in the game this component makes an item float in water.
/// </summary>
public class Floating : MonoBehaviour
{
}

public static class Skills
{
	public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Crossbows, Pickaxes, Unarmed }
}

public class PieceTable : MonoBehaviour
{
	public List<GameObject> m_pieces = new();
}

public class Piece : MonoBehaviour
{
	public Requirement[] m_resources = new Requirement[0];

	public class Requirement
	{
		public ItemDrop m_resItem;
		public int m_amount = 1;
	}
}

public class Plant : MonoBehaviour
{
	public GameObject[] m_grownPrefabs = new GameObject[0];
}

public class Pickable : MonoBehaviour
{
	public int m_amount = 1;
}

public class Smelter : MonoBehaviour
{
	public List<ItemConversion> m_conversion = new();

	public class ItemConversion
	{
		public ItemDrop m_from;
		public ItemDrop m_to;
	}
}

public class SpawnSystem : MonoBehaviour
{
	public List<SpawnSystemList> m_spawnLists = new();

	public class SpawnData
	{
		public GameObject m_prefab;
		public Heightmap.Biome m_biome;
		public string m_requiredGlobalKey = "";
	}
}

public class SpawnSystemList : MonoBehaviour
{
	public List<SpawnSystem.SpawnData> m_spawners = new();
}

public class ObjectDB : MonoBehaviour
{
	public static ObjectDB instance;
	public List<GameObject> m_items = new();

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Awake()
	{
		instance = this;
		// Unlike the game, whose ObjectDB gets its item list from its prefab, this stub fills
		// m_items from GameContent.Items and skips items already listed.
		m_items.AddRange(GameContent.Items.Where(i => !m_items.Contains(i)));
	}

	public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}
