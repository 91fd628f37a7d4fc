/*
 * Drives the player through town life in the shared Britannia world. Visit jumps under a
 * location's surface and moves the clock to an hour with no Shadowlord there. Talk then finds a
 * townsperson by hover name, stands beside them and opens the talk panel, and Press clicks its
 * buttons through the console. Several tests put back what they change, such as hiding the store,
 * restoring barley, leaving the bed or resetting the map mode, because later tests share the same
 * game.
 */
using System.Linq;
using Bretaheim;
using Bretaheim.WorldGen;
using UnityEngine;
using Xunit;

/// <summary>
/// The player's own doings in a Britannia world the host made: the armoury, the inn's bed, a fight, the castle's
/// ballista, Thornwick's secret wall, a talk through a cell door, a guard's sight, a torch and food, the gem.
/// </summary>
[Collection("Game")]
public class TownLifeTests : IClassFixture<BritanniaWorld>
{
    private static Player Me => Player.m_localPlayer;
    private static Inventory Pack => Me.GetInventory();
    /// <summary>
    /// Coins counts by the coins' shared item name, while Count sums the stacks whose drop prefab
    /// has the given prefab name.
    /// </summary>
    private static int Coins => Pack.CountItems("$item_coins");

    private static int Count(string prefab) => Pack.GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

    /// <summary>In this town at this hour of a day no Shadowlord is there (his presence sways its folk or robs).</summary>
    private static void Visit(int location, int hour)
    {
        var town = Plugin.U5.Location(location);
        Host.Run($"u5 under surface {town.X} {town.Y}");
        do
        {
            // Each pass jumps ahead to the next time the clock reads this hour, and repeats while
            // Shadowlords.In returns zero or more for the location.
            ZNet.instance.SetNetTime(Calendar.Seconds + Calendar.SecondsUntil(hour));
        }
        while (Shadowlords.In(location) >= 0);

        Host.Frames(50);
    }

