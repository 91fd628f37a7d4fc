using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// Tunes the game's heightmap builder: its limit of ready areas is
    /// raised, and an area the game asks for is moved to the front of the
    /// work still to do.
    /// </summary>
    public static class TerrainQueue
    {
        // The ready-queue limit that replaces the game's 16.
        private const int KeepReady = 64;

        public static void Install(Harmony harmony)
        {
            // Both methods are private to the game and looked up by name; if either is gone
            // nothing is patched, so the game's own order and limit stay.
            var request  = AccessTools.Method(typeof(HeightmapBuilder), "RequestTerrainSync");
            var buildThr = AccessTools.Method(typeof(HeightmapBuilder), "BuildThread");
            if (request == null || buildThr == null)
            {
                Plugin.Log.LogWarning("TerrainQueue: HeightmapBuilder has changed; left as it is");
                return;
            }
            harmony.Patch(request,
                prefix: new HarmonyMethod(typeof(TerrainQueue), nameof(RequestTerrainSync_Prefix)));
            harmony.Patch(buildThr,
                transpiler: new HarmonyMethod(typeof(TerrainQueue), nameof(BuildThread_Transpiler)));
        }

        // Where the game asks for an area, it is put right behind the one
        // being worked on. An area already at the front is not moved, and
        // nothing is cancelled.
        private static void RequestTerrainSync_Prefix(HeightmapBuilder __instance,
            Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
        {
            // The game's own lock guards both lists, which the build thread reads as well, so
            // every test and move happens inside it.
            Traverse t = Traverse.Create(__instance);
            object o = t.Field("m_lock").GetValue();
            var ready = t.Field("m_ready").GetValue<List<HeightmapBuilder.HMBuildData>>();
            var queue = t.Field("m_toBuild").GetValue<List<HeightmapBuilder.HMBuildData>>();
            if (o == null || ready == null || queue == null) return;
            lock (o)
            {
                // Already built is left alone. This is the game's own test.
                foreach (var built in ready)
                    if (built.IsEqual(center, width, scale, distantLod, worldGen)) return;

                int at = queue.FindIndex(b => b.IsEqual(center, width, scale, distantLod, worldGen));
                // Index 0 is the area being built, and index 1 is already next, so moving either
                // would gain nothing.
                if (at >= 0 && at <= 1) return;  // being worked on now, or already near the front

                // An area not yet queued is created here, and the game's own method then finds it
                // queued and does not add it twice.
                var data = at >= 0 ? queue[at] : new HeightmapBuilder.HMBuildData(center, width, scale, distantLod, worldGen);
                if (at >= 0) queue.RemoveAt(at);
                // Min keeps the insert valid on an empty queue, where it goes to index 0.
                queue.Insert(Mathf.Min(1, queue.Count), data);
            }
        }

        private static IEnumerable<CodeInstruction> BuildThread_Transpiler(
            IEnumerable<CodeInstruction> code)
        {
            int changed = 0;
            foreach (var c in code)
            {
                // The limit may be loaded as a short or a full constant; both become a full Ldc_I4
                // so 64 fits in any case.
                if ((c.opcode == System.Reflection.Emit.OpCodes.Ldc_I4_S
                                || c.opcode == System.Reflection.Emit.OpCodes.Ldc_I4)
                    && System.Convert.ToInt32(c.operand) == 16)
                {
                    c.opcode = System.Reflection.Emit.OpCodes.Ldc_I4;
                    c.operand = KeepReady;
                    changed++;
                }
                yield return c;
            }
            // Any other count means the method no longer matches the expected shape: none means no
            // limit raised, more means other 16s changed too.
            if (changed != 1)
                Plugin.Log.LogWarning($"TerrainQueue: expected one ready-queue limit in BuildThread, changed {changed}");
        }
    }
}
