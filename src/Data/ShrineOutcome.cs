/*
 * Four shrine results valued 0 to 3; default(ShrineOutcome) is Unfocused.
 */
namespace Bretaheim.Data
{
    public enum ShrineOutcome
    {
        Unfocused, Ordained, Offering, WellDone,
    }
}
