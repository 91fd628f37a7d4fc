/*
 * Holds spell data and spell rule arithmetic. Read builds 48 Spell records from overlay tables,
 * and each Spell derives its circle, mana cost and reagent list through the static helpers here.
 * Reagent sets are one-byte masks that ReagentsOf, MaskOf, MostToMix and Mixes convert and
 * compare, while Check screens a cast in a fixed order. The remaining methods are separate
 * formulas for rolls, durations and lookups keyed by spell index.
 */
using System;
using System.Collections.Generic;

namespace Bretaheim.Data
{
    public class Spell
    {
        public int Index;
        public string Words;
        public byte Recipe;
        public SpellPlace Places;
        /// <summary>
        /// Circle is index / 6 + 1, so index 13 is circle 3, and the mana cost equals the circle.
        /// </summary>
        public int Circle => Magic.CircleOf(Index);
        public int ManaCost => Circle;
        public List<int> Reagents => Magic.ReagentsOf(Recipe);
    }

    public static class Magic
    {
        public const int Count = 48, Reagents = 8, Potions = 8, Scrolls = 8;
        public const int PlacesTable = 0x1C90, RecipeTable = 0x1CC0;
        public const float TurnSeconds = 8;
        public const int ProtectionDefence = 3;
        public const int Shadowlord = 47;
        public const int InLor = 0, GravPor = 1, AnZu = 2, AnNox = 3, Mani = 4, AnYlem = 5, AnSanct = 6,
            AnXenCorp = 7, RelHur = 8, InWis = 9, KalXen = 10, InXenMani = 11, VasLor = 12, VasFlam = 13,
            InFlamGrav = 14, InNoxGrav = 15, InZuGrav = 16, InPor = 17, AnGrav = 18, InSanct = 19,
            InSanctGrav = 20, UusPor = 21, DesPor = 22, WisQuas = 23, InBetXen = 24, AnExPor = 25,
            InExPor = 26, VasMani = 27, InZu = 28, RelTym = 29, InVasPorYlem = 30, QuasAnWis = 31,
            InAn = 32, WisAnYlem = 33, AnXenEx = 34, RelXenBet = 35, SanctLor = 36, XenCorp = 37,
            InQuasXen = 38, InQuasWis = 39, InNoxHur = 40, InQuasCorp = 41, InManiCorp = 42, KalXenCorp = 43,
            InVasGravCorp = 44, InFlamHur = 45, VasRelPor = 46, AnTym = 47;
        public const int Blue = 0, Yellow = 1, Red = 2, Green = 3, Orange = 4, Purple = 5, Black = 6, White = 7;
        public const int BlackthornsPalace = 18, Stonegate = 29, Doom = 40;
        public const double RestHours = 6;
        public const int Daemon = 38, InsectSwarm = 31, GiantRat = 20;

        public static bool Immune(int type) =>
            type == Shadowlord || type == InFlamGrav || type == InNoxGrav;

        public static int CircleOf(int spell) => spell / 6 + 1;

        /// <summary>
        /// Each spell gets its words by index and one byte each from the recipe and place tables.
        /// </summary>
        public static Spell[] Read(DataOvl ovl)
        {
            var spells = new Spell[Count];
            for (int i = 0; i < Count; i++)
                spells[i] = new Spell
                {
                    Index = i,
                    Words = ovl.SpellWords(i),
                    Recipe = ovl.U8(RecipeTable + i),
                    Places = (SpellPlace)ovl.U8(PlacesTable + i),
                };
            return spells;
        }

        /// <summary>
        /// Bit 7 stands for reagent 0, so mask 0xA0 lists reagents 0 and 2.
        /// </summary>
        public static List<int> ReagentsOf(byte mask)
        {
            var o = new List<int>();
            for (int i = 0; i < Reagents; i++) if ((mask & (0x80 >> i)) != 0) o.Add(i);
            return o;
        }

        public static byte MaskOf(IEnumerable<int> reagents)
        {
            int mask = 0;
            // Out-of-range reagent numbers are ignored, and duplicates set the same bit.
            foreach (var r in reagents) if (r >= 0 && r < Reagents) mask |= 0x80 >> r;
            return (byte)mask;
        }

        public const int MostMixed = 99;

        /// <summary>
        /// The batch size is the holding of the scarcest required reagent, capped at 99. An empty
        /// mask gives 0, and negative holdings clamp to 0.
        /// </summary>
        public static int MostToMix(byte mask, Func<int, int> held)
        {
            if (mask == 0) return 0;
            int most = int.MaxValue;
            foreach (var r in ReagentsOf(mask)) most = Math.Min(most, held(r));
            return Math.Max(0, Math.Min(most, MostMixed));
        }

        /// <summary>
        /// The mask must equal the recipe exactly, so an extra reagent also fails.
        /// </summary>
        public static bool Mixes(Spell spell, byte mask) => spell != null && mask != 0 && spell.Recipe == mask;

