using System;
using System.Collections;
using System.Linq;
using Bretaheim.Data;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen;

/// <summary>
/// Blackthorn taking the player, and the time after.
///
/// A companion's execution is carried by an RPC to the companion's own
/// client, which is the only place that death can be dealt.
/// </summary>
public static class BlackthornCapture
{
    /// <summary>The companion's execution, handed to the companion's client.</summary>
    private const string ExecuteRpc = "U5_Executed";

    /// <summary>
    /// Game.Start is patched rather than registering here, so the routed RPC is only registered
    /// once a game exists.
    /// </summary>
    public static void Install(Harmony harmony)
    {
        // the RPC is registered once the game has started
        var start = AccessTools.Method(typeof(Game), "Start");
        if (start != null)
            harmony.Patch(start, postfix: new HarmonyMethod(typeof(BlackthornCapture),
                nameof(GameStart_Postfix)));
    }

    private static void GameStart_Postfix()
    {
        // The `?.` skips registration when there is no routed-RPC instance. The handler takes one
        // bool, the way of death, which is what OnExecute sends.
        ZRoutedRpc.instance?.Register<bool>(ExecuteRpc, Executed);
    }

    public const int Palace = 18;

    public static bool Available =>
        ScenePlayer.Read("MISCMSG.DAT") != null && ScenePlayer.Read("MISCMAPS.DAT") != null &&
        ScenePlayer.Read("IBM.CH") != null;

    /// <summary>The nearest other humans, the party's voices.</summary>
    public static System.Collections.Generic.List<Player> Companions(Player me)
    {
        // Others only, living, and within 32 m, nearest first and at most five. The party is
        // therefore 1 to 6 people.
        return Player.GetAllPlayers()
            .Where(p => p != null && p != me && !p.IsDead() &&
                Vector3.Distance(p.transform.position, me.transform.position) < 32f)
            .OrderBy(p => Vector3.Distance(p.transform.position, me.transform.position))
            .Take(5).ToList();
    }

    /// <summary>Where the player stands for the scene; <c>null</c> when the
    /// palace is absent.</summary>
    public static Vector3? Cell()
    {
        var palace = Settlements.Get(Palace);
        if (palace == null) return null;
        var (x, y, z) = palace.Plan.TilePos(-1, 234);
        // The player is set 0.2 m above the tile.
        return palace.Origin + new Vector3(x, y + 0.2f, z);
    }

    /// <summary>Blackthorn holds the player. The caller has decided; this
    /// answers yes or no to having begun.</summary>
    public static bool Begin(Player me)
    {
        // Only the local player can be taken, never while another scene plays, and only when all
        // three files exist. False tells the caller that nothing was started.
        if (me == null || me != Player.m_localPlayer || ScenePlayer.Playing || !Available)
            return false;
        // The crime record is cleared before the coroutine starts, so it is cleared even if the
        // scene ends early.
        Crime.Clear(me);
        Plugin.Instance.StartCoroutine(Run(me));
        return true;
    }

    private static IEnumerator Run(Player me)
    {
        var party = Companions(me);
        // One flag per shrine, indices 0 to 7, read when the scene starts. Shrines desecrated
        // during the scene do not change this array.
        bool[] ruined = Enumerable.Range(0, 8).Select(Shrines.IsRuined).ToArray();
        // the player's model: index 1 is the female one
        bool she = me.GetComponent<VisEquipment>()?.GetModelIndex() == 1;
        var scene = new BlackthornScene(Plugin.U5.Ovl, ScenePlayer.Read("MISCMSG.DAT"),
            ScenePlayer.Read("MISCMAPS.DAT"), me.GetPlayerName(), she, 1 + party.Count,
            party.Count > 0 ? party[0].GetPlayerName() : "", ruined);
        // a mantra given up ruins its shrine and costs karma
        scene.OnBetray = v =>
        {
            Shrines.Desecrate(v);
            KarmaDeeds.Change(me, Karma.GiveUpMantra, "the mantra of " + scene.VirtueName(v) + " given to Blackthorn");
            Plugin.Log.LogInfo($"Blackthorn: {me.GetPlayerName()} gave up the mantra of {scene.VirtueName(v)}");
        };
        // the companion's death is dealt on the companion's own client
        scene.OnExecute = whichWay =>
        {
            // Only one companion dies: the first who is still alive. Companions lists them nearest
            // first, so this is the nearest living one.
            var cap = party.FirstOrDefault(p => p != null && !p.IsDead());
            // A UserID of 0 means there is nobody to send to. Then no RPC goes out, but the log
            // line still runs and names "nobody".
            long id = cap != null ? cap.GetZDOID().UserID : 0;
            if (id != 0) ZRoutedRpc.instance?.InvokeRoutedRPC(id, ExecuteRpc, whichWay);
            Plugin.Log.LogInfo($"Blackthorn: {cap?.GetPlayerName() ?? "nobody"} executed ({(whichWay ? "the pendulum" : "a merciful death")})");
        };
        Plugin.Log.LogInfo($"Blackthorn: {me.GetPlayerName()} is taken (party of {1 + party.Count}; asked {(scene.Virtue >= 0 ? scene.VirtueName(scene.Virtue) : "nothing: every shrine is betrayed")})");
        // the scene is played in the cell
        var at = Cell();
        if (at != null) me.TeleportTo(at.Value, Quaternion.Euler(0f, 180f, 0f), false);
        yield return ScenePlayer.Play(scene.Run(), scene.View, "Blackthorn's palace",
            a => scene.Answer = a, null);
        // If the player left or died during the scene, the return to the cell and the removal of
        // the key are both skipped.
        if (Player.m_localPlayer != me || me.IsDead()) yield break;
        // back to the cell if the player was moved away, and the key is taken
        at = Cell();
        // The 3 m tolerance means a player still standing in the cell is not moved again.
        if (at != null && Vector3.Distance(me.transform.position, at.Value) > 3f)
            me.TeleportTo(at.Value, Quaternion.Euler(0f, 180f, 0f), false);
        string keyPrefab = UltimaItems.Map.Special("Key")?.Prefab;
        if (keyPrefab != null)
        {
            // The matching keys are copied to a list first, so the inventory is not changed while
            // it is being enumerated.
            foreach (var it in me.GetInventory().GetAllItems().Where(i =>
                i.m_dropPrefab != null && i.m_dropPrefab.name == keyPrefab).ToList())
                me.GetInventory().RemoveItem(it);
        }
        Plugin.Log.LogInfo($"Blackthorn: {me.GetPlayerName()} is left in the dungeon (betrayed {scene.Betrayed}, companion killed {scene.CompanionKilled})");
    }

    private static void Executed(long sender, bool sliced)
    {
        var me = Player.m_localPlayer;
        if (me == null || me.IsDead()) return;
        byte[] message = ScenePlayer.Read("MISCMSG.DAT");
        if (message != null)
        {
            // True picks the pendulum text and false the merciful one. Quotes and spaces are
            // trimmed from the file's string.
            string said = CutScene.StrAt(message, sliced ? 45839 : 45899, 45598).Trim('"', ' ');
            me.Message(MessageHud.MessageType.Center, said);
        }
        var hit = new HitData { m_point = me.GetCenterPoint(), m_dodgeable = false, m_blockable = false };
        // The damage is far above any health, and dodge and block are disabled, so the hit is
        // lethal.
        hit.m_damage.m_damage = 1e7f;
        me.Damage(hit);
        Plugin.Log.LogInfo($"Blackthorn: {me.GetPlayerName()} executed");
    }
}
