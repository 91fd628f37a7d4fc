using System;
using System.Collections.Generic;

namespace Bretaheim.WorldGen.Core;

/// <summary>
/// Where the squares of the settlements stand on the isle.
///
/// A square gives way whichever way costs least ground. They are laid out one
/// at a time, and each is kept from reaching any square already set, by its
/// own size and the gap asked between them.
/// </summary>
public static class SiteLayout
{
    /// <summary>
    /// Squares are fixed in list order, so earlier ones never move and a later one is pushed away
    /// from each earlier square on the axis where it already stands farther off.
    /// </summary>
    public static void Separate(IList<(float X, float Z, float Half)> squares, float gap, out (float X, float Z)[] centres)
    {
        centres = new (float, float)[squares.Count];
        for (int i = 0; i < squares.Count; i++) centres[i] = (squares[i].X, squares[i].Z);

        for (int i = 1; i < centres.Length; i++)
        {
            // Eight passes at most; a push away from one square can land on another, so a crowded
            // square may still overlap when the passes run out.
            for (int pass = 0; pass < 8; pass++)
            {
                bool moved = false;
                for (int j = 0; j < i; j++)
                {
                    float dx = centres[i].X - centres[j].X;
                    float dz = centres[i].Z - centres[j].Z;
                    float needed = squares[i].Half + squares[j].Half + gap;
                    // Squares clear each other once either axis alone is far enough apart, as
                    // boxes rather than circles.
                    if (Math.Abs(dx) >= needed || Math.Abs(dz) >= needed) continue;
                    if (Math.Abs(dx) >= Math.Abs(dz)) centres[i].X = centres[j].X + (dx < 0 ? -needed : needed);
                    else centres[i].Z = centres[j].Z + (dz < 0 ? -needed : needed);
                    moved = true;
                }
                if (!moved) break;
            }
        }
    }
}
