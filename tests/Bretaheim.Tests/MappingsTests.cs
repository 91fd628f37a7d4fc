/*
 * Loads the shipped items mapping from the test output folder and checks both directions of it:
 * inventory slots, equipment codes and item codes to prefabs, a prefab to its base game item, that
 * base item back to its code, and loot to the prefabs it drops.
 */
using System;
using System.IO;
using Bretaheim.Data;
using Xunit;

public class MappingsTests
{
    [Fact]
    public void ShippedItemsGiveEveryInventorySlotAndItemCodeItsPrefab()
    {
        var map = ItemMap.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "mappings", "items.json")));
        for (int id = 0; id < 112; id++) Assert.NotNull(map.Inventory(id));
        var (coat, legs) = map.Of(12).Value;
        Assert.Equal("U5_ChainMail", coat);
        Assert.Equal(new[] { "U5_ChainMail_Legs" }, legs);
        Assert.Equal("ArmorIronChest", map.Get("U5_ChainMail").Base);
        Assert.Equal(12, map.EquipmentOf("ArmorIronChest"));
        Assert.Equal("U5_SpiderSilk", map.Of(256 + 3).Value.Prefab);
        Assert.Equal("U5_Torch", map.Of(512).Value.Prefab);
        // The scroll base code has no prefab through Of, yet its inventory slot still resolves and
        // carries spell 12.
        Assert.Null(map.Of(ItemMap.ScrollBase));
        Assert.Equal(12, map.Inventory(ItemMap.ScrollBase).Spell);
        Assert.Equal("Coins", map.Prefabs(new Loot { Kind = LootKind.Gold, Count = 5 })[0].Prefab);
    }
}
