/*
 * Runs diagnostic checks on generated places and writes the results to the plugin log. Check
 * probes the stairs and furnishings among the network views near a built town, using raycasts.
 * Overworld is a coroutine that runs a caller-supplied generate coroutine at each of the first
 * three bridges and at every waterfall, waits for things to settle, and then logs what stands
 * there. The probes themselves only read physics, network and zone state.
 */
using System.Collections.Generic;
using System.Linq;
using Bretaheim.WorldGen;
using Bretaheim.WorldGen.Core;
using static Bretaheim.WorldGen.Furnishings;
using Component = UnityEngine.Component;
using Mathf = UnityEngine.Mathf;
using Physics = UnityEngine.Physics;
using Quaternion = UnityEngine.Quaternion;
using RaycastHit = UnityEngine.RaycastHit;
using Vector3 = UnityEngine.Vector3;
using WaitForSeconds = UnityEngine.WaitForSeconds;

namespace Bretaheim.DevTools
{
    public static class PlacesSelfTest
    {
        private static void Log(string s)
        {
            Plugin.Log.LogInfo("townsfolk self-test town: " + s);
        }

        /// <summary>
        /// Stairs are found only on the views themselves, via GetComponent, while furnishings are
        /// looked for in their children too.
        /// </summary>
        public static void Check(Settlements.Built town, List<ZNetView> near)
        {
            Vector3 o = town.Origin;

            // For every stair: whether the ramp runs under its steps, whether its
            // stairwell is open above, and what its top and foot landings stand on.
            foreach (var stair in near.Select(v => v.GetComponent<U5Stairs>()).Where(s => s != null))
            {
                var t = stair.transform;
                // TransformPoint scales local offsets by this scale, so dividing a height by sy
                // keeps that height constant in world metres whatever the stair's size.
                float sy = t.lossyScale.y;
                int underRamp = 0, checks = 0;

                // Along the flight, the nearest solid hit below each step should be the
                // ramp; triggers and characters are skipped.
                float drift = 0f;
                var overhead = new HashSet<string>();
                // Takes seven samples, at s = 1..7 eighths of the flight. The flight rises 4 local
                // units over Turn degrees. For example, s = 4 probes at Turn/2 degrees and a local
                // height of 2 + 0.9/sy.
                for (int s = 1; s < 8; s++)
                {
                    float angle = stair.Turn * s / 8f;
                    Vector3 at = t.TransformPoint(Quaternion.Euler(0f, angle, 0f)
                        * new Vector3(0f, 0f, 0.6f) + Vector3.up * (4f * s / 8f + 0.9f / sy));
                    checks++;
                    // RaycastAll gives hits in no set order, so they are sorted, and only the
                    // nearest solid hit counts.
                    var hits = Physics.RaycastAll(at, Vector3.down, 2f)
                        .Where(h => !h.collider.isTrigger
                            && h.collider.GetComponentInParent<Character>() == null)
                        .OrderBy(h => h.distance).ToList();
                    if (hits.Count > 0 && hits[0].collider.GetComponent<StairRamp>() != null)
                        {
                            underRamp++;
                            // Drift is the largest local-height gap between the ramp hit and the
                            // step's nominal height 4·s/8. For example, at s = 2 the step is
                            // expected at 1.0, so a hit at local 1.15 gives 0.15.
                            drift = Mathf.Max(drift, Mathf.Abs(t.InverseTransformPoint(hits[0].point).y - 4f * s / 8f));
                        }
                    else
                        overhead.Add(hits.Count == 0 ? "nothing"
                            : $"{hits[0].collider.transform.root.name}/{hits[0].collider.name}"
                              + $" at {t.InverseTransformPoint(hits[0].point).y:0.0}");
                }

                // Casts 2.2 m upward from a local height of 3.2, a quarter turn before the top.
                // Hits on any stairs are ignored, and blockers are reported once per root object.
                var stairwell = Physics.RaycastAll(t.TransformPoint(Quaternion.Euler(0f, stair.Turn - 90f, 0f)
                        * new Vector3(0f, 3.2f, 0.6f)), Vector3.up, 2.2f)
                    .Where(h => h.collider.GetComponentInParent<U5Stairs>() == null)
                    .Select(h => h.collider.transform.root.name).Distinct().ToList();

                // The top landing and the foot landing.
                float yaw = stair.Turn;
                // The top landing lies at the end of the turn and the foot lies at yaw 0, both 1.6
                // local units out and 0.5 m above their nominal floor.
                Vector3 top = t.TransformPoint(Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 4f + 0.5f / sy, 1.6f));
                Vector3 bottom = t.TransformPoint(new Vector3(0f, 0.5f / sy, 1.6f));
                Vector3 offset = t.position - o;
                // The log below reads this as a row-major index 32 tiles wide, so cell 70 is shown
                // as tile (6,2).
                int cell = town.Plan.CellAt(offset.x, offset.z);
                string Floor(Vector3 at)
                {
                    // Reports how far the hit lies below the landing's nominal floor (0.5 m under
                    // the probe point). A negative value means something stands above that floor.
                    if (!Physics.Raycast(at, Vector3.down, out var h, 1.5f)) return "nothing";
                    return $"{h.collider.transform.root.name} {at.y - 0.5f - h.point.y:0.00} m down";
                }

                Log($"stairs {Utils.GetPrefabName(stair.gameObject)} at tile ({cell % 32},{cell / 32})"
                    + $" y {offset.y:0.0} yaw {t.eulerAngles.y:0} scale {sy:0.00}:"
                    + $" ramp under {underRamp}/{checks} steps (worst {drift:0.00} m off"
                    + $"{(overhead.Count > 0 ? "; else " + string.Join(", ", overhead) : "")}),"
                    + $" stairwell {(stairwell.Count == 0 ? "open" : "blocked by " + string.Join(", ", stairwell))},"
                    + $" top landing on {Floor(top)}, foot on {Floor(bottom)},"
                    + $" hover \"{stair.GetHoverText().Replace("\n", " ")}\"");
            }

