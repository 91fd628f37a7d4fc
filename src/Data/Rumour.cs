/*
 * A plain data record for one rumour: an index, a price and three strings, with no behaviour.
 */
using System;

namespace Bretaheim.Data
{
    public class Rumour
    {
        public int Index;
        public int Price;
        public string Keyword;
        public string Person;
        public string Place;
    }
}
