namespace Bretaheim.WorldGen
{
    /// <summary>
    /// A resident's AI byte from its schedule. Penned and Inhabitant move about their post (the town
    /// walker wanders AI 1 within 3 cells and AI 2 within 6); the others stay where they are put.
    /// </summary>
    public enum ResidentAi
    {
        Still, Penned, Inhabitant, Patrol, Awake, Station,
    }
}