        /// <summary>
        /// The order decides which reason is reported. Location absorption comes first, and
        /// Stonegate absorbs even with the crown. Then come place, mixed count, mana and level, and
        /// the last two are both compared with the circle.
        /// </summary>
        public static CastCheck Check(Spell spell, SpellPlace here, int location, bool wearsCrown,
            int mixed, int mana, int level)
        {
            if (location == BlackthornsPalace && !wearsCrown) return CastCheck.Absorbed;
            if (location == Stonegate) return CastCheck.Absorbed;
            if ((spell.Places & here) == 0) return CastCheck.NotHere;
            if (mixed <= 0) return CastCheck.NoneMixed;
            if (mana < spell.Circle) return CastCheck.ManaTooLow;
            if (level < spell.Circle) return CastCheck.LevelTooLow;
            return CastCheck.Ok;
        }

        public static int MaxMana(Avatar a) => a.Intelligence;

        /// <summary>
        /// The target evades when the roll is below half of the intelligence gap plus 30. A caster
        /// of 20 against a target of 24 gives 17, so rolls 1 to 16 evade.
        /// </summary>
        public static bool Evades(int casterIntelligence, int targetIntelligence, int roll1to30) =>
            roll1to30 < (targetIntelligence - casterIntelligence + 30) / 2;

        /// <summary>
        /// One roll in 16 turns the potion into potion 4, and one in 16 into a random 0 to 7, which
        /// can be the same potion.
        /// </summary>
        public static int Drunk(int potion, Random rnd)
        {
            int roll = rnd.Next(16);
            if (roll == 0) return 4;
            if (roll == 1) return rnd.Next(8);
            return potion;
        }

        /// <summary>
        /// Spells without a listed weapon number return -1.
        /// </summary>
        public static int MissileWeapon(int spell) => spell switch
        {
            XenCorp => 50,
            VasFlam => 49,
            GravPor => 48,
            _ => spell == InZuGrav ? 52 : spell == InNoxGrav ? 51 : spell == InSanctGrav ? 54 : spell == InFlamGrav ? 53 : -1,
        };

        /// <summary>
        /// Rolls 0 to 5 give 20, 6 to 10 give 22, 11 to 13 give 21, and 14 to 15 give 34.
        /// </summary>
        public static int SummonedAnimal(int roll0to15) =>
            roll0to15 < 6 ? 20 : (roll0to15 < 11 ? 22 : (roll0to15 < 14 ? 21 : 34));

        public static int StatusTurns(int spell, bool scroll) => spell switch
        {
            InSanct => scroll ? 100 : 20,
            RelTym => 30,
            QuasAnWis => 20,
            InAn => scroll ? 20 : 10,
            AnTym => scroll ? 20 : 10,
            _ => 0,
        };

        /// <summary>
        /// A scroll always gives 240 minutes. Otherwise VasLor gives 255 and any other spell 100.
        /// </summary>
        public static int LightMinutes(int spell, bool scroll) => scroll ? 240 : (spell == VasLor ? 255 : 100);

        /// <summary>
        /// A day is 1440 minutes, so 240 minutes of a 720-second day is 120 seconds.
        /// </summary>
        public static float MinutesToSeconds(int minutes, float dayLengthSeconds) => minutes / 1440f * dayLengthSeconds;

        /// <summary>
        /// Each coordinate's high and low nibbles become letters A to P, with y first. An x of 0x23
        /// becomes C'D".
        /// </summary>
        public static string RunePosition(int x, int y)
        {
            char Hi(int v) => (char)('A' + (v >> 4 & 0xF));
            char Lo(int v) => (char)('A' + (v & 0xF));
            return $"{Hi(y)}'{Lo(y)}\", {Hi(x)}'{Lo(x)}\"";
        }

        public enum WindKind { Sleep = 1, Poison = 2, Fire = 3, Death = 4 }

        public static WindKind? WindOf(int spell) => spell switch
        {
            InZu => WindKind.Sleep,
            InNoxHur => WindKind.Poison,
            InFlamHur => WindKind.Fire,
            InVasGravCorp => WindKind.Death,
            _ => null,
        };

        public static int Earthquake(int dexterity, Random rnd)
        {
            int roll = rnd.Next(1, 31);
            // Damage of 1 to 20 applies only when dexterity does not exceed a 1 to 30 roll.
            return dexterity <= roll ? rnd.Next(1, 21) : 0;
        }

        public static int Healing(Random rnd) => rnd.Next(1, 31);

        public static int CreatedFood(Random rnd) => rnd.Next(1, 4);

        /// <summary>
        /// Karma of 98 or more keeps all experience. Below that, experience scales with integer
        /// division, so 500 at karma 50 keeps 250.
        /// </summary>
        public static int ExperienceAfterResurrection(int experience, int karma) =>
            karma >= 98 ? experience : experience * karma / 100;
    }
}
