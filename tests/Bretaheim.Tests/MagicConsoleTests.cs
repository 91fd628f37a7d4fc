/*
 * Drives the plug-in's console commands through Host.Run in one BritanniaWorld that the whole
 * class shares. Every test therefore acts on the same player and world, and can leave pouch
 * contents, avatar stats, creatures and placed objects behind for the next. So tests read
 * baselines before acting, destroy what they spawn in finally blocks, and reset the level, facing
 * or health they changed. Most move the player with StandBy, let the game run with Host.Frames,
 * then read results from PouchPanel, AvatarStats, ZDO values, GUI text or Said. A successful
 * command mostly returns an empty string.
 */
using System.Linq;
using Bretaheim;
using Bretaheim.WorldGen;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The console's magic, panel and instrument commands, run in one world the host made on the made-up data.</summary>
[Collection("Game")]
public class MagicConsoleTests : IClassFixture<BritanniaWorld>
{
    private static Player Me => Player.m_localPlayer;

    /// <summary>The last messages shown on the screen.</summary>
    private static string[] Said() => MessageHud.instance.m_messages.TakeLast(3).ToArray();

    /// <summary>The player stands 2 m from this, facing it, after the zones around have loaded.</summary>
    private static void StandBy(Vector3 at)
    {
        // Vector3.back puts the player 2 m toward negative z, and the identity rotation faces
        // positive z, back at the point. The five frames let the zones there load.
        Me.TeleportTo(at + Vector3.back * 2f, Quaternion.identity, true);
        Host.Frames(5);
    }

    [Fact]
    public void ThePouchListsGivesAndReadies()
    {
        // The count is read first because earlier tests in this shared world may already have
        // given reagents.
        int ash = PouchPanel.Of(Me).Reagents[0];
        Assert.StartsWith("5 given: reagents " + (ash + 5), Host.Run("u5 pouch give reagent 0 5"));
        Assert.StartsWith("reagents: Sulphur Ash " + (ash + 5) + ", Ginseng", Host.Run("u5 pouch"));
        Assert.Equal("readied An Nox", Host.Run("u5 pouch ready 3"));
        Assert.Equal(3, PouchPanel.Of(Me).Readied);

        // A stack beyond the room left fills the pouch; the rest stays on the item, which the inventory doesn't take.
        var pouch = PouchPanel.Of(Me);
        // Worked example: the pouch holds 90 and the stack is 20. The pouch takes 9 to reach its
        // cap of 99, 11 stay on the item, and AddItem returns false.
        pouch.Reagents[0] = 90;
        PouchPanel.Save(Me, pouch);
        var prefab = ObjectDB.instance.GetItemPrefab(UltimaItems.Map.Reagent(0).Prefab);
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = 20;
        Assert.False(Me.GetInventory().AddItem(item));
        Assert.Equal((99, 11), (PouchPanel.Of(Me).Reagents[0], item.m_stack));
    }

    [Fact]
    public void EachPotionIsAnItemOfItsOwnColour()
    {
        var potions = ObjectDB.instance.m_items.Where(p => p.name.StartsWith("U5_") && p.name.EndsWith("Potion"))
            .Select(p => (p.name, p.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)).ToList();
        Assert.Equal(8, potions.Count);
        // The range strips the "U5_" prefix and the "Potion" suffix, so a prefab named U5_XPotion
        // must carry the name "X Potion".
        Assert.All(potions, p => Assert.Equal(p.name[3..^6] + " Potion", p.m_name));
    }

