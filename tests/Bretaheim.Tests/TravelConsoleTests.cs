/*
 * Tests the plug-in's travel console commands and the movement they lead to, all against one
 * shared world fixture and the same local player. Each test sends commands through Host.Run,
 * checks the reply text, then advances the game with Host.Frames and checks where things ended up.
 * The frame counts assume 50 frames to a second. Because position, equipment, controls, wind and
 * the spawner all carry over from one test to the next, tests that change them put them back in
 * finally blocks.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Bretaheim;
using Bretaheim.WorldGen;
using UnityEngine;
using Xunit;

/// <summary>The console's ways about Britannia: the Underworld, the dungeons, encounters and vessels.</summary>
[Collection("Game")]
public class TravelConsoleTests : IClassFixture<BritanniaWorld>
{
    /// <summary>
    /// Every test drives this one player, so anything a test leaves behind (position, health, a
    /// ride or helm it holds, items) is what the next test starts with.
    /// </summary>
    private static Player Me => Player.m_localPlayer;

    /// <summary>To a tile of the surface with the plug-in's own command, facing this way; the zones around load.</summary>
    private static void GoTo(int tx, int ty, Vector3 facing)
    {
        // Checking for the "to " reply makes a refused or failed move fail here, before the rest
        // of the test runs in the wrong place.
        Assert.StartsWith("to ", Host.Run($"u5 under surface {tx} {ty}"));
        // The rotation is set after the teleport so the facing is not lost when the player is
        // moved.
        Me.transform.rotation = Quaternion.LookRotation(facing);
        // Fifty frames, about one second, lets the zones around the new tile load before anything
        // looks for objects there.
        Host.Frames(50);
    }

    [Fact]
    public void UnderSaysWhereYouAreAndTakesYouToTheUnderworld()
    {
        GoTo(128, 160, Vector3.forward);
        Assert.StartsWith("tile (128,160) Britannia, world (16.00, ", Host.Run("u5 under"));
        Assert.StartsWith("to (", Host.Run("u5 under 10 10"));
        // The third part of the tile is -1 in the Underworld, as the reply on the next line also
        // shows.
        Assert.Equal((10, 10, -1), Britannia.Tile(Me.transform.position));
        Assert.StartsWith("tile (10,10) Underworld", Host.Run("u5 under"));
    }

    [Fact]
    public void DungeonTakesYouToItsEntranceWhoseDoorTheWordOfPowerOpens()
    {
        Assert.Equal("to Deepmaw: say VETHRA near its door to open it", Host.Run("u5 dungeon Deepmaw"));
        Host.Frames(50);
        var entrance = DungeonEntrance.Get(0);
        // The player lands within yelling range of the entrance, so the words said next reach its
        // door.
        Assert.InRange(Vector3.Distance(entrance.transform.position, Me.transform.position), 0f, Dungeons.YellRange);
        // The test records the door's state instead of assuming it is shut, so it passes whichever
        // way the door starts.
        bool open = entrance.Open;
        // A word other than the one the reply named must leave the door as it was.
        Host.Run("say SKOLL");
        Assert.Equal(open, entrance.Open);
        Host.Run("say VETHRA");
        Assert.NotEqual(open, entrance.Open);
        // The slab in the arch (its last piece) shows while the way in is sealed.
        Host.Frames(50);
        // The door's state has flipped to !open, so the slab, which shows only while sealed, must
        // now be active exactly when the door was open at the start.
        Assert.Equal(open, entrance.transform.Cast<Transform>().Last().gameObject.activeSelf);
    }

    [Fact]
    public void ArmourWornLessensATrapsHurt()
    {
        // Only equipped items with an armour value above zero count. The test needs at least one,
        // so the player must start wearing armour.
        var worn = Me.GetInventory().GetEquippedItems().Where(i => i.m_shared.m_armor > 0f).ToList();
        Assert.NotEmpty(worn);
        worn.ForEach(i => Me.UnequipItem(i));
        // Healing to full means the damage taken is simply max health minus current health.
        Me.Heal(Me.GetMaxHealth());
        Dungeons.Hurt(Me, 8);
        float bare = Me.GetMaxHealth() - Me.GetHealth();
        worn.ForEach(i => Me.EquipItem(i));
        Me.Heal(Me.GetMaxHealth());
        Dungeons.Hurt(Me, 8);
        // With the armour back on, the same trap must still hurt at least 1 point but at least 1
        // point less than bare, so armour lessens the harm without removing it.
        Assert.InRange(Me.GetMaxHealth() - Me.GetHealth(), 1f, bare - 1f);
        // The player is healed again so later tests start at full health.
        Me.Heal(Me.GetMaxHealth());
    }

    [Fact]
    public void EncounterBringsBeastsToAWildPlaceAndOneOfATypeBeforeYou()
    {
        GoTo(128, 160, Vector3.forward);
        // Wild beasts are counted first, so the check after the command counts only what it
        // brought.
        int wild = Character.GetAllCharacters().Count(c => c.GetComponent<WildEncounter>() != null);
        // The reply gives a number, one of four beast names, a word in parentheses, tile 05 or 06,
        // and a distance in metres.
        Assert.Matches(@"^\d+ (Giant Rat|Bat|Spider|Jackal) \(\w+\) on tile 0[56], \d+ m from Stranger$", Host.Run("u5 encounter"));
        Assert.True(Character.GetAllCharacters().Count(c => c.GetComponent<WildEncounter>() != null) > wild);

        // With an argument the command brings that one encounter type and replies with just its
        // name and parentheses.
        Assert.Equal("Giant Rat (Boar)", Host.Run("u5 encounter 20"));
        // The beast must appear within 2 m of the point 6 m straight ahead of the player.
        Assert.Contains(Character.GetAllCharacters(), c => c.m_name == "Giant Rat" &&
            Vector3.Distance(c.transform.position, Me.transform.position + Me.transform.forward * 6f) < 2f);
    }

    [Fact]
    public void VesselBringsShipsAHorseAndPiratesOnTheSeaAhead()
    {
        // On the east coast, facing the sea.
        GoTo(217, 128, Vector3.right);
        int ships = UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None).Length;
        Assert.StartsWith("a frigate at (", Host.Run("u5 vessel frigate"));
        Assert.StartsWith("a skiff at (", Host.Run("u5 vessel skiff"));
        Assert.Matches(@"^a pirate ship with \d+ pirates$", Host.Run("u5 vessel pirates"));
        // The frigate, skiff and pirate ship each add one Ship, so the count rises by exactly
        // three. The horse is asked for afterwards and is not counted.
        Assert.Equal(ships + 3, UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None).Length);
        Assert.Matches(@"^a horse (beside thee|outside, \d+ m away)$", Host.Run("u5 vessel horse"));
    }

    [Fact]
    public void CrossingTheWorldsEdgeWrapsThePlayerOnceByTheWorldsWidth()
    {
        // Tile x 266 is 10 past the east edge: one wrap (256 tiles of 32 m) back brings the player to tile x 10.
        string to = Host.Run("u5 under surface 266 128");
        // The reply's x is parsed with the invariant culture so the dot decimal reads the same
        // under any locale. It is the position before the wrap.
        float x = float.Parse(Regex.Match(to, @"^to \((-?[\d.]+),").Groups[1].Value, CultureInfo.InvariantCulture);
        Host.Frames(50);
        // 256 tiles × 32 m = 8192 m, so after one wrap the player stands exactly one world width
        // west of the position the reply gave.
        Assert.Equal(x - 8192f, Me.transform.position.x);
    }

    [Fact]
    public void APirateShipSailsTowardThePlayer()
    {
        GoTo(217, 128, Vector3.right);
        var before = UnityEngine.Object.FindObjectsByType<PirateShip>(FindObjectsSortMode.None);
        Assert.Matches(@"^a pirate ship with \d+ pirates$", Host.Run("u5 vessel pirates"));
        // Except against the earlier snapshot leaves only the ship the command made, and Single
        // fails if there is not exactly one.
        var ship = UnityEngine.Object.FindObjectsByType<PirateShip>(FindObjectsSortMode.None).Except(before).Single();
        float far = Vector3.Distance(ship.transform.position, Me.transform.position);
        // Fifteen seconds: she may first have to come about.
        Host.Frames(750);
        // After 750 frames the ship must be more than 10 m nearer than it started.
        Assert.True(Vector3.Distance(ship.transform.position, Me.transform.position) < far - 10f);
    }

    /// <summary>A new frigate the plug-in's command brings to this tile of the coast, the player facing the sea.</summary>
    private static Ship FrigateBroughtTo(int tx, int ty)
    {
        GoTo(tx, ty, Vector3.right);
        var ships = UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None);
        Assert.StartsWith("a frigate at (", Host.Run("u5 vessel frigate"));
        // The snapshot is taken before the command, so the new frigate is the only ship missing
        // from it.
        return UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None).Except(ships).Single();
    }

    [Fact]
    public void AFrigateLowersASkiffWhichIsBoardedAtItsHelmAndAWhirlpoolTakesItDownWithItsPlayer()
    {
        // On the east coast, away from the ships the other tests bring.
        var frigate = FrigateBroughtTo(217, 144);
        var ships = UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None);
        int skiffs = Vessels.Skiffs(frigate);
        // Interacting with the third argument true lowers a skiff rather than taking the helm, so
        // the frigate's skiff count drops by one.
        Assert.True(frigate.GetComponentInChildren<ShipControlls>().Interact(Me, false, true));
        Assert.Equal(skiffs - 1, Vessels.Skiffs(frigate));
        var skiff = UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None).Except(ships).Single();

        // A plain interact takes the skiff's helm, which makes it the local ship once a frame has
        // passed.
        Assert.True(skiff.GetComponentInChildren<ShipControlls>().Interact(Me, false, false));
        // Worn to a hundredth of her health: the fall takes a share of what she has left, so she comes through.
        var wear = skiff.GetComponent<WearNTear>();
        // Damage equal to 99% of her current health leaves one hundredth.
        wear.ApplyDamage(wear.m_health * 0.99f);
        try
        {
            Host.Frames(1);
            Assert.Same(skiff, Ship.GetLocalShip());
            Assert.StartsWith("a whirlpool at (", Host.Run("u5 under whirlpool"));
            // Drawn in, the skiff sinks in the funnel and is carried down (the pool wanders: up to 90 s).
            for (int i = 0; i < 90 && !Britannia.InUnderworld(Me.transform.position); i++)
            {
                Host.Frames(50);
            }

            // The skiff must have come down with the player, still steered by them.
            Assert.True(Britannia.InUnderworld(skiff.transform.position));
            Assert.Same(skiff, Ship.GetLocalShip());
            // Thrown up out of the pool, it comes down afloat on the lake at the whirlpool's landing, tile (34,18).
            Host.Frames(250);
            // This uses Unity's null comparison, so a skiff destroyed by the fall fails here.
            Assert.True(skiff != null);
            var landed = skiff.transform.position;
            float sea = ZoneSystem.instance.m_waterLevel;
            Assert.Equal((34, 18, -1), Britannia.Tile(landed));
            // Floating within 1 m of the water level, with ground more than 1 m below the water,
            // means she landed afloat and not beached.
            Assert.InRange(landed.y, sea - 1f, sea + 1f);
            Assert.True(ZoneSystem.instance.GetGroundHeight(landed) < sea - 1f);
        }
        finally
        {
            // Letting go of the helm even when an assertion fails keeps the player from starting
            // the next test attached to the skiff.
            Me.StopDoodadControl();
        }
    }

    [Fact]
    public void ASteeredFrigateSailsAndTwiceAsFarWithTheHmsCapesPlansAboard()
    {
        var frigate = FrigateBroughtTo(217, 112);
        // A steady wind (the wind spell's way), and the frigate before it.
        EnvMan.instance.SetDebugWind(0f, 0.5f);
        frigate.transform.rotation = Quaternion.identity;
        Assert.True(frigate.GetComponentInChildren<ShipControlls>().Interact(Me, false, false));
        // The plans are found by looking up the prefab of the special item of that name.
        var plans = ObjectDB.instance.GetItemPrefab(UltimaItems.Map.Special("HMS Cape Plans").Prefab);
        // No encounter comes while she sails: a whirlpool would draw her on.
        var encounters = UnityEngine.Object.FindObjectsByType<UltimaSpawner>(FindObjectsSortMode.None).Single();
        encounters.enabled = false;
        // Whirlpools already present are removed as well, since disabling the spawner only stops
        // new ones.
        Whirlpool.All.ToList().ForEach(w => w.Vanish());
        try
        {
            // Full sail before the wind for three seconds, then lowered until she all but lies still.
            float Sail()
            {
                var from = frigate.transform.position;
                Me.SetControls(Vector3.forward, false, false);
                Me.SetControls(Vector3.forward, false, false);
                Host.Frames(150);
                Me.SetControls(Vector3.back, false, false);
                Me.SetControls(Vector3.back, false, false);
                // The run is measured in the horizontal plane only, so the ship's rise and fall on
                // the water does not count.
                float run = Utils.LengthXZ(frigate.transform.position - from);
                // 400 frames with sail lowered lets her come nearly to rest, so the second run
                // starts from about the same speed as the first.
                Host.Frames(400);
                return run;
            }

            float plain = Sail();
            // A first run over 5 m shows she really sailed, so the ratio that follows is
            // meaningful.
            Assert.True(plain > 5f);
            Me.GetInventory().AddItem(plans, 1);
            // With the plans aboard, the same three seconds must cover between 1.95 and 2.05 times
            // the distance.
            Assert.InRange(Sail() / plain, 1.95f, 2.05f);
        }
        finally
        {
            // Last takes the copy added in this test, leaving any the player already held.
            Me.GetInventory().RemoveItem(Me.GetInventory().GetAllItems().Last(i => i.m_dropPrefab == plans));
            Me.StopDoodadControl();
            EnvMan.instance.ResetDebugWind();
            encounters.enabled = true;
        }
    }

    [Fact]
    public void AForestTileHasTreesAndAGrassTileNone()
    {
        // The trees within a tile's width of its middle.
        var trees = new[] { "Beech1", "Oak1", "Birch1", "Pinetree_01", "FirTree", "SwampTree1" };
        int Around(int tx, int ty)
        {
            GoTo(tx, ty, Vector3.forward);
            // Only networked objects whose prefab name is one of the listed trees count, and only
            // those under 32 m away horizontally.
            return UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Count(v =>
                trees.Contains(Utils.GetPrefabName(v.gameObject)) && Utils.LengthXZ(v.transform.position - Me.transform.position) < 32f);
        }

        Assert.True(Around(96, 150) > 0);
        Assert.Equal(0, Around(110, 118));
    }

    [Fact]
    public void AHorseBoughtAtTheStablesIsTameIsRiddenAndStopsAtTheSwamp()
    {
        // At Gullhaven's stables, facing west, where the swamp lies.
        GoTo(170, 200, Vector3.left);
        // First throws if no Ostler is loaded at the stables, which fails the test early.
        var ostler = UnityEngine.Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None).First(n => n.GetHoverName() == "Ostler");
        Me.TeleportTo(ostler.transform.position + Vector3.left * 2f, Quaternion.LookRotation(Vector3.left), true);
        Host.Frames(5);
        // 400 coins is exactly the price on the button pressed below.
        Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 400);
        // The snapshot lets the new horse be told apart from every character already present.
        var horses = Character.GetAllCharacters().ToList();
        Assert.True(ostler.Interact(Me, false, false));
        // The button labels are pressed in order. A successful press answers with an empty string.
        Assert.Equal("", Host.Run("u5 press Horse_(400_gp) Yes Bye"));
        var horse = Character.GetAllCharacters().Except(horses).Single(c => c.name.StartsWith(Horses.PrefabName));
        var bought = horse.transform.position;
        Assert.True(horse.IsTamed());

        // One frame passes before mounting so the new horse is in place.
        Host.Frames(1);
        Assert.True(horse.GetComponent<Tameable>().m_saddle.Interact(Me, false, false));
        try
        {
            Assert.True(Me.IsRiding());
            Me.SetControls(Vector3.forward, true, false);
            Vector3 was;
            int seconds = 0;
            do
            {
                was = horse.transform.position;
                Host.Frames(50);
            }
            while (horse.transform.position != was && ++seconds < 30);

            // Ridden over 100 m west, it stands before the swamp (tile 4) and goes no further.
            var at = horse.transform.position;
            Assert.True(bought.x - at.x > 100f);
            // The horse's own tile is not the swamp, but the point 2.5 m further west is, so it
            // stopped right at the swamp's edge.
            Assert.NotEqual(4, Britannia.Active.TileAt(at.x, at.z));
            Assert.Equal(4, Britannia.Active.TileAt(at.x - 2.5f, at.z));
            // The rider must still sit on the saddle after the ride.
            Assert.Equal(horse.GetComponent<Tameable>().m_saddle.transform.position, Me.transform.position);
        }
        finally
        {
            Me.StopDoodadControl();
        }
    }

    [Fact]
    public void TheMagicCarpetCarriesItsRiderAndLetsThemOff()
    {
        GoTo(128, 160, Vector3.forward);
        string prefab = UltimaItems.Map.Special("Magic Carpet").Prefab;
        Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1);
        // Using the carpet item lays the carpet and seats the player on it, so steering the player
        // moves the carpet.
        Me.UseItem(null, Me.GetInventory().GetAllItems().Last(i => i.m_dropPrefab.name == prefab), false);
        var carpet = UnityEngine.Object.FindObjectsByType<MagicCarpet>(FindObjectsSortMode.None).Single();
        var seat = carpet.transform.Find("seat");
        var laid = carpet.transform.position;

        Me.SetControls(Vector3.forward, false, false);
        Host.Frames(50);
        // One second moving forward must carry the carpet between 6 and 8 m.
        Assert.InRange(Vector3.Distance(laid, carpet.transform.position), 6f, 8f);
        Assert.Equal(seat.position, Me.transform.position);

        // Interacting while riding lets the player off.
        Assert.True(carpet.Interact(Me, false, false));
        Assert.False(Me.IsAttached());
        var off = Me.transform.position;
        Host.Frames(10);
        // The player must stay where they got off, and not be carried along or moved by anything
        // else.
        Assert.Equal(off, Me.transform.position);
        Assert.Contains("Board", carpet.GetHoverText());
    }

    [Fact]
    public void TheCommandsRefuseWithoutDevcommandsAndADungeonNameUnknown()
    {
        // The command toggles dev commands, so this assumes they were on and turns them off. The
        // finally block toggles them back on.
        Host.Run("devcommands");
        try
        {
            Assert.Equal("u5 under needs devcommands", Host.Run("u5 under 10 10"));
            Assert.Equal("u5 dungeon needs devcommands", Host.Run("u5 dungeon Deepmaw"));
            Assert.Equal("u5 encounter needs devcommands", Host.Run("u5 encounter"));
            Assert.Equal("u5 vessel needs devcommands", Host.Run("u5 vessel frigate"));
        }
        finally
        {
            Host.Run("devcommands");
        }

        var at = Me.transform.position;
        // An unknown name gets the usage reply, which lists the dungeon names, and must not move
        // the player.
        Assert.StartsWith("u5 dungeon <Deceit|", Host.Run("u5 dungeon Nowhere"));
        Assert.Equal(at, Me.transform.position);
    }
}
