/*
 * Checks the item YAML: groups built from the game's item data, configured values applied to item
 * prefabs while the file is active, the originals restored when it is not, and errors reported
 * with their paths.
 */
using System.Collections.Generic;
using CreatureLevelControl;
using Xunit;
using YamlDotNet.Serialization;
using Plugin = CreatureLevelControl.CreatureLevelControl;

namespace Tests;

public class ItemRulesTests
{
	public ItemRulesTests() => TestGame.Start();

	/// <summary>
	/// Fails the test on any parse error, so only valid YAML may pass through here.
	/// </summary>
	private static Dictionary<string, ItemConfig> process(string yaml)
	{
		ItemConfig.ConfigFile file = new();
		file.Parse(new DeserializerBuilder().Build().Deserialize<object>(yaml));
		Assert.Empty(file.configErrors);
		return file.Process();
	}

	private static ItemDrop item(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();

	[Fact]
	public void ItemsJoinTheGroupsBuiltFromTheGame()
	{
		// Each group gets its own weight, so weight i + 1 proves that the i-th item below joined
		// the i-th group.
		Dictionary<string, ItemConfig> configs = process(
			"food: {weight: 1}\nseed: {weight: 2}\ncrop: {weight: 3}\nore: {weight: 4}\nmetal: {weight: 5}\nwoods: {weight: 6}\nboss trophy: {weight: 7}\n" +
			"trophy: {weight: 8}\nswords: {weight: 9}\narrows: {weight: 10}\ntool: {weight: 11}\nstackable: {stack: 500}\nbronze sword: {stack: 2}\n");
		string[] items = { "CookedMeat", "CarrotSeeds", "Barley", "CopperOre", "Copper", "Wood", "TrophyEikthyr", "TrophyBoar", "SwordBronze", "ArrowWood", "Cultivator" };
		for (int i = 0; i < items.Length; ++i)
		{
			Assert.Equal(i + 1f, configs[items[i]].itemWeight);
		}
		Assert.Equal(500, configs["Wood"].itemStack);
		// SwordBronze takes its own section's 2; Cultivator gets no stack value at all, so it is
		// null.
		Assert.Equal(2, configs["SwordBronze"].itemStack);
		Assert.Null(configs["Cultivator"].itemStack);
	}

	[Fact]
	public void TheItemYamlIsAppliedToItemsAndTheOriginalsComeBack()
	{
		Dictionary<string, ItemConfig> previous = Plugin.ItemConfig;
		try
		{
			Plugin.ItemConfig = process("ore: {weight factor: 0.5, stack: 100, floating: yes}\nall:\n  loss: no\n");
			// Setting ItemConfig alone changes nothing while the file is inactive: the ore keeps
			// weight 10 and Wood still drops on death.
			Assert.Equal(10f, item("CopperOre").m_itemData.m_shared.m_weight);
			Assert.True(API.DropItemOnDeath(item("Wood").m_itemData));

			Plugin.itemConfigFileActive.Value = Toggle.On;
			// Once the file is active, weight factor 0.5 gives 10 × 0.5 = 5, and loss: no under
			// all stops Wood dropping on death.
			Assert.Equal(5f, item("CopperOre").m_itemData.m_shared.m_weight);
			Assert.Equal(100, item("CopperOre").m_itemData.m_shared.m_maxStackSize);
			Assert.NotNull(item("CopperOre").GetComponent<Floating>());
			Assert.Equal(2f, item("Wood").m_itemData.m_shared.m_weight);
			Assert.False(API.DropItemOnDeath(item("Wood").m_itemData));

			Plugin.itemConfigFileActive.Value = Toggle.Off;
			// Turning the file off restores weight 10 and stack 30 and removes the Floating
			// component.
			Assert.Equal(10f, item("CopperOre").m_itemData.m_shared.m_weight);
			Assert.Equal(30, item("CopperOre").m_itemData.m_shared.m_maxStackSize);
			Assert.Null(item("CopperOre").GetComponent<Floating>());
		}
		finally
		{
			Plugin.itemConfigFileActive.Value = Toggle.Off;
			Plugin.ItemConfig = previous;
		}
	}

	[Fact]
	public void StructsParseFromAPlainMappingAndValuesThatDoNotFitAreReportedWithTheirPath()
	{
		// A plain mapping with no world level key fills level 0.
		Assert.Equal(1, process("ore:\n  teleportable: {amount: 1}\n")["CopperOre"].worldLevelToItemTeleportable![0]!.Value.amount);
		ItemConfig.ConfigFile file = new();
		file.Parse(new DeserializerBuilder().Build().Deserialize<object>("ore:\n  teleportable:\n    2: {amount: 1, range: 5}\n  weight: heavy\nwood:\n  teleportable: {amount: [1]}\n"));
		Assert.Contains("wood.teleportable.amount is not Int32", file.configErrors);
		Assert.Contains("ore.teleportable.2 contains invalid key 'range'. Allowed keys are amount, cooldown, loss.", file.configErrors);
		Assert.Contains("ore.weight is not a Single describing a weight multiplier", file.configErrors);
	}
}
