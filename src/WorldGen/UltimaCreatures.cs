using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Bretaheim.Data;

namespace Bretaheim.WorldGen
{
    /// <summary>The Ultima beasts in the world.  No custom creature — a
    /// native monster serves as the body, and this lays the Ultima stat
    /// block over it (health, damage, poison, armour) and recolours it by
    /// the colour that dominates its sprite.  Which beast it is travels as
    /// a ZDO key written by whoever spawns it.</summary>
    public static class UltimaCreatures
    {
        public const string TypeKey = "u5_type";
        public const string WildKey = "u5_wild";
        public const string MonsterGroup = "u5_monsters";

        /// <summary>
        /// Keyed by the live Character; OnDestroy removes the entry, so the dictionary holds no
        /// destroyed creatures.
        /// </summary>
        private static readonly Dictionary<Character, CreatureStats> stats = new Dictionary<Character, CreatureStats>();
        private static readonly Dictionary<int, CreatureStats> byType = new Dictionary<int, CreatureStats>();
        private static readonly System.Random random = new System.Random();
        private static readonly Dictionary<int, Color?> shades = new Dictionary<int, Color?>();
        /// <summary>OnDeath carries the beast's type across to the ragdoll it
        /// leaves behind: the type of the beast dying in its own body, or -1.</summary>
        private static int dying = -1;

        public static CreatureStats Stats(int type)
        {
            // A type's block is built once and then reused, so later changes to the overlay data
            // are not seen.
            if (!byType.TryGetValue(type, out CreatureStats s))
                byType[type] = s = CreatureStats.Of(Plugin.U5.Ovl, type);
            return s;
        }

        /// <summary>The stat block is kept per instance, so a hit reads the
        /// very creature's block.</summary>
        public static void Register(Character c, int type)
        {
            if (c != null) stats[c] = Stats(type);
        }

        public static void Unregister(Character c)
        {
            if (c != null) stats.Remove(c);
        }

        public static CreatureStats Of(Character c) =>
            c != null && stats.TryGetValue(c, out CreatureStats s) ? s : null;

        private static Dictionary<int, (string, float)> bodies;

        public static (string Prefab, float Scale)? Body(int type)
        {
            if (bodies == null)
            {
                bodies = new Dictionary<int, (string, float)>();
                try
                {
                    // The file is read once, on the first call. If it fails, the map stays empty
                    // and is never read again, so every type has no body.
                    foreach (object entry in Json.Arr(Json.Obj(Json.Parse(File.ReadAllText(
                        Path.Combine(Plugin.PluginDirectory, "mappings", "monsters.json"))))["creatures"]))
                    {
                        Dictionary<string, object> c = Json.Obj(entry);
                        string body = Json.Str(c, "prefab");
                        // Entries with no prefab are skipped; the scale defaults to 1.
                        if (body != null) bodies[(int)Json.Num(c, "type", 0)] = (body, (float)Json.Num(c, "scale", 1));
                    }
                }
                catch (Exception e) { Plugin.Log.LogError("monsters.json: " + e.Message); }
            }
            return bodies.TryGetValue(type, out (string, float) b) ? b : ((string, float)?)null;
        }

        /// <summary>From a native body to the beast that stands on it; a
        /// Troll counts as the Ettin's.</summary>
        public static int TypeOfBody(string prefab)
        {
            // Called to make sure the body map is loaded before it is read.
            Body(0);
            // Walked in key order, so when types share a body the lowest type is returned.
            foreach (KeyValuePair<int, (string, float)> b in bodies.OrderBy(kv => kv.Key))
                if (b.Value.Item1 == prefab) return b.Key;
            // The Troll fallback applies only when no type uses Troll itself as its body.
            return prefab == "Troll" ? TypeOfBody("Ettin") : -1;
        }

        public static void Install(Harmony harmony)
        {
            Patch(harmony, typeof(Character), "Awake", null, nameof(Awake_Postfix));
            Patch(harmony, typeof(Character), "OnDestroy", nameof(OnDestroy_Prefix), null);
            Patch(harmony, typeof(Character), "SetupMaxHealth", nameof(SetupMaxHealth_Prefix), null);
            Patch(harmony, typeof(Character), "RPC_Damage", nameof(RPC_Damage_Prefix), null);
            Patch(harmony, typeof(SpawnSystem), "Spawn", nameof(Spawn_Prefix), null);
            Patch(harmony, typeof(RandEventSystem), "UpdateRandomEvent", nameof(UpdateRandomEvent_Prefix), null);
            /* The corpse wears the colour of what it was: which beast it was
             * is carried from OnDeath to the ragdoll's Setup and kept in the
             * ragdoll's ZDO. */
            Patch(harmony, typeof(Character), "OnDeath", nameof(OnDeath_Prefix), nameof(OnDeath_Postfix));
            Patch(harmony, typeof(Ragdoll), "Setup", null, nameof(RagdollSetup_Postfix));
            Patch(harmony, typeof(Ragdoll), "Awake", null, nameof(RagdollAwake_Postfix));
        }

