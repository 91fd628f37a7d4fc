using System;
using System.Collections.Generic;
using System.Linq;
using Bretaheim.WorldGen.Core;
using UnityEngine;

namespace Bretaheim.WorldGen;

// An archway over a dungeon's way in.  Its ZDO says which dungeon it leads
// to and holds that dungeon's state; the slab closes the arch until the
// entrance is open.
public class DungeonEntrance : MonoBehaviour, Hoverable, Interactable
{
    public int D { get; private set; } = -1;   // the dungeon, from ZDO
    private ZNetView nview;
    private GameObject slab;                   // the closed door
    private bool built;
    private float nextLook;
    private byte[] cells;                      // local copy, revision-checked
    private int cellsRev = -1;

    private static readonly List<DungeonEntrance> all = new List<DungeonEntrance>();
    public static IEnumerable<DungeonEntrance> All => all;

    // the entrance above, never the one below
    public static DungeonEntrance Get(int d) =>
        all.FirstOrDefault(e => e != null && e.D == d && e.Valid && !e.Below);

    public bool Valid => nview != null && nview.IsValid();

    private ZDO Zdo => nview.GetZDO();

    private void Awake() => nview = GetComponent<ZNetView>();

    private void Start()
    {
        if (!Valid) return;
        // The ZDO stores the dungeon plus one, so an unset value of 0 reads as -1 and the entrance
        // stays unregistered and unbuilt.
        D = Zdo.GetInt(Dungeons.DungeonKey, 0) - 1;
        if (D < 0) return;
        all.Add(this);
        Build();
    }

    private void OnDestroy() => all.Remove(this);

    // the lid follows the ZDO, wherever it was changed from
    private void Update()
    {
        // The lid is checked at most twice a second, so an open set elsewhere shows here within
        // about half a second.
        if (!built || Time.time < nextLook) return;
        nextLook = Time.time + 0.5f;
        if (slab != null && Valid) slab.SetActive(!Open);
    }

    private void Build()
    {
        built = true;
        DungeonStyle style = DungeonInfo.Style(D);

        rx("stone_wall_4x2", new Vector3(0, 2.5f, -2.3f), new Vector3(1.7f, 2.6f, 3.6f));
        rx("stone_pillar", new Vector3(-2.6f, 2, 0.2f), new Vector3(1.2f, 2, 1.2f));
        rx("stone_pillar", new Vector3(2.6f, 2, 0.2f), new Vector3(1.2f, 2, 1.2f));
        rx("stone_wall_4x2", new Vector3(0, 4.5f, 0.2f), new Vector3(1.6f, .5f, 1.2f));
        // the way in is sealed: crypt vaults get a portcullis, the others
        // get a wooden gate
        if (style == DungeonStyle.Crypt)
        {
            rx("iron_grate", new Vector3(-1f, 1.33f, 0), new Vector3(1, 1.33f, 1));
            rx("iron_grate", new Vector3(1f, 1.33f, 0), new Vector3(1, 1.33f, 1));
        }
        else
        {
            rx("darkwood_gate", new Vector3(-1, 0, 0), Vector3.one);
            rx("darkwood_gate", new Vector3(1, 0, 0), Vector3.one, 180);
        }

        GameObject block = Structures.Template("stone_wall_4x2");
        if (block != null)
        {
            slab = Instantiate(block, transform);
            slab.transform.localPosition = new Vector3(0, 1.9f, .6f);
            slab.transform.localScale = new Vector3(1.15f, 2.1f, 0.4f);
            slab.SetActive(!Open);
        }
    }

    // an entrance below is always open
    public bool Open => Valid && (Below || Zdo.GetBool(Dungeons.OpenKey, false));

    // below there is no door at all: entering from here leaves the vault
    public bool Below => Valid && Zdo.GetBool(Underworld.BelowKey, false);

    public void SetOpen(bool open) => Write(z => z.Set(Dungeons.OpenKey, open), false);

    // where you stand to look at the arch
    public Vector3 Front => transform.position + transform.forward * 3.5f + Vector3.up * .6f;

    // ---- the state of the vault itself -------------------------------
    //
    // A few small ZDO values:
    //   u5_dng_cells  level*64 + cell       -> Cell
    //   u5_dng_rooms  16 room states
    //   u5_dng_tiles  n x { level, cell, u, v, value }
    //   u5_dng_used   n x { level, cell, index }  one-shot triggers
    //   u5_dng_doors  n x { level, u, v }         open doors
    //   u5_dng_rev    bumped on every geometry change
    public int Revision => Valid ? Zdo.GetInt(Dungeons.RevKey, 0) : 0;

