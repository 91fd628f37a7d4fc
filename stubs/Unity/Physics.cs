// Stand-in for Unity's physics (UnityEngine: layers, colliders, Rigidbody, Physics queries): the shapes and
// bodies the plug-in sets. A body keeps its own position: taken from its transform at each physics step (run by
// the PlayerLoop), then moved by its velocity unless kinematic or frozen, and written to the transform (and when set).
// There are no forces, gravity or collisions.
// Overlap queries find colliders by the distance to their centre; rays and sweeps hit nothing.
using System;
using System.Linq;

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
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The world box around the collider (its centre, a metre each way).</summary>
        public Bounds bounds => new Bounds(Centre, Vector3.one);
        internal virtual Vector3 Centre => transform.position;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Vector3 Centre => transform.TransformPoint(center);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Vector3 Centre => transform.TransformPoint(center);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Vector3 Centre => transform.TransformPoint(center);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Rigidbody : Component
    {
        private Vector3 pos;
        private bool own;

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
            foreach (var body in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
            {
                body.Step(dt);
            }
        }

        private static Collider[] Near(Vector3 position, float radius, int layerMask) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => c.enabled && (layerMask & 1 << c.gameObject.layer) != 0 && Vector3.Distance(c.Centre, position) <= radius)
                .ToArray();

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c => c.enabled && new Bounds(center, halfExtents * 2).Contains(c.Centre)).ToArray();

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

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => false;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            return false;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask = -1) => new RaycastHit[0];

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) => new RaycastHit[0];

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => false;
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => false;
    }
}
