// Stand-in for Unity's physics (UnityEngine): rigidbodies that move by their velocity with no gravity
// or contacts, and colliders taken as their world axis-aligned bounds for every query. Plain: only
// what the plug-in and the host's part call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        static readonly string[] Names = new string[32];
        static LayerMask()
        {
            // Layer names are a fixed table in this stub, unlike Unity, which reads them from the
            // project's layer settings.
            Names[0] = "Default"; Names[8] = "Player"; Names[9] = "Enemy"; Names[10] = "PhysGrabObject";
            Names[11] = "PhysGrabObjectCart"; Names[12] = "PhysGrabObjectHinge"; Names[13] = "NavmeshOnly";
            Names[14] = "PlayerOnlyCollision";
        }
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) if (NameToLayer(n) >= 0) mask |= 1 << NameToLayer(n);
            return mask;
        }
    }

    public class PhysicMaterial : Object { public PhysicMaterial(string name = "") { this.name = name; } }
    public class Mesh : Object { public Bounds bounds; }

    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        public float mass = 1f;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>
        /// The velocity changes at once by force / mass × fixedDeltaTime in this stub, and no force
        /// mode can be given, unlike Unity, which applies a force during the next physics step.
        /// </summary>
        public void AddForce(Vector3 force) => velocity += force / mass * Time.fixedDeltaTime;
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public PhysicMaterial material;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // The world bounds of a box given in the collider's own space.
        protected Bounds World(Bounds local)
        {
            var b = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(local.min + Vector3.Scale(local.size, new Vector3(i & 1, i >> 1 & 1, i >> 2 & 1))));
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds => World(new Bounds(center, size));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public override Bounds bounds => World(new Bounds(center, Vector3.one * radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        public override Bounds bounds
        {
            get
            {
                Vector3 size = Vector3.one * radius * 2f;
                size[direction] = Mathf.Max(height, radius * 2f);
                return World(new Bounds(center, size));
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public override Bounds bounds => sharedMesh != null ? World(sharedMesh.bounds) : base.bounds;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct ContactPoint { public Vector3 point; }

    public class Collision
    {
        public Vector3 relativeVelocity, impulse;
        public Collider collider;
        public Transform transform => collider.transform;
        /// <summary>
        /// This stub always reports no contacts and gives a default point for any index, unlike
        /// Unity, which reports the real contact points of the collision.
        /// </summary>
        public int contactCount => 0;
        public ContactPoint GetContact(int index) => default;
    }

    public static class Physics
    {
        internal static readonly List<Collider> Colliders = new List<Collider>();
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        internal static void Step()
        {
            foreach (Rigidbody rb in GameObject.All.ToArray().SelectMany(g => g.components.OfType<Rigidbody>().ToArray()))
            {
                if (rb.destroyed) continue;
                rb.transform.position += rb.velocity * Time.fixedDeltaTime;
                // Only the y component of angularVelocity turns the body in this stub, unlike
                // Unity, which integrates rotation about all three axes.
                rb.transform.rotation = Quaternion.Euler(0f, rb.angularVelocity.y * Mathf.Rad2Deg * Time.fixedDeltaTime, 0f) * rb.transform.rotation;
            }
        }

        static Collider[] Candidates(int mask, QueryTriggerInteraction q) => Colliders.Where(c => c.enabled && !c.destroyed
            && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore)).ToArray();

        // Entry distance of a ray into a box (slab test), with the face it enters through.
        static bool Enter(Bounds b, Vector3 origin, Vector3 dir, out float t, out Vector3 normal)
        {
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(dir[i]) < 1e-8f)
                {
                    if (origin[i] < b.min[i] || origin[i] > b.max[i]) { t = 0f; return false; }
                    continue;
                }
                float t1 = (b.min[i] - origin[i]) / dir[i], t2 = (b.max[i] - origin[i]) / dir[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tMin) { tMin = t1; normal = Vector3.zero; normal[i] = -Mathf.Sign(dir[i]); }
                tMax = Mathf.Min(tMax, t2);
            }
            t = tMin;
            return tMin <= tMax && tMax >= 0f;
        }

        // A ray starting inside a collider does not hit it, as in Unity.
        static List<RaycastHit> RayHits(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            foreach (Collider c in Candidates(mask, q))
                if (Enter(c.bounds, origin, dir, out float t, out Vector3 n) && t >= 0f && t <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + dir * t, normal = n, distance = t, collider = c });
            return hits.OrderBy(h => h.distance).ToList();
        }

        /// <summary>
        /// A default mask of -1 takes in every layer here, unlike Unity, whose default mask leaves
        /// out the Ignore Raycast layer.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // Half extents of a rotated box's world bounds.
        static Vector3 Extents(Vector3 half, Quaternion orientation)
        {
            Vector3 x = orientation * new Vector3(half.x, 0f, 0f), y = orientation * new Vector3(0f, half.y, 0f), z = orientation * new Vector3(0f, 0f, half.z);
            return new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
        }

        // A box swept along a direction: each collider's bounds grown by the box, met by the centre's
        // ray. A box that overlaps a collider at the start hits it at distance 0 with no point.
        static List<RaycastHit> BoxHits(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation,
            float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized, ext = Extents(halfExtents, orientation);
            foreach (Collider c in Candidates(mask, q))
            {
                Bounds b = c.bounds, grown = new Bounds(b.center, b.size + ext * 2f);
                if (grown.Contains(center)) { hits.Add(new RaycastHit { normal = -dir, collider = c }); continue; }
                if (!Enter(grown, center, dir, out float t, out Vector3 n) || t < 0f || t > maxDistance) continue;
                hits.Add(new RaycastHit { point = b.ClosestPoint(center + dir * t), normal = n, distance = t, collider = c });
            }
            return hits.OrderBy(h => h.distance).ToList();
        }

        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation,
            float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = BoxHits(center, halfExtents, direction, orientation, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation,
            float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(BoxHits(center, halfExtents, direction, orientation, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => InSphere(position, radius, layerMask, queryTriggerInteraction).Count > 0;

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(InSphere(position, radius, layerMask, queryTriggerInteraction), results);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Bounds(center, Extents(halfExtents, orientation) * 2f);
            return Fill(Candidates(layerMask, queryTriggerInteraction).Where(c => c.bounds.Intersects(box)).ToList(), results);
        }

        static List<Collider> InSphere(Vector3 position, float radius, int mask, QueryTriggerInteraction q) =>
            Candidates(mask, q).Where(c => (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToList();

        static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }
    }
}