    // the local copy is kept while the revision is
    public byte[] Cells
    {
        get
        {
            // The revision is read before the cache test. A geometry write from any peer bumps it
            // and forces a fresh read of the cells.
            int r = Revision;
            if (cells == null || r != cellsRev)
            {
                cells = Valid ? Zdo.GetByteArray(Dungeons.CellsKey, null) : null;
                // With nothing stored yet, the planner's first layout stands in until the first
                // SetCell writes a real array.
                if (cells == null) cells = Dungeons.Planner.InitialCells(D);
                cellsRev = r;
            }
            return cells;
        }
    }

    // Local change first: the requester sees it before the network echo.
    // A geometry change bumps the revision.
    private void Write(Action<ZDO> change, bool geometry)
    {
        if (!Valid) return;
        // Ownership is claimed before the change, so the write lands on this peer's ZDO and is
        // then sent to the others.
        nview.ClaimOwnership();
        change(Zdo);
        // The revision counts up from the stored value. For example, a stored 4 becomes 5 after
        // this write.
        if (geometry) Zdo.Set(Dungeons.RevKey, Zdo.GetInt(Dungeons.RevKey, 0) + 1);
    }

    public bool IsOwner => Valid && nview.IsOwner();

    public void SetCell(int level, int cell, byte value)
    {
        // The copy is cloned before it is changed, so the cached array is never altered behind the
        // revision check.
        byte[] c = (byte[])Cells.Clone();
        // An unchanged cell writes nothing, so the revision is not bumped for a no-op.
        if (c[level * 64 + cell] == value) return;
        c[level * 64 + cell] = value;
        Write(z => z.Set(Dungeons.CellsKey, c), true);
    }

    public void SetCells(IEnumerable<(int, byte)> changes)
    {
        byte[] c = (byte[])Cells.Clone();
        foreach (var (index, value) in changes) c[index] = value;
        Write(z => z.Set(Dungeons.CellsKey, c), true);
    }

    public byte RoomState(int room)
    {
        byte[] b = Valid ? Zdo.GetByteArray(Dungeons.RoomsKey, null) : null;
        // A stored array of any length but 16 reads as state 0 for every room.
        return b != null && b.Length == 16 ? b[room] : (byte)0;
    }

    public void SetRoomState(int room, byte state)
    {
        byte[] b = Valid ? Zdo.GetByteArray(Dungeons.RoomsKey, null) : null;
        // The array may be shared with the ZDO, so it is cloned even when it was freshly made.
        if (b == null) b = new byte[16];
        b = (byte[])b.Clone();
        b[room] = state;
        // no geometry: bumping rev would re-lay every generated level just
        // to notice a Solved flag, and the controller only reads the field
        Write(z => z.Set(Dungeons.RoomsKey, b), false);
    }

    public Dictionary<(int, int, int, int), byte> Changes()
    {
        var c = new Dictionary<(int, int, int, int), byte>();
        byte[] b = Valid ? Zdo.GetByteArray(Dungeons.TilesKey, null) : null;
        if (b != null)
            for (int i = 0; i + 4 < b.Length; i += 5)
                c[(b[i], b[i + 1], b[i + 2], b[i + 3])] = b[i + 4];
        return c;
    }

    public HashSet<(int, int, int)> UsedTriggers()
    {
        var used = new HashSet<(int, int, int)>();
        byte[] b = Valid ? Zdo.GetByteArray(Dungeons.UsedKey, null) : null;
        if (b != null)
            for (int i = 0; i + 2 < b.Length; i += 3) used.Add((b[i], b[i + 1], b[i + 2]));
        return used;
    }

    public void FireTrigger(int level, int cell, RoomTrigger t)
    {
        HashSet<(int, int, int)> used = UsedTriggers();
        // A trigger already in the set returns here, so it changes tiles once until its room is
        // reset.
        if (!used.Add((level, cell, t.Index))) return;
        Dictionary<(int, int, int, int), byte> changes = Changes();
        // a coordinate outside the 11x11 room changes no tile
        if (t.X1 < 11 && t.Y1 < 11) changes[(level, cell, t.X1, t.Y1)] = t.Tile;
        if (t.X2 < 11 && t.Y2 < 11) changes[(level, cell, t.X2, t.Y2)] = t.Tile;
        SaveTriggers(used, changes);
    }

    // One room again: its triggers can fire again and its changed tiles
    // go back.
    public void ResetRoom(int level, int cell)
    {
        HashSet<(int, int, int)> used = UsedTriggers();
        Dictionary<(int, int, int, int), byte> changes = Changes();
        // n counts both the removed triggers and the removed tiles, so an untouched room writes
        // nothing.
        int n = used.RemoveWhere(u => u.Item1 == level && u.Item2 == cell);
        foreach ((int, int, int, int) k in changes.Keys.Where(k => k.Item1 == level && k.Item2 == cell).ToList())
        {
            changes.Remove(k);
            n++;
        }
        if (n > 0) SaveTriggers(used, changes);
    }

    // which rooms were touched
    public IEnumerable<(int level, int cell)> ChangedRooms() =>
        UsedTriggers().Select(u => (u.Item1, u.Item2))
            .Concat(Changes().Keys.Select(k => (k.Item1, k.Item2))).Distinct();

