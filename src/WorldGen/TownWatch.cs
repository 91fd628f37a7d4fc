using System;
using System.Collections.Generic;
using System.Linq;
using Bretaheim.WorldGen.Core;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// What a town does when monsters come: one shared alarm. Guards near a
    /// threat fight; the civilian who sees it first runs to tell a guard, or,
    /// with no guards at all, to a neighbouring town for help; the other
    /// civilians hide and the doors near them are locked; reinforcements
    /// arrive when due. When it has been quiet for a while, the townsfolk go
    /// back to work, the guards are healed and the doors are unlocked.
    /// </summary>
    public class TownWatch
    {
        /// <summary>
        /// Scans run every half second rather than every frame, since each one walks all characters
        /// and players.
        /// </summary>
        const float ScanEvery = 0.5f;
        const float Sees = 25f;           // a monster within this of an NPC is seen by them
        const float GuardSees = 20f;      // ...but a guard must be a little closer before he thinks it his job
        const float Beyond = 6f;          // margin beyond the site's edge still counted as in the town
        const float Touch = 2.5f;
        const float LockReach = 8f;

        public const string AlarmLockKey = "u5_alarm_lock";

        readonly Settlements.Built town;
        float scanAt;
        bool reinforced;
        Settlements.Built helper;
        readonly List<TownNpc> folk = new List<TownNpc>();
        readonly List<Character> threats = new List<Character>();
        readonly List<ZNetView> lockedDoors = new List<ZNetView>();
        float since = -1f;
        float quietSince = -1f;
        /// <summary>
        /// Set only while a messenger is on his way to a neighbouring town; -1 means none.
        /// </summary>
        int helpEdge = -1;       // the edge to be let in at, while someone is awaited from next door
        /// <summary>
        /// At least one guard is assumed until an alarm sets this from the threats' total health.
        /// </summary>
        int needed = 1;
        readonly List<Player> wanted = new List<Player>();

        public TownWatch(Settlements.Built town) { this.town = town; }

        public bool Alarmed => since >= 0f;
        public IReadOnlyList<Character> Threats => threats;

        public void Join(TownNpc npc) { if (!folk.Contains(npc)) folk.Add(npc); }
        public void Part(TownNpc npc) { folk.Remove(npc); }

        public void Tick()
        {
            if (Time.time < scanAt) return;
            scanAt = Time.time + ScanEvery;
            // Only NPCs owned here are run, so each is directed by the one peer that owns it; with
            // none owned, this watch does nothing.
            folk.RemoveAll(f => f == null);
            var mine = folk.Where(f => f.IsOwned).ToList();
            if (mine.Count == 0) return;

            Scan();
            Arrests(mine);
            // The alarm ends only after five seconds in a row with no threat; any threat resets
            // this timer.
            if (threats.Count == 0) { if (Alarmed) { if (quietSince < 0f) quietSince = Time.time; else if (Time.time - quietSince >= TownAlarm.QuietFor) End(mine); } return; }
            quietSince = -1f;

            var guards = mine.Where(f => f.IsGuard && !f.IsDead).ToList();
            // Counts the town's own guards, fallen or not, for the reinforcement and no-guard
            // checks.
            int standing = mine.Count(f => f.IsGuard && !f.IsReinforcement);

            // An idle guard on the ground floor fights whatever comes near him.
            foreach (var g in guards)
                if (g.Duty == Duty.None && g.Floor == 0 && threats.Any(t => Vector3.Distance(t.transform.position, g.transform.position) < GuardSees))
                    g.Duty = Duty.Fight;

            // The first civilian to see the danger sounds the alarm.
            if (!Alarmed)
            {
                var hearers = mine.Where(f => !f.IsGuard && !f.IsDead).ToList();
                var seenBy = hearers.Where(v => !v.IsPrisoner
                        && threats.Any(t => Vector3.Distance(t.transform.position, v.transform.position) < Sees))
                    .OrderBy(v => threats.Min(t => Vector3.Distance(t.transform.position, v.transform.position))).FirstOrDefault();
                // A guard already fighting also raises the alarm, even if no civilian has seen
                // anything.
                if (seenBy == null && !guards.Any(g => g.Duty == Duty.Fight))
                    return;           // nothing near anyone yet

                since = Time.time;
                reinforced = false;
                // Computed once per alarm from the threats present now; monsters arriving later do
                // not change it.
                needed = TownAlarm.GuardsNeeded(threats.Sum(t => t.GetMaxHealth()), standing);
                Plugin.Log.LogInfo($"{town.Location.Name}: alarm! {threats.Count} monster(s), "
                    + $"{needed} guard(s) needed{(seenBy != null ? "; " + seenBy.GetHoverName() + " saw it" : "")}");
                // With no guards at all, the one who saw it runs to the
                // neighbouring town that owes help here.
                helpEdge = -1; helper = null;
                // Help is sought only when the town has no guards, fallen or living, and a
                // civilian saw the threat.
                if (guards.Count == 0 && standing == 0 && seenBy != null)
                {
                    int from;
                    helper = Settlements.Tiles != null && Settlements.Tiles.HelpFrom.TryGetValue(town.Location.Number, out from)
                        ? Settlements.Get(from) : null;
                    // A neighbour with no guard of its own is not asked.
                    if (helper != null && TownsfolkSpawner.GuardOf(helper.Location) == null) helper = null;
                    if (helper != null)
                    {
                        // Through the edge facing the helper.
                        var vx = helper.Origin - town.Origin;
                        // Scales the direction to the helper out to the site's half width, so the
                        // edge is chosen by the direction alone.
                        var toward = vx.normalized * town.Site.Half;
                        helpEdge = TownAlarm.EdgeNear(town.Plan, toward.x, toward.z);
                        Plugin.Log.LogInfo($"{town.Location.Name} has no guards: {seenBy.GetHoverName()} "
                            + $"runs to {helper.Location.Name} for help");
                    }
                }
                // The seer becomes messenger only if there is a guard to tell or a helper to
                // fetch; otherwise he hides like the rest.
                foreach (var v in hearers) v.Duty = (v == seenBy && (guards.Count > 0 || helpEdge >= 0)) ? Duty.Messenger : Duty.Hide;
            }
            else
            {
                // New civilians coming into a town that is already fighting: hide.
                foreach (var v in mine.Where(f => !f.IsGuard && f.Duty == Duty.None && !f.IsDead))
                    v.Duty = Duty.Hide;
            }

            // Whoever came to sound it tells the first guard there, then goes to ground himself.
            foreach (var w in mine.Where(f => f.Duty == Duty.Messenger))
            {
                if (helpEdge >= 0)
                {
                    // Run to the edge toward the helper; on arrival the helpers come back with him.
                    if (!w.ArrivedAt(helpEdge)) w.RunTo(0, helpEdge);
                    else
                    {
                        // Setting this stops the timed reinforcements below from also arriving for
                        // this alarm.
                        reinforced = true;
                        // At least two helpers come, whatever the estimate.
                        int take = Math.Max(2, needed);
                        TownsfolkSpawner.SpawnReinforcements(town, helpEdge, take, helper);
                        Plugin.Log.LogInfo($"{town.Location.Name}: {take} guards of {helper.Location.Name} come back with {w.GetHoverName()}");
                        helpEdge = -1;
                        w.Duty = Duty.Hide;     // and he can get on with it from here
                    }
                    continue;
                }
                // The messenger runs to the nearest guard who is not already in
                // with a fight, falling back to the nearest guard at all.
                var guard = NearestGuard(guards, w.transform.position, x => x.Duty != Duty.Fight)
                    ?? NearestGuard(guards, w.transform.position, x => true);
                if (guard == null) w.Duty = Duty.Hide;
                else if (Vector3.Distance(guard.transform.position, w.transform.position) < Touch)
                {
                    Alert(guard, guards);
                    w.Duty = Duty.Hide;
                }
                else w.RunTo(guard);
            }

            // A recruiting guard fetches the nearest idle guard; once enough
            // are fighting, he fights too.
            foreach (var g in guards.Where(g => g.Duty == Duty.Recruit).ToList())
            {
                var partner = NearestGuard(guards, g.transform.position, x => x.Duty == Duty.None);
                // The recruiter counts himself: once fighters plus him reach the need, or nobody
                // is idle, he fights.
                if (partner == null || guards.Count(x => x.Duty == Duty.Fight) + 1 >= needed) g.Duty = Duty.Fight;
                else if (Vector3.Distance(partner.transform.position, g.transform.position) < Touch) partner.Duty = Duty.Fight;
                else g.RunTo(partner);
            }

            // Each civilian in hiding has the door nearest to him locked.
            foreach (var h in mine.Where(f => f.Duty == Duty.Hide && f.Hidden))
                LockNearestDoor(h.transform.position);

            // Reinforcements who have arrived do not count toward the guards still standing.
            int fighters = guards.Count(g => !g.IsReinforcement);
            if (!reinforced && TownAlarm.ReinforcementsDue(Time.time - since, fighters, standing))
            {
                reinforced = true;
                // The first threat in the scan decides the edge they come in by; with no edge
                // found, nobody spawns, though the flag is set.
                var from = threats[0].transform.position - town.Origin;
                int edge = TownAlarm.EdgeNear(town.Plan, from.x, from.z);
                int take = Math.Max(2, needed);
                if (edge >= 0) TownsfolkSpawner.SpawnReinforcements(town, edge, take, null);
                Plugin.Log.LogInfo($"{town.Location.Name}: {take} reinforcements arrive after {Time.time - since:0} s ({fighters} guard(s) standing)");
            }
        }

        public Character Target(Vector3 from) => threats.Where(t => t != null && !t.IsDead()).OrderBy(t => Vector3.Distance(t.transform.position, from)).FirstOrDefault();

        void Alert(TownNpc guard, List<TownNpc> guards)
        {
            int standing = guards.Count(g => g.Duty == Duty.Fight);
            guard.Duty = standing + 1 >= needed ? Duty.Fight : Duty.Recruit;
            Plugin.Log.LogInfo($"{town.Location.Name}: the guard is told; "
                + (guard.Duty == Duty.Fight ? "they go to fight" : $"they fetch {needed - standing - 1} more"));
        }

        static TownNpc NearestGuard(List<TownNpc> guards, Vector3 from, Func<TownNpc, bool> which)
            => guards.Where(which).OrderBy(g => Vector3.Distance(g.transform.position, from)).FirstOrDefault();

        void Scan()
        {
            threats.Clear();
            // Enemy checks are made against the local player, or any player on a headless host;
            // with no players at all, faction is the test.
            var world = Player.m_localPlayer ?? (Player.GetAllPlayers().Count > 0 ? Player.GetAllPlayers()[0] : null);
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed() || c.GetBaseAI() == null) continue;
                // Monsters that live in the town are not threats.
                if (ResidentMonster.Is(c)) continue;
                bool hostile = world != null ? BaseAI.IsEnemy(c, world) : c.GetFaction() != Character.Faction.Players;
                if (hostile && InTown(c.transform.position)) threats.Add(c);
            }
            // A player hostile to this town is a threat; one merely wanted
            // here is to be arrested.
            wanted.Clear();
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || !InTown(p.transform.position)) continue;
                // Hostility is tested first, so a player both hostile and wanted is fought, not
                // arrested.
                if (Crime.HostileTo(p) == town.Location.Number) threats.Add(p);
                else if (Crime.WantedBy(p) == town.Location.Number) wanted.Add(p);
            }
        }

        // Within the site plus a margin, and between just below the basement
        // and three storeys up.
        bool InTown(Vector3 at)
        {
            var d = at - town.Origin;
            // The bounds are square, by the larger of the x and z offsets; e.g. with Half 30, a
            // point 36 out on either axis is still in town.
            return Mathf.Max(Mathf.Abs(d.x), Mathf.Abs(d.z)) <= town.Site.Half + Beyond
                && d.y >= -town.Plan.BasementDepth - 2f && d.y <= 3f * town.Plan.Storey;
        }

        public Player WantedNear(Vector3 from) => wanted.Where(p => p != null).OrderBy(p => Vector3.Distance(p.transform.position, from)).FirstOrDefault();

        // At most two guards at a time go to arrest the wanted; with no one
        // left wanted, they fight if a hostile player is about, or stand down.
        void Arrests(List<TownNpc> mine)
        {
            if (wanted.Count == 0)
            {
                bool hostilePlayer = threats.Any(t => t is Player);
                foreach (var g in mine.Where(g => g.IsGuard && !g.IsDead && g.Duty == Duty.Arrest))
                    g.Duty = hostilePlayer ? Duty.Fight : Duty.None;
                return;
            }
            // Only the town's own guards make arrests.
            var guards = mine.Where(f => f.IsGuard && !f.IsDead && !f.IsReinforcement).ToList();
            int already = guards.Count(g => g.Duty == Duty.Arrest);
            foreach (var p in wanted)
            {
                // The count of two is shared across all wanted players, so later players get
                // guards only while fewer than two are already sent.
                foreach (var g in guards.Where(g => g.Duty == Duty.None).OrderBy(g => Vector3.Distance(g.transform.position, p.transform.position)).Take(Math.Max(0, 2 - already)).ToList())
                {
                    g.Duty = Duty.Arrest;
                    already++;
                    Plugin.Log.LogInfo($"{town.Location.Name}: a guard goes to arrest {p.GetPlayerName()}");
                }
            }
        }

        void LockNearestDoor(Vector3 at)
        {
            Door best = null;
            // Only doors within LockReach are considered.
            float bestDist = LockReach;
            foreach (var door in UnityEngine.Object.FindObjectsByType<Door>(FindObjectsSortMode.None))
            {
                float d = Vector3.Distance(door.transform.position, at);
                if (d < bestDist) { bestDist = d; best = door; }
            }
            var view = best != null ? best.GetComponent<ZNetView>() : null;
            // A door already under alarm lock is left alone, so it is listed once and unlocked
            // once.
            if (view == null || view.GetZDO() == null || view.GetZDO().GetBool(AlarmLockKey, false)) return;
            // Ownership is claimed first so the ZDO writes below take effect on the network.
            view.ClaimOwnership();
            // Closed, and marked so that only townsfolk open it (see DoorInteract_Prefix).
            view.GetZDO().Set(ZDOVars.s_state, 0);
            view.GetZDO().Set(AlarmLockKey, true);
            lockedDoors.Add(view);
        }

        // Fight won, or everything they could fight is gone: the hiding go
        // back to work, reinforcements leave, the guards are healed and the
        // alarm's locks are lifted.
        void End(List<TownNpc> mine)
        {
            Plugin.Log.LogInfo($"{town.Location.Name}: the fight is over after {Time.time - since:0} s");
            since = -1f;
            quietSince = -1f;
            // Operating NPCs keep their duty and are not healed.
            foreach (var f in mine.Where(f => f.Duty != Duty.Operate))
            {
                f.Duty = f.IsReinforcement ? Duty.Leave : Duty.None;
                if (f.IsGuard && !f.IsDead) f.Heal();
            }
            foreach (var view in lockedDoors)
            {
                if (view != null && view.GetZDO() != null)
                {
                    // Ownership is claimed again, since another peer may have taken the door while
                    // it was locked.
                    view.ClaimOwnership();
                    view.GetZDO().Set(AlarmLockKey, false);
                }
            }
            lockedDoors.Clear();
        }

        /// <summary>
        /// While a door bears AlarmLockKey, nobody but townsfolk opens it.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            var door = AccessTools.Method(typeof(Door), nameof(Door.Interact));
            if (door != null)
                harmony.Patch(door, prefix: new HarmonyMethod(typeof(TownWatch), nameof(DoorInteract_Prefix)));
        }

        static bool DoorInteract_Prefix(Door __instance, Humanoid character, ref bool __result)
        {
            var zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null || !zdo.GetBool(AlarmLockKey, false)) return true;
            // Townsfolk may still open it.
            if (character != null && character.GetComponent<TownNpc>() != null) return true;
            if (character != null) character.Message(MessageHud.MessageType.Center, "Locked! The townsfolk hide from the monsters.");
            // Reported as not handled, and the game's own Interact is skipped.
            __result = false;
            return false;
        }
    }
}