            // How many of each kind of furnishing there are, with one example, and the
            // climbable fences around the town.
            void Kind<T>(string what) where T : Component
            {
                // Every matching component in every view's children is counted, so one view with
                // several parts adds several.
                var all = near.SelectMany(v => v.GetComponentsInChildren<T>()).ToList();
                if (all.Count == 0) return;
                // Hover text is shown only when the first example implements Hoverable.
                string hover = all[0] is Hoverable h ? h.GetHoverText().Replace("\n", " | ") : "";
                Log($"{all.Count} {what}, e.g. at {all[0].transform.position - o}: \"{hover}\"");
            }
            Kind<TelescopeView>("telescope parts");
            Kind<WishingWell>("well parts");
            Kind<GrandfatherClock>("clock faces");
            Kind<GraveMarker>("grave markers");
            Kind<GravePlot>("graves' earth");
            Kind<MirrorGlass>("mirrors");
            Kind<CrystalSphere>("crystal spheres");
            // Fences are searched for scene-wide rather than in near, and kept if they lie within
            // the site's Half plus 5 m of the origin.
            var fences = UnityEngine.Object.FindObjectsByType<FenceKlimb>(UnityEngine.FindObjectsSortMode.None)
                .Where(f => Vector3.Distance(f.transform.position, o) < town.Site.Half + 5f).ToList();
            if (fences.Count > 0)
                Log($"{fences.Count} klimbable fences, e.g. \"{fences[0].GetHoverText().Replace("\n", " | ")}\"");
        }

