/*
 * Maps world x/z onto a square grid of cells around a settlement's centre and looks up per-cell
 * flags.
 */
namespace Bretaheim.WorldGen.Core;

/// <summary>
/// A town or castle's shard, set where it stands on the isle.
/// </summary>
public class SettlementSite
{
    public int Location;

    public float CentreX;
    public float CentreZ;

    public float Half;

    public float Tile;

    public float Base;

    public Paint[] Paint;

    public bool[] Water;

    public bool[] Basement;

    public float Blend = 14f;
    public float Depth = 5f;

    public bool BasementAt(float wx, float wz)
    {
        (float, float)[] footprint = { (0, 0), (0.02f, 0), (-0.02f, 0), (0, 0.02f), (0, -0.02f), (0.02f, 0.02f), (-0.02f, 0.02f), (0.02f, -0.02f), (-0.02f, -0.02f) };
        // Samples the point and eight offsets of 0.02, so a point on a cell boundary counts if any
        // touching cell is a basement.
        foreach ((float dx, float dz) in footprint)
        {
            int cell = Cell(wx + dx, wz + dz);
            if (cell >= 0 && Basement[cell]) return true;
        }
        return false;
    }

    public int Cell(float wx, float wz)
    {
        // u runs east from the west edge and v south from the north edge; with Half 16 and Tile 2
        // the grid is 16 cells wide.
        int u = (int)System.Math.Floor((wx - CentreX + Half) / Tile);
        int v = (int)System.Math.Floor((CentreZ + Half - wz) / Tile);
        int n = (int)System.Math.Round(2 * Half / Tile);
        return u >= 0 && v >= 0 && u < n && v < n ? v * n + u : -1;
    }
}
