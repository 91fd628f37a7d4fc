using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Bretaheim.Data
{
    /// <summary>
    /// Rules for using the Ultima V tools and rings: sextant, watch, night sky, lockpicks, rings and the
    /// black badge password. Values arrive as arguments; the caller prints the returned line.
    /// </summary>
    public static class ItemUse
    {
        // Offsets of the command strings in the data overlay.
        public const int SSextant = 18940, SPosition = 18982, SOnlyAtNight = 18966, SOnlyOutdoors = 18950,
            SWatch = 18992, SPm = 19023, SAm = 19029;
        /// <summary>
        /// SNightSky points at the data overlay like the other S constants.
        /// </summary>
        public const int SSpyglass = 18829, SLooking = 18840, SNoStars = 18852, SNotHere = 18863;
        public const int SNightSky = 29434;
        public const int SBadge = 19035, SBadgeWorn = 19043;
        public const int SRemoved = 18581;
        public const int SAmulet = 18708, SWearingAmulet = 18717;
        public const int SCrown = 18736, SDonCrown = 18744, SOfLordBritish = 19076;
        public const int SSceptre = 18768, SWieldingSceptre = 18778;
        public const int SFieldDissolved = 18799, SNoEffect = 18817;
        public const int SCarpet = 18623, SBoarded = 18632, SXitShipFirst = 18642, SOnlyOnFoot = 18660,
            SCarpetNotHere = 18675;
        public const int SSkullKey = 18686;
        public const int SFailed = 19067;
        public const int SViewGem = 41560, SNoGems = 41574;
        public const int SNoKeys = 35536, SKeyBroke = 35546, SUnlocked = 35558;
        public const int SRingVanished = 42018;
        public const int SGivePassword = 37116, SPassFriend = 37178;
        /// <summary>
        /// This is the overlay offset of the password string, not the password itself.
        /// </summary>
        public const int Password = 19098;

        public const int BlackthornsPalace = 18;
        /// <summary>
        /// These are the sizes of the random rolls for lockpicks, regeneration and the vanishing
        /// ring.
        /// </summary>
        public const int JimmyRoll = 30, RegenerationRoll = 8, VanishRoll = 16;
        public const int Invisibility = 42, Protection = 43, Regeneration = 44, Turning = 45,
                         SpikedCollar = 46, Ankh = 47;               // equipment ids

        /// <summary>Size of the night sky grid.</summary>
        public const int SkyColumns = 22, SkyRows = 22;

        // Overlay offsets of the planets' start columns, rows and orbit tracks.
        private const int PlanetStart = 14160, PlanetRow = 14168, PlanetOrbit = 14176;

        /// <summary>Night for the sextant: before 6 or after 18.</summary>
        public static bool Night(int hour) => hour < 6 || hour > 18;

        /// <summary>Night for the telescope: before 6 or after 17.</summary>
        public static bool TelescopeNight(int hour) => hour < 6 || hour > 17;

        /// <summary>A position as the sextant shows it: latitude from y, then longitude from x, each as two letters A–P.</summary>
        public static string Position(int x, int y)
        {
            // Only the low byte counts. The high nibble picks the first letter and the low nibble
            // the second. For example, y = 0x5A gives F'K".
            x &= 0xff; y &= 0xff;
            return $"{(char)('A' + (y >> 4))}'{(char)('A' + (y & 15))}\", {(char)('A' + (x >> 4))}'{(char)('A' + (x & 15))}\"";
        }

        /// <summary>Sextant use: only outdoors and only at night, otherwise the position line.</summary>
        public static string Sextant(DataOvl ovl, bool outdoors, int hour, int x, int y)
        {
            if (!outdoors) return ovl.CStr(SOnlyOutdoors).Trim();
            if (!Night(hour)) return ovl.CStr(SOnlyAtNight).Trim();
            return ovl.CStr(SPosition).Trim() + " " + Position(x, y);
        }

        /// <summary>The time of day on a 12-hour clock; hour 0 prints as 12.</summary>
        public static string Watch(DataOvl ovl, int hour, int minute)
        {
            int h = hour % 12; if (h == 0) h = 12;
            string s = ovl.CStr(SWatch);
            // Only the text after the last newline in the watch string is kept as the prefix.
            s = s.Substring(s.LastIndexOf('\n') + 1);
            return (s + $"{h}:{minute:00}{ovl.CStr(hour < 12 ? SAm : SPm)}").Trim();
        }

        /// <summary>Hour and minute from the fraction of a day.</summary>
        public static (int Hour, int Minute) Clock(double dayFraction)
        {
            // The whole days are dropped so that negative fractions and values past 1 wrap onto
            // the same day. For example, 0.75 gives t = 1080, which is 18:00.
            dayFraction -= Math.Floor(dayFraction);
            int t = (int)Math.Floor(dayFraction * 24 * 60) % 1440;
            return (t / 60, t % 60);
        }

        /// <summary>A lockpick opens when the roll is below dexterity.</summary>
        public static bool JimmyOpens(int dexterity, int roll) => roll < dexterity;

        /// <summary>The chance of a lockpick opening: dexterity/30, clamped to 0–1.</summary>
        public static double JimmyChance(int dexterity) => Math.Max(0, Math.Min(JimmyRoll, dexterity)) / 30.0;

        /// <summary>The ring regenerates on a roll of 7.</summary>
        public static bool Regenerates(int roll) => roll == RegenerationRoll - 1;

        /// <summary>The ring vanishes on a roll of 11.</summary>
        public static bool RingVanishes(int roll) => roll == VanishRoll - 5;

        /// <summary>Rings of invisibility and regeneration may vanish.</summary>
        public static bool MayVanish(int itemId) => itemId == Invisibility || itemId == Regeneration;

        /// <summary>The black badge password: the answer is trimmed, cut to four characters and compared
        /// without regard to case.</summary>
        public static bool PasswordMatches(DataOvl ovl, string answer)
        {
            if (answer == null) return false;
            answer = answer.Trim();
            // Only the first four characters are compared, so any longer answer that starts with
            // the password matches.
            if (answer.Length > 4) answer = answer.Substring(0, 4);
            return string.Equals(answer, ovl.CStr(Password), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>One planet of the night sky.</summary>
        public struct Star
        {
            public int Town;        // 1–8
            public int Row;         // grid row
            public int Column;      // grid column, 1–22
            public bool Shadowlord; // a Shadowlord is at this planet's town
            public override string ToString() => $"town {Town} at ({Row},{Column}){(Shadowlord ? " + Shadowlord" : "")}";
        }

        /// <summary>The planets for a date: each planet's column is walked back along its orbit track, one step
        /// per day, until 5 April of year 39.</summary>
        public static List<Star> NightSky(DataOvl ovl, int year, int month, int day, IList<int> shadowlordTowns)
        {
            var stars = new List<Star>();
            for (int i = 0; i < 8; i++)
            {
                // Each planet starts from its column at the reference date. Only the last two
                // digits of the year count.
                int sy = year % 100, m = month, d = day, col = ovl.U8(PlanetStart + i);
                while (sy > 39 || (sy == 39 && m > 4) || (sy == 39 && m == 4 && d > 5))
                {
                    // Every month is treated as 28 days. Month 13 belongs to the year before, so
                    // stepping back from month 1 of a year lands in the previous year's thirteenth
                    // month.
                    if (--d == 0) { d = 28; m--; }
                    if (m == 0) { m = 13; sy--; }
                    // Columns with a zero in the orbit track are skipped, wrapping from 0 to 21.
                    // If a planet's track row were all zero, this loop would never end.
                    do { if (--col < 0) col = 21; } while (ovl.U8(PlanetOrbit + i * SkyColumns + col) == 0);
                }
                bool shadowlord = false;
                if (shadowlordTowns != null)
                    foreach (int t in shadowlordTowns) if (t == i + 1) shadowlord = true;
                // Column is stored 1-based, while the track index is 0-based.
                stars.Add(new Star { Town = i + 1, Row = ovl.U8(PlanetRow + i), Column = col + 1, Shadowlord = shadowlord });
            }
            return stars;
        }

        /// <summary>The look of a worn item or of a party effect.</summary>
        public class Look
        {
            public int Item = -1;        // worn id; -1 = none
            public string Name;
            public string StatusEffect;
            public string Tint;          // null = untinted
            public string Blocks;
            public int Armour;
        }

        /// <summary>Reads the looks file: the worn looks, the party effects and the party effect radius in tiles.</summary>
        public static (List<Look> Worn, List<Look> Party, float Radius) ParseLooks(string json)
        {
            var d = Json.Obj(Json.Parse(json));
            var worn = new List<Look>();
            foreach (var e in Json.Arr(d["worn"]))
            {
                var o = Json.Obj(e);
                worn.Add(new Look { Item = (int)Json.Num(o, "item", -1), Name = Json.Str(o, "u5"),
                                    StatusEffect = Json.Str(o, "se"), Tint = Json.Str(o, "tint") });
            }
            var party = new List<Look>();
            var p = Json.Obj(d["party"]);
            foreach (var e in Json.Arr(p["effects"]))
            {
                var o = Json.Obj(e);
                party.Add(new Look { Name = Json.Str(o, "u5"), StatusEffect = Json.Str(o, "se"),
                                     Tint = Json.Str(o, "tint"), Blocks = Json.Str(o, "blocks"),
                                     Armour = (int)Json.Num(o, "armour", 0) });
            }
            // The radius defaults to one tile when it is not given.
            return (worn, party, (float)Json.Num(p, "radius_tiles", 1));
        }
    }

    /// <summary>
    /// Just enough JSON for our own catalogue files; numbers are parsed as double.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// Anything after the top-level value, apart from whitespace, is an error.
        /// </summary>
        public static object Parse(string text) { int p = 0; var v = Value(text, ref p); Skip(text, ref p); if (p != text.Length) throw Error(text, p, "trailing characters"); return v; }
        public static Dictionary<string, object> Obj(object o) => (Dictionary<string, object>)o;
        public static List<object> Arr(object o) => (List<object>)o;
        public static object Get(Dictionary<string, object> o, string key) => o.TryGetValue(key, out var v) ? v : null;
        public static string Str(Dictionary<string, object> o, string key) => Get(o, key) as string;
        /// <summary>
        /// Missing keys, null values and non-numbers all give the fallback.
        /// </summary>
        public static double Num(Dictionary<string, object> o, string key, double fallback = 0) => Get(o, key) is double d ? d : fallback;
        public static bool Bool(Dictionary<string, object> o, string key) => Get(o, key) is bool b && b;

        private static object Value(string s, ref int p)
        {
            Skip(s, ref p);
            if (p >= s.Length) throw Error(s, p, "unexpected end");
            switch (s[p])
            {
                case '{': return Object(s, ref p);
                case '[': return Array(s, ref p);
                case '"': return String(s, ref p);
                // A word that is not true, false or null falls through to Number, which throws
                // "value expected".
                case 't': if (Lit(s, ref p, "true")) return true; break;
                case 'f': if (Lit(s, ref p, "false")) return false; break;
                case 'n': if (Lit(s, ref p, "null")) return null; break;
            }
            return Number(s, ref p);
        }

        private static Dictionary<string, object> Object(string s, ref int p)
        {
            var o = new Dictionary<string, object>();
            p++; Skip(s, ref p);
            // Reading past the end of the text throws IndexOutOfRangeException instead of
            // FormatException.
            if (s[p] == '}') { p++; return o; }
            while (true)
            {
                Skip(s, ref p);
                string key = String(s, ref p);
                Skip(s, ref p);
                if (s[p++] != ':') throw Error(s, p - 1, "':' expected");
                o[key] = Value(s, ref p);
                Skip(s, ref p);
                char c = s[p++];
                if (c == '}') return o;
                if (c != ',') throw Error(s, p - 1, "',' or '}' expected");
            }
        }

        private static List<object> Array(string s, ref int p)
        {
            var a = new List<object>();
            p++; Skip(s, ref p);
            if (s[p] == ']') { p++; return a; }
            while (true)
            {
                a.Add(Value(s, ref p));
                Skip(s, ref p);
                char c = s[p++];
                if (c == ']') return a;
                if (c != ',') throw Error(s, p - 1, "',' or ']' expected");
            }
        }

        private static string String(string s, ref int p)
        {
            if (s[p] != '"') throw Error(s, p, "string expected");
            var sb = new StringBuilder();
            p++;
            while (s[p] != '"')
            {
                char c = s[p++];
                if (c != '\\') { sb.Append(c); continue; }
                c = s[p++];
                switch (c)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u': sb.Append((char)Convert.ToInt32(s.Substring(p, 4), 16)); p += 4; break;
                    default: sb.Append(c); break;   // \" \\ \/
                }
            }
            p++;
            return sb.ToString();
        }

        private static double Number(string s, ref int p)
        {
            int start = p;
            while (p < s.Length && "+-0123456789.eE".IndexOf(s[p]) >= 0) p++;
            if (p == start) throw Error(s, p, "value expected");
            return double.Parse(s.Substring(start, p - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static bool Lit(string s, ref int p, string lit)
        {
            if (string.CompareOrdinal(s, p, lit, 0, lit.Length) != 0) return false;
            p += lit.Length; return true;
        }

        private static void Skip(string s, ref int p) { while (p < s.Length && char.IsWhiteSpace(s[p])) p++; }
        private static FormatException Error(string s, int p, string what)
        {
            int line = 1;
            // The line number is counted from the number of newlines before the error position.
            for (int i = 0; i < p && i < s.Length; i++) if (s[i] == '\n') line++;
            return new FormatException($"JSON line {line}: {what}");
        }
    }
}
