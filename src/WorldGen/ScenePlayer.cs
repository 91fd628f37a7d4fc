using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Bretaheim.Data;
using UnityEngine;

namespace Bretaheim.WorldGen;

/// <summary>
/// Plays a <see cref="Beat"/> script on the <see cref="UltimaScreenPanel"/>.
///
/// The player can walk out any time. <see cref="UltimaScreenPanel.IsOpen"/>
/// going false ends the scene there and then, and <see cref="Playing"/>
/// goes false with it.
/// </summary>
public static class ScenePlayer
{
    private static FixedFont font;
    public static bool Playing { get; private set; }

    /// <summary>The IBM.CH font, read once.</summary>
    public static FixedFont Font => font ?? (font = new FixedFont(File.ReadAllBytes(
        U5Data.FindFile(Plugin.U5.Directory, "IBM.CH"))));

    /// <summary>An Ultima V data file by name, <c>null</c> when absent.</summary>
    public static byte[] Read(string file)
    {
        string path = U5Data.FindFile(Plugin.U5.Directory, file);
        return path == null ? null : File.ReadAllBytes(path);
    }

    /// <summary>
    /// Play the beats, rendering each one through <paramref name="view"/>.
    /// <paramref name="typed"/> and <paramref name="yesNo"/> are given each
    /// answer; the caller decides what they mean.
    /// </summary>
    public static IEnumerator Play(IEnumerable<Beat> beats, CutScene view, string title,
        Action<string> typed, Action<bool> yesNo)
    {
        // Begin and Absorb refuse while this is true. It goes false only at the end of this
        // method.
        Playing = true;
        var tiles = Plugin.U5.Tiles;
        // the panel is redrawn each beat, and each beat gets a fresh render
        // 0: nothing shown, 1: text, 2: waiting for input, 3: the last text, Space leaves
        int mode = 0;
        bool next = false;
        using (IEnumerator<Beat> it = beats.GetEnumerator())
        {
            while (true)
            {
                bool go;
                // A script that throws ends the scene with a logged error. The panel is still
                // closed and Playing cleared below.
                try { go = it.MoveNext(); }
                catch (Exception e) { Plugin.Log.LogError($"{title}: {e}"); break; }
                if (!go) break;
                var player = Player.m_localPlayer;
                if (player == null || player.IsDead()) break;
                // Before the first Show the panel is not this scene's, so a closed panel only ends
                // the scene once something has been shown.
                if (mode > 0 && !UltimaScreenPanel.IsOpen) break;
                var beat = it.Current;
                // Picture beats carry their own screen. Every other beat renders the view afresh.
                var screen = beat.Kind == BeatKind.Picture ? beat.Picture : view.Render(tiles, Font);
                switch (beat.Kind)
                {
                    case BeatKind.Wait:
                        if (beat.Endless)
                        {
                            // An endless wait shows the panel and sets up its Space handler once,
                            // then only redraws, so the flag is not reset while waiting.
                            if (mode != 3)
                            {
                                next = false;
                                UltimaScreenPanel.Show(screen, $"{title}      Space: leave",
                                    () => next = true);
                                mode = 3;
                            }
                            else UltimaScreenPanel.Redraw(screen);
                            // Space was pressed: the scene is over
                            if (next) break;
                        }
                        else
                        {
                            if (mode != 1)
                            {
                                UltimaScreenPanel.Show(screen, title);
                                mode = 1;
                            }
                            else UltimaScreenPanel.Redraw(screen);
                        }
                        // A zero-second wait lasts one frame. `continue` skips the Endless check
                        // below, so an endless wait ends the scene only after Space is pressed.
                        if (beat.Seconds > 0f) yield return new WaitForSeconds(beat.Seconds);
                        else yield return null;
                        continue;
                    case BeatKind.Key:
                    case BeatKind.Picture:
                    {
                        mode = 2;
                        next = false;
                        UltimaScreenPanel.Show(screen,
                            beat.Endless ? title + "      Space: the end" : title + "      Space: on",
                            () => next = true);
                        // The wait also ends if the panel closes or the local player is gone. The
                        // checks at the top of the loop then end the scene.
                        while (!next && UltimaScreenPanel.IsOpen && Player.m_localPlayer != null)
                            yield return null;
                        break;
                    }
                    case BeatKind.Ask:
                    {
                        mode = 2;
                        string answer = null;
                        UltimaScreenPanel.Ask(screen, beat.Prompt, t => answer = t);
                        while (answer == null && UltimaScreenPanel.IsOpen && Player.m_localPlayer != null)
                            yield return null;
                        // A panel closed without an answer passes an empty string.
                        typed?.Invoke(answer ?? "");
                        break;
                    }
                    case BeatKind.YesNo:
                    {
                        mode = 2;
                        char keyed = '\0';
                        UltimaScreenPanel.Show(screen, title + "      Y or N", onAnswer: c => keyed = c, keys: "YN");
                        while (keyed == '\0' && UltimaScreenPanel.IsOpen && Player.m_localPlayer != null)
                            yield return null;
                        // A panel closed without a key counts as No.
                        yesNo?.Invoke(keyed == 'Y');
                        break;
                    }
                }
                // An endless beat that was not a wait ends the scene once it is answered. After an
                // endless wait, this is reached only when Space was pressed.
                if (beat.Endless) break;
            }
        }
        // Every exit from the loop reaches this: the script ending, an error, death, or the panel
        // closing.
        UltimaScreenPanel.Close();
        Playing = false;
    }
}
