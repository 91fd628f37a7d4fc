/*
 * Two Harmony postfixes dress Britannia's terrain. The one on ClutterSystem.Awake adds a lily
 * clutter entry copied from the game's existing water lily entry, and WorldChanged switches it
 * with Britannia.Active. The one on ZoneSystem.PlaceLocations runs for zones built in Full or
 * Ghost mode while Britannia is active. It adds clear areas along paths and places prefabs that
 * the dressing table picks per grid cell, skipping settlements. The dressing table is read from
 * dressing.json on first use and kept; a failed read leaves an empty table.
 */
using System;
using System.Collections;
using System.Linq;
using Bretaheim.Data;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Bretaheim.WorldGen;

public static class RiverBanks
{
    private const string LilyClutterName = "u5_river_lilies";

    /// <summary>
    /// Loaded on the first zone placement and kept afterwards. It is an empty Dressing when the
    /// file could not be read or parsed.
    /// </summary>
    private static Bretaheim.WorldGen.Core.Dressing dressing;
    /// <summary>
    /// Looked up by name and cached; while it is null the lookup is tried again on each call, and
    /// road clearing is skipped.
    /// </summary>
    private static Type clearAreaType;

    public static void Install(Harmony harmony)
    {
        try
        {
            // A missing method becomes an exception that is caught below. If the first patch
            // succeeds and the second method is missing, the first patch stays installed and only
            // a warning is logged.
            harmony.Patch(AccessTools.Method(typeof(ClutterSystem), "Awake") ?? throw new MissingMethodException("ClutterSystem", "Awake"),
                          postfix: new HarmonyMethod(typeof(RiverBanks), nameof(ClutterAwake_Postfix)));
            harmony.Patch(AccessTools.Method(typeof(ZoneSystem), "PlaceLocations") ?? throw new MissingMethodException("ZoneSystem", "PlaceLocations"),
                          postfix: new HarmonyMethod(typeof(RiverBanks), nameof(PlaceLocations_Postfix)));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"River banks not installed: {ex.Message}");
        }
    }

    /// <summary>
    /// Adds a copy of Valheim's water lily clutter, enabled only while Britannia is active.
    /// </summary>
    private static void ClutterAwake_Postfix(ClutterSystem __instance)
    {
        // Stops a second entry being added if Awake runs again.
        if (__instance.m_clutter.Any(c => c.m_name == LilyClutterName))
        {
            return;
        }

        // Takes the first entry whose prefab name contains "waterlil", ignoring case.
        ClutterSystem.Clutter source = __instance.m_clutter.FirstOrDefault(c => c.m_prefab != null
                                                                              && c.m_prefab.name.IndexOf("waterlil", StringComparison.OrdinalIgnoreCase) >= 0);
        if (source == null)
        {
            Plugin.Log.LogWarning("River lilies: Valheim's water lily clutter not found");
            return;
        }

        var clutter = new ClutterSystem.Clutter();
        // Copies every instance field declared on Clutter except List<GameObject> fields, which
        // keep the new instance's defaults. Reference-typed fields end up shared with the source
        // entry.
        foreach (System.Reflection.FieldInfo field in AccessTools.GetDeclaredFields(typeof(ClutterSystem.Clutter)))
        {
            if (!field.IsStatic && field.FieldType != typeof(System.Collections.Generic.List<GameObject>))
            {
                field.SetValue(clutter, field.GetValue(source));
            }
        }

        clutter.m_name = LilyClutterName;
        clutter.m_enabled = Britannia.Active != null;
        clutter.m_biome = (Heightmap.Biome)511;
        clutter.m_minAlt = -1.6f;
        clutter.m_maxAlt = -0.25f;
        clutter.m_snapToWater = true;
        clutter.m_minOceanDepth = clutter.m_maxOceanDepth = 0f;
        clutter.m_minVegetation = clutter.m_maxVegetation = 0f;
        clutter.m_onCleared = clutter.m_onUncleared = true;
        clutter.m_maxTilt = 35f;
        clutter.m_inForest = true;
        clutter.m_forestTresholdMin = 0f;
        clutter.m_forestTresholdMax = 9f;

        __instance.m_clutter.Add(clutter);
        Plugin.Log.LogInfo($"River lilies added (copy of {source.m_name})");
    }

    /// <summary>Switches the lilies on or off with the active world.</summary>
    public static void WorldChanged()
    {
        // Null when there is no ClutterSystem yet or the lily entry was never added.
        ClutterSystem.Clutter lilies = ClutterSystem.instance?.m_clutter
                                           .FirstOrDefault(c => c.m_name == LilyClutterName);
        if (lilies != null)
        {
            lilies.m_enabled = Britannia.Active != null;
        }
    }

    /// <summary>
    /// The parameter names match those of PlaceLocations, which Harmony uses to pass in the
    /// original arguments.
    /// </summary>
    private static void PlaceLocations_Postfix(Vector2s zoneID, IList clearAreas,
                                               ZoneSystem.SpawnMode mode,
                                               System.Collections.Generic.List<GameObject> spawnedObjects)
    {
        // Other spawn modes and worlds other than Britannia are left alone.
        if (Britannia.Active == null || (mode != ZoneSystem.SpawnMode.Full && mode != ZoneSystem.SpawnMode.Ghost))
        {
            return;
        }

        clearAreaType = clearAreaType ?? AccessTools.Inner(typeof(ZoneSystem), "ClearArea");
        // The code treats this as the zone centre, so half = 32 gives a 64-unit square.
        Vector3 zone = ZoneSystem.GetZonePos(zoneID);
        Bretaheim.WorldGen.Core.BritanniaShape shape = Britannia.ShapeAt(zone);
        const float half = 32f;

        // Keep the roads clear.
        if (clearAreaType != null)
        {
            foreach ((float x, float z, float radius) in shape.PathPoints(zone.x - half, zone.z - half,
                                                                          zone.x + half, zone.z + half))
            {
                // Each path point becomes a clear area 2.5 units wider than its radius.
                clearAreas.Add(Activator.CreateInstance(clearAreaType, new Vector3(x, 0, z), radius + 2.5f));
            }
        }

        if (dressing == null)
        {
            try
            {
                string path = System.IO.Path.Combine(Plugin.PluginDirectory, "mappings", "dressing.json");
                dressing = Bretaheim.WorldGen.Core.Dressing.Parse(System.IO.File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"dressing.json: {ex.Message}");
                dressing = new Bretaheim.WorldGen.Core.Dressing();
            }
        }

        const float pitch = Bretaheim.WorldGen.Core.Dressing.Cell;

        float left = zone.x - half, right = zone.x + half;
        float near = zone.z - half, far = zone.z + half;
        // One extra column and row is scanned on the low side. For example, with a pitch of 4 and
        // left = -32, columns run from -9 to 8. Picked points outside the half-open zone bounds
        // are dropped below, so a point on a shared edge is placed by only one zone.
        int firstCol = Mathf.FloorToInt(left / pitch) - 1;
        int lastCol = Mathf.FloorToInt(right / pitch);
        int firstRow = Mathf.FloorToInt(near / pitch) - 1;
        int lastRow = Mathf.FloorToInt(far / pitch);

        int placed = 0;
        for (int row = firstRow; row <= lastRow; row++)
        {
            for (int col = firstCol; col <= lastCol; col++)
            {
                // Pick returns null for cells with nothing to place and gives the world position,
                // height and yaw of the choice.
                string prefab = dressing.Pick(shape, col, row, out float x, out float z, out float height, out float turn);
                if (prefab == null || x < left || x >= right || z < near || z >= far)
                {
                    continue;
                }

                if (InSettlement(shape, x, z))
                {
                    continue;
                }

                GameObject prefabObject = ZNetScene.instance.GetPrefab(prefab);
                if (prefabObject == null)
                {
                    continue;
                }

                // In Ghost mode the object is made between StartGhostInit and FinishGhostInit and
                // handed back through spawnedObjects. In Full mode it is just instantiated.
                if (mode == ZoneSystem.SpawnMode.Ghost)
                {
                    ZNetView.StartGhostInit();
                }

                // Objects stand at sea level plus the land's height there.
                var o = UnityEngine.Object.Instantiate(prefabObject, new Vector3(x, Britannia.SeaLevel + height, z),
                                                       Quaternion.Euler(0, turn, 0));

                if (mode == ZoneSystem.SpawnMode.Ghost)
                {
                    spawnedObjects.Add(o);
                    ZNetView.FinishGhostInit();
                }

                placed++;
            }
        }

        if (placed > 0)
        {
            Plugin.Log.LogDebug($"Zone {zoneID}: {placed} edge plants and rocks");
        }
    }

    /// <summary>
    /// Square test: the point is inside when it lies within Half + Blend of the centre on both
    /// axes. For example, with Half 10 and Blend 5, a point 12 east and 14 north gives max 14 &lt;
    /// 15, so it counts as inside.
    /// </summary>
    private static bool InSettlement(Bretaheim.WorldGen.Core.BritanniaShape shape, float x, float z)
    {
        foreach (Bretaheim.WorldGen.Core.SettlementSite site in shape.Sites)
        {
            if (Math.Max(Math.Abs(x - site.CentreX), Math.Abs(z - site.CentreZ)) < site.Half + site.Blend)
            {
                return true;
            }
        }

        return false;
    }
}
