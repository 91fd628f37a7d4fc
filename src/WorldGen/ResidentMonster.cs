/*
 * Marks creatures spawned for a settlement as residents through keys on their ZDO and attaches
 * this component to them. The component is attached at Spawn, and again by the Character.Awake
 * postfix whenever a tagged creature is loaded later. The IsEnemy postfix stops residents and
 * townsfolk from treating each other as enemies. The component's own Awake reads the stored AI
 * kind and either switches the creature's AI off or shortens its ranges.
 */
using System;
using UnityEngine;
using HarmonyLib;
using Jotunn.Managers;
using Bretaheim.Data;

namespace Bretaheim.WorldGen
{
    /// <summary>A creature stationed at its settlement: tagged on its ZDO, never an enemy of the townsfolk, and by its AI kind either
    ///  held in place with its AI switched off or kept to a short range.</summary>
    public class ResidentMonster : MonoBehaviour
    {
        /// <summary>
        /// Holds the settlement's location number; Awake_Postfix treats 0 as not a resident.
        /// </summary>
        public const string ResidentKey = "u5_resident";
        public const string AiKey = "u5_resident_ai";

        /// sight and hearing kept short
        private const float Near = 6f;

        public static void Install(Harmony harmony)
        {
            var awake = AccessTools.Method(typeof(Character), "Awake");
            if (awake != null)
            {
                harmony.Patch(awake, postfix: new HarmonyMethod(typeof(ResidentMonster), nameof(Awake_Postfix)));
            }
            var enemy = AccessTools.Method(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) });
            if (enemy != null)
            {
                harmony.Patch(enemy, postfix: new HarmonyMethod(typeof(ResidentMonster), nameof(IsEnemy_Postfix)));
            }
        }

        private static void Awake_Postfix(Character __instance)
        {
            // Reattaches the component when a tagged creature is loaded again, and skips any
            // creature that already has it.
            ZDO zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null || zdo.GetInt(ResidentKey, 0) == 0 || __instance.GetComponent<ResidentMonster>() != null)
            {
                return;
            }
            __instance.gameObject.AddComponent<ResidentMonster>();
        }

        /// Residents and townsfolk are never enemies, either way round.
        private static void IsEnemy_Postfix(Character a, Character b, ref bool __result)
        {
            // Only a true result can be changed to false, so hostility is never created here.
            if (!__result || a == null || b == null)
            {
                return;
            }
            if ((Is(a) && TownsfolkPatches.NpcOf(b) != null) || (Is(b) && TownsfolkPatches.NpcOf(a) != null))
            {
                __result = false;
            }
        }

        public static bool Is(Character c) => c != null && c.GetComponent<ResidentMonster>() != null;

        /// Spawns the creature at its place, tagged with its settlement, its slot and its AI.
        public static GameObject Spawn(Settlements.Built b, SettlementNpc npc, int ai, Vector3 at)
        {
            Character character = UltimaCreatures.Spawn(npc.CreatureType, at, false, null);
            if (character == null)
            {
                Plugin.Log.LogWarning(String.Format("{0}: no body for {1} (slot {2})", b.Location.Name, Plugin.U5.Ovl.CreatureName(npc.CreatureType), npc.Slot));
                return null;
            }
            // The keys are set before the component is added below, so that its Awake finds the AI
            // kind already stored.
            ZDO zdo = character.GetComponent<ZNetView>().GetZDO();
            zdo.Set("u5_npc_loc", b.Location.Number);
            zdo.Set("u5_npc_slot", npc.Slot);
            zdo.Set(ResidentKey, b.Location.Number);
            zdo.Set(AiKey, ai);
            // Guards against adding a second component.
            if (character.GetComponent<ResidentMonster>() == null)
            {
                character.gameObject.AddComponent<ResidentMonster>();
            }
            return character.gameObject;
        }

        private void Awake()
        {
            ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null)
            {
                return;
            }
            // A value that matches no case leaves the creature's AI as it is.
            int ai = zdo.GetInt(AiKey, 0);
            MonsterAI monster = GetComponent<MonsterAI>();
            switch (ai)
            {
                case (int)ResidentAi.Still:
                case (int)ResidentAi.Patrol:
                case (int)ResidentAi.Awake:
                case (int)ResidentAi.Station:
                    // held in place: the AI is switched off
                    foreach (BaseAI b in GetComponents<BaseAI>())
                    {
                        b.enabled = false;
                    }
                    // a flying creature is landed
                    Character self = GetComponent<Character>();
                    if (self != null && self.IsFlying())
                    {
                        self.Land();
                    }
                    break;
                case (int)ResidentAi.Inhabitant:
                case (int)ResidentAi.Penned:
                    // kept to a short range
                    if (monster != null)
                    {
                        monster.m_viewRange = Near;
                        monster.m_hearRange = Near;
                        monster.m_alertRange = Near;
                        // They wander at most 2 units and notice others only within 6.
                        monster.m_randomMoveRange = 2f;
                    }
                    break;
            }
        }
    }
}
