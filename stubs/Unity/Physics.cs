// Stand-in for the engine's physics: colliders with world bounds and plain queries over the
// enabled colliders of active objects (rays, boxes and spheres against those bounds), and the
// fixed table of layer names behind LayerMask. Triggers are hit unless a query ignores them, as
// the engine does by default.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost",
            "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock",
            "character_net", "character_noenv", "vehicle", "", "", "smoke"
        };

        public int value;
        public static implicit operator int(LayerMask mask) { return mask.value; }
        public static implicit operator LayerMask(int value) { return new LayerMask { value = value }; }
        public static int NameToLayer(string name) { return Array.IndexOf(Names, name); }
        public static string LayerToName(int layer) { return layer >= 0 && layer < Names.Length ? Names[layer] : ""; }

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string name in names)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform { get { return collider ? collider.transform : null; } }
    }

    public class Rigidbody : Component
    {
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }

        /// <summary>The world-space box around the collider, from its local shape.</summary>
        public Bounds bounds
        {
            get
            {
                if (!enabled || !gameObject.activeInHierarchy) return new Bounds(Vector3.zero, Vector3.zero);
                Bounds local = LocalBounds;
                var world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int corner = 0; corner < 8; corner++)
                    world.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents,
                        new Vector3((corner & 1) != 0 ? 1 : -1, (corner & 2) != 0 ? 1 : -1, (corner & 4) != 0 ? 1 : -1))));
                return world;
            }
        }

        internal abstract Bounds LocalBounds { get; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds { get { return new Bounds(center, size); } }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        internal override Bounds LocalBounds { get { return new Bounds(center, Vector3.one * radius * 2f); } }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override Bounds LocalBounds
        {
            get
            {
                Vector3 size = Vector3.one * radius * 2f;
                size[direction] = Mathf.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBounds { get { return sharedMesh ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero); } }
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction triggers)
        {
            return Engine.AllComponents().OfType<Collider>().Where(c => c.enabled && c.gameObject.activeInHierarchy &&
                (mask & (1 << c.gameObject.layer)) != 0 && (!c.isTrigger || triggers != QueryTriggerInteraction.Ignore));
        }

        /// <summary>
        /// Empty body: Unity pushes pending transform changes into its physics scene, but here
        /// every query reads collider bounds from the transforms at the moment it runs.
        /// </summary>
        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            return Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        /// <summary>The nearest collider whose world box the ray enters within the distance.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            direction = direction.normalized;
            float best = maxDistance;
            bool found = false;
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
            {
                // Each collider is tested as its world axis-aligned box, not its real sphere,
                // capsule or mesh shape as in Unity, and a ray starting inside a box hits it at
                // distance 0, whereas Unity's raycast does not detect colliders that contain its
                // origin.
                if (!Enter(collider.bounds, origin, direction, out float distance, out Vector3 normal) || distance > best) continue;
                best = distance;
                found = true;
                hitInfo = new RaycastHit { point = origin + direction * distance, normal = normal, distance = distance, collider = collider };
            }
            return found;
        }

        // Slab test against an axis-aligned box; a ray starting inside reports distance 0.
        private static bool Enter(Bounds box, Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = -direction;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axisHit = -1;
            for (int axis = 0; axis < 3; axis++)
            {
                float start = origin[axis], step = direction[axis], min = box.min[axis], max = box.max[axis];
                if (Mathf.Abs(step) < 1e-8f)
                {
                    if (start < min || start > max) return false;
                    continue;
                }
                float t1 = (min - start) / step, t2 = (max - start) / step;
                if (t1 > t2) { float swap = t1; t1 = t2; t2 = swap; }
                if (t1 > near) { near = t1; axisHit = axis; }
                far = Mathf.Min(far, t2);
                if (near > far) return false;
            }
            if (far < 0f) return false;
            distance = Mathf.Max(0f, near);
            if (near >= 0f && axisHit >= 0)
            {
                normal = Vector3.zero;
                Vector3 face = Vector3.zero;
                face[axisHit] = direction[axisHit] > 0 ? -1f : 1f;
                normal = face;
            }
            return true;
        }

        private static Bounds QueryBox(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            var box = new Bounds(center, Vector3.zero);
            for (int corner = 0; corner < 8; corner++)
                box.Encapsulate(center + orientation * Vector3.Scale(halfExtents,
                    new Vector3((corner & 1) != 0 ? 1 : -1, (corner & 2) != 0 ? 1 : -1, (corner & 4) != 0 ? 1 : -1)));
            return box;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Bounds query = QueryBox(center, halfExtents, orientation);
            // The rotated query box is widened to its axis-aligned bounds and tested against
            // collider bounds rather than shapes, so it can report colliders that Unity's exact
            // overlap would not.
            return Candidates(layerMask, queryTriggerInteraction).Where(c => c.bounds.Intersects(query)).ToArray();
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask)
        {
            return OverlapBoxNonAlloc(center, halfExtents, results, orientation, mask, QueryTriggerInteraction.UseGlobal);
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Fill(OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction), results);
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = Candidates(layerMask, queryTriggerInteraction)
                .Where(c => (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
            return Fill(hits, results);
        }

        private static int Fill(Collider[] hits, Collider[] results)
        {
            int count = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, count);
            return count;
        }
    }
}