    /// <summary>A fire pit placed 2 m ahead of the player, as building one places it.</summary>
    private static GameObject Fire() =>
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("fire_pit"), Me.transform.position + Me.transform.forward * 2f, Quaternion.identity);

    [Fact]
    public void AtABurningFireTheMixPanelMixesFromThePouchAndTheReadiedSpellIsCast()
    {
        var fire = Fire();
        try
        {
            Host.Run("u5 pouch give reagent 0 3");
            Host.Run("u5 pouch give reagent 3 3");
            // This is the baseline count of mixed spell 0, since the shared pouch may already hold
            // some.
            int mixed = PouchPanel.Of(Me).Spells[0];
            Assert.Equal("", Host.Run("u5 key mix"));
            Assert.True(MixPanel.IsOpen);
            Assert.Equal("", Host.Run("u5 mix 0 2"));
            Assert.Equal(mixed + 2, PouchPanel.Of(Me).Spells[0]);
            Host.Run("u5 pouch ready 0");
            // Casting spends one mixed spell, so the count goes from mixed + 2 back to mixed + 1.
            Assert.Equal("", Host.Run("u5 key cast"));
            Assert.Equal(mixed + 1, PouchPanel.Of(Me).Spells[0]);
            Assert.Contains(Said(), m => m.StartsWith("In Lor!"));
            Host.Run("u5 key close");
            Assert.False(MixPanel.IsOpen);
            // Escape closes it too.
            Host.Run("u5 key mix");
            ZInput.Press(KeyCode.Escape);
            // Two frames let the key press be handled.
            Host.Frames(2);
            Assert.False(MixPanel.IsOpen);
        }
        finally
        {
            UnityEngine.Object.Destroy(fire);
        }
    }

    [Fact]
    public void TheMapKeyOpensTheMixPanelAtAFireAndElsewhereIsRefusedWithTheGemsWords()
    {
        var fire = Fire();
        // At a fire the map key opens the mixing panel instead of the map.
        ZInput.Press(KeyCode.M);
        Host.Frames(2);
        Assert.True(MixPanel.IsOpen);
        Host.Run("u5 key close");
        UnityEngine.Object.Destroy(fire);
        // Unity destroys an object at the end of the frame, so one frame passes before the key is
        // tried without the fire.
        Host.Frames(1);
        ZInput.Press(KeyCode.M);
        Host.Frames(2);
        Assert.False(Minimap.IsOpen());
        Assert.Contains("Thou canst view a map only through a gem (right-click one).", Said());
    }

    [Fact]
    public void AMixBeyondTheReagentsHeldAndACastOfASpellNoneOfWhichIsMixedSpendNothing()
    {
        var fire = Fire();
        try
        {
            Host.Run("u5 key mix");
            // The whole pouch is taken as text, so any change at all is caught.
            string pouch = PouchPanel.Of(Me).ToString();
            Host.Run("u5 mix 0 99");
            Assert.Equal(pouch, PouchPanel.Of(Me).ToString());
            Host.Run("u5 key close");

            // No spell 8 is given anywhere in this class, so the cast has nothing mixed to spend.
            // The words are still said, but the pouch and mana must stay as they were.
            Host.Run("u5 pouch ready 8");
            pouch = PouchPanel.Of(Me).ToString();
            int mana = Bretaheim.Data.Avatar.Load(Me.m_customData).Mana;
            Host.Run("u5 key cast");
            Assert.Contains(Said(), m => m.StartsWith("Rel Hur!"));
            Assert.Equal(pouch, PouchPanel.Of(Me).ToString());
            Assert.Equal(mana, Bretaheim.Data.Avatar.Load(Me.m_customData).Mana);
        }
        finally
        {
            UnityEngine.Object.Destroy(fire);
        }
    }

    /// <summary>The harpsichord in Harrowgate's inn, the player standing at it.</summary>
    private static Harpsichord AtTheHarpsichord()
    {
        var town = Plugin.U5.Location(2);
        StandBy(Britannia.TileCentre(town.X, town.Y));
        // Single requires exactly one loaded harpsichord. Standing at the town centre first loads
        // the town's zones.
        var harpsichord = UnityEngine.Object.FindObjectsByType<Harpsichord>(FindObjectsSortMode.None).Single();
        StandBy(harpsichord.transform.position);
        return harpsichord;
    }

    [Fact]
    public void UnlockCastAtTheLockedDoorOfHarrowgateUnlocksIt()
    {
        var town = Plugin.U5.Location(2);
        StandBy(Britannia.TileCentre(town.X, town.Y));
        // Picks the nearest fixed door whose ZDO holds the lock value "key"; after the cast that
        // value must be empty.
        var door = UnityEngine.Object.FindObjectsByType<Door>(FindObjectsSortMode.None)
            .Where(d => d.GetComponent<U5Fixed>() != null && d.GetComponent<ZNetView>().GetZDO().GetString("u5_lock", "") == "key")
            .OrderBy(d => Vector3.Distance(d.transform.position, Me.transform.position)).First();
        // The player stands two metres out along the door's forward, turned to face it.
        Me.TeleportTo(door.transform.position + door.transform.forward * 2f, Quaternion.LookRotation(-door.transform.forward), true);
        Host.Frames(5);
        // An Avatar made (as after Hildir's questions) of the second level, for An Sanct's circle.
        var avatar = AvatarStats.Mine;
        avatar.Made = true;
        avatar.Intelligence = avatar.Mana = 15;
        avatar.Level = 2;
        avatar.Save(Me.m_customData);
        Host.Run("u5 pouch give spell 6 1");
        Host.Run("u5 pouch ready 6");
        Host.Run("u5 key cast");
        Assert.Contains(Said(), m => m.StartsWith("An Sanct!"));
        Assert.Equal("", door.GetComponent<ZNetView>().GetZDO().GetString("u5_lock", ""));
    }

    /// <summary>A giant rat met beside the player, made a mage of this level with the mana for its spells.</summary>
    private static Character GiantRatMet(int level)
    {
        StandBy(Britannia.TileCentre(140, 150));
        // The snapshot is taken before the encounter, so Except leaves only the characters it
        // spawned and Single demands exactly one new Giant Rat.
        var others = Character.GetAllCharacters().ToList();
        Assert.Equal("Giant Rat (Boar)", Host.Run("u5 encounter 20"));
        var avatar = AvatarStats.Mine;
        avatar.Made = true;
        avatar.Level = level;
        avatar.Intelligence = avatar.Mana = 15;
        avatar.Save(Me.m_customData);
        return Character.GetAllCharacters().Except(others).Single(c => c.m_name == "Giant Rat");
    }

    [Fact]
    public void GravPorCastAtAGiantRatWoundsIt()
    {
        var rat = GiantRatMet(1);
        Host.Run("u5 pouch give spell 1 10");
        Host.Run("u5 pouch ready 1");
        // The armour of the rat may take a whole roll: cast again until it bleeds.
        for (int cast = 0; cast < 10 && rat.GetHealth() == rat.GetMaxHealth(); cast++)
        {
            Me.transform.rotation = Quaternion.LookRotation(rat.GetCenterPoint() - Me.GetEyePoint());
            Host.Frames(1);
            Host.Run("u5 key cast");
            Assert.Contains(Said(), m => m.StartsWith("Grav Por!"));
        }

        // The rat must be wounded but alive: at least 1 below full health and at least 1 left.
        Assert.InRange(rat.GetHealth(), 1f, rat.GetMaxHealth() - 1f);
        // The facing is reset and the rat destroyed, since the player and world are shared with
        // later tests.
        Me.transform.rotation = Quaternion.identity;
        UnityEngine.Object.Destroy(rat.gameObject);
    }

    [Fact]
    public void QuasAnWisCastBesideAGiantRatConfusesIt()
    {
        var rat = GiantRatMet(6);
        Host.Run("u5 pouch give spell 31 1");
        Host.Run("u5 pouch ready 31");
        Host.Run("u5 key cast");
        Assert.Contains(Said(), m => m.StartsWith("Quas An Wis!"));
        Assert.True(SpellStatus.Under(rat, SpellStatus.Creature.Confuse));
        // Level 6 is put back to 1 so later tests start from the first level.
        AvatarStats.Mine.Level = 1;
        AvatarStats.Mine.Save(Me.m_customData);
        UnityEngine.Object.Destroy(rat.gameObject);
    }

    [Fact]
    public void DissolveCastInAFightTakesAwayTheRockLookedAt()
    {
        StandBy(Britannia.TileCentre(128, 128));
        var rock = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Rock_4"), Me.transform.position + Me.transform.forward * 5f, Quaternion.identity);
        // An Ylem is cast only in a fight: an orc behind the player.
        var orc = UltimaCreatures.Spawn(32, Me.transform.position - Me.transform.forward * 3f);
        var avatar = AvatarStats.Mine;
        avatar.Made = true;
        // The avatar gets at least 5 mana and keeps more if it already has it.
        avatar.Mana = Mathf.Max(avatar.Mana, 5);
        avatar.Save(Me.m_customData);
        Host.Run("u5 pouch give spell 5 1");
        Host.Run("u5 pouch ready 5");
        Host.Run("u5 key cast");
        // The orc goes before the asserts, so a failure doesn't leave it in the shared world.
        ZNetScene.instance.Destroy(orc.gameObject);
        Assert.Contains(Said(), m => m.StartsWith("An Ylem!"));
        // Unity's == treats a destroyed object as null, so this holds once the rock is gone.
        Assert.True(rock == null);
    }

    [Fact]
    public void ASpellAimedAtACreatureBehindAHillMissesIt()
    {
        // In the hills, a place with level ground 5 m ahead and a crest 3 m over the way to a place as high 30 m on.
        float Ground(Vector3 p) => ZoneSystem.instance.GetGroundHeight(p);
        // Searches tiles 150–169 by 90–109, at 16 points on a 4×4 grid 8 m apart around each
        // centre, in four directions. For i = 5 the offset is (5 % 4 * 8 - 12, 5 / 4 * 8 - 12) =
        // (-4, -4). A point qualifies when the ground 30 m on is within 2 m of its own, the
        // midpoint at 15 m rises over 3 m above their average, and the first 5 m stay under 0.5 m
        // higher. First throws if no point qualifies.
        var (here, way, beyond) = (from tx in Enumerable.Range(150, 20) from ty in Enumerable.Range(90, 20) from i in Enumerable.Range(0, 16)
            from w in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right }
            let a = Britannia.TileCentre(tx, ty) + new Vector3(i % 4 * 8 - 12, 0f, i / 4 * 8 - 12) let b = a + w * 30f
            where Mathf.Abs(Ground(a) - Ground(b)) < 2f && Ground(a + w * 15f) > (Ground(a) + Ground(b)) / 2 + 3f
                && new[] { 1f, 2f, 3f, 4f, 5f }.All(d => Ground(a + w * d) < Ground(a) + 0.5f)
            select (a, w, b)).First();
        // The y of each position is replaced by the ground height at that spot.
        Me.TeleportTo(here + Vector3.up * (Ground(here) - here.y), Quaternion.LookRotation(way), true);
        // Fifty frames let the world around the player load.
        Host.Frames(50);
        var rat = UltimaCreatures.Spawn(20, beyond + Vector3.up * (Ground(beyond) - beyond.y));
        try
        {
            Host.Frames(1);
            // With the crest between them, Aimed finds nothing in range.
            Assert.Null(SpellEffects.Aimed(Me, SpellEffects.AimRange));
            // Before the crest, in the middle of the view, it is aimed at.
            var view = GameCamera.instance.transform;
            // Shifts the rat by the gap between its centre and a point 5 m along the camera's
            // view. This puts it in front of the crest and in the middle of the view.
            rat.transform.position += view.position + view.forward * 5f - rat.GetCenterPoint();
            Assert.Same(rat, SpellEffects.Aimed(Me, SpellEffects.AimRange));
        }
        finally
        {
            ZNetScene.instance.Destroy(rat.gameObject);
        }
    }

    [Fact]
    public void PressAnswersTheTalkPanelOfATownspersonTalkedTo()
    {
        var fen = UnityEngine.Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None).First(n => n.Location == 13);
        StandBy(fen.transform.position);
        Assert.True(fen.Interact(Me, false, false));
        Assert.True(TalkPanel.IsOpen);
        Assert.Equal("", Host.Run("u5 press job"));
        // The reply is looked for among every Text under the front GUI, inactive ones included.
        Assert.Contains(GUIManager.CustomGUIFront.GetComponentsInChildren<Text>(true), t => t.text.Contains("I tend the herbs of the wood."));
        Host.Run("u5 press bye");
        // A hundred frames pass before the closed state is checked.
        Host.Frames(100);
        Assert.False(TalkPanel.IsOpen);
    }

    [Fact]
    public void PressCureAtTheHealersTakesThePoisonForItsPrice()
    {
        var town = Plugin.U5.Location(6);
        StandBy(Britannia.TileCentre(town.X, town.Y));
        var healer = UnityEngine.Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None).First(n => n.GetHoverName() == "Healer");
        StandBy(healer.transform.position);
        Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 30);
        int coins = Me.GetInventory().CountItems("$item_coins");
        // A trap's poison, which takes health as time goes by.
        Dungeons.Hurt(Me, 0, poison: true);
        float health = Me.GetHealth();
        Host.Frames(100);
        Assert.True(Me.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison));
        Assert.True(Me.GetHealth() < health);
        Assert.True(healer.Interact(Me, false, false));
        // Two answers go in one command, the cure and then bye. The poison must be gone and
        // exactly 10 coins spent from the count taken after the 30 were added.
        Assert.Equal("", Host.Run("u5 press Cure_(10_gp) bye"));
        Assert.False(Me.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison));
        Assert.Equal(coins - 10, Me.GetInventory().CountItems("$item_coins"));
    }

    [Fact]
    public void ProtectionEndsAfterItsTime()
    {
        int defence = AvatarStats.Defence(Me);
        // A one-second Protection adds 3 to defence. Sixty frames later it must be gone and
        // defence back to the baseline.
        SpellStatus.Give(Me, SpellStatus.Protection, 1f);
        Assert.Equal(defence + 3, AvatarStats.Defence(Me));
        Host.Frames(60);
        Assert.False(SpellStatus.Has(Me, SpellStatus.Protection));
        Assert.Equal(defence, AvatarStats.Defence(Me));
    }

    [Fact]
    public void ABeastComesAtThePlayerAndStrikesTillSleepHoldsItAndFearSendsItOff()
    {
        StandBy(Britannia.TileCentre(110, 185));
        Host.Run("u5 encounter 20");
        var rat = Character.GetAllCharacters().Last(c => c.m_name == "Giant Rat");
        try
        {
            float health = Me.GetHealth();
            // 250 frames give the rat time to find, reach and strike the player.
            Host.Frames(250);
            Assert.Same(Me, rat.GetBaseAI().GetTargetCreature());
            Assert.True(rat.GetBaseAI().IsAlerted());
            Assert.True(Me.GetHealth() < health);

            SpellStatus.Bewitch(rat, SpellStatus.Creature.Sleep, 30f);
            Host.Frames(2);
            (Vector3 at, health) = (rat.transform.position, Me.GetHealth());
            Host.Frames(150);
            // While asleep for 150 frames, the rat must not move and the player must not lose
            // health.
            Assert.Equal((at, health), (rat.transform.position, Me.GetHealth()));

            // A zero-second sleep ends it first, so fear acts alone next.
            SpellStatus.Bewitch(rat, SpellStatus.Creature.Sleep, 0f);
            SpellStatus.Bewitch(rat, SpellStatus.Creature.Fear, 30f);
            Host.Frames(100);
            // Once afraid, the rat must end more than 3 m farther from the player than where it
            // slept.
            Assert.True(Vector3.Distance(rat.transform.position, Me.transform.position) > Vector3.Distance(at, Me.transform.position) + 3f);
        }
        finally
        {
            ZNetScene.instance.Destroy(rat.gameObject);
            // The player is healed so the next test doesn't start hurt.
            Me.Heal(Me.GetMaxHealth());
        }
    }

    [Fact]
    public void TypeAnswersTheHarpsichordsTextBoxAndItsMelodyMovesTheInnsTuneWall()
    {
        var harpsichord = AtTheHarpsichord();
        // This is the wall's state before the melody, and every tune wall must end flipped from
        // it.
        bool open = TuneWall.All.First().Open;
        Assert.True(harpsichord.Interact(Me, false, false));
        Assert.True(TextInput.IsVisible());
        Assert.Equal("", Host.Run("u5 type 5313586421353"));
        Assert.False(TextInput.IsVisible());
        Host.Frames(250);
        Assert.All(TuneWall.All, w => Assert.Equal(!open, w.Open));
    }

    [Fact]
    public void PlayAtTheHarpsichordPlaysTheMelodyThatMovesTheInnsTuneWall()
    {
        AtTheHarpsichord();
        bool open = TuneWall.All.First().Open;
        // These are the same digits as the typed melody, in three groups.
        Assert.Equal("", Host.Run("u5 play 5313 5864 21353"));
        Host.Frames(250);
        Assert.All(TuneWall.All, w => Assert.Equal(!open, w.Open));
    }

    [Fact]
    public void TheCommandsRefuseWithoutAFireAPanelATextBoxOrAHarpsichord()
    {
        StandBy(Britannia.TileCentre(128, 128));
        Assert.Equal("u5 key mix: no fire near", Host.Run("u5 key mix"));
        Assert.False(MixPanel.IsOpen);
        Assert.Equal("u5 press: next is not offered", Host.Run("u5 press next job"));
        Assert.Equal("u5 type: no text box open", Host.Run("u5 type hello"));
        Assert.Equal("u5 play: no harpsichord here", Host.Run("u5 play 123"));
        Assert.Equal("u5 key cast|mix|close; u5 mix <spell 0-47> [count] with the mixing panel open", Host.Run("u5 mix 0 1"));
        // devcommands toggles: it goes off here for the refusal and comes on again below, as the
        // shared world expects.
        Host.Run("devcommands");
        Assert.Equal("u5 pouch give needs devcommands", Host.Run("u5 pouch give reagent 0 5"));
        Host.Run("devcommands");
    }

    [Fact]
    public void ScrollMovesTheOpenInventorysWindowToTheRow()
    {
        var gui = InventoryGui.instance;
        gui.Show(null);
        try
        {
            Assert.Equal("", Host.Run("u5 scroll 5"));
            // Scrolling five rows moves the grid root up by five element spaces.
            Assert.Equal(5 * gui.m_playerGrid.m_elementSpace, gui.m_playerGrid.m_gridRoot.anchoredPosition.y);
            Assert.Contains(gui.m_player.GetComponentsInChildren<Text>(), t => t.text.StartsWith("rows 6"));
        }
        finally
        {
            gui.Hide();
        }
    }
}
