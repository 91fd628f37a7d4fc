using System.Collections;
using System.Collections.Generic;
using System;
using Bretaheim.Data;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen {
  /// <summary>
  /// Ultima V's introduction. In a Britannia world the game's own intro, its
  /// valkyrie and its world-save cinematic are skipped; instead, once per
  /// character, the staged introduction plays, or failing that the story
  /// screens one by one.
  /// </summary>
  public static class Intro {

    public static bool Showing => playing || IntroStage.Playing;

    private static bool Active => Britannia.Active != null;

    public static void Install(Harmony harmony) {
      UltimaScreenPanel.Install(harmony);             // the black panel, first
      IntroStage.Install(harmony);                   // the avatar's setup chamber
      var show = AccessTools.Method(typeof(Game), "ShowIntro");
      if (show != null) harmony.Patch(show, prefix: new HarmonyMethod(typeof(Intro), nameof(ShowIntro_Prefix)));
      var cine = AccessTools.Method(typeof(CinematicsManager), "Play", new[] { typeof(CinematicsManager.Settings), typeof(CinematicsManager.VideoCompleteAction) });
      if (cine != null) harmony.Patch(cine, prefix: new HarmonyMethod(typeof(Intro), nameof(Cinematic_Prefix)));
      var spawn = AccessTools.Method(typeof(Game), "SpawnPlayer");
      if (spawn != null) harmony.Patch(spawn, prefix: new HarmonyMethod(typeof(Intro), nameof(SpawnPlayer_Prefix)));
      var onSpawned = AccessTools.Method(typeof(Player), "OnSpawned");
      if (onSpawned != null) harmony.Patch(onSpawned, postfix: new HarmonyMethod(typeof(Intro), nameof(OnSpawned_Postfix)));
      if (show == null || spawn == null || onSpawned == null)
        Plugin.Log.LogWarning("Intro: Game.ShowIntro / SpawnPlayer / Player.OnSpawned not found");
    }

    // the game's own intro ends at once
    private static bool ShowIntro_Prefix(Game __instance) {
      if (!Active) return true;
      // The game's m_inIntro field is cleared by reflection, so the game goes on as if its intro
      // had finished.
      Traverse.Create(__instance).Field("m_inIntro").SetValue(false);
      return false;
    }

    // the OnWorldSave cinematic does not play
    private static bool Cinematic_Prefix(CinematicsManager.Settings firstWithSetting, ref bool __result) {
      // Only the OnWorldSave cinematic is suppressed, and only in Britannia; everything else plays
      // as usual.
      if (!Active || firstWithSetting != CinematicsManager.Settings.OnWorldSave) return true;
      __result = false;
      return false;
    }

    // the valkyrie is not called down to carry thee out
    private static void SpawnPlayer_Prefix(ref bool spawnValkyrie) { if (Active) spawnValkyrie = false; }

    /// <summary>
    /// The introduction plays once per character and world: a flag on the
    /// player, keyed by the world's id.
    /// </summary>
    private static string SeenKey =>
        SeenPrefix + (ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L);

    private static void OnSpawned_Postfix(Player __instance) {
      // Only for the local player, and only in Britannia; once seen, the key's presence is enough,
      // whatever its value.
      if (!Active || __instance != Player.m_localPlayer || __instance.m_customData.ContainsKey(SeenKey)) return;
      Plugin.Instance.StartCoroutine(Play());
    }

    public static IEnumerator Play(bool screensOnly = false, int fromScene = 0) {
      // A second request while either form of the introduction is playing is dropped, not queued.
      if (playing || IntroStage.Playing) yield break;
      yield return new WaitForSeconds(0.5f);              // let the egg land
      if (!screensOnly && Player.m_localPlayer != null) {
        bool staged = false;
        // the staged introduction; once it has played, no screens are needed
        yield return IntroStage.Play(Player.m_localPlayer, ok => staged = ok, fromScene);
        // The character is marked as having seen it only when the staging reports success; on
        // failure the story screens play.
        if (staged) { MarkSeen(); Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Iolo's hut"); yield break; }
      }
      // The screens are read once and kept for every later showing.
      if (screens == null) {
        try {
          if (!Story.Available(Plugin.U5.Directory)) {
            Plugin.Log.LogWarning("Intro: STORY files not found; no introduction");
            MarkSeen();   // the mod's assets are gone — ask no more of this character
            yield break;
          }
          screens = Story.Load(Plugin.U5.Directory, Plugin.U5.Ovl);
        } catch (Exception e) { Plugin.Log.LogError("Intro: could not read the story: " + e.Message); MarkSeen(); yield break; }
      }
      playing = true;
      Plugin.Log.LogInfo("Intro: the Ultima V introduction");
      bool next = false, skip = false;
      int at = 0;
      // The closure captures at, so the counter shows the screen being displayed at the time.
      Action<Bretaheim.Data.Screen> show = s => UltimaScreenPanel.Show(s,
          $"Ultima V — {at + 1} of {screens.Count}      Space: on      Escape: skip", () => next = true, () => skip = true);
      for (at = 0; at < screens.Count && !skip; at++) {
        show(screens[at].Picture);
        next = false;
        float seeRest = Time.time + 1.2f;      // the picture alone, before the line
        bool revealed = false;
        while (!next && !skip) {
          // The After picture replaces the plain one just once, 1.2 s after the screen appears,
          // and only while the screen is not yet left.
          if (!revealed && screens[at].After != null && Time.time >= seeRest) {
            revealed = true;
            show(screens[at].After);
          }
          if (Player.m_localPlayer == null) { skip = true; break; }   // game left underneath us
          yield return null;
        }
      }
      UltimaScreenPanel.Close();
      playing = false;
      // Skipping counts as seen, just as finishing does.
      MarkSeen();
      Plugin.Log.LogInfo(skip ? "Intro: skipped" : "Intro: done");
      Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Iolo's hut");
    }

    private static void MarkSeen() {
      Player me = Player.m_localPlayer;
      if (me != null) me.m_customData[SeenKey] = "1";
    }

    private const string SeenPrefix = "u5_intro_";
    private static List<StoryScreen> screens;
    private static bool playing;
  }
}
