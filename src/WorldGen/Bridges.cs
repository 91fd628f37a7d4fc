/*
 * Finds the bridges for the active Britannia map once per map and builds them as zones are
 * populated. Install hooks a postfix onto ZoneSystem.PlaceLocations. All turns each planned
 * crossing into a sea-level centre and its piece list, and it reuses that list until
 * Britannia.Active becomes another shape object. For the zone that holds a bridge's centre, the
 * postfix adds a clear area around the bridge and instantiates every piece it can find a prefab
 * for, tagging each piece's network data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bretaheim.Data;
using Bretaheim.WorldGen.Core;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    // Where the map has a ford, a bridge is put up over it when the zone holding its centre is built.
    public static class Bridges
    {
        /// <summary>
        /// The cached result of All, paired with planned; it belongs to that shape and is replaced,
        /// not edited, when the shape changes.
        /// </summary>
        private static List<(Vector3 centre, List<Placement> pieces)> bridges = new List<(Vector3, List<Placement>)>();
        private static Type clearAreaType;
        private static BritanniaShape planned;

        public static void Install(HarmonyLib.Harmony harmony)
        {
            try
            {
                // Any failed lookup throws, so the catch below logs one warning and the postfix is
                // never attached.
                clearAreaType = AccessTools.Inner(typeof(ZoneSystem), "ClearArea")?? throw new MissingMemberException("ZoneSystem", "ClearArea");
                harmony.Patch(AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.PlaceLocations)) ?? throw new MissingMethodException("ZoneSystem", nameof(ZoneSystem.PlaceLocations)),
                              postfix: new HarmonyMethod(typeof(Bridges), nameof(PlaceLocations_Postfix)));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Bridges not installed: " + e.Message); }
        }

        public static List<(Vector3 centre, List<Placement> pieces)> All()
        {
            var shape = Britannia.Active;
            if (shape == null) return new List<(Vector3, List<Placement>)>();
            // This compares by reference, not by equality: any newly built shape object triggers a
            // replan.
            if (ReferenceEquals(planned, shape)) return bridges;
            planned = shape;
            bridges = BridgePlanner.Bridges(shape).Select(b =>
            {
                shape.TileCentre(b.Item1, b.Item2, out float cx, out float cz);
                return (new Vector3(cx, Britannia.SeaLevel, cz), BridgePlanner.Plan(shape, b.Item1, b.Item2, b.Item3));
            }).ToList();
            Plugin.Log.LogInfo($"Bridges: {bridges.Count} ({bridges.Sum(b => b.pieces.Count)} pieces)");
            return bridges;
        }

        // The ground a bridge spans is kept clear of the zone's locations and vegetation, and then its
        // pieces are put up, each marked as fixed.
        private static void PlaceLocations_Postfix(Vector2s zoneID, System.Collections.IList clearAreas, ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects)
        {
            if (Britannia.Active == null || mode != ZoneSystem.SpawnMode.Full && mode != ZoneSystem.SpawnMode.Ghost) return;
            foreach (var (centre, pieces) in All())
            {
                if (ZoneSystem.GetZone(centre) != zoneID) continue;
                // The reach is the largest distance along x or z from the centre, plus a 4 m
                // margin. For example, pieces reaching 12 m along x and 3 m along z give a reach
                // of 16.
                var reach = pieces.Max(p => Mathf.Max(Mathf.Abs(p.X - centre.x), Mathf.Abs(p.Z - centre.z))) + 4f;
                clearAreas.Add(Activator.CreateInstance(clearAreaType, centre, reach));
                var built = 0;
                foreach (var p in pieces)
                {
                    var prefab = ZNetScene.instance.GetPrefab(p.Prefab);
                    if (prefab == null) continue;
                    // In Ghost mode each instance is created between the ghost init calls and is
                    // collected in spawnedObjects for the caller.
                    if (mode == ZoneSystem.SpawnMode.Ghost) ZNetView.StartGhostInit();
                    var rot = Quaternion.Euler(0f, p.Yaw, 0f);
                    // The tilt is multiplied on after the yaw, so it turns about the piece's own
                    // sideways axis.
                    if (p.Turned) rot *= Quaternion.Euler(p.Tilt, 0f, 0f);
                    var go = UnityEngine.Object.Instantiate(prefab, new Vector3(p.X, Britannia.SeaLevel + p.Y, p.Z), rot);
                    var size = p.Scaled ? new Vector3(p.SX, p.SY, p.SZ) : Vector3.zero;
                    if (p.Scaled) go.transform.localScale = size;
                    var zdo = go.GetComponent<ZNetView>()?.GetZDO();
                    if (zdo != null)
                    {
                        zdo.Set("u5_fixed", true);
                        if (p.Scaled) zdo.Set("u5_scale", size);
                        var wear = go.GetComponent<WearNTear>();
                        if (wear != null) FixedPieces.Apply(wear, zdo);
                    }
                    if (mode == ZoneSystem.SpawnMode.Ghost) { spawnedObjects.Add(go); ZNetView.FinishGhostInit(); }
                    built++;
                }
                Plugin.Log.LogInfo($"Zone {zoneID}: a bridge of {built} pieces at {centre}");
            }
        }
    }
}
