using System;
using System.Collections.Generic;
using System.Linq;
using Bretaheim.WorldGen.Core;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// Harmony patches that let a townsfolk NPC, a plain Humanoid, act as one:
    /// her death is turned into a fall, a blow from the local player counts as
    /// a crime, her hover text and health bar are her own, and her thrown
    /// weapons leave nothing behind.
    /// </summary>
    public static class TownsfolkPatches
    {
        /// <summary>
        /// A creature outside this reach is not hovered for talk, whether met in the open or seen
        /// past a locked door.
        /// </summary>
        const float TalkReach = 9f;

        /// <summary>
        /// Keyed by the Character the game patches hand in; every patch below checks this map
        /// first, so an unregistered character takes the game's own path untouched.
        /// </summary>
        static readonly Dictionary<Character, TownNpc> folk = new Dictionary<Character, TownNpc>();

        public static void Register(Character c, TownNpc npc)
        {
            if (c != null) folk[c] = npc;
        }

        public static void Unregister(Character c)
        {
            if (c != null) folk.Remove(c);
        }

        /// <summary>
        /// Null-tolerant, so patches may pass an owner or hovered creature that is absent.
        /// </summary>
        private static TownNpc Of(Character c) =>
            c != null && folk.TryGetValue(c, out var npc) ? npc : null;

        public static TownNpc NpcOf(Character c) => Of(c);

        public static void Install(Harmony harmony)
        {
            // CheckDeath is what decides a character is dead; EnemyHud asks
            // TestShow before it shows a health bar; projectiles drop their
            // item where they land.
            Patch(harmony, typeof(Character), "CheckDeath",
                nameof(CheckDeath_Prefix));
            // An NPC that has fallen stays a live Character to the game, so IsDead must be made to
            // report her state.
            Patch(harmony, typeof(Character), "IsDead",
                null, nameof(IsDead_Postfix));
            Patch(harmony, typeof(Character), "Damage",
                nameof(Damage_Prefix));
            Patch(harmony, typeof(EnemyHud), "TestShow",
                nameof(TestShow_Prefix));
            Patch(harmony, typeof(Projectile), "Setup",
                null, nameof(ProjectileSetup_Postfix));
            Patch(harmony, typeof(Character), "GetHoverText",
                nameof(GetHoverText_Prefix));
            Patch(harmony, typeof(Character), "GetHoverName",
                nameof(GetHoverName_Prefix));
            Patch(harmony, typeof(Player), "FindHoverObject",
                null, nameof(FindHoverObject_Postfix));
        }

        /// <summary>
        /// With nothing hovered, a townsfolk NPC within talk reach is hovered.
        /// When the hovered object is a locked wooden door, the NPC on the far
        /// side of it that the camera points at most closely is hovered
        /// instead.
        /// </summary>
        static void FindHoverObject_Postfix(Player __instance, ref GameObject hover,
            Character hoverCreature)
        {
            // A creature the game already found becomes the hover only within talk reach;
            // otherwise the hover stays empty, and the door search below is skipped either way.
            if (hover == null && Of(hoverCreature) != null)
            {
                if (Vector3.Distance(__instance.GetEyePoint(), hoverCreature.GetCenterPoint()) <= TalkReach)
                    hover = hoverCreature.gameObject;
                return;
            }

            Door door = hover != null ? hover.GetComponentInParent<Door>() : null;
            // Only a locked wooden door that also carries U5Fixed lets the player speak through
            // it.
            if (door == null || door.GetComponent<U5Fixed>() == null
                || !Utils.GetPrefabName(door.gameObject).StartsWith("wood_door"))
                return;
            ZDO zdo = door.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null || zdo.GetString("u5_lock", "").Length == 0)
                return;

            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam == null) return;
            Vector3 from = __instance.GetEyePoint();
            // The sign of this product tells which side of the door the eye is on; an NPC counts
            // only when her own product has the opposite sign, so a product of zero from either
            // side rules her out.
            float doorSide = Vector3.Dot(from - door.transform.position, door.transform.forward);
            Character best = null;
            // Only an NPC within 25 degrees of the camera's forward line can be picked; among
            // those, the smallest angle wins.
            float bestAngle = 25f;
            foreach (var kv in folk)
            {
                Character c = kv.Key;
                // A fallen NPC cannot be hovered through the door.
                if (c == null || kv.Value.IsDead) continue;
                if (Vector3.Distance(from, c.GetCenterPoint()) > TalkReach) continue;
                if (Vector3.Dot(c.transform.position - door.transform.position, door.transform.forward)
                    * doorSide >= 0f) continue;
                float a = Vector3.Angle(cam.forward, c.GetCenterPoint() - cam.position);
                if (a < bestAngle) { bestAngle = a; best = c; }
            }
            if (best != null) hover = best.gameObject;
        }

        /// <summary>IsDead has no virtual either; the NPC's own flag is
        /// ORed in.</summary>
        static void IsDead_Postfix(Character __instance, ref bool __result)
        {
            if (!__result && Of(__instance) is TownNpc npc && npc.IsDead)
                __result = true;
        }

        static void Patch(Harmony h, Type t, string m, string prefix = null, string postfix = null)
        {
            var o = AccessTools.Method(t, m);
            // A missing method only logs a warning, so one renamed game method leaves the other
            // patches in place.
            if (o == null) { Plugin.Log.LogWarning("Townsfolk: " + t.Name + "." + m + " not found"); return; }
            h.Patch(o,
                prefix != null ? new HarmonyMethod(typeof(TownsfolkPatches), prefix) : null,
                postfix != null ? new HarmonyMethod(typeof(TownsfolkPatches), postfix) : null);
        }

        // Play dead rather than destroyed.
        static bool CheckDeath_Prefix(Character __instance)
        {
            var npc = Of(__instance);
            if (npc == null) return true;
            // Fall runs once, on the first check at zero health or below; returning false always
            // skips the game's death, so a registered NPC is never destroyed through this path.
            if (!npc.IsDead && __instance.GetHealth() <= 0f) npc.Fall();
            return false;
        }

        static bool Damage_Prefix(Character __instance, HitData hit)
        {
            var npc = Of(__instance);
            if (npc == null) return true;
            if (hit.GetAttacker() is Player attacker)
            {
                // A turret hit credited to a player is dropped entirely: no crime and no damage.
                if (hit.m_hitType == HitData.HitType.Turret) return false;
                // A guard takes no new offence from someone already hostile to
                // her town; otherwise a blow by the local player is a crime.
                if (!npc.IsGuard || Crime.HostileTo(attacker) != npc.Location)
                {
                    // Only the local player's own blows are recorded, so each client records just
                    // its own player's crimes; an NPC with no Home records none.
                    if (attacker == Player.m_localPlayer && npc.Home != null)
                    {
                        Crime.Commit(attacker, npc.Home);
                        KarmaDeeds.Struck(attacker, npc);
                        if (!npc.IsGuard) npc.Frighten();
                    }
                }
            }
            if (Plugin.SelfTest.Value)
                Plugin.Log.LogInfo(string.Format("townsfolk self-test blow: {0} hit by {1} for {2:0.0} (health {3:0})",
                    npc.GetHoverName(), hit.GetAttacker()?.m_name ?? "?", hit.GetTotalDamage(), __instance.GetHealth()));
            // Damage always goes through; falling is handled in CheckDeath.
            return true;
        }

        static void ProjectileSetup_Postfix(Projectile __instance, Character owner)
        {
            if (Of(owner) == null) return;
            // Her thrown weapons leave no item behind where they land.
            __instance.m_respawnItemOnHit = false;
            __instance.m_spawnItem = null;
            if (Plugin.SelfTest.Value)
                Plugin.Log.LogInfo("townsfolk self-test throw: " + Of(owner).GetHoverName() + " throws (" + __instance.name + ")");
        }

        // A talking creature or a townsfolk NPC supplies its own hover text.
        static bool GetHoverText_Prefix(Character __instance, ref string __result)
        {
            // A talking creature is checked before the townsfolk map, so it wins if both apply.
            var comp = __instance.GetComponent<CreatureTalker>();
            if (comp != null)
            {
                __result = comp.GetHoverText();
                return false;
            }
            var npc = Of(__instance);
            if (npc == null) return true;
            __result = npc.GetHoverText();
            return false;
        }

        static bool GetHoverName_Prefix(Character __instance, ref string __result)
        {
            var comp = __instance.GetComponent<CreatureTalker>();
            if (comp != null)
            {
                __result = comp.GetHoverName();
                return false;
            }
            var npc = Of(__instance);
            if (npc == null) return true;
            __result = npc.GetHoverName();
            return false;
        }

        static bool TestShow_Prefix(Character c, ref bool __result)
        {
            var npc = Of(c);
            // The bar shows only for a living NPC below full health; at full health or fallen it
            // is hidden.
            if (npc == null || !npc.IsDead && npc.Health < npc.MaxHealth) return true;
            __result = false;
            return false;
        }
    }
}
