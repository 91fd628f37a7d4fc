using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// Makes a townsperson's creature body something to hover over and talk to. The spawn
    /// writes the town and slot into the body's zdo. Every peer attaches this component
    /// when that body wakes. The component names the body, makes it friendly to players
    /// and stills its AI.
    /// </summary>
    public class CreatureTalker : MonoBehaviour, Hoverable, Interactable, ITalker
    {
        public const string TalkerKey = "u5_talker";

        private ZNetView nview;
        private Character body;
        private Data.Location home;
        private Data.SettlementNpc npc;
        private string label = "";

        // Bodies spawned elsewhere get the component as soon as their Character wakes with a zdo marked as a talker.
        public static void Install(Harmony harmony)
        {
            var awake = AccessTools.Method(typeof(Character), "Awake");
            if (awake != null) harmony.Patch(awake, postfix: new HarmonyMethod(typeof(CreatureTalker), nameof(Awake_Postfix)));
        }

        private static void Awake_Postfix(Character __instance)
        {
            ZDO z = __instance.GetComponent<ZNetView>()?.GetZDO();
            if (z == null || !z.GetBool(TalkerKey, false)) return;
            // Spawn and this postfix can both reach the same body, and a second component would
            // name and still it twice.
            if (__instance.GetComponent<CreatureTalker>() != null) return;
            __instance.gameObject.AddComponent<CreatureTalker>();
        }

        /// <summary>Serverside, from the settlement system.</summary>
        public static GameObject Spawn(Settlements.Built b, Data.SettlementNpc npc, Vector3 at, float yaw)
        {
            var ch = UltimaCreatures.Spawn(npc.CreatureType, at);
            if (ch == null)
            {
                // Nothing else is set up when no body exists for the creature type, so the
                // settlement must cope with a null result.
                Plugin.Log.LogWarning($"{b.Location.Name}: no body for {Plugin.U5.Ovl.CreatureName(npc.CreatureType)} (slot {npc.Slot})");
                return null;
            }
            var go = ch.gameObject;
            // Face the given heading.
            go.transform.rotation = Quaternion.Euler(0, yaw, 0);
            // The zdo carries the town and slot so that every peer can rebuild the talker on wake,
            // not only the server that spawned it.
            ZDO z = go.GetComponent<ZNetView>().GetZDO();
            z.Set("u5_npc_loc", b.Location.Number);
            z.Set("u5_npc_slot", npc.Slot);
            z.Set(TalkerKey, true);
            // The Awake postfix may already have added the component while the talker key was set,
            // so it is added here only if still missing.
            if (go.GetComponent<CreatureTalker>() == null) go.AddComponent<CreatureTalker>();
            return go;
        }

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            body = GetComponent<Character>();
            ZDO z = nview != null ? nview.GetZDO() : null;
            // Without a zdo the body keeps its own name, faction and AI, and Location and Slot
            // read as 0.
            if (z == null) return;
            home = Plugin.U5.Location(z.GetInt("u5_npc_loc", 0));
            int slot = z.GetInt("u5_npc_slot", 0);
            // Slot 0 is the default for an unmarked zdo, so only positive slots name a resident.
            if (home == null || slot <= 0) return;
            npc = Plugin.U5.NpcsOf(home)[slot];
            label = Core.Townsfolk.Label(Plugin.U5, home, npc);
            body.m_name = label;
            // On the players' side.
            body.m_faction = Character.Faction.Players;
            // He stands where he was put.
            foreach (var ai in GetComponents<BaseAI>()) ai.enabled = false;
            if (body.IsFlying()) body.Land();
        }

        /// <summary>0 when the body has no known town.</summary>
        public int Location => home?.Number ?? 0;
        public int Slot => npc?.Slot ?? 0;
        public Data.TlkScript Script => npc == null ? null : Plugin.U5.ScriptOf(home, npc);

        public string GetHoverName() => label;
        public float GetHoverOffset() => 0;
        public string GetHoverText() => Localization.instance.Localize(label + "\n[<color=yellow><b>$KEY_Use</b></color>] Talk");

        public void EndTalk()
        {
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's own press opens the panel, and holding the key does nothing,
            // so the panel never reopens on a held key.
            if (hold || user != Player.m_localPlayer) return false;
            if (npc == null || body.IsDead()) return false;   // nobody here to address
            // A resident without a script still takes the interaction, so the press is consumed
            // with a short reply.
            if (Script == null)
            {
                user.Message(MessageHud.MessageType.Center, "No response.");
                return true;
            }
            TalkPanel.Open(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
