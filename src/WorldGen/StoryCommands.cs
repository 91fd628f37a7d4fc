using System;
using System.Linq;
using Bretaheim.Data;

namespace Bretaheim.WorldGen;

/// <summary>
/// The Britannia story, from the admin console.
///
/// `u5 quest` says where things stand: which shrines are ruined, which
/// Shadowlords are doomed, what the player carries, where the doom mirror
/// and the flames are, whether Lord British is free.
///
/// `u5 blackthorn` plays Blackthorn's capture of the player.
///
/// `u5 resurrect` plays the resurrection scene; `u5 resurrect 2d` passes
/// the 2D option to it.
///
/// `u5 endgame` plays the ending; `u5 endgame box` enters as though the box
/// were carried.
/// </summary>
public static class StoryCommands
{
    /// <summary>
    /// Returns false with no arguments or an unknown word, so the caller can try other commands. It
    /// returns true once a word is handled, even when refused.
    /// </summary>
    public static bool Run(string[] args, Action<string> print)
    {
        if (args.Length == 0) return false;
        var me = Player.m_localPlayer;
        switch (args[0])
        {
            case "quest":
                // Quest needs no devcommands. The three scenes below do.
                if (Britannia.Active == null) { print("u5 quest: only in Britannia"); return true; }
                print(Describe(me));
                return true;
            case "blackthorn":
                if (!Terminal.m_cheat) { print("u5 blackthorn needs devcommands"); return true; }
                if (me == null || Britannia.Active == null) print("u5 blackthorn: only in Britannia");
                else if (!BlackthornCapture.Begin(me))
                    print("u5 blackthorn: cannot play the scene now (MISCMSG.DAT / MISCMAPS.DAT / IBM.CH missing, or a scene is playing)");
                return true;
            case "resurrect":
                if (!Terminal.m_cheat) { print("u5 resurrect needs devcommands"); return true; }
                if (me == null || Britannia.Active == null) print("u5 resurrect: only in Britannia");
                else if (!Respawn.PlayScene(me, KarmaDeeds.Of(me), args.Length > 1 && args[1] == "2d"))
                    print("u5 resurrect: cannot play the scene now (a scene is playing, or files missing)");
                return true;
            case "endgame":
                if (!Terminal.m_cheat) { print("u5 endgame needs devcommands"); return true; }
                if (me == null || Britannia.Active == null) print("u5 endgame: only in Britannia");
                else if (!Endgame.Absorb(me, args.Length > 1 && args[1] == "box" ? true : null))
                    print("u5 endgame: cannot play the ending now (END files missing, or a scene is playing)");
                return true;
        }
        return false;
    }

    public static string Describe(Player me)
    {
        var virtues = Plugin.U5.Ovl.Virtues;
        // Shrine indices 0 to 7 follow the order of the virtues list.
        var ruined = Enumerable.Range(0, 8).Where(Shrines.IsRuined).Select(i => virtues[i]).ToList();
        var fallen = Enumerable.Range(0, Core.ShadowlordRoutes.Count).Where(Shadowlords.Doomed).Select(Shadowlords.Name).ToList();
        // Shards are matched by prefab name. An item without a drop prefab has a null name and
        // never matches.
        string carried = me == null ? "" : string.Join(", ", new[] { "Shard of Falsehood", "Shard of Hatred", "Shard of Cowardice" }.Where(s =>
        {
            var def = UltimaItems.Map.Special(s);
            return def != null && me.GetInventory().GetAllItems().Any(i => (i.m_dropPrefab)?.name == def.Prefab);
        }));
        return $"Shrines ruined: {(ruined.Count > 0 ? string.Join(", ", ruined) : "none")}\n" +
               $"Shadowlords doomed: {(fallen.Count > 0 ? string.Join(", ", fallen) : "none")}\n" +
               (me != null ? $"Shards carried: {(carried.Length > 0 ? carried : "none")}; the Sandalwood Box {(Endgame.HasBox(me) ? "carried" : "not carried")}\n" : "") +
               $"Doom's mirror: {(Endgame.DoomMirror?.Invoke() is { } m ? $"at ({m.x:0}, {m.y:0}, {m.z:0})" : "not built (the Underworld)")}\n" +
               $"Flames: {string.Join(", ", Enumerable.Range(0, Core.ShadowlordRoutes.Count).Select(i => Shadowlords.Name(i) + "'s " + (Shadowlords.ShardSite(i) is { } s ? $"at ({s.x:0}, {s.y:0}, {s.z:0})" : "not built")))}\n" +
               (Endgame.Freed ? $"Lord British was freed on {Endgame.FreedOn}: the quest is won." : "Lord British is a prisoner in the Underworld.");
    }
}