        /// <summary>The colour a beast's sprite is most of, cached.  Null
        /// keeps the body's own skin.</summary>
        public static Color? Shade(int type)
        {
            if (shades.TryGetValue(type, out Color? c)) return c;
            // Types below 16, and beasts on the Ettin body, keep their own skin: null is cached
            // for them.
            if (type >= 16 && Body(type)?.Prefab != "Ettin" && Plugin.U5?.Tiles != null)
            {
                int? argb = CreatureColours.Dominant(Plugin.U5.Tiles, type);
                if (argb.HasValue)
                    c = new Color((argb.Value >> 16 & 0xFF) / 255f, (argb.Value >> 8 & 0xFF) / 255f, (argb.Value & 0xFF) / 255f);
            }
            // Null is cached too, so the sprite is not scanned again.
            return shades[type] = c;
        }

        private static void Reshade(GameObject body, int type)
        {
            if (!Recolour.Draws || type < 0) return;
            Color? c = Shade(type);
            if (c != null) Recolour.Model(body, c.Value);
        }

        /// <summary>
        /// The ZDO holds type+1, so a stored 0 (no key) reads as -1 here.
        /// </summary>
        private static int TypeOf(Component c) => c.GetComponent<ZNetView>()?.GetZDO()?.GetInt(TypeKey, 0) - 1 ?? -1;

        /// <summary>
        /// A beast whose body is some other prefab passes -1, and then its ragdoll is not
        /// recoloured.
        /// </summary>
        private static void OnDeath_Prefix(Character __instance) => dying = !(__instance is Player)
            && InOwnBody(__instance, TypeOf(__instance)) ? TypeOf(__instance) : -1;

        /// <summary>Whether the character stands on the beast's own body
        /// prefab (true where the beast has none).</summary>
        private static bool InOwnBody(Character c, int type)
        {
            (string Prefab, float Scale)? b = type < 0 ? null : Body(type);
            return b == null || Utils.GetPrefabName(c.gameObject.name) == b.Value.Prefab;
        }
        private static void OnDeath_Postfix() => dying = -1;

        private static void RagdollSetup_Postfix(Ragdoll __instance)
        {
            if (dying < 0) return;
            // Kept as type+1 in the ragdoll's ZDO, so a peer that loads the ragdoll later can
            // shade it in Awake.
            __instance.GetComponent<ZNetView>()?.GetZDO()?.Set(ShadeKey, dying + 1);
            Reshade(__instance.gameObject, dying);
        }

        private static void RagdollAwake_Postfix(Ragdoll __instance) =>
            Reshade(__instance.gameObject,
                __instance.GetComponent<ZNetView>()?.GetZDO()?.GetInt(ShadeKey, 0) - 1 ?? -1);

        private const string ShadeKey = "u5_shade";
        private static void Patch(Harmony h, Type t, string m, string prefix = null, string postfix = null)
        {
            var target = AccessTools.Method(t, m);
            if (target == null)
                { Plugin.Log.LogWarning("Ultima creatures: " + t.Name + "." + m + " not found"); return; }
            h.Patch(target, prefix: prefix == null ? null : new HarmonyMethod(typeof(UltimaCreatures), prefix),
                postfix: postfix == null ? null : new HarmonyMethod(typeof(UltimaCreatures), postfix));
        }

        /// <summary>Lays the beast over the body: a native body in Britannia
        /// without a type takes the beast it stands for.</summary>
        private static void Awake_Postfix(Character __instance)
        {
            ZDO zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return;
            int type = zdo.GetInt(TypeKey, 0) - 1;
            if (type < 0)
            {
                if (Britannia.Active == null || __instance is Player || __instance.GetComponent<TownNpc>() != null) return;
                type = TypeOfBody(Utils.GetPrefabName(__instance.gameObject.name));
                if (type < 0) return;
                // Only the owner writes the type and health, and other peers read the type from
                // the ZDO.
                if (zdo.IsOwner())
                {
                    zdo.Set(TypeKey, type + 1);
                    // Written before Register, so the owner's health matches the block from the
                    // start.
                    SetHitPoints(__instance, Stats(type));
                }
            }
            Register(__instance, type);
            __instance.m_group = MonsterGroup;
            string name = Plugin.U5?.Ovl.CreatureName(type);
            if (!string.IsNullOrEmpty(name)) __instance.m_name = name;
            MonsterAI ai = __instance.GetComponent<MonsterAI>();
            if (ai != null)
            {
                // A beast flees when it is down to a quarter of its health.
                ai.m_fleeIfLowHealth = 0.25f;
                ai.m_enableHuntPlayer = true;
                ai.m_attackPlayerObjects = false;
            }
            // Scale and colour are set only on the beast's own body prefab, so a borrowed body
            // keeps its native look.
            if (InOwnBody(__instance, type))
            {
                (string Prefab, float Scale)? body = Body(type);
                if (body.HasValue) __instance.transform.localScale = Vector3.one * body.Value.Scale;
                Reshade(__instance.gameObject, type);
            }
            if (zdo.GetBool(WildKey, false) && __instance.GetComponent<WildEncounter>() == null)
                __instance.gameObject.AddComponent<WildEncounter>();
        }

