// Stand-in for UnityEngine's physics queries: box and sphere colliders, ray casts and layers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit { public Collider collider; public Vector3 point, normal; public float distance; }

    public abstract class Collider : Component
    {
        public bool enabled = true, isTrigger;
        internal abstract bool Cast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override bool Cast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            distance = 0; normal = default;
            Vector3 s = transform.lossyScale; Quaternion inverse = Quaternion.Inverse(transform.rotation);
            Vector3 o = inverse * (origin - transform.position), d = inverse * direction;
            float[] lo = { center.x - size.x / 2, center.y - size.y / 2, center.z - size.z / 2 }, hi = { center.x + size.x / 2, center.y + size.y / 2, center.z + size.z / 2 };
            float[] oo = { o.x / s.x, o.y / s.y, o.z / s.z }, dd = { d.x / s.x, d.y / s.y, d.z / s.z };
            float near = float.NegativeInfinity, far = float.PositiveInfinity; int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dd[i]) < 1e-9f) { if (oo[i] < lo[i] || oo[i] > hi[i]) return false; continue; }
                float t1 = (lo[i] - oo[i]) / dd[i], t2 = (hi[i] - oo[i]) / dd[i];
                float enter = Math.Min(t1, t2), exit = Math.Max(t1, t2);
                if (enter > near) { near = enter; axis = i; sign = dd[i] > 0 ? -1 : 1; }
                far = Math.Min(far, exit);
            }
            if (axis < 0 || near > far || near < 0) return false;
            Vector3 local = new(axis == 0 ? sign / s.x : 0, axis == 1 ? sign / s.y : 0, axis == 2 ? sign / s.z : 0);
            distance = near; normal = (transform.rotation * local).normalized;
            return true;
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center; public float radius = .5f;
        internal override bool Cast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            distance = 0; normal = default;
            Vector3 s = transform.lossyScale, c = transform.TransformPoint(center), m = origin - c;
            float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            float b = Vector3.Dot(m, direction), k = m.sqrMagnitude - r * r;
            if (k < 0 || b > 0) return false;
            float disc = b * b - k; if (disc < 0) return false;
            distance = -b - MathF.Sqrt(disc); normal = (origin + direction * distance - c).normalized;
            return true;
        }
    }

    public static class Physics
    {
        /// <summary>
        /// The default mask of all bits hits colliders on every layer, whereas Unity's default
        /// skips the Ignore Raycast layer.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = ~0, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            direction = direction.normalized; var hits = new List<RaycastHit>();
            foreach (Collider c in Object.FindObjectsByType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && query == QueryTriggerInteraction.Ignore)) continue;
                if (c.Cast(origin, direction, out float distance, out Vector3 normal) && distance <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = distance, normal = normal, point = origin + direction * distance });
            }
            return hits.ToArray();
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = ~0, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, query);
            hit = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }
    }

    public static class LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        /// <summary>
        /// Only these built-in names are known, so any project-defined layer name gives -1 here,
        /// while Unity resolves it.
        /// </summary>
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
    }
}
