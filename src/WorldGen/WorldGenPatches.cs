using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Bretaheim.WorldGen.Core;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// The patches that hand Valheim's world over to Britannia.
    ///
    /// Valheim asks WorldGenerator about every spot in turn: GetBiome and
    /// GetBiomeHeight, and the forest factor. Those questions are patched so
    /// the answers come out of the scenario instead.
    /// </summary>
    public static class WorldGenPatches
    {
        private static Harmony harmony;
        private static MethodInfo registerLocation;
        private static float nextWarning;

        /// <summary>Set only when every answer patch is live; until then nothing changes.</summary>
        public static bool Installed { get; private set; }

        /// <summary>
        /// The answer patches are all or nothing: if any one is missing every patch already made is
        /// undone, so Valheim never sees half a scenario world.
        /// </summary>
        public static void Install(Harmony h)
        {
            harmony = h;
            try
            {
                Patch(typeof(WorldGenerator), "Initialize", new[] {typeof(World)}, "Initialize_Prefix");
                Patch(typeof(WorldGenerator), "Pregenerate", new Type[0], "Pregenerate_Prefix");
                Patch(typeof(WorldGenerator), "GetBiome",
                    new[] {typeof(float), typeof(float), typeof(float), typeof(bool)}, "GetBiome_Prefix");
                Patch(typeof(WorldGenerator), "GetBiomeHeight",
                    new[] {typeof(Heightmap.Biome), typeof(float), typeof(float), typeof(Color).MakeByRefType(), typeof(bool), typeof(bool)},
                    "GetBiomeHeight_Prefix");
                Patch(typeof(World), "GenerateSeed", new Type[0], null, "GenerateSeed_Postfix");
                Patch(typeof(ZoneSystem), "Update", new Type[0], "ZoneUpdate_Prefix");
                Patch(typeof(ZoneSystem), "GenerateLocationsTimeSliced",
                    new[] {typeof(ZoneSystem.ZoneLocation), typeof(Stopwatch), typeof(ZPackage)},
                    "GenerateLocation_Prefix");
                Installed = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("World generator not installed, Valheim has changed: " + e.Message);
                harmony.UnpatchSelf();
                Installed = false;
                return;
            }

            // Forest density is patched after Installed is set and on its own, so losing it leaves
            // the world working with Valheim's forests.
            try
            {
                Patch(typeof(WorldGenerator), "GetForestFactor", new[] {typeof(Vector3)}, "GetForestFactor_Prefix");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Forest density per tile not installed: " + e.Message);
            }
        }

        private static void Patch(Type type, string method, Type[] args, string prefix = null, string postfix = null)
        {
            // A missing method throws here rather than being skipped, which makes Install fall
            // back to unpatching everything.
            var target = AccessTools.Method(type, method, args) ?? throw new MissingMethodException(type.Name, method);
            harmony.Patch(target,
                prefix == null ? null : new HarmonyMethod(typeof(WorldGenPatches), prefix),
                postfix == null ? null : new HarmonyMethod(typeof(WorldGenPatches), postfix));
        }

        // --- what Valheim knew before the chunks --------------------------

        private static void Initialize_Prefix(World world) => Britannia.Activate(world);

        /// <summary>Valheim's own lakes are not pregenerated for a Britannia world.</summary>
        private static bool Pregenerate_Prefix(ref List<Vector2> ___m_lakes)
        {
            // Every prefix first checks for an active scenario and otherwise lets Valheim's own
            // code run, so ordinary worlds are untouched.
            if (Britannia.Active == null) return true;
            ___m_lakes = new List<Vector2>();
            return false;
        }

        // --- the questions ------------------------------------------------

        private static bool GetForestFactor_Prefix(Vector3 pos, ref float __result)
        {
            if (Britannia.Active == null) return true;
            __result = Britannia.ShapeAt(pos.x, pos.z).ForestFactor(pos.x, pos.z);
            return false;
        }

        private static bool GetBiome_Prefix(float wx, float wy, ref Heightmap.Biome __result)
        {
            if (Britannia.Active == null) return true;
            __result = (Heightmap.Biome)Britannia.ShapeAt(wx, wy).Biome(wx, wy);
            return false;
        }

        private static bool GetBiomeHeight_Prefix(float wx, float wy, ref Color mask, ref float __result)
        {
            if (Britannia.Active == null) return true;

            var shape = Britannia.ShapeAt(wx, wy);
            // The mask is written whenever a scenario is active; paint with no known colour gives
            // black.
            mask = PaintColour(shape.PaintAt(wx, wy));
            // For ash tiles the alpha channel carries the lava amount from the scenario, replacing
            // whatever alpha the paint colour had.
            if (shape.Biome(wx, wy) == VBiome.AshLands) mask.a = shape.Lava(wx, wy);

            // Scenario heights are lifted by thirty metres, so a scenario height of 0 comes out as
            // 30.
            __result = Britannia.SeaLevel + shape.Height(wx, wy);
            return false;
        }

        private static Color PaintColour(Paint paint)
        {
            switch (paint)
            {
                case Paint.Dirt:
                    return Heightmap.m_paintMaskDirt;
                case Paint.Cultivated:
                    return Heightmap.m_paintMaskCultivated;
                case Paint.Paved:
                    return Heightmap.m_paintMaskPaved;
                default:
                    return Color.black;
            }
        }

        private static void GenerateSeed_Postfix(ref string __result)
        {
            if (!Plugin.NewWorldsAreBritannia.Value || Plugin.U5 == null) return;
            // The seed is "Britannia" plus one character from this set, for example "BritanniaK";
            // the set leaves out I, O, 0 and 1.
            __result = "Britannia" + "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[
                Random.Range(0, "ABCDEFGHJKLMNPQRSTUVWXYZ23456789".Length)];
        }

        // --- the starting point and the signs -----------------------------

        private static bool GenerateLocation_Prefix(ZoneSystem __instance, ZoneSystem.ZoneLocation location,
            ZPackage iterationsPkg, ref IEnumerator __result)
        {
            // A scenario that failed to load also suppresses Valheim's location placement, so
            // nothing is generated into a world that will not be Britannia.
            if (Britannia.Active == null && Britannia.Failure == null) return true;

            // Valheim drives this generator across several frames and keeps
            // going back for work; a zero budget finishes it at once.
            iterationsPkg.Write(0);
            // The budget just written is read back from the start, so the package must be rewound
            // after the write.
            iterationsPkg.SetPos(0);
            __result = Empty();
            if (Britannia.Active == null) return false;

            // Only the start location is placed, once, at the scenario's spawn point.
            if (location == null || Game.instance == null || location.m_prefab.Name != Game.instance.m_StartLocation)
                return false;

            var found = new List<ZoneSystem.LocationInstance>();
            // A start location already on record means it was placed in an earlier session;
            // placing it again would make a second one.
            if (__instance.FindLocations(location.m_prefab.Name, ref found) && found.Count > 0) return false;

            var spawn = Britannia.SpawnPoint();
            // When the start town is built, the location is registered as
            // already generated, so the temple is not spawned.
            var templeInTheTown = Settlements.IsBuilt(Plugin.SpawnLocation.Value);
            // The method is looked up once and cached; if it were missing, Invoke on null would
            // throw here.
            registerLocation = registerLocation
                                ?? AccessTools.Method(typeof(ZoneSystem), "RegisterLocation");
            registerLocation.Invoke(__instance, new object[] {location, spawn, templeInTheTown});

            Plugin.Log.LogInfo(
                $"Start location placed at {(Settlements.IsBuilt(Plugin.SpawnLocation.Value) ? Plugin.U5.Location(Plugin.SpawnLocation.Value).Name : "the start tile")} "
                + $"{spawn} (temple {(templeInTheTown ? "not spawned" : "spawned")}, "
                + $"iconAlways {location.m_iconAlways}, iconPlaced {location.m_iconPlaced})");
            return false;
        }

        /// <summary>
        /// Said on screen every ten seconds when the scenario cannot be read,
        /// instead of in one log line nobody sees; the zone system waits meanwhile.
        /// </summary>
        private static bool ZoneUpdate_Prefix()
        {
            if (Britannia.Failure == null) return true;
            // Time.time starts near zero and nextWarning starts at zero, so the first warning
            // shows at once once the HUD exists.
            if (Time.time >= nextWarning && MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    "Bretaheim: " + Britannia.Failure, 0, null, false, true);
                nextWarning = Time.time + 10f;
            }

            // Returning false skips every zone update while the failure stands.
            return false;
        }

        private static IEnumerator Empty()
        {
            yield break;
        }
    }
}
