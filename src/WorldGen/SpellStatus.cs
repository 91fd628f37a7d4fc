/*
 * Keeps the lasting results of spells. Player statuses are custom status effects registered at
 * start-up and found by a stable hash of their key. Invisibility is also written into the player's
 * ZDO as an expiry time. Creature states are expiry times in the creature's ZDO. Bewitch writes
 * them on the owning client, directly or through a routed RPC. The prefix on MonsterAI.UpdateAI
 * then reads them at every AI update to hold, remove, turn or scare the creature. Install adds the
 * patches, and the Game.Start postfix registers both RPCs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// Status the spells leave behind: status effects on players, and on
    /// creatures sleep, fear, stop, charm, confusion and summoning.
    ///
    /// A creature's states are kept in its ZDO, set by the owner of the
    /// creature.
    /// </summary>
    public static class SpellStatus
    {
        public enum Creature { Sleep, Fear, Stop, Charm, Confuse, Summoned }
        /// <summary>
        /// This array is indexed by (int)Creature, so its order must match the enum's. Each key
        /// holds the network time until which that state lasts.
        /// </summary>
        private static readonly string[] Keys = { "u5_sleep_until", "u5_fear_until", "u5_stop_until", "u5_charm_until", "u5_confuse_until", "u5_summon_until" };
        public const string Asleep = "U5_Asleep", Protection = "U5_Protection", Quickness = "U5_Quickness",
            Light = "U5_Light", NegateMagic = "U5_NegateMagic", Invisible = "U5_Invisible";
        public const string InvisibleKey = "u5_invisible_until";
        private const string TurnedKey = "u5_turned"; // owner only: what the creature was made
        private const string BewitchRpc = "U5_Bewitch"; // to the owner of a creature
        private const string FxRpc = "U5_SpellFx";      // to everyone near
        private static readonly System.Random random = new System.Random();

        /// <summary>
        /// Each row gives the status key, its shown name, the name of a game status effect whose
        /// icon is borrowed, and the tooltip.
        /// </summary>
        private static readonly (string key, string name, string icon, string tip)[] PlayerEffects =
        {
            (Asleep, "Asleep", "Resting", "Thou art asleep."),
            (Protection, "Protection", "Shelter", "In Sanct: +3 to thy defence."),
            (Quickness, "Quickness", "CorpseRun", "Rel Tym: thou movest quickly."),
            (Light, "Light", "Demister", "In Lor: a magical light."),
            (NegateMagic, "Negate magic", "Wet", "In An: no magic works."),
            (Invisible, "Invisible", "Cold", "Sanct Lor: the monsters see thee not."),
        };

        public static int Hash(string name) => name.GetStableHashCode();
        /// <summary>
        /// Uses network time when a ZNet exists and local time otherwise. Every expiry stored in a
        /// ZDO is measured on this clock.
        /// </summary>
        public static double Now => ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time;

        public static void Register()
        {
            foreach ((string key, string name, string icon, string tip) in PlayerEffects)
            {
                // Light gets the LightStatus subclass and the others are plain SE_Stats. Each is
                // named by its key, so that Hash(key) finds it in the ObjectDB.
                var effect = key == Light
                    ? (SE_Stats)ScriptableObject.CreateInstance<LightStatus>()
                    : ScriptableObject.CreateInstance<SE_Stats>();
                effect.name = key;
                effect.m_name = name;
                effect.m_tooltip = tip;
                if (key == Asleep) effect.m_speedModifier = -1f;
                if (key == Quickness) effect.m_speedModifier = 0.5f;
                Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(effect, false));
            }
            Jotunn.Managers.ItemManager.OnItemsRegistered += Icons;
        }

        /// <summary>Borrows the icons of the game's own status effects once
        /// the items are registered.</summary>
        private static void Icons()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;
            foreach ((string key, string name, string icon, string tip) in PlayerEffects)
            {
                // Skips a status that is missing, already has an icon, or whose source effect is
                // missing. A repeated event therefore changes nothing once the icons are set.
                if (!(db.GetStatusEffect(Hash(key)) is StatusEffect effect) || effect.m_icon != null || !(db.GetStatusEffect(Hash(icon)) is StatusEffect borrowed)) continue;
                effect.m_icon = borrowed.m_icon;
            }
        }

        public static void Install(Harmony harmony)
        {
            Patch(harmony, typeof(MonsterAI), "UpdateAI", nameof(UpdateAI_Prefix), null);
            Patch(harmony, typeof(BaseAI), "CanSeeTarget", null, nameof(Senses_Postfix), typeof(Character));
            Patch(harmony, typeof(BaseAI), "CanHearTarget", null, nameof(Senses_Postfix), typeof(Character));
            Patch(harmony, typeof(Game), nameof(Game.Start), null, nameof(GameStart_Postfix));
        }

        private static void GameStart_Postfix()
        {
            ZRoutedRpc.instance?.Register<ZDOID, int, float>(BewitchRpc, RPC_Bewitch);
            ZRoutedRpc.instance?.Register<string, Vector3, float>(FxRpc, (_, prefab, at, seconds) => LocalFx(prefab, at, seconds));
        }

        private static void Patch(Harmony h, Type t, string m, string prefix, string postfix, params Type[] args)
        {
            // With no argument types given, null makes AccessTools match the method by name alone.
            // A missing method only logs a warning and is left unpatched.
            MethodInfo original = AccessTools.Method(t, m, args.Length == 0 ? null : args);
            if (original == null) { Plugin.Log.LogWarning("Spell status: " + t.Name + "." + m + " not found"); return; }
            h.Patch(original,
                prefix == null ? null : new HarmonyMethod(typeof(SpellStatus), prefix),
                postfix == null ? null : new HarmonyMethod(typeof(SpellStatus), postfix));
        }

        /// <summary>Gives a player a status for the given seconds; invisibility
        /// is also kept in the ZDO so that other clients see it.</summary>
        public static void Give(Player p, string name, float seconds)
        {
            StatusEffect e = p.GetSEMan().AddStatusEffect(Hash(name), true);
            if (e != null) e.m_ttl = seconds;
            // The expiry goes into the ZDO as network time, so IsInvisible answers the same on
            // every client. Take writes 0, which ends it at once.
            if (name == Invisible) p.GetComponent<ZNetView>()?.GetZDO()?.Set(InvisibleKey, (float)(Now + seconds));
        }

        public static bool Has(Player p, string name) => p != null && p.GetSEMan().HaveStatusEffect(Hash(name));

        public static void Take(Player p, string name)
        {
            p.GetSEMan().RemoveStatusEffect(Hash(name), true);
            if (name == Invisible) p.GetComponent<ZNetView>()?.GetZDO()?.Set(InvisibleKey, 0f);
        }

        /// <summary>Whether a player is under the invisibility spell.</summary>
        public static bool IsInvisible(Character c) =>
            c is Player && (c.GetComponent<ZNetView>()?.GetZDO()?.GetFloat(InvisibleKey, 0f)) > Now;

        /// <summary>Puts a creature under a spell for the given seconds, on
        /// its owner's client.</summary>
        public static void Bewitch(Character c, Creature kind, float seconds)
        {
            // A character without a ZDO is ignored. Only the owner writes the state; any other
            // client sends the kind and seconds to the owner, who applies them in RPC_Bewitch.
            if (!(c?.GetComponent<ZNetView>()?.GetZDO() is ZDO zdo)) return;
            if (zdo.IsOwner()) Set(c, kind, seconds);
            else ZRoutedRpc.instance?.InvokeRoutedRPC(zdo.GetOwner(), BewitchRpc, zdo.m_uid, (int)kind, seconds);
        }

        private static void RPC_Bewitch(long sender, ZDOID id, int kind, float seconds)
        {
            GameObject go = ZNetScene.instance?.FindInstance(id);
            if (go != null && go.GetComponent<Character>() is Character c) Set(c, (Creature)kind, seconds);
        }

        private static void Set(Character c, Creature kind, float seconds)
        {
            ZDO zdo = c.GetComponent<ZNetView>().GetZDO();
            // For example, at network time 1000 an 80-second Sleep stores 1080, and the state
            // holds while that value exceeds Now. Charm and Summoned turn the creature at once,
            // and Sleep and Stop halt it now rather than at the next AI update.
            zdo.Set(Keys[(int)kind], (float)(Now + seconds));
            if (kind == Creature.Charm || kind == Creature.Summoned) TurnToPlayers(c, zdo);
            if (kind == Creature.Sleep || kind == Creature.Stop) c.GetBaseAI()?.StopMoving();
        }

        private static float Until(ZDO zdo, Creature kind) => zdo.GetFloat(Keys[(int)kind]);

        public static bool Under(Character c, Creature kind)
        {
            if (!(c?.GetComponent<ZNetView>()?.GetZDO() is ZDO zdo)) return false;
            // Returns false when there is no ZDO. An unset key reads as 0, which is never later
            // than Now.
            return Until(zdo, kind) > Now;
        }

        /// <summary>Monsters neither see nor hear an invisible player.</summary>
        private static void Senses_Postfix(Character target, ref bool __result)
        {
            if (__result && IsInvisible(target)) __result = false;
        }

        /// <summary>The creature sides with the players until it is turned
        /// back.</summary>
        private static void TurnToPlayers(Character c, ZDO zdo)
        {
            // The flag records the turn, so that UpdateAI_Prefix can tell when to turn the
            // creature back.
            zdo.Set(TurnedKey, true);
            c.SetTamed(true);
            c.m_group = "";
        }

        private static void TurnBack(Character c, ZDO zdo)
        {
            zdo.Set(TurnedKey, false);
            c.SetTamed(false);
            // Only creatures known to UltimaCreatures get the monsters' group back; the others
            // keep an empty group.
            if (UltimaCreatures.Of(c) != null) c.m_group = "u5_monsters";
        }

        /// <summary>The spells that hold a creature, on the owner of the ZDO.
        /// Sleep and Stop hold it still; a summoned creature vanishes when its
        /// time runs out; Charm, Summoned and Confuse turn it to the players'
        /// side; Fear makes it flee from the nearest player.</summary>
        private static bool UpdateAI_Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            Character c = __instance.GetComponent<Character>();
            ZDO zdo = c != null ? c.GetComponent<ZNetView>()?.GetZDO() : null;
            // Non-owners run the game's AI unchanged. Wherever this prefix returns false, UpdateAI
            // is skipped with __result set to true.
            if (zdo == null || !zdo.IsOwner()) return true;
            double now = Now;
            Character target = TargetOf(__instance);
            if (target != null && IsInvisible(target)) TargetOf(__instance) = null;
            if (Until(zdo, Creature.Sleep) > now || Until(zdo, Creature.Stop) > now)
            {
                __instance.StopMoving();
                __result = true;
                return false;
            }
            float vanishes = Until(zdo, Creature.Summoned);
            // A positive expiry in the past means a summoned creature's time is over, while 0
            // means it was never summoned. The key is cleared before the object is destroyed.
            if (vanishes > 0 && vanishes <= now)
            {
                Fx("fx_summon_skeleton_spawn", c.transform.position, 3f);
                zdo.Set(Keys[(int)Creature.Summoned], 0f);
                ZNetScene.instance.Destroy(c.gameObject);
                __result = true;
                return false;
            }
            // A running Charm or summoning turns the creature. Confusion is rolled only when
            // neither holds; otherwise its stored choice is dropped.
            bool turned = Until(zdo, Creature.Charm) > now || vanishes > now;
            float confusedUntil = Until(zdo, Creature.Confuse);
            if (!turned && confusedUntil > now)
            {
                // one choice for every eight seconds
                int moment = (int)(now / 8);
                // The choice is rolled once per eight-second moment: at time 100 the moment is 12
                // until time reaches 104. Next(1, 31) gives 1 to 30, so a creature with the
                // default skill of 30 is never turned, while skill 10 is turned on 20 of the 30
                // rolls.
                if (!confusion.TryGetValue(c, out var decided) || decided.Item1 != moment)
                    confusion[c] = decided = (moment, (UltimaCreatures.Of(c)?.Skill ?? 30) < random.Next(1, 31));
                turned = decided.Item2;
            }
            else confusion.Remove(c);
            // The ZDO flag holds the side the creature was last put on, so its tame state changes
            // only when the wanted side differs.
            bool friendly = zdo.GetBool(TurnedKey);
            if (turned && !friendly) TurnToPlayers(c, zdo);
            else if (!turned && friendly) TurnBack(c, zdo);
            else if (turned) c.m_group = "";  // stays out of the monsters' group
            // Fear calls the base AI's private Flee away from the nearest player. With no player
            // within 40 metres, or no Flee method found, the normal AI runs.
            if (Until(zdo, Creature.Fear) > now)
            {
                Player closest = Nearest(c.transform.position);
                if (closest != null && FleeMethod != null)
                {
                    FleeMethod.Invoke(__instance, new object[] { dt, closest.transform.position });
                    __result = true;
                    return false;
                }
            }
            return true;
        }

        /// The nearest player within 40 metres.
        private static Player Nearest(Vector3 at)
        {
            Player closest = null;
            // Starting at 40 means only players strictly closer than 40 metres can be chosen. The
            // result is null when there are none.
            float distance = 40f;
            foreach (Player p in Player.GetAllPlayers())
            {
                float d = Vector3.Distance(p.transform.position, at);
                if (d < distance) { distance = d; closest = p; }
            }
            return closest;
        }

        /// <summary>A short-lived effect shown on every client.</summary>
        public static void Fx(string prefab, Vector3 at, float seconds = 3f)
        {
            // Target 0 sends the RPC to every peer, this client included, and the registered
            // handler shows the effect with LocalFx. Without networking, the effect is shown only
            // on this client.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, FxRpc, prefab, at, seconds);
            else
                LocalFx(prefab, at, seconds);
        }

        /// The effect is shown on this client only, without its network parts.
        /// <b>Gives the instantiated effect</b> if it was there.
        public static GameObject LocalFx(string prefab, Vector3 at, float seconds)
        {
            // Returns null when Recolour.Draws is false or the prefab is unknown.
            if (!Recolour.Draws) return null;
            GameObject source = ZNetScene.instance?.GetPrefab(prefab);
            if (source == null) return null;
            // Instantiating under an inactive holder keeps the copy's Awake from running. Its
            // ZSyncTransform and ZNetView components are therefore removed before they act. The
            // copy is then unparented, activated, and destroyed after the given seconds.
            GameObject holder = new GameObject("u5_fx_holder");
            holder.SetActive(false);
            GameObject fx = UnityEngine.Object.Instantiate(source, at, Quaternion.identity, holder.transform);
            foreach (var sync in fx.GetComponentsInChildren<ZSyncTransform>(true)) UnityEngine.Object.DestroyImmediate(sync);
            foreach (var view in fx.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(view);
            fx.transform.SetParent(null, true);
            UnityEngine.Object.Destroy(holder);
            fx.SetActive(true);
            UnityEngine.Object.Destroy(fx, seconds);
            return fx;
        }

        /// <summary>
        /// Holds, for each confused creature, the moment of its last roll and whether that roll
        /// turned it. Entries are removed once confusion no longer applies.
        /// </summary>
        private static readonly Dictionary<Character, (int Moment, bool Toward)> confusion = new Dictionary<Character, (int, bool)>();
        /// <summary>
        /// Reads and writes the AI's private m_targetCreature field; UpdateAI_Prefix assigns
        /// through it to drop invisible targets.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetOf = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly MethodInfo FleeMethod = AccessTools.Method(typeof(BaseAI), "Flee");
    }
}
