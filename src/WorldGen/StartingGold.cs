using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen;

// The starting purse, rations and the Avatar's kit, given once per world to each character
// when it spawns.
public static class StartingGold {
	public const int Amount = 150;   // given when the start has no gold

	public static void Install(Harmony harmony) {
		var spawned = AccessTools.Method(typeof(Player), "OnSpawned");
		if (spawned == null) { Plugin.Log.LogWarning("Starting gold: Player.OnSpawned not found"); return; }
		harmony.Patch(spawned, postfix: new HarmonyMethod(typeof(StartingGold), nameof(OnSpawned_Postfix)));
	}

	static void OnSpawned_Postfix(Player __instance) {
		if (__instance != Player.m_localPlayer || Britannia.Active == null || ZNet.instance == null)
			return;
		// Keyed by the world's id, so each character gets the kit once in each world.
		string key = $"u5_start_gold_{ZNet.instance.GetWorldUID()}";
		if (__instance.m_customData.ContainsKey(key)) return;
		var coins = ObjectDB.instance?.GetItemPrefab("Coins");
		if (coins == null) return;
		var start = Plugin.U5.InitialGame;
		var inv = __instance.GetInventory();
		// A start with no gold, or no start, gives Amount.
		int gold = start?.Gold > 0 ? start.Gold : Amount;
		inv.AddItem(coins, gold);
		int food = start?.Food ?? 0;
		var barley = ObjectDB.instance.GetItemPrefab("Barley");
		var barleyDrop = barley?.GetComponent<ItemDrop>();
		if (barleyDrop != null) {
			// Rations in stacks no larger than the item allows
			int left = food, stack = Mathf.Max(1, barleyDrop.m_itemData.m_shared.m_maxStackSize);
			// For 120 rations and a stack of 50: 50, 50, then 20. Zero or fewer rations add
			// nothing.
			while (left > 0) { inv.AddItem(barley, Mathf.Min(stack, left)); left -= stack; }
		}
		// The Avatar's arms and goods, once per world.
		if (start != null) Kit(__instance, start);
		// Marked only after everything is given; any early return above leaves it to be given on a
		// later spawn.
		__instance.m_customData[key] = "1";
		__instance.Message(MessageHud.MessageType.TopLeft,
			$"{gold} gold, {food} rations, the Avatar's arms and the party's goods");
		Plugin.Log.LogInfo($"Starting kit: {gold} coins and {food} rations for {__instance.GetPlayerName()}");
	}

	static readonly int[] StartingArms = { 9, 18, 47 };

	// The Avatar's own kit from the start: his arms, carried items, reagents, keys, gems and
	// torches, then his arms worn.
	static void Kit(Player p, Bretaheim.Data.SaveGame start) {
		var inv = p.GetInventory();
		var at = p.transform.position;
		// Everything is given before anything is worn.
		var dresser = new System.Collections.Generic.List<int>(StartingArms);
		// Equipping below looks items up in the inventory, so the arms must be added first.
		foreach (int a in dresser) Treasure.Give(inv, new Bretaheim.Data.Loot(Bretaheim.Data.LootKind.Item, a, 1), at);
		for (int i = 48; i < 112; i++)
			if (start.ItemQuantity(i) > 0) Treasure.Give(inv, new Bretaheim.Data.Loot(Bretaheim.Data.LootKind.Item, i, start.ItemQuantity(i)), at);
		for (int r = 0; r < 8; r++) {
			var d = UltimaItems.Map.Reagent(r);
			var itemPrefab = d != null ? ObjectDB.instance.GetItemPrefab(d.Prefab) : null;
			if (itemPrefab != null && start.Reagent(r) > 0) inv.AddItem(itemPrefab, start.Reagent(r));
		}
		if (start.Keys > 0) Treasure.Give(inv, new Bretaheim.Data.Loot(Bretaheim.Data.LootKind.Keys, 0, start.Keys), at);
		if (start.Gems > 0) Treasure.Give(inv, new Bretaheim.Data.Loot(Bretaheim.Data.LootKind.Gems, 0, start.Gems), at);
		if (start.Torches > 0) Treasure.Give(inv, new Bretaheim.Data.Loot(Bretaheim.Data.LootKind.Torches, 0, start.Torches), at);
		var worn = new System.Collections.Generic.List<string>();
		foreach (int a in dresser) {
			var d = UltimaItems.Map.Inventory(a);
			if (d != null) { worn.Add(d.Prefab); worn.AddRange(d.Extra); }
		}
		foreach (var prefab in worn) {
			// Skips an item already worn, so two entries of one prefab take two separate items.
			var item = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab && !i.m_equipped);
			if (item != null) p.EquipItem(item, false);
		}
		Plugin.Log.LogInfo($"Starting kit: wearing {string.Join(", ", worn)}");
	}
}
