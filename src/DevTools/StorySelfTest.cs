using System.Collections;
using System.Linq;
using Bretaheim.Data;
using Bretaheim.WorldGen;
using Bretaheim.WorldGen.Core;
using UnityEngine;

namespace Bretaheim.DevTools
{
    public static class StorySelfTest
    {
        private static void Log(string s) { Plugin.Log.LogInfo("story self-test " + s); }

        public static IEnumerator Run(System.Func<Vector3, IEnumerator> generate)
        {
            // Blackthorn's palace is the Lakeland settlement; if it is absent the whole story test
            // ends here.
            var palace = Settlements.Get(BlackthornCapture.Palace);
            if (palace == null) { Log("Blackthorn's palace is not built"); yield break; }
            yield return generate(palace.Origin);

            // The floor and the ceiling of the cell the captive is kept in, and the
            // people in the palace: how many, how many guards, and Blackthorn.
            var cell = BlackthornCapture.Cell();
            // Value throws if Cell returns null; the test assumes the cell is always found once
            // the palace exists.
            var it = cell.Value;
            bool floor = Physics.Raycast(it + Vector3.up, Vector3.down, out var f, 3f,
                -1, QueryTriggerInteraction.Ignore);
            bool ceiling = Physics.Raycast(it + Vector3.up * 0.5f, Vector3.up, out var c, 6f,
                -1, QueryTriggerInteraction.Ignore);
            // Names the cell (10,7,-1) only in the log text; the position itself comes from Cell.
            Log($"cell (10,7,-1) at {it - palace.Origin} from the palace's origin: floor {(floor ? $"{f.collider.name} {it.y - f.point.y:0.00} m below" : "none")},"
                + $" ceiling {(ceiling ? $"{c.collider.name} {c.distance + 0.5f:0.0} m up" : "none")}");
            var people = Character.GetAllCharacters().Select(TownsfolkPatches.NpcOf)
                .Where(n => n != null && n.Location == BlackthornCapture.Palace).ToList();
            Log($"palace people: {people.Count}, guards {people.Count(n => n.IsGuard)},"
                + $" Blackthorn {people.Count(n => n.CreatureType == CreatureType.Blackthorn)}");

            // The interrogation, run to the end: the first question refused, every later
            // one answered with the mantra of the virtue asked about.
            var ovl = Plugin.U5.Ovl;
            var scene = new BlackthornScene(ovl, ScenePlayer.Read("MISCMSG.DAT"),
                ScenePlayer.Read("MISCMAPS.DAT"), "Tester", true, 2, "Iolo",
                Enumerable.Range(0, 8).Select(Shrines.IsRuined).ToArray());
            int asked = 0, beats = 0;
            foreach (var b in scene.Run())
            {
                beats++;
                // The first question is refused with "no" and every later one gets the mantra for
                // the virtue currently asked about, so both the refusal and the answer branches
                // are driven.
                if (b.Kind == BeatKind.Ask) scene.Answer = asked++ == 0 ? "no"
                    : scene.Mantra(scene.Virtue);
            }
            Log($"interrogation: {beats} beats, asked {asked} times about {(scene.Virtue >= 0 ? scene.VirtueName(scene.Virtue) : "nothing")}," +
                $" betrayed {scene.Betrayed}, companion killed {scene.CompanionKilled};" +
                $" screen drawn {scene.View.Render(Plugin.U5.Tiles, ScenePlayer.Font).Pixels.Count(p => p != 0)} px");

            // The ending: yes to every question, its pictures counted, until it would
            // go on without end.
            var endgame = new EndgameScene(ovl, ScenePlayer.Read("MISCMAPS.DAT"),
                ScenePlayer.Read("ENDMSG.DAT"), new[] {"Tester"}, true, new System.Random(1));
            var date = Calendar.Now;
            int pictures = 0;
            endgame.Finale = () => EndStory.Finale(Plugin.U5.Directory, ovl, "Tester",
                date.Year, date.Month, date.Day);
            foreach (var b in endgame.Run())
            {
                if (b.Kind == BeatKind.YesNo) endgame.Yes = true;
                if (b.Kind == BeatKind.Picture) pictures++;
                // Endless marks a beat the ending would repeat for ever, so the loop stops there
                // instead of hanging.
                if (b.Endless) break;
            }
            Log($"ending: won {endgame.Won}, {pictures} pictures; Doom's mirror {(Endgame.DoomMirror?.Invoke()?.ToString() ?? "not built")}");

            // Setting the freed key, seeing after a while whether Blackthorn has left
            // the palace, and then removing the key again.
            WorldKeys.Set("u5_lb_freed", date.DateText);
            // Seven seconds give the freed key time to take effect before Blackthorn's presence is
            // counted again.
            yield return new WaitForSeconds(7f);
            int left = Character.GetAllCharacters().Select(TownsfolkPatches.NpcOf)
                .Count(n => n != null && n.Location == BlackthornCapture.Palace
                    && n.CreatureType == CreatureType.Blackthorn);
            Log($"freed on {Endgame.FreedOn}: Blackthorn " + (left == 0 ? "gone into exile" : "still there"));
            // Removes the key again so the test does not leave the world in a freed state.
            ZoneSystem.instance.RemoveGlobalKey("u5_lb_freed");
            yield return new WaitForSeconds(1f);
            Log($"key taken back: freed {Endgame.Freed}");
        }
    }
}
