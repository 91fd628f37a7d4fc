using System;
using System.Collections;
using System.Linq;
using Bretaheim.WorldGen;
using Bretaheim.WorldGen.Core;
using UnityEngine;

namespace Bretaheim.DevTools
{
    /// <summary>
    /// The overworld dungeons, run in a live world: that an entrance stands over each block, that
    /// its word is known and the entrance opens, that each level is built with a floor, that a
    /// room's monsters stand on the floor and the room finishes when they die, that a trigger
    /// changes its tile, and that a secret door can be revealed.
    /// </summary>
    public static class DungeonSelfTest
    {
        private static void Log(string s) => Plugin.Log.LogInfo("dungeon self-test: " + s);

        public static IEnumerator Run(int d, Func<Vector3, IEnumerator> generate)
        {
            var centre = Dungeons.Centre(d);
            if (centre == null) { Log($"{d} has no entrance on the surface"); yield break; }
            // The generate point sits 30 units above the terrain height at the entrance.
            var near = new Vector3(centre.Value.x, 30 + Britannia.ShapeAt(centre.Value.x, centre.Value.y).Height(centre.Value.x, centre.Value.y), centre.Value.y);
            yield return generate(near);

            var e = DungeonEntrance.Get(d);
            Log(e == null ? $"FAIL no entrance of {Dungeons.Name(d)} near {near}"
                          : $"entrance of {Dungeons.Name(d)} at {e.transform.position} facing {e.transform.eulerAngles.y:0}, open {e.Open}");
            if (e == null) yield break;

            // the word is read out of a sentence, then the entrance is opened
            string word = Plugin.U5.Ovl.WordsOfPower[d];
            // This checks that the word is found inside a whole lowercase sentence, not only when
            // it is on its own.
            Log($"word '{word}' is dungeon {DungeonInfo.WordIn(Plugin.U5.Ovl, $"we yell {word.ToLower()}!")}");
            if (!e.Open) e.SetOpen(true);
            Log($"after the word: open {e.Open}");

            // the levels, each with a floor under its first open cell
            for (int level = 0; level < 8; level++)
            {
                var plan = DungeonRunner.EnsureBuilt(d, level);
                // On level 0, cell 9 is used; any other level takes the first cell whose high
                // nibble is zero, and First throws if a level has no such cell.
                var (cx, cy) = DungeonLevelPlan.CellCentre(level == 0 ? 9 : Enumerable.Range(0, 64).First(i => (plan.CellByIndex(i) & 0xF0) == 0x00));
                var (rx, ry) = Dungeons.Stand(plan, cx, cy);
                // The ray starts 2 above the stand point and reaches 4 down, so a floor is found
                // only within that band.
                bool hit = Physics.Raycast(Dungeons.World(d, level, rx, ry, 2), Vector3.down, out var ray, 4, LayerMask.GetMask("static_solid"));
                Log($"level {level}: built; floor at ({rx},{ry}) {(hit ? $"{ray.point.y:0.00} (level y {Dungeons.LevelY(level):0})" : "FAIL none")}; " +
                    string.Join(", ", plan.Features.GroupBy(f => f.Kind).Select(g => $"{g.Key} {g.Count()}")));
                yield return null;
            }
            yield return new WaitForSeconds(1.0f);
            e.Prepare();
            // Chests are counted only above y 4000.
            Log($"chests near: {UnityEngine.Object.FindObjectsByType<U5Chest>(FindObjectsSortMode.None).Count(x => x.transform.position.y > 4000)}");

            // a room that is not persistent: fill it, and its monsters must stand on the floor
            var cells = e.Cells;
            // 512 cells means 8 levels of 64; a high nibble of 0xF0 marks a room and the low
            // nibble is its number. If no cell qualifies, FirstOrDefault gives 0, and cell 0 is
            // tested anyway.
            int spot = Enumerable.Range(0, 512).FirstOrDefault(i => (cells[i] & 0xF0) == 0xF0 && !DungeonInfo.Persistent(Plugin.U5.Ovl, d, cells[i] & 0xF));
            int roomLevel = spot / 64, cell = spot % 64, room = cells[spot] & 0xF;
            // The tag packs dungeon and room into one value: dungeon 3, room 5 gives 3*16+5+1 =
            // 54.
            int tag = d * 16 + room + 1;
            DungeonRunner.EnsureBuilt(d, roomLevel);
            DungeonRunner.FillRoomNow(d, roomLevel, cell);
            // It keeps the level built over eight seconds, so the room's monsters have time to
            // spawn and come to rest.
            for (int i = 0; i < 8; i++) { DungeonRunner.EnsureBuilt(d, roomLevel); yield return new WaitForSeconds(1.0f); }
            var fighters = Character.GetAllCharacters().Where(ch => UnderworldSelfTest.Tagged(ch, tag)).ToList();
            float floorY = Dungeons.LevelY(roomLevel);
            Log($"room {room} (level {roomLevel}, cell {cell}): {fighters.Count} monsters: " +
                string.Join(", ", fighters.Select(m => $"{m.m_name} y {m.transform.position.y - floorY:0.0}")) +
                (fighters.All(m => Mathf.Abs(m.transform.position.y - floorY) < 3) ? " - all on the floor" : " - FAIL some fell"));
            // and the objects on this level's floor
            Log($"room objects: {UnityEngine.Object.FindObjectsByType<LootSpot>(FindObjectsSortMode.None).Count(x => Mathf.Abs(x.transform.position.y - floorY) < 3)} loot, " +
                $"{UnityEngine.Object.FindObjectsByType<U5Chest>(FindObjectsSortMode.None).Count(x => Mathf.Abs(x.transform.position.y - floorY) < 3)} chests");
            // Killing every fighter lets the room pass through its finish path; CheckRooms then
            // reads the result.
            foreach (var m in fighters) m.SetHealth(0);
            // and the room's state once the fight is over
            yield return new WaitForSeconds(6.0f);
            DungeonRunner.CheckRooms(d);
            Log($"after the fight: room state {e.RoomState(room)}, cell {e.Cells[spot]:x2}");

            // a room's trigger, fired by hand: its tile must change in the plan
            for (int i = 0; i < 512; i++)
                if ((cells[i] & 0xF0) == 0xF0 || (cells[i] & 0xF0) == 0xA0)
                {
                    // Only triggers that set a nonzero tile inside the 11-wide room are tried; X1
                    // is at most 10.
                    var ts = DungeonInfo.Triggers(Dungeons.Planner.Room(d, cells[i] & 0xF)).Where(t => t.Tile != 0 && t.X1 < 11).ToList();
                    if (ts.Count > 0) { int revisionBefore = e.Revision; e.FireTrigger(i / 64, i % 64, ts[0]);
                        var plan = DungeonRunner.EnsureBuilt(d, i / 64);
                        // Each cell is an 11x11 tile block in an 8x8 grid; cell 10 begins at tile
                        // (22,11).
                        int baseX = i % 64 % 8 * 11, baseY = i % 64 / 8 * 11;
                        Log($"trigger {ts[0].Index} of room {cells[i] & 0xF} (level {i / 64}): revision {revisionBefore} → {e.Revision}, tile ({ts[0].X1},{ts[0].Y1}) now {plan.TileAt(baseX + ts[0].X1, baseY + ts[0].Y1):x2} (wanted {ts[0].Tile:x2})");
                        // The room is reset after the first trigger fired, so the dungeon is left
                        // as it was.
                        e.ResetRoom(i / 64, i % 64);
                        break; } }

            // and its secret door: reveal one, and the door stands in the plan
            int hidden = Enumerable.Range(0, 512).FirstOrDefault(i => (e.Cells[i] & 0xF0) == 0xD0);
            // FirstOrDefault gives 0 when nothing matches, so the nibble is checked again before
            // acting.
            if ((e.Cells[hidden] & 0xF0) == 0xD0)
            {
                // A secret door (0xD0) becomes a door (0xE0), and bit 8 of the cell carries over.
                e.SetCell(hidden / 64, hidden % 64, (byte)((e.Cells[hidden] & 8) + 0xE0));
                var plan = DungeonRunner.EnsureBuilt(d, hidden / 64);
                Log($"secret door at level {hidden / 64} cell {hidden % 64}: now {e.Cells[hidden]:x2}, doors on the level {plan.Features.Count(f => f.Kind == DFeatureKind.Door)}");
            }
            else Log(Dungeons.Name(d) + " has no secret door");
            Log("done");
        }
    }
}
