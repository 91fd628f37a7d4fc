using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Bretaheim.WorldGen;

/// <summary>
/// A whirlpool at sea: a wandering hazard whose funnel drops the water's surface beneath the ships
/// within it. The funnel acts upon every vessel alike through <see cref="Drop"/>, which
/// <see cref="Install"/> lays into the water's surface while a ship's physics run.
/// </summary>
public class Whirlpool : MonoBehaviour
{
    /// <summary>
    /// Registered prefab name; Spawn looks it up in ZNetScene by this name.
    /// </summary>
    public const string PrefabName = "u5_whirlpool";

    /// <summary>The funnel's reach.</summary>
    public const float Funnel = 14f;

    /// <summary>How far the water's surface drops at its middle-point.</summary>
    public const float EdgeDrop = 100f;

    /// <summary>Toward the middle at the rim, tapering to nothing at its middle-point.</summary>
    public const float Pull = 60f;

    /// <summary>A ship brought dead into the middle: her hull-point, hence the loss of her.</summary>
    public const float FallenIn = 3f;

    /// <summary>Seconds from one move to the next.</summary>
    private const float TurnEvery = 8f;

    /// <summary>It spends its strength when none of its waters bears a man of the living.</summary>
    private const float Range = 250f;
    /// <summary>Seconds with no player in range before it is destroyed.</summary>
    private const float After = 30f;

    /// <summary>
    /// Filled in Awake and emptied in OnDestroy; Drop skips entries that Unity has destroyed.
    /// </summary>
    private static readonly List<Whirlpool> all = new();

    /// <summary>The whirlpools now turning their waters.</summary>
    public static IEnumerable<Whirlpool> All => all;

    private ZNetView nview;
    private float nextTurn;
    private float alone;
    private float nextFx;
    private float spin;
    private bool odd;
    private Vector3 from, to;
    private float moveStart;

    // registration

    public static void Register() => PrefabManager.OnVanillaPrefabsAvailable += Create;

    /// <summary>True while a ship's physics step runs.</summary>
    private static bool shipPhysics;

    public static void Install(Harmony harmony)
    {
        var ship = AccessTools.Method(typeof(global::Ship), nameof(global::Ship.CustomFixedUpdate));
        var surface = AccessTools.Method(typeof(WaterVolume), nameof(WaterVolume.GetWaterSurface),
            new[] { typeof(Vector3), typeof(float) });
        if (ship == null || surface == null)
        {
            Plugin.Log.LogWarning("Whirlpools: Ship.CustomFixedUpdate or WaterVolume.GetWaterSurface not found (no funnel)");
            return;
        }
        // The finalizer clears the flag even when the physics step throws, so later surface
        // lookups are not lowered.
        harmony.Patch(ship,
            prefix: new HarmonyMethod(typeof(Whirlpool), nameof(ShipPhysics_Prefix)),
            finalizer: new HarmonyMethod(typeof(Whirlpool), nameof(ShipPhysics_Finalizer)));
        harmony.Patch(surface,
            postfix: new HarmonyMethod(typeof(Whirlpool), nameof(GetWaterSurface_Postfix)));
    }

    private static void ShipPhysics_Prefix() => shipPhysics = true;
    private static System.Exception ShipPhysics_Finalizer(System.Exception __exception) { shipPhysics = false; return __exception; }

    /// <summary>The height now laid beneath a ship: without it her hull would gather its steep wall up.</summary>
    private static void GetWaterSurface_Postfix(Vector3 point, ref float __result)
    {
        // Skips the loop entirely when no whirlpool exists.
        if (shipPhysics && all.Count > 0)
            __result -= Drop(point);
    }

    /// <summary>How far the water's surface stands lower at a point, taken at its deepest.</summary>
    public static float Drop(Vector3 p)
    {
        var drop = 0f;
        foreach (var w in all)
        {
            if (w == null) continue;
            var o = w.transform.position;
            var r = new Vector2(p.x - o.x, p.z - o.z).magnitude;
            // Falls off with the square of distance: the centre drops 100 m, 7 m out (half of
            // Funnel) drops 25 m, and 14 m out none.
            if (r < Funnel)
                drop = Mathf.Max(drop, EdgeDrop * (1f - r / Funnel) * (1f - r / Funnel));
        }
        return drop;
    }

    private static void Create()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Create;

