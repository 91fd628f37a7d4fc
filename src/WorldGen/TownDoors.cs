using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using static Bretaheim.WorldGen.UltimaItems;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// Town doors: locked ones open with a key or a skull key, and a false
    /// wall opens by hitting the wall itself. Portcullises never open by
    /// hand. Other doors are left to the game.
    /// </summary>
    public static class TownDoors
    {
        /// <summary>
        /// A shared nonzero group ties false wall pieces to the hidden door pieces they uncover.
        /// </summary>
        public const string SecretKey = "u5_secret";  // the false wall's group, 0 if none

        // The group of a hidden door piece, cleared once its false wall is
        // revealed; until then the HiddenDoor piece stays invisible.
        public const string HiddenKey = "u5_hidden";

        private const int SHiddenDoor = 0x8A48;

        private const int SNoKeys = 0x8A7C;

        private const int SLocked = 0x8BD6;

        public static void Install(Harmony harmony)
        {
            var interact = AccessTools.Method(typeof(Door), nameof(Door.Interact));
            var hover    = AccessTools.Method(typeof(Door), nameof(Door.GetHoverText));
            var damage   = AccessTools.Method(typeof(WearNTear), nameof(WearNTear.Damage));
            if (interact == null || hover == null || damage == null)
            {
                Plugin.Log.LogWarning("TownDoors: Door.Interact/GetHoverText or WearNTear.Damage not found");
                return;
            }
            harmony.Patch(interact,
                prefix: new HarmonyMethod(typeof(TownDoors), nameof(Interact_Prefix)));
            harmony.Patch(hover,
                postfix: new HarmonyMethod(typeof(TownDoors), nameof(Hover_Postfix)));
            // Runs first among prefixes so the reveal happens even if another prefix skips the
            // damage.
            harmony.Patch(damage, new HarmonyMethod(typeof(TownDoors), nameof(Damage_Prefix))
            {
                priority = Priority.First
            });
        }

        /// <summary>
        /// Only pieces of a built town carry a lock; an empty string means unlocked.
        /// </summary>
        private static string Lock(Door door) =>
            door.GetComponent<U5Fixed>() == null ? "" :
            door.GetComponent<ZNetView>()?.GetZDO()?.GetString("u5_lock", "") ?? "";

        /// <summary>
        /// A door counts as shut when its state is 0; with no ZDO it does not count as shut.
        /// </summary>
        private static bool Shut(Door door) =>
            door.GetComponent<ZNetView>()?.GetZDO()?.GetInt(ZDOVars.s_state, 0) == 0;

        private static string KeyPrefab => Map.Special("Key")?.Prefab;
        private static string SkullKeyPrefab => Map.Special("Skull Key")?.Prefab;

        // The first item of the given prefab in the player's inventory.
        private static ItemDrop.ItemData Carried(Player p, string prefab) =>
            prefab == null ? null
                : p.GetInventory().GetAllItems().FirstOrDefault(
                    i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);

        // Clears the door's lock for everyone, taking ownership first.
        private static void Unlock(Door door)
        {
            var nview = door.GetComponent<ZNetView>();
            // Ownership is taken before writing so the change to the ZDO is kept and sent to
            // others.
            nview.ClaimOwnership();
            nview.GetZDO().Set("u5_lock", "");
        }

        // A magic seal takes a skull key, which is used up. Any other lock
        // is jimmied with a key: on success the door is unlocked, on
        // failure the key breaks.
        public static bool TryUnlock(Door door, Player p, string kind)
        {
            Bretaheim.Data.DataOvl ovl = Plugin.U5.Ovl;
            if (kind == "magic")
            {
                ItemDrop.ItemData skull = Carried(p, SkullKeyPrefab);
                if (skull == null)
                {
                    p.Message(MessageHud.MessageType.Center, LockedText(kind));
                    return false;
                }
                // The skull key is used up only once it is known to be carried.
                p.GetInventory().RemoveItem(skull, 1);
                Unlock(door);
                p.Message(MessageHud.MessageType.Center,
                    ovl.CStr(Bretaheim.Data.ItemUse.SSkullKey).Trim() + "\n" + ovl.CStr(Bretaheim.Data.ItemUse.SUnlocked).Trim());
                Plugin.Log.LogInfo($"{p.GetPlayerName()} opens a sealed door with a skull key");
                return true;
            }

            ItemDrop.ItemData key = Carried(p, KeyPrefab);
            if (key == null)
            {
                p.Message(MessageHud.MessageType.Center, LockedText(kind));
                return false;
            }

            int dexterity = AvatarStats.Mine.Dexterity;
            // The roll is 0 to 29.
            int roll      = random.Next(Bretaheim.Data.ItemUse.JimmyRoll);
            if (Bretaheim.Data.ItemUse.JimmyOpens(dexterity, roll))
            {
                Unlock(door);
                p.Message(MessageHud.MessageType.Center, ovl.CStr(Bretaheim.Data.ItemUse.SUnlocked).Trim());
                Plugin.Log.LogInfo($"{p.GetPlayerName()} jimmies a lock (dexterity {dexterity}, roll {roll})");
                return true;
            }

            // A failed jimmy breaks the key.
            p.GetInventory().RemoveItem(key, 1);
            door.m_lockedEffects?.Create(door.transform.position, door.transform.rotation);
            p.Message(MessageHud.MessageType.Center, ovl.CStr(Bretaheim.Data.ItemUse.SKeyBroke).Trim());
            Plugin.Log.LogInfo($"{p.GetPlayerName()}'s key broke on a lock (dexterity {dexterity}, roll {roll})");
            return false;
        }

        public static string LockedText(string lockKind) =>
            lockKind == "magic"
                ? "Magically sealed."
                : Plugin.U5.Ovl.CStr(SLocked).Trim() + " " + Plugin.U5.Ovl.CStr(SNoKeys).Trim();

        private static bool Interact_Prefix(Door __instance, Humanoid character, bool hold, ref bool __result)
        {
            if (__instance.GetComponent<Portcullis>() != null)
            {
                // A portcullis never opens by hand.
                if (character is Player p && !hold)
                    p.Message(MessageHud.MessageType.Center, "The portcullis is down.");
                __result = false;
                return false;
            }
            // Holding the use key and non-player interactions go to the game unchanged.
            if (hold || character is not Player player) return true;

            string lockKind = Lock(__instance);
            // An open locked door can be closed and opened as usual.
            if (lockKind.Length == 0 || !Shut(__instance)) return true;

            // The local player tries to unlock it; once unlocked, the game
            // opens the door as usual.
            if (player == Player.m_localPlayer && TryUnlock(__instance, player, lockKind))
                return true;

            // Without a fitting key the game's locked effect plays.
            if (Carried(player, lockKind == "magic" ? SkullKeyPrefab : KeyPrefab) == null)
                __instance.m_lockedEffects?.Create(__instance.transform.position, __instance.transform.rotation);
            // The interaction counts as handled while the game's opening is skipped, leaving the
            // door shut.
            __result = true;
            return false;
        }

        private static void Hover_Postfix(Door __instance, ref string __result)
        {
            if (__instance.GetComponent<Portcullis>() != null) { __result = "Portcullis"; return; }

            // A shut locked door shows its kind of lock, and the action if
            // the player carries a fitting key.
            string lockKind = Lock(__instance);
            if (lockKind.Length == 0 || !Shut(__instance)) return;
            // Replaces the game's hover text only for a shut locked door.
            __result = Localization.instance.Localize(__instance.m_name)
                     + "\n(" + (lockKind == "magic" ? "magically sealed" : "locked") + ")";

            var p = Player.m_localPlayer;
            if (p != null && Carried(p, lockKind == "magic" ? SkullKeyPrefab : KeyPrefab) != null)
                __result += Localization.instance.Localize(
                    "\n[<color=yellow><b>$KEY_Use</b></color>] " + (lockKind == "magic" ? "Use Skull Key" : "Jimmy"));
        }

        // The local player hitting a false wall reveals its whole group.
        private static void Damage_Prefix(WearNTear __instance, HitData hit)
        {
            if (__instance.GetComponent<U5Fixed>() == null) return;
            int group = __instance.GetComponent<ZNetView>()?.GetZDO()?.GetInt(SecretKey, 0) ?? 0;
            // Only the local player's own hit reveals, so each reveal is done once, by the client
            // that made the hit.
            if (group == 0 || !(hit?.GetAttacker() is Player p) || p != Player.m_localPlayer) return;
            Reveal(__instance.transform.position, group);
            p.Message(MessageHud.MessageType.Center, Plugin.U5.Ovl.CStr(SHiddenDoor).Trim());
        }

        // Near a reveal, the false wall pieces of the group are destroyed
        // with their destroyed effect, and the hidden door pieces of the
        // group get their hidden marker cleared and are shown.
        public static int Reveal(Vector3 near, int group)
        {
            // Only town pieces within 4 units of the hit belong to the reveal, so equal group
            // numbers elsewhere are not touched.
            var falseWalls = new List<WearNTear>();
            var hidden          = new List<WearNTear>();
            foreach (var wnt in UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None))
            {
                if (wnt == null || wnt.GetComponent<U5Fixed>() == null
                    || Vector3.Distance(wnt.transform.position, near) > 4f) continue;
                var zdo = wnt.GetComponent<ZNetView>()?.GetZDO();
                if (zdo == null) continue;
                // A piece with the group as its secret value is wall; else, with it as its hidden
                // value, it is door.
                if (zdo.GetInt(SecretKey, 0) == group) falseWalls.Add(wnt);
                else if (zdo.GetInt(HiddenKey, 0) == group) hidden.Add(wnt);
            }
            foreach (var wnt in falseWalls)
            {
                var nview = wnt.GetComponent<ZNetView>();
                wnt.m_destroyedEffect?.Create(wnt.transform.position, wnt.transform.rotation);
                // Ownership comes before the destroy, so the removal is sent to all players.
                nview.ClaimOwnership();
                ZNetScene.instance.Destroy(wnt.gameObject);
            }
            foreach (var wnt in hidden)
            {
                var nview = wnt.GetComponent<ZNetView>();
                nview.ClaimOwnership();
                // Clearing the marker shows the door to other clients too, through their own
                // periodic checks.
                nview.GetZDO().Set(HiddenKey, 0);
                wnt.GetComponent<HiddenDoor>()?.Check();
            }
            Plugin.Log.LogInfo($"a hidden door: {falseWalls.Count} bricks taken away, {hidden.Count} door shown");
            // Returns the number of wall pieces removed, 0 if none were near.
            return falseWalls.Count;
        }

        private static readonly System.Random random = new System.Random();
    }

    /// <summary>
    /// A false wall's door piece, invisible and without colliders until its
    /// hidden ZDO key is cleared; then it shows itself and stops checking.
    /// </summary>
    public class HiddenDoor : MonoBehaviour
    {
        private ZNetView nview;
        private Renderer[] renderers;
        private Collider[] colliders;
        private float checkAt;

        private void Awake()
        {
            this.nview      = GetComponent<ZNetView>();
            this.renderers  = GetComponentsInChildren<Renderer>(true);
            this.colliders  = GetComponentsInChildren<Collider>(true);
            // Hidden from the first frame, until the ZDO says otherwise.
            Show(false);
        }

        private void Update()
        {
            if (Time.time < this.checkAt) return;
            // The ZDO is read at most twice a second.
            this.checkAt = Time.time + 0.5f;
            Check();
        }

        public void Check()
        {
            var zdo = this.nview != null ? this.nview.GetZDO() : null;
            // Without a ZDO the piece stays hidden.
            if (zdo == null || zdo.GetInt(TownDoors.HiddenKey, 0) != 0) return;
            Show(true);
            // Only this component is removed; the piece stays, shown.
            Destroy(this);
        }

        private void Show(bool on)
        {
            foreach (var r in this.renderers)
                if (r != null) r.enabled = on;
            foreach (var c in this.colliders)
                if (c != null) c.enabled = on;
        }
    }
}
