/*
 * Hooks ZNetScene.Awake with a Harmony postfix so it can inspect prefabs once the scene has
 * registered them. When the SelfTest setting is on, the postfix runs a series of checks and writes
 * them to the plugin log. These cover hierarchies, piece names, looks applied to detached
 * instances, seat attach points, layer collisions, a posed drawbridge, bed height profiles and
 * banner uvs. Separately, it reads the comma-separated DumpPieceGeometry list and writes snap
 * points, collider bounds, category and material for each prefab it finds as JSON to
 * u5_piece_geometry.json under the BepInEx root. Install must run before ZNetScene awakes, or the
 * postfix never fires.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using Bretaheim.WorldGen;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.DevTools;

// Dev tool: writes the construction geometry (snap points, collider bounds, category, material) of the prefabs
// named in DumpPieceGeometry (comma-separated prefab names, * for all pieces) as JSON next to the BepInEx folder.
// SelfTest = true additionally checks the named mechanisms and logs details of selected prefabs.
public static class PieceGeometryDump
{
    public static void Install(Harmony harmony)
    {
        // ZNetScene.Awake postfix
        MethodInfo awake = AccessTools.Method(typeof(ZNetScene), "Awake");
        // If AccessTools cannot resolve Awake, no patch is applied and neither the self test nor
        // the dump ever runs, without any error.
        if (awake != null)
            harmony.Patch(awake, postfix: new HarmonyMethod(typeof(PieceGeometryDump), nameof(Awake_Postfix)));
    }

    /// <summary>
    /// Logs every transform of the prefab, inactive ones included, with its path, activity, local
    /// position, scale, materials, mesh data and other components. It also exports readable meshes
    /// named "high" as .obj files.
    /// </summary>
    private static void LogHierarchy(GameObject prefab)
    {
        if (prefab == null) return;
        StringBuilder sb = new("hierarchy " + prefab.name + ":");
        foreach (Transform tr in prefab.GetComponentsInChildren<Transform>(true))
        {
            string path = tr == prefab.transform ? "." : tr.name;
            // Prepends parent names up to, but not including, the prefab root, so a child "high"
            // under "New" is logged as "New/high" and the root itself as ".".
            for (Transform p = tr.parent; p != null && p != prefab.transform; p = p.parent) path = p.name + "/" + path;
            Renderer r = tr.GetComponent<Renderer>();
            sb.Append($"\n  {path} active={tr.gameObject.activeSelf} pos={tr.localPosition} scale={tr.localScale}");
            // A null material slot is printed as "null" rather than dropped, so slot positions
            // stay comparable with the mesh's submeshes.
            if (r != null) sb.Append($" renderer[{string.Join(",", r.sharedMaterials.Select(m => m == null ? "null" : $"{m.name}/{m.shader?.name}"))}]");
            MeshFilter mf = tr.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null) sb.Append($" mesh {mf.sharedMesh.name} readable={mf.sharedMesh.isReadable} bounds={mf.sharedMesh.bounds.min}..{mf.sharedMesh.bounds.max}");
            foreach (Component c in tr.GetComponents<Component>())
                if (c is not Transform and not Renderer and not MeshFilter) sb.Append(" " + c.GetType().Name);
        }
        // Readable "high" meshes are written as .obj next to the log
        foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            if (mf.sharedMesh != null && mf.sharedMesh.isReadable && mf.name == "high")
            {
                // Vertices are written with invariant culture so decimals use dots. Face indices
                // are shifted by one because .obj counts from 1, so triangle 0,1,2 becomes "f 1 2
                // 3".
                StringBuilder obj = new();
                foreach (Vector3 v in mf.sharedMesh.vertices) obj.Append(FormattableString.Invariant($"v {v.x} {v.y} {v.z}\n"));
                int[] tris = mf.sharedMesh.triangles;
                for (int i = 0; i < tris.Length; i += 3) obj.Append($"f {tris[i] + 1} {tris[i + 1] + 1} {tris[i + 2] + 1}\n");
                // The file name is prefab, parent and mesh name joined by underscores; a missing
                // parent leaves an empty part, and a file with the same name is overwritten.
                File.WriteAllText(Path.Combine(Paths.BepInExRootPath, prefab.name + "_" + mf.transform.parent?.name + "_" + mf.name + ".obj"), obj.ToString());
            }
        // Fireplace settings: enabled object, cover check, terrain offset, smoke and fuel
        Fireplace fp = prefab.GetComponent<Fireplace>();
        if (fp != null)
            sb.Append($"\n  fire: enabled={fp.m_enabledObject?.name} disableCover={fp.m_disableCoverCheck} coverOffset={fp.m_coverCheckOffset} terrainOffset={fp.m_checkTerrainOffset} smoke={fp.m_smokeSpawner != null} secPerFuel={fp.m_secPerFuel}");
        Plugin.Log.LogInfo(sb.ToString());
    }

    // Applies a look to a detached instance of the prefab and logs the visible meshes, their materials and textures.
    private static void TestLook(GameObject prefab, string look)
    {
        // The flag is set only around Instantiate, so the copy comes up without its network view
        // initialising, and is reset straight after.
        if (prefab == null) return;
        ZNetView.m_forceDisableInit = true;
        GameObject g = UnityEngine.Object.Instantiate(prefab);
        ZNetView.m_forceDisableInit = false;
        try
        {
            // Any exception from applying the look or reading the meshes is logged, and the
            // instance is still destroyed because Destroy follows the catch.
            Looks.Apply(g, look);
            StringBuilder sb = new("look " + look + " on " + prefab.name + ":");
            foreach (MeshFilter mf in g.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh != null && mf.GetComponent<Renderer>()?.enabled == true && mf.gameObject.activeInHierarchy)
                {
                    Material mat = mf.GetComponent<Renderer>().sharedMaterial;
                    sb.Append($" {mf.name}={mf.sharedMesh.triangles.Length / 3}tris z>={mf.sharedMesh.bounds.min.z:0.00} y<={mf.sharedMesh.bounds.max.y:0.00} mat={mat?.name}");
                    if (mat != null) sb.Append(" tex[" + string.Join(",", mat.GetTexturePropertyNames().Select(t => t + "=" + mat.GetTexture(t)?.name)) + "]");
                }
            // Records whether the instance carries a Smelter or FountainDrink component after the
            // look has been applied.
            sb.Append($" smelter={g.GetComponent<Smelter>() != null} drink={g.GetComponent<FountainDrink>() != null}");
            Plugin.Log.LogInfo(sb.ToString());
        }
        catch (Exception ex) { Plugin.Log.LogError($"look {look} on {prefab.name}: {ex}"); }
        UnityEngine.Object.Destroy(g);
    }

    private static void Awake_Postfix(ZNetScene __instance)
    {
        if (Plugin.SelfTest.Value) Structures.SelfTest("stone_wall_2x1", "stone_fence", "darkwood_roof", "piece_grausten_roof_45", "piece_grausten_roof_45_corner", "forge_ext1", "forge_ext2", "forge_ext3", "forge_ext4", "forge_ext5", "forge_ext6", "piece_bathtub");
        if (Plugin.SelfTest.Value)
        {
            // GetPrefab results go straight to LogHierarchy, which returns without logging for
            // names the scene does not know.
            foreach (string building in new[] { "piece_bathtub", "piece_walltorch", "SwampTree1", "itemstand", "piece_banner01", "Candle_resin",
                "piece_chest_wood", "piece_bed02", "bed", "Player" }) LogHierarchy(__instance.GetPrefab(building));
            // Piece names (raw and localized) and item stand settings
            foreach (string building in new[] { "forge_ext1", "forge_ext2", "forge_ext3", "forge_ext4", "forge_ext5", "forge_ext6", "piece_brazierfloor01", "piece_brazierfloor02", "piece_brazierceiling01", "itemstand", "itemstandh" })
            {
                // Null-conditionals let unknown prefabs log empty names. The localized name is
                // only looked up when a Piece exists.
                Piece piece = __instance.GetPrefab(building)?.GetComponent<Piece>();
                ItemStand stand = __instance.GetPrefab(building)?.GetComponent<ItemStand>();
                Plugin.Log.LogInfo($"piece name {building}: {piece?.m_name} = {(piece != null ? Localization.instance?.Localize(piece.m_name) : null)}" +
                    (stand != null ? $" stand types {string.Join(",", stand.m_supportedTypes)} orientation {stand.m_orientationType}" : ""));
            }
        }
        // Passable look on two poles, the chair and bed attachment points, and the collision layers of piece_nonsolid.
        if (Plugin.SelfTest.Value)
        {
            foreach (string pole in new[] { "wood_pole2", "wood_beam_1" })
            {
                ZNetView.m_forceDisableInit = true;
                GameObject g = UnityEngine.Object.Instantiate(__instance.GetPrefab(pole));
                ZNetView.m_forceDisableInit = false;
                Looks.Apply(g, "passable");
                // Lists the layer name of every collider, inactive ones included, after the
                // passable look, one entry per collider.
                Plugin.Log.LogInfo($"look passable on {pole}: colliders on " + string.Join(",", g.GetComponentsInChildren<Collider>(true).Select(c => LayerMask.LayerToName(c.gameObject.layer))));
                UnityEngine.Object.Destroy(g);
            }
            foreach (string seat in new[] { "piece_chair", "bed", "piece_bed02" })
            {
                GameObject prefab = __instance.GetPrefab(seat);
                // A Chair's attach point is preferred, with a Bed's spawn point as fallback.
                // Position and rotation are expressed relative to the prefab root, and the
                // rotation is logged as Euler angles.
                Transform spawn = prefab?.GetComponent<Chair>()?.m_attachPoint ?? prefab?.GetComponent<Bed>()?.m_spawnPoint;
                if (spawn != null) Plugin.Log.LogInfo($"attach point {seat}: {prefab.transform.InverseTransformPoint(spawn.position)} yaw {(Quaternion.Inverse(prefab.transform.rotation) * spawn.rotation).eulerAngles}");
            }
            int nonsolid = LayerMask.NameToLayer("piece_nonsolid");
            // Checks all 32 Unity layers, skipping unnamed ones (empty name). It lists those whose
            // collisions with piece_nonsolid are not ignored.
            Plugin.Log.LogInfo("piece_nonsolid collides with: " + string.Join(",", Enumerable.Range(0, 32).Where(l => LayerMask.LayerToName(l).Length > 0 && !Physics.GetIgnoreLayerCollision(nonsolid, l)).Select(LayerMask.LayerToName)));
            // Material tests: fountain, white marble column, emblem banner
            TestLook(__instance.GetPrefab("piece_bathtub"), "fountain");
            TestLook(__instance.GetPrefab("blackmarble_column_2"), "white_marble");
            TestLook(__instance.GetPrefab("piece_banner01"), "icon:f6");
            // Drawbridge on a floor piece, raised by 80 degrees
            ZNetView.m_forceDisableInit = true;
            {
                // The deck is placed at height 100 so that its raised edge can be told from a flat
                // one by height alone.
                GameObject deck = UnityEngine.Object.Instantiate(__instance.GetPrefab("wood_floor"), new Vector3(0, 100, 0), Quaternion.identity);
                ZNetView.m_forceDisableInit = false;
                Drawbridge.Add(deck, "0,-1");
                Drawbridge db = deck.GetComponent<Drawbridge>();
                // The private pose fields are set by reflection before Pose is called. The hinge
                // lies one unit towards -z from the centre, and the axis is cross((0,0,1), up) =
                // (-1,0,0).
                HarmonyLib.AccessTools.Field(typeof(Drawbridge), "homePos").SetValue(db, deck.transform.position);
                HarmonyLib.AccessTools.Field(typeof(Drawbridge), "homeRot").SetValue(db, deck.transform.rotation);
                HarmonyLib.AccessTools.Field(typeof(Drawbridge), "hinge").SetValue(db, deck.transform.position + new Vector3(0, 0, -1));
                HarmonyLib.AccessTools.Field(typeof(Drawbridge), "axis").SetValue(db, Vector3.Cross(new Vector3(0, 0, 1), Vector3.up).normalized);
                HarmonyLib.AccessTools.Field(typeof(Drawbridge), "angle").SetValue(db, 80f);
                HarmonyLib.AccessTools.Method(typeof(Drawbridge), "Pose").Invoke(db, null);
                // The north edge is local z = 1, two units from the hinge. Swung up by 80 degrees
                // about the hinge, it would sit about 2·sin 80° ≈ 1.97 above 100, so the 101.5
                // threshold separates raised from flat.
                Vector3 edge = deck.transform.TransformPoint(new Vector3(0, 0, 1));
                Plugin.Log.LogInfo($"drawbridge raised: middle {deck.transform.position}, north edge {edge} (up: {edge.y > 101.5f})");
                UnityEngine.Object.Destroy(deck);
                // Cross-section of the bed: highest point of the visible mesh per z eighth, from -z (feet) to +z (headboard).
                foreach (var (prefab, meshPath) in new[] { ("piece_bed02", "New/high"), ("bed", "New") })
                {
                    // Unknown prefabs, missing children and non-readable meshes are skipped, since
                    // vertex data can only be read from readable meshes.
                    Mesh mesh = __instance.GetPrefab(prefab)?.transform.Find(meshPath)?.GetComponent<MeshFilter>()?.sharedMesh;
                    if (mesh == null || !mesh.isReadable) continue;
                    float[] max = new float[8];
                    for (int i = 0; i < 8; i++) max[i] = float.MinValue;
                    foreach (Vector3 v in mesh.vertices)
                    {
                        // The eighth is the vertex's share of the z extent times 8. With z from -1
                        // to 1, v.z = 0.3 gives 1.3/2·8 = 5.2, so eighth 5. v.z at the maximum
                        // gives 8, which is clamped to 7.
                        int seg = Mathf.Clamp((int)((v.z - mesh.bounds.min.z) / mesh.bounds.size.z * 8), 0, 7);
                        max[seg] = Mathf.Max(max[seg], v.y);
                    }
                    // An eighth that received no vertex still holds float.MinValue and prints as
                    // such.
                    Plugin.Log.LogInfo($"bed profile {prefab}: highest point per z eighth from -z to +z: " + string.Join(" ", max.Select(t => t.ToString("0.00"))));
                }
                // Banner cloth: uv of a sample of vertices against their z and y position
                Mesh banner = __instance.GetPrefab("piece_banner01")?.transform.Find("default")?.GetComponent<MeshFilter>()?.sharedMesh;
                if (banner != null && banner.isReadable)
                {
                    Vector3[] vert = banner.vertices;
                    Vector2[] uv = banner.uv;
                    StringBuilder sb = new($"banner cloth uv: {vert.Length} verts, colours {banner.colors.Length}, uv2 {banner.uv2.Length}:");
                    // The step is a twelfth of the vertex count, at least 1. With 100 vertices the
                    // step is 8, sampling indices 0 to 96, so 13 pairs of local (z, y) against uv.
                    for (int i = 0; i < vert.Length; i += Math.Max(1, vert.Length / 12)) sb.Append($" ({vert[i].z:0.00},{vert[i].y:0.00})->({uv[i].x:0.00},{uv[i].y:0.00})");
                    Plugin.Log.LogInfo(sb.ToString());
                }
            }
        }
        // Entries are trimmed and empty ones dropped, so "a, ,b" yields [a, b]. An empty setting
        // ends the postfix here.
        List<string> names = Plugin.DumpPieceGeometry.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        if (names.Count == 0) return;
        // "*" is only special as the sole entry. It then selects every non-null scene prefab that
        // has a Piece component.
        if (names.Count == 1 && names[0] == "*")
            names = __instance.m_prefabs.Where(p => p != null && p.GetComponent<Piece>() != null).Select(p => p.name).ToList();
        StringBuilder json = new("{\n");
        // The first flag puts the comma separator only between written entries, so skipped unknown
        // names leave no stray commas. The final log count still includes those skipped names.
        bool first = true;
        foreach (string name in names)
        {
            GameObject prefab = __instance.GetPrefab(name);
            if (prefab == null) continue;
            if (!first) json.Append(",\n");
            first = false;
            json.Append($"  \"{name}\": {{");
            List<string> snap = new();
            // Every transform tagged snappoint, inactive or not and including the root, is
            // converted into the prefab's local space.
            foreach (Transform tr in prefab.GetComponentsInChildren<Transform>(true))
                if (tr.CompareTag("snappoint"))
                    snap.Add(V(prefab.transform.InverseTransformPoint(tr.position)));
            json.Append("\"snap\": [" + string.Join(", ", snap) + "]");
            Bounds? bounds = LocalBounds(prefab);
            // min and max are omitted when no collider contributes bounds.
            if (bounds.HasValue) json.Append($", \"min\": {V(bounds.Value.min)}, \"max\": {V(bounds.Value.max)}");
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null) json.Append($", \"category\": \"{piece.m_category}\"");
            WearNTear wnt = prefab.GetComponent<WearNTear>();
            if (wnt != null) json.Append($", \"material\": \"{wnt.m_materialType}\"");
            json.Append("}");
        }
        json.Append("\n}\n");
        string path = Path.Combine(Paths.BepInExRootPath, "u5_piece_geometry.json");
        File.WriteAllText(path, json.ToString());
        Plugin.Log.LogInfo($"Piece geometry of {names.Count} prefabs written to {path}");
    }

    /// <summary>
    /// Merges the bounds of all non-trigger box, mesh, capsule and sphere colliders into one box in
    /// the prefab root's local space. It returns null when none contributes.
    /// </summary>
    private static Bounds? LocalBounds(GameObject prefab)
    {
        Bounds? all = null;
        foreach (Collider col in prefab.GetComponentsInChildren<Collider>(true))
        {
            if (col.isTrigger) continue;
            Bounds b;
            // Each shape's box is first built in its collider's own space. A capsule is 2r on
            // every axis plus (height − 2r) along its direction, so r = 0.5, height 3 on y gives
            // (1, 3, 1).
            if (col is BoxCollider box) b = new Bounds(box.center, box.size);
            else if (col is MeshCollider mc && mc.sharedMesh != null) b = mc.sharedMesh.bounds;
            else if (col is CapsuleCollider cap) b = new Bounds(cap.center, Vector3.one * cap.radius * 2 + Axis(cap.direction) * (cap.height - cap.radius * 2));
            else if (col is SphereCollider sp) b = new Bounds(sp.center, Vector3.one * sp.radius * 2);
            else continue;
            // into the local space of the piece: the bounding box of the corners, not the
            // transformation of the bounds, which would widen the box under rotated parents
            Matrix4x4 m = prefab.transform.worldToLocalMatrix * col.transform.localToWorldMatrix;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick min or max for x, y and z, so the loop visits all
                // eight corners. For example, i = 5 (binary 101) picks max.x, min.y, max.z.
                Vector3 p = m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z));
                // The first corner seeds a zero-size box and later ones enlarge it. Bounds is a
                // struct, so it is copied, enlarged and stored back.
                if (all == null) all = new Bounds(p, Vector3.zero);
                else { Bounds a = all.Value; a.Encapsulate(p); all = a; }
            }
        }
        return all;
    }

    /// <summary>
    /// Maps Unity's capsule direction, 0 for x and 1 for y, to a unit axis; any other value gives
    /// z.
    /// </summary>
    private static Vector3 Axis(int d) => d == 0 ? Vector3.right : d == 1 ? Vector3.up : Vector3.forward;

    /// <summary>
    /// Uses invariant culture and up to three decimals without trailing zeros, so (1.5, 0, -0.1234)
    /// becomes "[1.5, 0, -0.123]".
    /// </summary>
    private static string V(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "[{0:0.###}, {1:0.###}, {2:0.###}]", v.x, v.y, v.z);
}
