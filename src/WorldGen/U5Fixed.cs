/*
 * Harmony patches make settlement pieces take their shape and behaviour from keys in their ZDO.
 * Install hooks ZNetView.Awake to apply a stored scale and look to any networked object. It hooks
 * WearNTear.Awake to fix pieces flagged u5_fixed through Apply. Apply attaches the U5Fixed marker
 * plus any fuel, turret, hidden-door and climb components the ZDO asks for. The prefixes on
 * Damage, ApplyDamage and Remove skip the game's own code while that marker is present, so
 * protection starts only once Apply has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    // Marks a fixed settlement piece: it takes no damage and cannot be removed.
    public class U5Fixed : MonoBehaviour
    {
    }

    // Settlement piece settings read at Awake from the piece's ZDO:
    //
    // u5_fixed      — see U5Fixed above.
    // u5_hidden     — adds a HiddenDoor.
    // u5_look       — a look applied through Looks.Apply.
    // u5_scale      — the whole-prefab scale.
    // u5_climb*     — a ClimbPoint target and its verb.
    public static class FixedPieces
    {
        public static void Install(Harmony harmony)
        {
            // A missing method throws out of the list, so the patches after it are not applied,
            // while those already applied stay in place.
            try
            {
                Postfix(harmony, typeof(ZNetView), "Awake", nameof(ZNetView_Awake));
                Postfix(harmony, typeof(WearNTear), "Awake", nameof(WearNTear_Awake));
                Prefix(harmony, typeof(WearNTear), nameof(WearNTear.Damage), nameof(Block));
                Prefix(harmony, typeof(WearNTear), nameof(WearNTear.ApplyDamage), nameof(BlockApply));
                Prefix(harmony, typeof(WearNTear), nameof(WearNTear.Remove), nameof(Block));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Fixed settlement pieces not installed: {e.Message}");
            }
        }

        /// <summary>
        /// AccessTools.Method also finds non-public methods. A null result becomes an exception, so
        /// Install logs it instead of patching nothing.
        /// </summary>
        private static void Postfix(Harmony h, Type t, string m, string patch) =>
            h.Patch(AccessTools.Method(t, m) ?? throw new MissingMethodException(t.Name, m),
                    postfix: new HarmonyMethod(typeof(FixedPieces), patch));

        private static void Prefix(Harmony h, Type t, string m, string patch) =>
            h.Patch(AccessTools.Method(t, m) ?? throw new MissingMethodException(t.Name, m),
                    prefix: new HarmonyMethod(typeof(FixedPieces), patch));

        /// <summary>
        /// Runs for every networked object, not only settlement pieces. Objects without these keys
        /// are left unchanged.
        /// </summary>
        private static void ZNetView_Awake(ZNetView __instance)
        {
            ZDO zdo = __instance.GetZDO();
            if (zdo == null)
                return;
            // Zero means unset, so a stored zero scale is ignored.
            Vector3 scale = zdo.GetVec3("u5_scale", Vector3.zero);
            if (scale != Vector3.zero)
                __instance.transform.localScale = scale;
            string look = zdo.GetString("u5_look", "");
            if (look.Length > 0)
                Looks.Apply(__instance.gameObject, look);
        }

        private static void WearNTear_Awake(WearNTear __instance)
        {
            ZDO zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
            // Only pieces whose ZDO holds u5_fixed as true are fixed.
            if (zdo == null || !zdo.GetBool("u5_fixed", false))
                return;
            Apply(__instance, zdo);
        }

        /// <summary>
        /// Public and guarded by the marker check, so a repeat call on the same piece does nothing.
        /// The marker added next is what Block and BlockApply test.
        /// </summary>
        public static void Apply(WearNTear __instance, ZDO zdo)
        {
            if (__instance.GetComponent<U5Fixed>() != null)
                return;
            __instance.gameObject.AddComponent<U5Fixed>();
            __instance.m_noSupportWear = false;
            __instance.m_noRoofWear = false;
            Piece piece = __instance.GetComponent<Piece>();
            if (piece != null)
                piece.m_canBeRemoved = false;
            ItemStand stand = __instance.GetComponent<ItemStand>();
            if (stand != null)
                stand.m_canBeRemoved = false;
            Fireplace fireplace = __instance.GetComponent<Fireplace>();
            if (fireplace != null)
            {
                fireplace.m_infiniteFuel = true;
                // Topped up once at fixing, by the owner only.
                if (zdo.IsOwner() && zdo.GetFloat(ZDOVars.s_fuel) < fireplace.m_maxFuel)
                    zdo.Set(ZDOVars.s_fuel, fireplace.m_maxFuel);
            }
            // Turrets get one TownBallista, and the second check stops a duplicate from being
            // added.
            if (__instance.GetComponent<Turret>() != null && __instance.GetComponent<TownBallista>() == null)
                __instance.gameObject.AddComponent<TownBallista>();
            if (zdo.GetInt("u5_hidden") != 0 && __instance.GetComponent<HiddenDoor>() == null)
                __instance.gameObject.AddComponent<HiddenDoor>();
            // A zero vector means no climb point, so the world origin cannot be a target.
            Vector3 climb = zdo.GetVec3("u5_climb", Vector3.zero);
            if (climb != Vector3.zero)
            {
                ClimbPoint point = __instance.gameObject.AddComponent<ClimbPoint>();
                point.Target = climb;
                point.Verb = zdo.GetString("u5_climb_verb", "Climb");
            }
        }

        // Skips the original only for fixed pieces.
        private static bool Block(WearNTear __instance) =>
            __instance.GetComponent<U5Fixed>() == null;

        private static bool BlockApply(WearNTear __instance, ref bool __result)
        {
            if (__instance.GetComponent<U5Fixed>() == null)
                return true;
            // With the original skipped, false is the result the caller of ApplyDamage sees.
            __result = false;
            return false;
        }
    }

    // A hover point on a structure that moves the local player to a fixed position.
    public class ClimbPoint : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// World position, assigned directly to the player's transform.
        /// </summary>
        public Vector3 Target;
        public string Verb = "Climb";

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a single press by the local player moves anyone. Holding, other humanoids and
            // remote players are refused.
            if (hold || user is not Player player || player != Player.m_localPlayer)
                return false;
            Rigidbody body = player.GetComponent<Rigidbody>();
            // Both the transform and the rigidbody are set and the velocity is cleared, so earlier
            // movement does not carry over after the move.
            player.transform.position = Target;
            if (body != null)
            {
                body.position = Target;
                body.linearVelocity = Vector3.zero;
            }
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>
        /// Localize replaces $KEY_Use with the bound key's text, and the verb follows it.
        /// </summary>
        public string GetHoverText() => Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + Verb);

        public string GetHoverName() => Verb;

        public float GetHoverOffset() => 0.5f;
    }
}
