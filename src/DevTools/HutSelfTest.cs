/*
 * Runs a coroutine that checks Iolo's hut and two shrines through live game objects, logging each
 * result as a line that starts with "hut self-test". Before each search it yields the caller's
 * generate enumerator for that point, so that area is built before objects are looked for. A
 * spawned Player with its behaviour disabled is added to IolosHut.StandIns, and its ZDO "u5_made"
 * is set to 1 and later to 2. Waits of several seconds give other code time to react between
 * checks. That body is used for the doors, the tree hit and the recipe query, then removed and
 * destroyed before the shrine checks.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Bretaheim.Data;
using Bretaheim.WorldGen;
using UnityEngine;

namespace Bretaheim.DevTools
{
    // Checks Iolo's hut the way a new player meets it: what is laid out for
    // them, the doors, the tree and the recipes, then two shrines.
    public static class HutSelfTest
    {
        private static void Log(string s) => Plugin.Log.LogInfo("hut self-test " + s);

        /// <summary>
        /// The generate delegate returns an enumerator that is yielded as a nested step: once for
        /// the hut origin and once for each shrine tile.
        /// </summary>
        public static IEnumerator Run(System.Func<Vector3, IEnumerator> generate)
        {
            Settlements.Built hut = IolosHut.Hut;
            // A missing hut ends the whole run here after one FAIL line.
            if (hut == null) { Log("FAIL: Iolo's hut is not built"); yield break; }

            // The spawn is the hut origin plus the plan's offset, raised 0.3; an origin of
            // (100,20,50) with SpawnX 3 and SpawnZ -2 gives (103,20.3,48).
            Vector3 spawn = hut.Origin + new Vector3(hut.Plan.SpawnX, 0.3f, hut.Plan.SpawnZ);
            Log($"hut at {hut.Origin}, spawn {spawn}, Hildir's spot {IolosHut.HildirSpot(hut)}");
            yield return generate(hut.Origin);

            // What is laid out for a new avatar.
            List<Container> chests = Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Where(c => IolosHut.InHut(c.transform.position)).ToList();
            // An item with no drop prefab gives null, which string.Join writes as an empty entry.
            Log("chests: " + string.Join("; ", chests.Select(c => $"{c.name} [{string.Join(",", c.GetInventory().GetAllItems().Select(ax => ax.m_dropPrefab?.name))}]")));
            List<CraftingStation> benches = Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None)
                .Where(c => IolosHut.InHut(c.transform.position)).ToList();
            Log($"crafting stations: {benches.Count} ({string.Join(",", benches.Select(b => b.name))})");

            // A stand-in avatar arrives at the spawn.
            GameObject bodyPrefab = ZNetScene.instance.GetPrefab("Player");
            Player body = Object.Instantiate(bodyPrefab, spawn, Quaternion.identity).GetComponent<Player>();
            ((Behaviour)body).enabled = false; // nobody is driving him
            ZDO standIn = ((Component)body).GetComponent<ZNetView>().GetZDO();
            // This ZDO value is the step flag other code can read: 1 here, 2 before the second
            // round of checks.
            standIn.Set("u5_made", 1);
            IolosHut.StandIns.Add(standIn);
            // Six one-second waits, about six seconds, before the hut's state is read.
            for (int i = 0; i < 6; i++) yield return new WaitForSeconds(1f);

            List<IolosHut.Gypsy> hawkers = Object.FindObjectsByType<IolosHut.Gypsy>(FindObjectsSortMode.None).ToList();
            Log($"unmade: Hildir {hawkers.Count} ({string.Join(",", hawkers.Select(h => $"{h.GetHoverName()} {Vector3.Distance(((Component)h).transform.position, spawn):0.0} m from the spawn"))}), locked {IolosHut.Locked}, players {Player.GetAllPlayers().Count}");

            // Try the first three doors.
            List<Door> doors = Object.FindObjectsByType<Door>(FindObjectsSortMode.None)
                .Where(d => IolosHut.InHut(d.transform.position)).ToList();
            // Take(3) tries at most three doors, and fewer if the hut has fewer;
            // FindObjectsSortMode.None gives no defined order, so which doors are tried may vary.
            foreach (Door d in doors.Take(3))
            {
                bool used = d.Interact(body, false, false);
                yield return new WaitForSeconds(0.5f);
                // The position is logged relative to the hut origin, and the state is read back
                // half a second after the interaction.
                Log($"door {d.name} at {d.transform.position - hut.Origin}: interact {used}, state {d.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state)}");
            }

            // Hit the tree nearest the spawn; it should still stand.
            TreeBase tree = Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None)
                .OrderBy(t => Vector3.Distance(t.transform.position, spawn)).FirstOrDefault();
            if (tree != null)
            {
                // Health is read from the ZDO and falls back to the prefab's m_health when no
                // value is stored yet.
                float before = tree.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, tree.m_health);
                // The hit uses tool tier 10 and 500 chop damage.
                HitData hit = new() { m_point = tree.transform.position, m_toolTier = 10 };
                hit.m_damage.m_chop = 500f;
                hit.SetAttacker(body);
                tree.Damage(hit);
                yield return new WaitForSeconds(1f);
                // Unity's overloaded == reports a destroyed object as null, so gone is true if the
                // tree was removed during the wait.
                bool gone = tree == null;
                Log($"tree {(gone ? "felled (FAIL)" : tree.name)}: health {before:0} -> {(gone ? 0f : tree.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, tree.m_health)):0}");
            }
            else Log("no tree near the hut");

            // What is offered now, with the hut raised but U5 not yet made.
            List<Recipe> offered = new();
            // The list is filled through the ref parameter with what the body can craft at this
            // point.
            body.GetAvailableRecipes(ref offered);
            Log($"recipes offered: {offered.Count}");

            // The second step: U5 made.
            standIn.Set("u5_made", 2);
            for (int i = 0; i < 4; i++) yield return new WaitForSeconds(1f);
            // The Gypsy count and Locked are read again after four more seconds with the flag at
            // 2.
            Log($"made: Hildir {Object.FindObjectsByType<IolosHut.Gypsy>(FindObjectsSortMode.None).Length}, locked {IolosHut.Locked}");
            // The first door again.
            foreach (Door d in doors.Take(1))
            {
                bool used = d.Interact(body, false, false);
                yield return new WaitForSeconds(0.5f);
                Log($"door {d.name}: interact {used}, state {d.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state)}");
            }

            // The ZDO leaves StandIns before the body is destroyed.
            IolosHut.StandIns.Remove(standIn);
            ZNetScene.instance.Destroy(((Component)body).gameObject);

            // The intro screens and the gypsy files.
            bool story = Story.Available(Plugin.U5.Directory);
            // Story.Load is called only when Story.Available reports the files present.
            Log($"intro: {(story ? $"{Story.Load(Plugin.U5.Directory, Plugin.U5.Ovl).Count} screens" : "files missing")}; gypsy files {VirtueCasting.Available(Plugin.U5.Directory)}");

            // Two shrines: Honesty and the Codex.
            ShrineData data = Shrines.Data;

            // The first shrine is entry 0 of the shrine data arrays, labelled Honesty; the second
            // is a fixed tile labelled the Codex.
            foreach ((int x, int y, string name) in new[] { (data.X[0], data.Y[0], "Honesty"), (233, 233, "the Codex") })
            {
                Vector3 at = Britannia.TileCentre(x, y);
                yield return generate(at);
                List<ShrineAltar> stones = Object.FindObjectsByType<ShrineAltar>(FindObjectsSortMode.None)
                    .Where(a => Vector3.Distance(a.transform.position, at) < 20f).ToList();
                // Pieces are ZNetViews whose ZDO has "u5_fixed" set within 16 units; altars are
                // counted within 20 units.
                int pieces = Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                    .Count(v => v.GetZDO() != null && v.GetZDO().GetBool("u5_fixed") && Vector3.Distance(v.transform.position, at) < 16f);
                Log($"shrine of {name} at {at}: {pieces} pieces, kneeling stones {stones.Count} ({string.Join(",", stones.Select(a => a.GetHoverName() + " | " + a.GetHoverText().Replace("\n", " | ")))}), sign {Object.FindObjectsByType<Sign>(FindObjectsSortMode.None).Count(s => Vector3.Distance(s.transform.position, at) < 16f)}");
            }

            // Desecrate it, then restore it, and watch it go and come back.
            Shrines.Desecrate(2);
            // The ruined state of shrine index 2, logged as Valour, is read one second after it is
            // desecrated, and it is restored straight after.
            yield return new WaitForSeconds(1f);
            bool ruined = Shrines.IsRuined(2);
            Shrines.Restore(2);
            yield return new WaitForSeconds(1f);
            // restored is true when IsRuined reports false one second after Restore.
            Log($"shrine of Valour ruined {ruined}, restored {!Shrines.IsRuined(2)}");
        }
    }
}
