using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// Soft borders. Vanilla picks a biome per heightmap vertex and fills the whole quad with it, which is where the straight seams down a continent
    /// come from. Here the vertex colours are recomputed as blurred, interpolated blends of the biomes around them - and the terrain shader already
    /// renders <c>colors.rgb</c> as the splat weights - and <see cref="Heightmap.GetBiome"/> answers with the world shape's own biome at the point.
    /// </summary>
    public static class BiomeBlend
    {
        /// <summary>Spacing of the biome samples, in metres.</summary>
        const float Step = 4f;

        /// <summary>Biome samples either side of a tile along each axis, and the reach of the blur.</summary>
        const int Radius = 2;

        public static void Install(Harmony harmony)
        {
            try
            {
                var rebuild = AccessTools.Method(typeof(Heightmap), "RebuildRenderMesh") ?? throw new MissingMethodException("Heightmap", "RebuildRenderMesh");
                var getBiome = AccessTools.Method(typeof(Heightmap), nameof(Heightmap.GetBiome), new[] { typeof(Vector3), typeof(float), typeof(bool) }) ?? throw new MissingMethodException("Heightmap", "GetBiome");

                harmony.Patch(rebuild, postfix: new HarmonyMethod(typeof(BiomeBlend), nameof(RebuildRenderMesh_Postfix)));
                harmony.Patch(getBiome, prefix: new HarmonyMethod(typeof(BiomeBlend), nameof(GetBiome_Prefix)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Soft biome borders not installed: {e.Message}");
            }
        }

        /// <summary>Hard borders after all.</summary>
        static bool GetBiome_Prefix(Vector3 point, ref Heightmap.Biome __result)
        {
            // Without an active Britannia world vanilla answers as usual.
            if (Britannia.Active == null) return true;
            __result = (Heightmap.Biome)Britannia.ShapeAt(point.x, point.z).Biome(point.x, point.z);
            return false;
        }

        static readonly List<Color32> colours = new();

        /// <summary>
        /// After the mesh is built: samples the biomes every 4 m around the tile, blurs them, and gives each vertex the colour interpolated
        /// from the blurred samples around it.
        /// </summary>
        static void RebuildRenderMesh_Postfix(Heightmap __instance, Mesh ___m_renderMesh, int ___m_width, float ___m_scale, bool ___m_isDistantLod)
        {
            // Distant level-of-detail tiles keep vanilla colours; only near tiles are blended.
            if (Britannia.Active == null | ___m_isDistantLod || ___m_renderMesh == null) return;

            var shape = Britannia.ShapeAt(__instance.transform.position);
            float size = ___m_width * ___m_scale;
            var origin = __instance.transform.position - new Vector3(size / 2, 0, size / 2);
            // A 64 m tile gives 16 + 1 sample steps plus 2 samples of margin on each side: g = 21,
            // so the blur at the edges still reaches biomes outside the tile.
            int g = Mathf.CeilToInt(size / Step) + 1 + 2 * Radius;

            // a separable box blur of the biome samples before interpolating between them
            var raw = new Color[g * g];
            for (int z = 0; z < g; z++)
                for (int x = 0; x < g; x++)
                    raw[z * g + x] = Heightmap.GetBiomeColor((Heightmap.Biome)shape.Biome(origin.x + (x - Radius) * Step, origin.z + (z - Radius) * Step));

            // Blurring rows and then columns gives the same 5 × 5 box as blurring both at once, at
            // 10 samples per point instead of 25.
            var blurred = Box(Box(raw, g, 1, 0), g, 0, 1);

            int n = ___m_width + 1;
            colours.Clear();
            for (int z = 0; z < n; z++)
                for (int x = 0; x < n; x++)
                {
                    float fx = x * ___m_scale / Step + Radius;
                    float fz = z * ___m_scale / Step + Radius;
                    // Clamped to g - 2 so the +1 neighbours below stay inside the sample grid at
                    // the far edge.
                    int i = Mathf.Min((int)fx, g - 2);
                    int j = Mathf.Min((int)fz, g - 2);
                    float tx = fx - i, tz = fz - j;

                    var a = Color.Lerp(blurred[j * g + i], blurred[j * g + i + 1], tx);
                    var b = Color.Lerp(blurred[(j + 1) * g + i], blurred[(j + 1) * g + i + 1], tx);
                    colours.Add(Color.Lerp(a, b, tz));
                }

            // Colours are written only when their count matches the mesh; otherwise the mesh keeps
            // vanilla colours.
            if (colours.Count == ___m_renderMesh.vertexCount) ___m_renderMesh.SetColors(colours);
        }

        /// <summary>5-tap box blur along one axis, given by <paramref name="dx"/> and <paramref name="dy"/>.</summary>
        static Color[] Box(Color[] src, int g, int dx, int dy)
        {
            var dst = new Color[src.Length];
            for (int z = 0; z < g; z++)
                for (int x = 0; x < g; x++)
                {
                    var sum = Color.clear;
                    for (int k = -Radius; k <= Radius; k++)
                    {
                        // Indices past the grid edge are clamped, so border samples repeat instead
                        // of falling outside the array.
                        int cx = Mathf.Clamp(x + k * dx, 0, g - 1), cz = Mathf.Clamp(z + k * dy, 0, g - 1);
                        sum += src[cz * g + cx];
                    }
                    dst[z * g + x] = sum / (2 * Radius + 1);
                }
            return dst;
        }
    }
}
