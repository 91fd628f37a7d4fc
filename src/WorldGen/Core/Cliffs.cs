/*
 * Works out which way each cliff cell of the map falls, and turns those falls into a step of
 * height. The constructor floods outward from river and cliff cells beside the sea, then points
 * each cliff cell at its neighbour nearest to the sea. Offset reads Falls to lift any point behind
 * a fall. The map wraps on both axes.
 */
using Bretaheim.Data;

namespace Bretaheim.WorldGen.Core;

/// <summary>
/// A settlement's banks.
///
/// Every land cell at 212..215 falls toward the sea: toward the neighbour
/// that is sea, or else the one nearest to it through such cells and rivers.
/// </summary>
public sealed class Cliffs
{
    /// <summary>The step.</summary>
    public const float Rise = 14f;

    public const double Side = 1.2;
    public const double Back = 1.8;
    public const double Fade = 1.5;
    public const double Face = 0.2;

    private const int T = WorldMap.Size;

    public readonly System.Collections.Generic.List<(double U, double V, double DU, double DV)> Falls = new();

    public Cliffs(WorldMap map, TerrainTable terrain)
    {
        int W(int z) => (z % T + T) % T;
        bool Cliff(int index) => index >= 212 && index <= 215;
        WaterKind Water(int x, int y) => terrain[map[x, y]].Water;
        bool Graded(int x, int y) => Water(x, y) == WaterKind.River || Cliff(map[x, y]);

        int[] distance = new int[T * T];
        System.Collections.Generic.Queue<int> queue = new System.Collections.Generic.Queue<int>();
        int[] dx = { 1, -1, 0, 0 };
        int[] dy = { 0, 0, 1, -1 };
        // Seeds the search: graded cells with a sea neighbour start at 0, and every other cell
        // starts at -1, meaning unreached.
        for (int i = 0; i < distance.Length; i++)
        {
            distance[i] = -1;
            int x = i % T;
            int y = i / T;
            if (!Graded(x, y)) continue;
            for (int j = 0; j < 4; j++)
            {
                if (Water(W(x + dx[j]), W(y + dy[j])) == WaterKind.Sea)
                {
                    distance[i] = 0;
                    queue.Enqueue(i);
                    break;
                }
            }
        }
        while (queue.Count > 0)
        {
            int cell = queue.Dequeue();
            int x = cell % T;
            int y = cell / T;
            for (int j = 0; j < 4; j++)
            {
                int nx = W(x + dx[j]);
                int ny = W(y + dy[j]);
                int n = ny * T + nx;
                if (distance[n] < 0 && Graded(nx, ny))
                {
                    distance[n] = distance[cell] + 1;
                    queue.Enqueue(n);
                }
            }
        }
        for (int y = 0; y < T; y++)
        {
            for (int x = 0; x < T; x++)
            {
                if (!Cliff(map[x, y])) continue;
                int direction = -1;
                int fall = int.MaxValue;
                for (int i = 0; i < 4; i++)
                {
                    int nx = W(x + dx[i]);
                    int ny = W(y + dy[i]);
                    // Sea scores -1 and beats any graded neighbour, while unreached or ungraded
                    // cells score int.MaxValue; if all four do, the cell gets no fall. Ties keep
                    // the first of +x, -x, +y, -y.
                    int value = Water(nx, ny) == WaterKind.Sea
                        ? -1
                        : Graded(nx, ny) && distance[ny * T + nx] >= 0 ? distance[ny * T + nx] : int.MaxValue;
                    if (value < fall) { fall = value; direction = i; }
                }
                if (direction < 0) continue;
                Falls.Add((x + 0.5, y + 0.5, dx[direction], dy[direction]));
            }
        }
    }

    public double Offset(double u, double v)
    {
        double level = 0;
        foreach ((double wu, double wv, double du, double dv) in Falls)
        {
            double x = Wrap(u - wu);
            double y = Wrap(v - wv);
            // Past 4.3 on either axis every factor is already zero, since side fades out by 2.7
            // and back by 3.3, so this test only skips work.
            if (System.Math.Abs(x) > 4.3 || System.Math.Abs(y) > 4.3) continue;
            // back is the distance behind the fall, opposite its direction, and side is the
            // distance across it. At the fall's centre both are 0, giving SmoothStep(0.5) = 0.5
            // and so 7 units; from back 0.1 to 1.8, with side under 1.2, it is the full 14.
            double back = -(x * du + y * dv);
            double side = System.Math.Abs(x * dv - y * du);
            double front = SmoothStep(back / Face + 0.5) * (1 - SmoothStep((side - Side) / Fade)) * (1 - SmoothStep((back - Back) / Fade));
            level = System.Math.Max(level, front);
        }
        return Rise * level;
    }

    static double Wrap(double d) => d - T * System.Math.Round(d / T);
    static double SmoothStep(double t)
    {
        t = System.Math.Max(0, System.Math.Min(1, t));
        return t * t * (3 - 2 * t);
    }
}
