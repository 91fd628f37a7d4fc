using System.Collections.Generic;
using Bretaheim.WorldGen.Core;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Bretaheim.WorldGen;

/// <summary>
/// Placed structures: a networked marker prefab that builds a settlement zone's shell pieces,
/// and the cached, inactive piece templates they are copied from. Templates keep only the
/// intact geometry of a piece; behaviours and rigidbodies are stripped so the copies are
/// plain static scenery.
/// </summary>
public static class Structures
{
    public const string PrefabName = "u5_structure";
    public const string LocationKey = "u5_loc";
    public const string ZoneXKey = "u5_zx";
    public const string ZoneYKey = "u5_zy";

    private static GameObject templateRoot;            // our DDOL shell, inactive
    private static readonly Dictionary<string, GameObject> templates = new();

    /// <summary>Cost of a template: (transforms, renderers, colliders).</summary>
    private static readonly Dictionary<string, (int, int, int)> weights = new();

    /// <summary>(transforms, renderers, colliders) a copy of the prefab's template adds to the scene.</summary>
    public static (int, int, int) Weight(string prefabName)
    {
        // Weights are computed once per prefab; later templates for the same name are never
        // remeasured.
        if (weights.TryGetValue(prefabName, out var w)) return w;
        var t = Template(prefabName);
        // Missing prefabs cost nothing and are cached as (0, 0, 0), like their null template.
        if (t == null) return weights[prefabName] = (0, 0, 0);
        return weights[prefabName] = (t.GetComponentsInChildren<Transform>(true).Length,
            t.GetComponentsInChildren<Renderer>(true).Length,
            t.GetComponentsInChildren<Collider>(true).Length);
    }

    // ---- registration ----

    public static void Register()
    {
        var holder = new GameObject("Bretaheim_PrefabHolder");
        // The holder is inactive so the registered prefab never runs as a live object.
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);

        var go = new GameObject(PrefabName);
        go.transform.SetParent(holder.transform, false);
        // Persistent so the marker's ZDO, and with it the location and zone keys, survives saving
        // and reloading.
        go.AddComponent<ZNetView>().m_persistent = true;
        go.AddComponent<U5Structure>();
        PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
    }

    // ---- self-test ----

    /// <summary>Reports per prefab: the component types left in its template, and its
    /// renderer, collider and readable-mesh counts.</summary>
    public static void SelfTest(params string[] names)
    {
        foreach (var n in names)
        {
            var t = Template(n);
            if (t == null) { Plugin.Log.LogWarning($"template {n}: no prefab"); continue; }
            var types = new SortedSet<string>();
            foreach (var c in t.GetComponentsInChildren<Component>(true)) types.Add(c.GetType().Name);
            int cols = t.GetComponentsInChildren<Collider>(true).Length;
            int rends = t.GetComponentsInChildren<Renderer>(true).Length;
            int readable = 0, total = 0;
            foreach (var mf in t.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh != null) { total++; if (mf.sharedMesh.isReadable) readable++; }
            var p = ZNetScene.instance?.GetPrefab(n)?.GetComponent<Piece>();
            Plugin.Log.LogInfo($"template {n} ({p?.m_name}): {rends} renderers, {cols} colliders, " +
                $"{readable}/{total} readable meshes, components {string.Join(",", types)}");
        }
    }

    // Shells: plain geometry pieces (walls, floors, roofs, poles, pillars, fences, beams, arches,
    // black marble) without climbing, text, items, looks, stand items, secrets, hiding or turning.
    // Doors, gates and light sources are never shells.
    public static bool IsShell(Placement p)
    {
        if (p.Climb || p.Text != null || p.Items != null || p.Look != null || p.StandItem != null ||
            p.Secret != 0 || p.Hidden != 0 || p.Turned) return false;
        var n = p.Prefab;
        // Exclusions come before the geometry words, so a door or gate whose name also holds
        // "wall" or "arch" is still no shell.
        if (n.Contains("door") || n.Contains("gate")) return false;
        if (n.Contains("torch") || n.Contains("brazier") || n.Contains("lantern")) return false;
        return n.Contains("wall") || n.Contains("floor") || n.Contains("roof") || n.Contains("pole") ||
               n.Contains("pillar") || n.Contains("fence") || n.Contains("beam") || n.Contains("arch") ||
               n.StartsWith("blackmarble_");
    }

    /// <summary>The on-demand template of a prefab: instantiated once under the inactive
    /// templateRoot and cached (a missing prefab is cached as null). Only the intact state
    /// of wear &amp; tear pieces is kept, and all behaviours and rigidbodies are removed.</summary>
    public static GameObject Template(string prefabName)
    {
        // A cached null is returned as well, so a prefab that was missing once is never retried in
        // this session.
        if (templates.TryGetValue(prefabName, out var t)) return t;

        var prefab = ZNetScene.instance?.GetPrefab(prefabName);
        // A missing prefab is cached as null, so later calls return null without asking ZNetScene
        // again.
        if (prefab == null) return templates[prefabName] = null;
        if (templateRoot == null)
        {
            templateRoot = new GameObject("Bretaheim_Templates");
            templateRoot.SetActive(false);
            Object.DontDestroyOnLoad(templateRoot);
        }
        // Instantiating under the inactive root keeps the copy inactive, so no Awake or Start runs
        // on the game's behaviours before they are stripped.
        var go = Object.Instantiate(prefab, templateRoot.transform);
        go.name = prefabName; // strip (Clone)

        // intact state (m_new) only, damaged variants gone
        if (go.TryGetComponent<WearNTear>(out var wear))
        {
            foreach (var o in new GameObject[] { wear.m_worn, wear.m_broken, wear.m_wet })
                if (o != null && o != wear.m_new) Object.DestroyImmediate(o); // m_new may alias m_worn
            if (wear.m_new != null) wear.m_new.SetActive(true);
        }

        // Behaviours go. One may depend on another, so repeat until a pass removes nothing.
        for (int i = 0; i < 6; i++)
        {
            bool killed = false;
            foreach (var b in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (b != null)
                {
                    // Destroying a behaviour that another one requires throws; that one is left
                    // for a later pass, after its dependant is gone.
                    try { Object.DestroyImmediate(b); killed = true; }
                    catch (System.Exception) { }
                }
            if (!killed) break;
        }
        // static geometry: no physics
        foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(rb);

        templates[prefabName] = go;
        return go;
    }
}

