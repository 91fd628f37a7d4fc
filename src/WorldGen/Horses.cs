using System;
using Bretaheim.Data;
using Bretaheim.WorldGen.Core;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Bretaheim.WorldGen {
  /// <summary>
  /// Horses: a tame Lox that does not breed, twice a man's pace and saddled
  /// from birth. A bought horse waits on free dry ground near its buyer; while
  /// ridden in Britannia it will not step onto swamp or the tiles no horse
  /// may cross.
  /// </summary>
  public static class Horses {
    public const string PrefabName = "u5_horse";

    /// <summary>
    /// These two values are tile numbers, compared with the world's TileAt below.
    /// </summary>
    private const byte Swamp = 4;
    private const byte NoHorses = 143;
    private const float Search = 40f;   // metres

    public static void Register() => PrefabManager.OnVanillaPrefabsAvailable += Create;

    private static void Create() {
      PrefabManager.OnVanillaPrefabsAvailable -= Create;
      GameObject horse = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "Lox");
      // The horse needs both a Character and a Tameable; if either is missing, no prefab is
      // registered.
      var character = horse != null ? horse.GetComponent<Character>() : null;
      var tameable = horse != null ? horse.GetComponent<Tameable>() : null;
      if (character == null || tameable == null) {
        Plugin.Log.LogError("Horses: no Lox to make a horse of");
        return;
      }
      character.m_name = "Horse";
      tameable.m_startsTamed = true;
      // Cleared so that a bought horse keeps the name Buy gives it and never draws a random one.
      tameable.m_randomStartingName.Clear();
      foreach (var breeding in horse.GetComponents<Procreation>())
        UnityEngine.Object.DestroyImmediate(breeding);    // horses do not breed

      // twice a man's pace, walking, jogging and running
      Player human = PrefabManager.Instance.GetPrefab("Player")?.GetComponent<Player>();
      // Without the Player prefab the horse keeps the Lox's own speeds.
      if (human != null) {
        character.m_walkSpeed = 2f * human.m_walkSpeed;
        character.m_speed = 2f * human.m_speed;
        character.m_runSpeed = 2f * human.m_runSpeed;
      }

      // saddled from birth
      horse.AddComponent<HorseTack>();
      PrefabManager.Instance.AddPrefab(new CustomPrefab(horse, false));
    }

    /// <summary>
    /// Patches the saddle's riding update, so that a horse asked onto
    /// forbidden ground stops instead.
    /// </summary>
    public static void Install(Harmony harmony) {
      var update = AccessTools.Method(typeof(Sadle), "UpdateRiding");
      if (update != null)
        harmony.Patch(update, prefix: new HarmonyMethod(typeof(Horses), nameof(UpdateRiding_Prefix)));
      else Plugin.Log.LogWarning("Horses: Sadle.UpdateRiding not found");
    }

    public static bool Riding(Player p) => p != null && p.IsRiding();

    /// <summary>
    /// A bought horse is placed on the nearest free dry ground, facing as its
    /// buyer does. False where no such ground lies within reach.
    /// </summary>
    public static bool Buy(Player buyer, out string where) {
      where = "";
      GameObject prefab = ZNetScene.instance?.GetPrefab(PrefabName);
      // No horse is made, and false is returned, when the prefab is not registered or no free
      // ground is found.
      if (prefab == null || !FreeSpot(buyer.transform.position, out Vector3 at)) return false;
      ZDO zdo = UnityEngine.Object.Instantiate(prefab, at,
          Quaternion.Euler(0f, buyer.transform.eulerAngles.y, 0f))
          .GetComponent<ZNetView>()?.GetZDO();
      if (zdo != null) zdo.Set(ZDOVars.s_tamedName, buyer.GetPlayerName() + "'s horse");
      float d = Vector3.Distance(buyer.transform.position, at);
      where = d < 4f ? "beside thee" : $"outside, {d:0} m away";
      Plugin.Log.LogInfo($"Horses: {buyer.GetPlayerName()} bought a horse, waiting at {at}");
      return true;
    }

    // rings of growing radius around the spot: ground above the sea, with
    // room enough for a horse to stand
    public static bool FreeSpot(Vector3 from, out Vector3 at) {
      // 30 is used as the sea level only when there is no ZoneSystem, and in that case no spot is
      // found anyway.
      float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
      for (float r = 2f; r <= Search; r += 2f) {
        // The number of points grows with the ring: 8 up to r = 2, then r*3, which gives 120
        // points at 40 m, so the spacing stays near 2 m.
        int points = Mathf.Max(8, (int)(r * 3f));
        for (int k = 0; k < points; k++) {
          float ang = k * Mathf.PI * 2f / points;
          var p = from + new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r);
          if (ZoneSystem.instance == null ||
              !ZoneSystem.instance.GetGroundHeight(p, out float y) || y < sea + 0.3f) continue;
          p.y = y;
          // A capsule 1.4 m wide, between 0.8 and 2.6 m above the ground, must touch nothing on
          // the solid layers, while triggers are ignored.
          if (Physics.CheckCapsule(p + Vector3.up * 0.8f, p + Vector3.up * 2.6f, 1.4f,
                  Mask, QueryTriggerInteraction.Ignore)) continue;
          at = p + Vector3.up * 0.2f;
          return true;
        }
      }
      at = from;
      return false;
    }

    private static int mask;
    private static int Mask =>
        mask != 0 ? mask : mask = LayerMask.GetMask("Default", "static_solid", "piece", "Default_small", "vehicle");

    // our horse, ridden in Britannia: where the tile ahead is swamp or
    // forbidden ground, the horse stops and the riding update is skipped
    private static bool UpdateRiding_Prefix(Sadle __instance, ref bool __result) {
      var world = Britannia.Active;
      var horse = __instance.GetComponentInParent<Character>();
      if (world == null || horse == null || Utils.GetPrefabName(horse.gameObject.name) != PrefabName)
        return true;                                // another world, or not our horse
      // m_controlDir is a private field, read by reflection; if it has been renamed, the Traverse
      // gives the default value.
      Vector3 dir = Traverse.Create(__instance).Field("m_controlDir").GetValue<Vector3>();
      if (dir.sqrMagnitude < 0.01f) return true;    // no controls — nothing to ask
      // The tile checked lies 2.5 m ahead in the direction asked for, not under the horse.
      Vector3 ahead = horse.transform.position + dir.normalized * 2.5f;
      switch (world.TileAt(ahead.x, ahead.z)) {
        case Swamp:
        case NoHorses:
          horse.GetComponent<MonsterAI>()?.StopMoving();
          __result = false;                         // not ridden
          // Returning false skips the original UpdateRiding, and the result tells the caller the
          // horse is not being ridden.
          return false;
      }
      return true;
    }

    /// <summary>
    /// Drunkenness: a number of moves during which the player staggers now
    /// and then.
    /// </summary>
    public static void Drunk(int moves) => drunk = moves;
    public static int DrunkMoves => drunk;     // moves remaining

    // one move: now and then a stagger in a random direction; the last one
    // leaves the player sober
    public static void DrunkStep(Player me, System.Random rnd) {
      // Only positive counts take a step, so the last move happens just once and the sober message
      // cannot repeat.
      if (drunk <= 0 || me == null) return;
      drunk--;
      // On average one move in three brings a stagger.
      if (rnd.Next(3) == 0) {                      // a stagger, now and then
        float a = (float)(rnd.NextDouble() * Mathf.PI * 2);
        me.Stagger(new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)));
      }
      if (drunk == 0) me.Message(MessageHud.MessageType.TopLeft, "Thou art sober again.");
    }

    private static int drunk;
  }

  /// <summary>
  /// Saddles a horse when it first appears: its owner sets the saddle flag
  /// once and tells every client.
  /// </summary>
  public class HorseTack : MonoBehaviour {
    void Start() {
      // only the owner, and only once per horse
      ZNetView nview = GetComponent<ZNetView>();
      if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
      // The saddle flag on the ZDO stops a reloaded or handed-over horse from being saddled again.
      if (nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false)) return;
      nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
      nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", true);
    }
  }

  /// <summary>
  /// Watches the local player: drunkenness wears off with the ground walked,
  /// and every two seconds the vessels are told where the player is and, in
  /// Britannia, deliver what is due.
  /// </summary>
  public class TransportWatch : MonoBehaviour {
    private readonly System.Random random = new System.Random();

    private const float MoveMetres = 3f;
    private Vector3 last;
    private float walked;
    private float checkAt;

    private void Update() {
      Player me = Player.m_localPlayer;
      if (me == null || me.IsDead()) return;
      Vector3 now = me.transform.position;
      if (Horses.DrunkMoves > 0) {
        // one move wears off for every few metres walked
        walked += Vector3.Distance(new Vector3(now.x, 0f, now.z), new Vector3(last.x, 0f, last.z));
        if (walked > 50f) {
          // More than 50 m in one frame (a teleport, a respawn) is thrown away, and no moves are
          // counted for it.
          walked = 0f;   // a jump this long was no walk
        } else {
          // For example 7 m walked gives two moves and carries 1 m over to the next frame.
          while (walked >= MoveMetres) {
            walked -= MoveMetres;
            Horses.DrunkStep(me, random);
          }
        }
      }
      // The last position is updated even while sober, so a long sober walk is not counted when
      // drunkenness begins.
      last = now;
      if (Time.time < checkAt) return;
      checkAt = Time.time + 2f;
      Vessels.Forget(now);
      // deliveries only in Britannia
      if (Britannia.Active != null) Vessels.DeliverDue(me);
    }
  }
}
