using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.DevTools
{
  /// <summary>
  /// A hitch names nothing by itself: every frame that takes too long logs how each
  /// instrumented piece of work spent it, and every call that took longer than
  /// <see cref="SlowCallMs"/> logs what called it.
  /// </summary>
  public class LoadProfiler : MonoBehaviour
  {
    // A frame at least this long is logged as a hitch.
    private const double HitchMs = 150;

    // A call at least this long logs where it came from.
    private const double SlowCallMs = 500;

    /// <summary>
    /// The methods whose time is booked per frame: zone population, vegetation, terrain,
    /// scene object creation, the settlement work and the world map.
    /// </summary>
    private static readonly (Type owner, string method)[] Timed =
    {
      (typeof(ZoneSystem), "SpawnZone"),
      (typeof(ZoneSystem), "PlaceVegetation"),
      (typeof(Heightmap), "Generate"),
      (typeof(HeightmapBuilder), "RequestTerrainSync"),
      (typeof(Heightmap), "ApplyModifiers"),
      (typeof(ZNetScene), "CreateDestroyObjects"),
      (typeof(ZNetScene), "CreateObject"),
      (typeof(Bretaheim.WorldGen.Settlements), "PlaceLocations_Postfix"),
      (typeof(Bretaheim.WorldGen.TownsfolkSpawner), "Spawn"),
      (typeof(Bretaheim.WorldGen.U5Structure), "Build"),
      (typeof(Bretaheim.WorldGen.Settlements), "Prepare"),
      (typeof(Minimap), "GenerateWorldMap"),
      (typeof(Bretaheim.WorldGen.TownWatch), "Tick"),
      (typeof(Bretaheim.WorldGen.Core.TownPath), "Find"),
    };

    private static readonly Dictionary<string, (double ms, int calls)> frame = new();

    public static void Install(Harmony harmony)
    {
      HarmonyMethod prefix = new(typeof(LoadProfiler), nameof(Prefix));
      HarmonyMethod postfix = new(typeof(LoadProfiler), nameof(Postfix));
      // Every declared, non-abstract overload with the name is patched, and each books under the
      // same key.
      foreach ((Type owner, string name) in Timed)
        foreach (MethodInfo method in AccessTools.GetDeclaredMethods(owner).Where(m =>
                   m.Name == name && !m.IsAbstract))
          harmony.Patch(method, prefix: prefix, postfix: postfix);
    }

    /// <summary>
    /// The start timestamp travels to the postfix through Harmony's __state, so nested and
    /// recursive calls each keep their own start.
    /// </summary>
    private static void Prefix(out long __state) => __state = Stopwatch.GetTimestamp();

    // The original method is already resolved to its own declaring type, so a game class
    // reached only by inheritance does not book its time under every patched base in its chain.
    private static void Postfix(long __state, MethodBase __originalMethod, object __instance)
    {
      // Ticks to milliseconds: 15,000,000 ticks at a frequency of 10,000,000 per second gives 1500
      // ms.
      double ms = (Stopwatch.GetTimestamp() - __state) * 1000.0 / Stopwatch.Frequency;
      string key = $"{__originalMethod.DeclaringType.Name}.{__originalMethod.Name}";
      // A key not yet booked this frame reads as (0, 0), so the first call stores its own time and
      // a count of one.
      frame.TryGetValue(key, out (double ms, int calls) booked);
      frame[key] = (booked.ms + ms, booked.calls + 1);
      // A slow call is named at the moment it is spent: what was calling it is what the
      // per-frame totals lose.
      if (ms >= SlowCallMs)
      {
        // The null check uses Unity's overloaded comparison, so a destroyed component gives no
        // detail instead of throwing on name or transform.
        string detail = __instance is Component where && where != null
                          ? $" on {where.name} at {where.transform.position}" +
                            (__instance is Heightmap lod ? $" (distant LOD {lod.IsDistantLod})" : "")
                          : "";
        // For the terrain builder, what is still queued when it returns.
        if (__instance is HeightmapBuilder terrain)
          detail = $" (afterwards {Traverse.Create(terrain).Field("m_toBuild").GetValue<ICollection>()?.Count} to build, " +
                   $"{Traverse.Create(terrain).Field("m_ready").GetValue<ICollection>()?.Count} ready)";
        // Skipping one frame leaves this postfix out of the trace and starts it at what called the
        // method.
        Plugin.Log.LogInfo($"slow call {key} {ms:0} ms{detail}\n{new StackTrace(1)}");
      }
    }

    /// <summary>Structure pieces reported as built during the current frame.</summary>
    private static int structureObjects, structureRenderers, structureColliders;

    /// <summary>
    /// Counts add up until the next LateUpdate, so several builds within one frame report as one
    /// sum.
    /// </summary>
    public static void Built(int objects, int renderers, int colliders)
    {
      structureObjects += objects;
      structureRenderers += renderers;
      structureColliders += colliders;
    }

    private readonly Stopwatch since = Stopwatch.StartNew();

    private void LateUpdate()
    {
      // Measured from the previous LateUpdate, so the span covers the whole frame, including the
      // timed work that ran before this call.
      double total = since.Elapsed.TotalMilliseconds;
      since.Restart();
      if (total >= HitchMs)
      {
        // Methods called from inside other timed methods are left out of this sum so their time is
        // not counted twice under a caller's total; the remainder is what no timed method accounts
        // for.
        double booked = frame
                        .Where(kv => kv.Key is not ("ZNetScene.CreateObject" or "ZoneSystem.PlaceVegetation"
                                 or "HeightmapBuilder.RequestTerrainSync" or "Heightmap.ApplyModifiers"
                                 or "Heightmap.Generate"
                                 or "TownsfolkSpawner.Spawn"
                                 or "Settlements.PlaceLocations_Postfix"))
                        .Sum(kv => kv.Value.ms);
        string booking = string.Join(", ", frame.OrderByDescending(kv => kv.Value.ms).Select(kv =>
          $"{kv.Key} {kv.Value.ms:0} ms ×{kv.Value.calls}"));
        string built = structureObjects > 0
                         ? $"; structures built {structureObjects} objects, {structureRenderers} renderers, {structureColliders} colliders"
                         : "";
        // Clamped at zero because timed work running in overlap can book more than the frame took.
        Plugin.Log.LogInfo($"hitch {total:0} ms: {(booking.Length > 0 ? booking : "nothing timed")}{built}; other ≈ {Math.Max(0, total - booked):0} ms");
      }

      // Totals reset every frame, hitch or not, so a logged frame shows only what that frame
      // spent.
      frame.Clear();
      structureObjects = structureRenderers = structureColliders = 0;
    }
  }
}