/// <summary>The structure instance: on Start it reads its location and zone from its ZDO and
/// builds that zone's shell pieces as children, copied from the cached templates.</summary>
public class U5Structure : MonoBehaviour
{
    private ZNetView nview;
    private bool built;

    private void Awake() => nview = GetComponent<ZNetView>();

    private void Start() => Build();

    private void Build()
    {
        // Without a valid ZNetView there is no ZDO to read the location and zone from.
        if (built || nview == null || !nview.IsValid()) return;
        var zdo = nview.GetZDO();
        int locId = zdo.GetInt(Structures.LocationKey);
        var zone = new Vector2s(zdo.GetInt(Structures.ZoneXKey), zdo.GetInt(Structures.ZoneYKey));

        var s = Settlements.Get(locId);
        if (s == null || !Settlements.ShellPieces(locId, zone, out var pieces))
        {
            Plugin.Log.LogWarning($"Structure for location {locId} zone {zone} has no plan (settlement not built in this world's config?)");
            return;
        }
        // Set only once a plan exists; if the plan is missing, later Build calls try again.
        built = true;

        int unknown = 0;
        foreach (var p in pieces)
        {
            var tmpl = Structures.Template(p.Prefab);
            if (tmpl == null) { unknown++; continue; }
            // Positions are offsets from the settlement origin; only yaw is applied, so pieces
            // stay upright.
            var go = Object.Instantiate(tmpl, s.Origin + new Vector3(p.X, p.Y, p.Z), Quaternion.Euler(0f, p.Yaw, 0f), transform);
            if (p.Scaled) go.transform.localScale = new Vector3(p.SX, p.SY, p.SZ);
            if (p.Prefab == "wood_fence") go.AddComponent<FenceKlimb>();
            // Copies come from an inactive template and are inactive until this line, so they are
            // placed, scaled and given their extra component before anything on them runs.
            go.SetActive(true);
        }
        if (unknown > 0) Plugin.Log.LogWarning($"Structure {locId}/{zone}: {unknown} pieces with unknown prefabs");

        if (Plugin.LogHitches.Value)
        {
            int tr = 0, rn = 0, co = 0;
            // Costs are summed over all planned pieces, so pieces with unknown prefabs add (0, 0,
            // 0).
            foreach (var p in pieces) { var w = Structures.Weight(p.Prefab); tr += w.Item1; rn += w.Item2; co += w.Item3; }
            DevTools.LoadProfiler.Built(tr, rn, co);
        }
    }
}
