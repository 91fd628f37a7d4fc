/*
 * Turns settlement people into display labels and parses their appearance data. Label uses the
 * data's own name first. Failing that, an unnamed shopkeeper gets a trade title, and anyone else
 * gets a title chosen from the guard flag and creature type. ParseLooks reads the "people" array
 * into looks keyed by type.
 */
using System;
using System.Collections.Generic;
using Bretaheim.Data;

namespace Bretaheim.WorldGen.Core
{
    // One settlement person's shape on Valheim's playermodel rig.
    //
    //   type  0 mage      1 bard      2 fighter   5 merchant  6 jester
    //   type  7 bard      8 pirate   10 child    11 beggar   12 guard
    public class PersonLook
    {
        public int Type;
        public string U5;       // the standard U5 outfit this person wears, when there is one
        public string Base = "human";
        public string[] Outfit = new string[0];
        public float Scale = 1f;
    }

    public static class Townsfolk
    {
        /// <summary>
        /// Indexed by the integer value of the npc's Trade, so this order must follow that enum. A
        /// trade past the end falls through to the type titles.
        /// </summary>
        static readonly string[] Trades = { "Armourer", "Barkeep", "Ostler", "Shipwright", "Herbalist",
                                            "Guildmaster", "Healer", "Innkeeper" };

        public static string Label(U5Data data, Data.Location loc, SettlementNpc npc)
        {
            var name = data.NpcName(loc, npc);
            if (!string.IsNullOrEmpty(name)) return name;
            // Unnamed shopkeepers take their trade's shop-keeper title.
            if (npc.IsShopkeeper && (int)npc.Trade < Trades.Length) return Trades[(int)npc.Trade];
            // The guard flag or type 12 wins before any other type. Negative types read "Animal",
            // and unlisted types such as 3 or 9 read "Villager".
            return npc.IsGuard || npc.CreatureType == 12 ? "Guard"
                : npc.CreatureType == 0 ? "Mage" : npc.CreatureType == 1 || npc.CreatureType == 7 ? "Bard"
                : npc.CreatureType == 2 ? "Fighter" : npc.CreatureType == 5 ? "Merchant" : npc.CreatureType == 6 ? "Jester"
                : npc.CreatureType == 8 ? "Pirate" : npc.CreatureType == 10 ? "Child" : npc.CreatureType == 11 ? "Beggar"
                : npc.CreatureType == 14 ? "Blackthorn" : npc.CreatureType == 15 ? "Lord British"
                : npc.CreatureType < 0 ? "Animal" : "Villager";
        }

        public static Dictionary<int, PersonLook> ParseLooks(string json)
        {
            var looks = new Dictionary<int, PersonLook>();
            foreach (var p in Json.Arr(Json.Obj(Json.Parse(json))["people"]))
            {
                var o = Json.Obj(p);
                var l = new PersonLook
                {
                    Type = (int)Json.Num(o, "type", 0),
                    U5 = Json.Str(o, "u5"),
                    Base = Json.Str(o, "base") ?? "human",
                    Scale = (float)Json.Num(o, "scale", 1),
                };
                // Every outfit entry is cast to string, so a non-string entry throws. A missing
                // "outfit" keeps the empty array.
                if (o.TryGetValue("outfit", out var gear)) l.Outfit = Json.Arr(gear).ConvertAll(x => (string)x).ToArray();
                // A type listed twice keeps its later entry.
                looks[l.Type] = l;
            }
            return looks;
        }
    }
}