    /// <summary>In Harrowgate (or this town) at this hour, beside this townsperson, talking.</summary>
    private static TownNpc Talk(string who, int hour, int location = 2)
    {
        Visit(location, hour);
        var npc = Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None).First(n => n.GetHoverName() == who);
        // Stands two metres on the negative z side of the townsperson, facing positive z, then
        // waits two frames before interacting.
        Me.TeleportTo(npc.transform.position + Vector3.back * 2f, Quaternion.identity, false);
        Host.Frames(2);
        Assert.True(npc.Interact(Me, false, false) && TalkPanel.IsOpen);
        return npc;
    }

    /// <summary>Presses the talk panel's button of this label.</summary>
    private static void Press(string label) => Assert.Equal("", Host.Run("u5 press " + label.Replace(' ', '_')));

    [Fact]
    public void TheArmouryTakesTheJerkinsPriceOnlyWhenItIsAllThereAndBuysTheIronHelm()
    {
        var armourer = Talk("Armourer", 10);
        Press("Buy");
        var wares = armourer.ShopTrader().m_items;
        int jerkin = wares.FindIndex(w => w.m_prefab.name == "U5_LeatherJerkin");
        StoreGui.instance.SelectItem(jerkin, false);
        // Empties the coins and adds one less than the jerkin's price, so the first buy must
        // change nothing: price minus one coins and still the single jerkin already held.
        Pack.RemoveItem("$item_coins", Coins);
        Pack.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), wares[jerkin].m_price - 1);
        StoreGui.instance.m_buyButton.onClick.Invoke();
        Assert.Equal((wares[jerkin].m_price - 1, 1), (Coins, Count("U5_LeatherJerkin")));
        Pack.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 1);
        StoreGui.instance.m_buyButton.onClick.Invoke();
        // With the full price, the buy takes every coin and adds both a jerkin and its legs piece.
        Assert.Equal((0, 2, 2), (Coins, Count("U5_LeatherJerkin"), Count("U5_LeatherJerkin_Legs")));
        StoreGui.instance.Hide();

        // A helm is put in the pack and talk reopened so the sell list offers it; selling through
        // the same button pays its price and removes it.
        Pack.AddItem("U5_IronHelm", 1, 1, 0, 0L, "", false, false);
        Talk("Armourer", 10);
        Press("Sell");
        var offers = armourer.SellTrader().m_items;
        int helm = offers.FindIndex(o => o.m_prefab.name == "U5_IronHelm");
        StoreGui.instance.SelectItem(helm, false);
        StoreGui.instance.m_buyButton.onClick.Invoke();
        Assert.Equal((offers[helm].m_price, 0), (Coins, Count("U5_IronHelm")));
        Assert.True(offers[helm].m_price > 0);
        StoreGui.instance.Hide();
    }

    [Fact]
    public void RationsBoughtAtGullhavensTavernAreEatenAtTheNextMealtime()
    {
        var barkeep = Talk("Barkeep", 10, 6);
        var barley = ObjectDB.instance.GetItemPrefab("Barley");
        string name = barley.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        int had = Pack.CountItems(name);
        // The rations are counted under the barley item's name, so all barley is removed first and
        // put back at the end.
        Pack.RemoveItem(name, had);
        Press("Rations");
        var wares = barkeep.ShopTrader().m_items;
        int food = wares.FindIndex(w => w.m_prefab.name == UltimaItems.Map.Special("Food").Prefab);
        StoreGui.instance.SelectItem(food, false);
        Pack.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), wares[food].m_price);
        StoreGui.instance.m_buyButton.onClick.Invoke();
        StoreGui.instance.Hide();
        int rations = Pack.CountItems(name);
        float health = Me.GetHealth();

        // Only the rations bought are in the pack: at noon one is eaten, and no starving takes health.
        ZNet.instance.SetNetTime(Calendar.Seconds + Calendar.SecondsUntil(12));
        // 150 frames after the clock jumps to noon, one ration is gone and health has not fallen.
        Host.Frames(150);
        Assert.Equal(rations - 1, Pack.CountItems(name));
        Assert.True(Me.GetHealth() >= health);
        Pack.AddItem(barley, had);
    }

    [Fact]
    public void ANightPaidForAtTheInnIsSleptInItsBedUntilMorning()
    {
        Talk("Innkeeper", 10);
        var inn = Inns.InnOf(Settlements.Get(2));
        // The Rest label carries the price from the inn and the talk panel's intelligence value,
        // so the label must match it exactly.
        Press($"Rest ({Plugin.U5.Shops.InnPrice(inn, TalkPanel.Intelligence)} gp)");
        Press("Yes");
        Press("Bye");
        var at = Inns.InnBedAt(Settlements.Get(2), inn).Value;
        var bed = Object.FindObjectsByType<Bed>(FindObjectsSortMode.None).OrderBy(b => Vector3.Distance(b.transform.position, at)).First();
        // After u5 dusk the player lies down; 50 frames later they sleep, and 650 more bring the
        // clock to hour 6 with the player awake.
        Host.Run("u5 dusk");
        bed.Interact(Me, false, false);
        Assert.True(Me.InBed());
        Host.Frames(50);
        Assert.True(Me.IsSleeping());
        Host.Frames(650);
        Assert.Equal((6, false), (Calendar.Hour, Me.IsSleeping()));
        Me.AttachStop();
    }

    [Fact]
    public void TheStartingClubWornKillsAGiantRatAndARingIsPutOnByUsingIt()
    {
        Host.Run("u5 under surface 128 160");
        Host.Frames(50);
        Assert.Equal("U5_Club", Me.GetCurrentWeapon().m_dropPrefab.name);
        // The rat is taken as the nearest Giant Rat to the player and moved one and a half metres
        // in front of them so the swing reaches it.
        Assert.Equal("Giant Rat (Boar)", Host.Run("u5 encounter 20"));
        var rat = Character.GetAllCharacters().Where(c => c.m_name == "Giant Rat")
            .OrderBy(c => Vector3.Distance(c.transform.position, Me.transform.position)).First();
        rat.transform.position = Me.transform.position + Me.transform.forward * 1.5f;
        // Wounded: the made-up rat (40 hit points, armour 4) takes a hundred blows of the Club, and bare hands never hurt it.
        rat.SetHealth(10f);
        // Up to 40 swings, 50 frames apart; a destroyed Unity object compares equal to null, so
        // the loop stops once the rat is gone.
        for (int swing = 0; swing < 40 && rat != null; swing++)
        {
            Me.StartAttack(null, false);
            Host.Frames(50);
        }

        Assert.True(rat == null);

        var ring = Pack.AddItem("U5_IronRing", 1, 1, 0, 0L, "", false, false);
        Me.UseItem(Pack, ring, true);
        Assert.True(ring.m_equipped);
    }

    [Fact]
    public void TheCastlesBallistaFiredByThePlayerKillsAnOrcWithItsExplosiveBoltAndThePlayerHasTheExperience()
    {
        var castle = Plugin.U5.Location(17);
        Host.Run($"u5 under surface {castle.X} {castle.Y}");
        Host.Frames(50);
        var ballista = Object.FindObjectsByType<TownBallista>(FindObjectsSortMode.None).Single();
        Me.TeleportTo(ballista.transform.position - ballista.transform.forward * 2f, ballista.transform.rotation, false);
        var at = ballista.transform.position + ballista.transform.forward * 20f;
        var orc = UltimaCreatures.Spawn(32, at + Vector3.up * (ZoneSystem.instance.GetGroundHeight(at) + 0.2f - at.y));
        // The expected experience is worked out before the fight from the orc's creature entry, so
        // the check after its death is that exactly this amount was added.
        int experience = AvatarStats.Mine.Experience + Bretaheim.Data.Avatar.ExperienceFor(UltimaCreatures.Of(orc));
        // Wounded: the made-up orc has 1000 health, the bolt does 400. A guard comes to man the ballista and aims it.
        orc.SetHealth(300f);
        Host.Frames(60);
        // Reads the Turret's private m_target through Harmony's Traverse to see that the guard's
        // aim picked the orc.
        Assert.Same(orc, HarmonyLib.Traverse.Create(ballista.GetComponent<Turret>()).Field("m_target").GetValue<Character>());
        // The player, looking at it, presses the Use key.
        Assert.Equal(ballista.gameObject, Me.GetHoverObject());
        ZInput.Press(KeyCode.E);
        Host.Frames(100);
        Crime.Clear(Me);
        Assert.True(orc == null);
        Assert.Equal(experience, AvatarStats.Mine.Experience);
    }

    [Fact]
    public void StrikingThornwicksSecretWallRevealsIt()
    {
        var town = Plugin.U5.Location(4);
        Host.Run($"u5 under surface {town.X} {town.Y}");
        Host.Frames(50);
        // The secret wall is the WearNTear whose ZDO holds a non-zero value under
        // TownDoors.SecretKey.
        var wall = Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None)
            .First(w => w.GetComponent<ZNetView>().GetZDO().GetInt(TownDoors.SecretKey) != 0);
        // Stands 1.5 metres out along the wall's forward side, facing back at it, so one attack
        // reaches it and destroys the wall object.
        Me.TeleportTo(wall.transform.position + wall.transform.forward * 1.5f, Quaternion.LookRotation(-wall.transform.forward), false);
        Host.Frames(2);
        Assert.True(Me.StartAttack(null, false));
        Host.Frames(2);
        Assert.True(wall == null);
    }

    [Fact]
    public void ThornwicksPrisonerIsTalkedToThroughHisLockedCellDoor()
    {
        Visit(4, 10);
        var pell = Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None).Single(n => n.IsPrisoner);
        // The cell door is the door with a non-empty u5_lock string nearest the prisoner.
        var door = Object.FindObjectsByType<Door>(FindObjectsSortMode.None)
            .Where(d => d.GetComponent<ZNetView>().GetZDO().GetString("u5_lock", "") != "")
            .OrderBy(d => Vector3.Distance(d.transform.position, pell.transform.position)).First();
        // Outside the cell, a metre and a half before its door, looking through it at him.
        var outside = door.transform.forward * Mathf.Sign(Vector3.Dot(door.transform.position - pell.transform.position, door.transform.forward));
        Me.TeleportTo(door.transform.position + outside * 1.5f, Quaternion.LookRotation(-outside), false);
        Host.Frames(2);
        // The hover object being the prisoner rather than the door shows the talk reaches through
        // the locked door.
        Assert.Equal(pell.gameObject, Me.GetHoverObject());
        Assert.True(Me.GetHoverObject().GetComponent<Interactable>().Interact(Me, false, false) && TalkPanel.IsOpen);
        Press("Bye");
    }

    [Fact]
    public void AWornTorchBurnsDownToTheNextOfItsStackAndCookedMeatIsRefused()
    {
        var hand = Me.GetCurrentWeapon();
        Pack.AddItem("U5_Torch", 2, 1, 0, 0L, "", false, false);
        var torch = Pack.GetAllItems().First(i => i.m_dropPrefab.name == "U5_Torch");
        int torches = torch.m_stack;
        Me.UseItem(Pack, torch, true);
        // Durability near zero makes the next frame burn the torch out: the stack loses one,
        // durability refills to its maximum, and the torch stays equipped.
        torch.m_durability = 0.01f;
        Host.Frames(1);
        Assert.Equal((torches - 1, torch.GetMaxDurability(), true), (torch.m_stack, torch.m_durability, torch.m_equipped));
        Me.UnequipItem(torch);
        Pack.RemoveItem(torch, 1);
        Me.EquipItem(hand);

        var meat = Pack.AddItem("CookedMeat", 1, 1, 0, 0L, "", false, false);
        Me.UseItem(Pack, meat, true);
        // Cooked meat is refused with a message and stays in the pack, so it is removed
        // afterwards.
        Assert.StartsWith("Such food is not eaten in Britannia", MessageHud.instance.m_messages.Last());
        Assert.True(Pack.RemoveItem(meat));
    }

    [Fact]
    public void AGuardDoesNotSeeThroughAWall()
    {
        var town = Plugin.U5.Location(2);
        Host.Run($"u5 under surface {town.X} {town.Y}");
        Host.Frames(50);
        var guard = Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None).First(n => n.GetHoverName() == "Guard");
        var eye = guard.GetComponent<Humanoid>().GetEyePoint();
        Me.TeleportTo(guard.transform.position + guard.transform.forward * 4f, Quaternion.identity, false);
        // InSight is private on TownNpc, so it is called through reflection.
        var inSight = typeof(TownNpc).GetMethod("InSight", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        Assert.True((bool)inSight.Invoke(guard, new object[] { Me }));
        // A stone wall at the midpoint between the guard's eye and the player's centre must block
        // the sight; the finally block destroys it so no later test meets it.
        var wall = Object.Instantiate(ZNetScene.instance.GetPrefab("stone_wall_1x1"), (eye + Me.GetCenterPoint()) / 2, Quaternion.identity);
        try
        {
            Assert.False((bool)inSight.Invoke(guard, new object[] { Me }));
        }
        finally
        {
            Object.DestroyImmediate(wall);
        }
    }

    [Fact]
    public void TheGemOpensTheMapAndIsSpent()
    {
        Pack.AddItem("U5_Gem", 1, 1, 0, 0L, "", false, false);
        int gems = Count("U5_Gem");
        // Using the gem opens the large map and spends one gem; setting the map back to small
        // leaves it closed for later tests.
        Me.UseItem(Pack, Pack.GetAllItems().First(i => i.m_dropPrefab.name == "U5_Gem"), true);
        Assert.True(Minimap.IsOpen());
        Assert.Equal(gems - 1, Count("U5_Gem"));
        Minimap.instance.SetMapMode(Minimap.MapMode.Small);
    }
}
