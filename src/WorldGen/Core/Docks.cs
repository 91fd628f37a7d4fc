using Bretaheim.Data;

namespace Bretaheim.WorldGen.Core;

/// <summary>
/// The docks' vessels, set where they float.
///
/// It walks around the place where the drawn map put a vessel, in rings of
/// growing radius, taking the first spot clear of the site that floats: the
/// hull's middle and the points around it are all under water.
/// </summary>
public static class Docks
{
    public const float Depth = 2f;

    public const float Room = 9f;

    public const float Search = 160f;

    public const float Step = 4f;

    public static bool Berth(BritanniaShape shape, int dockX, int dockY, int locX, int locY, float siteX, float siteZ, float keepOut, out float x, out float z)
    {
        shape.TileCentre(dockX, dockY, out float cx, out float cz);
        shape.TileCentre(locX, locY, out float mx, out float mz);
        // Shifts the vessel from the drawn map by how far the site was moved from its map spot, so
        // it keeps its place beside the town.
        float dx = cx + (siteX - mx), dz = cz + (siteZ - mz);
        for (float radius = 0; radius <= Search; radius += Step)
        {
            // Radius 0 tries the spot itself; each ring takes a point about every 4 units, at
            // least 8: 8 points at radius 4, 251 at radius 160.
            int n = radius == 0 ? 1 : System.Math.Max(8, (int)(2 * System.Math.PI * radius / 4));
            double start = System.Math.Atan2(dz - siteZ, dx - siteX);
            for (int i = 0; i < n; i++)
            {
                // Goes 0, -1, +1, -2, +2…, fanning out from the bearing that points away from the
                // site.
                int step = (i + 1) / 2 * (i % 2 == 0 ? 1 : -1);
                double bearing = start + step * 2 * System.Math.PI / n;
                float bx = dx + (float)(radius * System.Math.Cos(bearing));
                float bz = dz + (float)(radius * System.Math.Sin(bearing));
                // Square keep-out, widened by the hull's reach, so no part of the hull lies over
                // the site.
                if (System.Math.Max(System.Math.Abs(bx - siteX), System.Math.Abs(bz - siteZ)) < keepOut + Room) continue;
                if (!Floats(shape, bx, bz)) continue;
                x = bx; z = bz;
                return true;
            }
        }
        // With no spot found the shifted position is handed back anyway and false says it doesn't
        // float.
        x = dx; z = dz;
        return false;
    }

    /// <summary>Whether a hull's middle and the eight points around it are all water.</summary>
    public static bool Floats(BritanniaShape shape, float x, float z)
    {
        // Water must be at least Depth deep at the middle and at eight points Room out.
        if (shape.Height(x, z) > -Depth) return false;
        for (int i = 0; i < 8; i++)
        {
            double a = i * System.Math.PI / 4;
            if (shape.Height(x + (float)(Room * System.Math.Cos(a)), z + (float)(Room * System.Math.Sin(a))) > -Depth) return false;
        }
        return true;
    }
}
