/*
 * Loads the mod. BepInEx constructs Plugin and calls Awake. Awake binds every config entry first,
 * then creates the single Harmony instance, then installs the developer geometry dump and the u5
 * console command. It then reads the user's Ultima V files. Only when that read succeeds does it
 * apply the attribute patches and the world-generation patches. Every gameplay system is
 * registered, and its MonoBehaviours are attached, only when the world-generation patches report
 * themselves installed. U5Command routes "u5" console arguments to those systems, and its dump
 * commands read the static Plugin.U5 data loaded here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Bretaheim.Data;
using Bretaheim.WorldGen;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Bretaheim
{
    /// <summary>
    /// The Jotunn dependency makes BepInEx load Jotunn before this plugin. The compatibility
    /// attribute makes peers without the mod, or with a version that differs at the minor level,
    /// fail to connect.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1812", Justification = "BepInEx instantiates this class")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// This is also the Harmony instance id, so OnDestroy's UnpatchSelf removes only the
        /// patches made under it.
        /// </summary>
        public const string PluginGUID = "zentenex.bretaheim";
        public const string PluginName = "Bretaheim";
        public const string PluginVersion = "0.3.3";

        /// <summary>
        /// Set in Awake. Other code uses it, for example the u5 intro command, to start coroutines
        /// on this component.
        /// </summary>
        public static Plugin? Instance { get; private set; }
        public static ManualLogSource Log { get; private set; } = null!;
        public static string PluginDirectory { get; private set; } = "";

        /// <summary>The Ultima V game data read from the user's own copy of the game (UltimaVDirectory).</summary>
        public static U5Data? U5 { get; private set; }

        /// <summary>
        /// Read once, in LoadU5Data at start-up. A change only takes effect after a restart, as the
        /// error message in Awake says.
        /// </summary>
        public static ConfigEntry<string> U5Directory { get; private set; } = null!;
        /// <summary>
        /// BepInEx clamps values outside 8 to 36 into that range. At 32 metres a tile, 256 tiles
        /// span 8192 m, which is the 8.2 km in the description.
        /// </summary>
        public static ConfigEntry<float> TileMetres { get; private set; } = null!;
        public static ConfigEntry<bool> NewWorldsAreBritannia { get; private set; } = null!;
        public static ConfigEntry<string> DumpPieceGeometry { get; private set; } = null!;
        public static ConfigEntry<bool> SelfTest { get; private set; } = null!;
        public static ConfigEntry<bool> LogHitches { get; private set; } = null!;
        /// <summary>
        /// The default is the string "1,2,...,32", built from Enumerable.Range(1, 32), so every
        /// location number from 1 to 32 is listed.
        /// </summary>
        public static ConfigEntry<string> BuildSettlements { get; private set; } = null!;
        public static ConfigEntry<string> CombinedShells { get; private set; } = null!;
        public static ConfigEntry<int> SpawnLocation { get; private set; } = null!;

        /// <summary>
        /// Assigned in Awake before anything is patched. OnDestroy still null-checks it.
        /// </summary>
        private Harmony harmony = null!;

        /// <summary>
        /// Entry point. The order matters: the config entries must exist before LoadU5Data reads
        /// U5Directory, and before the LogHitches and SelfTest checks further down.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            PluginDirectory = Path.GetDirectoryName(Info.Location) ?? "";

            U5Directory = Config.Bind("General", "UltimaVDirectory", "",
                "Folder of your own copy of Ultima V (e.g. the GOG install) containing DATA.OVL, BRIT.DAT, " +
                "TOWNE.DAT, ... The mod reads the world, towns, people and conversations from it at start-up; " +
                "no Ultima V data ships with the mod.");
            TileMetres = Config.Bind("World", "TileMetres", 32f,
                new ConfigDescription("Size of one Ultima V tile in metres (32 = Britannia is an 8.2 km square). Must be the same on the server and every client.",
                    new AcceptableValueRange<float>(8f, 36f)));
            NewWorldsAreBritannia = Config.Bind("World", "NewWorldsAreBritannia", true,
                "New worlds get a seed starting with \"Britannia\", which makes them Britannia. A world is " +
                "Britannia exactly when its seed starts with \"Britannia\"; worlds with other seeds stay vanilla.");
            BuildSettlements = Config.Bind("World", "BuildSettlements",
                string.Join(",", System.Linq.Enumerable.Range(1, 32)),
                "Location numbers of the settlements built from their maps in new Britannia worlds (2 Britain, " +
                "4 Yew, 13 Iolo's hut, 17 Lord British's castle, 19-21 West, North and East Britanny, 25 Ararat in the Underworld; " +
                "see 'u5 dump locations'). Must be the same on the server and every client.");
            CombinedShells = Config.Bind("World", "CombinedShells", "*",
                "Settlements whose building shells (walls, floors, roofs) are built as one combined object per " +
                "zone instead of thousands of separate pieces (* = all of them). Must match on every peer.");
            SpawnLocation = Config.Bind("World", "SpawnLocation", 13,
                "Where players first appear in a new Britannia world: 13 = inside Iolo's hut (the game's start), " +
                "or the location number of a built settlement to start just outside it (2 = Britain). " +
                "Read by whoever creates the world (the server, or the host); existing worlds keep their spawn.");
            DumpPieceGeometry = Config.Bind("Development", "DumpPieceGeometry", "",
                "Comma-separated prefab names (or *) whose snap points and bounds are written to " +
                "BepInEx/u5_piece_geometry.json at start-up. Leave empty.");
            SelfTest = Config.Bind("Development", "SelfTest", false,
                "Log development self-checks at start-up. Leave off.");
            LogHitches = Config.Bind("Development", "LogHitches", true,
                "Log every frame over 150 ms (\"hitch\") with what ran in it: zone spawning, terrain, object " +
                "creation, settlement pieces, townsfolk, structures.");

            harmony = new Harmony(PluginGUID);

            // Both installs run before the data check. This keeps the geometry dump and the u5
            // command, with its usage text and "not loaded" replies, available even when no Ultima
            // V data was found.
            DevTools.PieceGeometryDump.Install(harmony);
            U5Command.Install(harmony);

            // Returning here leaves only the two installs above active. PatchAll and all world and
            // gameplay systems are skipped, and the "loaded" line is not logged.
            if (!LoadU5Data())
            {
                Log.LogError("Bretaheim is disabled until UltimaVDirectory points at an Ultima V install " +
                             $"(edit {Config.ConfigFilePath} and restart).");
                return;
            }

            // PatchAll applies the attribute-declared patches in this assembly. The explicit
            // Install calls after it patch methods one at a time.
            harmony.PatchAll();
            WorldGenPatches.Install(harmony);
            // WorldGenPatches.Install can leave Installed false. In that case none of the systems
            // in this block are installed or attached, though the attribute patches stay applied.
            if (WorldGenPatches.Installed)
            {
                WorldSize.Install(harmony);
                Underworld.Install(harmony);
                Whirlpool.Register();
                TownFurniture.Install(harmony);
                Whirlpool.Install(harmony);
                // Components are attached to the plugin's own GameObject. They live as long as the
                // plugin and get Unity's per-frame callbacks from it.
                gameObject.AddComponent<UnderworldWatch>();
                PlaceMarkers.Install(harmony);
                Settlements.Install(harmony);
                Structures.Register();
                TownsfolkSpawner.Register();
                Ballistas.Register();
                Ettin.Register();
                Camp.Register();
                Ladders.Register();
                Furnishings.Register();
                Stairs.Register();
                Dungeons.Register();
                UltimaItems.Register();
                SpellStatus.Register();
                Treasure.Register();
                TalkPanel.Install(harmony);
                ShopTrading.Install(harmony);
                BigInventory.Install(harmony);
                PouchPanel.Install(harmony);
                StartingGold.Install(harmony);
                TownWatch.Install(harmony);
                TownsfolkPatches.Install(harmony);
                UltimaCreatures.Install(harmony);
                AvatarStats.Install(harmony);
                Ballistas.Install(harmony);
                Crime.Install(harmony);
                TownDoors.Install(harmony);
                CreatureTalker.Install(harmony);
                ResidentMonster.Install(harmony);
                Sleep.Install(harmony);
                Respawn.Install(harmony);
                Stage.Install(harmony);
                TerrainQueue.Install(harmony);
                Dungeons.Install(harmony);
                Treasure.Install(harmony);
                UseItems.Install(harmony);
                WornEffects.Install(harmony);
                MagicCarpet.Register();
                Horses.Register();
                Horses.Install(harmony);
                Vessels.Install(harmony);
                gameObject.AddComponent<TransportWatch>();
                gameObject.AddComponent<WornEffects.Tick>();
                gameObject.AddComponent<BlackthornGuards>();
                BlackthornCapture.Install(harmony);
                gameObject.AddComponent<Endgame.Watch>();
                Moongates.Install(harmony);
                Shadowlords.Install(harmony);
                gameObject.AddComponent<MoongateKeeper>();
                gameObject.AddComponent<ShadowlordWatch>();
                KarmaDeeds.Install(harmony);
                RationsWatch.Install(harmony);
                Restrictions.Install(harmony);
                Intro.Install(harmony);
                IolosHut.Install(harmony);
                Spells.Install(harmony);
                Shrines.Install(harmony);
                Furnishings.Install(harmony);
                Stairs.Install(harmony);
                // The profiler's patches are installed here, but its component is only added at
                // the end of this block, under the same setting.
                if (LogHitches.Value)
                {
                    DevTools.LoadProfiler.Install(harmony);
                }

                gameObject.AddComponent<Crime.Watch>();
                gameObject.AddComponent<Camp.Keys>();
                gameObject.AddComponent<Spells.Keys>();
                gameObject.AddComponent<RationsWatch>();
                gameObject.AddComponent<Restrictions.ToolWatch>();
                gameObject.AddComponent<IolosHut.Keeper>();
                gameObject.AddComponent<UltimaSpawner>();
                FixedPieces.Install(harmony);
                BiomeBlend.Install(harmony);
                RiverBanks.Install(harmony);
                Bridges.Install(harmony);
                gameObject.AddComponent<WorldWrap>();
                gameObject.AddComponent<DungeonRunner>();
                // The self-test component is attached only when the Development SelfTest option is
                // on. It is off by default.
                if (SelfTest.Value)
                {
                    gameObject.AddComponent<DevTools.TownsfolkSelfTest>();
                }

                if (LogHitches.Value)
                {
                    gameObject.AddComponent<DevTools.LoadProfiler>();
                }
            }

            Log.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        }

        /// <summary>
        /// Undoes every patch made under PluginGUID, including the early ones from
        /// PieceGeometryDump and U5Command.
        /// </summary>
        private void OnDestroy()
        {
            harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Reads Ultima V from the directory configured by the user. The game stays playable (moongates,
        /// death) when the directory is missing, but Bretaheim itself does nothing.
        /// </summary>
        private static bool LoadU5Data()
        {
            string directory = U5Directory.Value;
            if (string.IsNullOrWhiteSpace(directory))
            {
                Log.LogError("UltimaVDirectory is not set.");
                return false;
            }

            // Trimming comes before the tilde check, so a value of " ~/U5" still has its tilde
            // expanded. Environment variables such as %USERPROFILE% are expanded before it as
            // well.
            directory = Environment.ExpandEnvironmentVariables(directory.Trim());
            if (directory.StartsWith("~"))
            {
                // Only the leading character is replaced. For example, "~/Games/U5" becomes the
                // user profile folder followed by "/Games/U5".
                directory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + directory[1..];
            }

            // Validate reports missing file names as a list. An empty list means every required
            // file was found, and all missing ones are logged together.
            List<string> missing = U5Data.Validate(directory);
            if (missing.Count > 0)
            {
                Log.LogError($"UltimaVDirectory '{directory}' is not a usable Ultima V install; " +
                             $"missing: {string.Join(", ", missing)}");
                return false;
            }

            try
            {
                // The stopwatch only feeds the timing in the log line.
                var sw = Stopwatch.StartNew();
                U5 = U5Data.Load(directory);
                Log.LogInfo($"Read Ultima V from '{directory}' in {sw.ElapsedMilliseconds} ms: " +
                            $"{U5.Locations.Length} locations, {U5.DungeonRooms.Count} dungeon rooms.");
                return true;
            }
            catch (Exception ex) when (ex is System.IO.IOException or U5FormatException or IndexOutOfRangeException)
            {
                Log.LogError($"Could not read Ultima V from '{directory}': {ex.Message}");
                return false;
            }
        }

    }

    /// <summary>
    /// Console command "u5": dumps every known decoding of the game data, both to help find what still has not been
    /// decoded (dump locations / tiles / ladders / items / monsters / npcs / talk / ...) and to check the parsers.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1812", Justification = "Reflection target")]
    public static class U5Command
    {
        /// <summary>
        /// Patches Terminal.InitTerminal with a postfix, so the command is created whenever the
        /// game builds its console commands. If the method cannot be found, only the command is
        /// lost and the rest of the mod carries on.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            var init = AccessTools.Method(typeof(Terminal), nameof(Terminal.InitTerminal));
            if (init == null)
            {
                Plugin.Log.LogError("Terminal.InitTerminal not found: the u5 console command is unavailable");
                return;
            }

            harmony.Patch(init, postfix: new HarmonyMethod(typeof(U5Command), nameof(InitTerminal_Postfix)));
        }

        /// <summary>
        /// The long help text is what the game's console shows for "u5".
        /// </summary>
        private static void InitTerminal_Postfix()
        {
            new Terminal.ConsoleCommand("u5",
                "Ultima V data: u5 dump <locations|map|npcs|talk|items|monsters|spells|...> [args]; " +
                "u5 encounter [type [body]] (devcommands) brings a random encounter, or one creature of that type " +
                "before you (in that Valheim body); " +
                "u5 play <notes> plays the harpsichord you stand at; u5 press next|skip|<letter>|<button> presses on the " +
                "Ultima screens and the talk panel; " +
                "u5 key cast|mix|close and u5 mix <spell> [n] do the magic keys, u5 pouch [give reagent|spell <i> <n> | ready <spell>] " +
                "the reagents and spells held, u5 type <text> answers the open text box (tests); " +
                "u5 intro [fast] [2d | scene] replays the introduction (in the world, from scene 0..3, or the original's screens; fast: four times as fast); " +
                "u5 karma [n]; u5 exp [n] (setting needs devcommands); u5 unmake (devcommands) to meet Hildir again; " +
                "u5 time | moons | dusk | dawn | midnight: Britannia's clock, moons and moongates; u5 dungeon <name> (devcommands) takes you " +
                "to a dungeon entrance; u5 quest: the state of the quest; u5 resurrect [2d], u5 blackthorn and u5 endgame [box] (devcommands) play Blackthorn's " +
                "interrogation and Lord British's rescue; u5 under [<x> <y> | surface <x> <y> | falls | whirlpool | doom | ararat | <dungeon>] " +
                "where you are, or (devcommands) to the Underworld; u5 vessel frigate|skiff|pirates|horse (devcommands) brings one", (args) =>
                {
                    // args.Args[0] is the word "u5" itself. Skipping it makes args[0] in Run the
                    // subcommand.
                    Run(args.Context, args.Args.Skip(1).ToArray());
                });
        }

        /// <summary>
        /// Dispatches on args[0]. Each branch returns after handling its subcommand, so the order
        /// of the checks decides which branch wins. The clock and story handlers run only after all
        /// the built-in subcommands, and "dump" comes last, with its usage text as the fallback for
        /// anything unmatched.
        /// </summary>
        private static void Run(Terminal terminal, string[] args)
        {
            // Terminal.AddString takes one line.
            void Out(string text)
            {
                // A trailing newline is trimmed first so it does not add an empty console line.
                // For example, "a\nb\n" prints two lines.
                foreach (string line in text.TrimEnd('\n').Split('\n'))
                {
                    terminal.AddString(line);
                }
            }

            // Requires a second word. A bare "u5 vessel" falls through to the later handlers and
            // ends at the dump usage unless one of them claims it.
            if (args.Length >= 2 && args[0] == "vessel")
            {
                var me = Player.m_localPlayer;
                if (!Terminal.m_cheat)
                {
                    Out("u5 vessel needs devcommands");
                }
                else if (me == null || Britannia.Active == null)
                {
                    Out("u5 vessel: only in Britannia");
                }
                else
                {
                    // Frigates, skiffs and horses appear 25 m in front of the player. Pirates use
                    // their own 70 m offset below.
                    var ahead = me.transform.position + me.transform.forward * 25f;
                    switch (args[1])
                    {
                        case "frigate" or "skiff":
                        {
                            bool frigate = args[1] == "frigate";
                            // A frigate is spawned carrying the skiff count Shops gives for a
                            // bought frigate. A skiff carries 0. A null result from Spawn is
                            // reported as "no such vessel".
                            Out(Vessels.Spawn(frigate, ahead, me.transform.eulerAngles.y, me.GetPlayerID(),
                                    me.GetPlayerName(), frigate ? Shops.SkiffsAboard(Shops.BoughtFrigate) : 0) != null
                                ? $"a {args[1]} at {ahead}"
                                : "no such vessel");
                            break;
                        }
                        case "pirates":
                            // Pirates.Spawn returns a message, or null when it could not place
                            // them. The null case is reported as a lack of deep water.
                            Out(Pirates.Spawn(me.transform.position + me.transform.forward * 70f, new System.Random())
                                ?? "no deep water 70 m ahead");
                            break;
                        case "horse":
                            Out(Horses.Buy(me, out string tag) ? $"a horse {tag}" : "no room for a horse here");
                            break;
                        default:
                            Out("u5 vessel frigate|skiff|pirates|horse");
                            break;
                    }
                }

                return;
            }

            // With a numeric type, one creature of that type is spawned 6 m ahead and 1 m up. An
            // optional third word names the Valheim body. Without a number, one random encounter
            // is tried around the player.
            if (args.Length >= 1 && args[0] == "encounter")
            {
                var me = Player.m_localPlayer;
                if (!Terminal.m_cheat)
                {
                    Out("u5 encounter needs devcommands");
                }
                else if (me == null || Britannia.Active == null)
                {
                    Out("u5 encounter: only in Britannia");
                }
                else if (args.Length > 1 && int.TryParse(args[1], out int type))
                {
                    // The "is { } creature" pattern both tests for null and names the spawned
                    // character. Its display name and prefab name are then printed.
                    Out(UltimaCreatures.Spawn(type, me.transform.position + me.transform.forward * 6f + Vector3.up,
                            false, args.Length > 2 ? args[2] : null) is { } creature
                        ? $"{creature.m_name} ({Utils.GetPrefabName(creature.gameObject)})"
                        : $"no body for creature type {type}");
                }
                else
                {
                    // Encounter returns a description, or null. The null message lists the reasons
                    // the fallback text gives.
                    Out(UltimaSpawner.Encounter(me.transform.position, me.GetPlayerName(), new System.Random())
                        ?? "nothing comes here (no monster for this land, a town, or 8 already near)");
                }

                return;
            }

            if (args.Length >= 2 && args[0] == "press")
            {
                // Words are pressed in order, each on the Ultima screen first and then on the talk
                // panel. Underscores become spaces for the talk panel, so a multi-word reply can
                // be typed as one console word. The loop stops at the first word neither panel
                // offers, and the presses before it stay done.
                foreach (string name in args.Skip(1))
                {
                    if (!UltimaScreenPanel.Press(name.ToLowerInvariant()) &&
                        !TalkPanel.Press(name.Replace('_', ' ')))
                    {
                        Out($"u5 press: {name} is not offered");
                        break;
                    }
                }

                return;
            }

            // Both forms need a second word. Nothing is printed when there is no local player.
            if (args.Length >= 2 && (args[0] == "key" || args[0] == "mix"))
            {
                var me = Player.m_localPlayer;
                if (me == null)
                {
                    return;
                }

                if (args[0] == "key" && args[1] == "cast")
                {
                    Spells.CastReadied(me);
                }
                else if (args[0] == "key" && args[1] == "close")
                {
                    MixPanel.Close();
                    SkyPanel.Close();
                    UltimaScreenPanel.Close();
                }
                else if (args[0] == "key" && args[1] == "mix")
                {
                    if (Spells.NearFire(me.transform.position))
                    {
                        MixPanel.Open(me);
                    }
                    else
                    {
                        Out("u5 key mix: no fire near");
                    }
                }
                else if (args[0] != "mix" ||
                         !(int.TryParse(args[1], out int spell) &&
                           MixPanel.Choose(spell, args.Length > 2 && int.TryParse(args[2], out int count) ? count : 1)))
                {
                    Out("u5 key cast|mix|close; u5 mix <spell 0-47> [count] with the mixing panel open");
                }

                return;
            }

            if (args.Length >= 1 && args[0] == "pouch")
            {
                if (Plugin.U5 == null)
                {
                    Out("Ultima V data is not loaded");
                    return;
                }

                // The whole argument array, "pouch" included, is passed through, and the returned
                // text is printed.
                Out(PouchPanel.Command(args));
                return;
            }

            // No output is printed. A row that is not a number falls through to the later
            // handlers.
            if (args.Length >= 2 && args[0] == "scroll" && int.TryParse(args[1], out int scrollRow))
            {
                BigInventory.ScrollTo(scrollRow);
                return;
            }

            if (args.Length >= 2 && args[0] == "type")
            {
                // The remaining words are joined with single spaces, so "u5 type New world" gives
                // "New world".
                string ultimaText = string.Join(" ", args.Skip(1));
                if (UltimaScreenPanel.Type(ultimaText))
                {
                    return;
                }

                // Fills the open text box (New world...) as if typed.
                if (!TextInput.IsVisible() || TextInput.instance == null)
                {
                    Out("u5 type: no text box open");
                    return;
                }

                var input = TextInput.instance;
                // TextInput's setText is looked up by name through reflection. If it is not found,
                // the invoke is skipped but the box is still hidden.
                AccessTools.Method(typeof(TextInput), "setText")
                    ?.Invoke(input, new object[] { ultimaText });
                input.Hide();
                return;
            }

            if (args.Length >= 1 && args[0] == "under")
            {
                Underworld.Command(args, Out);
                return;
            }

            if (args.Length >= 1 && args[0] == "dungeon")
            {
                var me = Player.m_localPlayer;
                // A number is used as the dungeon index directly. A name is resolved to its
                // location number minus DungeonInfo.FirstLocation. An unknown name gives 0 minus
                // that value, and no argument gives -1. Dungeons.Centre returns null for a number
                // it does not know.
                int number = args.Length > 1
                    ? (int.TryParse(args[1], out int n) ? n : (Plugin.U5?.FindLocation(args[1])?.Number ?? 0) - WorldGen.Core.DungeonInfo.FirstLocation)
                    : -1;
                var centre = Dungeons.Centre(number);
                if (!Terminal.m_cheat)
                {
                    Out("u5 dungeon needs devcommands");
                }
                else if (me == null || centre == null)
                {
                    Out("u5 dungeon <Deceit|Despise|Destard|Wrong|Covetous|Shame|Hythloth>: only in Britannia");
                }
                else
                {
                    var shape = Britannia.ShapeAt(centre.Value.x, centre.Value.y);
                    // The target point is 9 m toward negative z from the dungeon centre. The
                    // Vector2's y holds the world z here.
                    float x = centre.Value.x, z = centre.Value.y - 9f;
                    // The height is the terrain shape's height at that point above
                    // Britannia.SeaLevel, plus 1 m so the player lands on the ground rather than
                    // in it.
                    me.TeleportTo(new Vector3(x, Britannia.SeaLevel + shape.Height(x, z) + 1f, z),
                        me.transform.rotation, true);
                    // The same number indexes the words of power. This line runs only after Centre
                    // accepted it.
                    Out($"to {Dungeons.Name(number)}: say {Plugin.U5!.Ovl.WordsOfPower[number]} near its door to open it");
                }

                return;
            }

            if (args.Length >= 1 && args[0] == "play")
            {
                var me = Player.m_localPlayer;
                // Chooses the closest harpsichord in the scene, then rejects it if it is more than
                // 5 m away.
                var harpsichord = me == null ? null
                    : UnityEngine.Object.FindObjectsByType<Harpsichord>(FindObjectsSortMode.None)
                        .OrderBy(h => Vector3.Distance(h.transform.position, me.transform.position)).FirstOrDefault();
                if (harpsichord == null || Vector3.Distance(harpsichord.transform.position, me!.transform.position) > 5f)
                {
                    Out("u5 play: no harpsichord here");
                }
                else
                {
                    // The notes are joined without separators, so "u5 play C D E" sends "CDE".
                    harpsichord.SetText(string.Join("", args.Skip(1)));
                }

                return;
            }

            // Both handlers return true when they recognise the subcommand. Neither is consulted
            // while the Ultima V data is missing.
            if (Plugin.U5 != null && ClockCommands.Run(args, Out))
            {
                return;
            }

            if (Plugin.U5 != null && StoryCommands.Run(args, Out))
            {
                return;
            }

            if (args.Length >= 1 && args[0] is "intro" or "karma" or "exp" or "unmake")
            {
                var me = Player.m_localPlayer;
                if (me == null || Britannia.Active == null)
                {
                    Out($"u5 {args[0]}: only in Britannia");
                }
                else if (args[0] == "intro" && args.Length > 2 && args[1] == "hide")
                {
                    Out(IntroStage.Toggle(args[2]));
                }
                else
                {
                    if (args[0] == "intro")
                    {
                        if (args.Length > 1 && args[1] == "fast")
                        {
                            // The speed stays at 4 after this replay. The word "fast" is then
                            // removed, so "intro fast 2" is read as "intro 2" and starts at scene
                            // 2.
                            IntroStage.Speed = 4f;
                            args = args.Where((_, i) => i != 1).ToArray();
                        }

                        // A second word of "2d" plays the original's screens. A numeric second
                        // word picks the starting scene, otherwise scene 0.
                        Plugin.Instance!.StartCoroutine(Intro.Play(
                            args.Length > 1 && args[1] == "2d",
                            args.Length > 1 && int.TryParse(args[1], out int scene) ? scene : 0));
                    }
                    else if (args[0] == "karma" && args.Length > 1 && Terminal.m_cheat &&
                        int.TryParse(args[1], out int karma))
                    {
                        Karma.Set(me.m_customData, karma);
                        Out($"karma {Karma.Get(me.m_customData)}");
                    }
                    else if (args[0] == "karma")
                    {
                        // When the Ankh is worn, the total is broken down into the stored karma
                        // and the Ankh's bonus.
                        Out($"karma {KarmaDeeds.Of(me)}" +
                            (KarmaDeeds.WearsAnkh(me) ? $" ({Karma.Get(me.m_customData)} and the Ankh's {Karma.AnkhBonus})" : ""));
                    }
                    else if (args[0] == "exp")
                    {
                        var avatar = AvatarStats.Mine;
                        if (args.Length > 1 && Terminal.m_cheat && int.TryParse(args[1], out int set))
                        {
                            // The value is clamped to the range 0 to 9999, so 12000 is stored as
                            // 9999 and -5 as 0. It is then saved into the player's custom data
                            // before the report.
                            avatar.Experience = Math.Max(0, Math.Min(9999, set));
                            avatar.Save(me.m_customData);
                        }

                        Out($"experience {avatar.Experience}, level {avatar.Level}, {avatar.MaxHitPoints} hit points, mana {avatar.Mana}");
                    }
                    else if (!Terminal.m_cheat)
                    {
                        Out("u5 unmake needs devcommands");
                    }
                    else
                    {
                        // Reaching this branch means the subcommand is "unmake" with devcommands
                        // on. The Avatar's made flag and four stats are zeroed and saved, so
                        // Hildir's creation can run again.
                        var avatar = AvatarStats.Mine;
                        avatar.Made = false;
                        avatar.Strength = avatar.Dexterity = avatar.Intelligence = avatar.Mana = 0;
                        avatar.Save(me.m_customData);
                        Out("the Avatar is unmade: speak with Hildir in Iolo's hut");
                    }
                }

                return;
            }

            // Anything not handled above, an empty command included, prints this usage text.
            if (args.Length == 0 || args[0] != "dump")
            {
                Out("u5 dump <what> [args]\n" +
                    "  locations                 the 40 places with map file, floors and overworld position\n" +
                    "  map <location> [z]        a settlement floor as tile ids (hex)\n" +
                    "  npcs <location>           NPCs: type, dialogue, schedule\n" +
                    "  talk <location> <slot>    an NPC's conversation decoded\n" +
                    "  items                     equipment names, attack/defence/range/price\n" +
                    "  monsters                  creature names and raw stats\n" +
                    "  spells | reagents | virtues | words\n" +
                    "  dungeon <0-7|name> <level> [plan]  DUNGEON.DAT cells; plan: the level as built (88x88 tiles), its rooms\n" +
                    "  room <index> | room <dungeon> <n>  a DUNGEON.CBT room (11x11 + metadata), by file index or by dungeon\n" +
                    "  world <x> <y> [w] [h] [under]  overworld tile ids\n" +
                    "  tiles [from] [count]      LOOK2.DAT tile names\n" +
                    "  signs [location]          SIGNS.DAT\n" +
                    "  init                      INIT.GAM: party, inventory, karma, date, position");
                return;
            }

            if (Plugin.U5 == null)
            {
                Out("Ultima V data is not loaded: set UltimaVDirectory in " +
                    "BepInEx/config/zentenex.bretaheim.cfg and restart.");
                return;
            }

            // Every exception from the dumper is caught and printed to the console as a one-line
            // error rather than propagating out of the command.
            try
            {
                Out(Dump.Run(Plugin.U5, args.Skip(1).ToArray()));
            }
            catch (Exception ex)
            {
                Out($"error: {ex.Message}");
            }
        }
    }
}