        private static void OnDestroy_Prefix(Character __instance) => Unregister(__instance);

        /// <summary>A character with a type in its ZDO takes its health from
        /// its stat block instead of the native setup.</summary>
        private static bool SetupMaxHealth_Prefix(Character __instance)
        {
            int t = (__instance.GetComponent<ZNetView>()?.GetZDO()?.GetInt(TypeKey, 0) ?? 0) - 1;
            if (t < 0) return true;
            SetHitPoints(__instance, Stats(t));
            // Returning false skips the native setup, so level scaling never touches this health.
            return false;
        }

        public static Character Spawn(int type, Vector3 at, bool wild = false, string bodyPrefab = null)
        {
            (string Prefab, float Scale)? body = Body(type);
            GameObject prefab = bodyPrefab != null ? ZNetScene.instance.GetPrefab(bodyPrefab)
                : body.HasValue ? ZNetScene.instance.GetPrefab(body.Value.Prefab) : null;
            if (prefab == null) return null;
            // Instantiating on the local peer makes it the ZDO owner, which is why the ZDO can be
            // written straight away.
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, random.Next(360), 0f));
            ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO();
            var c = go.GetComponent<Character>();
            /* The type is written before the stat block is laid over the body. */
            if (zdo == null || c == null) { UnityEngine.Object.Destroy(go); return null; }
            zdo.Set(TypeKey, type + 1);
            if (wild) zdo.Set(WildKey, true);
            // Run again by hand because the Awake that ran during Instantiate found no type yet.
            Awake_Postfix(c);
            // Level 1 is set before the hit points, so a level change cannot lift health above the
            // stat block.
            c.SetLevel(1);
            SetHitPoints(c, Stats(type));
            return c;
        }

        /// <summary>Health is ten times the Ultima hit points; left alone
        /// when it is already so.</summary>
        public static void SetHitPoints(Character c, CreatureStats s)
        {
            // For example, 30 Ultima hit points give 300 health.
            float hp = s.HitPoints * 10f;
            // Returning here keeps the current health when the maximum already matches, so a
            // wounded beast is not healed.
            if (c.GetMaxHealth() == hp) return;
            c.SetMaxHealth(hp);
            c.SetHealth(hp);
        }

        /// <summary>A hit between an Ultima creature and the avatar is worked
        /// out by Ultima's own numbers: attack against armour, plus venom
        /// from a poisonous striker.  Turret and elemental magic hits keep
        /// the engine's.</summary>
        private static void RPC_Damage_Prefix(Character __instance, HitData hit)
        {
            CreatureStats target = Of(__instance);
            Character attacker = hit.GetAttacker();
            CreatureStats striker = Of(attacker);
            Player targetPlayer = __instance as Player;
            Player attackerPlayer = attacker as Player;
            // A player counts only while Britannia is active, and both sides must be a beast or
            // such a player.
            bool struck = target != null || targetPlayer != null && Britannia.Active != null;
            bool striking = striker != null || attackerPlayer != null && Britannia.Active != null;
            if (!struck || !striking) return;
            if (hit.m_hitType == HitData.HitType.Turret || hit.m_skill == Skills.SkillType.ElementalMagic) return;
            // The incoming poison is read before the damage is cleared, because a poisonous
            // striker keeps whichever is higher, this or 10.
            float poison = hit.m_damage.m_poison;
            int attack = striker != null ? striker.Damage : AvatarStats.WeaponAttack(attackerPlayer);
            int defence = target != null ? target.Armour : AvatarStats.Defence(targetPlayer);
            float damage = Bretaheim.Data.Ultima.Damage(attack, defence, target?.Undead ?? false, false, random) * 10f;
            // Every native damage type is cleared, so only the Ultima number is dealt, as
            // blunt-free plain damage.
            hit.m_damage = default(HitData.DamageTypes);
            hit.m_damage.m_damage = damage;
            if (striker != null && striker.Poisonous && damage > 0f)
                hit.m_damage.m_poison = Mathf.Max(poison, 10f);
        }

        /// <summary>In Britannia the native spawner brings animals only.</summary>
        private static bool Spawn_Prefix(SpawnSystem.SpawnData critter)
        {
            if (Britannia.Active == null || critter?.m_prefab == null) return true;
            Character c = critter.m_prefab.GetComponent<Character>();
            // Prefabs with no Character are still let through.
            return c == null || c.m_faction == Character.Faction.AnimalsVeg;
        }

        /// <summary>No native raids in Britannia.</summary>
        private static bool UpdateRandomEvent_Prefix() => Britannia.Active == null;
    }
}
