/*
 * Declares two plain enumerations: five beat kinds and six cast-check results.
 */
namespace Bretaheim.Data
{
    public enum BeatKind { Wait, Key, Ask, YesNo, Picture }

    public enum CastCheck { Ok, NotHere, Absorbed, NoneMixed, ManaTooLow, LevelTooLow }
}
