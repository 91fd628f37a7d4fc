using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bretaheim.Data;
using UnityEngine;

namespace Bretaheim.WorldGen;

/// <summary>
/// Lord British. Reaching the doom mirror absorbs the player into the
/// ending; winning it frees him, records the day and takes the Sandalwood
/// Box.
/// </summary>
public static class Endgame
{
    public const string FreedKey = "u5_lb_freed";

    /// <summary>Where the doom mirror is built, when there is one.</summary>
    public static Func<Vector3?> DoomMirror;
    public const float Reach = 1.5f;

    public static string FreedOn => WorldKeys.Get(FreedKey);
    public static bool Freed => FreedOn != null;
    public static bool Available => EndStory.Available(Plugin.U5.Directory);

    public static bool HasBox(Player me)
    {
        string box = UltimaItems.Map.Special("Sandalwood Box")?.Prefab;
        return box != null && me.GetInventory().GetAllItems().Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name == box);
    }

    public static bool Absorb(Player me, bool? box = null)
    {
        if (me == null || me != Player.m_localPlayer || ScenePlayer.Playing || !Available) return false;
        // Without an explicit flag, the ending uses whether the box is carried right now.
        Plugin.Instance.StartCoroutine(Run(me, box ?? HasBox(me)));
        return true;
    }

    private static IEnumerator Run(Player me, bool box)
    {
        var ovl = Plugin.U5.Ovl;
        me.Message(MessageHud.MessageType.Center, me.GetPlayerName() + ovl.CStr(36610).TrimEnd('\n'));
        // the player and their companions, as the file's party
        var party = new List<string> { me.GetPlayerName() };
        party.AddRange(BlackthornCapture.Companions(me).Select(p => p.GetPlayerName()));
        var scene = new EndgameScene(ovl, ScenePlayer.Read("MISCMAPS.DAT"), ScenePlayer.Read("ENDMSG.DAT"),
            party, box, new System.Random());
        // The date is taken once, so the finale and the freed record show the same day however
        // long the scene runs.
        var done = Calendar.Now;
        scene.Finale = () => EndStory.Finale(Plugin.U5.Directory, ovl, me.GetPlayerName(), done.Year, done.Month, done.Day);
        scene.OnWon = () =>
        {
            // Once this key holds any text, Freed is true, and every client's Watch begins exiling
            // Blackthorn.
            WorldKeys.Set(FreedKey, done.DateText);
            string boxPrefab = UltimaItems.Map.Special("Sandalwood Box")?.Prefab;
            var carried = me.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == boxPrefab);
            // Only one box is removed. If none is carried, for example after `u5 endgame box`,
            // nothing is removed, but Lord British is still freed.
            if (carried != null) me.GetInventory().RemoveItem(carried, 1);
            Plugin.Log.LogInfo($"Endgame: {me.GetPlayerName()} freed Lord British on {done.DateText}");
        };
        Plugin.Log.LogInfo($"Endgame: {me.GetPlayerName()} is absorbed (box {box}, party {party.Count})");
        // There is a one-second pause after the opening message before the panel opens.
        yield return new WaitForSeconds(1f);
        yield return ScenePlayer.Play(scene.Run(), scene.View, "Lord British", null, yes => scene.Yes = yes);
        // If the player left or died during the scene, neither teleport nor message follows.
        if (Player.m_localPlayer != me || me.IsDead()) yield break;
        if (scene.Won)
        {
            // home, to the respawn point
            var homePoint = Respawn.Point();
            if (homePoint != null) me.TeleportTo(homePoint.Value, Quaternion.identity, true);
            me.Message(MessageHud.MessageType.Center, Plugin.U5.Location(17)?.Name ?? "");
            Plugin.Log.LogInfo($"Endgame: {me.GetPlayerName()} is home");
        }
        else
        {
            Plugin.Log.LogInfo($"Endgame: {me.GetPlayerName()} came without the box");
            me.Message(MessageHud.MessageType.Center, "(Lord British awaits the Sandalwood Box)");
        }
    }

    /// <summary>
    /// Absorbs the local player who steps onto the doom mirror, once per
    /// approach, and sends Blackthorn away once Lord British is freed.
    /// </summary>
    public class Watch : MonoBehaviour
    {
        private bool away = true;
        private float checkAt, exileAt;
        private void Update()
        {
            // Checks run four times a second, and the exile check every 5 s.
            if (Time.time < checkAt) return;
            checkAt = Time.time + 0.25f;
            // Outside Britannia nothing runs, including the exile.
            if (Britannia.Active == null) return;
            // once Lord British is freed, every client sends Blackthorn away
            if (Time.time >= exileAt)
            {
                exileAt = Time.time + 5f;
                if (Freed) Exile();
            }
            var me = Player.m_localPlayer;
            var mirror = DoomMirror?.Invoke();
            if (me == null || me.IsDead() || mirror == null || ScenePlayer.Playing) return;
            var d = me.transform.position - mirror.Value;
            // Near means under 1.5 m horizontally and within 3 m vertically.
            bool near = new Vector2(d.x, d.z).magnitude < Reach && Mathf.Abs(d.y) < 3f;
            // Absorption fires once on arrival. It is re-armed only beyond 3.5 m, so a player
            // standing on the mirror after the scene is not absorbed again, and between 1.5 and
            // 3.5 m nothing changes.
            if (near && away) { away = false; Absorb(me); }
            else if (!near && new Vector2(d.x, d.z).magnitude > 3.5f) away = true;
        }

        /// <summary>Blackthorn is gone for once and all: every client that
        /// owns him destroys him.</summary>
        private static void Exile()
        {
            var z = ZNetScene.instance;
            foreach (var bt in Character.GetAllCharacters())
            {
                var npc = TownsfolkPatches.NpcOf(bt);
                // Each client destroys only the copies it owns, so every copy is removed by its
                // owner.
                if (npc == null || npc.Location != BlackthornCapture.Palace ||
                    npc.CreatureType != 14 || !npc.IsOwned) continue;
                Plugin.Log.LogInfo("Endgame: Blackthorn has gone into exile");
                z.Destroy(bt.gameObject);
            }
        }
    }
}
