// Stand-in for the Unity engine's physics queries (no engine on this machine): colliders with world
// bounds, and raycasts and box overlaps against the enabled, solid colliders of active objects on the
// masked layers. Every collider is tested as an oriented box (a sphere as a sphere).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        /// <summary>The collider's box in its own transform's space.</summary>
        internal virtual Bounds LocalBox() { return new Bounds(Vector3.zero, Vector3.zero); }

        /// <summary>World-space centre, unit axes and half sizes of the oriented box.</summary>
        internal void Box(out Vector3 centre, out Vector3[] axes, out Vector3 half)
        {
            Bounds b = LocalBox();
            Transform t = transform;
            Vector3 s = t.lossyScale;
            centre = t.TransformPoint(b.center);
            Quaternion r = t.rotation;
            axes = new[] { r * Vector3.right, r * Vector3.up, r * Vector3.forward };
            half = new Vector3(Mathf.Abs(b.extents.x * s.x), Mathf.Abs(b.extents.y * s.y), Mathf.Abs(b.extents.z * s.z));
        }

        /// <summary>The world-space axis-aligned box around the collider.</summary>
        public Bounds bounds
        {
            get
            {
                Vector3 c, h;
                Vector3[] ax;
                Box(out c, out ax, out h);
                Vector3 ext = new Vector3(
                    Mathf.Abs(ax[0].x) * h.x + Mathf.Abs(ax[1].x) * h.y + Mathf.Abs(ax[2].x) * h.z,
                    Mathf.Abs(ax[0].y) * h.x + Mathf.Abs(ax[1].y) * h.y + Mathf.Abs(ax[2].y) * h.z,
                    Mathf.Abs(ax[0].z) * h.x + Mathf.Abs(ax[1].z) * h.y + Mathf.Abs(ax[2].z) * h.z);
                return new Bounds(c, ext * 2f);
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        internal override Bounds LocalBox() { return new Bounds(center, size); }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;

        internal override Bounds LocalBox() { return new Bounds(center, Vector3.one * radius * 2f); }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        public float height = 2f;
        /// <summary>0, 1 or 2: the capsule's axis is x, y or z.</summary>
        public int direction = 1;

        internal override Bounds LocalBox()
        {
            Vector3 size = Vector3.one * radius * 2f;
            size[direction] = Mathf.Max(height, radius * 2f);
            return new Bounds(center, size);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;

        internal override Bounds LocalBox() { return sharedMesh != null ? sharedMesh.bounds : base.LocalBox(); }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        /// <summary>
        /// Always the collider's own transform here; Unity gives the attached Rigidbody's transform
        /// when the collider has one, and the collider's only otherwise.
        /// </summary>
        public Transform transform { get { return collider != null ? collider.transform : null; } }
    }

    public struct LayerMask
    {
        /// <summary>
        /// Only these layers have names here, so NameToLayer gives -1 and GetMask adds nothing for
        /// TransparentFX, Ignore Raycast, Water and UI, which Unity always names.
        /// </summary>
        private static readonly Dictionary<int, string> s_names = new Dictionary<int, string>
        {
            { 0, "Default" }, { 9, "character" }, { 10, "piece" }, { 11, "terrain" }, { 15, "static_solid" },
            { 16, "piece_nonsolid" }, { 20, "Default_small" }, { 28, "vehicle" }
        };

        public int value;

        public static implicit operator int(LayerMask m) { return m.value; }

        public static string LayerToName(int layer)
        {
            string n;
            return s_names.TryGetValue(layer, out n) ? n : "";
        }

        public static int NameToLayer(string name)
        {
            foreach (KeyValuePair<int, string> kv in s_names)
                if (kv.Value == name) return kv.Key;
            return -1;
        }

        /// <summary>Unknown names add nothing.</summary>
        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        private static IEnumerable<Collider> Candidates(int layerMask)
        {
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                if (c.enabled && !c.isTrigger && (layerMask & (1 << c.gameObject.layer)) != 0) yield return c;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = default(RaycastHit);
            bool any = false;
            foreach (RaycastHit h in RaycastAll(origin, direction, maxDistance, layerMask))
                if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            RaycastHit hit;
            return Raycast(origin, direction, out hit, maxDistance, layerMask);
        }

        /// <summary>Every collider the ray enters within maxDistance, in no set order. A ray that starts inside a collider does not hit it.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return hits.ToArray();
            foreach (Collider c in Candidates(layerMask))
            {
                float dist;
                Vector3 normal;
                // A ray that only clips a capsule's box corner hits here, unlike Unity, which
                // tests the rounded ends; mesh colliders likewise hit on their bounds, not their
                // triangles.
                bool hit = c is SphereCollider s ? RaySphere(s, origin, dir, out dist, out normal) : RayBox(c, origin, dir, out dist, out normal);
                if (hit && dist <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = dist, point = origin + dir * dist, normal = normal });
            }
            return hits.ToArray();
        }

        private static bool RayBox(Collider c, Vector3 origin, Vector3 dir, out float dist, out Vector3 normal)
        {
            Vector3 centre, half;
            Vector3[] axes;
            c.Box(out centre, out axes, out half);
            dist = 0f;
            normal = Vector3.zero;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            Vector3 d = origin - centre;
            for (int i = 0; i < 3; i++)
            {
                float o = Vector3.Dot(d, axes[i]), v = Vector3.Dot(dir, axes[i]), h = half[i];
                if (Mathf.Abs(v) < 1e-9f)
                {
                    if (o < -h || o > h) return false;
                    continue;
                }
                float t1 = (-h - o) / v, t2 = (h - o) / v;
                Vector3 n = -axes[i] * Mathf.Sign(v);
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; }
                if (t1 > enter) { enter = t1; normal = n; }
                if (t2 < exit) exit = t2;
                if (enter > exit) return false;
            }
            if (enter < 0f) return false;
            dist = enter;
            return true;
        }

        private static bool RaySphere(SphereCollider s, Vector3 origin, Vector3 dir, out float dist, out Vector3 normal)
        {
            Vector3 scale = s.transform.lossyScale;
            float r = s.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            Vector3 c = s.transform.TransformPoint(s.center);
            Vector3 m = origin - c;
            float b = Vector3.Dot(m, dir), q = Vector3.Dot(m, m) - r * r;
            dist = 0f;
            normal = Vector3.zero;
            float disc = b * b - q;
            if (q <= 0f || b > 0f || disc < 0f) return false;
            dist = -b - Mathf.Sqrt(disc);
            normal = (origin + dir * dist - c).normalized;
            return true;
        }

        /// <summary>The colliders that overlap the oriented box (separating-axis test).</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers)
        {
            Vector3[] axes = { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
            List<Collider> found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask))
            {
                Vector3 oc, oh;
                Vector3[] oa;
                c.Box(out oc, out oa, out oh);
                // Spheres are tested here as their enclosing cube, so touching only its corners
                // counts as overlap, unlike Unity, which tests the round shape.
                if (BoxesOverlap(center, axes, halfExtents, oc, oa, oh)) found.Add(c);
            }
            return found.ToArray();
        }

        private static bool BoxesOverlap(Vector3 ca, Vector3[] aa, Vector3 ha, Vector3 cb, Vector3[] ab, Vector3 hb)
        {
            List<Vector3> tests = new List<Vector3>(aa);
            tests.AddRange(ab);
            foreach (Vector3 a in aa)
                foreach (Vector3 b in ab)
                {
                    Vector3 x = Vector3.Cross(a, b);
                    if (x.sqrMagnitude > 1e-8f) tests.Add(x.normalized);
                }
            Vector3 d = cb - ca;
            foreach (Vector3 axis in tests)
            {
                float ra = Mathf.Abs(Vector3.Dot(aa[0], axis)) * ha.x + Mathf.Abs(Vector3.Dot(aa[1], axis)) * ha.y + Mathf.Abs(Vector3.Dot(aa[2], axis)) * ha.z;
                float rb = Mathf.Abs(Vector3.Dot(ab[0], axis)) * hb.x + Mathf.Abs(Vector3.Dot(ab[1], axis)) * hb.y + Mathf.Abs(Vector3.Dot(ab[2], axis)) * hb.z;
                if (Mathf.Abs(Vector3.Dot(d, axis)) > ra + rb) return false;
            }
            return true;
        }
    }
}
