/*
 * Registers an explosive bolt and its projectile once Valheim's prefabs are available, and patches
 * Turret so that turrets carrying a TownBallista are aimed, fired and labelled by that component
 * instead of by Valheim's targeting, ammo and interaction. Create clones the projectile and the
 * bolt item, gives the projectile an area of effect and an explosion effect, and points the bolt's
 * attack at the new projectile. After each shot from a town ballista the projectile's owner is set
 * from the static firing field, or from the crew body when it is null, so the damage is credited
 * to that character.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Bretaheim.WorldGen;

/// <summary>
/// The town ballistas fire explosive bolts: a clone of Valheim's ballista projectile with
/// a blast radius and the siege bomb's explosion on impact, carried by a clone of the
/// ballista's bolt item with its own damage. The shot is credited to whoever fired it.
/// </summary>
public static class Ballistas
{
    public const string BoltName = "u5_explosive_bolt";
    public const string ProjectileName = "u5_explosive_bolt_projectile";

    public const float BoltDamage = 400f;
    const float BlastRadius = 4f;
    /// <summary>
    /// ShootProjectile_Postfix reads this and falls back to the ballista's CrewBody while it is
    /// null.
    /// </summary>
    internal static Character firing;   // who is credited with the shot, when set

    public static void Register()
    {
        PrefabManager.OnVanillaPrefabsAvailable += Create;
    }

    static void Create()
    {
        // Unsubscribing first means the prefabs are cloned only once even if the event is raised
        // again.
        PrefabManager.OnVanillaPrefabsAvailable -= Create;
        var projectile = PrefabManager.Instance.CreateClonedPrefab(ProjectileName, "Turret_projectile");
        var item = PrefabManager.Instance.CreateClonedPrefab(BoltName, "TurretBolt");
        var explosion = PrefabManager.Instance.GetPrefab("fx_siegebomb_explosion");
        // The explosion prefab may be missing; the bolt then keeps its area damage without the
        // extra effect.
        if (projectile == null || item == null) { Plugin.Log.LogError("Ballistas: no Turret_projectile/TurretBolt to make explosive bolts from"); return; }
        var p = projectile.GetComponent<Projectile>();
        p.m_aoe = BlastRadius;
        // No bolt is left lying where it strikes
        p.m_respawnItemOnHit = false;
        // The explosion is appended to the existing hit effects, and a null list is treated as
        // empty.
        if (explosion != null)
            p.m_hitEffects.m_effectPrefabs = (p.m_hitEffects.m_effectPrefabs ?? new EffectList.EffectData[0])
                .Concat(new[] { new EffectList.EffectData { m_prefab = explosion, m_enabled = true } }).ToArray();
        var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "Explosive bolt";
        shared.m_attack.m_attackProjectile = projectile;
        // All damage types are replaced by a single m_damage of 400.
        shared.m_damages = new HitData.DamageTypes { m_damage = BoltDamage };
        ItemManager.Instance.AddItem(new CustomItem(item, fixReference: false));
    }

    public static void Install(Harmony harmony)
    {
        Patch(harmony, "UpdateTarget", "UpdateTarget_Prefix");
        Patch(harmony, "Interact", "Interact_Prefix");
        Patch(harmony, "UseItem", "UseItem_Prefix");
        Patch(harmony, "GetHoverText", "GetHoverText_Prefix");
        Patch(harmony, "ShootProjectile", postfix: "ShootProjectile_Postfix");
    }

    static void Patch(Harmony h, string m, string prefix = null, string postfix = null)
    {
        var method = AccessTools.Method(typeof(Turret), m);
        if (method == null) { Plugin.Log.LogWarning($"Ballistas: Turret.{m} not found"); return; }
        h.Patch(method,
            prefix: prefix != null ? new HarmonyMethod(typeof(Ballistas), prefix) : null,
            postfix: postfix != null ? new HarmonyMethod(typeof(Ballistas), postfix) : null);
    }

    static bool UpdateTarget_Prefix(Turret __instance)
    {
        var manned = __instance.GetComponent<TownBallista>();
        if (manned == null) return true;
        // Returning false skips Valheim's own targeting, so town ballistas aim only through
        // TownBallista.Aim.
        manned.Aim();
        return false;
    }

    // One use by a player fires the town ballista
    static bool Interact_Prefix(Turret __instance, Humanoid character, bool hold, ref bool __result)
    {
        var manned = __instance.GetComponent<TownBallista>();
        if (manned == null) return true;
        // Holding use does nothing; a single press by a player succeeds only when PlayerFires
        // does.
        __result = !hold && character is Player player && manned.PlayerFires(player);
        return false;
    }

    static bool UseItem_Prefix(Turret __instance, ref bool __result)
    {
        if (__instance.GetComponent<TownBallista>() == null) return true;
        // Town ballistas accept no ammo or other items from players.
        __result = false;
        return false;
    }

    static bool GetHoverText_Prefix(Turret __instance, ref string __result)
    {
        if (__instance.GetComponent<TownBallista>() == null) return true;
        __result = Localization.instance.Localize("Ballista\n[<color=yellow><b>$KEY_Use</b></color>] Fire");
        return false;
    }

    static void ShootProjectile_Postfix(Turret __instance)
    {
        var manned = __instance.GetComponent<TownBallista>();
        if (manned == null) return;
        // m_lastProjectile is read, and m_owner written below, by reflection.
        var shot = Traverse.Create(__instance).Field("m_lastProjectile").GetValue<GameObject>();
        var projectile = shot != null ? shot.GetComponent<Projectile>() : null;
        var owner = firing ?? manned.CrewBody;
        if (projectile != null && owner != null)
            Traverse.Create(projectile).Field("m_owner").SetValue(owner);
    }
}
