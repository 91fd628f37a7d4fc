/*
 * Replaces Valheim's death and respawn while Britannia is active. When the local player dies, a
 * flag goes into their custom data, no tombstone is made, and the new death pin is removed. The
 * spawn search is sent to the throne-room point instead. When the player spawns with the flag set,
 * Raise applies resurrection to the saved avatar, refills health, adjusts karma, gives barley,
 * asks the server to pass time to six, and plays a scene. Install sets up every patch, and
 * GameStart_Postfix registers the time-skip RPC.
 */
using System.Collections;
using Bretaheim.Data;
using Bretaheim.WorldGen.Core;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen;

/// <summary>
/// In Britannia the dead are not sent home to Valheim: the player leaves no
/// bones and wakes with Lord British in his throne room.
/// </summary>
public static class Respawn
{
   /// <summary>
   /// Set at death and removed on the next spawn, so each death in Britannia leads to exactly one
   /// raise.
   /// </summary>
   public const string RaiseKey = "u5_raise";
   private const string WakeRpc = "U5_WakeAtSix";

   public static void Install(Harmony harmony)
   {
      var find = AccessTools.Method(typeof(Game), nameof(Game.FindSpawnPoint));
      if (find == null)
      {
         Plugin.Log.LogWarning("Respawn: Game.FindSpawnPoint not found");
         return;
      }
      harmony.Patch(find, new HarmonyMethod(typeof(Respawn), nameof(FindSpawnPoint_Prefix)));
      Patch(harmony, typeof(Player), "CreateTombStone", nameof(CreateTombStone_Prefix));
      Patch(harmony, typeof(Player), "OnDeath", nameof(OnDeath_Prefix), nameof(OnDeath_Postfix));
      Patch(harmony, typeof(Player), "OnSpawned", null, nameof(OnSpawned_Postfix));
      Patch(harmony, typeof(Game), nameof(Game.Start), null, nameof(GameStart_Postfix));
   }

   /// <summary>
   /// A method that cannot be found is logged and skipped, so the other patches still go in. A null
   /// prefix or postfix name leaves that side unpatched.
   /// </summary>
   private static void Patch(Harmony h, System.Type t, string m, string prefix = null, string postfix = null)
   {
      var method = AccessTools.Method(t, m);
      if (method == null)
      {
         Plugin.Log.LogWarning($"Respawn: {t.Name}.{m} not found");
         return;
      }
      h.Patch(method,
         prefix: prefix == null ? null : new HarmonyMethod(typeof(Respawn), prefix),
         postfix: postfix == null ? null : new HarmonyMethod(typeof(Respawn), postfix));
   }

   private static void GameStart_Postfix()
   {
      // The long parameter is the sender id and is ignored. Every peer registers the handler, so
      // the server can answer a client's request.
      ZRoutedRpc.instance?.Register(WakeRpc, new System.Action<long>(_ => WakeAtSix()));
   }

   /// <summary>No bones are left behind in Britannia.</summary>
   private static bool CreateTombStone_Prefix() => Britannia.Active == null;

   private static void OnDeath_Prefix(Player __instance)
   {
      // The flag is written in the prefix, before Valheim's own death handling runs, and only for
      // the local player.
      if (Britannia.Active != null && __instance == Player.m_localPlayer)
         __instance.m_customData[RaiseKey] = "1";
   }

   /// <summary>Valheim drops a "You" pin where the body falls; in Britannia
   /// there are no bones to recover, so the pin is taken away.</summary>
   private static void OnDeath_Postfix(Player __instance)
   {
      if (Britannia.Active == null || __instance != Player.m_localPlayer || Minimap.instance == null)
         return;
      // m_pins is private and is read by reflection. FindLast takes the newest death pin within 1
      // m of the body, which is the pin just dropped.
      var pin = Traverse.Create(Minimap.instance).Field("m_pins").GetValue<System.Collections.Generic.List<Minimap.PinData>>()
         ?.FindLast(x => x.m_type == Minimap.PinType.Death
            && Vector3.Distance(x.m_pos, __instance.transform.position) < 1f);
      if (pin != null) Minimap.instance.RemovePin(pin);
   }

   private static void OnSpawned_Postfix(Player __instance)
   {
      if (Britannia.Active == null || __instance != Player.m_localPlayer) return;
      // Remove returns false when the key is absent, so an ordinary spawn, such as a login, does
      // not raise the player.
      if (!__instance.m_customData.Remove(RaiseKey)) return;
      Raise(__instance);
   }

