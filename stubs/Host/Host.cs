// Stands for the loader (BepInEx) and the game's executable, which can't be had here: plays their part in starting
// the plug-in and runs the game's console on standard input. The loader's part: its folders under the game folder,
// the plug-in's settings file, the plug-in's object with Plugin added. The game's part: its prefabs (prefabs.txt,
// beside this program; items of their type, weapons with their damages, skill and thrown projectile, foods with their
// worth, creatures and the player on the character layer, creatures with an attack of their own (10 blunt), the player
// of the players' faction, status effects of their class, pieces on the piece layer with a box collider and a look of
// the bounds the plug-in's piece_geometry.json records or of their own, building pieces with their snap points) and
// object registries, a world, its generator, its zones around the spawn point and their vegetation (each biome's
// trees), the map, the clutter, the store, the local player and the camera, its menu, chat and console; then a
// console command and a frame for each line. With --server it is the game's dedicated server instead (no local player
// or camera, no input read): it runs frames until the game quits or an hour of game time is over.
// Usage: dotnet run --project stubs/Host -- <game folder> [world seed] [--server]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Bretaheim;
using Bretaheim.WorldGen.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Host
{
    private static GameObject plugin;

    public static int Main(string[] args)
    {
        bool server = args.Contains("--server");
        args = args.Where(a => a != "--server").ToArray();
        if (args.Length < 1 || args.Length > 2)
        {
            System.Console.Error.WriteLine("usage: Host <game folder> [world seed] [--server]");
            return 1;
        }

        Start(args[0], args.Length > 1 ? args[1] : null, server);
        if (server)
        {
            Serve(50 * 3600);
        }

        for (string line; !server && (line = System.Console.ReadLine()) != null;)
        {
            string output = Run(line);
            if (output.Length > 0)
            {
                System.Console.WriteLine(output);
            }
        }

        Stop();
        return 0;
    }

    /// <summary>
    /// Starts the plug-in as the loader does, then the game up to its console, in a world of this seed (or a new one);
    /// as a dedicated server (no local player) when asked.
    /// </summary>
    public static void Start(string gameFolder, string seed = null, bool server = false)
    {
        ZNet.m_isDedicated = server;
        // The loader: its folders, and the plug-in's object (kept across scenes) with Plugin added, which wakes it.
        Paths.BepInExRootPath = Path.Combine(Path.GetFullPath(gameFolder), "BepInEx");
        Directory.CreateDirectory(Paths.ConfigPath);
        plugin = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(plugin);
        plugin.AddComponent<Plugin>();

        // The game's content (prefabs under an inactive holder, so they never wake): its prefabs in the registries of
        // network objects and of items, and the location that new characters start at.
        var holder = new GameObject("_Prefabs");
        holder.SetActive(false);
        var effects = new List<StatusEffect>();
        var prefabs = Prefabs(holder.transform, effects);
        var temple = Prefab("StartTemple", holder.transform);
        Make<ZNet>();
        Make<ZNetScene>(s => s.m_prefabs = prefabs);
        Make<ObjectDB>(db =>
        {
            db.m_items = prefabs.Where(p => p.GetComponent<ItemDrop>() != null).ToList();
            db.m_StatusEffects = effects;
        });

        // The world: its generator, its locations, time, its weather (one environment) and the game (which spawns
        // the player once the start is loaded).
        var world = new World("World", seed ?? World.GenerateSeed());
        WorldGenerator.Initialize(world);
        Make<ZoneSystem>(z =>
        {
            z.m_locations.Add(new ZoneSystem.ZoneLocation
            {
                m_prefabName = temple.name, m_prefab = new SoftReferenceableAssets.SoftReference<GameObject> { Asset = temple },
            });
            // Its vegetation: each biome's trees, three tries a zone of each, where the forest factor says wooded.
            foreach (var (biome, trees) in new[]
            {
                (Heightmap.Biome.Meadows, new[] { "Beech1", "Oak1", "Birch1" }), (Heightmap.Biome.BlackForest, new[] { "Pinetree_01", "FirTree" }),
                (Heightmap.Biome.Swamp, new[] { "SwampTree1" }),
            })
            {
                z.m_vegetation.AddRange(trees.Select(t => new ZoneSystem.ZoneVegetation
                {
                    m_prefab = prefabs.First(p => p.name == t), m_biome = biome, m_max = 3, m_forestTresholdMax = 1f,
                }));
            }
        });
        Make<EnvMan>(e => e.m_environments.Add(new EnvSetup { m_name = "Clear", m_default = true }));
        ZNet.instance.SetNetTime(EnvMan.instance.m_dayLengthSec); // a new world opens on the game's day 1, at midnight
        // The map and the ground's clutter (among it the water lilies).
        Make<Minimap>();
        Make<ClutterSystem>(c => c.m_clutter.Add(new ClutterSystem.Clutter
        {
            m_name = "Water lilies", m_prefab = Prefab("waterlilies", holder.transform),
        }));
        Make<MessageHud>();
        Make<Menu>();
        Make<Chat>();
        Make<TextInput>();
        Make<InventoryGui>(gui =>
        {
            // The inventory menu: the player's part, its grid and the grid's root, which holds the slots.
            gui.m_player = (RectTransform)new GameObject("Player", typeof(RectTransform)).transform;
            gui.m_player.SetParent(gui.transform, false);
            gui.m_playerGrid = new GameObject("PlayerGrid", typeof(RectTransform), typeof(InventoryGrid)).GetComponent<InventoryGrid>();
            gui.m_playerGrid.transform.SetParent(gui.m_player, false);
            gui.m_playerGrid.m_gridRoot = (RectTransform)new GameObject("Root", typeof(RectTransform)).transform;
            gui.m_playerGrid.m_gridRoot.SetParent(gui.m_playerGrid.transform, false);
        });
        Make<StoreGui>(store =>
        {
            // The trader's window: its coin, its buy button (labelled) and its sell button.
            store.m_coinPrefab = ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>();
            store.m_buyButton = new GameObject("BuyButton", typeof(RectTransform), typeof(Button)).GetComponent<Button>();
            store.m_buyButton.transform.SetParent(store.transform, false);
            var label = new GameObject("Text", typeof(RectTransform), typeof(TMPro.TMP_Text));
            label.transform.SetParent(store.m_buyButton.transform, false);
            label.GetComponent<TMPro.TMP_Text>().text = "Buy";
            store.m_sellButton = new GameObject("SellButton", typeof(RectTransform), typeof(Button)).GetComponent<Button>();
            store.m_sellButton.transform.SetParent(store.transform, false);
        });
        Make<Game>();
        if (!server)
        {
            Make<GameCamera>();
        }

        for (int frame = 0; frame < 100 && Player.m_localPlayer == null && !server; frame++)
        {
            PlayerLoop.RunFrame();
        }

        // The console, its commands registered, the cheats off as in a game just started.
        Make<Console>();
        Terminal.InitTerminal();
        Terminal.m_cheat = false;
    }

    /// <summary>Runs a console line, then a frame; gives what the console printed.</summary>
    public static string Run(string line)
    {
        var buffer = Console.instance.m_chatBuffer;
        int from = buffer.Count;
        if (line.Trim().Length > 0)
        {
            Console.instance.TryRunCommand(line);
        }

        PlayerLoop.RunFrame();
        return string.Join("\n", buffer.Skip(from));
    }

    /// <summary>Runs n frames (a coroutine's WaitForSeconds(1) takes 50).</summary>
    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++)
        {
            PlayerLoop.RunFrame();
        }
    }

    /// <summary>Runs frames until the game quits (Application.Quit) or the limit; true if it quit.</summary>
    public static bool Serve(int maxFrames)
    {
        bool quit = false;
        Action stop = () => quit = true;
        Application.quitting += stop;
        for (int i = 0; i < maxFrames && !quit; i++)
        {
            PlayerLoop.RunFrame();
        }

        Application.quitting -= stop;
        return quit;
    }

    /// <summary>
    /// Leaves the world (its scene is unloaded), runs five seconds of frames in which the plug-in's object, kept across
    /// scenes as in the game, sees the world gone (its routines end), then destroys it (at the end of one more frame).
    /// </summary>
    public static void Stop()
    {
        SceneManager.LoadScene("start");
        Frames(250);
        UnityEngine.Object.Destroy(plugin);
        Frames(1);
    }

    /// <summary>An object of the game's scene with this component, its fields set before it wakes.</summary>
    private static T Make<T>(Action<T> set = null) where T : MonoBehaviour
    {
        var go = new GameObject(typeof(T).Name);
        go.SetActive(false);
        var c = go.AddComponent<T>();
        set?.Invoke(c);
        go.SetActive(true);
        return c;
    }

    /// <summary>
    /// The player's prefab and the game's prefabs listed in prefabs.txt (`kind name [Component ...]` a line: the
    /// components the kind gives, an item's type and a weapon's damages, skill and thrown projectile, a piece's box as
    /// piece_geometry.json measures it, then any more components the prefab has, on it or on a child, each with a field or
    /// property it sets where given (effects as the prefabs named; one component of a type on each object); a piece then
    /// takes its shape); `status` lines are the game's status effects.
    /// </summary>
    private static List<GameObject> Prefabs(Transform holder, List<StatusEffect> effects)
    {
        var player = Prefab("Player", holder, typeof(Rigidbody), typeof(CapsuleCollider), typeof(ZNetView), typeof(Player),
            typeof(PlayerController), typeof(Talker), typeof(Skills), typeof(VisEquipment), typeof(ZSyncTransform), typeof(ZSyncAnimation));
        player.GetComponent<VisEquipment>().m_isPlayer = true;
        // A character's body stands on its feet, its middle a metre up.
        player.GetComponent<CapsuleCollider>().center = Vector3.up;
        player.GetComponent<Player>().m_faction = Character.Faction.Players;
        player.layer = LayerMask.NameToLayer("character");
        // A piece's collider: a box of its bounds as the plug-in's piece geometry records them.
        var geometry = PieceGeometry.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "mappings", "piece_geometry.json")));
        var list = new List<GameObject> { player };
        // settings that name another prefab (a death effect, a thrown weapon's projectile), made once all are
        var later = new List<Action>();
        foreach (var line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "prefabs.txt")))
        {
            string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length < 2 || w[0].StartsWith("#"))
            {
                continue;
            }

            if (w[0] == "status")
            {
                var effect = (StatusEffect)ScriptableObject.CreateInstance(w.Length > 2 ? typeof(Player).Assembly.GetType(w[2]) : typeof(StatusEffect));
                effect.name = w[1];
                effect.m_name = "$se_" + w[1].ToLowerInvariant();
                effects.Add(effect);
                continue;
            }

            string name = w[1], token = name.ToLowerInvariant();
            GameObject go;
            switch (w[0])
            {
                case "item":
                    go = Prefab(name, holder, typeof(ZNetView), typeof(ItemDrop));
                    var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
                    shared.m_name = "$item_" + token;
                    if (int.TryParse(w[^1], out int stack))
                    {
                        shared.m_maxStackSize = stack;
                        w = w[..^1];
                    }

                    // its type, then a weapon's damages (blunt=12), its skill (skill=Spears) and the projectile it is
                    // thrown as, its secondary attack (throw=spear_projectile), or a food's worth (food=20)
                    shared.m_itemType = Enum.Parse<ItemDrop.ItemData.ItemType>(w[2]);
                    object damages = shared.m_damages;
                    foreach (string[] d in w.Skip(3).Select(d => d.Split('=')))
                    {
                        if (d[0] == "skill")
                        {
                            shared.m_skillType = Enum.Parse<Skills.SkillType>(d[1]);
                        }
                        else if (d[0] == "throw")
                        {
                            var attack = shared.m_secondaryAttack;
                            attack.m_attackAnimation = "throw";
                            later.Add(() => attack.m_attackProjectile = list.Find(p => p.name == d[1]));
                        }
                        else if (d[0] == "food")
                        {
                            shared.m_food = (float)Value(d[1], typeof(float));
                        }
                        else
                        {
                            typeof(HitData.DamageTypes).GetField("m_" + d[0]).SetValue(damages, Value(d[1], typeof(float)));
                        }
                    }

                    shared.m_damages = (HitData.DamageTypes)damages;
                    w = w[..2];
                    break;
                case "creature":
                    go = Prefab(name, holder, typeof(Rigidbody), typeof(CapsuleCollider), typeof(ZNetView), typeof(Humanoid),
                        typeof(MonsterAI), typeof(VisEquipment), typeof(ZSyncTransform), typeof(ZSyncAnimation), typeof(CharacterDrop));
                    var creature = go.GetComponent<Humanoid>();
                    creature.m_name = "$enemy_" + token;
                    go.GetComponent<CapsuleCollider>().center = Vector3.up;
                    // its own attack (teeth, claws or fists): a weapon of 10 blunt damage that it strikes with
                    creature.m_unarmedWeapon = Prefab(name + "_attack", holder, typeof(ItemDrop)).GetComponent<ItemDrop>();
                    creature.m_unarmedWeapon.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                    creature.m_unarmedWeapon.m_itemData.m_shared.m_damages.m_blunt = 10f;
                    go.layer = LayerMask.NameToLayer("character");
                    break;
                case "piece":
                    go = Prefab(name, holder, typeof(ZNetView), typeof(Piece), typeof(WearNTear));
                    go.GetComponent<Piece>().m_name = "$piece_" + token;
                    go.layer = LayerMask.NameToLayer("piece");
                    if (geometry.TryGet(name, out var box))
                    {
                        var collider = go.AddComponent<BoxCollider>();
                        collider.center = new Vector3(box.MinX + box.MaxX, box.MinY + box.MaxY, box.MinZ + box.MaxZ) / 2;
                        collider.size = new Vector3(box.SizeX, box.SizeY, box.SizeZ);
                        // and its look: a mesh of the same bounds, drawn
                        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(collider.center, collider.size) };
                        go.AddComponent<MeshRenderer>();
                    }

                    break;
                default:
                    go = Prefab(name, holder, typeof(ZNetView));
                    break;
            }

            foreach (string more in w.Skip(2))
            {
                // Component or child/Component (on a child object of that name), with .member=value for a field or
                // property it sets (EffectArea.m_type=Heat, BoxCollider.size=4,2,10)
                string[] set = more.Split('='), path = set[0].Split('/'), part = path[^1].Split('.');
                var type = typeof(Player).Assembly.GetType(part[0]) ?? typeof(GameObject).Assembly.GetType("UnityEngine." + part[0])
                    ?? throw new ArgumentException($"prefabs.txt: no component {part[0]} for {w[1]}");
                var on = path.Length == 1 ? go : go.transform.Find(path[0])?.gameObject ?? Prefab(path[0], go.transform);
                var component = on.GetComponent(type) ?? on.AddComponent(type);
                var field = set.Length == 2 ? type.GetField(part[1]) : null;
                if (field?.FieldType == typeof(EffectList))
                {
                    // effects named, each a prefab (Humanoid.m_deathEffects=Troll_ragdoll)
                    later.Add(() => field.SetValue(component, new EffectList
                    {
                        m_effectPrefabs = set[1].Split(',').Select(n => new EffectList.EffectData { m_prefab = list.Find(p => p.name == n) }).ToArray(),
                    }));
                }
                else if (set.Length == 2)
                {
                    var property = type.GetProperty(part[1]);
                    object value = Value(set[1], field?.FieldType ?? property.PropertyType);
                    if (field != null)
                    {
                        field.SetValue(component, value);
                    }
                    else
                    {
                        property.SetValue(component, value);
                    }
                }
            }

            if (w[0] == "piece")
            {
                Shape(go);
            }

            list.Add(go);
        }

        later.ForEach(set => set());
        return list;
    }

    /// <summary>
    /// A building piece (a wall, floor, roof, beam or pole) snaps at the corners of its box, any side thinner than half a
    /// metre taken at its middle: children tagged "snappoint".
    /// </summary>
    private static void Shape(GameObject piece)
    {
        var box = piece.GetComponent<BoxCollider>();
        var category = piece.GetComponent<Piece>().m_category;
        if (box == null || category != Piece.PieceCategory.BuildingWorkbench && category != Piece.PieceCategory.BuildingStonecutter)
        {
            return;
        }

        static float Side(float size, int corner) => size < 0.5f ? 0f : corner == 0 ? -size / 2 : size / 2;
        var corners = new List<Vector3>();
        for (int i = 0; i < 8; i++)
        {
            var corner = box.center + new Vector3(Side(box.size.x, i & 1), Side(box.size.y, i & 2), Side(box.size.z, i & 4));
            if (!corners.Contains(corner))
            {
                corners.Add(corner);
                var snap = new GameObject("_snappoint") { tag = "snappoint" };
                snap.transform.SetParent(piece.transform, false);
                snap.transform.localPosition = corner;
            }
        }
    }

    /// <summary>A setting of prefabs.txt as a value of this type: an enum's name, x,y,z for a vector, else the value itself.</summary>
    private static object Value(string text, Type type)
    {
        if (type.IsEnum)
        {
            return Enum.Parse(type, text);
        }

        if (type == typeof(Vector3))
        {
            float[] v = text.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(v[0], v[1], v[2]);
        }

        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    private static GameObject Prefab(string name, Transform holder, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(holder, false);
        foreach (var t in components)
        {
            go.AddComponent(t);
        }

        return go;
    }
}
