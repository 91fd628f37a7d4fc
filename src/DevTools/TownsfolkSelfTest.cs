/*
 * Runs an in-game self-test on a dedicated server and reports every finding through Plugin.Log
 * instead of asserting. A coroutine waits until the network, the scene, the environment, the zone
 * system and settlement 2 all exist. It then reads U5_SELFTEST and runs the one survey that value
 * names; by default it runs a long sequence on town 2's folk and ends with the crime checks. Each
 * check spawns, moves or damages objects, waits in game time and logs what it sees. The static
 * flag holding is shared with a Harmony prefix on ZNetScene.RemoveObjects, so object culling stays
 * suspended from the start of the first survey until Done clears it. Generate must run before any
 * place is inspected, because with no player connected the zones there would not otherwise be
 * created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using Bretaheim.Data;
using Bretaheim.WorldGen;
using Bretaheim.WorldGen.Core;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.DevTools
{
    /// <summary>
    /// Dedicated server only. Waits for the world and the towns, then runs the
    /// self-test named by U5_SELFTEST, or by default follows Britain's townsfolk:
    /// where they are, how they move, how the guards answer monsters, and crime.
    /// </summary>
    public class TownsfolkSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Only Start sets this to true, once its waits are over, and only Done sets it back to
        /// false. The Hold prefix reads it on every culling pass the scene makes.
        /// </summary>
        private static bool holding;

        private void Awake()
        {
            // While a test runs, the scene must not remove objects it thinks are out
            // of range: that would delete the spawned folk and the bodies made here.
            MethodInfo remove = AccessTools.Method(typeof(ZNetScene), "RemoveObjects");
            // AccessTools.Method returns null when no method of that name exists, so the patch is
            // applied only when the private method is found.
            if (remove != null)
            {
                // Harmony files the patch under the given id. The prefix is looked up on this
                // class by the name of Hold.
                new Harmony("zentenex.bretaheim.selftest").Patch(remove,
                    prefix: new HarmonyMethod(typeof(TownsfolkSelfTest), nameof(Hold)));
            }
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original method. While holding is true,
        /// RemoveObjects therefore never runs and nothing is culled; when it is false, the scene
        /// culls as usual.
        /// </summary>
        private static bool Hold()
        {
            return !holding;
        }

        /// <summary>
        /// Unity runs Start as a coroutine because it returns IEnumerator. Each `yield return` of
        /// another IEnumerator waits until that inner routine has finished, so the surveys below
        /// run strictly one after another and never overlap.
        /// </summary>
        private IEnumerator Start()
        {
            // Polls once a second. IsDedicated must also be true, so on any other kind of instance
            // this loop never ends and no test runs.
            while (ZNet.instance == null || !ZNet.instance.IsDedicated() ||
                   ZNetScene.instance == null || Settlements.Get(2) == null ||
                   EnvMan.instance == null || ZoneSystem.instance == null)
            {
                yield return new WaitForSeconds(1f);
            }

            // Let the spawner work out Britain's streets and put the folk out first.
            yield return new WaitForSeconds(5f);
            // Culling is suspended only from this point, after the settling wait, and it stays
            // suspended until Done resets the flag.
            holding = true;

            // A missing variable becomes the empty string. That matches no branch below, so
            // execution falls through to the default town-2 run.
            string towns = Environment.GetEnvironmentVariable("U5_SELFTEST") ?? "";
            if (towns.StartsWith("town:"))
            {
                // One or more towns by number, each surveyed for a few rounds.
                List<int> numbers = towns.Substring(5).Split(',').Select(int.Parse).ToList();
                foreach (int number in numbers)
                {
                    yield return Town(number, numbers.Count > 1 ? 1 : 3);
                }
                Done();
                yield break;
            }

            // Every named branch hands Generate to its test, so the test can create zones at its
            // own places. Each branch ends with Done, which resumes culling and may shut the
            // server down.
            if (towns == "sleep")
            {
                yield return Sleeping();
                Done();
                yield break;
            }

            if (towns == "items")
            {
                yield return ItemsSelfTest.Run(Generate);
                Done();
                yield break;
            }

            if (towns == "clock")
            {
                yield return ClockSelfTest.Run(Generate);
                Done();
                yield break;
            }

            if (towns == "hut")
            {
                yield return HutSelfTest.Run(Generate);
                Done();
                yield break;
            }

            if (towns.StartsWith("dungeon"))
            {
                // The number is read only when the value is longer than eight characters, from
                // index 8 onward. "dungeon:5" selects 5. "dungeon" and "dungeon5" (exactly eight
                // characters) both fall back to 2.
                yield return DungeonSelfTest.Run(
                    towns.Length > 8 ? int.Parse(towns.Substring(8)) : 2, Generate);
                Done();
                yield break;
            }

            if (towns == "story")
            {
                yield return StorySelfTest.Run(Generate);
                Done();
                yield break;
            }

            if (towns == "places")
            {
                yield return PlacesSelfTest.Overworld(Generate);
                Done();
                yield break;
            }

            if (towns == "under")
            {
                yield return UnderworldSelfTest.Run(Generate);
                Done();
                yield break;
            }

            if (towns == "transport")
            {
                yield return TransportSelfTest.Run(Generate);
                Done();
                yield break;
            }

            if (towns == "crime")
            {
                yield return Crimes();
                Done();
                yield break;
            }

            // The default run. The wait loop already proved that settlement 2 exists, so castle is
            // not null here.
            Settlements.Built castle = Settlements.Get(2);
            yield return Generate(castle.Origin);
            // Only folk whose Location is 2 are kept. They are ordered by hover name so the log
            // lists people in the same order on every run.
            List<TownNpc> folk = UnityEngine.Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None)
                .Where(n => n.Location == 2).OrderBy(n => n.GetHoverName()).ToList();
            // This list is passed to every Alarm call below, and each call appends the ZDO of the
            // monster it spawns.
            List<ZDO> zdos = folk.Select(n => n.GetComponent<ZNetView>().GetZDO()).ToList();
            Plugin.Log.LogInfo($"townsfolk self-test hour {TownNpc.Hour()}: {folk.Count} people in Britain");

            // Start positions are keyed by the NPC object itself. The distance logged later is a
            // straight line from this point after ten seconds, so someone who walked away and came
            // back shows little movement.
            Dictionary<TownNpc, Vector3> start = folk.ToDictionary(f => f, f => f.transform.position);
            yield return new WaitForSeconds(10f);
            Plugin.Log.LogInfo("townsfolk self-test walk 10s: " + string.Join("; ",
                folk.Where(f => f != null).Take(14).Select(f =>
                {
                    // The offset from the settlement origin, so the logged y is the person's
                    // height relative to that origin.
                    Vector3 v = f.transform.position - castle.Origin;
                    Humanoid h = f.GetComponent<Humanoid>();
                    return $"{f.GetHoverName()} moved {Vector3.Distance(start[f], f.transform.position):0.0} m, y {v.y:0.0}, floor {f.Floor}, " +
                        $"hp {f.Health:0}/{f.MaxHealth:0}, wears {h.GetInventory().GetEquippedItems().Count}";
                })));

            // Hover shows the name and, while someone is near enough, a line of talk.
            Hoverable hoverable = folk.First(f => f != null).GetComponentInParent<Hoverable>();
            Plugin.Log.LogInfo($"townsfolk self-test hover: {hoverable.GetType().Name} says \"{hoverable.GetHoverText().Replace("\n", " | ")}\" ({hoverable.GetHoverName()})");

            // Fifteen seconds of walking, sampled ten times a second: a walker
            // barely moving counts as stalled, and teleports count how often
            // someone had to be moved across a gap.
            int samples = 0;
            // Stall and sample counts are walker-ticks, not people. For example, ten people
            // walking for the whole window give about 1500 samples, and each tick in which one of
            // them moves slower than 0.5 m/s adds one stall.
            int stalls = 0;
            // Teleports is a running static counter, so the log reports only the difference added
            // during this window.
            int teleports = TownNpc.Teleports;
            // Advances in steps of 0.1 up to 15, which is about 150 polls, each one after a 0.1 s
            // wait.
            for (float t = 0f; t < 15f; t += 0.1f)
            {
                yield return new WaitForSeconds(0.1f);
                foreach (TownNpc n in folk.Where(f => f != null && f.Walking))
                {
                    Vector3 v = n.GetComponent<Rigidbody>().linearVelocity;
                    // Vertical speed is zeroed so that climbing stairs or falling does not count
                    // as walking pace.
                    v.y = 0f;
                    samples++;
                    if (v.magnitude < 0.5f)
                    {
                        stalls++;
                    }
                }
            }
            Plugin.Log.LogInfo($"townsfolk self-test smooth: {stalls}/{samples} walking samples stalled, {TownNpc.Teleports - teleports} teleports in 15 s");

            // Someone with a shop should be standing at it and selling.
            Trader shop = folk.FirstOrDefault(f => f.GetHoverName() == "Armourer")?.ShopTrader();
            Plugin.Log.LogInfo("townsfolk self-test shop: " + (shop == null ? "none" : string.Join("; ", shop.m_items.Select(
                t => $"{t.m_prefab?.name} x{t.m_stack} {t.m_price} gp"))));

            // The guard alarm: a hostile thing beside someone should bring
            // the guards out and the thing should be killed.
            yield return Alarm(castle, folk, type: 32, seconds: 40, guardsDown: false, zdos: zdos);

            // Another kind of monster, followed for longer.
            yield return Alarm(castle, folk, type: 41, seconds: 60, guardsDown: false, zdos: zdos);

            // Every guard killed first: a hostile thing beside a villager.
            yield return Alarm(castle, folk, type: 32, seconds: 30, guardsDown: true, zdos: zdos);

            // Outside the walls: wild encounters on the road.
            System.Random rnd = new System.Random(5);
            // Places the point 70 m beyond the east edge of the town's square, treating Site.Half
            // as the half-width. Town uses the same value when it builds its square as Origin ±
            // Half.
            Vector3 outside = castle.Origin + new Vector3(castle.Site.Half + 70f, 0f, 0f);
            yield return Generate(outside);
            for (int n = 0; n < 6; n++)
            {
                // Encounter returns the name of what it placed, or null when nothing came of the
                // roll.
                string who = UltimaSpawner.Encounter(outside, "the self-test", rnd);
                Plugin.Log.LogInfo("townsfolk self-test encounter: " + (who ?? "none"));
            }
            // Lists up to six characters that carry WildEncounter anywhere in the world, not just
            // those from the rolls above.
            foreach (Character met in Character.GetAllCharacters().Where(
                c => c.GetComponent<WildEncounter>() != null).Take(6))
            {
                Plugin.Log.LogInfo($"townsfolk self-test encounter: {met.m_name} hp {met.GetHealth():0}/{met.GetMaxHealth():0} group {met.m_group} level {met.GetLevel()}");
            }

            // A troll placed by hand, not spawned as one of Ultima's creatures.
            GameObject rascalPrefab = ZNetScene.instance.GetPrefab("Troll");
            // Spawned 2 m above the outside point. Generate has already been run there, so the
            // zone exists.
            Character rascal = UnityEngine.Object.Instantiate(rascalPrefab,
                outside + Vector3.up * 2f, Quaternion.identity).GetComponent<Character>();
            rascal.SetLevel(2);
            // UltimaCreatures.Of returns null for a creature it has no stats for. The log then
            // reports "not Ultima" instead of a creature name.
            CreatureStats rascalStats = UltimaCreatures.Of(rascal);
            Plugin.Log.LogInfo($"townsfolk self-test plain troll: {(rascalStats == null ? "not Ultima" : Plugin.U5.Ovl.CreatureName(rascalStats.Type))} hp {rascal.GetHealth():0}/{rascal.GetMaxHealth():0} group {rascal.m_group}");

            // And the same alarm in town 20.
            Settlements.Built north = Settlements.Get(20);
            if (north != null)
            {
                yield return Generate(north.Origin);
                List<TownNpc> nfolk = UnityEngine.Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None)
                    .Where(n => n.Location == 20).ToList();
                yield return Alarm(north, nfolk, type: 32, seconds: 45, guardsDown: false, zdos: zdos);
            }
            // The crime checks run after the alarms in every case, including when town 20 is
            // skipped.
            yield return Crimes();
            Done();
        }

        private static void Done()
        {
            // Cleared first, so culling resumes even when the server keeps running afterwards.
            holding = false;
            Plugin.Log.LogInfo("townsfolk self-test done");
            // Run from the command line so a build can be checked without
            // keeping a world server running afterwards.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("U5_SELFTEST")))
            {
                return;
            }
            Plugin.Log.LogInfo("townsfolk self-test: shutting the server down");
            // Reached only when U5_SELFTEST is non-empty. The default run leaves the server up
            // after it logs "done".
            Application.Quit();
        }

        /// <summary>
        /// Calls ZoneSystem's private CreateLocalZones by name through Traverse, once per frame for
        /// up to 40 frames. From the fourth call on, the first false result stops the loop. For
        /// example, if calls 0 to 5 return true and call 6 returns false, the loop ends after call
        /// 6. The final three seconds give the new zones time to place their objects.
        /// </summary>
        private IEnumerator Generate(Vector3 at)
        {
            // Local zones only form around players; with none connected the test
            // makes its own.
            var zs = Traverse.Create(ZoneSystem.instance);
            for (int i = 0; i < 40; i++)
            {
                bool made = zs.Method("CreateLocalZones", new object[] { at }).GetValue<bool>();
                yield return null;
                if (!made && i > 2)
                {
                    break;
                }
            }
            yield return new WaitForSeconds(3f);
        }

        // Spawns one monster two or three tiles from the villager farthest from
        // any guard and follows it for `seconds`, logging what everyone is doing,
        // who is hurt or fallen, and where the fighters are.
        private IEnumerator Alarm(Settlements.Built b, List<TownNpc> folk, int type,
            int seconds, bool guardsDown, List<ZDO> zdos)
        {
            // The creature name is looked up once and reused in every line this alarm logs.
            string monster = Plugin.U5.Ovl.CreatureName(type);
            // Guards are taken from the list passed in, not found again. In the guardsDown run,
            // these are the ones killed.
            List<TownNpc> guards = folk.Where(f => f != null && f.IsGuard).ToList();
            // The villager on the ground floor farthest from the guards.
            TownNpc onlooker = folk.Where(f => f != null && !f.IsGuard && f.Floor == 0)
                .OrderByDescending(f => guards.Count == 0
                    ? 0f : guards.Min(g => Vector3.Distance(g.transform.position, f.transform.position)))
                .FirstOrDefault();
            // Null when no ground-floor non-guard is left. The alarm then only logs a warning.
            if (onlooker == null)
            {
                Plugin.Log.LogWarning($"townsfolk self-test alarm: no villager in {b.Location.Name}");
                yield break;
            }
            Vector3 v = onlooker.transform.position - b.Origin;
            // CellAt maps a local x,z offset to a tile index on a 32-wide grid. The column is
            // index % 32 and the row is index / 32, as the arithmetic below uses.
            int vc = b.Plan.CellAt(v.x, v.z);
            // Picks the lowest-numbered walkable ground-floor tile whose Chebyshev distance from
            // the villager's tile is 2 or 3. For example, with vc = 100 (column 4, row 3), tile 38
            // (column 6, row 1) has distance 2 and qualifies. If no tile qualifies, FirstOrDefault
            // gives 0, so tile 0 is used.
            int onTile = Enumerable.Range(0, 1024).Where(c =>
            {
                if (!b.Plan.Walk[0][c]) return false;
                int d = Mathf.Max(Mathf.Abs(c % 32 - vc % 32), Mathf.Abs(c / 32 - vc / 32));
                return d >= 2 && d <= 3;
            }).FirstOrDefault();
            // TilePos returns the tile's local coordinates on floor 0. Its height is discarded:
            // the monster is placed 0.2 m above the origin's height.
            var (hx, _, hz) = b.Plan.TilePos(0, onTile);
            Character cr = UltimaCreatures.Spawn(type, b.Origin + new Vector3(hx, 0.2f, hz));
            zdos.Add(cr.GetComponent<ZNetView>().GetZDO());

            // Each guard takes 100000 damage before the monster has a chance to act, so the town
            // must answer without them.
            if (guardsDown)
            {
                foreach (TownNpc g in guards)
                {
                    g.Hurt(100000f);
                }
            }
            // t0 anchors the time of death logged by the handler, which stays attached to this
            // creature.
            float t0 = Time.time;
            cr.m_onDeath += () =>
                Plugin.Log.LogInfo($"townsfolk self-test alarm: the {monster} died at {Time.time - t0:0.0}s");
            Plugin.Log.LogInfo($"townsfolk self-test alarm: a {monster} ({cr.GetMaxHealth():0} hp) beside {onlooker.GetHoverName()} in {b.Location.Name}");

            for (int i = 0; i < seconds; i++)
            {
                yield return new WaitForSeconds(1f);
                // Folk are looked up again each second so that arriving reinforcements are
                // counted. They are filtered by the town's location number, not by the list passed
                // in.
                List<TownNpc> now = UnityEngine.Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None)
                    .Where(f => f.Location == b.Location.Number).ToList();
                // Counts people per duty and keeps reinforcements in separate groups, giving for
                // example "Fight 3, Reinforcement Fight 2, None 10".
                string duties = string.Join(", ", now.GroupBy(f => f.IsReinforcement
                    ? "Reinforcement " + f.Duty : f.Duty.ToString())
                    .Select(g => $"{g.Key} {g.Count()}"));
                // Only living folk below full health are listed, each with their current health.
                string hurt = string.Join(" ", now.Where(f => !f.IsDead && f.Health < f.MaxHealth)
                    .Select(f => $"{f.GetHoverName()} {f.Health:0}"));
                // Reads MonsterAI's private m_targetCreature through Traverse. The cr != null test
                // uses Unity's null, so a destroyed monster gives no target.
                Character c = cr != null ? Traverse.Create(cr.GetComponent<MonsterAI>())
                    .Field("m_targetCreature").GetValue<Character>() : null;
                string dead = string.Join(", ", now.Where(f => f.IsDead).Select(f => f.GetHoverName()));
                if (cr != null)
                {
                    // The monster's place is logged as tile column and row plus height. Each
                    // fighter is logged with its tile, height, distance to the monster and current
                    // speed.
                    Vector3 cv = cr.transform.position - b.Origin;
                    int ct = b.Plan.CellAt(cv.x, cv.z);
                    Plugin.Log.LogInfo($"townsfolk self-test chase t={i + 1}s: {monster} at ({ct % 32},{ct / 32}) y {cv.y:0.0}; fighters " +
                        string.Join(" ", now.Where(f => f.Duty == Duty.Fight).Select(f =>
                        {
                            Vector3 wv = f.transform.position - b.Origin;
                            int wc = b.Plan.CellAt(wv.x, wv.z);
                            return $"({wc % 32},{wc / 32}) y {wv.y:0.0} {Vector3.Distance(f.transform.position, cr.transform.position):0.0}m v {f.GetComponent<Rigidbody>().linearVelocity.magnitude:0.0}";
                        })));
                }
                // Any() on these strings is true when they are not empty, so the hurt and fallen
                // parts appear only when there is something to list.
                Plugin.Log.LogInfo(
                    $"townsfolk self-test alarm t={i + 1}s: {string.Join(", ", duties)}; {monster} {(cr != null ? $"{cr.GetHealth():0} hp, after {(c != null ? c.m_name : "nobody")}" : "gone")}" +
                    (hurt.Any() ? $"; hurt: {hurt}" : "") + (dead.Any() ? $"; fallen: {string.Join(", ", dead)}" : ""));
                // The alarm ends early only when the monster is gone and every townsperson of the
                // place is back to Duty.None; otherwise it runs for the full number of seconds.
                if (cr == null && now.All(f => f.Duty == Duty.None))
                {
                    break;
                }
            }
        }

        // The castle: the ettin, the sphere stands, the shackles and the
        // ballistas, then a wanted body, a hostile one, and blows struck at a
        // villager and at a guard; last Yew's jail.
        private IEnumerator Crimes()
        {
            // Location 17 is the place the comments call the castle. Every position logged in this
            // routine is measured from its origin.
            Settlements.Built castle = Settlements.Get(17);
            if (castle == null)
            {
                Plugin.Log.LogWarning("townsfolk self-test crime: the castle is not built");
                yield break;
            }
            yield return Generate(castle.Origin);
            // A further three seconds on top of Generate's own wait.
            yield return new WaitForSeconds(3f);

            // The Ettin gets a second head and the red look; then he is killed
            // and his ragdoll checked for both.
            GameObject ettinPrefab = ZNetScene.instance.GetPrefab("Ettin");
            if (ettinPrefab == null)
            {
                Plugin.Log.LogWarning("townsfolk self-test ettin: no Ettin prefab");
            }
            else
            {
                // The Ettin is spawned 70 m to the south (−z) of the castle origin and 2 m up. The
                // ragdoll search later uses the same point.
                Character ettin = UnityEngine.Object.Instantiate(ettinPrefab, castle.Origin + new Vector3(0f, 2f, -70f), Quaternion.identity).GetComponent<Character>();
                yield return new WaitForSeconds(1f);
                // Reports each renderer's bounds centre in the Ettin's local space, so head and
                // body parts can be compared to each other.
                string Describe(Bounds bounds) => $"centre {ettin.transform.InverseTransformPoint(bounds.center)}, size {bounds.size}";
                CreatureStats stats = UltimaCreatures.Of(ettin);
                // The true argument includes inactive children, so a second head that is hidden is
                // still found.
                Transform head = ettin.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "u5_second_head");
                if (head != null)
                {
                    // Each renderer of the head beside the posed bounds of the
                    // body's skinned renderers, and the bones it hangs from.
                    var renderers = head.GetComponentsInChildren<Renderer>(true);
                    Plugin.Log.LogInfo($"townsfolk self-test ettin head: active {head.gameObject.activeInHierarchy}, {renderers.Length} renderers ({string.Join(", ", renderers.Select(r => $"{r.name} enabled {r.enabled} {r.GetType().Name} {Describe(r.bounds)}"))}); scale {head.lossyScale}");
                    foreach (SkinnedMeshRenderer r in ettin.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        Plugin.Log.LogInfo($"townsfolk self-test ettin body: {r.name} {Describe(r.bounds)}");
                    }
                    Transform neck = head.parent;
                    Plugin.Log.LogInfo("townsfolk self-test ettin bones: head " +
                        $"{ettin.transform.InverseTransformPoint(neck.position)}, neck " +
                        $"{(neck.parent != null ? ettin.transform.InverseTransformPoint(neck.parent.position).ToString() : "-")}");
                }
                Plugin.Log.LogInfo($"townsfolk self-test ettin: {ettin.m_name} ({(stats == null ? "not Ultima" : Plugin.U5.Ovl.CreatureName(stats.Type))}) hp {ettin.GetHealth():0}/{ettin.GetMaxHealth():0}, second head {ettin.GetComponentsInChildren<Transform>(true).Any(t => t.name == "u5_second_head")}, red look {ettin.GetComponent<Bretaheim.WorldGen.EttinLook>() != null}");
                // Health is set to zero, and then Character's private CheckDeath is called through
                // reflection; `?.` skips the call if the method is not found. The 1.5 s wait gives
                // the ragdoll time to appear.
                ettin.SetHealth(0f);
                ettin.GetType().GetMethod("CheckDeath", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(ettin, null);
                yield return new WaitForSeconds(1.5f);
                // Ragdolls are matched by distance: anything within 15 m of the spawn point counts
                // as the Ettin's.
                List<Ragdoll> parts = UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None)
                    .Where(r => Vector3.Distance(r.transform.position, castle.Origin + new Vector3(0f, 2f, -70f)) < 15f).ToList();
                Plugin.Log.LogInfo("townsfolk self-test ettin: fallen, ragdolls " + string.Join(", ", parts.Select(r =>
                    $"{r.name} (second head {r.GetComponentsInChildren<Transform>(true).Any(t => t.name == "u5_second_head")}, red look {r.GetComponent<Bretaheim.WorldGen.EttinLook>() != null})")));
                // Unity's null check is true if the death has already destroyed the Ettin, so it
                // is destroyed here only if it still exists.
                if (ettin != null)
                {
                    ZNetScene.instance.Destroy(ettin.gameObject);
                }
            }

            // The stands at the castle: what each holds and shows, and whether
            // it sits on a round table.
            foreach (ItemStand stand in UnityEngine.Object.FindObjectsByType<ItemStand>(FindObjectsSortMode.None)
                .Where(t => Vector3.Distance(t.transform.position, castle.Origin) < 60f))
            {
                // Reads ItemStand's private m_visualItem through Traverse. When it is null, the
                // log shows "nothing".
                GameObject shown = Traverse.Create(stand).Field("m_visualItem").GetValue<GameObject>();
                // Casts 1 m straight down from 0.3 m above the stand. Any hit whose parent Piece
                // has a name starting "piece_table_round" counts; a hit with no Piece falls to `??
                // false`.
                bool onRoundTable = Physics.RaycastAll(stand.transform.position + Vector3.up * 0.3f, Vector3.down, 1f)
                    .Any(h => h.collider.GetComponentInParent<Piece>()?.name.StartsWith("piece_table_round") ?? false);
                Plugin.Log.LogInfo($"townsfolk self-test sphere: stand {stand.name} at {stand.transform.position - castle.Origin} holds {Name(stand.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_item))} (shown {(shown != null ? shown.name : "nothing")}), on a round table {onRoundTable}, removable {stand.m_canBeRemoved}");
            }

            // The shackles the man hangs by are Valheim's hung chain.
            List<ZNetView> chains = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Where(v => v.name.StartsWith("dvergrprops_hooknchain") &&
                    Vector3.Distance(v.transform.position, castle.Origin) < 60f).ToList();
            Plugin.Log.LogInfo($"townsfolk self-test shackles: {chains.Count} hanging chains at the castle" +
                string.Join("", chains.Take(3).Select(v =>
                    $"; at {v.transform.position - castle.Origin} scale {v.transform.localScale.y:0.0}, {string.Join(",", v.GetComponents<Component>().Select(c => c.GetType().Name))}")));

            // Where each explosive bolt lands.
            MethodInfo boltHit = AccessTools.Method(typeof(Projectile), "OnHit");
            new Harmony("u5.selftest.bolts").Patch(boltHit,
                prefix: new HarmonyMethod(typeof(TownsfolkSelfTest), nameof(BoltHit)));

            // Every ballista the castle has; the one farthest south faces an orc.
            List<TownBallista> guns = UnityEngine.Object.FindObjectsByType<TownBallista>(FindObjectsSortMode.None)
                .Where(b => Vector3.Distance(b.transform.position, castle.Origin) < 60f).ToList();
            Plugin.Log.LogInfo($"townsfolk self-test ballista: {guns.Count} ballistas at the castle");
            // The smallest z offset is the southernmost ballista, which is the one tested. If no
            // ballista was found, the whole orc test is skipped.
            TownBallista gate = guns.OrderBy(b => b.transform.position.z - castle.Origin.z).FirstOrDefault();
            if (gate != null)
            {
                // The orc stands 22 m in front of the ballista.
                Vector3 run = gate.transform.position + gate.transform.forward * 22f;
                run.y = ZoneSystem.instance.GetGroundHeight(run) + 0.2f;
                Character orc = UltimaCreatures.Spawn(32, run);
                float t0 = Time.time;
                // The death handler sets dead through the closure, which ends the polling loop
                // below early.
                bool dead = false;
                orc.m_onDeath += () =>
                {
                    dead = true;
                    Plugin.Log.LogInfo($"townsfolk self-test ballista: the orc died at {Time.time - t0:0.0}s");
                };
                Plugin.Log.LogInfo($"townsfolk self-test ballista: an orc ({orc.GetMaxHealth():0} hp) {Vector3.Distance(run, gate.transform.position):0} m before the ballista at {gate.transform.position - castle.Origin}, facing {gate.transform.forward}");
                // Runs for at most 30 s, with one report per second. Only ballistas whose private
                // target field is set are described, through their Turret's private target, aim
                // difference and cooldown and the Manned property.
                for (int i = 0; i < 30 && !dead; i++)
                {
                    yield return new WaitForSeconds(1f);
                    List<TownNpc> crew = UnityEngine.Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None)
                        .Where(n => n.Duty == Duty.Operate).ToList();
                    foreach (TownBallista aiming in guns.Where(x => Traverse.Create(x).Field("target").GetValue<Character>() != null))
                    {
                        Traverse turret = Traverse.Create(aiming.GetComponent<Turret>());
                        Plugin.Log.LogInfo($"townsfolk self-test ballista at {aiming.transform.position - castle.Origin}: turret target {turret.Field("m_target").GetValue<Character>()?.m_name ?? "none"}, aim {turret.Field("m_aimDiffToTarget").GetValue<float>():0.00}, cooling {aiming.GetComponent<Turret>().IsCoolingDown()}, manned {Traverse.Create(aiming).Property("Manned").GetValue<bool>()}");
                    }
                    Plugin.Log.LogInfo($"townsfolk self-test ballista t={i + 1}s: crew {crew.Count}" +
                        string.Join("", crew.Select(c => $" ({Vector3.Distance(c.transform.position, gate.transform.position):0.0} m from it)")) +
                        $"; orc {(orc != null ? $"{orc.GetHealth():0} hp at {Vector3.Distance(orc.transform.position, gate.transform.position):0} m" : "gone")}");
                }
                // Twenty more seconds, so the log can show whether the crew leave their posts
                // after the fight.
                for (int i = 0; i < 20; i++)
                {
                    yield return new WaitForSeconds(1f);
                }
                Plugin.Log.LogInfo($"townsfolk self-test ballista: crew after the fight {UnityEngine.Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None).Count(n => n.Duty == Duty.Operate)}");
            }

            // Places a player body 6 m south of the origin and 0.3 m up. Disabling the Player
            // behaviour stops Unity from calling its per-frame methods, so the body just stands
            // there.
            Player striker = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"),
                castle.Origin + new Vector3(0f, 0.3f, -6f), Quaternion.identity).GetComponent<Player>();
            ((Behaviour)striker).enabled = false;
            ZDO strikerZdo = striker.GetComponent<ZNetView>().GetZDO();
            // The value matches the castle's location number, 17. Crime.WantedBy reports on it
            // below.
            strikerZdo.Set("u5_wanted", 17);

            yield return new WaitForSeconds(1f);
            List<TownNpc> folk = UnityEngine.Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None)
                .Where(n => n.Location == 17).ToList();
            // Snapshot before any reaction, giving the town's folk count with how many are owned,
            // how many are guards and all their duties.
            Plugin.Log.LogInfo($"townsfolk self-test arrest: wanted {Crime.WantedBy(striker)}, players {Player.GetAllPlayers().Count}, castle folk {folk.Count} (owned {folk.Count(n => n.IsOwned)}, guards {folk.Count(n => n.IsGuard)}, duties {string.Join(",", folk.Select(n => n.Duty))}), body at {striker.transform.position - castle.Origin}");

            for (int i = 0; i < 25; i++)
            {
                yield return new WaitForSeconds(1f);
                List<TownNpc> coming = UnityEngine.Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None)
                    .Where(n => n.Duty == Duty.Arrest).ToList();
                Plugin.Log.LogInfo($"townsfolk self-test arrest t={i + 1}s: {coming.Count} guards coming, nearest {(coming.Count > 0 ? coming.Min(f => Vector3.Distance(f.transform.position, striker.transform.position)) : -1f):0.0} m");
                // Stops at the first second in which an arresting guard is within 2.5 m of the
                // body; otherwise it runs for the full 25 s.
                if (coming.Any(f => Vector3.Distance(f.transform.position, ((Component)striker).transform.position) <= 2.5f))
                {
                    Plugin.Log.LogInfo($"townsfolk self-test arrest: a guard reached them at {i + 1}s");
                    break;
                }
            }
            // Newlines are flattened so the challenge text stays on one log line.
            Plugin.Log.LogInfo("townsfolk self-test arrest: challenge \"" + Crime.Challenge.Replace("\n", " ") + "\"");

            // Declared hostile instead: the guards should fight.
            strikerZdo.Set("u5_wanted", 0);
            strikerZdo.Set("u5_hostile", 17);
            // Baseline for the guards' first blow. Any drop below it ends the loop.
            float health = striker.GetHealth();
            // Takes the first guard of location 17 that is not a reinforcement, to check that
            // BaseAI counts them as enemies in both directions.
            Character guard = ((Component)UnityEngine.Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None)
                .First(n => n.IsGuard && n.Location == 17 && !n.IsReinforcement)).GetComponent<Character>();
            Plugin.Log.LogInfo($"townsfolk self-test rogue: hostile {Crime.HostileTo(striker)}, a guard and they are enemies: {BaseAI.IsEnemy(guard, striker)} / {BaseAI.IsEnemy(striker, guard)}");
            for (int i = 0; i < 20; i++)
            {
                yield return new WaitForSeconds(1f);
                int fighting = UnityEngine.Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None)
                    .Count(n => n.Duty == Duty.Fight);
                Plugin.Log.LogInfo($"townsfolk self-test rogue t={i + 1}s: {fighting} guards fighting, health {striker.GetHealth():0}/{health:0}");
                if (striker.GetHealth() < health)
                {
                    Plugin.Log.LogInfo($"townsfolk self-test rogue: a guard's blow landed at {i + 1}s");
                    break;
                }
            }

            // And one standing upstairs, above the guards who are fighting.
            striker.SetMaxHealth(1e6f);
            striker.SetHealth(1e6f);
            SettlementPlan plan = castle.Plan;
            // Floor 1 may have no walk map. Upstairs then stays −1 and this part is skipped.
            bool[] walk1 = plan.Walk.TryGetValue(1, out bool[] w) ? w : null;
            // The tile under the body's starting point, 6 m south of the origin, where the paths
            // below start.
            int yard = plan.CellAt(0f, -6f);
            // A candidate tile must be walkable on floor 1 and on floor 0, and reachable by
            // TownPath from the yard on floor 0. The candidate closest to the starting point wins:
            // adding 6 to tz measures from z = −6. For example, a tile at (2, −6) scores 2.
            // DefaultIfEmpty gives −1 when nothing qualifies.
            int upstairs = walk1 == null ? -1
                : Enumerable.Range(0, walk1.Length).Where(c => walk1[c] && plan.Walk[0][c] &&
                    TownPath.Find(plan, 0, yard, 1, c) != null)
                    .OrderBy(c => { var (tx, _, tz) = plan.TilePos(1, c); return new Vector2(tx, tz + 6f).magnitude; })
                    .DefaultIfEmpty(-1).First();
            if (upstairs >= 0)
            {
                var (ux, uy, uz) = plan.TilePos(1, upstairs);
                // Both the transform and the Rigidbody are set, so the next physics step does not
                // move the body back.
                striker.transform.position = castle.Origin + new Vector3(ux, uy + 0.3f, uz);
                striker.GetComponent<Rigidbody>().position = striker.transform.position;
                float healthUp = striker.GetHealth();
                Plugin.Log.LogInfo($"townsfolk self-test rogue upstairs: on floor 1 at tile ({upstairs % 32},{upstairs / 32}), {striker.transform.position - castle.Origin}");
                for (int i = 0; i < 45; i++)
                {
                    yield return new WaitForSeconds(1f);
                    IEnumerable<TownNpc> fighters = UnityEngine.Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None)
                        .Where(n => n.Duty == Duty.Fight);
                    TownNpc nearest = fighters.OrderBy(f => Vector3.Distance(f.transform.position, striker.transform.position)).FirstOrDefault();
                    Vector3 gap = nearest != null ? nearest.transform.position - striker.transform.position : Vector3.zero;
                    // Logs every third second (t = 3, 6, 9 …), and also in the second a blow
                    // lands.
                    if (i % 3 == 2 || striker.GetHealth() < healthUp)
                    {
                        Plugin.Log.LogInfo($"townsfolk self-test rogue upstairs t={i + 1}s: nearest fighting guard {(nearest != null ? $"floor {nearest.Floor}, {new Vector2(gap.x, gap.z).magnitude:0.0} m across, {gap.y:0.0} m up" : "none")}; health {striker.GetHealth():0}");
                    }
                    if (striker.GetHealth() < healthUp)
                    {
                        Plugin.Log.LogInfo($"townsfolk self-test rogue upstairs: a blow landed at {i + 1}s from {gap.y:0.0} m up");
                        break;
                    }
                }
            }
            // The hostile mark is cleared before the body is destroyed.
            strikerZdo.Set("u5_hostile", 0);
            ZNetScene.instance.Destroy(striker.gameObject);

            // Striking a villager, then a guard: either should make the striker wanted.
            foreach (bool guardFirst in new[] { false, true })
            {
                Player who = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"),
                    castle.Origin + new Vector3(0f, 0.3f, -6f), Quaternion.identity).GetComponent<Player>();
                ((Behaviour)who).enabled = false;
                yield return new WaitForSeconds(0.5f);
                // The nearest one on the ground floor.
                TownNpc target = UnityEngine.Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None)
                    .Where(n => n.Location == 17 && !n.IsDead && !n.IsReinforcement &&
                        n.IsGuard == guardFirst && n.Floor == 0)
                    .OrderBy(n => Vector3.Distance(n.transform.position, who.transform.position)).FirstOrDefault();
                if (target == null)
                {
                    Plugin.Log.LogWarning($"townsfolk self-test assault: no {(guardFirst ? "guard" : "villager")} to strike");
                    ZNetScene.instance.Destroy(who.gameObject);
                    continue;
                }
                Character struck = target.GetComponent<Character>();
                float before = struck.GetHealth();
                // Deals 20 blunt damage at the target's centre point, with the body set as the
                // attacker.
                HitData blow = new HitData { m_damage = new HitData.DamageTypes { m_blunt = 20f }, m_point = struck.GetCenterPoint(), m_dir = Vector3.forward };
                blow.SetAttacker(who);
                // Player.m_localPlayer points at the striker only for the Damage call. The finally
                // block clears it even if Damage throws.
                Player.m_localPlayer = who;
                try { struck.Damage(blow); } finally { Player.m_localPlayer = null; }
                // Three seconds for the town to react before wanted status and arrest duties are
                // counted.
                yield return new WaitForSeconds(3f);
                int being = UnityEngine.Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None)
                    .Count(n => n.Location == 17 && n.Duty == Duty.Arrest);
                Plugin.Log.LogInfo($"townsfolk self-test assault: {(guardFirst ? "guard" : "villager")} {target.GetHoverName()} struck (health {before:0} -> {struck.GetHealth():0}): wanted {Crime.WantedBy(who)}, their duty {target.Duty}, {being} guards coming to arrest");
                // The wanted mark is cleared so the guard round starts from a clean state. The
                // body is then destroyed after two more seconds.
                who.GetComponent<ZNetView>().GetZDO().Set("u5_wanted", 0);
                yield return new WaitForSeconds(2f);
                ZNetScene.instance.Destroy(who.gameObject);
            }

            // Yew's jail: its cell, then the rest in Jail.
            Settlements.Built yew = Settlements.Get(4);
            if (yew == null)
            {
                Plugin.Log.LogWarning("townsfolk self-test jail: Yew is not built");
                yield break;
            }
            yield return Generate(yew.Origin);
            // Tile 153 is row 4, column 25 (4 × 32 + 25), the tile Jail's log calls (25,4).
            var (cellX, cellY, cellZ) = yew.Plan.TilePos(0, 153);
            Vector3 cell = yew.Origin + new Vector3(cellX, cellY, cellZ);
            // Casts down from 1.5 m above the tile for up to 5 m. The floor's height is logged
            // relative to the tile.
            bool floored = Physics.Raycast(cell + Vector3.up * 1.5f, Vector3.down, out RaycastHit floorHit, 5f);
            // Four rays 1.2 m up, each reaching up to 6 m. Select is lazy, so the rays are cast
            // when the log line joins them.
            IEnumerable<string> walls = new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right }
                .Select(d => Physics.Raycast(cell + Vector3.up * 1.2f, d, out RaycastHit wallHit, 6f)
                    ? $"{wallHit.distance:0.0}m {wallHit.collider.name}" : "open");
            Plugin.Log.LogInfo($"townsfolk self-test jail: Yew's cell at {cell} ({yew.Location.Name}, {UnityEngine.Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None).Count(n => n.Location == 4)} townsfolk); floor {(floored ? $"{floorHit.collider.name} at {floorHit.point.y - cell.y:0.00}" : "none")}; walls N S W E: {string.Join(", ", walls)}");
            yield return Jail(yew, cell);
        }

        /// <summary>
        /// Distance on the ground plane only, ignoring height.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));

        // Yew's jail: who is in the cells, a prisoner told to leave, the cell
        // door, the secret wall, the grate and its ladders, and the torture table.
        private IEnumerator Jail(Settlements.Built yew, Vector3 cell)
        {
            SettlementPlan plan = yew.Plan;
            yield return new WaitForSeconds(2f);

            // Floor 0's cell flags, one per tile of the 1024-tile grid.
            bool[] cells = plan.Cells[0];
            Plugin.Log.LogInfo($"townsfolk self-test jail: cells {cells.Count(c => c)} tiles");
            foreach (TownNpc person in UnityEngine.Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None)
                .Where(n => n.Location == 4))
            {
                Vector3 offset = person.transform.position - yew.Origin;
                // The inverse of the tile layout: gx = round((x + 31) / 2) and gz = round((31 − z)
                // / 2). For example, offset (9, 0, 23) gives gx 20 and gz 4, index 4 × 32 + 20 =
                // 148. Rows therefore grow toward −z.
                int gx = Mathf.RoundToInt((offset.x + 31f) / 2f);
                int gz = Mathf.RoundToInt((31f - offset.z) / 2f);
                // Indices are bounds-checked before cells is read. Anyone more than 1 m below the
                // origin does not count as in a cell.
                bool inCell = gx >= 0 && gz >= 0 && gx < 32 && gz < 32 && cells[gz * 32 + gx] && offset.y > -1f;
                // People who are not in a cell but are marked as prisoners are logged too.
                if (inCell || person.IsPrisoner)
                {
                    string wears = string.Join(",",
                        person.GetComponent<Humanoid>().GetInventory().GetEquippedItems().Select(i => i.m_dropPrefab?.name));
                    Plugin.Log.LogInfo($"townsfolk self-test jail: {person.GetHoverName()} at tile ({gx},{gz}) in a cell {inCell}, prisoner {person.IsPrisoner}, guard {person.IsGuard}, wearing {wears}");
                }
            }

            // yewat takes a floor, a column and a row, and returns the world position of that
            // tile. For example, yewat(0, 25, 6) is tile 6 × 32 + 25 = 217 on floor 0.
            Vector3 yewat(int z, int x, int y) { var (px, py, pz) = plan.TilePos(z, y * 32 + x); return yew.Origin + new Vector3(px, py, pz); }

            // The prisoner is found by location, prisoner flag and exact hover name.
            TownNpc jerone = UnityEngine.Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None)
                .FirstOrDefault(n => n.Location == 4 && n.IsPrisoner && n.GetHoverName() == "Jerone");
            if (jerone != null)
            {
                // Tile 281 is column 25, row 8. After 12 s the prisoner's tile is worked out with
                // the same formula as above.
                jerone.RunTo(0, 281); // the hall, outside the cell
                yield return new WaitForSeconds(12f);
                Vector3 rv = jerone.transform.position - yew.Origin;
                int rx = Mathf.RoundToInt((rv.x + 31f) / 2f);
                int rz = Mathf.RoundToInt((31f - rv.z) / 2f);
                // Takes the door nearest tile (25,6) to be the cell door.
                Door celldoor = UnityEngine.Object.FindObjectsByType<Door>(FindObjectsSortMode.None)
                    .OrderBy(d => Vector3.Distance(d.transform.position, yewat(0, 25, 6))).First();
                Plugin.Log.LogInfo($"townsfolk self-test jail: Jerone told to run to the hall (a prisoner: refused) is at tile ({rx},{rz}), in his cell {cells[rz * 32 + rx]}, the cell door state {celldoor.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state)}");
                // Tile 153 is (25,4), the cell tile from Crimes. After six seconds the log gives
                // his offset from it.
                jerone.RunTo(0, 153); // across his cell
                yield return new WaitForSeconds(6f);
                Plugin.Log.LogInfo($"townsfolk self-test jail: Jerone sent across his cell to (25,4): at {jerone.transform.position - yewat(0, 25, 4)} from it");
            }

            List<TownNpc> prisoners = UnityEngine.Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None)
                .Where(n => n.Location == 4 && n.IsPrisoner).ToList();
            // Each prisoner is sampled once a second for 90 s. A sample counts as outside when its
            // tile is off the grid or not a cell tile.
            int samples = 0;
            int outside = 0;
            for (int second = 0; second < 90; second++)
            {
                yield return new WaitForSeconds(1f);
                foreach (TownNpc prisoner in prisoners)
                {
                    Vector3 offset = prisoner.transform.position - yew.Origin;
                    int gx = Mathf.RoundToInt((offset.x + 31f) / 2f);
                    int gz = Mathf.RoundToInt((31f - offset.z) / 2f);
                    samples++;
                    if (gx < 0 || gz < 0 || gx >= 32 || gz >= 32 || !cells[gz * 32 + gx])
                    {
                        outside++;
                        Plugin.Log.LogInfo($"townsfolk self-test jail: {prisoner.GetHoverName()} out of the cells at ({gx},{gz})");
                    }
                }
            }
            Plugin.Log.LogInfo($"townsfolk self-test jail: prisoners outside their cells {outside}/{samples} samples over 90 s");

            // Everything standing on the guillotine's square, and how much space it takes.
            Vector3 strip = yewat(0, 18, 12);
            foreach (ZNetView piece in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Where(v => Vector3.Distance(v.transform.position, strip) < 2.2f && v.transform.position.y < strip.y + 4.5f && v.transform.position.y > strip.y - 0.5f))
            {
                ItemStand st = piece.GetComponent<ItemStand>();
                // For item stands, the bounds come from the attached item's object. For anything
                // else, they come from the whole piece. Null means no enabled renderer, logged as
                // "nothing shown".
                Bounds? o = st != null ? DrawnBounds(st.m_attachOther.gameObject) : DrawnBounds(piece.gameObject);
                Plugin.Log.LogInfo($"townsfolk self-test guillotine: {piece.name}" + (st != null ? $" holding {Name(piece.GetZDO().GetInt(ZDOVars.s_item))}" : "") + ": " + (o.HasValue
                    ? $"y {o.Value.min.y - strip.y:0.00}..{o.Value.max.y - strip.y:0.00}, x {o.Value.min.x - strip.x:0.00}..{o.Value.max.x - strip.x:0.00}, z {o.Value.min.z - strip.z:0.00}..{o.Value.max.z - strip.z:0.00}"
                    : "nothing shown"));
            }

            // The hair and beard items the game has, by number.
            List<string> hairs = new List<string>();
            // Probes Hair0 to Hair40 and Beard0 to Beard40, and lists those ObjectDB knows with
            // their shared item names.
            foreach (string pre in new[] { "Hair", "Beard" })
            {
                for (int n = 0; n <= 40; n++)
                {
                    ItemDrop d = ObjectDB.instance.GetItemPrefab(pre + n)?.GetComponent<ItemDrop>();
                    if (d != null)
                    {
                        hairs.Add($"{pre}{n}={d.m_itemData.m_shared.m_name}");
                    }
                }
            }
            Plugin.Log.LogInfo("townsfolk self-test looks: " + string.Join(" ", hairs));

            // Takes the schedule of the NPC at index 13 in Yew's list. Its first three places are
            // printed as (x,y,z), with "seat" when plan.Seats has the key (z as floor, y × 32 +
            // x).
            NpcSchedule ls = Plugin.U5.NpcsOf(yew.Location)[13].Schedule;
            Plugin.Log.LogInfo($"townsfolk self-test jail: Landon's places {string.Join(" ", Enumerable.Range(0, 3).Select(i => $"({ls.X[i]},{ls.Y[i]},{ls.Z[i]}){(plan.Seats.ContainsKey(((int)ls.Z[i], ls.Y[i] * 32 + ls.X[i])) ? " seat" : "")}"))}, walkable {plan.Walk.TryGetValue(-1, out bool[] c2) && c2[54]}");

            // The cell door, tried by a player standing in the cell.
            Vector3 doorAt = yewat(0, 25, 6);
            Door celld = UnityEngine.Object.FindObjectsByType<Door>(FindObjectsSortMode.None)
                .OrderBy(d => Vector3.Distance(d.transform.position, doorAt)).FirstOrDefault();
            Player locked = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), cell + Vector3.up * 0.3f, Quaternion.identity).GetComponent<Player>();
            ((Behaviour)locked).enabled = false;
            if (celld != null)
            {
                ZDO zdo = celld.GetComponent<ZNetView>().GetZDO();
                // Interact is called as that body. A second later, the log compares the door's ZDO
                // lock string, its state and its hover text with TownDoors.LockedText("key").
                celld.Interact(locked, false, false);
                yield return new WaitForSeconds(1f);
                Plugin.Log.LogInfo($"townsfolk self-test jail: cell door {Vector3.Distance(celld.transform.position, doorAt):0.0} m from (25,6), lock \"{zdo.GetString("u5_lock")}\", state after a player's try {zdo.GetInt(ZDOVars.s_state)}, hover \"{celld.GetHoverText().Replace("\n", " ")}\" (\"{TownDoors.LockedText("key")}\")");
            }
            // The pieces that make up the cell door, and whether their colliders are on.
            List<ZNetView> doors = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Where(v => Vector3.Distance(v.transform.position, yewat(0, 25, 6)) < 2.6f &&
                    (v.name.StartsWith("wood_door") || v.name.StartsWith("iron_floor"))).ToList();
            Plugin.Log.LogInfo("townsfolk self-test jail: cell door pieces " + string.Join(", ", doors.Select(v =>
                $"{v.name} at {(v.transform.position - yewat(0, 25, 6)).y:0.0} m, colliders on {v.GetComponentsInChildren<Collider>(true).Count(c => c.enabled)}")));
            // Looking from the hall at the nearest prisoner's head: what is in the way.
            Vector3 eyeAt = yewat(0, 25, 8) + Vector3.up * 2.4f;
            TownNpc watcher = UnityEngine.Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None)
                .Where(n => n.IsPrisoner && n.Location == 4)
                .OrderBy(n => Vector3.Distance(n.transform.position, doorAt)).FirstOrDefault();
            if (watcher != null)
            {
                Vector3 head = watcher.GetComponent<Character>().GetEyePoint();
                int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_noenv", "vehicle");
                var hits = Physics.RaycastAll(eyeAt, head - eyeAt, Vector3.Distance(eyeAt, head) + 0.3f, mask)
                    .OrderBy(h => h.distance).ToList();
                Plugin.Log.LogInfo($"townsfolk self-test jail: looking from the hall (camera 2.4 m up) at {watcher.GetHoverName()}'s head {Vector3.Distance(eyeAt, head):0.0} m away, first hit {(hits.Count > 0 ? hits[0].collider.transform.root.name : "nothing")}");
            }

            // The secret wall: its bricks, the hidden door behind them, and what
            // revealing it takes away.
            Vector3 wallAt = yewat(0, 25, 2);
            // Bricks within 3 m of (25,2) with a non-zero u5_secret. Under lifted comparison, a
            // missing view or ZDO gives null, and null != 0 is true, so such bricks are counted as
            // well.
            List<WearNTear> bricks = UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None)
                .Where(w => Vector3.Distance(w.transform.position, wallAt) < 3f &&
                    w.GetComponent<ZNetView>()?.GetZDO()?.GetInt("u5_secret") != 0).ToList();
            List<HiddenDoor> hidden = UnityEngine.Object.FindObjectsByType<HiddenDoor>(FindObjectsSortMode.None)
                .Where(h => Vector3.Distance(h.transform.position, wallAt) < 3f).ToList();
            Plugin.Log.LogInfo($"townsfolk self-test jail: secret wall at (25,2): {bricks.Count} bricks ({bricks.Count(w => w.GetComponent<U5Look>() != null)} rune-marked), {hidden.Count} hidden door(s), the door's collider on {hidden.Select(h => h.GetComponentsInChildren<Collider>(true).Count(c => c.enabled)).FirstOrDefault()}");
            if (bricks.Count > 0)
            {
                GameObject secretDoor = hidden.FirstOrDefault()?.gameObject;
                // Reveal gets the first brick's position and secret value, and returns how many
                // bricks it removed.
                int taken = TownDoors.Reveal(bricks[0].transform.position, bricks[0].GetComponent<ZNetView>().GetZDO().GetInt("u5_secret"));
                yield return new WaitForSeconds(1f);
                int left = UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None)
                    .Count(w => Vector3.Distance(w.transform.position, wallAt) < 3f &&
                        w.GetComponent<ZNetView>()?.GetZDO()?.GetInt("u5_secret") != 0);
                // The door counts as shown once its HiddenDoor component is gone and at least one
                // of its renderers is enabled.
                bool doorShown = secretDoor != null && secretDoor.GetComponent<HiddenDoor>() == null &&
                    secretDoor.GetComponentsInChildren<Renderer>(true).Any(r => r.enabled);
                // True when a 4 m ray forward (+z) from 0.8 m above (25,3) hits nothing on these
                // layers. It is also true whenever a hidden door was found before the reveal.
                bool through = !Physics.Raycast(yewat(0, 25, 3) + Vector3.up * 0.8f, Vector3.forward, 4f,
                    LayerMask.GetMask("Default", "static_solid", "piece", "terrain")) || secretDoor != null;
                Plugin.Log.LogInfo($"townsfolk self-test jail: the blow took {taken} bricks away; {left} left; the door shown {doorShown}; a way through at 1.5 m: {through}");
            }
            ZNetScene.instance.Destroy(locked.gameObject);

            // Where someone falling at these tiles lands, the grates and the ladders back up.
            int prisonMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            // From 2 m above each tile, a ray reaches 12 m down. The landing height is logged
            // relative to Yew's origin.
            foreach ((int fx, int fz) in new[] { (25, 8), (20, 1), (24, 8) })
            {
                bool hit = Physics.Raycast(yewat(0, fx, fz) + Vector3.up * 2f, Vector3.down, out RaycastHit fh, 12f, prisonMask);
                Plugin.Log.LogInfo($"townsfolk self-test jail: falling at ({fx},{fz}) lands on {(hit ? $"{fh.collider.name} {fh.point.y - yew.Origin.y:0.0} m" : "nothing")}");
            }
            // Grates are climb points within 50 m whose names start with "iron_floor", each with
            // its verb and target, relative to the origin.
            foreach (ClimbPoint g in UnityEngine.Object.FindObjectsByType<ClimbPoint>(FindObjectsSortMode.None)
                .Where(points => Vector3.Distance(points.transform.position, yew.Origin) < 50f && points.name.StartsWith("iron_floor")))
            {
                Plugin.Log.LogInfo($"townsfolk self-test jail: grate at {g.transform.position - yew.Origin} ({g.Verb}) to {g.Target - yew.Origin}");
            }
            // Every hit along 8 m straight down from 1 m above tile (25,9), nearest first. Ladders
            // back up are climb points within 2.5 m on the ground plane whose verb is "Climb up".
            Vector3 grate = yewat(0, 25, 9);
            var down = Physics.RaycastAll(grate + Vector3.up, Vector3.down, 8f, prisonMask)
                .OrderBy(h => h.distance).Select(h => $"{h.collider.transform.root.name} {h.point.y - yew.Origin.y:0.0}").ToList();
            Plugin.Log.LogInfo($"townsfolk self-test jail: down through the grate (25,9): {string.Join(", ", down)}; ladders back up {UnityEngine.Object.FindObjectsByType<ClimbPoint>(FindObjectsSortMode.None).Count(g => Flat(g.transform.position, grate) < 2.5f && g.Verb == "Climb up")} pieces");

            // The baked ladders in Yew: their colliders against what is drawn.
            var ladders = UnityEngine.Object.FindObjectsByType<U5Ladder>(FindObjectsSortMode.None)
                .Where(l => Vector3.Distance(l.transform.position, yew.Origin) < 50f).ToList();
            foreach (U5Ladder ladder in ladders)
            {
                // Both Aggregate calls merge every child's bounds into one box, so each ladder's
                // solid and drawn height ranges can be compared.
                Bounds solid = ladder.GetComponentsInChildren<Collider>().Select(x => x.bounds)
                    .Aggregate((a, b) => { a.Encapsulate(b); return a; });
                Bounds drawn = ladder.GetComponentsInChildren<Renderer>().Select(x => x.bounds)
                    .Aggregate((a, b) => { a.Encapsulate(b); return a; });
                float cy0 = solid.min.y - yew.Origin.y;
                float cy1 = solid.max.y - yew.Origin.y;
                Plugin.Log.LogInfo($"townsfolk self-test jail: ladder {Utils.GetPrefabName(ladder.gameObject)} at {ladder.transform.position - yew.Origin}: colliders {cy0:0.00}..{cy1:0.00}, drawn {drawn.min.y - yew.Origin.y:0.00}..{drawn.max.y - yew.Origin.y:0.00}");
            }
            // The layer is read from the first ladder's first collider, or "-" when Yew has no
            // ladders.
            Plugin.Log.LogInfo($"townsfolk self-test jail: {ladders.Count} baked ladders in Yew, {ladders.Count(l => l.GetComponent<ClimbPoint>() != null)} climbable, {ladders.Sum(l => l.GetComponentsInChildren<Collider>().Length)} colliders, layer {(ladders.Count > 0 ? LayerMask.LayerToName(ladders[0].GetComponentInChildren<Collider>().gameObject.layer) : "-")}");

            // What lies on the two torture tables, measured from the table top.
            foreach (Vector3 tableAt in new[] { yewat(0, 21, 8), yewat(0, 29, 8) })
            {
                foreach (ItemStand st in UnityEngine.Object.FindObjectsByType<ItemStand>(FindObjectsSortMode.None)
                    .Where(t => Vector3.Distance(t.transform.position, tableAt) < 2f))
                {
                    List<Renderer> shownParts = st.m_attachOther.GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToList();
                    // Merges the enabled renderers of the attached item. With none, default Bounds
                    // gives zero sizes and heights.
                    Bounds lies = shownParts.Count > 0 ? shownParts.Select(r => r.bounds).Aggregate((a, c) => { a.Encapsulate(c); return a; }) : default;
                    // The disc counts as shown when any enabled renderer of the stand lies outside
                    // the attached item's hierarchy.
                    Plugin.Log.LogInfo($"townsfolk self-test torture: ({tableAt.x - yew.Origin.x:0}) {Name(st.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_item))} lies {lies.min.y - tableAt.y - 0.817f:0.00}..{lies.max.y - tableAt.y - 0.817f:0.00} m above the table top, {lies.size.x:0.00} x {lies.size.z:0.00} m; stand disc shown {st.GetComponentsInChildren<Renderer>().Any(r => r.enabled && !r.transform.IsChildOf(st.m_attachOther))}");
                }
            }
            Vector3 table = yewat(0, 21, 8);

            // The blood stains on the nearest table.
            ZNetView top = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Where(v => v.name.StartsWith("piece_table("))
                .OrderBy(v => Vector3.Distance(v.transform.position, table)).FirstOrDefault();
            if (top != null)
            {
                List<MeshRenderer> blood = top.GetComponentsInChildren<MeshRenderer>()
                    .Where(r => r.name == "u5_blood").ToList();
                Plugin.Log.LogInfo("townsfolk self-test torture: blood stains " +
                    $"{blood.Count}{(blood.Count > 0 ? $", {blood[0].bounds.center.y - table.y - 0.817f:0.000} m above the top, shader {blood[0].sharedMaterial.shader.name}" : "")}");
            }
            // Decals, hanging chains and beams within 4 m of that table, logged with their offset,
            // scale and component types.
            foreach (ZNetView prop in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Where(v => Vector3.Distance(v.transform.position, table) < 4f)
                .Where(v => v.name.StartsWith("CastleKit_decal") || v.name.StartsWith("dvergrprops_hooknchain") || v.name.StartsWith("woodiron_beam")))
            {
                Plugin.Log.LogInfo($"townsfolk self-test torture: {prop.name} at {prop.transform.position - table} scale {prop.transform.localScale}, components {string.Join(",", prop.GetComponents<Component>().Select(c => c.GetType().Name))}");
            }
        }

        private static void BoltHit(Projectile __instance, Collider collider, Vector3 hitPoint)
        {
            // Only bolts whose names start with "u5_explosive_bolt_projectile" are logged. Every
            // other projectile passes through untouched.
            if (!__instance.name.StartsWith("u5_explosive_bolt_projectile"))
            {
                return;
            }
            Settlements.Built castle = Settlements.Get(17);
            // The hit point is given relative to the castle origin, or in world coordinates when
            // the castle is not built.
            Plugin.Log.LogInfo($"townsfolk self-test bolt hit {(collider != null ? collider.name + " of " + collider.transform.root.name : "nothing")} at {hitPoint - (castle != null ? castle.Origin : Vector3.zero)}");
        }

        // One town surveyed: what stands in it, what intrudes on it, its folk
        // and monsters over a number of twenty-second rounds.
        private IEnumerator Town(int number, int rounds = 3)
        {
            // Quits with a warning when the numbered town is not built, so a list of towns can
            // include missing ones.
            Settlements.Built town = Settlements.Get(number);
            if (town == null)
            {
                Plugin.Log.LogWarning($"townsfolk self-test town {number}: not built");
                yield break;
            }
            yield return Generate(town.Origin);
            yield return new WaitForSeconds(5f);

            // Everything networked within a sphere of radius Half + 5 m around the origin. Most
            // checks below draw from this list.
            List<ZNetView> near = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Where(v => Vector3.Distance(v.transform.position, town.Origin) < town.Site.Half + 5f).ToList();
            Plugin.Log.LogInfo($"townsfolk self-test town {town.Location.Name}: {near.Count} objects ({near.Count(v => v.name.StartsWith("u5_structure"))} structures); top kinds " +
                string.Join(", ", near.GroupBy(v => Utils.GetPrefabName(v.gameObject)).OrderByDescending(g => g.Count()).Take(12)
                    .Select(g => $"{g.Key} {g.Count()}")));
            // PlacesSelfTest.Check gets this same list rather than searching again.
            PlacesSelfTest.Check(town, near);

            // Wild objects whose solid parts reach into the town's square.
            foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                ZDO zdo = view.GetZDO();
                if (zdo == null || zdo.GetBool("u5_fixed") || view.GetComponent<Character>() != null ||
                    view.name.StartsWith("u5_structure") || view.GetComponent<LootSpot>() != null ||
                    view.GetComponent<U5Chest>() != null)
                {
                    continue;
                }
                List<Collider> solid = view.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToList();
                if (solid.Count == 0)
                {
                    continue;
                }
                Bounds reach = solid[0].bounds;
                foreach (Collider part in solid)
                {
                    reach.Encapsulate(part.bounds);
                }
                float half = town.Site.Half;
                // Overlap is tested on x and z only. For example, with the origin at x = 100 and
                // Half = 31, a rock reaching x 60 to 68 ends before 69 and is skipped.
                if (reach.max.x < town.Origin.x - half || reach.min.x > town.Origin.x + half ||
                    reach.max.z < town.Origin.z - half || reach.min.z > town.Origin.z + half)
                {
                    continue;
                }
                Plugin.Log.LogInfo($"townsfolk self-test town: wild {Utils.GetPrefabName(view.gameObject)} at {view.transform.position - town.Origin} reaches {reach.min - town.Origin}..{reach.max - town.Origin} (square ±{half:0})");
            }

            // Every other collider in the square's box, counted by object and place.
            float size = town.Site.Half;
            Dictionary<string, int> inSquare = new Dictionary<string, int>();
            // The box is centred 10 m above the origin with a vertical half-extent of 40, so it
            // reaches from 30 m below to 50 m above. Terrain, heightmap pieces, characters,
            // u5_fixed objects and structures are skipped.
            foreach (Collider found in Physics.OverlapBox(town.Origin + Vector3.up * 10f, new Vector3(size, 40f, size)))
            {
                if (found.GetType().Name == "TerrainCollider" || found.GetComponentInParent<Heightmap>() != null ||
                    found.GetComponentInParent<Character>() != null)
                {
                    continue;
                }
                ZNetView owner = found.GetComponentInParent<ZNetView>();
                if (owner != null && ((owner.GetZDO()?.GetBool("u5_fixed") ?? false) || owner.name.StartsWith("u5_structure")))
                {
                    continue;
                }
                GameObject holder = owner != null ? owner.gameObject : found.transform.root.gameObject;
                // Colliders are grouped by their holder's name, whether it has a ZNetView, and its
                // position, so one object with many colliders gives one line with a count.
                string key = $"{holder.name} (zdo {owner != null}) at {holder.transform.position - town.Origin}";
                inSquare[key] = inSquare.TryGetValue(key, out int seen) ? seen + 1 : 1;
            }
            foreach (KeyValuePair<string, int> entry in inSquare)
            {
                Plugin.Log.LogInfo($"townsfolk self-test town: in the square: {entry.Key} x{entry.Value}");
            }

            // Rocks and stone piles are matched by name prefix among the nearby objects. Their
            // merged solid size is logged, or a note when they have no solid collider.
            foreach (ZNetView rock in near.Where(v => v.name.StartsWith("Rock") || v.name.StartsWith("rock") || v.name.StartsWith("stone_pile")))
            {
                List<Collider> solid = rock.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToList();
                if (solid.Count == 0)
                {
                    Plugin.Log.LogInfo($"townsfolk self-test town: rock {rock.name} at {rock.transform.position - town.Origin}, no colliders");
                    continue;
                }
                Bounds extent = solid[0].bounds;
                foreach (Collider part in solid)
                {
                    extent.Encapsulate(part.bounds);
                }
                Plugin.Log.LogInfo($"townsfolk self-test town: rock {Utils.GetPrefabName(rock.gameObject)} at {rock.transform.position - town.Origin}, {extent.size.x:0.0} x {extent.size.y:0.0} x {extent.size.z:0.0} m");
            }

            // Ground floor tiles the terrain rises above.
            bool[] floor = town.Plan.Walk.TryGetValue(0, out bool[] walk0) ? walk0 : null;
            int buried = 0;
            for (int tile = 0; tile < 1024 && floor != null; tile++)
            {
                if (!floor[tile])
                {
                    continue;
                }
                var (tx, ty, tz) = town.Plan.TilePos(0, tile);
                float above = float.MinValue;
                // Samples the ground at the tile centre and at four points 0.8 m off diagonally.
                // The largest rise above the floor height is kept.
                foreach ((float ox, float oz) in new[] { (0f, 0f), (0.8f, 0.8f), (-0.8f, 0.8f), (0.8f, -0.8f), (-0.8f, -0.8f) })
                {
                    above = Mathf.Max(above, ZoneSystem.instance.GetGroundHeight(town.Origin + new Vector3(tx + ox, 0f, tz + oz)) - (town.Origin.y + ty));
                }
                // A rise of more than 0.3 m counts as buried. Every such tile is counted, but only
                // the first twelve are logged.
                if (above > 0.3f)
                {
                    buried++;
                    if (buried <= 12)
                    {
                        Plugin.Log.LogInfo($"townsfolk self-test town: ground {above:0.0} m above the floor at tile ({tile % 32},{tile / 32})");
                    }
                }
            }
            Plugin.Log.LogInfo($"townsfolk self-test town {town.Location.Name}: {buried} floor tiles with the ground above them");

            foreach (CreatureTalker talker in UnityEngine.Object.FindObjectsByType<CreatureTalker>(FindObjectsSortMode.None)
                .Where(t => Vector3.Distance(t.transform.position, town.Origin) < town.Site.Half + 5f))
            {
                Character body = talker.GetComponent<Character>();
                // A talk session is built only when the talker has a script. TakeOutput gives what
                // it says first; without a script, the "says" part is empty.
                TalkSession session = talker.Script != null ? new TalkSession(talker.Script, Plugin.U5.Ovl, new PlayerTalkWorld(talker)) : null;
                Plugin.Log.LogInfo($"townsfolk self-test town: talking creature {talker.GetHoverName()} ({Utils.GetPrefabName(talker.gameObject)}) at {talker.transform.position - town.Origin}, faction {body.GetFaction()}, AI on {talker.GetComponents<BaseAI>().Any(a => a.enabled)}, hp {body.GetHealth():0}, hover \"{body.GetHoverText().Replace("\n", " ")}\", says \"{session?.TakeOutput().Replace("\n", " ").Trim()}\"");
            }

            List<Portcullis> ports = UnityEngine.Object.FindObjectsByType<Portcullis>(FindObjectsSortMode.None)
                .Where(p => Vector3.Distance(p.transform.position, town.Origin) < town.Site.Half + 5f).ToList();
            if (ports.Count > 0)
            {
                // Up to four portcullis grates are described, with the current night flag and
                // hour.
                Plugin.Log.LogInfo($"townsfolk self-test town: {ports.Count} portcullis grates, night {EnvMan.IsNight()} (hour {TownNpc.Hour()}); " +
                    string.Join("; ", ports.Take(4).Select(p =>
                        $"at {p.transform.position - town.Origin}, down {p.IsDown}, drawn {p.GetComponentsInChildren<Renderer>().Any(r => r.enabled)}, solid {p.GetComponentsInChildren<Collider>().Any(c => c.enabled)}, hover \"{p.GetComponent<Door>()?.GetHoverText()}\"")));
            }
            // Runs only when U5_SELFTEST_NOON is exactly "1" and the town has grates.
            if (ports.Count > 0 && Environment.GetEnvironmentVariable("U5_SELFTEST_NOON") == "1")
            {
                // The same grates at noon.
                EnvMan env = EnvMan.instance;
                // Forces the time of day to 0.5, which the comment above calls noon. After six
                // seconds the override is switched off again.
                env.m_debugTimeOfDay = true;
                env.m_debugTime = 0.5f;
                yield return new WaitForSeconds(6f);
                Plugin.Log.LogInfo($"townsfolk self-test town: at noon (night {EnvMan.IsNight()}): " +
                    string.Join("; ", ports.Select(p =>
                        $"at {p.transform.position - town.Origin}, down {p.IsDown}, drawn {p.GetComponentsInChildren<Renderer>().Any(r => r.enabled)}, solid {p.GetComponentsInChildren<Collider>().Any(c => c.enabled)}, bodies " +
                        string.Join(",", p.GetComponentsInChildren<Rigidbody>(true).Select(r => $"{r.name} kin {r.isKinematic} at {(r.position - town.Origin).y:0.0}")))));
                env.m_debugTimeOfDay = false;
            }

            // Floors whose ZDO u5_look is "see_through" are grouped by prefab. Up to three
            // distinct materials of the first one are listed with their render queues.
            List<ZNetView> clear = near.Where(v => v.GetZDO()?.GetString("u5_look") == "see_through").ToList();
            if (clear.Count > 0)
            {
                Plugin.Log.LogInfo($"townsfolk self-test town: {clear.Count} see-through floors ({string.Join(", ", clear.GroupBy(v => Utils.GetPrefabName(v.gameObject)).Select(g => $"{g.Key} {g.Count()}"))}); e.g. {clear[0].name} at {clear[0].transform.position - town.Origin}, materials " +
                    string.Join(", ", clear[0].GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials)
                        .Where(m => m != null).Select(m => $"{m.name} queue {m.renderQueue}").Distinct().Take(3)));
            }

            // The first six fermenters: tilt from upright, and the height and footprint of their
            // solid colliders.
            foreach (ZNetView barrel in near.Where(v => v.name.StartsWith("fermenter")).Take(6))
            {
                List<Collider> solid = barrel.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToList();
                if (solid.Count == 0)
                {
                    continue;
                }
                Bounds extent = solid[0].bounds;
                foreach (Collider part in solid)
                {
                    extent.Encapsulate(part.bounds);
                }
                Vector3 offset = barrel.transform.position - town.Origin;
                int tile = town.Plan.CellAt(offset.x, offset.z);
                Plugin.Log.LogInfo($"townsfolk self-test town: barrel at tile ({tile % 32},{tile / 32}) tilted {Vector3.Angle(barrel.transform.up, Vector3.up):0}°, solid {extent.min.y - town.Origin.y:0.00}..{extent.max.y - town.Origin.y:0.00} m, {extent.size.x:0.0} x {extent.size.z:0.0}");
            }

            // Doors whose u5_look is "magic_lock", with their lock string and whether a Light is
            // attached.
            List<ZNetView> magicLocks = near.Where(v => v.GetZDO()?.GetString("u5_look") == "magic_lock").ToList();
            if (magicLocks.Count > 0)
            {
                Plugin.Log.LogInfo($"townsfolk self-test town: {magicLocks.Count} magically locked doors (" +
                    string.Join(", ", magicLocks.Select(v =>
                        $"{Utils.GetPrefabName(v.gameObject)} at {v.transform.position - town.Origin}, lock {v.GetZDO().GetString("u5_lock")}, light {v.GetComponentInChildren<Light>() != null}")) + ")");
            }

            foreach (ZNetView throne in near.Where(v => v.name.StartsWith("piece_throne")))
            {
                Plugin.Log.LogInfo($"townsfolk self-test town: throne at {throne.transform.position - town.Origin} facing {throne.transform.forward}");
            }

            // Checked only when a respawn point exists within 60 m of this town. A 3 m ray down
            // from 1 m above it finds what it stands on in the piece layer.
            Vector3? respawn = Respawn.Point();
            if (respawn.HasValue && Vector3.Distance(respawn.Value, town.Origin) < 60f)
            {
                bool hit = Physics.Raycast(respawn.Value + Vector3.up, Vector3.down, out RaycastHit rh, 3f,
                    LayerMask.GetMask("piece"));
                Plugin.Log.LogInfo($"townsfolk self-test town: the dead come back at {respawn.Value - town.Origin}, standing on {(hit ? $"{rh.collider.transform.root.name} at {rh.point.y - town.Origin.y:0.00}" : "nothing")}");
            }
            foreach (ZNetView gargoyle in near.Where(v => v.name.StartsWith("StatueEvil")))
            {
                Plugin.Log.LogInfo($"townsfolk self-test town: gargoyle at {gargoyle.transform.position - town.Origin}, facing {gargoyle.transform.forward}");
            }

            foreach (ZNetView chest in near.Where(v => v.GetComponent<U5Chest>() != null))
            {
                var items = chest.GetComponent<Container>().GetInventory();
                Plugin.Log.LogInfo($"townsfolk self-test town: chest at {chest.transform.position - town.Origin}, quality {chest.GetZDO().GetInt("u5_chest_quality")}, holds {string.Join(", ", items.GetAllItems().Select(i => $"{i.m_stack} {i.m_shared.m_name}"))}");
            }
            // The ray starts 0.5 m above the loot and reaches 2 m. Distance minus 0.5 is the gap
            // below the loot spot, and the index defaults to −1 when unset.
            foreach (ZNetView loot in near.Where(v => v.GetComponent<LootSpot>() != null))
            {
                ZDO zdo = loot.GetZDO();
                LootSpot spot = loot.GetComponent<LootSpot>();
                bool standing = Physics.Raycast(loot.transform.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit beneath,
                    2f, LayerMask.GetMask("piece", "static_solid", "Default", "terrain"));
                Plugin.Log.LogInfo($"townsfolk self-test town: loot {(zdo.GetBool("u5_loot_hidden") ? "hidden" : "lying")} at {loot.transform.position - town.Origin}: {(LootKind)zdo.GetInt("u5_loot_kind")} {zdo.GetInt("u5_loot_value")} x{zdo.GetInt("u5_loot_count")} (index {zdo.GetInt("u5_loot_index", -1)}), hover \"{spot.GetHoverText().Replace("\n", " ")}\", on {(standing ? $"{beneath.collider.transform.root.name} {beneath.distance - 0.5f:0.00} m below" : "nothing")}, drawn {loot.GetComponentsInChildren<Renderer>().Length} renderers");
            }

            // Twelve trolls killed outside the town: what they leave behind.
            Vector3 throwAt = town.Origin + new Vector3(0f, 0f, -town.Site.Half - 20f);
            throwAt.y = ZoneSystem.instance.GetGroundHeight(throwAt) + 0.5f;
            // Counts every chest in the world before the kills. The difference afterwards is the
            // number of chests the kills left.
            int before = UnityEngine.Object.FindObjectsOfType<U5Chest>().Length;
            int killed = 0;
            for (int n = 0; n < 12; n++)
            {
                // Twelve creatures spaced 3 m apart along x, each given a million generic damage.
                // Only spawns that succeeded are counted as killed.
                Character troll = UltimaCreatures.Spawn(41, throwAt + new Vector3(n * 3f, 0f, 0f));
                if (troll != null)
                {
                    troll.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1e6f },
                        m_point = troll.transform.position });
                    killed++;
                }
            }
            yield return new WaitForSeconds(3f);
            List<U5Chest> made = UnityEngine.Object.FindObjectsOfType<U5Chest>()
                .Where(c => Vector3.Distance(c.transform.position, throwAt) < 60f).ToList();
            Plugin.Log.LogInfo($"townsfolk self-test town: {killed} trolls killed, {UnityEngine.Object.FindObjectsOfType<U5Chest>().Length - before} chests left ({string.Join("; ", made.Take(3).Select(c => "trapped " + c.GetComponent<ZNetView>().GetZDO().GetBool("u5_trap") + ": " + string.Join(", ", c.GetComponent<Container>().GetInventory().GetAllItems().Select(it => it.m_stack + " " + it.m_shared.m_name))))}), Valheim drops near: {UnityEngine.Object.FindObjectsOfType<ItemDrop>().Count(d => Vector3.Distance(d.transform.position, throwAt) < 60f)}");

            // One report every 20 s for the given number of rounds, using folk looked up again
            // each time.
            for (int round = 0; round < rounds; round++)
            {
                yield return new WaitForSeconds(20f);
                List<TownNpc> folk = UnityEngine.Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None)
                    .Where(n => n.Location == number).ToList();

                int off = 0;
                foreach (TownNpc npc in folk)
                {
                    Vector3 offset = npc.transform.position - town.Origin;
                    int tile = town.Plan.CellAt(offset.x, offset.z);
                    // Counts as off when the person's floor has no walk map, the tile is outside
                    // the grid, or the tile is not walkable.
                    bool onTile = town.Plan.Walk.TryGetValue(npc.Floor, out bool[] walk) && tile >= 0 && walk[tile];
                    float level = town.Plan.LevelY(npc.Floor);
                    // The ground floor is exempt from the height test. On upper floors, more than
                    // 1.2 m from LevelY counts as off.
                    bool atLevel = Mathf.Abs(offset.y - level) < 1.2f || npc.Floor == 0;
                    if (!onTile || !atLevel)
                    {
                        off++;
                        Plugin.Log.LogInfo($"townsfolk self-test town: {npc.GetHoverName()} floor {npc.Floor} at {offset} (tile {tile % 32},{tile / 32}, walkable {onTile}, {offset.y - level:0.0} m off its floor)");
                    }
                }
                Plugin.Log.LogInfo($"townsfolk self-test town {town.Location.Name} t={(round + 1) * 20}s: {folk.Count} people, {off} off their floors; hour {TownNpc.Hour()}; alarm {town.Watch.Alarmed}");

                // Each resident monster: its AI, what it sees and whom it is after.
                foreach (ResidentMonster monster in UnityEngine.Object.FindObjectsByType<ResidentMonster>(FindObjectsSortMode.None)
                    .Where(r => Vector3.Distance(r.transform.position, town.Origin) < town.Site.Half + 10f))
                {
                    Character ch = monster.GetComponent<Character>();
                    MonsterAI ai = monster.GetComponent<MonsterAI>();
                    Character target = ai != null ? ai.GetTargetCreature() : null;
                    Plugin.Log.LogInfo($"townsfolk self-test town: resident {ch.m_name} ({Utils.GetPrefabName(monster.gameObject)}) AI {monster.GetComponent<ZNetView>().GetZDO().GetInt("u5_resident_ai")}, its AI on {ai != null && ai.enabled}, sees {(ai != null ? ai.m_viewRange : 0f):0} m, at {monster.transform.position - town.Origin}, hp {ch.GetHealth():0}, target {(target != null ? target.GetHoverName() : "none")}");
                }
            }
        }

        private IEnumerator Sleeping()
        {
            // U5_SLEEP_TOWN picks the town when it parses as a number; otherwise town 2 is used.
            Settlements.Built britain = Settlements.Get(
                int.TryParse(Environment.GetEnvironmentVariable("U5_SLEEP_TOWN"), out int which)
                    ? which : 2);
            yield return Generate(britain.Origin);
            yield return new WaitForSeconds(3f);

            ShopInfo inn = Inns.InnOf(britain);
            // Without an inn there is no bed position, and later sorting measures from the town
            // origin instead.
            Vector3? bedAt = inn == null ? null as Vector3? : Inns.InnBedAt(britain, inn);
            Player body = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"),
                britain.Origin + new Vector3(0f, 0.3f, -6f), Quaternion.identity).GetComponent<Player>();
            ((Behaviour)body).enabled = false;

            // The beds in town, and how many may be used before paying.
            List<Bed> all = UnityEngine.Object.FindObjectsByType<Bed>(FindObjectsSortMode.None).Where(b => Vector3.Distance(b.transform.position, britain.Origin) < 60).ToList();
            // Counts beds within 60 m that MayRest allows before any rent is paid. InnPrice is
            // asked with 15, and −1 is shown with no inn.
            Plugin.Log.LogInfo($"townsfolk self-test sleep: {inn?.Name} rest {(inn == null ? -1 : Plugin.U5.Shops.InnPrice(inn, 15))} gp, its bed at {(bedAt.HasValue ? (bedAt.Value - britain.Origin).ToString() : "none")}; {all.Count} beds in Britain, before paying {all.Count(b => Inns.MayRest(body, b))} open");

            // Paying opens the inn's beds.
            Inns.Rent(body, inn);
            List<Bed> opened = all.Where(b => Inns.MayRest(body, b)).ToList();
            Plugin.Log.LogInfo($"townsfolk self-test sleep: after paying {opened.Count} beds open: {string.Join(", ", opened.Select(b => (b.transform.position - britain.Origin).ToString()))}; record {body.m_customData["u5_inn"]}, now {ZNet.instance.GetTimeSeconds():0}");

            Player.m_localPlayer = body;
            try
            {
                // Tries the five beds nearest the inn's bed. The body is detached first each time,
                // so one bed's result does not carry into the next.
                foreach (Bed bed in all.OrderBy(b => Vector3.Distance(b.transform.position, bedAt ?? britain.Origin)).Take(5))
                {
                    if (body.IsAttached())
                    {
                        body.AttachStop();
                    }
                    bool result = bed.Interact(body, false, false);
                    Plugin.Log.LogInfo($"townsfolk self-test sleep: E on the bed at {bed.transform.position - britain.Origin} ({bed.name}): result {result}, in bed {body.InBed()}, attached {body.IsAttached()}");
                }
            }
            finally
            {
                Player.m_localPlayer = null;
            }

            // A camp in the wild: 150 m out from the town, the first point on
            // land, then moved, then inside the town.
            BritanniaShape shape = Britannia.Active;
            // Tries 24 directions 15° apart, each 150 m from the origin. The first one whose shape
            // height is above 2 is used; if none is, FirstOrDefault gives Vector3.zero.
            Vector3 wild = Enumerable.Range(0, 24)
                .Select(i => britain.Origin + Quaternion.Euler(0f, i * 15, 0f) * Vector3.forward * 150f)
                .FirstOrDefault(v => shape.Height(v.x, v.z) > 2f);
            yield return Generate(wild);
            yield return new WaitForSeconds(2f);
            Player.m_localPlayer = body;
            try
            {
                // Pitches a camp in the wild, again 12 m further east, and finally in town. Each
                // time the body is set on the ground 0.1 m up, and lean-tos and u5_fixed fire pits
                // are counted.
                foreach ((Vector3 at, string who) in new[] { (wild, "wild"), (wild + new Vector3(12f, 0f, 0f), "moved"), (britain.Origin + new Vector3(0f, 0f, -6f), "in town") })
                {
                    Vector3 p = at;
                    p.y = ZoneSystem.instance.GetGroundHeight(p) + 0.1f;
                    body.transform.position = p;
                    body.GetComponent<Rigidbody>().position = p;
                    Camp.Pitch(body);
                    yield return new WaitForSeconds(0.5f);
                    LeanTo[] leanTos = UnityEngine.Object.FindObjectsByType<LeanTo>(FindObjectsSortMode.None);
                    List<Fireplace> fires = UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None)
                        .Where(f => f.GetComponent<ZNetView>()?.GetZDO()?.GetBool("u5_fixed") == true && f.name.StartsWith("fire_pit")).ToList();
                    Plugin.Log.LogInfo($"townsfolk self-test sleep: camp {who}: {leanTos.Length} lean-to(s) {string.Join(", ", leanTos.Select(l => $"{l.transform.position - p} hover \"{l.GetHoverText().Replace("\n", " ")}\""))}; {fires.Count} camp fire(s) {string.Join(", ", fires.Select(f => $"{f.transform.position - p} infinite {f.m_infiniteFuel}"))}; near {Camp.Near(p, 6f)}");
                    yield return new WaitForSeconds(1f);
                }
            }
            finally
            {
                Player.m_localPlayer = null;
            }
            // All lean-tos in the world are destroyed, so the next part starts from none.
            foreach (LeanTo leanTo in UnityEngine.Object.FindObjectsByType<LeanTo>(FindObjectsSortMode.None))
            {
                ZNetScene.instance.Destroy(leanTo.gameObject);
            }
            yield return new WaitForSeconds(0.5f);

            // Two players pitching side by side in the wild.
            Player other = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), wild, Quaternion.identity).GetComponent<Player>();
            ((Behaviour)other).enabled = false;
            // The body's camp record is removed, so its earlier pitches do not carry into this
            // round.
            body.m_customData.Remove("u5_camp");
            // The first body pitches at x 0, the second at x 20 and then again at x 40, each with
            // the local player set only around Pitch. Each log line lists lean-to positions along
            // x from the wild point.
            foreach ((Player sleeper, float x, string label) in new[] { (body, 0f, "Fred"), (other, 20f, "Mary"), (other, 40f, "Mary again") })
            {
                Vector3 spot = wild + new Vector3(x, 0f, 0f);
                spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.1f;
                sleeper.transform.position = spot;
                sleeper.GetComponent<Rigidbody>().position = spot;
                Player.m_localPlayer = sleeper;
                Camp.Pitch(sleeper);
                Player.m_localPlayer = null;
                yield return new WaitForSeconds(0.5f);
                Plugin.Log.LogInfo("townsfolk self-test sleep: " + label + " pitches: lean-tos at " +
                    string.Join(", ", UnityEngine.Object.FindObjectsByType<LeanTo>(FindObjectsSortMode.None).Select(l => $"{(l.transform.position - wild).x:0}")) +
                    " (x from the first)");
            }
            ZNetScene.instance.Destroy(other.gameObject);
            ZNetScene.instance.Destroy(body.gameObject);

            // Something that could come upon a camp there.
            string foe = null;
            // Seeds 0 to 5 are tried in turn until one encounter within the range 10 to 18 yields
            // a name.
            for (int k = 0; k < 6 && foe == null; k++)
            {
                foe = UltimaSpawner.Encounter(wild, "the camp", new System.Random(k), 10f, 18f);
            }
            Plugin.Log.LogInfo("townsfolk self-test sleep: ambush: " + (foe ?? "nothing could come"));
        }

        private static string Name(int hash)
        {
            // Zero prints "-". Otherwise the hash is looked up as an item prefab, then as a scene
            // prefab, and finally printed as the number itself.
            return hash == 0 ? "-" :
                ObjectDB.instance?.GetItemPrefab(hash)?.name ?? ZNetScene.instance?.GetPrefab(hash)?.name ?? hash.ToString();
        }

        // What Unity says a GameObject's drawn surface is: everything its
        // enabled renderers show.
        internal static Bounds? DrawnBounds(GameObject go)
        {
            List<Renderer> drawn = go.GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToList();
            // Null when no enabled renderer is found. Otherwise it returns all their world bounds
            // merged into one box.
            return drawn.Count == 0 ? null as Bounds? : drawn.Select(r => r.bounds).Aggregate((a, c) => { a.Encapsulate(c); return a; });
        }
    }
}
