// Stand-in for Unity's physics (UnityEngine: layers, colliders, Rigidbody, Physics queries): the shapes and
// bodies the plug-in sets. A body keeps its own position: taken from its transform at each physics step (run by
// the PlayerLoop), then moved by its velocity unless kinematic or frozen, and written to the transform (and when set).
// There are no forces, gravity or collisions.
// Queries go through the colliders kept as they are made (and dropped once destroyed), those on active objects.
// Overlap queries find colliders by the distance to their centre. Rays and sphere sweeps (Raycast, RaycastAll,
// SphereCastAll) meet the enabled colliders on the layers asked, nearest first: boxes, spheres and capsules by the
// distance to their surface (a ray starting inside one misses it, a sweep overlapping one at the start meets it at
// 0), mesh colliders by their front-facing triangles (a sweep by its centre line), those of the cells of a grid over the
// mesh's box that the line crosses. Linecast meets what a ray between its two points meets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum RigidbodyConstraints { None = 0, FreezeAll = 126 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, VelocityChange = 2 }

    /// <summary>The game's named layers.</summary>
    public struct LayerMask
    {
        private static readonly string[] Names = new string[32];

        static LayerMask()
        {
            Names[0] = "Default";
            Names[9] = "character";
            Names[10] = "piece";
            Names[11] = "terrain";
            Names[12] = "item";
            Names[15] = "static_solid";
            Names[16] = "piece_nonsolid";
            Names[20] = "Default_small";
            Names[28] = "vehicle";
        }

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public class Collider : Component
    {
        /// <summary>Every collider made (dropped once destroyed, as the live objects are): what the queries go through.</summary>
        internal static readonly List<Collider> All = new List<Collider>();

        public Collider() => All.Add(this);

        /// <summary>The colliders in the scene: not destroyed, on an active object.</summary>
        internal static IEnumerable<Collider> InScene => All.Where(c => !c.destroyed && c.gameObject.activeInHierarchy);

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The world box around the collider (its centre, a metre each way).</summary>
        public Bounds bounds => new Bounds(Centre, Vector3.one);
        internal virtual Vector3 Centre => transform.position;

        /// <summary>The largest of the transform's scales (a sphere's or a capsule's radius grows with it).</summary>
        internal float Scale
        {
            get
            {
                var s = transform.lossyScale;
                return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        /// <summary>How far a point is from the collider's surface, below 0 inside (no shape: never near).</summary>
        internal virtual float Distance(Vector3 p) => float.PositiveInfinity;

        /// <summary>
        /// How far along dir (of length 1) a sphere of this radius (0: a ray) from origin first meets the collider
        /// within max, stepping by the distance to its surface; null if it doesn't.
        /// </summary>
        internal virtual float? Cast(Vector3 origin, Vector3 dir, float radius, float max)
        {
            float t = 0f;
            for (int i = 0; i < 100 && t <= max; i++)
            {
                float d = Distance(origin + dir * t) - radius;
                if (d < 0.001f)
                {
                    return i == 0 && d < 0f && radius == 0f ? null : t;
                }

                t += d;
            }

            return null;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Vector3 Centre => transform.TransformPoint(center);

        internal override float Distance(Vector3 p)
        {
            var q = Quaternion.Inverse(transform.rotation) * (p - Centre);
            var half = Vector3.Scale(size, transform.lossyScale) / 2;
            var e = new Vector3(Math.Abs(q.x) - Math.Abs(half.x), Math.Abs(q.y) - Math.Abs(half.y), Math.Abs(q.z) - Math.Abs(half.z));
            var outside = new Vector3(Math.Max(e.x, 0f), Math.Max(e.y, 0f), Math.Max(e.z, 0f));
            return outside.magnitude + Math.Min(Math.Max(e.x, Math.Max(e.y, e.z)), 0f);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Vector3 Centre => transform.TransformPoint(center);
        internal override float Distance(Vector3 p) => Vector3.Distance(p, Centre) - radius * Scale;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Vector3 Centre => transform.TransformPoint(center);

        /// <summary>The distance to the segment between the centres of its two ends, less the radius.</summary>
        internal override float Distance(Vector3 p)
        {
            var axis = (direction == 0 ? Vector3.right : direction == 1 ? Vector3.up : Vector3.forward) * Math.Max(height / 2 - radius, 0f);
            Vector3 a = transform.TransformPoint(center + axis), ab = transform.TransformPoint(center - axis) - a;
            float k = ab.sqrMagnitude > 0f ? Math.Clamp(Vector3.Dot(p - a, ab) / ab.sqrMagnitude, 0f, 1f) : 0f;
            return Vector3.Distance(p, a + ab * k) - radius * Scale;
        }
    }

    public class MeshCollider : Collider
    {
        /// <summary>Each mesh's vertices, triangles and box, its triangles listed by the cells of a grid over the box's x-z plane.</summary>
        private sealed class Cells
        {
            internal Vector3[] Vertices;
            internal int[] Triangles;
            internal Bounds Box;
            internal List<int>[] Of = new List<int>[G * G];
        }

        private const int G = 16;
        private static readonly ConditionalWeakTable<Mesh, Cells> cells = new ConditionalWeakTable<Mesh, Cells>();

        public Mesh sharedMesh { get; set; }

        /// <summary>
        /// The nearest triangle whose front the line from origin meets within max (the radius left out): of the triangles
        /// in the cells the line crosses inside the mesh's box.
        /// </summary>
        internal override float? Cast(Vector3 origin, Vector3 dir, float radius, float max)
        {
            if (sharedMesh == null)
            {
                return null;
            }

            // In the mesh's own space the line is a to a + e, and a point's share of it is its share of max.
            Vector3 a = transform.InverseTransformPoint(origin), e = transform.InverseTransformPoint(origin + dir * max) - a;
            if (!Crosses(sharedMesh.bounds, a, e, out float lo, out float hi))
            {
                return null;
            }

            var c = Grid(sharedMesh);

            // Along the line inside the box a cell at a time, the cells under each piece of it.
            Vector3 min = c.Box.min, cell = Cell(c.Box);
            int pieces = 1 + (int)Math.Min(4 * G, Math.Max(Math.Abs(e.x) / cell.x, Math.Abs(e.z) / cell.z) * (hi - lo));
            var seen = new HashSet<int>();
            float best = float.PositiveInfinity;
            for (int k = 0; k < pieces; k++)
            {
                Vector3 p = a + e * (lo + (hi - lo) * k / pieces), q = a + e * (lo + (hi - lo) * (k + 1) / pieces);
                for (int x = Col(Math.Min(p.x, q.x), min.x, cell.x); x <= Col(Math.Max(p.x, q.x), min.x, cell.x); x++)
                {
                    for (int z = Col(Math.Min(p.z, q.z), min.z, cell.z); z <= Col(Math.Max(p.z, q.z), min.z, cell.z); z++)
                    {
                        foreach (int i in c.Of[x * G + z] ?? new List<int>())
                        {
                            if (seen.Add(i))
                            {
                                best = Math.Min(best, Hit(c.Vertices, c.Triangles, i, a, e));
                            }
                        }
                    }
                }
            }

            return best <= 1f ? best * max : null;
        }

        /// <summary>Where along a to a + e (0 to 1) the front of the triangle at i is met; infinity if it isn't.</summary>
        private static float Hit(Vector3[] v, int[] tris, int i, Vector3 a, Vector3 e)
        {
            Vector3 v0 = v[tris[i]], e1 = v[tris[i + 1]] - v0, e2 = v[tris[i + 2]] - v0, h = Vector3.Cross(e, e2);
            float det = Vector3.Dot(e1, h);
            if (det <= 0f)
            {
                return float.PositiveInfinity; // parallel, or met from behind
            }

            Vector3 s = a - v0, q = Vector3.Cross(s, e1);
            float u = Vector3.Dot(s, h) / det, w = Vector3.Dot(e, q) / det, t = Vector3.Dot(e2, q) / det;
            return u >= 0f && w >= 0f && u + w <= 1f && t >= 0f && t <= 1f ? t : float.PositiveInfinity;
        }

        /// <summary>The mesh's cells, made at its first cast and again when its vertices are replaced.</summary>
        private static Cells Grid(Mesh mesh)
        {
            if (cells.TryGetValue(mesh, out var c) && c.Vertices == mesh.vertices)
            {
                return c;
            }

            c = new Cells { Vertices = mesh.vertices, Triangles = mesh.triangles, Box = mesh.bounds };
            Vector3 min = c.Box.min, cell = Cell(c.Box);
            for (int i = 0; i + 2 < c.Triangles.Length; i += 3)
            {
                Vector3 p = c.Vertices[c.Triangles[i]], q = c.Vertices[c.Triangles[i + 1]], r = c.Vertices[c.Triangles[i + 2]];
                for (int x = Col(Math.Min(p.x, Math.Min(q.x, r.x)), min.x, cell.x); x <= Col(Math.Max(p.x, Math.Max(q.x, r.x)), min.x, cell.x); x++)
                {
                    for (int z = Col(Math.Min(p.z, Math.Min(q.z, r.z)), min.z, cell.z); z <= Col(Math.Max(p.z, Math.Max(q.z, r.z)), min.z, cell.z); z++)
                    {
                        (c.Of[x * G + z] ??= new List<int>()).Add(i);
                    }
                }
            }

            cells.AddOrUpdate(mesh, c);
            return c;
        }

        private static Vector3 Cell(Bounds box) => new Vector3(Math.Max(box.size.x / G, 1e-3f), 0f, Math.Max(box.size.z / G, 1e-3f));

        private static int Col(float v, float min, float cell) => Math.Clamp((int)Math.Floor((v - min) / cell), 0, G - 1);

        /// <summary>Whether the line from a to a + e passes through the box (a little widened), and where it is inside (lo to hi).</summary>
        private static bool Crosses(Bounds box, Vector3 a, Vector3 e, out float lo, out float hi)
        {
            lo = 0f;
            hi = 1f;
            Vector3 min = box.min - Vector3.one * 0.01f, max = box.max + Vector3.one * 0.01f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(e[i]) < 1e-9f)
                {
                    if (a[i] < min[i] || a[i] > max[i])
                    {
                        return false;
                    }

                    continue;
                }

                float t0 = (min[i] - a[i]) / e[i], t1 = (max[i] - a[i]) / e[i];
                lo = Math.Max(lo, Math.Min(t0, t1));
                hi = Math.Min(hi, Math.Max(t0, t1));
            }

            return lo <= hi;
        }
    }

    public class Rigidbody : Component
    {
        /// <summary>Every body made (the physics step drops the destroyed).</summary>
        internal static readonly List<Rigidbody> All = new List<Rigidbody>();
        private Vector3 pos;
        private bool own;

        public Rigidbody() => All.Add(this);

        /// <summary>The body's own position (its transform's until it is set or stepped).</summary>
        public Vector3 position
        {
            get => own ? pos : transform.position;
            set
            {
                pos = value;
                own = true;
                transform.position = value;
            }
        }

        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public bool isKinematic { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public void MoveRotation(Quaternion rot) => rotation = rot;

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (mode == ForceMode.VelocityChange)
            {
                linearVelocity += force;
            }
        }

        /// <summary>The physics step: the body takes its transform's position, then moves by its velocity.</summary>
        internal void Step(float dt)
        {
            position = transform.position;
            if (!isKinematic && constraints != RigidbodyConstraints.FreezeAll && linearVelocity != Vector3.zero)
            {
                position += linearVelocity * dt;
            }
        }
    }

    public static class Physics
    {
        /// <summary>Steps every active body (see Rigidbody.Step).</summary>
        internal static void Simulate(float dt)
        {
            Rigidbody.All.RemoveAll(b => b.destroyed);
            foreach (var body in Rigidbody.All.Where(b => b.gameObject.activeInHierarchy).ToList())
            {
                body.Step(dt);
            }
        }

        private static Collider[] Near(Vector3 position, float radius, int layerMask) =>
            Collider.InScene
                .Where(c => c.enabled && (layerMask & 1 << c.gameObject.layer) != 0 && Vector3.Distance(c.Centre, position) <= radius)
                .ToArray();

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) =>
            Collider.InScene.Where(c => c.enabled && new Bounds(center, halfExtents * 2).Contains(c.Centre)).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1) => Near(position, radius, layerMask);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            var found = Near(position, radius, layerMask);
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Near((start + end) / 2, radius + Vector3.Distance(start, end) / 2, layerMask).Any(c => !c.isTrigger);

        /// <summary>
        /// The enabled colliders on the layers asked (triggers too unless ignored) that a sphere of this radius (0: a
        /// ray) from origin along direction meets within maxDistance, nearest first.
        /// </summary>
        private static RaycastHit[] Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Collider.InScene)
            {
                if (dir != Vector3.zero && c.enabled && (layerMask & 1 << c.gameObject.layer) != 0
                    && !(c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                    && c.Cast(origin, dir, radius, maxDistance) is float d)
                {
                    hits.Add(new RaycastHit { point = origin + dir * d, distance = d, collider = c });
                }
            }

            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out _, maxDistance, layerMask);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).FirstOrDefault();
            return hitInfo.collider != null;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask = -1) =>
            Cast(origin, 0f, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) => Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => Raycast(start, end - start, Vector3.Distance(start, end), layerMask);
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => false;
    }
}
