namespace Bretaheim.Data
{
    /// <summary>Creature types (<see cref="SettlementNpc.CreatureType"/>) that the code names.</summary>
    public static class CreatureType
    {
        public const int Blackthorn = 14;
    }
}