    private void SaveTriggers(HashSet<(int, int, int)> used, Dictionary<(int, int, int, int), byte> changes)
    {
        // Every part is cast to a byte, so levels, cells and indices must stay within 0 to 255.
        byte[] u = used.SelectMany(x => new byte[] { (byte)x.Item1, (byte)x.Item2, (byte)x.Item3 }).ToArray();
        byte[] c = changes.SelectMany(kv => new byte[]
            { (byte)kv.Key.Item1, (byte)kv.Key.Item2, (byte)kv.Key.Item3, (byte)kv.Key.Item4, kv.Value }).ToArray();
        Write(z =>
        {
            z.Set(Dungeons.UsedKey, u);
            z.Set(Dungeons.TilesKey, c);
        }, true);
    }

    // Open doors as (level, u, v).  A set, not per-level booleans.
    public HashSet<(int level, int u, int v)> OpenDoors()
    {
        var open = new HashSet<(int, int, int)>();
        byte[] b = Valid ? Zdo.GetByteArray(Dungeons.DoorsKey, null) : null;
        if (b != null)
            for (int i = 0; i + 2 < b.Length; i += 3) open.Add((b[i], b[i + 1], b[i + 2]));
        return open;
    }

    public void SetDoor(int level, int u, int v, bool open)
    {
        HashSet<(int, int, int)> have = OpenDoors();
        // Adding an open door that is already open, or closing one that is shut, writes nothing.
        if (open ? !have.Add((level, u, v)) : !have.Remove((level, u, v))) return;
        byte[] b = have.SelectMany(x => new byte[] { (byte)x.Item1, (byte)x.Item2, (byte)x.Item3 }).ToArray();
        Write(z => z.Set(Dungeons.DoorsKey, b), false);   // a door is not geometry
    }

    // ---- treasure ------------------------------------------------------
    //
    // Runs once per dungeon -- the chests are loot, putting them out twice
    // would mean finding them twice.
    public void Prepare()
    {
        // The flag is set before any chest is spawned, so a second call from this peer returns
        // even if spawning fails partway.
        if (!Valid || Zdo.GetBool(Dungeons.InitKey, false)) return;
        Write(z => z.Set(Dungeons.InitKey, true), false);
        System.Random rnd = new System.Random();
        int n = 0;
        // Levels 0 to 7 each get their chests. Each chest's loot table and facing draw on the same
        // unseeded random source.
        for (int lvl = 0; lvl < DungeonInfo.Levels; lvl++)
        {
            foreach (DFeature f in Dungeons.Planner.Level(D, lvl, Cells).Features)
            {
                if (f.Kind != DFeatureKind.Chest) continue;
                Treasure.SpawnChest(Dungeons.World(D, lvl, f.U, f.V, .05f),
                    Quaternion.Euler(0, rnd.Next(4) * 90, 0), Data.LootTables.DungeonChest(Plugin.U5.Ovl, lvl, rnd), (f.Value & 7) != 0);
                n++;
            }
        }
        Plugin.Log.LogInfo($"{Dungeons.Name(D)}: {n} chests put out");
    }

    // ---- use -----------------------------------------------------------

    public string GetHoverText()
    {
        if (D < 0) return "";
        string name = Dungeons.Name(D);
        if (!Open) return name + "\n" + TownDoors.LockedText("magic");
        return Localization.instance.Localize(
            name + "\n[<color=yellow><b>$KEY_Use</b></color>] Enter");
    }

    public string GetHoverName() => D >= 0 ? Dungeons.Name(D) : "";

    public float GetHoverOffset() => 0.5f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only the local player's plain press acts. Holding the key or a dungeon of -1 declines
        // the interaction.
        if (hold || user is not Player p || p != Player.m_localPlayer || D < 0) return false;
        if (!Open) { p.Message(MessageHud.MessageType.Center, TownDoors.LockedText("magic")); return true; }
        if (p.IsRiding() || p.IsAttached())
        {
            // no entering while riding or attached
            p.Message(MessageHud.MessageType.Center, Plugin.U5.Ovl.CStr(18660).Trim());
            return true;
        }
        // An entrance below leads out of the vault, and one above leads into it.
        if (Below) Underworld.EnterFromBelow(p, D);
        else Dungeons.Enter(p, this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // ---- look ----------------------------------------------------------

    private void rx(string prefab, Vector3 at, Vector3 scale, float yaw = 0)
    {
        GameObject t = Structures.Template(prefab);
        if (t == null) return;
        GameObject o = Instantiate(t, transform);
        // every piece sits 0.3m below where 'at' says
        o.transform.localPosition = at + Vector3.down * .3f;
        o.transform.localRotation = Quaternion.Euler(0, yaw, 0);
        o.transform.localScale = scale;
        o.SetActive(true);
    }
}
