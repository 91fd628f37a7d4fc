/*
 * Rolls wild encounters around the local player in Britannia and spawns them. Update runs a turn
 * when the player has walked at least one tile's width since the last turn, or when eight seconds
 * have passed. It skips towns and asks Encounters.Roll whether anything comes. Encounter then
 * picks a spot on a ring around the player and spawns a whirlpool, pirates or a group of beasts.
 * Beasts are spawned as wild, so each carries a WildEncounter, which counts toward the cap of
 * eight within 150 m and removes the beast when no player is near.
 */
using System;
using UnityEngine;
using Bretaheim.Data;

namespace Bretaheim.WorldGen
{
    /// <summary>The Ultima world as the player walks it.  Each tile walked,
    /// or every few seconds, rolls for an encounter by terrain and hour;
    /// what comes is made at a distance, away from towns.</summary>
    public class UltimaSpawner : MonoBehaviour
    {
        private const float TurnEvery = 8f;
        private const float NearFrom = 50f, NearTo = 90f;
        private const float CapRange = 150f;
        private const int Cap = 8;
        private const int WhirlpoolBeast = 236, PiratesBeast = 44;

        private float next;
        private Vector3? lastTurnAt;

        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (Britannia.Active == null || p == null || p.IsDead()
                || ZoneSystem.instance == null || ZNetScene.instance == null) return;
            Vector3 here = p.transform.position;
            float tile = Britannia.ShapeAt(here).TileMetres;
            // The first turn has no last position, so it waits only on the timer, and the timer
            // starts at zero. Walking one tile, say 4 m where TileMetres is 4, starts a turn at
            // once.
            if (!(lastTurnAt is Vector3 was && new Vector2(here.x - was.x, here.z - was.z).magnitude >= tile)
                && Time.time < next) return;
            // Both triggers are reset together here, so a turn started by walking also pushes back
            // the timed one.
            next = Time.time + TurnEvery;
            lastTurnAt = here;
            Core.BritanniaShape shape = Britannia.ShapeAt(here);
            if (InTown(shape, here.x, here.z)) return; /* No monsters in towns. */
            if (!Encounters.Roll(shape.TileAt(here.x, here.z), TownNpc.Hour(), random, shape == Britannia.Under)) return;
            Encounter(here, p.GetPlayerName(), random);
        }

        public static string Encounter(Vector3 at, string who, System.Random random) =>
            Encounter(at, who, random, NearFrom, NearTo);

        /// <summary>Picks a spot on a ring around the player and spawns what
        /// the terrain there calls for: a whirlpool, pirates or a group of
        /// beasts.  Returns a description, or null when nothing came.</summary>
        public static string Encounter(Vector3 at, string who, System.Random random, float nearFrom, float nearTo)
        {
            Core.BritanniaShape shape = Britannia.ShapeAt(at);
            bool under = shape == Britannia.Under;
            int capped = 0;
            // Only creatures carrying WildEncounter near the given point count, so town people and
            // other spawns never block an encounter.
            foreach (Character c in Character.GetAllCharacters())
                if (c.GetComponent<WildEncounter>() != null && Vector3.Distance(c.transform.position, at) < CapRange) capped++;
            if (capped >= Cap) return null;
            // Each try draws a fresh spot. A spot in a town, in an unloaded zone, or one the
            // chosen encounter cannot use falls through to the next try, and after 16 misses
            // nothing comes.
            for (int tries = 0; tries < 16; tries++)
            {
                float angle = (float)(random.NextDouble() * Math.PI * 2),
                    from = nearFrom + (float)random.NextDouble() * (nearTo - nearFrom);
                Vector3 to = at + new Vector3(Mathf.Cos(angle) * from, 0f, Mathf.Sin(angle) * from);
                if (InTown(shape, to.x, to.z) || !ZoneSystem.instance.IsZoneLoaded(to)) continue;
                byte tile = shape.TileAt(to.x, to.z);
                int beast = Encounters.Choose(Plugin.U5.Ovl, tile, random, under);
                if (beast == WhirlpoolBeast)
                {
                    if (ZoneSystem.instance.GetGroundHeight(to) <= 26f && Whirlpool.Spawn(to) != null)
                    {
                        string result = string.Format("a whirlpool on tile {0:x2}, {1:0} m from {2}", tile, from, who);
                        Plugin.Log.LogInfo("Encounter: " + result);
                        return result;
                    }
                }
                else if (beast == PiratesBeast)
                {
                    // Tiles whose high nibble is 0x60 never get pirates. A null result falls
                    // through to the next try.
                    string pirates = (tile & 0xF0) == 0x60 ? null : Pirates.Spawn(to, random);
                    if (pirates != null)
                    {
                        Plugin.Log.LogInfo(string.Format("Encounter: {0} on tile {1:x2}, {2:0} m from {3}", pirates, tile, from, who));
                        return pirates;
                    }
                }
                else
                {
                    // Beast 0 gives type -1 and so no body, and that retries just like a beast
                    // whose body prefab is not in the scene.
                    int type = beast == 0 ? -1 : Encounters.TypeOf(beast);
                    (string Prefab, float Scale)? body = type >= 0 ? UltimaCreatures.Body(type) : null;
                    if (!body.HasValue || ZNetScene.instance.GetPrefab(body.Value.Prefab) == null) continue;
                    // Tile codes below 4, or from 96 to 111, count as water. A group in water
                    // floats one metre below sea level, while a land spot less than 0.3 m above
                    // sea is rejected.
                    bool water = tile < 4 || tile > 95 && tile < 112;
                    float ground = ZoneSystem.instance.GetGroundHeight(to);
                    float sea = Britannia.SeaLevel;
                    if (!water && ground < sea + 0.3f) continue;
                    to.y = water ? sea - 1f : ground + 0.2f;
                    int count = Encounters.Count(UltimaCreatures.Stats(type), random);
                    for (int n = 0; n < count; n++)
                    {
                        // Each member is scattered within a 4 m square around the spot, and on
                        // land it stands on the ground height under itself.
                        Vector3 spot = to + new Vector3((float)random.NextDouble() * 4f - 2f, 0f, (float)random.NextDouble() * 4f - 2f);
                        if (!water) spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.2f;
                        UltimaCreatures.Spawn(type, spot, true, null)?.GetBaseAI()?.SetHuntPlayer(true);
                    }
                    // The description is returned even when a spawn yields null, since the
                    // null-conditional call simply skips it.
                    string result = string.Format("{0} {1} ({2}) on tile {3:x2}, {4:0} m from {5}",
                        count, Plugin.U5.Ovl.CreatureName(type), body.Value.Prefab, tile, from, who);
                    Plugin.Log.LogInfo("Encounter: " + result);
                    return result;
                }
            }
            return null;
        }

        private readonly System.Random random = new System.Random();

        /// <summary>
        /// A point is in town when it lies within Half + Blend + 20 m of a site's centre on both
        /// axes. For example, Half 30 and Blend 10 give 60 m.
        /// </summary>
        private static bool InTown(Core.BritanniaShape shape, float x, float z)
        {
            foreach (Core.SettlementSite s in shape.Sites)
                if (Mathf.Max(Mathf.Abs(x - s.CentreX), Mathf.Abs(z - s.CentreZ)) < s.Half + s.Blend + 20f)
                    return true;
            return false;
        }
    }
}
