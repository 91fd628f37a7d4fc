using System.Linq;
using Bretaheim;
using Bretaheim.WorldGen;
using UnityEngine;
using Xunit;

/// <summary>The player's own doings in a Britannia world the host made: the armoury, the inn's bed, a fight, the gem.</summary>
[Collection("Game")]
public class TownLifeTests : IClassFixture<BritanniaWorld>
{
    private static Player Me => Player.m_localPlayer;
    private static Inventory Pack => Me.GetInventory();
    private static int Coins => Pack.CountItems("$item_coins");

    private static int Count(string prefab) => Pack.GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

    /// <summary>
    /// In Harrowgate at this hour of a day no Shadowlord is there (his presence sways its folk or robs), beside this
    /// townsperson, talking.
    /// </summary>
    private static TownNpc Talk(string who, int hour)
    {
        var town = Plugin.U5.Location(2);
        Host.Run($"u5 under surface {town.X} {town.Y}");
        do
        {
            ZNet.instance.SetNetTime(Calendar.Seconds + Calendar.SecondsUntil(hour));
        }
        while (Shadowlords.In(2) >= 0);

        Host.Frames(50);
        var npc = Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None).First(n => n.GetHoverName() == who);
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
        Pack.RemoveItem("$item_coins", Coins);
        Pack.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), wares[jerkin].m_price - 1);
        StoreGui.instance.m_buyButton.onClick.Invoke();
        Assert.Equal((wares[jerkin].m_price - 1, 1), (Coins, Count("U5_LeatherJerkin")));
        Pack.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 1);
        StoreGui.instance.m_buyButton.onClick.Invoke();
        Assert.Equal((0, 2, 2), (Coins, Count("U5_LeatherJerkin"), Count("U5_LeatherJerkin_Legs")));
        StoreGui.instance.Hide();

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
    public void ANightPaidForAtTheInnIsSleptInItsBedUntilMorning()
    {
        Talk("Innkeeper", 10);
        var inn = Inns.InnOf(Settlements.Get(2));
        Press($"Rest ({Plugin.U5.Shops.InnPrice(inn, TalkPanel.Intelligence)} gp)");
        Press("Yes");
        Press("Bye");
        var at = Inns.InnBedAt(Settlements.Get(2), inn).Value;
        var bed = Object.FindObjectsByType<Bed>(FindObjectsSortMode.None).OrderBy(b => Vector3.Distance(b.transform.position, at)).First();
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
        Assert.Equal("Giant Rat (Boar)", Host.Run("u5 encounter 20"));
        var rat = Character.GetAllCharacters().Where(c => c.m_name == "Giant Rat")
            .OrderBy(c => Vector3.Distance(c.transform.position, Me.transform.position)).First();
        rat.transform.position = Me.transform.position + Me.transform.forward * 1.5f;
        // Wounded: the made-up rat (40 hit points, armour 4) takes a hundred blows of the Club, and bare hands never hurt it.
        rat.SetHealth(10f);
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
    public void AGuardDoesNotSeeThroughAWall()
    {
        var town = Plugin.U5.Location(2);
        Host.Run($"u5 under surface {town.X} {town.Y}");
        Host.Frames(50);
        var guard = Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None).First(n => n.GetHoverName() == "Guard");
        var eye = guard.GetComponent<Humanoid>().GetEyePoint();
        Me.TeleportTo(guard.transform.position + guard.transform.forward * 4f, Quaternion.identity, false);
        var inSight = typeof(TownNpc).GetMethod("InSight", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        Assert.True((bool)inSight.Invoke(guard, new object[] { Me }));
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
        Me.UseItem(Pack, Pack.GetAllItems().First(i => i.m_dropPrefab.name == "U5_Gem"), true);
        Assert.True(Minimap.IsOpen());
        Assert.Equal(gems - 1, Count("U5_Gem"));
        Minimap.instance.SetMapMode(Minimap.MapMode.Small);
    }
}
