// Stand-in for the engine's physics queries and camera (UnityEngine.Collider, Physics, Camera):
// colliders are boxes in world space, centred on their transform with a size; rays, lines and
// spheres test the enabled colliders of active objects whose layer is in the mask, nearest first.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// <summary>
        /// This stub ignores the transform's rotation and scale, while the engine's collider bounds
        /// grow to enclose the rotated, scaled shape.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position + center, size);

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (Collider collider in Live(layerMask, queryTriggerInteraction))
            {
                if (!collider.bounds.IntersectRay(ray, out float distance) || distance > maxDistance) continue;
                if (found && distance >= hitInfo.distance) continue;
                hitInfo = new RaycastHit { point = ray.GetPoint(distance), distance = distance, collider = collider };
                found = true;
            }
            return found;
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(new Ray(start, end - start), out hitInfo, Vector3.Distance(start, end), layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            foreach (Collider collider in Live(layerMask, queryTriggerInteraction))
            {
                if (count == results.Length) break;
                if (Vector3.Distance(collider.ClosestPoint(position), position) <= radius) results[count++] = collider;
            }
            return count;
        }

        private static IEnumerable<Collider> Live(int layerMask, QueryTriggerInteraction triggers) =>
            GameObject.All.Where(go => go.activeInHierarchy && (layerMask & (1 << go.layer)) != 0)
                .SelectMany(go => go.Components).OfType<Collider>()
                .Where(c => c.enabled && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float aspect = 16f / 9f;

        // x and y run 0..1 across the view, z is the depth in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            // A point behind the camera is divided by a tiny depth in this stub, so its x and y
            // grow very large.
            float halfHeight = Mathf.Max(1e-4f, local.z) * (float)System.Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(0.5f + local.x / (2f * halfHeight * aspect), 0.5f + local.y / (2f * halfHeight), local.z);
        }
    }
}
