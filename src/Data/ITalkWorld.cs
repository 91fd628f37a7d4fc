/*
 * Declares, without implementing, what dialogue code may read or change about the player and
 * party, and the host actions it can request, such as taking gold.
 */
using System;
using System.Collections.Generic;
using Bretaheim.WorldGen;

namespace Bretaheim.Data
{
    /// <summary>
    /// The dialogue interpreter's world and host.
    /// </summary>
    public interface ITalkWorld
    {
        string AvatarName { get; }
        IEnumerable<String> PartyNames { get; }
        bool Met { get; set; }
        Int32 Karma { get; set; }
        Int32 Gold { get; }
        void TakeGold(Int32 amount);
        void Give(Int32 item);
        bool Join();
        void Alarm();
        bool Coin();
    }
}
