using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Bretaheim.Data;
using Bretaheim.WorldGen.Core;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// The shrines and the codex, built at their fixed places in the world.
    ///
    /// A site is an 11x11 grid of 2 m tiles read from the shrine map data: walls of stacked stone
    /// courses, piles, pillars, torches, braziers and the altar fire, plus the altar itself, which
    /// carries the number of the shrine it belongs to.
    /// </summary>
    public static class Shrines
    {
        public const string AltarName = "u5_shrine_altar";

        /// <summary>ZDO key on the altar: the number of the shrine it belongs to.</summary>
        public const string ShrineKey = "u5_shrine";

        /// <summary>Global key prefix, followed by the shrine number: set while that shrine is ruined.</summary>
        public const string RuinedKey = "u5_shrine_ruined_";

        /// <summary>The site number used for the codex.</summary>
        public const int Codex = 8;

        /// <summary>
        /// Each map tile is 2 m, so an 11-tile site spans 22 m.
        /// </summary>
        const float Tile = 2f;

        static ShrineData data;

        /// <summary>
        /// Loaded once on first use; when the data is not available it stays null and is checked
        /// again on the next access.
        /// </summary>
        public static ShrineData Data =>
            data ??= ShrineData.Available(Plugin.U5.Directory) ? ShrineData.Load(Plugin.U5.Directory, Plugin.U5.Ovl) : null;

        static bool Active => Britannia.Active != null;

        public static void Install(Harmony harmony)
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
            // Clear areas are made by reflection, so both the method and this inner type must
            // exist before patching.
            clearAreaType = AccessTools.Inner(typeof(ZoneSystem), "ClearArea");
            var place = AccessTools.Method(typeof(ZoneSystem), "PlaceLocations");
            if (place != null && clearAreaType != null)
                harmony.Patch(place, postfix: new HarmonyMethod(typeof(Shrines), nameof(PlaceLocations_Postfix)));
            else
                Plugin.Log.LogWarning("Shrines: ZoneSystem.PlaceLocations not found");
        }

        static void Create()
        {
            // Unhooked at once so the altar prefab is cloned only a single time.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            var go = PrefabManager.Instance.CreateClonedPrefab(AltarName, "stone_wall_1x1");
            if (go == null) { Plugin.Log.LogError("Shrines: no stone_wall_1x1"); return; }
            // The wall's wear and build-piece components are removed so the altar cannot be
            // damaged or deconstructed.
            foreach (var wnt in go.GetComponents<WearNTear>()) Object.DestroyImmediate(wnt);
            foreach (var piece in go.GetComponents<Piece>()) Object.DestroyImmediate(piece);
            go.transform.localScale = new Vector3(1.2f, 0.5f, 0.7f);
            go.AddComponent<ShrineAltar>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
        }

        /// <summary>True while this shrine is ruined in this world.</summary>
        public static bool IsRuined(int shrine) =>
            shrine >= 0 && shrine < Codex && ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(RuinedKey + shrine);

        /// <summary>Marks a shrine as ruined by setting its global key.</summary>
        public static void Desecrate(int shrine)
        {
            // Only shrines 0 to 7 have ruin keys; the codex number and anything out of range are
            // ignored.
            if (shrine < 0 || shrine >= Codex || ZoneSystem.instance == null) return;
            ZoneSystem.instance.SetGlobalKey(RuinedKey + shrine);
            Plugin.Log.LogInfo($"Shrines: the shrine of {Data?.Virtues[shrine]} is ruined");
        }

        /// <summary>Lifts the ruin from a shrine.</summary>
        public static void Restore(int shrine)
        {
            // No range check here, unlike Desecrate: any number removes a key of that name.
            ZoneSystem.instance?.RemoveGlobalKey(RuinedKey + shrine);
        }

        // The sites: shrines from the shrine data keyed by their map tiles, and the codex.
        static List<(Poi poi, int shrine)> sites;
        static System.Type clearAreaType;

        static List<(Poi poi, int shrine)> Sites()
        {
            // The site list is built once and kept until Reset.
            if (sites != null) return sites;
            sites = new List<(Poi, int)>();
            var d = Data;
            // Without shrine data the empty list is still cached, so later calls return it until
            // Reset.
            if (d == null) return sites;
            foreach (var poi in Britannia.Pois)
            {
                if (poi.Underworld) continue;
                // Shrine POIs count only when the shrine data gives their tile a shrine number of
                // zero or more.
                if (poi.Kind == "codex") sites.Add((poi, Codex));
                else if (poi.Kind == "shrine" && d.At(poi.TileX, poi.TileY) >= 0)
                    sites.Add((poi, d.At(poi.TileX, poi.TileY)));
            }
            return sites;
        }

        public static void Reset() => sites = null;

        /// <summary>The pieces of one grid tile: the prefabs that stand for that tile of the site's map.</summary>
        static IEnumerable<(string prefab, float lift, Vector3 scale)> Pieces(byte tile, bool codex)
        {
            switch (tile)
            {
                case 0x4D: case 0x4F:
                    // a wall of stacked stone courses
                    int courses = tile == 0x4F ? 3 : 2;
                    // Courses start 0.5 m up and rise 1 m each: the 3-course wall has tops at 0.5,
                    // 1.5 and 2.5.
                    for (int k = 0; k < courses; k++)
                        yield return ("stone_wall_2x1", 0.5f + k, Vector3.one);
                    yield break;
                case 0x4C:
                    yield return ("stone_pile", 0f, Vector3.one * 1.3f);
                    yield break;
                case 0x46:
                    yield return ("stone_pillar", 2f, new Vector3(1f, 2f, 1f));
                    yield break;
                case 0xB0: case 0xB1:
                    yield return ("CastleKit_groundtorch", 0f, Vector3.one);
                    yield break;
                case 0xB2:
                    yield return ("piece_brazierfloor01", 1f, Vector3.one);
                    yield break;
                case 0x41:
                    // the altar fire
                    yield return ("MountainKit_brazier_blue", 0f, Vector3.one * 1.5f);
                    yield break;
            }
        }

        static void PlaceLocations_Postfix(Vector2s zoneID, System.Collections.IList clearAreas,
            ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects)
        {
            // Sites are built only for full and ghost spawns, and only while a world is active.
            if (!Active || (mode != ZoneSystem.SpawnMode.Full && mode != ZoneSystem.SpawnMode.Ghost)) return;
            var d = Data;
            if (d == null) return;
            foreach (var (poi, shrine) in Sites())
            {
                var centre = Britannia.TileCentre(poi.TileX, poi.TileY);
                // Each zone builds only the sites whose centre falls in it, so a site is placed
                // once.
                if (ZoneSystem.GetZone(centre) != zoneID) continue;
                // Clear 14 m of ground and grass around the site.
                clearAreas.Add(System.Activator.CreateInstance(clearAreaType, centre, 14f));
                bool codex = shrine == Codex;
                int pieces = 0;
                for (int ty = 0; ty < ShrineData.MapSize; ty++)
                    for (int tx = 0; tx < ShrineData.MapSize; tx++)
                    {
                        byte tile = d.MapTile(codex, tx, ty);
                        var at = Local(centre, tx, ty);
                        // A wall tile with no like neighbour left or right takes a quarter turn.
                        var span = (tx > 0 && d.MapTile(codex, tx - 1, ty) == tile) ||
                                   (tx < 10 && d.MapTile(codex, tx + 1, ty) == tile);
                        // Only wall tiles turn; everything else faces the same way.
                        float turn = tile == 0x4F || tile == 0x4D ? (span ? 0f : 90f) : 0f;
                        foreach (var (prefab, lift, scale) in Pieces(tile, codex))
                            if (Spawn(prefab, at + Vector3.up * lift, Quaternion.Euler(0, turn, 0), scale, mode, spawnedObjects, null)) pieces++;
                    }
                // The codex altar stands at grid tile (5, 3) and a shrine's at (5, 6).
                var altarAt = codex ? Local(centre, 5, 3) : Local(centre, 5, 6);
                Spawn(AltarName, altarAt + Vector3.up * 0.25f, Quaternion.identity, Vector3.one, mode, spawnedObjects, zdo =>
                    zdo.Set(ShrineKey, shrine));
                Plugin.Log.LogInfo($"Shrines: {poi.Name} built at {centre} ({pieces} pieces)");
            }
        }

        /// <summary>A grid tile's place, set on the site's ground.</summary>
        static Vector3 Local(Vector3 centre, int tx, int ty)
        {
            // Tile (5, 5) sits at the centre; each step in x moves east 2 m and each step in y
            // moves south 2 m.
            float x = centre.x + (tx - 5) * Tile, z = centre.z + (5 - ty) * Tile;
            // Ground below zero is lifted to zero before the 30 m offset is added.
            return new Vector3(x, Britannia.SeaLevel + Mathf.Max(0f, Britannia.Active.Height(x, z)), z);
        }

        static GameObject Spawn(string prefabName, Vector3 at, Quaternion rot, Vector3 scale,
            ZoneSystem.SpawnMode mode, List<GameObject> spawned, System.Action<ZDO> set)
        {
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) { Plugin.Log.LogWarning($"Shrines: no prefab {prefabName}"); return null; }
            // Ghost spawns must be instantiated between StartGhostInit and FinishGhostInit and
            // returned through the spawned list.
            if (mode == ZoneSystem.SpawnMode.Ghost) ZNetView.StartGhostInit();
            var go = Object.Instantiate(prefab, at, rot);
            // A non-unit scale is also stored in the ZDO so it can be set again after reload.
            if (scale != Vector3.one) go.transform.localScale = scale;
            var zdo = go.GetComponent<ZNetView>()?.GetZDO();
            if (zdo != null)
            {
                // Every shrine piece carries this flag, and its wear is handed to FixedPieces.
                zdo.Set("u5_fixed", true);
                if (scale != Vector3.one) zdo.Set("u5_scale", scale);
                set?.Invoke(zdo);
                var wnt = go.GetComponent<WearNTear>();
                if (wnt != null) FixedPieces.Apply(wnt, zdo);
            }
            if (mode == ZoneSystem.SpawnMode.Ghost)
            {
                spawned.Add(go);
                ZNetView.FinishGhostInit();
            }
            return go;
        }

        /// <summary>The altar's trigger: begins the altar's visit for the player.</summary>
        public static void Visit(Player me, int shrine, ShrineAltar at) => at?.Begin(me, shrine);
    }
}
