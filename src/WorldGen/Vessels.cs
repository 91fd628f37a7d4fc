/*
 * Ships bought at a shop wait in the buyer's custom data until the water at a berth near the
 * shop's dock is loaded. Then they are spawned as Karve or VikingShip prefabs, with their owner
 * and skiff count written to their ZDO. Static state (bought, boughtAt, boughtFrigate) ties the
 * sale calls (Sold, Unsold, Forget) to delivery and to AddSkiffAboard. Harmony patches give every
 * Ship a VesselState and drive PirateShip in the fixed update. They also scale sail force, lock
 * pirate helms and turn alt-use into a skiff-lowering RPC. VesselState handles those RPCs on the
 * ZDO owner and spawns a skiff when a skiff-carrying frigate is destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Bretaheim.WorldGen;

/// <summary>
/// Ships: a purchase at a shop puts a Valheim vessel (Karve or Longship) afloat by the shop's dock,
/// owned by the buyer. A frigate may carry skiffs she can lower; a pirate ship is sailed by
/// <see cref="PirateShip"/>.
/// </summary>
public static class Vessels
{
    /// <summary>
    /// ZDO keys on each spawned ship: OwnerKey holds the buyer's player ID (long), OwnerNameKey the
    /// display name, SkiffsKey an int count and PirateKey a bool.
    /// </summary>
    public const string OwnerKey = "u5_vessel_owner";
    public const string OwnerNameKey = "u5_vessel_owner_name";
    public const string SkiffsKey = "u5_skiffs";
    public const string PirateKey = "u5_pirate";

    /// <summary>
    /// A frigate is whatever ship has this prefab name; IsFrigate compares against it.
    /// </summary>
    public const string FrigatePrefab = "VikingShip";
    public const string SkiffPrefab = "Karve";

    /// <summary>
    /// With the HMS Cape's plans aboard, a ship's sail force is doubled.
    /// </summary>
    public const float CapeSail = 2f;

    /// <summary>
    /// Metres along the frigate's right-hand axis where a lowered skiff appears.
    /// </summary>
    public const float SkiffOffset = 7f;

    /// <summary>
    /// What was bought at the last shop, and where.
    /// </summary>
    private static int bought;
    /// <summary>
    /// Location number that bought belongs to; BoughtHere returns the count only while this
    /// matches.
    /// </summary>
    private static int boughtAt;

    /// <summary>
    /// Key in Player.m_customData holding the queue of undelivered ships as a single string.
    /// </summary>
    private const string DueKey = "u5_vessels_due";

    /// <summary>
    /// ZDO of the frigate spawned from a sale that left bought at 128 or more at its location;
    /// AddSkiffAboard targets it, and Forget clears it.
    /// </summary>
    private static ZDOID boughtFrigate = ZDOID.None;
    /// <summary>
    /// Invariant culture makes the queue string parse back the same way whatever the player's
    /// locale uses as a decimal separator.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Each patch goes through Patch, so a method missing from the game only logs a warning and
    /// leaves the rest installed.
    /// </summary>
    public static void Install(Harmony harmony)
    {
        Patch(harmony, typeof(Ship), nameof(Ship.Awake), null, nameof(ShipAwake_Postfix));
        Patch(harmony, typeof(Ship), nameof(Ship.GetSailForce), null, nameof(GetSailForce_Postfix));
        Patch(harmony, typeof(Ship), nameof(Ship.CustomFixedUpdate), null, nameof(CustomFixedUpdate_Postfix));
        Patch(harmony, typeof(ShipControlls), nameof(ShipControlls.Interact),
            nameof(Interact_Prefix), null);
        Patch(harmony, typeof(ShipControlls), nameof(ShipControlls.GetHoverText), null,
            nameof(GetHoverText_Postfix));
    }

    /// <summary>
    /// prefix and postfix are names of static methods on Vessels; null means that side is not
    /// patched.
    /// </summary>
    private static void Patch(Harmony h, System.Type t, string m, string prefix = null, string postfix = null)
    {
        var orig = AccessTools.Method(t, m);
        if (orig == null)
        {
            Plugin.Log.LogWarning($"Vessels: {t.Name}.{m} not found");
            return;
        }

        h.Patch(orig,
            prefix: prefix != null ? new HarmonyMethod(typeof(Vessels), prefix) : null,
            postfix: postfix != null ? new HarmonyMethod(typeof(Vessels), postfix) : null);
    }

    // ---------------- the buying ----------------

    public static int BoughtHere(int location) => boughtAt == location ? bought : 0;

    public static void Sold(int location, Data.VesselSale sale)
    {
        // Buying at a different location restarts the count, e.g. a count of 128 at location 3 is
        // dropped before a sale at location 5 is applied to zero.
        if (boughtAt != location) bought = 0;
        boughtAt = location;
        bought = Data.Shops.After(bought, sale);
    }

    /// <summary>Undo a sale, restoring the earlier count.</summary>
    public static void Unsold(int location, int before)
    {
        // Setting boughtAt as well means BoughtHere(location) returns before, even if another
        // location was last recorded.
        boughtAt = location;
        bought = before;
    }

    /// <summary>
    /// Far from the homeport, the record of what was bought there is dropped.
    /// </summary>
    public static void Forget(Vector3 at)
    {
        // With nothing recorded, boughtFrigate is also left as it is.
        if (bought == 0) return;
        var arrival = Settlements.Get(boughtAt);
        // The test is square, not round, taking the larger of the x and z offsets. With Half 40
        // and Blend 20 the record survives within 120 m on both axes; at an x offset of 130 it is
        // dropped, as it is when the settlement lookup fails.
        if (arrival != null && Mathf.Max(Mathf.Abs(at.x - arrival.Site.CentreX),
                Mathf.Abs(at.z - arrival.Site.CentreZ)) < arrival.Site.Half + arrival.Site.Blend + 60f) return;
        bought = 0;
        boughtFrigate = ZDOID.None;
    }

    /// <summary>
    /// A bought ship is put afloat at a berth near the shop's dock, facing away from the settlement;
    /// until the water there is loaded she waits on the buyer's record.
    /// </summary>
    public static bool Deliver(Player buyer, Data.ShopInfo shop, bool frigate, out string why)
    {
        // why stays empty on success; the caller shows it only when false is returned.
        why = "";
        var arrival = Settlements.Get(shop.Location.Number);
        var world = Britannia.Active;
        if (arrival == null || world == null || ZNetScene.instance == null)
        {
            why = "There is no dock here.";
            return false;
        }

        var (dockX, dockZ) = Plugin.U5.Shops.Dock(shop);
        if (!Core.Docks.Berth(world, dockX, dockZ, shop.Location.X, shop.Location.Y,
                arrival.Site.CentreX, arrival.Site.CentreZ, arrival.Site.Half + arrival.Site.Blend,
                out float x, out float z))
        {
            why = "The dock is silted up: no water deep enough for a ship.";
            Plugin.Log.LogWarning($"Vessels: no berth near {shop.Location.Name}'s dock ({dockX},{dockZ})");
            return false;
        }

        // Atan2(dx, dz) gives a Unity yaw measured from +Z toward +X, so the bow points away from
        // the settlement centre. A berth due east of it (dx > 0, dz = 0) gives 90°, facing +X.
        var faced = Mathf.Atan2(x - arrival.Site.CentreX, z - arrival.Site.CentreZ) * Mathf.Rad2Deg;

        // The ship is queued before delivery is tried, so Deliver returns true even when the water
        // is not loaded yet and the ship stays queued for a later DeliverDue.
        var due = Due(buyer);
        due.Add(new DueVessel
        {
            Location = shop.Location.Number, Frigate = frigate,
            Skiffs = frigate ? Data.Shops.SkiffsAboard(Data.Shops.BoughtFrigate) : 0,
            X = x, Z = z, Yaw = faced
        });
        SetDue(buyer, due);
        Plugin.Log.LogInfo($"Vessels: {buyer.GetPlayerName()} bought a {(frigate ? "frigate" : "skiff")} at {shop.Location.Name}, for the dock ({dockX},{dockZ}) at ({x:0}, {z:0})");
        DeliverDue(buyer);
        return true;
    }

    /// <summary>Ships bought, awaiting a loaded berth (kept in the buyer's custom data).</summary>
    public class DueVessel
    {
        public int Location;
        public int Skiffs;
        public bool Frigate;
        public float X, Z, Yaw;
    }

    /// <summary>
    /// Entries are split on ';' and fields on '|' in the order Location, Frigate, Skiffs, X, Z,
    /// Yaw. Each call builds a new list, so changes must be written back with SetDue.
    /// </summary>
    public static List<DueVessel> Due(Player p)
    {
        var list = new List<DueVessel>();
        if (p == null || !p.m_customData.TryGetValue(DueKey, out var s)) return list;
        foreach (var part in s.Split(';'))
        {
            var f = part.Split('|');
            // Parts without exactly six fields are skipped, which also drops the single empty part
            // an empty string splits into.
            if (f.Length != 6) continue;
            list.Add(new DueVessel
            {
                Location = int.Parse(f[0], Inv), Frigate = f[1] == "1", Skiffs = int.Parse(f[2], Inv),
                X = float.Parse(f[3], Inv), Z = float.Parse(f[4], Inv), Yaw = float.Parse(f[5], Inv)
            });
        }
        return list;
    }

    /// <summary>
    /// An empty list removes the key rather than storing an empty string. Coordinates and yaw are
    /// rounded to one decimal place.
    /// </summary>
    private static void SetDue(Player p, List<DueVessel> due)
    {
        if (due.Count == 0) p.m_customData.Remove(DueKey);
        else p.m_customData[DueKey] = string.Join(";", due.Select(d =>
            string.Join("|", d.Location.ToString(Inv), d.Frigate ? "1" : "0", d.Skiffs.ToString(Inv),
                d.X.ToString("0.0", Inv), d.Z.ToString("0.0", Inv), d.Yaw.ToString("0.0", Inv))));
    }

    /// <summary>True when the sea around the berth is charted and its cells are loaded to it.</summary>
    public static bool WaterReady(Vector3 at)
    {
        // The berth and four points 16 m away must all be in loaded zones and report water. A
        // level below -1000 is taken as no water found.
        var zone = ZoneSystem.instance;
        if (zone == null) return false;
        // Sampling one metre under the water level keeps each probe point inside the water.
        at.y = zone.m_waterLevel - 1f;
        foreach (var (dx, dz) in new[] {(0f, 0f), (16f, 0f), (-16f, 0f), (0f, 16f), (0f, -16f)})
        {
            var p = at + new Vector3(dx, 0, dz);
            if (!zone.IsZoneLoaded(p) || Floating.GetLiquidLevel(p, 1f, LiquidType.Water) < -1000f) return false;
        }
        return true;
    }

    /// <summary>Set the buyer's sea-sold ships afloat beside their homeports where the sea is real.</summary>
    public static void DeliverDue(Player p)
    {
        // Every entry is either spawned or carried into kept, and kept replaces the stored queue,
        // so delivered ships leave the queue only after being spawned.
        var due = Due(p);
        if (due.Count == 0) return;
        var kept = new List<DueVessel>();
        foreach (var d in due)
        {
            var at = new Vector3(d.X, 0, d.Z);
            if (!WaterReady(at)) { kept.Add(d); continue; }
            var ship = Spawn(d.Frigate, at, d.Yaw, p.GetPlayerID(), p.GetPlayerName(), d.Skiffs);
            // A failed spawn (prefab not yet registered) keeps the entry for the next attempt.
            if (ship == null) { kept.Add(d); continue; }
            // The grant ship is the frigate bought for 128: only her owner's stock carries her ZDO.
            if (d.Frigate && boughtAt == d.Location && bought >= 128)
                boughtFrigate = ship.GetComponent<ZNetView>().GetZDO().m_uid;
            p.Message(MessageHud.MessageType.TopLeft, $"Thy {(d.Frigate ? "frigate" : "skiff")} lies at the dock.");
            Plugin.Log.LogInfo($"Vessels: {p.GetPlayerName()}'s {(d.Frigate ? "frigate" : "skiff")} put in the water at ({d.X:0}, {d.Z:0})");
        }
        SetDue(p, kept);
    }

    /// <summary>Put a Valheim vessel into the water, owned; frigates carry skiffs on their deck.</summary>
    public static GameObject Spawn(bool frigate, Vector3 at, float yaw, long owner = 0, string ownerName = null, int skiffs = 0)
    {
        // Returns null when the scene or prefab is unavailable; DeliverDue treats that as "try
        // again later".
        var prefab = ZNetScene.instance?.GetPrefab(frigate ? FrigatePrefab : SkiffPrefab);
        if (prefab == null) return null;

        // Placed 0.2 m below the water level; Britannia.SeaLevel is the fallback before ZoneSystem
        // exists.
        at.y = (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : Britannia.SeaLevel) - 0.2f;
        Floating.GetLiquidLevel(at, 1f, LiquidType.All);

        var go = Object.Instantiate(prefab, at, Quaternion.Euler(0, yaw, 0));
        var zdo = go.GetComponent<ZNetView>()?.GetZDO();
        // Without a ZDO the object is returned unowned and without skiffs.
        if (zdo == null) return go;

        zdo.Set(OwnerKey, owner);
        zdo.Set(OwnerNameKey, ownerName ?? "");
        if (frigate) zdo.Set(SkiffsKey, skiffs);

        // Instantiate runs Ship.Awake, whose postfix adds VesselState and runs its Refresh before
        // these keys are set. Calling Refresh again makes it read the final ZDO values.
        go.GetComponent<VesselState>()?.Refresh();
        return go;
    }

    /// <summary>
    /// A skiff bought later goes aboard the buyer's frigate: the one still due, else the one afloat.
    /// </summary>
    public static void AddSkiffAboard(Player buyer, int location)
    {
        // Only a sale at the location last recorded by Sold can add a skiff.
        if (boughtAt != location) return;
        var due = Due(buyer);
        // A frigate still queued for this location takes the skiff first, by raising its stored
        // count and rewriting the queue.
        var unborn = due.LastOrDefault(d => d.Frigate && d.Location == location);
        if (unborn != null)
        {
            unborn.Skiffs++;
            SetDue(buyer, due);
            return;
        }
        // Otherwise the skiff goes to the spawned frigate by RPC. If that ship is not in the
        // loaded scene, FindInstance finds nothing and the skiff is not added.
        if (boughtFrigate == ZDOID.None) return;
        var frigate = ZNetScene.instance?.FindInstance(boughtFrigate);
        frigate?.GetComponent<ZNetView>()?.InvokeRPC("u5_AddSkiff", 1);
    }

    private static ZDO Zdo(Component c) => c != null ? c.GetComponent<ZNetView>()?.GetZDO() : null;

    public static bool IsPirate(Ship ship) => Zdo(ship)?.GetBool(PirateKey) ?? false;
    public static int Skiffs(Ship ship) => Zdo(ship)?.GetInt(SkiffsKey) ?? 0;
    public static bool IsFrigate(Ship ship) => ship != null && Utils.GetPrefabName(ship.gameObject.name) == FrigatePrefab;

    private static void ShipAwake_Postfix(Ship __instance)
    {
        // The check keeps a ship from getting a second VesselState if Awake runs again.
        if (__instance.GetComponent<VesselState>() == null)
            __instance.gameObject.AddComponent<VesselState>();
    }

    /// <summary>With the HMS Cape's plans aboard, the ship's sails draw twofold.</summary>
    private static void GetSailForce_Postfix(Ship __instance, ref Vector3 __result)
    {
        // The factor is applied only on the client whose local player is aboard this boat and
        // carries the plans. The force is then multiplied by CapeSail, e.g. doubled.
        var player = Player.m_localPlayer;
        if (player != null && Britannia.Active != null && __instance.IsPlayerInBoat(player) && HasCapePlans(player))
            __result *= CapeSail;
    }

    /// <summary>The HMS Cape's sea charts carry the plans: her sails draw twice as well.</summary>
    public static bool HasCapePlans(Player p)
    {
        // Matching is by the name of an inventory item's drop prefab against the special item's
        // prefab name; no such item or no player gives false.
        var map = UltimaItems.Map?.Special("HMS Cape Plans")?.Prefab;
        if (map == null || p == null) return false;
        foreach (var it in p.GetInventory().GetAllItems())
            if (it.m_dropPrefab != null && it.m_dropPrefab.name == map) return true;
        return false;
    }

    private static void CustomFixedUpdate_Postfix(Ship __instance, float fixedDeltaTime)
    {
        // The pirate engine steers after the vanilla fixed update of the same ship.
        var p = __instance.GetComponent<PirateShip>();
        if (p != null) p.Sail(fixedDeltaTime);
    }

    private static bool Interact_Prefix(ShipControlls __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
    {
        // Held-down repeats, non-player users and controls without a ship go to vanilla
        // interaction unchanged.
        if (repeat || character is not Player player || __instance.m_ship == null) return true;
        if (IsPirate(__instance.m_ship))
        {
            player.Message(MessageHud.MessageType.Center, "The pirates hold the helm!");
            __result = false;
            // Returning false skips vanilla Interact, so nobody can take the helm of a pirate
            // ship.
            return false;
        }
        if (alt && Skiffs(__instance.m_ship) > 0)
        {
            // The RPC goes to the ship's VesselState, where only the ZDO owner acts; the message
            // is shown even if the owner finds no skiff left.
            __instance.m_ship.GetComponent<ZNetView>().InvokeRPC("u5_LowerSkiff", player.GetPlayerID(), player.GetPlayerName());
            player.Message(MessageHud.MessageType.Center, "A skiff is lowered.");
            __result = true;
            return false;
        }
        return true;
    }

    private static void GetHoverText_Postfix(ShipControlls __instance, ref string __result)
    {
        var ship = __instance.m_ship;
        var zdo = Zdo(ship);
        // Without a ZDO or an active Britannia world, the vanilla hover text is left as it is.
        if (zdo == null || Britannia.Active == null) return;

        if (zdo.GetBool(PirateKey))
        {
            // A pirate ship's text replaces the vanilla helm prompt entirely.
            __result = "Pirate ship";
            return;
        }

        var kind = IsFrigate(ship) ? "frigate" : "skiff";
        var owner = zdo.GetString(OwnerNameKey);
        if (owner.Length > 0) __result += $"\n({owner}'s {kind})";

        var skiffs = zdo.GetInt(SkiffsKey);
        if (skiffs > 0)
            __result += Localization.instance.Localize($"\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Lower a skiff ({skiffs} aboard)");

        if (HasCapePlans(Player.m_localPlayer))
            __result += "\n(The HMS Cape's plans: she flies before the wind)";
    }
}

/// <summary>Owner records, skiff lowering and the sinking of a frigate.</summary>
public class VesselState : MonoBehaviour
{
    private ZNetView nview;
    private Ship ship;

    private void Awake()
    {
        // Ship.Awake's postfix adds this component, so these lookups find the ship's own
        // components.
        nview = GetComponent<ZNetView>();
        ship = GetComponent<Ship>();
        if (nview == null || nview.GetZDO() == null) return;

        // RPCs and the destroy hook are registered only when the ZDO exists.
        nview.Register<long, string>("u5_LowerSkiff", RPC_LowerSkiff);
        nview.Register<int>("u5_AddSkiff", RPC_AddSkiff);

        var wnt = GetComponent<WearNTear>();
        if (wnt != null) wnt.m_onDestroyed += OnSunk;

        Refresh();
    }

    public void Refresh()
    {
        if (nview == null || nview.GetZDO() == null) return;

        // Adds or removes the PirateShip component so that it is present exactly when PirateKey is
        // true.
        var pirate = nview.GetZDO().GetBool(Vessels.PirateKey);
        var engine = GetComponent<PirateShip>();
        if (pirate && engine == null) gameObject.AddComponent<PirateShip>();
        if (!pirate && engine != null) Object.Destroy(engine);
    }

    private void RPC_AddSkiff(long sender, int n)
    {
        // Non-owners ignore the call, so the count is changed on one peer only.
        if (!nview.IsOwner()) return;
        nview.GetZDO().Set(Vessels.SkiffsKey, nview.GetZDO().GetInt(Vessels.SkiffsKey) + n);
    }

    private void RPC_LowerSkiff(long sender, long player, string name)
    {
        if (!nview.IsOwner()) return;
        var skiffs = nview.GetZDO().GetInt(Vessels.SkiffsKey);
        // With no skiffs left, the request is ignored and nothing is spawned.
        if (skiffs <= 0) return;

        nview.GetZDO().Set(Vessels.SkiffsKey, skiffs - 1);
        // The skiff spawns SkiffOffset metres to the frigate's right, on the same heading, owned
        // by the player who asked.
        var at = transform.position + transform.right * Vessels.SkiffOffset;
        Vessels.Spawn(false, at, transform.eulerAngles.y, player, name, 0);
        Plugin.Log.LogInfo($"Vessels: {name} lowered a skiff from a frigate ({skiffs - 1} left aboard)");
    }

    /// <summary>On the first sinking the crew takes to a skiff; a pirate frigate goes down for good.</summary>
    private void OnSunk()
    {
        // Only the ZDO owner reacts, so a sinking spawns one skiff rather than one per peer.
        if (nview == null || !nview.IsValid() || !nview.IsOwner() || ship == null) return;
        // Frigates with no skiffs aboard, and pirate ships, spawn nothing.
        if (nview.GetZDO().GetInt(Vessels.SkiffsKey) <= 0 || nview.GetZDO().GetBool(Vessels.PirateKey)) return;

        // The skiff goes to the frigate's recorded owner, at the wreck's position and heading.
        Vessels.Spawn(false, transform.position, transform.eulerAngles.y,
            nview.GetZDO().GetLong(Vessels.OwnerKey), nview.GetZDO().GetString(Vessels.OwnerNameKey), 0);
        MessageHud.instance?.MessageAll(MessageHud.MessageType.Center, "Ship sunk! Abandon ship!");
        Plugin.Log.LogInfo("Vessels: a frigate sank; its crew took to a skiff");
    }
}