   public static void Raise(Player me)
   {
      int karma = KarmaDeeds.Of(me);
      int karmaBefore = Karma.Get(me.m_customData);
      var avatar = Bretaheim.Data.Avatar.Load(me.m_customData);
      int xpBefore = avatar.Experience, levelBefore = avatar.Level;
      Resurrection.Raise(avatar, karma);
      avatar.Save(me.m_customData);

      // Avatar hit points are scaled by ten into Valheim health, so 30 hit points become 300. Both
      // the maximum and the current health are set, so the player wakes at full health.
      me.SetMaxHealth(avatar.MaxHitPoints * 10f, true);
      me.SetHealth(avatar.MaxHitPoints * 10f);
      // The amount passed is KarmaAfter(karmaBefore) minus karmaBefore. For example, if karma was
      // 40 and KarmaAfter gives 30, Change receives -10.
      KarmaDeeds.Change(me, Resurrection.KarmaAfter(karmaBefore) - karmaBefore, "raised by Lord British");
      SpellStatus.Take(me, "U5_Invisible");

      var barley = ObjectDB.instance?.GetItemPrefab("Barley");
      string barleyName = barley?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name;
      // The 63 barley are given only when the player carries none, so repeated deaths do not stack
      // it.
      if (barley != null && me.GetInventory().CountItems(barleyName) == 0) me.GetInventory().AddItem(barley, 63);

      // The server skips time directly. A client routes the request to the server peer, falling
      // back to target 0 when there is none.
      if (Calendar.Hour != 6)
      {
         if (ZNet.instance.IsServer()) WakeAtSix();
         else ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer()?.m_uid ?? 0, WakeRpc);
      }
      Plugin.Log.LogInfo($"{me.GetPlayerName()} raised by Lord British: karma {karma}, experience {xpBefore} -> {avatar.Experience}, level {levelBefore} -> {avatar.Level}");

      PlayScene(me, karma, false);
   }

   /// <summary>Plays the throne-room stage; with <paramref name="screen"/> or
   /// without a throne room placed, the IBM screen scene plays instead.</summary>
   public static bool PlayScene(Player me, int karma, bool screen = false)
   {
      // Nothing starts while another scene or stage is playing, or when KARMA.DAT cannot be read.
      // If the throne-room stage cannot be used, the IBM.CH screen scene is the fallback.
      if (ScenePlayer.Playing || ResurrectionStage.Playing || ScenePlayer.Read("KARMA.DAT") == null) return false;
      var point = Point();
      if (!screen && point.HasValue)
      {
         Plugin.Instance.StartCoroutine(ResurrectionStage.Play(me, karma, point.Value));
         return true;
      }
      if (ScenePlayer.Read("IBM.CH") == null) return false;
      Plugin.Instance.StartCoroutine(Scene(me, karma));
      return true;
   }

   /// <summary>The section of KARMA.DAT that plays when the player returns.</summary>
   private static IEnumerator Scene(Player me, int karma)
   {
      yield return new WaitForSeconds(0.5f);
      var resurrection = new ResurrectionScene(Plugin.U5.Ovl, ScenePlayer.Read("KARMA.DAT"), karma);
      yield return ScenePlayer.Play(resurrection.Run(), resurrection.View, "Lord British", null, null);
   }

   /// <summary>Respawning brings you to a 6 a.m. dawn.</summary>
   private static void WakeAtSix()
   {
      var em = EnvMan.instance;
      // Leaving an ongoing skip alone keeps a second request from restarting it.
      if (em == null || ZNet.instance == null || em.IsTimeSkipping()) return;
      double now = ZNet.instance.GetTimeSeconds();
      double targetTime = UltimaCalendar.NextHour(now, em.m_dayLengthSec, 6);
      const float skipSeconds = 12f;
      var t = Traverse.Create(em);
      t.Field("m_skipTime").SetValue(true);
      t.Field("m_skipToTime").SetValue(targetTime);
      // The speed makes the skip last 12 seconds. For example, with the target 600 seconds ahead,
      // the speed is 50.
      t.Field("m_timeSkipSpeed").SetValue((targetTime - now) / skipSeconds);
      Plugin.Log.LogInfo($"Time passes to {6} o'clock");
   }

   /// <summary>World point of the throne-room stage, where the dead wake.</summary>
   public static Vector3? Point()
   {
      var where = Settlements.Tiles?.Respawn;
      if (where == null) return null;
      var settlement = Settlements.Get(where.Value.Settlement);
      if (settlement == null) return null;
      // The tile index is row-major, Cy times Size plus Cx. The point is lifted 0.3 above the
      // ground.
      var (x, ground, z) = settlement.Plan.TilePos(where.Value.Z, where.Value.Cy * SettlementPlan.Size + where.Value.Cx);
      return settlement.Origin + new Vector3(x, ground + 0.3f, z);
   }

   /// <summary>After a death in Britannia, waits until the throne room is
   /// loaded and places the player there.</summary>
   private static bool FindSpawnPoint_Prefix(Game __instance, ref Vector3 point, ref bool usedLogoutPoint, float dt, ref bool __result)
   {
      // Returning true lets Valheim's own search run outside Britannia, after a non-death spawn,
      // or when there is no throne room.
      if (Britannia.Active == null) return true;
      var t = Traverse.Create(__instance);
      if (!t.Field("m_respawnAfterDeath").GetValue<bool>()) return true;
      var spawn = Point();
      if (spawn == null) return true;
      // The wait grows each frame here because the original method is skipped. The reference
      // position makes the area around the throne room load.
      float wait = t.Field("m_respawnWait").GetValue<float>() + dt;
      t.Field("m_respawnWait").SetValue(wait);
      usedLogoutPoint = false;
      ZNet.instance.SetReferencePosition(spawn.Value);
      if (wait > __instance.m_respawnLoadDuration && ZNetScene.instance.IsAreaReady(spawn.Value))
      {
         point = spawn.Value;
         __result = true;
         Plugin.Log.LogInfo($"Respawned in Lord British's throne room {spawn.Value}");
      }
      else
      {
         point = Vector3.zero;
         __result = false;
      }
      // The original is always skipped from here on. A false __result means no spawn point was
      // found yet.
      return false;
   }
}
