/*
 * Checks the plug-in's start-up against the game. Each test writes a settings file into a fresh
 * BepInEx root, adds the plug-in component to a manager object as the loader does, and captures
 * console output. It then destroys the object and requires every Harmony patch under the plug-in's
 * id to be gone. With the data folder set, the patched methods must equal the Everything list.
 * With it empty, only two methods may be patched and the log must report the plug-in disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Bretaheim;
using HarmonyLib;
using UnityEngine;
using Xunit;

/// <summary>
/// Being in the Game collection means xUnit runs these tests one at a time with the other game
/// tests, never in parallel against the same static game state.
/// </summary>
[Collection("Game")]
public class PluginTests : IClassFixture<GameDataFolder>
{
    private readonly string dir;
    public PluginTests(GameDataFolder folder) => dir = folder.Dir;

    /// <summary>
    /// Starts the plug-in as the loader does (its object, its settings file with this General section), and
    /// destroys it again; gives what it logged and the methods it had patched (all unpatched on destroy).
    /// </summary>
    private static string Start(string general, out string[] patched)
    {
        // Each call gets its own temporary root, so no config path or settings file carries over
        // from an earlier test; the finally block deletes the root.
        Paths.BepInExRootPath = Directory.CreateTempSubdirectory("bepinex").FullName;
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.PluginGUID + ".cfg"), "[General]\n" + general + "\n");
        // Console output goes to a StringWriter so the plug-in's log lines can be searched; the
        // finally block restores the original writer even if adding the component throws.
        var console = System.Console.Out;
        var log = new StringWriter();
        System.Console.SetOut(log);
        var go = new GameObject("BepInEx_Manager");
        try
        {
            go.AddComponent<Plugin>();
            // Patched methods are read while the object is alive, since destroying it must unpatch
            // them all, which the check after the finally block asserts.
            patched = Patched();
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(go);
            System.Console.SetOut(console);
            Directory.Delete(Paths.BepInExRootPath, true);
        }

        Assert.Empty(Patched());
        return log.ToString();
    }

    private static string[] Patched() =>
        new Harmony(Plugin.PluginGUID).GetPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(s => s).ToArray();

    /// <summary>Every method the Install calls patch, by class (an overload patched twice is named twice).</summary>
    private const string Everything = @"
        BaseAI: CanHearTarget CanSeeTarget IsEnemy
        Bed: GetHoverText Interact
        Character: ApplySlide Awake CheckDeath Damage GetHoverName GetHoverText GetSlideAngle IsDead OnDeath OnDestroy RPC_Damage SetupMaxHealth
        Chat: SendText
        CinematicsManager: Play
        CircleProjector: Start
        ClutterSystem: Awake
        Container: GetHoverText Interact UseItem
        CookingStation: Interact UseItem
        CraftingStation: GetHoverText Interact UseItem
        DamageText: ShowText
        Destructible: Damage
        Door: GetHoverText Interact
        EnemyHud: TestShow
        EnvMan: GetEnvironmentOverride UpdateWind
        Fermenter: GetHoverName GetHoverText Interact UseItem
        Fireplace: GetHoverText Interact UseItem
        Game: FindSpawnPoint ShowIntro SpawnPlayer Start UpdateSleeping
        GameCamera: LateUpdate
        Heightmap: Generate GetBiome RebuildRenderMesh
        HeightmapBuilder: BuildThread RequestTerrainSync
        Hud: UpdateEitr UpdateHealth
        Humanoid: DrainEquipedItemDurability DropInvalidItems DropItem UseItem
        Inventory: AddItem AddItem AddItem CanAddItem FindEmptySlot
        InventoryGrid: UpdateInventory
        InventoryGui: DoCrafting Show Update
        ItemStand: GetHoverText Interact UseItem
        Menu: Update
        MineRock: Damage
        MineRock5: Damage
        Minimap: GenerateWorldMap SetMapMode TryLoadMinimapTextureData Update
        MonsterAI: UpdateAI UpdateTarget
        Pickable: Awake Interact
        PieceTable: UpdateAvailable
        Player: CanEat CreateTombStone EdgeOfWorldKill FindHoverObject GetAvailableRecipes GetBodyArmor OnDeath OnSpawned RPC_UseStamina
            SetInventorySize SetMaxHealth SetSleeping TryPlacePiece
        PlayerController: TakeInput
        PlayerProfile: SetLogoutPoint
        Projectile: Setup
        Ragdoll: Awake Setup
        RandEventSystem: UpdateRandomEvent
        Sadle: UpdateRiding
        SEMan: AddStatusEffect AddStatusEffect
        Settlements: PlaceLocations_Postfix Prepare
        Ship: ApplyEdgeForce Awake CustomFixedUpdate GetSailForce
        ShipControlls: GetHoverText Interact
        Skills: GetSkillLevel OnDeath RaiseSkill
        SkillsDialog: Setup
        SpawnSystem: Spawn
        StoreGui: BuySelectedItem CanAfford GetSellableItem Show
        Terminal: InitTerminal
        TerrainOp: Awake
        TownPath: Find
        TownsfolkSpawner: Spawn
        TownWatch: Tick
        Trader: OnBought OnSold
        TreeBase: Damage
        TreeLog: Damage
        Turret: GetHoverText Interact ShootProjectile UpdateTarget UseItem
        U5Structure: Build
        WaterVolume: GetWaterSurface
        WearNTear: ApplyDamage Awake Damage Remove
        World: GenerateSeed
        WorldGenerator: DeepNorthWaveFade GetAshlandsOceanGradient GetBiome GetBiomeHeight GetForestFactor Initialize IsAshlands IsDeepnorth Pregenerate
        ZNetScene: Awake
        ZNetView: Awake
        ZoneSystem: GenerateLocationsTimeSliced PlaceLocations PlaceVegetation SpawnZone Update";

    [Fact]
    public void AwakeReadsTheDataAndPatchesEveryMethodItsInstallsName()
    {
        string log = Start("UltimaVDirectory = " + dir, out var patched);
        Assert.Contains($"Read Ultima V from '{dir}'", log);
        Assert.DoesNotContain("not found", log);
        Assert.DoesNotContain("[Error", log);
        var expected = new List<string>();
        string type = null;
        // Splitting on spaces and line breaks turns the list into words. A word ending in a colon
        // starts a new class, and every other word is a method of the last class seen, e.g. Bed:
        // GetHoverText gives Bed.GetHoverText.
        foreach (string w in Everything.Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (w.EndsWith(':')) type = w.TrimEnd(':');
            else expected.Add(type + "." + w);
        }

        Assert.Equal(expected.OrderBy(s => s), patched);
    }

    [Fact]
    public void WithoutTheDataFolderOnlyTheDumpAndTheConsoleCommandArePatched()
    {
        // An empty UltimaVDirectory leaves the plug-in disabled, yet Terminal.InitTerminal and
        // ZNetScene.Awake are still patched.
        string log = Start("UltimaVDirectory = ", out var patched);
        Assert.Contains("UltimaVDirectory is not set.", log);
        Assert.Contains("Bretaheim is disabled", log);
        Assert.Equal(new[] { "Terminal.InitTerminal", "ZNetScene.Awake" }, patched);
    }
}