        /// <summary>Visits the first three bridges and every waterfall, and logs what
        /// stands there.</summary>
        public static System.Collections.IEnumerator Overworld(System.Func<Vector3, System.Collections.IEnumerator> generate)
        {
            var shape = WorldGen.Britannia.Active;

            // Each entry pairs a bridge position (Item1) with its list of pieces (Item2).
            var bridges = Bridges.All();
            Report($"{bridges.Count} bridges, {bridges.Sum(b => b.Item2.Count)} pieces in all");
            // The first three bridges, each generated and given two seconds to settle
            // before its pieces, what is under foot in its middle and the river bed
            // below it are looked at.
            foreach (var b in bridges.Take(3))
            {
                // In a Unity coroutine, a yielded enumerator runs to completion before this one
                // resumes.
                yield return generate(b.Item1);
                yield return new WaitForSeconds(2f);
                // First throws if a bridge has no unturned wood_floor piece.
                var deck = b.Item2.First(p => p.Prefab == "wood_floor" && !p.Turned);
                float floor = Britannia.SeaLevel + deck.Y + 0.097f;
                // Only objects whose ZDO carries the u5_fixed flag and that lie within 50 m are
                // counted as the bridge's pieces.
                var found = UnityEngine.Object.FindObjectsByType<ZNetView>(UnityEngine.FindObjectsSortMode.None)
                    .Where(v => Vector3.Distance(v.transform.position, b.Item1) < 50f
                        && v.GetZDO() != null && v.GetZDO().GetBool("u5_fixed")).ToList();
                // Casts down from 3 m above the expected deck for 10 m, so it reaches 7 m below
                // the deck.
                var under = Physics.RaycastAll(new Vector3(b.Item1.x, floor + 3f, b.Item1.z), Vector3.down, 10f)
                    .Where(h => !h.collider.isTrigger).OrderBy(h => h.distance).ToList();
                float bed = ZoneSystem.instance.GetGroundHeight(b.Item1) - Britannia.SeaLevel;
                Report($"bridge at {b.Item1}: {found.Count} of its {b.Item2.Count} pieces found"
                    + $" ({string.Join(", ", found.GroupBy(v => Utils.GetPrefabName(v.gameObject)).Select(g => $"{g.Key} {g.Count()}"))});"
                    + $" under foot in the middle {(under.Count == 0 ? "nothing" : $"{Utils.GetPrefabName(under[0].collider.transform.root.gameObject)} at {under[0].point.y - Britannia.SeaLevel:0.00} m (deck {floor - Britannia.SeaLevel:0.00})")};"
                    + $" river bed {bed:0.0} m; water {(ZoneSystem.instance.GetSolidHeight(b.Item1) < Britannia.SeaLevel ? "yes" : "no")}");
            }

            // Each waterfall, given a second to settle, with the land on both sides of it
            // a quarter tile up and down the river.
            var cliffs = new Cliffs(shape.Map, shape.Terrain);
            foreach (var (ax, az, dx, dy) in cliffs.Falls)
            {
                // Falls coordinates are shifted by half a tile before conversion, and the same
                // shifted values appear in the log.
                shape.TileCentre(ax - 0.5, az - 0.5, out float cx, out float cz);
                var centre = new Vector3(cx, Britannia.SeaLevel, cz);
                yield return generate(centre);
                yield return new WaitForSeconds(1f);

                string Side(int side, float along)
                {
                    // Side moves 1.4 tiles across the flow and along tiles against it. For
                    // example, with flow (1,0), side −1 and along 0.25, the point is x = cx −
                    // 0.25·TileMetres and z = cz − 1.4·TileMetres.
                    float x = cx + (float)((side * dy * 1.4 - dx * along) * shape.TileMetres);
                    float z = cz - (float)((-side * dx * 1.4 - dy * along) * shape.TileMetres);
                    return $"{ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)) - Britannia.SeaLevel:0.0}";
                }
                Report($"waterfall ({ax - 0.5},{az - 0.5}) falling ({dx},{dy}): river {ZoneSystem.instance.GetGroundHeight(centre) - Britannia.SeaLevel:0.0} m;"
                    + $" land beside it a quarter tile upstream / downstream: west-or-north side {Side(-1, .25f)} / {Side(-1, -.25f)},"
                    + $" other side {Side(1, .25f)} / {Side(1, -.25f)}");
            }
        }

        /// <summary>
        /// Uses a different log prefix from Log above, so bridge and waterfall lines can be told
        /// apart from town lines.
        /// </summary>
        internal static void Report(string s) { Plugin.Log.LogInfo("places self-test " + s); }
    }
}
