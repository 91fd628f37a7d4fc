using System;
using System.Collections.Generic;
using System.Reflection;
using Bretaheim.Data;
using Bretaheim.WorldGen.Core;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// Marks our places in the world: for every place not yet built, a marker in the ground in a
    /// cleared circle (a rune stone of the land's own kind for a moongate, a sign carrying its
    /// name for the rest), and a pin on the map for every place.
    /// </summary>
    public static class PlaceMarkers
    {
        const float ClearRadius = 6f;
        const float StoneClearRadius = 14f;

        static Dictionary<Vector2s, List<Poi>> byZone;
        static Type clearAreaType;

        public static void Install(Harmony harmony)
        {
            try
            {
                MethodInfo place = AccessTools.Method(typeof(ZoneSystem), "PlaceLocations")
                                      ?? throw new MissingMethodException("ZoneSystem.PlaceLocations");
                clearAreaType = AccessTools.Inner(typeof(ZoneSystem), "ClearArea")
                                   ?? throw new MissingMemberException("ZoneSystem.ClearArea");
                harmony.Patch(place, postfix: new HarmonyMethod(typeof(PlaceMarkers), nameof(PlaceLocations_Postfix)));
                MethodInfo spawned = AccessTools.Method(typeof(Player), nameof(Player.OnSpawned))
                                        ?? throw new MissingMethodException("Player.OnSpawned");
                harmony.Patch(spawned, postfix: new HarmonyMethod(typeof(PlaceMarkers), nameof(OnSpawned_Postfix)));
            }
            catch (Exception e) { Plugin.Log.LogError("Place markers not installed: " + e.Message); }
        }

        static Dictionary<Vector2s, List<Poi>> ByZone()
        {
            if (byZone != null) return byZone;
            byZone = new Dictionary<Vector2s, List<Poi>>();
            foreach (Poi p in Britannia.Pois)
            {
                // The zone table is built once and reused until Reset, so a place built later
                // still keeps its marker entry until then.
                if (p.Underworld) continue; // underworld places get no marker
                if (p.Location > 0 && Settlements.IsBuilt(p.Location)) continue; // the place is in the world now
                if ((p.Kind == "shrine" || p.Kind == "codex") && Shrines.Data != null) continue; // the shrine is in the world now
                Vector2s id = ZoneSystem.GetZone(Britannia.TileCentre(p.TileX, p.TileY));
                if (!byZone.TryGetValue(id, out List<Poi> at)) byZone[id] = at = new List<Poi>();
                at.Add(p);
            }
            return byZone;
        }

        /// <summary>Forgets the map: the next world rebuilt is other seeds underneath.</summary>
        public static void Reset() => byZone = null;

        /// <summary>After a zone's own locations are placed (full or ghost spawn): for each of our
        /// places in it, clear a circle and put its marker in the ground.</summary>
        static void PlaceLocations_Postfix(Vector2s zoneID, System.Collections.IList clearAreas,
            ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects)
        {
            // Only full and ghost spawns place markers; other spawn modes leave the zone
            // untouched.
            if (Britannia.Active == null || mode != ZoneSystem.SpawnMode.Full && mode != ZoneSystem.SpawnMode.Ghost) return;
            if (!ByZone().TryGetValue(zoneID, out List<Poi> here)) return;
            foreach (Poi p in here)
            {
                Vector3 at = Britannia.TileCentre(p.TileX, p.TileY);
                bool stone = p.Kind == "moongate";
                GameObject prefab = ZNetScene.instance.GetPrefab(stone
                    ? StoneFor(Britannia.Active.LandBiomeOfTile(p.TileX, p.TileY)) : "sign");
                if (prefab == null) continue;
                // The cleared circle is added before the marker is made so the zone's own
                // vegetation stays out of it.
                clearAreas.Add(Activator.CreateInstance(clearAreaType, new object[] { at, stone ? StoneClearRadius : ClearRadius }));
                if (mode == ZoneSystem.SpawnMode.Ghost) ZNetView.StartGhostInit(); // sit in the location's instance, so it rides along with the zone
                GameObject o = UnityEngine.Object.Instantiate(prefab, at + Vector3.up * 0.1f, Quaternion.identity);
                ZDO zdo = o.GetComponent<ZNetView>()?.GetZDO();
                if (!stone) zdo?.Set(ZDOVars.s_text, p.Name); // the sign carries the place's name
                // A ghost-spawned marker is listed with the zone's spawned objects and the ghost
                // scope closed for each one.
                if (mode == ZoneSystem.SpawnMode.Ghost) { spawnedObjects.Add(o); ZNetView.FinishGhostInit(); }
            }
        }

        /// <summary>The rune stone that belongs to a biome.</summary>
        static string StoneFor(VBiome biome) => biome switch
        {
            VBiome.BlackForest => "RuneStone_BlackForest",
            VBiome.Swamp => "RuneStone_Swamps",
            VBiome.Mountain => "RuneStone_Mountains",
            VBiome.Plains => "RuneStone_Plains",
            VBiome.Mistlands => "RuneStone_Mistlands",
            VBiome.AshLands => "RuneStone_Ashlands",
            _ => "RuneStone_Meadows",
        };

        /// <summary>When you arrive: every place of ours gets a pin, once per map.</summary>
        static void OnSpawned_Postfix(Player __instance)
        {
            if (Britannia.Active == null || !ReferenceEquals(__instance, Player.m_localPlayer) || Minimap.instance == null) return;
            // Pins are added once per minimap instance; a new world brings a new minimap and pins
            // again.
            if (ReferenceEquals(pinnedOn, Minimap.instance)) return;
            pinnedOn = Minimap.instance;
            foreach (Poi p in Britannia.Pois)
            {
                // Underworld places are pinned only while an underworld exists.
                if (p.Underworld && Britannia.Under == null) continue;
                Minimap.PinType type = p.Kind == "towne" || p.Kind == "castle" || p.Kind == "village" || p.Kind == "keep" ? Minimap.PinType.Icon1
                    : Minimap.PinType.Icon3;
                Minimap.instance.AddPin(Britannia.TileCentre(p.TileX, p.TileY, p.Underworld), type, p.Name, save: false, isChecked: false, 0L, default);
            }
        }
        static Minimap pinnedOn;
    }
}
