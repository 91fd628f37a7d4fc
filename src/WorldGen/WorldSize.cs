using System.Collections.Generic;
using System.Reflection.Emit;
using Bretaheim.WorldGen.Core;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// The Underworld reaches past the edge of Valheim's world. The edge kills
    /// the player (Player.EdgeOfWorldKill), it lowers the sea, it stops ships,
    /// and it changes the wind. With the Underworld present those decisions
    /// are taken away from the edge.
    /// </summary>
    public static class WorldSize
    {
        private static Harmony harmony;
        private static float originalPixelSize;

        /// <summary>True when there is an Underworld outside Valheim's edge to protect.</summary>
        public static bool Expanded
        {
            get { return Britannia.Active != null && Britannia.Under != null; }
        }

        /// <summary>
        /// The world edge, in metres from the middle. Ten thousand five hundred
        /// is Valheim's own; with the Underworld the edge is pushed out of reach.
        /// </summary>
        public static float WaterEdge()
        {
            // With the Underworld the edge is ten million metres, far past anything the map can
            // reach.
            return Expanded ? 1e+07f : 10500f;
        }

        public static void Install(Harmony h)
        {
            harmony = h;

            // The edge kills the player and pushes ships back.
            Patch(typeof(Player), "EdgeOfWorldKill", new[] {typeof(float)}, "Skip");
            Patch(typeof(Ship), "ApplyEdgeForce", new[] {typeof(float)}, "Skip");

            // Valheim lowers the sea by a hundred metres past 10500; that is undone.
            Patch(typeof(WaterVolume), "GetWaterSurface", new[] {typeof(Vector3), typeof(float)}, null, "GetWaterSurface_Postfix");

            // The wind blows differently out past the edge (EnvMan.UpdateWind
            // tests the distance to the middle against 10500).
            Patch(typeof(EnvMan), "UpdateWind", new[] {typeof(long), typeof(float)}, null, null, "Edge_Transpiler");

            // Valheim decides ash and the deep north by distance from the
            // middle; Britannia answers those questions itself.
            Patch(typeof(WorldGenerator), "IsAshlands", new[] {typeof(float), typeof(float)}, "IsAshlands_Prefix");
            // These patches share IsAshlands' arguments but the prefixes take only __result, which
            // Harmony permits.
            Patch(typeof(WorldGenerator), "IsDeepnorth", new[] {typeof(float), typeof(float)}, "IsDeepnorth_Prefix");
            Patch(typeof(WorldGenerator), "GetAshlandsOceanGradient", new[] {typeof(float), typeof(float)}, "AshlandsOceanGradient_Prefix");
            Patch(typeof(WorldGenerator), "DeepNorthWaveFade", new[] {typeof(float), typeof(float)}, "DeepNorthWaveFade_Prefix");

            // The minimap is scaled to the whole world, and a cached map made
            // at another scale is drawn again.
            Patch(typeof(Minimap), "Update", new System.Type[0], "MinimapUpdate_Prefix");
            Patch(typeof(Minimap), "TryLoadMinimapTextureData", new[] {typeof(int)}, "TryLoadMinimap_Prefix");
            Patch(typeof(Minimap), "GenerateWorldMap", new System.Type[0], null, "GenerateWorldMap_Postfix");
        }

        private static void Patch(System.Type type, string method, System.Type[] args, string prefix = null,
            string postfix = null, string transpiler = null)
        {
            // Unlike the world generator patches, a missing target here only warns; each edge
            // behaviour is given up on its own.
            var original = AccessTools.Method(type, method, args);
            if (original == null)
            {
                Plugin.Log.LogWarning($"World size: {type.Name}.{method} not found; the Underworld may meet Valheim's world edge there");
                return;
            }

            try
            {
                harmony.Patch(original,
                    prefix == null ? null : new HarmonyMethod(typeof(WorldSize), prefix),
                    postfix == null ? null : new HarmonyMethod(typeof(WorldSize), postfix),
                    transpiler == null ? null : new HarmonyMethod(typeof(WorldSize), transpiler));
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"World size: {type.Name}.{method} not patched: {e.Message}");
            }
        }

        /// <summary>Valheim's edge kills and ship brakes are skipped when the world is expanded.</summary>
        private static bool Skip()
        {
            // A false return skips Valheim's method only while the world is expanded.
            return !Expanded;
        }

        /// <summary>Undoes the drop of the sea past 10500 when the world is expanded.</summary>
        private static void GetWaterSurface_Postfix(Vector3 point, float ___m_forceDepth, ref float __result)
        {
            // Only the forced-depth case below zero is corrected, and only past 10500 metres,
            // matching the hundred metres Valheim takes off there.
            if (Expanded && ___m_forceDepth < 0f && Utils.LengthXZ(point) > 10500f)
                __result += 100f;
        }

        /// <summary>
        /// Every 10500 in the wind update is replaced by a call to WaterEdge;
        /// the log says so if none is found.
        /// </summary>
        private static IEnumerable<CodeInstruction> Edge_Transpiler(IEnumerable<CodeInstruction> code)
        {
            var edge = AccessTools.Method(typeof(WorldSize), "WaterEdge");
            var replaced = 0;
            foreach (var c in code)
            {
                // Only float constants equal to exactly 10500 are swapped; a call to the static
                // WaterEdge leaves one float on the stack just as the constant did.
                if (c.opcode == OpCodes.Ldc_R4 && c.operand is float f && f == 10500f)
                {
                    replaced++;
                    c.opcode = OpCodes.Call;
                    c.operand = edge;
                }

                // Every instruction is yielded, changed or not, so the method body keeps its
                // shape.
                yield return c;
            }

            // This runs after the last instruction has been handed back, when Harmony has drained
            // the sequence.
            if (replaced == 0)
                Plugin.Log.LogWarning("World size: EnvMan.UpdateWind has no 10500 any more (the edge wind is left alone)");
        }

        /// <summary>
        /// Ash only where the place lies in the Underworld and its map says ash.
        /// </summary>
        private static bool IsAshlands_Prefix(float x, float y, ref bool __result)
        {
            if (Britannia.Active == null) return true;
            var u = Britannia.Under;
            // Without an Underworld nothing is ash, even where the scenario's own tiles say ash.
            __result = u != null && Continents.InUnderworld(x, u.TileMetres)
                                 && u.Biome(x, y) == VBiome.AshLands;
            return false;
        }

        /// <summary>
        /// No deep north, and no ash sea gradient or wave fade, in a Britannia world.
        /// </summary>
        private static bool IsDeepnorth_Prefix(ref bool __result)
        {
            if (Britannia.Active == null) return true;
            __result = false;
            return false;
        }
        private static bool AshlandsOceanGradient_Prefix(ref float __result)
        {
            if (Britannia.Active == null) return true;
            // A fixed gradient of -20 is given in place of Valheim's distance-based one.
            __result = -20f;
            return false;
        }
        private static bool DeepNorthWaveFade_Prefix(ref double __result)
        {
            if (Britannia.Active == null) return true;
            __result = 0d;
            return false;
        }

        /// <summary>Half of the finished world in metres, from the middle.</summary>
        private static float MapHalf()
        {
            var u = Britannia.Under;
            // The 128 is half of the 256-tile core square, with the margin and fade tiles added
            // outside it.
            return u.OriginX + (128f + u.MarginTiles + u.FadeTiles) * u.TileMetres;
        }

        /// <summary>
        /// Coarser pixels so the whole world fits the minimap texture.
        /// </summary>
        private static void MinimapUpdate_Prefix(Minimap __instance)
        {
            // Valheim's own pixel size is captured on the first update, before this prefix ever
            // changes it, so it can be restored.
            if (originalPixelSize <= 0f) originalPixelSize = __instance.m_pixelSize;
            // The size is rounded up to tenths of a metre and never goes below Valheim's own; for
            // a 20000-metre half on a 2048 texture, 40000/2048 = 19.53, giving 19.6.
            var wanted = Expanded
                ? Mathf.Max(originalPixelSize, Mathf.Ceil(MapHalf() * 2f / __instance.m_textureSize * 10f) / 10f)
                : originalPixelSize;
            // Logged and set only on change, so the log line appears once per scale and not every
            // frame.
            if (__instance.m_pixelSize != wanted)
            {
                __instance.m_pixelSize = wanted;
                Plugin.Log.LogInfo($"Minimap: {wanted} m a pixel ({wanted * __instance.m_textureSize / 2000:0.0} km either way of the centre)");
            }
        }

        /// <summary>
        /// A cached map whose signature does not match this world and scale is
        /// refused, so the map is made again.
        /// </summary>
        private static bool TryLoadMinimap_Prefix(Minimap __instance, string ___m_cachedMinimapMetaPath, ref bool __result)
        {
            if (!Expanded || string.IsNullOrEmpty(___m_cachedMinimapMetaPath)) return true;

            string signature = null;
            try
            {
                // A missing or unreadable mark counts as no signature, so the cache is refused and
                // the map is rebuilt.
                signature = System.IO.File.Exists(___m_cachedMinimapMetaPath + ".u5")
                    ? System.IO.File.ReadAllText(___m_cachedMinimapMetaPath + ".u5")
                    : null;
            }
            catch (System.Exception)
            {
            }

            // A matching mark hands the load back to Valheim; Valheim decides whether the cached
            // texture itself is usable.
            if (signature == Signature(__instance))
                return true;

            Plugin.Log.LogInfo("Minimap: the cached map is not this one (Britannia and the Underworld); making it again");
            // Reporting no cache makes Valheim generate the map again, after which the postfix
            // writes a fresh mark.
            __result = false;
            return false;
        }

        /// <summary>Remember which scenario and scale made the map just written.</summary>
        private static void GenerateWorldMap_Postfix(Minimap __instance, string ___m_cachedMinimapMetaPath)
        {
            if (!Expanded || string.IsNullOrEmpty(___m_cachedMinimapMetaPath)) return;
            try
            {
                System.IO.File.WriteAllText(___m_cachedMinimapMetaPath + ".u5", Signature(__instance));
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Minimap: could not mark the cached map: " + e.Message);
            }
        }

        /// <summary>
        /// What has to be true of a cached map for it to be ours: the version
        /// that made it, and at what scale.
        /// </summary>
        private static string Signature(Minimap m)
        {
            // The pixel size is part of the signature, so a change of scale also invalidates the
            // cache.
            return $"Bretaheim 0.3.3 pixel {m.m_pixelSize:0.###}";
        }
    }
}
