using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Bretaheim.Data;
using Bretaheim.WorldGen.Core;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// Karma: how the people of Britannia feel about you. It is kept per soul in
    /// Player.m_customData and changes with deeds: attacking townsfolk, opening a settlement's chests and
    /// harvesting crops that are not your own. The Ankh, worn, adjusts the value shown.
    /// </summary>
    public static class KarmaDeeds
    {
        // A change to another player's karma travels to that player's own client over this RPC.
        const string KarmaRpc = "U5_Karma";

        /// <summary>Settlement 13: nobody owns its fields.</summary>
        public const int OwnGarden = 13;

        /// <summary>
        /// The settlement only exists while Britannia is active; with it off, karma is left
        /// unchanged.
        /// </summary>
        private static bool Active => Britannia.Active != null;

        /// <summary>The local soul's Ankh-adjusted karma.</summary>
        public static int Mine => Player.m_localPlayer != null ? Of(Player.m_localPlayer) : Karma.Start;

        /// <summary>Anyone's, with what they wear.</summary>
        public static int Of(Player p)
        {
            if (p == null) return Karma.Start;
            // 50 is the value given to a missing player; the Ankh changes only what is shown,
            // never what is stored.
            return Karma.WithAnkh(Karma.Get(p.m_customData), WearsAnkh(p));
        }

        /// <summary>Does the player have the Ankh (item map slot 47) equipped?</summary>
        public static bool WearsAnkh(Player p)
        {
            // With no item map or no entry at slot 47 nobody counts as wearing it.
            string ankh = UltimaItems.Map?.Inventory(47)?.Prefab;
            return ankh != null && p.GetInventory().GetEquippedItems()
                .Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name == ankh);
        }

        /// <summary>
        /// Registers the karma RPC when a game starts, and watches harvesting.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            MethodInfo start = AccessTools.Method(typeof(Game), "Start");
            if (start != null)
                harmony.Patch(start, postfix: new HarmonyMethod(typeof(KarmaDeeds), nameof(GameStart_Postfix)));

            MethodInfo pickable = AccessTools.Method(typeof(Pickable), "Interact");
            if (pickable != null)
            {
                harmony.Patch(pickable, prefix: new HarmonyMethod(typeof(KarmaDeeds), nameof(PickableInteract_Prefix)));
            }
            else Plugin.Log.LogWarning("Karma: Pickable.Interact not found");
        }

        private static void GameStart_Postfix()
        {
            // Registered on Game.Start so each new session has the handler before any karma
            // arrives.
            ZRoutedRpc.instance?.Register<int, string>(KarmaRpc,
                (_, delta, why) => Apply(delta, why));
        }

        /// <summary>
        /// Changes a player's karma: the local player's directly, anyone else's through the RPC to the
        /// client that owns the character.
        /// </summary>
        public static void Change(Player player, int delta, string why)
        {
            // A change of zero does nothing, and no message or RPC is sent.
            if (player == null || delta == 0 || !Active) return;

            if (player == Player.m_localPlayer)
            {
                Apply(delta, why);
                return;
            }

            long owner = player.GetZDOID().UserID;
            // A character with no owning user (0) cannot be reached, and the change is dropped.
            if (owner != 0) ZRoutedRpc.instance?.InvokeRoutedRPC(owner, KarmaRpc, delta, why ?? "");
        }

        /// <summary>
        /// Always changes the local player's karma: the RPC reaches only the client that owns the
        /// character.
        /// </summary>
        private static void Apply(int delta, string why)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Active) return;

            int before = Karma.Get(player.m_customData);
            int now = Karma.Add(player.m_customData, delta);
            Plugin.Log.LogInfo($"Karma {before} -> {now} ({why})");

            // Only where it moved.
            if (now != before) player.Message(MessageHud.MessageType.TopLeft,
                $"{(delta > 0 ? "+" : "")}{now - before} karma{(string.IsNullOrEmpty(why) ? "" : $": {why}")}");
        }

        /// <summary>The settlement whose grounds this point stands on, or null.</summary>
        public static Settlements.Built SettlementAt(Vector3 p)
        {
            // The first matching settlement wins if grounds overlap.
            foreach (Settlements.Built build in Settlements.All)
                if (Mathf.Abs(p.x - build.Origin.x) <= build.Site.Half &&
                    Mathf.Abs(p.z - build.Origin.z) <= build.Site.Half) return build;
            return null;
        }

        /// <summary>Striking a townsperson: -5, once per person per day; striking one asleep is murder,
        /// another -5.</summary>
        public static void Struck(Player p, TownNpc npc)
        {
            if (p != Player.m_localPlayer || npc == null || npc.IsDead) return;

            int today = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            // A new day clears the set, so the same person may cost karma again tomorrow.
            if (today != struckDay) { struck.Clear(); struckDay = today; }
            // Add returns false for one already struck today; every NPC without a ZDO shares
            // ZDOID.None, so only the first counts.
            if (!struck.Add(npc.GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None)) return;

            Change(p, Karma.AttackTownsperson, $"thou hast attacked {npc.GetHoverName()}");
            // Asleep doubles the cost: -5 for the attack and -5 for murder, -10 in all.
            if (npc.IsAsleep)
            {
                p.Message(MessageHud.MessageType.Center, Plugin.U5.Ovl.CStr(10008).Trim());
                Change(p, Karma.Murder, "murder");
            }
        }

        /// <summary>Opening a chest on a settlement's grounds: -2.</summary>
        public static void ChestOpened(Player p, Vector3 at)
        {
            Settlements.Built home = SettlementAt(at);
            // Only settlements that Karma.IsSettlement accepts cost karma; other grounds are free.
            if (home == null || !Karma.IsSettlement(home.Location.Number)) return;

            Change(p, Karma.OpenTownChest, $"a chest of {home.Location.Name}");
        }

        /// <summary>
        /// Harvesting Barley on a settlement's fields, other than the garden's: -1 per field.
        /// </summary>
        static void PickableInteract_Prefix(Pickable __instance, Humanoid character, bool repeat)
        {
            // Holding the key repeats Interact; only the first press counts.
            if (!Active || repeat || character is not Player p || p != Player.m_localPlayer) return;

            // Only a crop still on the field counts.
            var fi = Traverse.Create(__instance);
            // Harvested crops are skipped, so an empty field never costs karma.
            if (fi.Field<bool>("m_picked").Value || fi.Field<bool>("m_pickedLocal").Value) return;
            if (__instance.m_itemPrefab == null || __instance.m_itemPrefab.name != "Barley") return;

            Settlements.Built home = SettlementAt(__instance.transform.position);
            // The garden (13) and land outside every settlement cost nothing.
            if (home == null || home.Location.Number == OwnGarden) return;

            Change(p, Karma.PickCrops, $"crops of {home.Location.Name}");
        }

        /// <summary>Townsfolk struck today.</summary>
        private static readonly HashSet<ZDOID> struck = new HashSet<ZDOID>();

        /// <summary>The day <see cref="struck"/> belongs to.</summary>
        private static int struckDay = -1;
    }
}
