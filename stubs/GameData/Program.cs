// Stands for the player's own copy of the game's data files, which can't be had here. Writes a small
// made-up game-data folder: every file the plug-in's loader needs, in the layouts that the parsers in
// src/Data read (addresses copied from there as plain numbers), holding a few places, townsfolk who talk,
// signs, one dungeon, a shop of every trade, the furniture and loot the plug-in acts on, the gypsy's questions,
// the land's features, the texts of the plug-in's messages and a starting game.
// Usage: dotnet run --project stubs/GameData -- <folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace GameData
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1) { Console.Error.WriteLine("usage: GameData <folder>"); return 1; }
            Write(args[0]);
            Console.WriteLine("game data written to " + args[0]);
            return 0;
        }

        // The tiles used: water and land, the marks of places on the world map, the river, its bridge and waterfall, then
        // floors, walls, doors, ladders and stairs of settlements and dungeon rooms, their furniture, locked door, secret
        // wall and grate, and the giant rat that waits in those rooms.
        const byte Deep = 1, Water = 2, Shallows = 3, Swamp = 4, Grass = 5, Scrub = 6, Forest = 10, Hills = 11, Peaks = 13,
            Hut = 16, Codex = 17, Keep = 18, Town = 20, Castle = 21, Dungeon = 22, Sphere = 0x29, Cave = 0x30, Floor = 0x44,
            LowWall = 0x4D, Wall = 0x4F, Secret = 0x53, TuneWall = 0x54, Telescope = 0x59, River = 0x60, Bridge = 0x6B, Table = 0x80,
            Chair = 0x82, Grate = 0x87, BedHead = 0x88, BedFoot = 0x89, Trunk = 0x8A, Pot = 0x8B, Hearth = 0x8C, Workbench = 0x92, Dresser = 0x96,
            Mirror = 0x9D, Well = 0xA1, Moongate = 0xA4, Grave = 0xA6, Harpsichord = 0xAE, Brazier = 0xB2, Door = 0xB8, Locked = 0xB9,
            Stairs = 0xC7, LadderUp = 0xC8, LadderDown = 0xC9, Falls = 0xD4, Fountain = 0xD8, Ballista = 0xDA, Shackles = 0xDB, Clock = 0xFA,
            Void = 0xFF, Rat = 144;

        static readonly Dictionary<int, string> TileNames = new()
        {
            [Deep] = "deep water", [Water] = "water", [Shallows] = "shallows", [Swamp] = "swamp", [Grass] = "grassland",
            [Scrub] = "scrub", [Forest] = "forest", [Hills] = "hills", [Peaks] = "mountains", [Hut] = "hut", [Keep] = "keep",
            [Town] = "towne", [Castle] = "castle", [Dungeon] = "dungeon entrance", [Cave] = "cave floor", [Floor] = "floor",
            [LowWall] = "low wall", [Wall] = "wall", [Door] = "door", [LadderUp] = "ladder up", [LadderDown] = "ladder down",
            [Void] = "darkness", [Table] = "table", [Chair] = "chair", [BedHead] = "bed", [BedFoot] = "bed", [Locked] = "locked door",
            [Harpsichord] = "harpsichord", [Sphere] = "crystal sphere", [Secret] = "wall", [Telescope] = "telescope",
            [Grate] = "grate", [Trunk] = "trunk", [Workbench] = "workbench", [Pot] = "pot", [Hearth] = "fireplace", [Dresser] = "dresser", [Mirror] = "mirror",
            [Well] = "well", [Grave] = "grave", [Brazier] = "brazier", [Stairs] = "stairs", [Fountain] = "fountain", [Clock] = "clock",
            [Codex] = "shrine", [River] = "river", [Bridge] = "bridge", [Moongate] = "moongate", [Falls] = "waterfall",
            [Ballista] = "ballista", [Shackles] = "shackles",
        };

        // Number, name as the overlay spells it (null: none, and the loader names it), world position, world tile,
        // lowest and highest floor. 1-8 are townes, 9-16 dwellings, 17-24 castles (18 Blackthorn's palace), 25-32 keeps,
        // 33-40 dungeons; 25 and 40 are in the underworld.
        static readonly (int N, string Name, int X, int Y, byte Tile, int MinZ, int MaxZ)[] Places =
        {
            (1, "EASTMARCH", 170, 140, Town, 0, 0),
            (2, "HARROWGATE", 128, 120, Town, 0, 1),
            (4, "THORNWICK", 100, 110, Town, -1, 0),
            (6, "GULLHAVEN", 170, 200, Town, 0, 0),
            (13, "HOLLIN'S HUT", 110, 132, Hut, 0, 0),
            (17, null, 128, 104, Castle, -1, 1),
            (18, null, 128, 160, Castle, -1, 0),
            (25, "STONEWATCH", 49, 58, Keep, 0, 0),
            (30, "EMBERHOLD", 150, 160, Keep, 0, 0),
            (33, "DEEPMAW", 166, 112, Dungeon, 0, 0),
            (35, null, 72, 168, Dungeon, 0, 0),
            (40, null, 128, 128, Dungeon, 0, 0),
        };

        // Location, slot, type, dialog (129 and up keep a shop of trade dialog - 129, 255 guards), schedule as stored (AI,
        // X, Y, Z of three places, then four switch hours: Gullhaven's keepers of the tavern, the stables, the
        // shipwright's, the guild and the healer's stand at their counters, place 1, until 20; Thornwick's prisoner
        // keeps to the jail's cell; a type below 64 is a thing, Harrowgate's chest), and the talk: name, look, greeting,
        // job, bye, then keywords and answers.
        // \u0081 is the Avatar's name, \u0091 asks the question at label 1, \u0090 starts a label, \u0090\u009f ends them.
        static readonly (int Loc, int Slot, byte Type, byte Dialog, byte[] Plan, string Talk)[] Folk =
        {
            (2, 1, 0x58, 1, new byte[] { 0, 1, 0, 24, 15, 24, 6, 8, 24, 0, 0, 0, 21, 7, 17, 19 },
                "Mira|a cheerful baker dusted with flour|Good day, \u0081!|I bake the bread of Harrowgate.|Fare thee well.|" +
                "brea|Fresh from the oven! \u0091|flou|It comes from the mill by the river.|" +
                "\u0090\u0091Wilt thou buy a loaf?|Another time, then.|yes|Thou shalt not regret it!|no|As thou wilt.|\u0090\u009f"),
            (2, 2, 0x70, 255, new byte[] { 2, 2, 2, 15, 15, 16, 28, 20, 3, 0, 0, 0, 0, 8, 16, 20 }, null),
            (2, 3, 0x60, 129, new byte[] { 0, 0, 0, 8, 6, 26, 8, 24, 26, 0, 0, 0, 22, 8, 18, 20 }, null),
            (2, 4, 0x5C, 2, new byte[] { 0, 1, 0, 8, 8, 26, 8, 15, 22, 1, 0, 0, 20, 9, 16, 18 },
                "Hesper|a scholar with ink-stained fingers|Ah, a visitor.|I keep the town's records.|Mind the ladder.|" +
                "reco|Births, deaths and the price of grain.|ladd|My rooms are up the ladder."),
            (2, 5, 0x6C, 136, new byte[] { 0, 0, 0, 27, 22, 27, 27, 25, 27, 0, 0, 0, 1, 7, 12, 13 }, null),
            (2, 6, 0x01, 0, new byte[] { 0, 0, 0, 6, 6, 6, 10, 10, 10, 0, 0, 0, 0, 8, 16, 20 }, null),
            (6, 1, 0x54, 130, new byte[] { 0, 0, 0, 4, 6, 4, 9, 5, 9, 0, 0, 0, 20, 0, 20, 20 }, null),
            (6, 2, 0x54, 131, new byte[] { 0, 0, 0, 27, 24, 27, 9, 5, 9, 0, 0, 0, 20, 0, 20, 20 }, null),
            (6, 3, 0x54, 132, new byte[] { 0, 0, 0, 27, 24, 27, 27, 24, 27, 0, 0, 0, 20, 0, 20, 20 }, null),
            (6, 4, 0x54, 134, new byte[] { 0, 0, 0, 4, 6, 4, 27, 24, 27, 0, 0, 0, 20, 0, 20, 20 }, null),
            (6, 5, 0x54, 135, new byte[] { 0, 0, 0, 9, 9, 9, 9, 5, 9, 0, 0, 0, 20, 0, 20, 20 }, null),
            (1, 1, 0x54, 3, new byte[] { 0, 2, 0, 6, 15, 24, 6, 26, 24, 0, 0, 0, 21, 6, 18, 20 },
                "Garrick|a weathered fisherman|Hail, stranger.|I fish the eastern shoals.|Good winds to thee.|" +
                "shoa|The fish run thick at dawn.|fish|Trout and pike, mostly."),
            (1, 2, 0x5C, 133, new byte[] { 0, 0, 0, 26, 24, 26, 8, 6, 8, 0, 0, 0, 20, 8, 17, 19 }, null),
            (13, 1, 0x68, 1, new byte[] { 0, 1, 1, 6, 8, 8, 6, 16, 16, 0, 0, 0, 21, 6, 12, 18 },
                "Fen|an old hermit in a patched cloak|Welcome to my hut, \u0081.|I tend the herbs of the wood.|Go gently.|" +
                "herb|The wood gives what we need.|wood|Keep to the paths after dark."),
            (17, 1, 0x64, 1, new byte[] { 0, 0, 1, 8, 6, 15, 8, 8, 20, 1, 1, 0, 22, 8, 17, 20 },
                "Aldwin|a stern steward in a blue tabard|Welcome to the castle, \u0081.|I keep the keys of this hall.|" +
                "The guards will see thee out.|keys|None pass the gate without leave.|hall|The throne room is above."),
            (17, 2, 0x70, 255, new byte[] { 1, 1, 1, 15, 15, 15, 28, 28, 28, 0, 0, 0, 0, 8, 16, 20 }, null),
            (18, 1, 0x78, 2, new byte[] { 0, 0, 0, 8, 8, 8, 8, 8, 8, 0, 0, 0, 21, 7, 17, 19 },
                "Blackthorn|a cold lord in black, unsmiling|So, \u0081. Thou art bold.|I keep the law of this land.|" +
                "Guards, see this one out.|law|My law is the only law.|shad|Do not speak of them here."),
            (18, 2, 0x70, 255, new byte[] { 2, 2, 2, 15, 16, 15, 20, 20, 20, 0, 0, 0, 0, 8, 16, 20 }, null),
            (18, 3, 0x70, 255, new byte[] { 2, 2, 2, 16, 15, 16, 12, 12, 12, 0, 0, 0, 0, 8, 16, 20 }, null),
            (17, 3, 0x50, 0, new byte[] { 0, 0, 0, 24, 25, 24, 24, 24, 24, 0, 0, 0, 21, 7, 17, 19 }, null),
            (4, 1, 0x6C, 4, new byte[] { 0, 0, 0, 24, 25, 26, 4, 4, 4, 0, 0, 0, 21, 7, 17, 19 },
                "Pell|a thin man in rags, rattling the bars|Let me out, \u0081!|I stole a goose. Only one!|Leave me, then.|" +
                "goos|It was a very small goose.|out|The jailer has the key."),
            (4, 13, 0x70, 255, new byte[] { 0, 0, 0, 22, 23, 22, 8, 9, 8, 0, 0, 0, 0, 8, 16, 20 }, null),
            (25, 1, 0x70, 1, new byte[] { 0, 1, 0, 6, 15, 24, 6, 16, 6, 0, 0, 0, 22, 6, 18, 20 },
                "Rusk|a scarred captain of the watch|Halt! State thy business.|I command this keep.|Move along.|" +
                "keep|Stonewatch has never fallen.|watc|We watch the western pass."),
        };

        // Tiles set by hand over the plain maps: location, floor, position, tile. Harrowgate's north-east house has
        // a locked door, a table with a chair and a bed; its south-east house is the inn: a bedroom walled off at
        // its north end with a door of its own, and a table with two chairs and a harpsichord in the room below, whose
        // melody opens the tune wall in the inn's east wall. Its north-west house holds a crystal sphere, a mirror and
        // a clock; a well, a fountain, a telescope and a grave stand in the grass round the crossroads. The castle's
        // north-west house has stairs up, its north-east house a dresser, a trunk, a pot, a fireplace, a brazier and
        // shackles on its north wall; a ballista stands in the south street by the gate, facing out.
        // Thornwick's north-east house is its jail: a cell at (24..26, 3..5) behind a locked door at (25, 6) and a
        // secret wall at (25, 2), a hall below it with the jailer's chair, and at (25, 9) a grate down to a cellar with a
        // ladder back up. Hollin's hut has a trunk and a workbench in its north-west house.
        static readonly (int Loc, int Z, int X, int Y, byte Tile)[] Cells = Room(4, 0, 23, 2, 27, 6).Concat(Room(4, -1, 22, 7, 28, 11))
            .Concat(Enumerable.Range(21, 8).Select(x => (2, 0, x, 23, x == 27 ? Door : Wall))).Concat(new (int, int, int, int, byte)[]
        {
            (2, 0, 20, 7, Locked), (2, 0, 26, 6, Table), (2, 0, 25, 6, Chair), (2, 0, 28, 3, BedHead), (2, 0, 28, 4, BedFoot),
            (2, 0, 28, 21, BedHead), (2, 0, 28, 22, BedFoot), (2, 0, 23, 26, Table), (2, 0, 22, 26, Chair), (2, 0, 24, 26, Chair),
            (2, 0, 27, 28, Harpsichord), (2, 0, 29, 27, TuneWall), (2, 0, 8, 4, Sphere), (2, 0, 3, 3, Mirror), (2, 0, 10, 10, Clock),
            (2, 0, 13, 13, Well), (2, 0, 18, 13, Fountain), (2, 0, 13, 18, Telescope), (2, 0, 18, 18, Grave),
            (17, 0, 9, 9, Stairs), (17, 0, 22, 3, Dresser), (17, 0, 23, 3, Trunk), (17, 0, 24, 3, Pot), (17, 0, 28, 5, Hearth),
            (17, 0, 28, 10, Brazier), (17, 0, 26, 3, Shackles), (17, 0, 15, 29, Ballista), (4, 0, 25, 2, Secret), (4, 0, 25, 6, Locked), (4, 0, 25, 9, Grate), (4, -1, 25, 9, LadderUp),
            (4, 0, 22, 8, Chair), (13, 0, 9, 10, Trunk), (13, 0, 10, 10, Workbench),
        }).ToArray();

        // A walled room from (x0, y0) to (x1, y1) on a floor of a location, its inside floored.
        static IEnumerable<(int, int, int, int, byte)> Room(int loc, int z, int x0, int y0, int x1, int y1) =>
            from y in Enumerable.Range(y0, y1 - y0 + 1)
            from x in Enumerable.Range(x0, x1 - x0 + 1)
            select (loc, z, x, y, x == x0 || x == x1 || y == y0 || y == y1 ? Wall : Floor);

        // Location (its group), floor, position and text.
        static readonly (int Loc, int Z, int X, int Y, string Text)[] Signs =
        {
            (0, 0, 128, 124, "Harrowgate lies north"),
            (2, 0, 14, 31, "Welcome to Harrowgate"),
            (2, 0, 12, 25, "The Iron Anvil"),
            (17, 1, 8, 4, "The Throne Room"),
        };

        const string Items = "Leather Cap,Iron Helm,Spangenhelm,Great Helm,Buckler,Round Shield,Kite Shield,Tower Shield," +
            "Quilted Coat,Leather Jerkin,Ring Mail,Scale Mail,Chain Mail,Plate Mail,Mirror Plate,Ash Staff,Dagger,Sling," +
            "Club,Mace,Short Axe,Short Sword,Spear,Hand Axe,Long Sword,Halberd,Short Bow,Arrows,Crossbow,Quarrels,Long Bow," +
            "Maul,War Axe,Flail,Glaive,Great Sword,Throwing Knife,Whip,Pike,Rune Blade,Iron Ring,Silver Ring,Gold Ring," +
            "Bone Amulet,Jade Amulet,Silver Chain,Ruby Pendant,Ankh";
        const string Spells = "In Lor,Grav Por,An Zu,An Nox,Mani,An Ylem,An Sanct,An Xen Corp,Rel Hur,In Wis,Kal Xen," +
            "In Xen Mani,Vas Lor,Vas Flam,In Flam Grav,In Nox Grav,In Zu Grav,In Por,An Grav,In Sanct,In Sanct Grav,Uus Por," +
            "Des Por,Wis Quas,In Bet Xen,An Ex Por,In Ex Por,Vas Mani,In Zu,Rel Tym,In Vas Por Ylem,Quas An Wis,In An," +
            "Wis An Ylem,An Xen Ex,Rel Xen Bet,Sanct Lor,Xen Corp,In Quas Xen,In Quas Wis,In Nox Hur,In Quas Corp," +
            "In Mani Corp,Kal Xen Corp,In Vas Grav Corp,In Flam Hur,Vas Rel Por,An Tym";

        // The 48 creature types: townsfolk, then the monsters (the giant rat is type 20); the plurals add an s.
        const string Creatures = "Wizard,Pirate,Fighter,Shepherd,Jester,Fisher,Baker,Scholar,Smith,Steward,Hermit,Urchin,Guard," +
            "Beggar,Blackthorn,Lord British,Kraken,Sea Serpent,Eel,Shark,Giant Rat,Bat,Spider,Snake,Jackal,Slime,Bandit,Gremlin,Wisp," +
            "Harpy,Goblin,Llama,Orc,Skeleton,Zombie,Wraith,Mimic,Basilisk,Daemon,Ogre,Wyvern,Troll,Ettin,Gargoyle,Revenant,Hydra," +
            "Dragon,Shadow Lord";

        // Fixed strings of the overlay, at the addresses the plug-in reads them from: the hours, the shops' words and the
        // talk's prompts, then every other message, by job.
        static readonly (int At, string Text)[] Fixed =
        {
            (30758, "morning"), (30766, "afternoon"), (30776, "evening"), (30812, " says $."),
            (32792, "Welcome to #!\n"), (32822, "$ says: \""),
            (0x93C2, "My name is "), (0x93D0, "Watch thy language!"), (0x9408, "Thine interest?"), (0x941A, "Bye."),
            (0x9420, "I cannot help thee with that."), (0x9440, "Thou dost say: "), (0x94C4, "You see "), (0x94CE, "I am called "),
            // The shops: shut, the armoury buying, the stables, the healer's, the inn, the tavern and the shipwright's.
            (37270, "Come back to "), (37316, "when it opens."), (32050, "\"No arrows bought here.\""), (32118, "Done!"),
            (32140, "I have no use for that.\""), (32544, "Thou hast nothing I want.\""),
            (31304, "The stables are full tonight."), (31338, "A deal?\""), (31358, "\"Thou hast not the gold"),
            (31390, "to feed a horse!\""), (36978, "No horses indoors! Dismount first."), (37672, "Thou hast not the gold!"),
            (19914, "Wilt thou take it?\""), (19939, "Thou art thrown into the street!"), (19975, "Ow! Ouch!"),
            (19987, "\"Sleep well, "), (20012, "milady"), (20019, "sir"), (20023, ",\" says $."), (20036, "Zzzzz..."),
            (20049, "Morning comes!"),
            (39618, "sir"), (39622, "milady"), (39630, "That will be "), (39644, " gold for the "), (39660, "lot, "),
            (39670, "\"Then begone!\" snaps "), (39702, "Enjoy it!\""), (39714, "\"Enough for now, "),
            (39746, " with a frown. \"Another?\""), (39798, "\"Our wines, "), (39820, "a) Red Tide....3"),
            (39838, "b) Gull Gold...4"), (39856, "c) Sea Mist....5"), (39874, "d) Old Kelp....6"), (39892, "e) Dark Reef...8"),
            (39910, "f) Storm Rum..10"), (39930, "Thy choice?"), (39944, "\"Thou hast taste,"),
            (40704, "What news dost thou seek, "), (40762, "\"I know nothing of that.\""), (40796, "Dost thou agree?"),
            (40824, "\"Sorry, "), (40858, "\"Anything else for thee?\""), (40898, "\"Thief!\" he cries"), (40916, "sir"),
            (40920, "?\""),
            // The Shadowlords: their airs, a cry, a theft, a plea, a shard held up, cast into its flame and their
            // doom
            (10168, "An air of "), (10180, " hangs about him."), (10122, "\"Begone!\""),
            (38108, "Something is missing from thy pack!"), (37238, "\"Do not hurt me!\""),
            (18324, "Thou dost hold up the "), (18380, "lies shard"), (18393, "hate one"), (18403, "fear shard"),
            (18416, "Nothing!"), (18430, "Thou dost cast it into the "), (18466, "flame"), (18474, "fire"),
            (18481, "blaze"), (18491, "The doom of "), (18520, "the liar"), (18529, "the hate"), (18538, "the fear"),
            (18548, " is done!"), (17432, "No answer."), (17445, "A shadow rises!"),
            // Crime: the guard's challenge, the struck, the jail's morning, the refusal
            (10210, "\"Halt, thou art wanted! "), (10238, "Wilt thou come quietly?\"\n"),
            (10267, "A blow, and all goes dark..."), (10309, "Thou dost wake in jail."),
            (10334, "\"Then defend thyself!\""),
            // The underworld: the way out of a dungeon, the whirlpool, the falls and the earthquake
            (27756, "Down!"), (27764, "Up!"), (27780, "Exit to"), (27790, "the deep"), (27804, "the land"),
            (27862, "With what?"), (27396, "A whirlpool drags thee down!"), (14773, "The falls!"),
            (14787, "Thou art swept below!"), (11037, "The earth shakes!"),
            // Shrines: a word of power uttered and without effect, the mantra asked, the altar restored, gifts, the
            // quest denied
            (17623, "The word is spoken."), (17652, "No effect."), (38286, "Speak the mantra:"),
            (17538, "The shrine is whole again."), (38314, "Shazam"), (38328, " Stronger!"), (38342, " Quicker!"),
            (38356, " Thou art wiser."), (38378, " Thou dost read on."), (11118, "Seeker, pass. "),
            (11134, "Thou art not on a quest. "), (11169, "Go back.\""), (10959, "Only ruins remain."),
            // Dungeons: a room entered, wind, fire, the fields, a pit, the landing, a fountain and its waters, a door
            (11352, "Thou dost enter a room!"), (11719, "A gust!"), (11731, "Thou art buffeted!"), (11711, "Fire!"),
            (11603, "Sleep field!"), (11617, "Poison!"), (11432, "Zap!"), (11439, "A shock!"), (11626, "A pit!"),
            (11637, "Falling!"), (11649, "Thou dost land hard."), (30488, "A fountain."), (30502, "Cured!"),
            (30510, "Healed!"), (30520, "Foul water!"), (30532, "Stale!"), (35070, "The door is shut fast."),
            (18660, "Only on foot!"),
            // Sleep and camp: sleeping, an ambush, holing up
            (16852, "Zzzz..."), (16864, "Ambushed!"), (41666, "Thou dost hole up "), (41734, "and make camp."),
            (41772, "Rest how many hours?"),
            // Spells, scrolls and potions
            (17818, "Poof!"), (17825, "Disarmed"), (17836, "It opens."), (17862, "Charmed!"), (17906, "Absorbed!"),
            (17937, "None!"), (17944, "No effect."), (17956, "Absorbed!"), (17967, "Not here!"), (17978, "None mixed!"),
            (17991, "No mana!"), (18006, "Success!"), (18016, "Failed!"), (18026, "Reading"), (18035, "Light!"),
            (18043, "Winds!"), (18057, "A shield!"), (18070, "Hush!"), (18085, "The land!"), (18103, "A daemon!"),
            (18130, "Rise!"), (18168, "Time stops!"), (18182, "Glug!"), (18190, "Healed!"), (18199, "Cured!"),
            (18214, "Poisoned!"), (18225, "Slept!"), (18233, "Fizz!"), (18240, "Unseen!"), (18252, "No change."),
            (38194, "Oops!"), (38204, "Not dead!"),
            // Mixing
            (36722, "How many?"), (36734, "Not enough!"), (36760, "No reagents!"), (36780, "For which spell?"),
            (36848, "Mixing..."), (36860, "Done!"), (36868, "Nothing to mix."),
            // Moonstones and the moongates
            (18280, "The stone "), (18291, "buried."), (18300, "will not go in here."), (17895, "Phase?"),
            // The items used: the carpet, the skull key, the badge, the crown, the amulet, the sceptre, the sextant,
            // the spyglass, the watch, the gem, the ring, the password
            (18581, "Thou dost take it off."), (18623, "Carpet!"), (18632, "Aboard!"), (18642, "Leave the ship!"),
            (18675, "Not here!"), (18686, "A skull key!"), (18708, "Amulet!"), (18717, "Thou dost wear"),
            (18736, "Crown!"), (18744, "Thou dost don"), (18768, "Sceptre!"), (18778, "Thou dost wield"),
            (18799, "A field is gone!"), (18817, "No effect."), (18829, "Spyglass!"), (18840, "Looking up:"),
            (18852, "No stars!"), (18863, "Not here!"), (18940, "Sextant!"), (18950, "Only outdoors!"),
            (18966, "Only at night!"), (18982, "Position:"), (18992, "A watch!\nIt reads "), (19023, " pm"),
            (19029, " am"), (19035, "Badge!"), (19043, "Thou dost wear it."), (19067, "Failed!"),
            (19076, "the lost king's."), (19098, "wave"), (41560, "A view gem!"), (41574, "No gems!"),
            (42018, "The ring vanishes!"), (37116, "What is the password?"), (37178, "Pass, friend."),
            // Doors and searching: the jimmy, a locked door, a hidden door, what is found where
            (35536, "No keys!"), (35546, "Key broke!"), (35558, "Unlocked!"), (35798, "Locked!"), (35452, "No keys."),
            (35400, "A hidden door!"), (35152, "In the stump "), (35238, "In the barrel "), (35274, "Under the bed "),
            (35292, "In the dresser "), (35310, "In the trunk "), (35326, "In the hearth "), (35346, "In the brazier "),
            (35384, "thou dost find "), (34508, "nothing of note."),
            // Chests and their traps
            (35676, "Thou dost find"), (35710, "A trap!"), (35720, "Empty."), (0x5581, "Acid!"), (0x5588, "Poison!"),
            (0x5591, "Bomb!"), (0x5598, "Gas!"),
            // Furnishings: the well, a wish, the fountain, the sun and the sky, the clock, visions, the mirror
            (29196, "A well."), (29222, "Yes?"), (29228, "Thy wish:"), (29240, "Nothing."), (29250, "horse"),
            (29260, "mare"), (29268, "steed"), (29280, "pony"), (29286, "foal"), (29294, "colt"), (29316, "Poof!"),
            (29324, "No effect."), (29340, "A fountain"), (29408, "Refreshing!"), (29424, "the sun!"),
            (29434, "The night sky."), (29450, " pm"), (29456, " am"), (29946, "A grim vision!"),
            (29962, "A strange vision!"), (29980, "Thou dost see"), (9970, "It shatters!"),
            // Other words: starving, karma, a ballista, a level gained, the Avatar absorbed
            (21704, "Thou art starving!"), (10008, "Thou dost feel shame."), (17138, "The ballista fires!"),
            (30544, "A new level!"), (30570, "\""), (30580, ", "), (30628, "thou art now level "), (30648, " and "),
            (30656, "stronger"), (30666, "quicker"), (30676, "wiser"), (36610, " is drawn into the mirror!"),
            // Talk: what to say, the name asked, how it went, no room, not enough gold
            (37968, "Say something!"), (37992, "\"Thy name?"), (38012, "\n"), (38028, "\"If thou say so.\""),
            (38048, "\"A pleasure!\""), (38064, "\"As thou wilt.\""), (37700, "!"), (37704, "\"We have no room.\""),
            (37746, "\n"),
            // Blackthorn's palace and the endings
            (28604, "Thou art subdued!\n"), (28640, "Dragged below...\n"), (28708, "Chained!\n"),
            (28748, "Footsteps...\n"), (28762, "\"So, "), (28788, ". Thou hast honour.\"\n"),
            (28836, "\"Guard, take this "), (28864, "woman"), (28872, "man"), (28878, " away!\"\n"), (28526, ".\"\n"),
            (28538, "Well?\n"), (28566, " is no more.\n"), (28588, " dies.\n"), (33946, "Thou dost live!"),
            (33966, "!\"\n"), (33972, "Yes\n"), (33978, "No\n"), (33996, "He says:\n"), (34010, "\"I see.\"\n"),
            (28898, "Thou art dead.\n"), (28936, "But wait...\n"), (28962, "A voice calls.\n"),
            (29010, "Who art thou?\n"), (29042, "What hast thou done?\n"), (29086, "Judged...\n"),
            (29132, "Thou art raised!\n"), (29162, "Go back.\n"),
            // The story's gate, and the ending's certificate
            (0x2F31, "A gate of light opens."), (0x2F48, "Thou dost step through."), (0x82C6, "-"), (0x831E, "th"),
            (0x8322, "twent"), (0x8328, "ieth"), (0x832E, "y-"), (0x8332, "Be it known that on "), (0x8348, "the "),
            (0x834E, " day of\n"), (0x8358, "the "), (0x835E, " month"), (0x8366, "\nof the year "),
            (0x8374, " hundred "), (0x837E, ",\n"), (0x8382, " the Avatar\n"), (0x8390, "freed the land\n"),
            (0x83A0, "of the shadows\n"), (0x83B2, "and brought home\n"), (0x83CA, "its king.\n"), (0x83DE, "\n"),
            (0x83EE, "PEACE@RETURNS\n"), (0x8404, "TO@THE@ISLE\n"), (0x8414, "It took thee "), (0x8438, " year"),
            (0x843E, "s"), (0x8440, ", "), (0x8444, " month"), (0x844C, "s"), (0x844E, ", "), (0x8452, " day"),
            (0x8458, "s"), (0x845A, "\n"), (0x845C, "since the storm."),
        };

        // The shops: trade (as the plug-in numbers them), location, name and keeper; each trade has one.
        static readonly (int Trade, int Loc, string Name, string Keeper)[] Shops =
        {
            (0, 2, "The Iron Anvil", "Orrin"), (4, 1, "Fen Herbs", "Sabeth"), (7, 2, "The Sleeping Hound", "Bram"),
            (1, 6, "The Salted Eel", "Wenna"), (2, 6, "Gullhaven Stables", "Tarn"), (3, 6, "Gullhaven Yard", "Cobb"),
            (5, 6, "The Lamplighters", "Ysolde"), (6, 6, "The Mending House", "Ailie"),
        };

        // SHOPPE.DAT's texts at the offsets the shops read them from: a rumour's price, the tavern without wine and
        // only for paying guests, the horse, the ships.
        static readonly (int At, string Text)[] Shoppe =
        {
            (4942, "Folk say much, for % gold."), (5139, "Then water it is."), (5226, ", but I talk only to paying guests.\""),
            (5699, "A fine horse for % gold."), (6206, "A frigate for % gold, with skiffs aboard."), (6284, "A skiff for % gold."),
            (6379, "Frigate or skiff?"), (6459, "Thy skiff is put aboard."), (6495, "One skiff is all the dock holds."),
            (6542, "Thou hast not the gold!"), (6571, "She waits at the docks."), (6618, "Anything else, "),
            (6642, "The dock is full."), (6736, "Wilt thou buy?\""),
        };

        public static void Write(string folder)
        {
            Directory.CreateDirectory(folder);
            void F(string name, byte[] data) => File.WriteAllBytes(Path.Combine(folder, name), data);
            byte[] world = new byte[65536], under = new byte[65536], chunkMap = new byte[256], mapStart = new byte[32];
            for (int i = 0; i < 65536; i++) { world[i] = Terrain(i % 256, i / 256); under[i] = Underground(i % 256, i / 256); }
            foreach (var p in Places) (p.N is 25 or 40 ? under : world)[p.Y * 256 + p.X] = p.Tile;
            F("BRIT.DAT", Blocks(world, chunkMap));
            F("UNDER.DAT", Blocks(under, null));
            string[] kinds = { "TOWNE", "DWELLING", "CASTLE", "KEEP" };
            for (int f = 0; f < 4; f++)
            {
                F(kinds[f] + ".DAT", Settlement(f, mapStart));
                F(kinds[f] + ".NPC", Npcs(f));
                F(kinds[f] + ".TLK", Talk(f));
            }
            F("DATA.OVL", Overlay(mapStart, chunkMap, out var shoppe));
            F("SHOPPE.DAT", shoppe);
            F("DUNGEON.DAT", Dungeons());
            F("DUNGEON.CBT", Combat(112, Wall, Floor, LowWall, Rat)); // seven sets of sixteen rooms
            F("BRIT.CBT", Combat(8, Forest, Grass, Scrub, 0));
            F("LOOK2.DAT", Look());
            F("SIGNS.DAT", SignFile());
            F("INIT.GAM", Init());
            F("TILES.16", Lzw(TileImages()));
            // The scenes' files: the cut-scene maps and the View, their messages (at the addresses they are loaded
            // at, less 45598; the shrines' 939 bytes further on), the karma texts, the fonts, the story's and the
            // ending's texts and pictures.
            F("MISCMAPS.DAT", MiscMaps());
            F("MISCMSG.DAT", Placed(2900, Captive.Select(m => (m.At - 45598, m.Text))
                .Concat(Shrine.Select(m => (939 + m.At - 45598, m.Text))).ToArray()));
            F("ENDMSG.DAT", Placed(800, Ending.Select(m => (m.At - 45598, m.Text)).ToArray()));
            F("KARMA.DAT", Placed(128, Karma.Select((t, i) => (32 * i, t)).ToArray()));
            F("IBM.CH", Glyphs());
            F("RUNES.CH", Glyphs());
            F("PROPORT.PCS", Lzw(Proportional()));
            F("TEXT.16", Lzw(Pictures(6)));
            for (int i = 1; i <= 6; i++) F($"STORY{i}.16", Lzw(Pictures(4)));
            F("STORY.DAT", Placed(300, Tale.Select((t, i) => (100 * i, t)).ToArray()));
            F("END.DAT", Placed(200, Tale.Take(2).Select((t, i) => (100 * i, t)).ToArray()));
            F("END1.16", Lzw(Pictures(2)));
            F("END2.16", Lzw(Pictures(2)));
            F("ENDSC.16", Lzw(Pictures(1)));
            // The gypsy's questions: the opening, the one question every pair of cards asks (at 0x100) and the
            // closing (at 0x322); her pictures: the opening, the frame, the eight cards and the closing.
            F("QUESTION.DAT", Placed(0x400, (0, Opening), (0x100, Question), (0x322, Closing)));
            F("CREATE.16", Lzw(Pictures(11)));
        }

        const string Opening = "The gypsy shuffles a worn deck and lays two cards before thee.\nChoose, and the cards shall tell " +
            "who thou art.";
        const string Question = "Of these two, which dost thou hold the higher, A or B?";
        const string Closing = "The cards are read.\nGo now, and walk thy path.";

        // Blackthorn's questions and threats, and Lord British's words at the end, by address.
        static readonly (int At, string Text)[] Captive =
        {
            (45598, "\"Speak the mantra of "), (45643, "\"Again: the mantra of "), (45680, "\"Last time. The mantra of "),
            (45770, "\"Then thy friend pays.\""), (45839, "The blade swings down."), (45899, "A swift end is granted."),
            (46014, "\"Cruel!\" cries the party."), (46151, "Blackthorn laughs."), (46205, "\"The sand runs out for "),
            (46266, "\"The truth at last.\""), (46330, "\"Alone? Then begone.\""), (46410, "\"Wait,\" says a voice."),
        };
        static readonly (int At, string Text)[] Ending =
        {
            (45598, "\"Well met, "), (45631, "\"Hast thou the box?\""), (45671, "\"Art thou sure?\""), (45769, "The box opens."),
            (45809, "\"The dark is ended.\""), (45894, "\"The shadows fade.\""), (45957, "\"The land is free.\""),
            (46055, "\"Thanks to thee.\""), (46127, "\"Now we go home.\""), (46185, "\"Follow me.\""), (46323, "\"Then sit and wait.\""),
        };
        // At a shrine: kneeling, meditating, the quest given and done, an offering; the Codex, its pages and the last
        // page of each of its four volumes; the quest and the Codex's words, which every shrine shares.
        static readonly (int At, string Text)[] Shrine =
        {
            (47308, "Thou dost kneel before the altar.\n"), (46475, "A stillness falls on thee.\n"), (46518, "Upon which virtue?"),
            (46558, "Thy mind wanders."), (46591, "The altar flame leaps up.\n"), (46636, "\"Go, and "), (46697, "\nThen come back."),
            (46738, "What wilt thou offer?"), (46777, "Thou hast not so much."), (46807, "Thy quest is done."),
            (46851, "The pages turn "), (46899, "by themselves.\n"), (46940, "Nothing more."), (46963, "A wind shuts the book."),
            (47005, "TRUTH@LIGHTS@THE@WAY"), (47087, "LOVE@GUIDES@THE@HAND"), (47146, "COURAGE@HOLDS@THE@LINE"),
            (47262, "ONE@PATH@FOR@ALL"), (47353, "The Codex lies open."), (47420, "seek the standing stone"),
            (47460, "Walk in the light."),
        };
        static readonly string[] Karma = { "Thou hast strayed far.", "Thou must do better.", "Thou walkest the path.", "Thou art a shining example." };
        static readonly string[] Tale = { "A storm gathers over the island.", "The hermit lights a candle and waits.", "At dawn the road lies open." };

        // NUL-ended texts at their offsets in a file of this size.
        static byte[] Placed(int size, params (int At, string Text)[] texts)
        {
            var d = new byte[size];
            foreach (var (at, text) in texts) Encoding.ASCII.GetBytes(text).CopyTo(d, at);
            return d;
        }

        // Walled rooms of 11x11 in rows of 16 (the cell, a shrine, the codex, the gazebo), then the View: four scenes
        // of 4x19 tiles in rows of 32, and from its byte 512 the script: each scene loaded, the avatar (76) or Iolo
        // (80) placed, a step and a wait.
        static byte[] MiscMaps()
        {
            var d = new byte[704 + 2000];
            for (int m = 0; m < 4; m++)
                for (int y = 0; y < 11; y++)
                    for (int x = 0; x < 11; x++) d[176 * m + 16 * y + x] = x % 10 == 0 || y % 10 == 0 ? Wall : Floor;
            for (int s = 0; s < 4; s++)
                for (int r = 0; r < 4; r++)
                    for (int c = 0; c < 19; c++) d[704 + 128 * s + 32 * r + c] = c % 18 == 0 ? Wall : Floor;
            var script = new List<byte>();
            for (int s = 0; s < 4; s++) script.AddRange(new byte[] { 6, (byte)s, 0, 0, (byte)(s % 2 == 0 ? 76 : 80), 9, 2, 2, 0, 1, 3, 10 });
            script.Add(9);
            script.CopyTo(d, 704 + 512);
            return d;
        }

        // 128 glyphs of 8x8, a box for every printing character.
        static byte[] Glyphs()
        {
            var d = new byte[128 * 8];
            for (int c = 33; c < 127; c++) new byte[] { 0, 0x7C, 0x44, 0x44, 0x44, 0x44, 0x7C, 0 }.CopyTo(d, 8 * c);
            return d;
        }

        // 96 glyphs (character - 32), every one pointing at the same 5x7 block; their widths are in the overlay.
        static byte[] Proportional()
        {
            var d = new List<byte> { 96, 0 };
            for (int g = 0; g < 96; g++) d.AddRange(new byte[] { 194, 0 });
            d.AddRange(new byte[] { 5, 0, 7, 0 });
            d.AddRange(Enumerable.Repeat((byte)0xF8, 7));
            return d.ToArray();
        }

        // A count, a pixel and a mask offset for each image (no mask), then 16x8 images of colour k + 1, a row of
        // eight bytes.
        static byte[] Pictures(int count)
        {
            var d = new List<byte> { (byte)count, 0 };
            for (int k = 0, at = 2 + 4 * count; k < count; k++, at += 68) d.AddRange(new byte[] { (byte)at, (byte)(at >> 8), 0, 0 });
            for (int k = 0; k < count; k++)
            {
                d.AddRange(new byte[] { 16, 0, 8, 0 });
                d.AddRange(Enumerable.Repeat((byte)(0x11 * (k + 1)), 64));
            }
            return d.ToArray();
        }

        static (int N, string Name, int X, int Y, byte Tile, int MinZ, int MaxZ) Place(int n) => Places.FirstOrDefault(p => p.N == n);

        static bool Near(int x, int y, int cx, int cy, int r) => (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r;

        // One island in the middle of the sea, with hills, a forest, a swamp and a harbour by Gullhaven, a river running
        // west to the sea along row 137 with a bridge and a waterfall, and moongates where the moonstones lie buried; and
        // an isle with the Codex far to the south-east.
        static byte Terrain(int x, int y)
        {
            double dx = x - 128, dy = y - 128, a = Math.Atan2(dy, dx), r = Math.Sqrt(dx * dx + dy * dy);
            double shore = 84 + 10 * Math.Sin(3 * a) + 5 * Math.Cos(7 * a);
            if (Near(x, y, 233, 233, 2)) return x == 233 && y == 233 ? Codex : Grass;
            if (r > shore + 6) return Deep;
            if (r > shore + 2) return Water;
            if (r > shore) return Shallows;
            if (Near(x, y, 172, 203, 2)) return Water;
            if (y == 137 && x <= 62) return x == 50 ? Bridge : x == 54 ? Falls : River;
            if (y == 136 && x >= 96 && x <= 144 && x % 8 == 0) return Moongate;
            if (Near(x, y, 160, 100, 6)) return Peaks;
            if (Near(x, y, 160, 100, 14)) return Hills;
            if (Near(x, y, 96, 150, 20)) return Forest;
            if (Near(x, y, 160, 196, 6)) return Swamp;
            return (x * 7 + y * 3) % 17 == 0 ? Scrub : Grass;
        }

        // Rock with winding caves and underground lakes (two where the whirlpool and the falls come down), a patch of
        // darkness in a cave and Stonewatch's cave.
        static byte Underground(int x, int y)
        {
            if (Near(x, y, 34, 18, 2) || Near(x, y, 54, 138, 2)) return Water;
            if (Near(x, y, 58, 56, 2)) return Void;
            if (Near(x, y, 49, 58, 4)) return Cave;
            double v = Math.Sin(x * 0.11) + Math.Cos(y * 0.13) + 0.5 * Math.Sin((x + y) * 0.07);
            return v > 1.6 ? Water : v > 0.4 ? Cave : Peaks;
        }

        // The map cut into 16x16 blocks, row by row. With a chunk map, blocks of deep water alone are left out
        // and marked 255.
        static byte[] Blocks(byte[] map, byte[] chunkMap)
        {
            var blocks = new List<byte>();
            for (int c = 0; c < 256; c++)
            {
                var block = new byte[256];
                for (int k = 0; k < 256; k++) block[k] = map[(c / 16 * 16 + k / 16) * 256 + c % 16 * 16 + k % 16];
                if (chunkMap != null)
                {
                    if (block.All(t => t == Deep)) { chunkMap[c] = 255; continue; }
                    chunkMap[c] = (byte)(blocks.Count / 256);
                }
                blocks.AddRange(block);
            }
            return blocks.ToArray();
        }

        // Sixteen maps of 32x32: each of the file's eight places takes its floors in turn, the rest are spare.
        static byte[] Settlement(int file, byte[] mapStart)
        {
            var d = new byte[16 * 1024];
            int map = 0;
            for (int slot = 0; slot < 8; slot++)
            {
                var p = Place(file * 8 + slot + 1);
                mapStart[file * 8 + slot] = (byte)(map - p.MinZ);
                for (int z = p.MinZ; z <= p.MaxZ; z++)
                {
                    var m = FloorMap(z, p.MinZ, p.MaxZ, slot);
                    foreach (var c in Cells.Where(c => c.Loc == p.N && c.Z == z)) m[c.Y * 32 + c.X] = c.Tile;
                    m.CopyTo(d, 1024 * map++);
                }
            }
            while (map < 16) FloorMap(0, 0, 0, map).CopyTo(d, 1024 * map++);
            return d;
        }

        // A walled square with two crossing streets, gates where they meet the wall and a house in each
        // quarter, its door towards the north-south street. Floors above and below hold the north-west house
        // alone; the ladder between floors z and z+1 stands at (4 + 2 (z - lowest), 6).
        static byte[] FloorMap(int z, int minZ, int maxZ, int seed)
        {
            var m = new byte[1024];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    int hx = x % 18 - 2, hy = y % 18 - 2;
                    bool house = hx >= 0 && hx <= 9 && hy >= 0 && hy <= 9, wall = house && (hx % 9 == 0 || hy % 9 == 0);
                    bool street = x == 15 || x == 16 || y == 15 || y == 16, edge = x % 31 == 0 || y % 31 == 0;
                    m[y * 32 + x] = z != 0 ? (house && x < 16 && y < 16 ? (wall ? Wall : Floor) : Void)
                        : house ? (wall ? (hy == 5 && hx == (x < 16 ? 9 : 0) ? Door : Wall) : Floor)
                        : edge ? (street ? Floor : Wall)
                        : street ? Floor : (x * 7 + y * 5 + seed) % 23 == 0 ? Forest : Grass;
                }
            if (z < maxZ) m[6 * 32 + 4 + 2 * (z - minZ)] = LadderUp;
            if (z > minZ) m[6 * 32 + 2 + 2 * (z - minZ)] = LadderDown;
            return m;
        }

        // Eight blocks of 576 bytes, one per place: 32 schedules of 16 bytes, 32 types, 32 dialog numbers.
        static byte[] Npcs(int file)
        {
            var d = new byte[8 * 576];
            foreach (var f in Folk.Where(f => (f.Loc - 1) / 8 == file))
            {
                int block = (f.Loc - 1) % 8 * 576;
                f.Plan.CopyTo(d, block + 16 * f.Slot);
                d[block + 512 + f.Slot] = f.Type;
                d[block + 544 + f.Slot] = f.Dialog;
            }
            return d;
        }

        // A count, then (dialog number, offset) pairs, then the scripts: NUL-ended strings whose text has the
        // high bit set and whose codes from 0x81 to 0x9f stand as they are.
        static byte[] Talk(int file)
        {
            var talk = Folk.Where(f => (f.Loc - 1) / 8 == file && f.Talk != null).ToList();
            var head = new List<byte> { (byte)talk.Count, (byte)(talk.Count >> 8) };
            var body = new List<byte>();
            foreach (var f in talk)
            {
                int at = 2 + 4 * talk.Count + body.Count;
                head.AddRange(new[] { f.Dialog, (byte)0, (byte)at, (byte)(at >> 8) });
                foreach (var s in f.Talk.Split('|'))
                {
                    body.AddRange(s.Select(c => c == '\n' ? (byte)0x8D : c >= 0x80 ? (byte)c : (byte)(c | 0x80)));
                    body.Add(0);
                }
            }
            return head.Concat(body).ToArray();
        }

        // A byte image addressed the way the game's code addresses it: index = address + lead.
        class Image
        {
            public readonly byte[] Data;
            public int Pool;
            private readonly int lead;
            public Image(int size, int lead, int pool = 0) { Data = new byte[size]; this.lead = lead; Pool = pool; }
            public void B(int at, int v) => Data[at + lead] = (byte)v;
            public void W(int at, int v) { B(at, v); B(at + 1, v >> 8); }
            public void Put(int at, string s) => Encoding.ASCII.GetBytes(s).CopyTo(Data, at + lead);
            // Adds a NUL-ended string to the string area and gives its address.
            public int Str(string s) { int at = Pool; Put(at, s); Pool += s.Length + 1; return at; }
            // A table of pointers to the comma-separated strings; an empty one gets a null pointer.
            public void Ptrs(int table, string list)
            {
                var names = list.Split(',');
                for (int i = 0; i < names.Length; i++) W(table + 2 * i, names[i].Length == 0 ? 0 : Str(names[i]));
            }
        }

        // DATA.OVL: a 16-byte lead, then the data group up to where its initialised part ends (0xa524), the
        // strings in the name area from 0x42 and the tables at their addresses. SHOPPE.DAT holds the shop lines.
        static byte[] Overlay(byte[] mapStart, byte[] chunkMap, out byte[] shoppe)
        {
            var o = new Image(16 + 0xa524, 16, 0x42);
            o.Ptrs(0x17f6, Items);
            o.Ptrs(0x1962, Items);
            o.Ptrs(0x19e2, Spells);
            o.Ptrs(0x1916, string.Join(",", Spells.Split(',').Where((s, i) => i % 6 == 0)));
            o.Ptrs(0x19c2, "Blue,Yellow,Red,Green,Orange,Purple,Black,White");
            o.Ptrs(0x19d2, "Sulphur Ash,Ginseng,Garlic,Spider Silk,Blood Moss,Black Pearl,Nightshade,Mandrake Root");
            o.Ptrs(0x1bfc, "AN,BET,CORP,DES,EX,FLAM,GRAV,HUR,IN,,KAL,LOR,MANI,NOX,,POR,QUAS,REL,SANCT,TYM,UUS,VAS,WIS,XEN,YLEM,ZU");
            o.Ptrs(0x1f4e, "Honesty,Compassion,Valor,Justice,Sacrifice,Honor,Spirituality,Humility,aum,ves,tor,lan,dur,sei,ohm,nul");
            o.Ptrs(0x4502, "VETHRA,SKOLL,UMBRIN,KAEL,DORVAS,ITHIL,MORN,ZARAK");
            o.Ptrs(0x1e3a, string.Join(",", Enumerable.Range(1, 40).Select(n => Place(n).Name)));
            o.Ptrs(0x1856, Creatures);
            o.Ptrs(0x18b6, string.Join(",", Creatures.Split(',').Select(n => n + "s")));
            // The talk's built-in words: name, job (twice), bye (twice); the other tongues' words are left empty.
            o.Ptrs(0x4aa8, "name,job,work,bye,thank");
            int none = o.Str("");
            for (int i = 5; i < 34; i++) o.W(0x4aa8 + 2 * i, none);
            for (int i = 0; i < 48; i++)
            {
                o.B(0x15fc + i, i >= 15 && i < 40 ? 2 + (i - 15) / 2 : 0);
                o.B(0x1634 + i, i < 15 ? 1 + i / 2 : 0);
                o.B(0x1664 + i, i == 17 || i == 26 || i == 28 || i == 30 ? 5 : i == 36 ? 3 : i >= 15 && i < 40 ? 1 : 0);
                o.W(0x3a82 + 2 * i, i == 47 ? 0 : 10 * (i + 2));
                // Where each spell may be cast (1 combat, 2 dungeon, 4 town, 8 overworld); An Sanct anywhere, so also at
                // the towns' locked doors; those that act on the enemies about the caster (An Xen Corp, In Vas Por Ylem,
                // Quas An Wis) also in a fight.
                o.B(0x1c90 + i, i == 6 ? 15 : new[] { 15, 1, 10, 14 }[i % 4] | (i == 7 || i == 30 || i == 31 ? 1 : 0));
                o.B(0x1cc0 + i, 0x80 >> i % 8 | 0x80 >> (i / 8 + 3) % 8);
                // Creatures: dexterity, skill, armour, damage, hit points, group size and treasure grow with the type;
                // the flags mark thieves (2), the poisonous (4) and the undead (32).
                int tier = i < 16 ? 1 : (i - 12) / 4;
                new[] { 10 + 2 * tier, 8 + 3 * tier, 2 * tier, 4 * tier, 20 * tier + i % 4 * 5, i < 16 ? 1 : 1 + i % 4, 10 * tier }
                    .Select(v => (byte)v).ToArray().CopyTo(o.Data, 16 + 0x13bd + 8 * i);
                o.W(0x153c + 2 * i, i == 26 || i == 27 ? 2 : i == 22 || i == 23 ? 4 : i == 31 || i >= 33 && i <= 35 || i == 44 ? 32 : 0);
            }
            // The spells' missiles and fields strike as items 48-54: Grav Por, Vas Flam, Xen Corp, then the poison, sleep,
            // fire and energy fields.
            new byte[] { 8, 16, 30, 6, 6, 10, 10 }.CopyTo(o.Data, 16 + 0x15fc + 48);
            foreach (var p in Places) { o.B(0x1e8a + p.N - 1, p.X); o.B(0x1eb2 + p.N - 1, p.Y); }
            for (int i = 0; i < 32; i++) o.B(0x1e1a + i, mapStart[i]);
            for (int i = 0; i < 256; i++) o.B(0x3876 + i, chunkMap[i]);
            for (int d = 0; d < 28; d++) { o.B(0x1eda + 2 * d, '0' + d * 8 / 28); o.B(0x1edb + 2 * d, '0' + d * 16 / 28 % 8); }
            // Each shop is the first of its trade's towns: its name and keeper. The armoury's stock; the reagents' costs
            // and amounts; the inn's rate and its bed at (28, 21); the guild's gems and torches; the horse; the healing
            // and the cure; the frigate, the skiff and the dock at (172, 202) on the world map.
            foreach (var (trade, loc, name, keeper) in Shops)
            {
                o.B(0x23ca + 16 * trade, loc);
                o.W(0x21ca + 32 * trade, o.Str(name));
                o.W(0x22ca + 32 * trade, o.Str(keeper));
            }
            new byte[] { 1, 5, 9, 16, 21, 26, 27, 0 }.CopyTo(o.Data, 16 + 0x3ae2);
            for (int r = 0; r < 8; r++) { o.B(14898 + r, 2 + r % 4); o.B(14938 + r, 5); }
            o.B(19838, 10);
            o.B(20090, 28);
            o.B(20096, 21);
            o.W(15340, 12);
            o.W(15342, 4);
            o.W(15408, 200);
            o.B(15750, 20);
            o.B(15758, 10);
            o.W(19814, 800);
            o.W(19822, 150);
            o.B(19830, 172);
            o.B(19834, 202);
            // The tavern (style 0): the letters of its meal, wine, rations and gossip, the meal's and the rations'
            // prices, six wines, and 26 words to ask about, at 2 gold, two of them naming someone to ask in the dunes.
            o.B(19486, 'M');
            o.B(19492, 'W');
            o.B(19498, 'R');
            o.B(19504, 'G');
            o.W(19510, 4);
            o.W(19540, 3);
            for (int w = 0; w < 6; w++) o.W(19528 + 2 * w, new[] { 3, 4, 5, 6, 8, 10 }[w]);
            o.Ptrs(19572, "gull,tide,reef,mist,kelp,eel,storm,wreck,lamp,bell,rope,salt,net,oar,sail,mast,crab,shell,fog,wave," +
                "pearl,gale,cove,dune,isle,moon");
            o.Ptrs(19624, "old Wenna's son,the lamplighter");
            o.Ptrs(19702, "the dunes");
            for (int r = 0; r < 26; r++) o.W(19728 + 2 * r, 2);
            o.Ptrs(15662, "What wouldst thou sell?,Show me thy goods.,What hast thou?,Let me see.");
            o.Ptrs(15678, "Anything more?,What else?,More to sell?,Another?");
            // The long names of the items are their names.
            Array.Copy(o.Data, 16 + 0x17f6, o.Data, 16 + 6134, 96);
            for (int r = 0; r < 8; r++) { o.B(0x3a32 + r, r < 7 ? 3 + r : 0); o.B(0x3a5a + r, 10 + 2 * r); }
            // Loot: the chests' eight fixed slots (food, gold, potions, keys, torches, scrolls, gems, an item: kind, least
            // quality and most), their 48 random ones (the item of the slot's number, the Ankh left out) and the dungeon
            // chests' seven; things hidden in Harrowgate (gold in a bed, a potion on a table, keys on the floor) and
            // gems in the grass by Hollin's hut.
            new byte[] { 15, 2, 3, 7, 13, 4, 8, 5 }.CopyTo(o.Data, 16 + 0x4124);
            new byte[] { 1, 1, 2, 3, 4, 5, 8, 10 }.CopyTo(o.Data, 16 + 0x412C);
            new byte[] { 5, 1, 8, 2, 3, 8, 3, 20 }.CopyTo(o.Data, 16 + 0x4134);
            for (int k = 0; k < 48; k++) { o.B(0x413C + k, k > 0 && k < 47 ? 5 : 0); o.B(0x416C + k, 10 + k / 2); }
            new byte[] { 1, 2, 2, 4, 1, 6, 8 }.CopyTo(o.Data, 16 + 0x41BC);
            new byte[] { 40, 0, 3, 2, 5, 0, 0 }.CopyTo(o.Data, 16 + 0x41C4);
            new byte[] { 2, 8, 13, 7, 15, 3, 4 }.CopyTo(o.Data, 16 + 0x41CC);
            var hidden = new (int Tile, int Value, int Loc, int X, int Y)[]
            {
                (2, 25, 2, 28, 3), (3, 1, 2, 26, 6), (7, 2, 2, 8, 8), (8, 2, 0, 112, 134),
            };
            for (int h = 0; h < hidden.Length; h++)
            {
                o.B(0x3E78 + h, hidden[h].Tile);
                o.B(0x3EEA + h, hidden[h].Value);
                o.B(0x3F5C + h, hidden[h].Loc);
                o.B(0x4040 + h, hidden[h].X);
                o.B(0x40B2 + h, hidden[h].Y);
            }
            // The Shadowlords' airs; their three flames, where their shards are cast, round the crossroads of Emberhold,
            // where they are called.
            o.Ptrs(10204, "lies,hate,fear");
            for (int f = 0; f < 3; f++) { o.B(18570 + f, 30); o.B(18562 + f, 13 + 5 * (f % 2)); o.B(18566 + f, 13 + 5 * (f / 2)); }
            // The shrines: the stem of each virtue a plea must hold, the stats its gift raises (strength, dexterity,
            // intelligence), the quest and the Codex's words in MISCMSG.DAT.
            o.Ptrs(0x4b3e, "hones,compa,valo,justi,sacri,honor,spiri,humil");
            for (int v = 0; v < 8; v++)
            {
                o.B(0x4b7e + v, v is 2 or 4 or 5 or 6 ? 1 : 0);
                o.B(0x4b86 + v, v is 1 or 3 or 4 or 6 ? 1 : 0);
                o.B(0x4b8e + v, v is 0 or 3 or 5 or 6 ? 1 : 0);
                o.W(0x4b5e + 2 * v, 47420 - 45598);
                o.W(0x4b6e + 2 * v, 47460 - 45598);
            }
            // The eight traps of a chest, each the number of its warning; the ending's numbers in words, one table read as
            // the numbers, the tens (from 18) and the ordinals (from 27).
            new byte[] { 0, 1, 2, 3, 0, 1, 2, 3 }.CopyTo(o.Data, 16 + 0x559E);
            o.Ptrs(0x3E0A, ",one,two,three,four,five,six,seven,eight,nine,ten,eleven,twelve,thirteen,fourteen,fifteen,sixteen," +
                "seventeen,eighteen,nineteen,twenty,thirty,forty,fifty,sixty,seventy,eighty,ninety,first,second,third,fourth,fifth," +
                "sixth,seventh,eighth,ninth,tenth,eleventh,twelfth");
            // The land's wild encounters: giant rats, bats, spiders and jackals (monster tiles), a quarter each.
            for (int k = 0; k < 4; k++) { o.B(0x2bc0 + k, new[] { Rat, 148, 152, 160 }[k]); o.B(0x2bdc + k, 64); }
            // The harpsichord's keys 1-9 (a major scale from middle C, eight times the pitch) and the melody it listens for.
            int[] hz = { 262, 294, 330, 349, 392, 440, 494, 523, 587 };
            for (int k = 1; k <= 9; k++) o.W(0x2746 + 2 * k, 8 * hz[k - 1]);
            for (int i = 0; i < 13; i++) o.B(0x275A + i, "5313586421353"[i] - '0');
            o.Ptrs(15686, "What wilt thou have?,Look around!");
            // The proportional font's widths and space; the View's captions; the story's 21 screens and the ending's
            // six: the right margins and the texts (a hundred bytes apart); the View's steps north, east, south, west.
            for (int g = 0; g < 96; g++) o.B(0x50CA + g, 6);
            o.B(0x5154, 4);
            o.Ptrs(20828, "The bedroom,The tower,The storm,The hut");
            // Each of the gypsy's eight cards adds a point of strength and two of intelligence and dexterity between
            // them; every pair of cards asks the one question; the cards lie at the middle of their frames.
            for (int c = 0; c < 8; c++)
            {
                o.B(0x5164 + c, new[] { 2, 1, 0, 1, 0, 1, 2, 1 }[c]);
                o.B(0x516C + c, new[] { 0, 1, 2, 1, 2, 1, 0, 1 }[c]);
                o.B(0x5174 + c, 1);
                o.B(20988 + c, 56);
                o.B(20996 + c, 40);
            }
            for (int k = 0; k < 64; k++) o.W(0x517C + 2 * k, 0x100);
            for (int n = 0; n < 21; n++) { o.W(0x2FC2 + 4 * n, 312); o.W(0x2FC4 + 4 * n, 312); o.W(0x3016 + 2 * n, 100 * (n % 3)); }
            for (int i = 0; i < 6; i++) { o.W(0x3DB2 + 4 * i, 312); o.W(0x3DB4 + 4 * i, 312); o.W(0x3DCA + 2 * i, 100 * (i % 2)); }
            for (int i = 0; i < 4; i++) { o.B(9430 + 2 * i, new[] { 0, 1, 0, -1 }[i]); o.B(9438 + 2 * i, new[] { -1, 0, 1, 0 }[i]); }
            // The shrine of the first virtue (the others stand nowhere), and the eight planets of the night sky: start
            // column and row, and a track with every column in it.
            o.B(8046, 146);
            o.B(8054, 150);
            for (int i = 0; i < 8; i++) { o.B(14160 + i, 2 * i); o.B(14168 + i, 3 + 2 * i); for (int c = 0; c < 22; c++) o.B(14176 + 22 * i + c, 1); }
            foreach (var (at, text) in Fixed) o.Put(at, text);
            if (o.Pool > 0x13ae) throw new InvalidOperationException("the overlay's strings overrun their area");
            // Every trade's greetings, farewells and thanks, the armoury's offers, the inn's room, the tavern's menu and
            // its call for more, and the rumours' answers point at the shop lines at the start of SHOPPE.DAT.
            string[] lines = { "Good @! Welcome to #.\"", "Another time, then.\"", "Thank thee kindly!\"", "This & costs but % gold.",
                "A room for the night is % gold.", "Mutton stew, Wine, Rations and Gossip here.", "Mutton, Wine, Rations or Gossip?",
                "Ask & in *." };
            shoppe = Placed(6800, Shoppe);
            var off = new int[lines.Length];
            for (int i = 0, at = 0; i < lines.Length; at += lines[i++].Length + 1)
            {
                off[i] = at;
                Encoding.ASCII.GetBytes(lines[i]).CopyTo(shoppe, at);
            }
            for (int k = 0; k < 32; k++) { o.W(15146 + 2 * k, off[0]); o.W(15210 + 2 * k, off[1]); o.W(15274 + 2 * k, off[2]); }
            for (int k = 0; k < 8; k++) o.W(15550 + 2 * k, off[3]);
            o.W(20078, off[4]);
            o.W(19798, off[5]);
            o.W(19806, off[6]);
            for (int k = 0; k < 4; k++) o.W(19780 + 2 * k, off[7]);
            return o.Data;
        }

        // Eight dungeons of eight 8x8 levels, a cell's kind in its high nibble. Only the first and the third are dug:
        // pillars on the even cells, a ladder up at (1, 1) of its first level, from each level a ladder down to the
        // next, two rooms, a chest, a door, a fountain and a trap; the third has a secret door between two pillars
        // too. The last (Doom) holds only room 15, Doom's mirror, on its last level.
        static byte[] Dungeons()
        {
            var d = Enumerable.Repeat((byte)0xB0, 4096).ToArray();
            int Link(int level) => 1 + 2 * ((level + 1) % 4);
            for (int n = 0; n < 3; n += 2)
            for (int level = 0; level < 8; level++)
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 8; x++)
                    {
                        int c = x % 2 == 0 && y % 2 == 0 ? 0xB0 : 0x00;
                        if (x == 5 && y == 1) c = 0xF0 | level;
                        if (x == 7 && y == 3) c = 0xF0 | level + 8;
                        if (x == 3 && y == 3) c = 0x40;
                        if (x == 1 && y == 3) c = 0xE0;
                        if (x == 7 && y == 7) c = 0x50;
                        if (x == 3 && y == 7) c = 0x60;
                        if (n == 2 && x == 2 && y == 1) c = 0xD0;
                        if (level == 0 ? x == 1 && y == 1 : x == Link(level - 1) && y == 5) c = 0x10;
                        if (level < 7 && x == Link(level) && y == 5) c = 0x20;
                        d[n * 512 + (level * 8 + y) * 8 + x] = (byte)c;
                    }
            d[((7 * 8 + 7) * 8 + 3) * 8 + 7] = 0xFF;
            return d;
        }

        // Rooms of 11x11 tiles in rows of 32 bytes; the bytes after each row's tiles hold the party's places for
        // each way in (rows 1-4), the monsters' tiles and places (rows 5-7). Every other room has four pillars.
        static byte[] Combat(int count, byte wall, byte floor, byte prop, byte monster)
        {
            var f = new byte[count * 352];
            for (int i = 0; i < count; i++)
            {
                int o = i * 352;
                for (int y = 0; y < 11; y++)
                    for (int x = 0; x < 11; x++)
                        f[o + y * 32 + x] = (x % 10 == 0 || y % 10 == 0) && x != 5 && y != 5 ? wall
                            : i % 2 == 1 && x % 4 == 3 && y % 4 == 3 ? prop : floor;
                for (int d = 0; d < 4; d++)
                    for (int k = 0; k < 6; k++)
                    {
                        // Two rows of three by the south gap, turned a quarter for each way in.
                        int px = 4 + k % 3, py = 9 - k / 3;
                        for (int t = 0; t < d; t++) (px, py) = (10 - py, px);
                        f[o + (1 + d) * 32 + 11 + k] = (byte)px;
                        f[o + (1 + d) * 32 + 17 + k] = (byte)py;
                    }
                for (int k = 0; monster != 0 && k <= i % 3; k++)
                {
                    f[o + 5 * 32 + 11 + k] = monster;
                    f[o + 6 * 32 + 11 + k] = (byte)(3 + 2 * k);
                    f[o + 7 * 32 + 11 + k] = 2;
                }
            }
            return f;
        }

        // 512 offsets, then the names; tiles without a name of their own share a plain one.
        static byte[] Look()
        {
            var d = new List<byte>(new byte[1024]);
            var at = new Dictionary<string, int>();
            for (int t = 0; t < 512; t++)
            {
                string n = TileNames.TryGetValue(t, out var s) ? s : t < 256 ? "nothing special" : t < 320 ? "a townsperson" : "a creature";
                if (!at.TryGetValue(n, out int o)) { at[n] = o = d.Count; d.AddRange(Encoding.ASCII.GetBytes(n)); d.Add(0); }
                d[2 * t] = (byte)o;
                d[2 * t + 1] = (byte)(o >> 8);
            }
            return d.ToArray();
        }

        // 33 offsets, one per group (0 the world, then the settlements by number), then each group's signs:
        // location, floor, x, y and a NUL-ended text. A group without signs points at the end of the file.
        static byte[] SignFile()
        {
            var d = new List<byte>(new byte[66]);
            var at = Enumerable.Repeat(-1, 33).ToArray();
            foreach (var s in Signs.OrderBy(s => s.Loc))
            {
                if (at[s.Loc] < 0) at[s.Loc] = d.Count;
                d.AddRange(new[] { (byte)s.Loc, (byte)s.Z, (byte)s.X, (byte)s.Y });
                d.AddRange(Encoding.ASCII.GetBytes(s.Text));
                d.Add(0);
            }
            for (int g = 0; g < 33; g++)
            {
                int o = at[g] < 0 ? d.Count : at[g];
                d[2 * g] = (byte)o;
                d[2 * g + 1] = (byte)(o >> 8);
            }
            return d.ToArray();
        }

        // INIT.GAM: the save image, addressed as the game's data group from 0x55a6; 4192 bytes.
        static byte[] Init()
        {
            var g = new Image(0x1060, -0x55a6);
            const int avatar = 0x55a8;
            g.Put(avatar, "Avatar");
            g.B(avatar + 0x0A, 'A');
            g.B(avatar + 0x0B, 'G');
            new byte[] { 15, 14, 16, 16 }.CopyTo(g.Data, avatar - 0x55a6 + 0x0C);
            g.W(avatar + 0x10, 45);
            g.W(avatar + 0x12, 45);
            g.W(avatar + 0x14, 120);
            g.B(avatar + 0x16, 2);
            new byte[] { 1, 9, 16, 4, 0xFF, 0xFF }.CopyTo(g.Data, avatar - 0x55a6 + 0x19);
            g.W(0x57a8, 180);
            g.W(0x57aa, 125);
            g.B(0x57ac, 3);
            g.B(0x57ad, 1);
            g.B(0x57ae, 4);
            foreach (int i in new[] { 1, 4, 9, 16 }) g.B(0x57c0 + i, 1);
            g.B(0x57f0, 3);
            g.B(0x57f0 + 4, 2);
            g.B(0x5820 + 1, 1);
            g.B(0x5828, 2);
            for (int i = 0; i < 8; i++)
            {
                // The moonstones lie buried (location 0) in a row, the last one in the underworld.
                g.B(0x5830 + i, 96 + 8 * i);
                g.B(0x5838 + i, 136);
                g.B(0x5848 + i, i == 7 ? 0xFF : 0);
                g.B(0x5850 + i, i + 1);
            }
            g.B(0x585b, 1);
            g.W(0x5874, 141);
            g.B(0x587d, 6);
            g.B(0x587e, 17);
            g.B(0x587f, 7);
            g.B(0x5881, 40);
            g.B(0x5885, 2);
            g.B(0x5886, 5);
            g.B(0x5888, 50);
            g.B(0x5893, 13);
            g.B(0x5896, 15);
            g.B(0x5897, 27);
            new byte[] { 1, 2, 0x80 }.CopyTo(g.Data, 0x58c8 - 0x55a6);
            g.B(0x58d0, 1);
            return g.Data;
        }

        // 512 tiles of 16x16 pixels, two to a byte, the left one in the high nibble: a checker of the tile's
        // colour and its twin in the other half of the palette.
        static byte[] TileImages()
        {
            var raw = new byte[512 * 128];
            for (int t = 0; t < 512; t++)
                for (int p = 0; p < 256; p++)
                {
                    int c = Colour(t), v = ((p % 16 ^ p / 16) & 4) == 0 ? c : c ^ 8;
                    raw[t * 128 + p / 2] |= (byte)(p % 2 == 0 ? v << 4 : v);
                }
            return raw;
        }

        static int Colour(int t) => t switch
        {
            <= Shallows or (>= 0x60 and <= 0x6F) => 1,
            < Hills => 2,
            < Hut => 7,
            < 32 => 4,
            Floor or Door => 6,
            >= LowWall and <= Wall => 8,
            LadderUp or LadderDown => 14,
            Void => 0,
            >= 256 => 12 + t / 320,
            _ => t % 16,
        };

        // LZW as the game's files hold it: the length as a little-endian int, then codes of 9 to 12 bits, least
        // significant bit first, 256 clearing the table and 257 ending the stream.
        static byte[] Lzw(byte[] data)
        {
            var o = new List<byte>(BitConverter.GetBytes(data.Length));
            var table = new Dictionary<int, int>();
            int bits = 9, seen = 0, next = 258, held = 0, w = -1;
            long bag = 0;
            void Put(int code)
            {
                bag |= (long)code << held;
                for (held += bits; held >= 8; held -= 8, bag >>= 8) o.Add((byte)bag);
            }
            // The reader adds an entry for each code after the first since a clear and widens the codes when
            // the table fills a power of two; the writer counts alike.
            void Emit(int code)
            {
                Put(code);
                if (seen++ > 0 && 257 + seen == 1 << bits && bits < 12) bits++;
            }
            foreach (byte c in data)
            {
                if (w < 0) { w = c; continue; }
                if (table.TryGetValue(w << 8 | c, out int code)) { w = code; continue; }
                Emit(w);
                if (next < 4096) table[w << 8 | c] = next++;
                else { Put(256); table.Clear(); bits = 9; seen = 0; next = 258; }
                w = c;
            }
            if (w >= 0) Emit(w);
            Put(257);
            if (held > 0) o.Add((byte)bag);
            return o.ToArray();
        }
    }
}