        var holder = new GameObject("Bretaheim_Whirlpools");
        // Kept inactive so the template's Awake never runs and it never enters the whirlpool list.
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);

        var go = new GameObject(PrefabName);
        go.transform.SetParent(holder.transform, false);
        // Non-persistent: the whirlpool is not saved with the world.
        go.AddComponent<ZNetView>().m_persistent = false;
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<Whirlpool>();
        PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
    }

    /// <summary>Create a whirlpool at a surface position, and let it travel from there.</summary>
    public static GameObject Spawn(Vector3 at)
    {
        var prefab = ZNetScene.instance?.GetPrefab(PrefabName);
        if (prefab == null) return null;

        at.y = Britannia.SeaLevel; // The sea itself: geometric water at sea level.
        var go = Object.Instantiate(prefab, at, Quaternion.identity);
        Plugin.Log.LogInfo($"A whirlpool at {at}");
        return go;
    }

    private void Awake()
    {
        nview = GetComponent<ZNetView>();
        // Starts at rest, with from and to both at the spawn point.
        from = to = transform.position;
        all.Add(this);
    }

    private void OnDestroy() => all.Remove(this);

    // behaviour

    /// <summary>False once the ZNetView's ZDO is gone.</summary>
    public bool Valid => nview != null && nview.IsValid();

    /// <summary>Remove the whirlpool, claiming ownership first.</summary>
    public void Vanish()
    {
        if (!Valid) return;
        // Claims ownership first so the network destroy is allowed from a client that does not own
        // it.
        nview.ClaimOwnership();
        ZNetScene.instance.Destroy(gameObject);
    }

    private void Update()
    {
        if (!Valid) return;
        Draw();
        // Effects are drawn on every client, but only the owner moves it and decides when it ends.
        if (!nview.IsOwner()) return;

        alone = Player.IsPlayerInRange(transform.position, Range) ? 0f : alone + Time.deltaTime;
        if (alone > After) { ZNetScene.instance.Destroy(gameObject); return; }

        if (Time.time >= nextTurn)
        {
            nextTurn = Time.time + TurnEvery;
            // Moves only on every second turn, so it drifts for 8 s then rests for 8 s.
            odd = !odd;
            from = transform.position;
            to = from;
            if (odd) to = from + Step();
            moveStart = Time.time;
        }

        // Lerps across the whole turn, reaching the target just as the next turn begins.
        var t = Mathf.Clamp01((Time.time - moveStart) / TurnEvery);
        var p = Vector3.Lerp(from, to, t);
        p.y = Britannia.SeaLevel;
        transform.position = p;
    }

    /// <summary>One tile toward the nearest player or at random, never onto high ground.</summary>
    private Vector3 Step()
    {
        var tile = Britannia.Active?.TileMetres ?? 32f;

        Player nearest = null;
        var best = float.MaxValue;
        foreach (var player in Player.GetAllPlayers())
        {
            var distance = Vector3.Distance(player.transform.position, transform.position);
            if (distance < best)
            {
                best = distance;
                nearest = player;
            }
        }

        Vector3 dir;
        // Half the time, or when no players exist, a random compass step; otherwise one step along
        // the larger axis toward the nearest player.
        if (UnityEngine.Random.value < 0.5f || nearest == null)
        {
            var n = UnityEngine.Random.Range(0, 4);
            dir = new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right }[n];
        }
        else
        {
            var d = nearest.transform.position - transform.position;
            dir = Mathf.Abs(d.x) > Mathf.Abs(d.z)
                ? new Vector3(Mathf.Sign(d.x), 0, 0) : new Vector3(0, 0, Mathf.Sign(d.z));
        }

        var next = transform.position + dir * tile;
        // A target whose ground stands above 26 m gives no move, keeping it off land.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(next) > 26f) return Vector3.zero;
        return dir * tile;
    }

    /// <summary>The spokes it turns with, and now and then a serpent's wake.</summary>
    private void Draw()
    {
        if (!Recolour.Draws || Time.time < nextFx) return;
        // Effects fire about three times a second, 50 degrees further round each time.
        nextFx = Time.time + 0.35f;
        spin += 50f;
        var o = transform.position;
        for (var i = 0; i < 3; i++)
        {
            var a = (spin + i * 120f) * Mathf.Deg2Rad;
            // Radius cycles through 3, 5.5 and 8 m, with the three spokes 120 degrees apart and
            // staggered in radius.
            var r = 3f + 2.5f * ((spin / 50f + i) % 3f);
            SpellStatus.LocalFx("vfx_WaterImpact_Karve", new Vector3(o.x + Mathf.Cos(a) * r, Britannia.SeaLevel, o.z + Mathf.Sin(a) * r), 2f);
        }
        if (UnityEngine.Random.value < 0.1f)
            SpellStatus.LocalFx("vfx_serpent_watersurface", o, 4f);
    }
}
