/*
 * Runs in-game checks of the transports and of the Underworld, each as a coroutine that gets a
 * generate callback and yields its enumerator wherever an area around a point has to be made ready
 * first. The steps run in a fixed order and report through the plugin log, with failures written
 * in capitals, often after "FAIL". In the transport run, the shipwright loop keeps its first
 * frigate for the skiff and sinking checks that follow; the pirate and horse checks come after
 * those. The Underworld run checks ground, far water, entrances, Ararat, loot, environment and
 * encounters, then a whirlpool and a karve carried down, and stops early where a later step lacks
 * what it needs. Two search helpers pick the sea and lake tiles from map data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Bretaheim.Data;
using Bretaheim.WorldGen;
using Bretaheim.WorldGen.Core;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Bretaheim.DevTools
{
    /// <summary>
    /// The transports, exercised once the world is generated: a frigate and a skiff of each
    /// settlement's shipwright are made where the plan says they berth and checked for being on
    /// the water; the first frigate's skiffs are lowered and put aboard through its RPCs and the
    /// frigate is sunk; a pirate ship is spawned off Jhelom, its crew killed and the ship captured;
    /// and a horse is made at a free spot by a town and its speeds compared with a player's.
    /// </summary>
    public static class TransportSelfTest
    {
        /// <summary>
        /// Every transport line carries the same prefix, so the run can be picked out of the log.
        /// </summary>
        static void Log(string s) { Plugin.Log.LogInfo("transport self-test " + s); }

        /// <summary>
        /// Builds one line for a ship: its position, its height above the water level, how upright
        /// it is, and its health against its maximum. It also gives the owner, skiff count and
        /// pirate flag kept on its ZDO. A destroyed or missing object gives "GONE". Without a ZDO
        /// or a WearNTear, the health parts come out empty rather than throwing.
        /// </summary>
        static string Ship(GameObject go)
        {
            if (go == null) return "GONE";
            ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO();
            float sea = ZoneSystem.instance.m_waterLevel;
            WearNTear wear = go.GetComponent<WearNTear>();
            // The health read from the ZDO falls back to the piece's full m_health, so a ship
            // whose health was never stored shows as full.
            return $"{Utils.GetPrefabName(go.name)} at ({go.transform.position.x:0}, {go.transform.position.z:0}) y {go.transform.position.y - sea:0.00} from the sea, "
                 + $"upright {go.transform.up.y:0.00}, health {(zdo == null ? (float?)null : zdo.GetFloat(ZDOVars.s_health, wear != null ? wear.m_health : 0f))}/{(wear == null ? (float?)null : wear.m_health)}, "
                 + $"owner \"{zdo?.GetString(Vessels.OwnerNameKey, "")}\", skiffs {zdo?.GetInt(Vessels.SkiffsKey, 0)}, pirate {zdo?.GetBool(Vessels.PirateKey, false)}";
        }

        /// <summary>
        /// Counts Ship components whose prefab name is Karve and that lie within r metres of the
        /// point, using 3D distance. Comparing the count before and after an RPC shows whether a
        /// skiff was made or removed.
        /// </summary>
        static int KarvesNear(Vector3 at, float r)
            => UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None)
                                 .Count(s => Utils.GetPrefabName(s.gameObject.name) == "Karve"
                                       && Vector3.Distance(s.transform.position, at) < r);

        public static IEnumerator Run(Func<Vector3, IEnumerator> generate)
        {
            // Each shipwright town is tried in turn. A town that was not built, or whose berth
            // cannot be found, is logged and skipped, and the loop moves on to the next town.
            var shops = Plugin.U5.Shops;
            var shape = Britannia.Active;
            GameObject firstFrigate = null;
            foreach (int at in Plugin.U5.Ovl.ShopTowns(ShopTrade.Shipwright))
            {
                var town = Settlements.Get(at);
                if (town == null) { Log($"shipwright {at}: not built"); continue; }
                var shop = Plugin.U5.NpcsOf(town.Location).FirstOrDefault(n => n.Slot > 0 && n.IsShopkeeper && n.Trade == ShopTrade.Shipwright);
                var info  = shops.Of(town.Location, shop);
                var (dx, dz) = shops.Dock(info);
                // Looks for a water berth from the shop's dock tile, the town's map location and
                // its site centre, within the site's half size plus its blend. On success the
                // berth's world x and z come back in bx and bz.
                bool found = WorldGen.Core.Docks.Berth(shape, dx, dz, town.Location.X, town.Location.Y,
                    town.Site.CentreX, town.Site.CentreZ, town.Site.Half + town.Site.Blend, out float bx, out float bz);
                // The distance to the town's centre is measured on the ground plane, with y set to
                // 0 at both ends.
                Log($"{town.Location.Name}: {info.Name} ({info.Keeper}), frigate {shops.FrigatePrice(info, 15)} gp, skiff {shops.SkiffPrice(info, 15)} gp, "
                  + $"dock ({dx},{dz}), berth {(found ? "" : "NOT FOUND, ")}({bx:0}, {bz:0}) {Vector3.Distance(new Vector3(bx,0,bz), new Vector3(town.Site.CentreX,0,town.Site.CentreZ)):0} m from the town's centre");
                if (!found) continue;
                var berth = new Vector3(bx, 0, bz);
                Log($"{town.Location.Name} berth before its zones: water ready {Vessels.WaterReady(berth)}");
                // Asks for generation around the berth at most 20 times, stopping as soon as the
                // water there is ready. This keeps the loop from hanging on a berth that never
                // gets water.
                for (int i = 0; i < 20 && !Vessels.WaterReady(berth); i++) yield return generate(berth);
                var volumes = UnityEngine.Object.FindObjectsByType<WaterVolume>(FindObjectsSortMode.None)
                                                .Where(w => Vector3.Distance(new Vector3(w.transform.position.x, 0, w.transform.position.z), berth) < 100).ToList();
                Log($"{town.Location.Name} berth zone {ZoneSystem.GetZone(berth)} loaded {ZoneSystem.instance.IsZoneLoaded(berth)}; water volumes within 100 m: {volumes.Count}");
                WaterVolume surface = null;
                // The water surface is sampled from 1 m below sea level, and the sea level is
                // subtracted from it. A berth on open water should give about 0.
                Log($"{town.Location.Name} berth: water ready {Vessels.WaterReady(berth)}, ground {ZoneSystem.instance.GetGroundHeight(berth) - ZoneSystem.instance.m_waterLevel:0.0} m, "
                  + $"Britannia {shape.Height(bx, bz):0.0} m, water surface {Floating.GetWaterLevel(berth + Vector3.up * (ZoneSystem.instance.m_waterLevel - 1f), ref surface) - ZoneSystem.instance.m_waterLevel:0.00}");
                // The frigate is made with the skiff count that Shops.SkiffsAboard gives for Shops.BoughtFrigate.
                // The skiff is placed 12 m east of it and turned 90 degrees so the two hulls do
                // not overlap.
                var frigate = Vessels.Spawn(true, berth, 0,  1, "self-test", Shops.SkiffsAboard(Shops.BoughtFrigate));
                var skiff   = Vessels.Spawn(false, new Vector3(bx + 12, 0, bz), 90, 1, "self-test");
                // Generation runs four times around the berth before the two hulls are inspected,
                // which gives them time to settle or sink.
                for (int i = 0; i < 4; i++) yield return generate(berth);
                Log($"{town.Location.Name} frigate after 15 s: {Ship(frigate)}");
                Log($"{town.Location.Name} skiff after 15 s: {Ship(skiff)}");
                // Only the first frigate that spawns is kept for the checks after the loop. Later
                // frigates and every skiff are destroyed so they do not pile up.
                if (firstFrigate == null) firstFrigate = frigate;
                else if (frigate != null) ZNetScene.instance.Destroy(frigate);
                if (skiff != null) ZNetScene.instance.Destroy(skiff);
            }

            // the frigate's three ways of leaving: lower a skiff, put one aboard, sink - and the
            // bookkeeping that goes with them
            if (firstFrigate != null)
            {
                var at = firstFrigate.transform.position;
                // The Karve count within 30 m is taken before each step. That way the log shows
                // the change each RPC or the sinking makes.
                int before = KarvesNear(at, 30);
                Log("before lowering a skiff: " + Ship(firstFrigate));
                firstFrigate.GetComponent<ZNetView>().InvokeRPC("u5_LowerSkiff", 1L, "self-test");
                yield return generate(at);
                Log($"lowered a skiff: {Ship(firstFrigate)}; skiffs near {before} -> {KarvesNear(at, 30)}");
                // After this RPC the code waits a fixed second instead of calling generate, and
                // then reads the frigate's skiff count again.
                firstFrigate.GetComponent<ZNetView>().InvokeRPC("u5_AddSkiff", 1);
                yield return new WaitForSeconds(1f);
                Log("a skiff put aboard: " + Ship(firstFrigate));
                int hadSkiffs = KarvesNear(at, 30);
                // Destroys the frigate by calling its WearNTear's Destroy(HitData, bool) through
                // reflection, with no hit data. The sinking therefore takes the same path as the
                // piece's own destruction, not a plain scene removal.
                Traverse.Create(firstFrigate.GetComponent<WearNTear>())
                        .Method("Destroy", new[] { typeof(HitData), typeof(bool) })
                        .GetValue(new object[] { null, false });
                yield return generate(at);
                // Unity's overloaded == reports a destroyed object as null, so "gone" means the
                // sinking actually removed the frigate.
                Log($"sunk: {(firstFrigate == null ? "gone" : "STILL AFLOAT")}; skiffs near {hadSkiffs} -> {KarvesNear(at, 30)}");
            }

            // Settlement 3 is read as Jhelom. If it is not planned, the pirate check is skipped
            // entirely.
            if (Settlements.Get(3) is { } jhelomT)
            {
                var sea = Vector3.zero; bool have = false;
                // Searches 16 bearings, 22.5 degrees apart, on rings from 120 m out to 380 m in 20
                // m steps, and stops at the first point that floats. For example, r 120 and i 4
                // give a bearing of pi/2, a point 120 m along +z from Jhelom's centre.
                for (float r = 120; r < 400 && !have; r += 20)
                    for (int i = 0; i < 16 && !have; i++)
                    {
                        float bearing = i * Mathf.PI / 8;
                        var c = new Vector3(jhelomT.Site.CentreX + Mathf.Cos(bearing) * r, 0, jhelomT.Site.CentreZ + Mathf.Sin(bearing) * r);
                        if (Docks.Floats(shape, c.x, c.z)) { sea = c; have = true; }
                    }
                if (!have) Log("pirates: no sea near Jhelom");
                else
                {
                    yield return generate(sea);
                    // The seeded Random(3) makes the same pirate spawn on every run. The ship
                    // checked below is the PirateShip nearest the sea point, not necessarily the
                    // one this call made.
                    string took = Pirates.Spawn(sea, new System.Random(3));
                    var pirate = UnityEngine.Object.FindObjectsByType<PirateShip>(FindObjectsSortMode.None)
                                                   .OrderBy(s => Vector3.Distance(s.transform.position, sea)).FirstOrDefault();
                    var pirateShip = pirate != null ? pirate.gameObject : null;
                    Log($"pirates: {took ?? "none"}, water ready there {Vessels.WaterReady(sea)}");
                    for (int i = 0; i < 3; i++) yield return generate(sea);
                    if (pirate == null) Log("pirates: NO PIRATE SHIP");
                    else
                    {
                        var pzdo = pirate.GetComponent<ZNetView>().GetZDO();

                        // The crew is found from the pirate's ZDO within 60 m of the ship. Each
                        // member's position is given in deck coordinates, so anyone who fell off
                        // or is swimming stands out.
                        var crew = Pirates.Crew(pzdo, pirate.transform.position, 60);
                        Log($"pirates after 10 s: {Ship(pirate.gameObject)}; crew {crew.Count}: " + string.Join("; ", crew.Select(c =>
                        {
                            var at = pirate.transform.InverseTransformPoint(c.transform.position);
                            var of = UltimaCreatures.Of(c);
                            return $"{Utils.GetPrefabName(c.gameObject.name)} {(of != null ? Plugin.U5.Ovl.CreatureName(of.Type) : "not Ultima")} hp {c.GetHealth():0} at deck ({at.x:0.0}, {at.y:0.0}, {at.z:0.0}) {(c.IsSwimming() ? "SWIMMING" : "")}";
                        })));

                        // Every crew member is killed before the capture. After three seconds a
                        // recount is taken, which should be 0.
                        foreach (var c in crew) c.SetHealth(0);
                        yield return new WaitForSeconds(3f);
                        Log($"pirates: crew left {Pirates.Crew(pzdo, pirate.transform.position, 60).Count}");

                        pirate.Capture(1, "self-test");
                        yield return new WaitForSeconds(1f);

                        // After Capture the ship should still exist but no longer carry a
                        // PirateShip component.
                        Log($"pirates captured: {Ship(pirateShip)}, still a pirate ship {pirateShip != null && pirateShip.GetComponent<PirateShip>() != null}");
                    }
                }
            }

            // horses ashore: one made at a free spot near a town, then checked as a tameable
            // character and for its speeds against a player's
            var anywhere = Settlements.Get(6) ?? Settlements.Get(2);
            // Uses settlement 6, or settlement 2 if 6 is missing, and generates around its origin
            // before looking for a spot.
            yield return generate(anywhere.Origin);
            var spent = anywhere.Origin;
            // When no free spot is found, the horse is placed 2 m above the town's origin instead.
            bool haveSpot = Horses.FreeSpot(spent, out var home);
            Log("horse: free spot from " + anywhere.Location.Name + "'s centre " + (haveSpot ? $"{Vector3.Distance(home, spent):0.0} m away" : "NONE"));
            var horse = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("u5_horse"),
                haveSpot ? home : spent + Vector3.up * 2, Quaternion.identity);
            yield return new WaitForSeconds(3f);
            var character = horse.GetComponent<Character>();
            // The speeds are compared with those on the Player prefab, not with a live player.
            var player = ZNetScene.instance.GetPrefab("Player").GetComponent<Player>();
            Log($"horse: {character.m_name} tamed {character.IsTamed()}, saddle {horse.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false)} (shown {horse.GetComponent<Tameable>()?.m_saddle?.gameObject.activeSelf}), "
              + $"speeds walk {character.m_walkSpeed:0.0}/jog {character.m_speed:0.0}/run {character.m_runSpeed:0.0} against a player's {player.m_walkSpeed:0.0}/{player.m_speed:0.0}/{player.m_runSpeed:0.0}, ultima {UltimaCreatures.Of(character) != null}, faction {character.m_faction}");
            // The horse is removed once its tameness, saddle and speeds have been logged.
            ZNetScene.instance.Destroy(horse);
        }
    }

    /// <summary>
    /// The Underworld, exercised once it is generated: its ground at the arrival points and
    /// settlements, its water past the world's edge, its dungeon entrances and the way down from
    /// Destard, Ararat's pieces, its loot spots, environment and encounters, a whirlpool's drift,
    /// and a karve carried down through a whirlpool.
    /// </summary>
    public static class UnderworldSelfTest
    {
        /// <summary>
        /// Every Underworld line carries the same prefix, and failures inside it start with "FAIL".
        /// </summary>
        static void Log(string s) { Plugin.Log.LogInfo("underworld self-test: " + s); }

        /// <summary>Whether the creature was spawned into the dungeon room of this tag (dungeon * 16 + room + 1).</summary>
        public static bool Tagged(Character c, int tag) => c != null && c.GetComponent<ZNetView>()?.GetZDO()?.GetInt(Dungeons.RoomTag, 0) == tag;

        public static IEnumerator Run(Func<Vector3, IEnumerator> generate)
        {
            var under = Britannia.Under;
            // Without an Underworld shape nothing else can be checked, so the run ends here.
            if (under == null) { Log("FAIL no Underworld shape"); yield break; }
            // The reach is logged next to the 10500 m world edge, so it shows whether the
            // Underworld lies past that edge.
            Log($"Underworld origin x {under.OriginX:0}, reach {Continents.Reach(under):0} m (Valheim's edge {10500f:0})");

            // land: each arrival point and Ultima's is ground - level with what its shape says
            var spots = new (string Name, int X, int Y)[]
            {
                ("whirlpool arrival", 34,  18),
                ("falls landing",     54,  138),
                ("Doom",              128, 128),
                ("Ararat",            49,  58),
                ("Destard from below",72,  168),
                ("the Amulet",        105, 225),
                ("the far east edge", 250, 128),
            };
            foreach (var (name, x, y) in spots)
            {
                // Each spot's map coordinates become a ground point. The run generates there, and
                // generates once more if the zone is still not loaded.
                var at = Underworld.Ground(x, y, true);
                yield return generate(at);
                if (!ZoneSystem.instance.IsZoneLoaded(at)) yield return generate(at);
                float ground = ZoneSystem.instance.GetGroundHeight(at);
                // A spot fails when the terrain differs by 1.5 m or more from sea level plus the
                // shape's height. That would mean other ground was generated there.
                Log($"{name} ({x},{y}) at {at}: shape {Britannia.SeaLevel + under.Height(at.x, at.z):0.0}, ground {ground:0.0}, biome {under.Biome(at.x, at.z)}, "
                  + $"zone loaded {ZoneSystem.instance.IsZoneLoaded(at)}, {Utils.LengthXZ(at):0} m from the centre"
                  + (Mathf.Abs(ground - (Britannia.SeaLevel + under.Height(at.x, at.z))) < 1.5f ? "" : " - FAIL the ground is not the Underworld's"));
            }

            // water far past the world's edge takes the Underworld's level, not Valheim's
            var far = FarLake();
            // With no far lake in the data, the water check is only noted, not failed.
            if (far != null)
            {
                yield return generate(far.Value);
                // The water check uses the volume nearest the lake point, measured by squared
                // distance.
                var w = UnityEngine.Object.FindObjectsByType<WaterVolume>(FindObjectsSortMode.None)
                                          .OrderBy(v => (v.transform.position - far.Value).sqrMagnitude).FirstOrDefault();
                if (w != null)
                {
                    var q = new Vector3(far.Value.x, Britannia.SeaLevel, far.Value.z);
                    // A surface at 25 or below counts as the water having dropped to the normal
                    // level at the world's edge.
                    float surface = w.GetWaterSurface(q, 1);
                    Log($"water surface at {q} ({Utils.LengthXZ(q):0} m out, volume at {w.transform.position}): {surface:0.0}, "
                      + $"ground {ZoneSystem.instance.GetGroundHeight(q):0.0}" + (surface > 25f ? "" : " - FAIL dropped at the world's edge"));
                }
                else Log("FAIL no water volume by the far lake");
            }
            else Log("no lake past 10.5 km");

            // underground: Doom has an entrance; and ways in come from below too - Destard's
            // among them, with a way back down from its bottom
            var doom = DungeonEntrance.Get(7);
            Log(doom == null ? "FAIL Doom's entrance not made" : $"Doom's entrance at {doom.transform.position} (Underworld {Britannia.InUnderworld(doom.transform.position)}), open {doom.Open}");
            // Null and invalid entrances are left out. The check fails unless one of those entered
            // from below belongs to dungeon 2, which the log names Destard.
            var below = DungeonEntrance.All.Where(e => e != null && e.Valid && e.Below).ToList();
            Log("ways in from below: " + string.Join(", ", below.Select(e => $"{Dungeons.Name(e.D)} at {e.transform.position}"))
              + (below.Any(e => e.D == 2) ? "" : " - FAIL none to Destard"));
            // UnderworldExit may be unset, and then the conditional call gives null, which is
            // reported as no way down.
            var exit = Dungeons.UnderworldExit?.Invoke(2);
            Log(exit == null ? "FAIL no way down from Destard" : $"Destard's bottom leads to {exit.Value} (Underworld {Britannia.InUnderworld(exit.Value)})");

            var ararat = Settlements.Get(25);
            if (ararat == null)
                Log("FAIL Ararat not planned (BuildSettlements has no 25?)");
            else
            {
                // Counts every networked object within the site's half size plus 4 m of Ararat's
                // origin, using 3D distance, and sets that against the number of planned pieces.
                int pieces = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                                               .Count(v => v != null && v.GetZDO() != null && Vector3.Distance(v.transform.position, ararat.Origin) < ararat.Site.Half + 4);
                Log($"Ararat at {ararat.Origin} (Underworld {Britannia.InUnderworld(ararat.Origin)}): {ararat.Plan.Pieces.Count} pieces planned, {pieces} objects there");
            }

            // what has been hidden down here
            var found = UnityEngine.Object.FindObjectsByType<LootSpot>(FindObjectsSortMode.None)
                                          .Where(s => Britannia.InUnderworld(s.transform.position)).ToList();
            // Counts every loot spot in the Underworld, but names at most the first eight.
            Log($"{found.Count} loot spots in the Underworld: {string.Join(", ", found.Take(8).Select(s => $"{s.GetHoverName()} at {s.transform.position:F0}"))}");

            // the Underworld's own environment
            if (EnvMan.instance != null)
            {
                var env = Underworld.Environment(EnvMan.instance);
                Log(env == null ? "FAIL no environment" : $"environment {env.m_name}, always dark {env.m_alwaysDark}");
            }

            // wild encounters down here, cleared away afterwards
            var rnd = new System.Random(5);
            var meet = Underworld.Ground(24, 85, true);
            yield return generate(meet);
            for (int i = 0; i < 10; i++)
            {
                var made = UltimaSpawner.Encounter(meet, "the self-test", rnd);
                if (made != null) Log("encounter: " + made);
            }
            // This kills every character that has a WildEncounter component, including ones not
            // made by this test.
            foreach (var leftover in Character.GetAllCharacters().Where(c => c.GetComponent<WildEncounter>() != null).ToList())
                leftover.SetHealth(0);

            // a deep sea to float a karve on
            var sea = FindDeepSea();
            // The whirlpool and karve need open sea, so the run ends here if none is found.
            if (sea == null) { Log("FAIL no deep sea found"); yield break; }
            yield return generate(sea.Value);

            // a whirlpool, and how far it drifts
            var pool = Whirlpool.Spawn(sea.Value + new Vector3(60, 0, 0));
            // The start position is taken before the 18 s wait, so the drift is measured from
            // where the whirlpool was spawned.
            var hole0 = pool != null ? pool.transform.position : Vector3.zero;
            yield return new WaitForSeconds(18);
            Log(pool == null ? "FAIL no whirlpool" : $"a whirlpool drifted {Vector3.Distance(hole0, pool.transform.position):0} m in 18 s");

            var prefab = ZNetScene.instance.GetPrefab("Karve");
            if (prefab == null) { Log("FAIL no Karve"); yield break; }
            var karveGo = UnityEngine.Object.Instantiate(prefab, sea.Value + Vector3.up * 0.5f, Quaternion.identity);
            var karve = karveGo.GetComponent<Ship>();
            yield return new WaitForSeconds(3);
            Log($"a karve on the sea at {karve.transform.position}");

            // Starts a whirlpool carry for the karve from a point 4 m east of it. The target is
            // the ground at tile (34,18), the same place as the "whirlpool arrival" spot checked
            // above.
            Underworld.Carry(null, karve, karve.transform.position + new Vector3(4, 0, 0), Underworld.Ground(34, 18, true), Underworld.Way.Whirlpool);
            yield return new WaitForSeconds(30);
            // If the karve was destroyed during the carry, the later checks would throw, so the
            // run stops here.
            if (karve == null) { Log("FAIL the karve is gone"); yield break; }
            var p = karve.transform.position;
            var (tx, ty, map) = Britannia.Tile(p);
            Log($"the karve is at {p} tile ({tx},{ty}) {(map == 0 ? "Britannia" : "Underworld")}, y {p.y:0.0}, upright {Vector3.Dot(karve.transform.up, Vector3.up):0.00}, "
              + $"health {karve.GetComponent<WearNTear>()?.GetHealthPercentage():0.00}"
              + (map != 0 && Mathf.Abs(p.y - Britannia.SeaLevel) < 3 ? " - floating" : " - FAIL"));
            Log("done");
        }

        /// <summary>
        /// A piece of the Underworld's shape that drowns, past the world's edge, found from its
        /// data - water on every side of its tile, the tile more than 10.6 km from the centre.
        /// </summary>
        static Vector3? FarLake()
        {
            // Scans tiles row by row, with tx from 160 to 255 and ty from 0 to 255. It returns the
            // first tile whose 3x3 neighbourhood is all 1 or 2 in the Underworld map and whose
            // centre lies more than 10600 m from the world's centre.
            var shape = Britannia.Under;
            var m = Plugin.U5.Underworld;
            for (int ty = 0; ty < 256; ty++)
                for (int tx = 160; tx < 256; tx++)
                {
                    bool deep = true;
                    for (int dy = -1; dy <= 1 && deep; dy++)
                        for (int dx = -1; dx <= 1 && deep; dx++)
                            deep = m[tx + dx, ty + dy] == 2 || m[tx + dx, ty + dy] == 1;
                    if (!deep) continue;
                    shape.TileCentre(tx, ty, out float x, out float z);
                    // For example, a tile centre at (10000, 4000) is about 10770 m out and is
                    // taken, while one at (9000, 4000), about 9850 m out, is passed over.
                    if (Mathf.Sqrt(x * x + z * z) > 10600f)
                        return new Vector3(x, Britannia.SeaLevel, z);
                }
            return null;
        }

        /// <summary>Ocean with sea on every side for two tiles, with room under a hull.</summary>
        static Vector3? FindDeepSea()
        {
            var shape = Britannia.Active;
            var map = Plugin.U5.Britannia;
            // Searches square rings outward from tile (96,96). It returns the first tile whose 5x5
            // block of Britannia map values is all 1, converted to its world centre at sea level.
            for (int ring = 0; ring < 128; ring++)
                for (int dy = -ring; dy <= ring; dy++)
                    for (int dx = -ring; dx <= ring; dx++)
                    {
                        // Only the cells on the ring's border are tested, since the inner cells
                        // were checked on smaller rings. Ring 0 is just (96,96), ring 1 tests 8
                        // tiles, and ring 2 tests 16.
                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != ring) continue;
                        int tx = 96 + dx, ty = 96 + dy;
                        bool sea = true;
                        for (int y = -2; y <= 2 && sea; y++)
                            for (int x = -2; x <= 2 && sea; x++)
                                sea = map[tx + x, ty + y] == 1;
                        if (!sea) continue;
                        // The coordinates are masked with 255 so they wrap onto the 256-tile map
                        // before the centre is looked up.
                        shape.TileCentre(tx & 255, ty & 255, out float cx, out float cz);
                        return new Vector3(cx, Britannia.SeaLevel, cz);
                    }
            return null;
        }
    }
}
