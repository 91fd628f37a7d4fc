/*
 * Places spell fields in the world and runs them. Lay creates a holder object with this component,
 * which strikes at once and then again each time eight seconds have passed in Update. Every live
 * field sits in a shared static list, filled in Awake and emptied in OnDestroy, so that Dispel can
 * find the fields within a range of a point. A field ends through Gone when its caster is null, on
 * a one-in-sixteen roll at each turn, or when it is dispelled.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Bretaheim.Data;
using Avatar = Bretaheim.Data.Avatar;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// A field laid by a spell: every eight seconds it strikes the creatures
    /// standing in it, until it fades, its caster is gone or it is dispelled.
    /// </summary>
    public class SpellField : MonoBehaviour
    {
        /// <summary>
        /// Unity runs Awake during AddComponent, so a field is already listed before Lay calls its
        /// first Turn.
        /// </summary>
        private static readonly List<SpellField> all = new List<SpellField>();
        private static readonly System.Random random = new System.Random();

        private int spell;
        private Player caster;
        private float next;

        public static void Lay(Player me, int spell, Vector3 at)
        {
            GameObject holder = new GameObject("u5_field");
            holder.transform.position = at;
            SpellField field = holder.AddComponent<SpellField>();
            field.spell = spell;
            field.caster = me;
            field.Turn();
        }

        public static bool Dispel(Vector3 at, float range)
        {
            // This takes a snapshot of the matching fields, so removals caused by destroying them
            // cannot change the collection being walked. Destroyed entries compare equal to null
            // and are skipped.
            List<SpellField> near = all.Where(f => f != null && Vector3.Distance(f.transform.position, at) <= range).ToList();
            foreach (SpellField field in near) field.Gone();
            return near.Count > 0;
        }

        private void Awake() => all.Add(this);

        private void OnDestroy() => all.Remove(this);

        private void Update()
        {
            if (Time.time < next) return;
            // Next(256) gives a value from 0 to 255, so 16 of the 256 values (one turn in sixteen)
            // end the field instead of striking again.
            if (caster == null || random.Next(256) < 16) { Gone(); return; }
            Turn();
        }

        private void Gone()
        {
            SpellStatus.Fx("vfx_Smoked", transform.position, 2f);
            Destroy(gameObject);
        }

        /// <summary>Fire, poison and sleep fields; anything else looks like a
        /// barrier.</summary>
        private string Sight
        {
            get
            {
                switch (spell)
                {
                    case 14: return "fx_DvergerMage_Fire_hit";
                    case 15: return "vfx_BombBlob_explode_poison";
                    case 16: return "vfx_Wet";
                    default: return "DvergerStaffBlocker_blockCircle";
                }
            }
        }

        private void Turn()
        {
            // The next strike time is set first. The effect lasts 8.5 seconds, so it is still
            // showing when the next turn begins.
            next = Time.time + 8f;
            SpellStatus.Fx(Sight, transform.position, 8.5f);
            int attack = Plugin.U5.Ovl.ItemAttack(Magic.MissileWeapon(spell));
            foreach (Character c in SpellEffects.Creatures(transform.position, 2.5f).ToList())
            {
                if (spell == 20)
                {
                    SpellStatus.Bewitch(c, SpellStatus.Creature.Stop, 8f);
                }
                else if (spell == 16)
                {
                    CreatureStats stats = UltimaCreatures.Of(c);
                    if (!Magic.Immune(stats != null ? stats.Type : -1)
                        && !Magic.Evades(Avatar.Load(caster.m_customData).Intelligence, stats != null ? stats.Skill : 0, random.Next(1, 31)))
                        SpellStatus.Bewitch(c, SpellStatus.Creature.Sleep, 80f);
                }
                else
                {
                    // Max keeps the roll's bound at 1 or more when the attack value is zero or
                    // negative. For spell 15, 10 points of poison damage are then added to the
                    // same hit.
                    HitData hit = SpellEffects.SpellHit(caster, c, Ultima.WeaponRoll(System.Math.Max(1, attack), random), true);
                    if (spell == 15) hit.m_damage.m_poison = 10f;
                    c.Damage(hit);
                }
            }
        }
    }
}
