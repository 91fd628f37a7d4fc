using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// A wanted player who comes within reach of one of that town's guards is challenged.
    /// If he comes quietly, he is jailed in Yew and time skips ahead. If he refuses, every
    /// guard of that town treats him as an enemy. Both marks are cleared once he leaves
    /// the town or dies.
    /// </summary>
    public static class Crime
    {
        public const float Reach = 2.5f;
        private const string WantedKey = "u5_wanted";
        private const string HostileKey = "u5_hostile";
        private const string JailRpc = "U5_Jail";
        public const int None = 0;                  // no mark: neither wanted nor hostile
        public const int JailLocation = 4;          // Yew
        public const int JailX = 25, JailY = 4;
        private const int SArrest = 10210, SComeQuietly = 10238, SStruck = 10267;
        private const int SAwaken = 10309, SDefend = 10334;

        private static int Get(Player p, string key)
        {
            // A player without a view or zdo reads as 0, which means no mark.
            return p != null && p.GetComponent<ZNetView>()?.GetZDO() is ZDO z ? z.GetInt(key, 0) : 0;
        }

        /// <summary>Only the local player writes its own marks, and only when they change.</summary>
        private static void Set(Player p, string key, int value)
        {
            // Remote players' zdos are never written from this peer, and an unchanged value is not
            // set again.
            if (!(p != null && p.GetComponent<ZNetView>()?.GetZDO() is ZDO z) || p != Player.m_localPlayer) return;
            if (z.GetInt(key, 0) != value) z.Set(key, value);
        }

        public static int WantedBy(Player p) => Get(p, WantedKey);
        public static int HostileTo(Player p) => Get(p, HostileKey);

        /// <summary>Marks the local player as wanted by the town, unless its guards are already hostile to him.</summary>
        public static void Commit(Player p, Settlements.Built town)
        {
            // Once the town's guards are hostile, a new crime does not turn him back into a wanted
            // man who could still come quietly.
            if (p != Player.m_localPlayer || HostileTo(p) == town.Location.Number) return;
            Set(p, WantedKey, town.Location.Number);
            Plugin.Log.LogInfo($"{town.Location.Name}: {p.GetPlayerName()} is wanted");
        }

        public static void Clear(Player p)
        {
            Set(p, WantedKey, 0);
            Set(p, HostileKey, 0);
        }

        public static void Install(Harmony harmony)
        {
            var isEnemy = AccessTools.Method(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) });
            if (isEnemy != null) harmony.Patch(isEnemy, postfix: new HarmonyMethod(typeof(Crime), nameof(IsEnemy_Postfix)));
            else Plugin.Log.LogWarning("Crime: BaseAI.IsEnemy not found");
            var start = AccessTools.Method(typeof(Game), nameof(Game.Start));
            if (start != null) harmony.Patch(start, postfix: new HarmonyMethod(typeof(Crime), nameof(GameStart_Postfix)));
        }

        /// <summary>A player whose mark names the guard's town is that guard's enemy.</summary>
        private static void IsEnemy_Postfix(Character a, Character b, ref bool __result)
        {
            // A pair that is already hostile is left alone, and only a player paired with a guard
            // is checked, in either order.
            if (__result || a == null || b == null) return;
            (Player Player, Character Other) pair =
                a is Player ap ? (ap, b) : b is Player bp ? (bp, a) : (null, null);
            var player = pair.Player;
            if (player == null) return;
            var guard = TownsfolkPatches.NpcOf(pair.Other);
            // Only the hostile mark counts here, so a wanted player is no enemy until he refuses.
            if (guard != null && guard.IsGuard && HostileTo(player) == guard.Location) __result = true;
        }

        private static void GameStart_Postfix()
        {
            // The RPC is registered at game start on every peer, so a client's routed request
            // reaches the server's handler.
            ZRoutedRpc.instance?.Register(JailRpc, new System.Action<long>(_ => PassToEight()));
        }

        public static string Challenge => Plugin.U5.Ovl.CStr(SArrest) + Plugin.U5.Ovl.CStr(SComeQuietly).TrimEnd(':', '\n');

        /// <summary>
        /// Coming quietly clears the marks and sends the player to jail. Refusing turns the
        /// guard's town hostile to him.
        /// </summary>
        public static void Answer(bool quietly, TownNpc guard)
        {
            var me = Player.m_localPlayer;
            if (me == null) return;
            var ovl = Plugin.U5.Ovl;
            if (!quietly)
            {
                // Refusing swaps the wanted mark for the hostile one, so the watch stops
                // challenging and the guards attack instead.
                Set(me, WantedKey, 0);
                Set(me, HostileKey, guard.Location);
                TalkPanel.Tell(ovl.CStr(SDefend));
                Plugin.Log.LogInfo($"{guard.Home?.Location.Name}: {me.GetPlayerName()} will not come quietly");
                return;
            }
            // The marks are cleared before the jail runs, so the watch does not challenge him
            // again while he is moved.
            Clear(me);
            TalkPanel.Tell(ovl.CStr(SStruck));
            Plugin.Instance.StartCoroutine(Jail(me));
        }

        /// <summary>
        /// Closes the talk, teleports the player into Yew's jail and has the server skip
        /// time ahead, then shows the awakening line.
        /// </summary>
        private static IEnumerator Jail(Player me)
        {
            // The two seconds leave the struck line on screen before the panel closes.
            yield return new WaitForSeconds(2f);
            TalkPanel.Close();
            var jail = Settlements.Get(JailLocation);
            if (jail == null)
            {
                me.Message(MessageHud.MessageType.Center, "(Yew is not built in this world: the guards let thee go.)");
                yield break;
            }
            var (x, ly, z) = jail.Plan.TilePos(0, 153);
            me.TeleportTo(jail.Origin + new Vector3(x, ly + 0.2f, z), Quaternion.Euler(0, 180, 0), true);
            // The time skip runs on the server.
            if (ZNet.instance.IsServer()) PassToEight();
            else ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer()?.m_uid ?? 0L, JailRpc);
            Plugin.Log.LogInfo($"{me.GetPlayerName()} is put in the jail of Yew");
            yield return new WaitForSeconds(4f);
            me.Message(MessageHud.MessageType.Center, Plugin.U5.Ovl.CStr(SAwaken).Trim());
        }

        /// <summary>
        /// Skips time to the next point at 0.8/3 of a day, taking about 12 seconds.
        /// </summary>
        private static void PassToEight()
        {
            EnvMan env = EnvMan.instance;
            if (env == null || ZNet.instance == null) return;
            double now = ZNet.instance.GetTimeSeconds();
            double len = env.m_dayLengthSec;
            double dawn = 0.8 / 3.0;
            // For example, with a day of 1200 s and now = 3000 s, the day starts at 2400 and set =
            // 2400 + 320 = 2720. That is past, so set becomes 3920.
            double set = System.Math.Floor(now / len) * len + dawn * len;
            if (set <= now) set += len;
            Traverse t = Traverse.Create(env);
            t.Field("m_skipTime").SetValue(true);
            t.Field("m_skipToTime").SetValue(set);
            // The speed is the gap divided by 12, so any gap takes about 12 seconds. A 920 s gap
            // runs at about 76.7 per second.
            t.Field("m_timeSkipSpeed").SetValue((set - now) / 12.0);
        }

        /// <summary>
        /// Checks the local player's marks four times a second. The watch clears them when
        /// he is dead or outside the marked town. A wanted player within reach of one of that
        /// town's living guards is challenged.
        /// </summary>
        public class Watch : MonoBehaviour
        {
            private float checkAt;

            private void Update()
            {
                // The check runs only every 0.25 s, not every frame.
                if (Time.time < checkAt) return;
                checkAt = Time.time + 0.25f;
                var p = Player.m_localPlayer;
                if (p == null || Britannia.Active == null) return;
                int wanted = Crime.WantedBy(p), hostile = Crime.HostileTo(p);
                if (wanted == 0 && hostile == 0) return;
                // A player is never both wanted and hostile, because each answer clears one mark,
                // so either one names the town.
                var town = Settlements.Get(wanted != 0 ? wanted : hostile);
                // Leaving the town or dying ends both marks, which is how a refusal stops being
                // held against him.
                if (p.IsDead() || town == null || OutOf(town, p.transform.position)) { Crime.Clear(p); return; }
                // No challenge starts while a panel is open, so a talk or an arrest in progress is
                // not interrupted.
                if (wanted == 0 || TalkPanel.IsOpen) return;
                foreach (var ch in Character.GetAllCharacters())
                {
                    var g = TownsfolkPatches.NpcOf(ch);
                    if (g == null || !g.IsGuard || g.IsDead || g.Location != wanted) continue;
                    if (Vector3.Distance(ch.transform.position, p.transform.position) > Crime.Reach) continue;
                    // Town 18 may capture the player instead, and when that capture begins, no
                    // arrest panel opens.
                    if (wanted == BlackthornCapture.Palace && BlackthornCapture.Begin(p)) return;
                    TalkPanel.OpenArrest(g);
                    return;
                }
            }

            /// <summary>Farther from the town's origin than its half size plus blend plus 10.</summary>
            private static bool OutOf(Settlements.Built town, Vector3 p)
            {
                // The check uses the larger of the x and z offsets, which makes a square. With
                // Half 40 and Blend 8, he counts as out beyond 58 on either axis.
                return Mathf.Max(Mathf.Abs(p.x - town.Origin.x), Mathf.Abs(p.z - town.Origin.z)) > town.Site.Half + town.Site.Blend + 10f;
            }
        }
    }
}
