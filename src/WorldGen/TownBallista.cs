using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// A ballista on the town walls, manned by a guard who is spawned behind it as soon as something hostile is in range and in sight, and sent
    /// away again once nothing has been seen for a while.
    /// </summary>
    /// <remarks>
    /// The guard stands behind the turret at a fixed spot rather than on a seat, and the turret only aims while he is there.
    /// Townsfolk, creatures that talk and residents are never targeted.
    /// </remarks>
    public class TownBallista : MonoBehaviour
    {
        const float Range = 50f;
        const float Arc = 60f;
        const float ManFor = 15f;      // stops watching this long after the last thing worth shooting
        const float CheckEvery = 0.5f;
        const float CrewBehind = 1.6f;

        Turret turret;
        ZNetView nview;

        Settlements.Built town;
        TownNpc crew;
        Character target;
        float seenAt = -100f;
        float checkAt;

        /// <summary>The guard, or null.</summary>
        public Character CrewBody => crew != null ? crew.GetComponent<Character>() : null;

        /// <summary>
        /// The guard counts as manning only within 2.5 m of his spot; a guard who has wandered off
        /// leaves the turret without a target.
        /// </summary>
        bool Manned => crew != null && !crew.IsDead && Vector3.Distance(crew.transform.position, CrewSpot) < 2.5f;

        /// <summary>
        /// 1.6 m behind the turret along its facing and 0.1 m up, so the guard is spawned standing
        /// just above the ground rather than in it.
        /// </summary>
        Vector3 CrewSpot => transform.position - transform.forward * CrewBehind + Vector3.up * 0.1f;

        void Awake()
        {
            turret = GetComponent<Turret>();
            nview = GetComponent<ZNetView>();

            // loads the explosive bolt, shown with the stock bolt's visual
            var explosiveBolt = ZNetScene.instance?.GetPrefab("u5_explosive_bolt")?.GetComponent<ItemDrop>();
            if (explosiveBolt != null)
            {
                turret.m_defaultAmmo = explosiveBolt;
                var existing = turret.m_allowedAmmo.FirstOrDefault(a => a.m_ammo != null && a.m_ammo.name == "TurretBolt");
                if (existing.m_visual != null) turret.m_allowedAmmo.Add(new Turret.AmmoType { m_ammo = explosiveBolt, m_visual = existing.m_visual });
            }
            // With no ammo capacity the turret cannot be loaded; it fires only through
            // PlayerFires.
            turret.m_maxAmmo = 0;

            turret.m_viewDistance = Range;
            turret.m_horizontalAngle = Arc;
            turret.m_targetPlayers = false;
            turret.m_targetTamed = false;
        }

        /// <summary>
        /// Found once and cached: the first settlement whose square (half its side plus 1 m)
        /// contains the ballista. When none matches the result stays null and the lookup runs again
        /// on each use.
        /// </summary>
        Settlements.Built Town => town ??= Settlements.All.FirstOrDefault(b =>
        {
            var p = transform.position;
            return Mathf.Max(Mathf.Abs(p.x - b.Origin.x), Mathf.Abs(p.z - b.Origin.z)) < b.Site.Half + 1f;
        });

        void Update()
        {
            // Only the owner of the turret's object spawns and dismisses the guard, so peers never
            // crew it twice; checks run every half second rather than every frame.
            if (nview == null || nview.GetZDO() == null || !nview.IsOwner() || Time.time < checkAt) return;
            checkAt = Time.time + CheckEvery;

            target = Spot();
            if (target != null)
            {
                seenAt = Time.time;
                // A guard is spawned only when a target is seen, and again only after the last one
                // has died or been dismissed.
                if ((crew == null || crew.IsDead) && Town != null)
                {
                    crew = TownsfolkSpawner.SpawnCrew(Town, CrewSpot, transform.rotation.eulerAngles.y, this);
                    if (crew != null) Plugin.Log.LogInfo($"{Town.Location.Name}: a guard mans the ballista against {target.m_name}");
                }
            }
            else if (crew != null && Time.time - seenAt > ManFor) Dismiss();
        }

        void OnDestroy() => Dismiss();

        void Dismiss()
        {
            // The guard is removed only from the peer that owns his object; the reference is
            // dropped either way, so a guard owned elsewhere is left standing and no longer
            // tracked.
            if (crew != null && crew.GetComponent<ZNetView>()?.GetZDO() != null && crew.IsOwned) ZNetScene.instance.Destroy(crew.gameObject);
            crew = null;
        }

        static readonly int SightMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

        /// <summary>The thing the guard is looking at: the nearest hostile in range and in the arc, with a clear line.</summary>
        Character Spot()
        {
            Vector3 eye = turret.m_eye != null ? turret.m_eye.transform.position : transform.position + Vector3.up * 1.5f;
            Character best = null;
            // Starting at Range means anything at 50 m or beyond is never picked, and each hit
            // narrows the search to nearer candidates.
            float bestDist = Range;

            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                if (c.GetComponent<TownNpc>() != null || c.GetComponent<CreatureTalker>() != null || ResidentMonster.Is(c)) continue;

                // Ultima creatures always count; anything else only when it has an AI and is neither a player's nor an animal
                if (UltimaCreatures.Of(c) == null && (c.GetBaseAI() == null || c.GetFaction() is Character.Faction.Players or Character.Faction.AnimalsVeg)) continue;

                var v = c.GetCenterPoint() - eye;
                float d = v.magnitude;
                if (d >= bestDist) continue;
                var flat = new Vector3(v.x, 0, v.z);
                // The angle is measured on the horizontal plane only, so height differences never
                // push a target out of the 60 degree arc either side.
                if (Vector3.Angle(transform.forward, flat) > Arc) continue;
                // The raycast is the costliest test, so it runs last and only for a candidate
                // nearer than the best so far.
                if (Blocked(eye, c.GetCenterPoint())) continue;

                best = c;
                bestDist = d;
            }
            return best;
        }

        bool Blocked(Vector3 from, Vector3 to)
        {
            foreach (var hit in Physics.RaycastAll(from, to - from, Vector3.Distance(from, to), SightMask))
                if (!hit.collider.transform.IsChildOf(transform)) return true;
            return false;
        }

        /// <summary>
        /// Lays the turret on the guard's target, or clears it when the ballista isn't manned. Only the owner sends the target, and only when it
        /// changes.
        /// </summary>
        public void Aim()
        {
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

            // The target is cleared while the guard is away or the target has died, so the turret
            // never aims unmanned.
            Character now = Manned && target != null && !target.IsDead() ? target : null;
            Character then = Traverse.Create(turret).Field<Character>("m_target").Value;
            // The RPC is sent only on a change; sending it every call would flood the network with
            // identical targets.
            if (now == then) return;

            nview.InvokeRPC(ZNetView.Everybody, "RPC_SetTarget", now != null ? now.GetZDOID() : ZDOID.None);
        }

        /// <summary>A player fires the ballista by hand: it shoots unless it is cooling down, and doing so is a crime against the town.</summary>
        public bool PlayerFires(Player player)
        {
            if (turret.IsCoolingDown()) return false;

            // only the owner's turret shoots, and only then is the projectile properly spawned; take it over first
            nview.ClaimOwnership();

            // Set around the shot so hooks on the projectile can tell who fired it; the finally
            // block clears it even when the shot throws.
            Ballistas.firing = player;
            try { turret.ShootProjectile(); }
            finally { Ballistas.firing = null; }

            player.Message(MessageHud.MessageType.Center, Plugin.U5.Ovl.CStr(17138).Trim());
            if (Town != null) Crime.Commit(player, Town);
            return true;
        }
    }
}
