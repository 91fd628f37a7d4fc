/*
 * Runs a scripted resurrection scene as a Unity coroutine for the local player. It darkens the
 * world, builds a floor and lights 3000 units above the home spot, and moves the player there. It
 * then plays a timed sequence of message lines, two guardian figures, lightning and a final
 * speaker whose farewell text comes from the karma value. Every object it makes goes into one list
 * that the finally block destroys, so the scene is torn down whether it runs to the end or breaks
 * off early. Between waits the Here check stops the scene once the player is no longer the living
 * local player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Bretaheim.Data;
using Jotunn.Managers;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Bretaheim.WorldGen;

public static class ResurrectionStage
{
    private const float Height = 3000f;
    private const float Tile = 1.6f;
    private const string Sparkle = "vfx_odin_despawn";
    /// <summary>
    /// Counts Load calls made on the player's valkyrie soft reference; the finally block calls
    /// Release once per count and brings it back to zero.
    /// </summary>
    private static int valkyriesLoaded;

    /// <summary>
    /// True from the start of Play until its finally block runs; other code can read it to tell
    /// that the scene is under way.
    /// </summary>
    public static bool Playing { get; private set; }

    public static IEnumerator Play(Player me, int karma, Vector3 home)
    {
        DataOvl ovl = Plugin.U5.Ovl;
        // Local helper that fetches an overlay string by id and trims newlines and spaces from
        // both ends.
        string Line(int id) => ovl.CStr(id).Trim('\n', ' ');

        // May be null; the farewell text then falls back to an empty string.
        byte[] dat = ScenePlayer.Read("KARMA.DAT");
        // The low three bits of the player ID pick one of eight slots 40 units apart along x. For
        // example, an ID ending in binary 101 gives 5, so the stage sits 200 units east of home.
        // Players whose IDs differ in those bits get separate stages.
        Vector3 at = home + new Vector3((me.GetPlayerID() & 7L) * 40f, Height, 0);
        List<GameObject> made = new List<GameObject>();
        // Set before the try block, so the finally block always clears it again.
        Playing = true;

        Plugin.Log.LogInfo($"Resurrection stage for {me.GetPlayerName()} at {at}");

        try
        {
            Stage.Darkness(true, null, 60f);
            Stage.CameraAt = at + CameraOffset;
            Stage.LookAt = at + new Vector3(0, 0.8f, 0.8f);
            // Held and SafeSpot stay set for the whole scene and are reset in the finally block.
            Stage.Held = true;
            Stage.SafeSpot = home;

            // The floor is made before the teleport, so it already exists when the player arrives.
            made.Add(Stage.Floor(at, 30f));
            Vector3 court = at + Vector3.back * RisenBack;
            float waited = 0f;
            // The teleport is retried each frame until it succeeds or about 5 seconds of frame
            // time add up. After that the scene goes on even if the teleport never succeeded. The
            // 0.1 lift puts the player just above the floor.
            while (!me.TeleportTo(court + new Vector3(0, 0.1f, 0), Quaternion.identity, false)
                   && waited < 5f)
            {
                yield return null;
                if (!Here(me))
                {
                    yield break;
                }

                waited += Time.deltaTime;
            }

            yield return new WaitForSeconds(1f);
            if (!Here(me))
            {
                yield break;
            }

            made.Add(Stage.Glow(court + Vector3.up * 3f, new Color(0.7f, 0.7f, 0.8f), 1.2f, 8f));
            made.Add(Stage.Spot(court + Vector3.up * 3.5f + CameraOffset.normalized * 3f,
                                court + Vector3.up, new Color(0.9f, 0.9f, 1f), intensity: 4f, range: 10f, angle: 45f));

            (int text, float wait)[] questions =
            {
                (28898, 3.5f), (28936, 2.5f), (28962, 3.5f), (29010, 3f), (29042, 3.5f),
            };
            // Five lines whose waits add up to 16 seconds (3.5 + 2.5 + 3.5 + 3 + 3.5). The player
            // is checked after each line.
            foreach ((int text, float wait) in questions)
            {
                Say(me, Line(text));
                yield return new WaitForSeconds(wait);
                if (!Here(me))
                {
                    yield break;
                }
            }

            // Two guardians appear; the one on the far side is a fallen valkyrie.
            int[] sides = { 2, 8 };
            // Side 2 gives an x offset of (2 - 5) * 1.6 * 1.3 = -6.24 and side 8 gives +6.24, both
            // one tile behind the stage centre. Only the side greater than 5 becomes the fallen
            // valkyrie.
            foreach (int side in sides)
            {
                Vector3 where = at + new Vector3((side - 5) * Tile * 1.3f, 0, -Tile);
                Stage.Effect(Sparkle, where);
                yield return new WaitForSeconds(0.6f);

                bool lost = side > 5;
                GameObject figure = lost ? FallenValkyrie(where + Vector3.up * ValkyrieHover, Stage.Face(where, at))
                                         : Valkyrie(me, where + Vector3.up * ValkyrieHover, Stage.Face(where, at));
                // The figure is null when its asset or prefab is missing; the spotlight and glow
                // are still placed.
                if (figure != null)
                {
                    made.Add(figure);
                }

                made.Add(Stage.Spot(where + Vector3.up * 3.6f + CameraOffset.normalized * 2.5f,
                                    where + Vector3.up * ValkyrieHover, new Color(0.85f, 0.88f, 1f),
                                    intensity: 6f, range: 9f, angle: 45f));
                made.Add(Stage.Glow(where + Vector3.up * ValkyrieHover,
                                    lost ? new Color(0.75f, 0.3f, 0.9f) : new Color(0.45f, 0.5f, 1f), 0.8f, 2.5f));
                yield return new WaitForSeconds(0.8f);
                if (!Here(me))
                {
                    yield break;
                }
            }

            Say(me, Line(29086));
            // Two lightning strokes.
            for (int stroke = 0; stroke < 2; stroke++)
            {
                // Each flash exists for only 0.15 seconds and is destroyed here, so it is not
                // added to the list.
                GameObject flash = Stage.Glow(at + new Vector3(0, 8f, Tile * 3f), new Color(0.85f, 0.9f, 1f),
                                               8f, 40f);
                Stage.Thunder(at, 1f);
                GameCamera.instance?.AddShake(at, 50f, 3f, false);
                yield return new WaitForSeconds(0.15f);
                UnityEngine.Object.Destroy(flash);
                yield return new WaitForSeconds(0.6f);
            }

            // The player is checked only after both strokes have played.
            if (!Here(me))
            {
                yield break;
            }

            // Three tiles (4.8 units) along z from the stage centre, opposite the guardians.
            Vector3 witness = at + new Vector3(0, 0, Tile * 3);
            Stage.Effect(Sparkle, witness);
            yield return new WaitForSeconds(0.6f);

            GameObject lord = Stage.Figure(witness, Stage.Face(witness, at),
                                           new[] { "HelmetDverger", "ArmorMageChest", "ArmorMageLegs", "CapeLinen" });
            if (lord != null)
            {
                // Doubles the figure's size. The glow and the speech offset below are scaled by
                // the same factor.
                lord.transform.localScale *= LordBritishScale;
            }

            if (lord != null)
            {
                made.Add(lord);
                Stage.Pose(lord, "challenge");
            }

            made.Add(Stage.Glow(witness + Vector3.up * 2.2f * LordBritishScale + Vector3.back * 2f,
                                Apparition, 3f, 9f));

            // Recolouring runs two frames after the figure is made, and only when Recolour.Draws
            // is true.
            yield return null;
            yield return null;
            if (lord != null && Recolour.Draws)
            {
                Recolour.Model(lord, Apparition);
            }

            yield return new WaitForSeconds(1.5f);
            if (!Here(me))
            {
                yield break;
            }

            // The karma value only selects the text through KarmaText; it is empty when the data
            // file could not be read.
            string farewell = dat != null ? Bretaheim.Data.ResurrectionScene.KarmaText(ovl, dat, karma) : "";
            // Clears the centre message before the farewell is shown.
            Say(me, "");
            // With a figure and a chat, the farewell appears as a speech bubble with its newlines
            // turned into spaces. Otherwise it goes to the centre message with its newlines kept.
            if (lord != null && Chat.instance != null)
            {
                Chat.instance.SetNpcText(lord, Vector3.up * 2.4f * LordBritishScale, 40f, 60f,
                                         "Lord British", "\"" + farewell.Replace('\n', ' ') + "\"", true);
            }
            else
            {
                Say(me, "\"" + farewell + "\"");
            }
            me.Message(MessageHud.MessageType.TopLeft, "Space or E: go on");

            // Waits up to 60 seconds for Space, E or either use button. A key pressed during the
            // first 0.3 seconds is not seen.
            float until = Time.time + 60f;
            yield return new WaitForSeconds(0.3f);
            while (Time.time < until
                   && Here(me) && !ZInput.GetKeyDown(KeyCode.Space) && !ZInput.GetKeyDown(KeyCode.E)
                   && !ZInput.GetButtonDown("Use") && !ZInput.GetButtonDown("JoyUse"))
            {
                yield return null;
            }

            // The wait also ends when the player leaves or dies, and this check tells that case
            // apart from a key press.
            if (!Here(me))
            {
                yield break;
            }

            if (lord != null)
            {
                Chat.instance?.ClearNpcText(lord);
            }

            Say(me, Line(ResurrectionScene.SRaised));
            if (lord != null)
            {
                Stage.Pose(lord, "point");
            }

            Stage.Effect(Sparkle, at);

            yield return new WaitForSeconds(2.5f);
            Say(me, Line(ResurrectionScene.SReturn));
            GameCamera.instance?.AddShake(at, 50f, 1.5f, true);
            yield return new WaitForSeconds(2f);
        }
        finally
        {
            // Destroyed objects compare equal to null in Unity, so entries already gone are
            // skipped.
            foreach (GameObject o in made)
            {
                if (o != null)
                {
                    UnityEngine.Object.Destroy(o);
                }
            }

            for (; valkyriesLoaded > 0; valkyriesLoaded--)
            {
                me?.m_valkyrie.Release();
            }

            Stage.Darkness(false, null, 60f);
            Playing = false;
            Stage.Held = false;
            Stage.SafeSpot = null;
            // Only a living local player is sent home; otherwise the state is reset without a
            // teleport.
            if (me != null && !me.IsDead() && me == Player.m_localPlayer)
            {
                me.TeleportTo(home, me.transform.rotation, false);
                Plugin.Log.LogInfo($"Resurrection stage over: {me.GetPlayerName()} in the throne room");
            }
        }
    }

    /// <summary>
    /// True only while the player exists, is the local player and is alive.
    /// </summary>
    private static bool Here(Player me) => me != null && me == Player.m_localPlayer && !me.IsDead();

    /// <summary>
    /// Shows the text as a centre message.
    /// </summary>
    private static void Say(Player me, string text)
    {
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
    }

    /// <summary>The player's own valkyrie, or null if its asset is not available.</summary>
    private static GameObject Valkyrie(Player me, Vector3 at, Quaternion facing)
    {
        // The counter goes up on every call, even when the asset turns out to be null, so the
        // release count in Play matches the loads.
        SoftReferenceableAssets.SoftReference<GameObject> handle = me.m_valkyrie;
        handle.Load();
        valkyriesLoaded++;
        GameObject prefab = handle.Asset;
        if (prefab == null)
        {
            return null;
        }

        return Stage.Still(prefab, at, facing, ValkyrieScale, GuardianTempo);
    }

    /// <summary>A fallen valkyrie, or null if the prefab is missing.</summary>
    private static GameObject FallenValkyrie(Vector3 at, Quaternion facing)
    {
        // Looked up by name in the scene's prefab table; null if the scene or the prefab is
        // missing.
        GameObject prefab = ZNetScene.instance?.GetPrefab("FallenValkyrie");
        if (prefab == null)
        {
            return null;
        }

        return Stage.Still(prefab, at, facing, FallenScale, GuardianTempo);
    }

    private static readonly Color Apparition = new Color(0.35f, 0.9f, 0.95f);

    private static readonly Vector3 CameraOffset = new Vector3(0, 6.5f, -9f);
    private const float ValkyrieScale = 0.3f;
    private const float FallenScale = 0.3f;
    /// <summary>
    /// The guardians float one tile (1.6 units) above their base spots.
    /// </summary>
    private const float ValkyrieHover = Tile;
    private const float GuardianTempo = 0.1f;
    private const float LordBritishScale = 2f;
    private const float RisenBack = 1f;
}
