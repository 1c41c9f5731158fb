// Plain stand-in for the Unity engine (UnityEngine), written from what PlsCollapse calls; no copy of
// the real one. Transforms are flat (world values are set directly), and the physics world is every
// enabled collider on an active GameObject, tested by its world axis-aligned box.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private string ownName;

        public virtual string name
        {
            get => ownName;
            set => ownName = value;
        }

        /// <summary>
        /// Only tests for null; in Unity a destroyed object also converts to false.
        /// </summary>
        public static implicit operator bool(Object obj) => (object)obj != null;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public int layer;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Adds the component and, as Unity does, runs its Awake at once.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            if (component is Collider collider)
            {
                Physics.World.Add(collider);
            }
            // Awake runs even on an inactive GameObject, whereas Unity delays it until the object
            // becomes active.
            typeof(T).GetMethod("Awake", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>() where T : Component =>
            GetComponent<T>() ?? transform.parent?.gameObject.GetComponentInParent<T>();

        /// <summary>
        /// Inactive children are included; Unity's GetComponentsInChildren without includeInactive
        /// skips them.
        /// </summary>
        public T[] GetComponentsInChildren<T>() where T : Component =>
            Components.OfType<T>().Concat(transform.Children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name => gameObject.name;

        public T GetComponentInParent<T>() where T : Component => gameObject.GetComponentInParent<T>();

        public T[] GetComponentsInChildren<T>() where T : Component => gameObject.GetComponentsInChildren<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 lossyScale = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.Children.Remove(this);
                parentTransform = value;
                value?.Children.Add(this);
            }
        }

        public Transform root => parent == null ? this : parent.root;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);
    }

    public class Rigidbody : Component
    {
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        /// <summary>The collider's own shape, before its transform.</summary>
        internal abstract Bounds Shape { get; }

        internal bool InWorld => enabled && gameObject.activeInHierarchy;

        /// <summary>
        /// Computed even for a disabled collider or an inactive object, for which Unity returns an
        /// empty box.
        /// </summary>
        public Bounds bounds => Physics.Hull(Shape, transform.TransformPoint);

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>As in Unity, a ray that starts inside the collider does not hit it.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!InWorld)
            {
                return false;
            }
            var b = bounds;
            var near = float.NegativeInfinity;
            var far = float.PositiveInfinity;
            for (var i = 0; i < 3; i++)
            {
                float o = ray.origin[i], d = ray.direction[i];
                if (d == 0f)
                {
                    if (o < b.min[i] || o > b.max[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (b.min[i] - o) / d, t2 = (b.max[i] - o) / d;
                near = Mathf.Max(near, Mathf.Min(t1, t2));
                far = Mathf.Min(far, Mathf.Max(t1, t2));
            }
            if (near < 0f || near > far || near > maxDistance)
            {
                return false;
            }
            hitInfo = new RaycastHit { point = ray.origin + ray.direction * near, distance = near, collider = this };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds Shape => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        /// <summary>
        /// The sphere is tested as its enclosing cube, so corners outside the sphere still overlap
        /// and get hit; Unity tests the true sphere.
        /// </summary>
        internal override Bounds Shape => new Bounds(center, Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;

        internal override Bounds Shape
        {
            get
            {
                var size = Vector3.one * (radius * 2f);
                size[direction] = Mathf.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        /// <summary>
        /// Without a mesh this is a zero-size box at the object's position, which still counts in
        /// overlaps here; in Unity a mesh collider with no mesh collides with nothing.
        /// </summary>
        internal override Bounds Shape => sharedMesh != null ? sharedMesh.bounds : default;
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public static class Physics
    {
        internal static readonly List<Collider> World = new List<Collider>();

        /// <summary>The world axis-aligned box around a local box carried into the world.</summary>
        internal static Bounds Hull(Bounds local, Func<Vector3, Vector3> toWorld)
        {
            var min = Vector3.one * float.PositiveInfinity;
            var max = Vector3.one * float.NegativeInfinity;
            for (var i = 0; i < 8; i++)
            {
                var corner = toWorld(local.center + Vector3.Scale(local.extents, new Vector3(i % 2 * 2 - 1, i / 2 % 2 * 2 - 1, i / 4 * 2 - 1)));
                min = Vector3.Min(min, corner);
                max = Vector3.Max(max, corner);
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }

        private static IEnumerable<Collider> InMask(int layerMask) =>
            World.Where(c => c.InWorld && (layerMask & (1 << c.gameObject.layer)) != 0);

        /// <summary>Takes the box's own axis-aligned hull; touching faces count.</summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask)
        {
            var box = Hull(new Bounds(Vector3.zero, halfExtents * 2f), p => center + orientation * p);
            var count = 0;
            foreach (var collider in InMask(layerMask))
            {
                var b = collider.bounds;
                if (count < results.Length && b.min.x <= box.max.x && b.max.x >= box.min.x && b.min.y <= box.max.y &&
                    b.max.y >= box.min.y && b.min.z <= box.max.z && b.max.z >= box.min.z)
                {
                    results[count++] = collider;
                }
            }
            return count;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            var found = false;
            // The direction is used as given, so distances and maxDistance are in multiples of its
            // length; Unity normalises the direction and measures in world units.
            var ray = new Ray(origin, direction);
            foreach (var collider in InMask(layerMask))
            {
                if (collider.Raycast(ray, out var hit, maxDistance) && (!found || hit.distance < hitInfo.distance))
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }
    }

    public struct LayerMask
    {
        private static readonly string[] Names = { "Default", "terrain", "static_solid" };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (mask, i) => mask | 1 << i);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);

        public float this[int index]
        {
            // Any index other than 0 or 1 reads z, and the setter writes z; Unity throws
            // IndexOutOfRangeException for indices outside 0 to 2.
            get => index == 0 ? x : index == 1 ? y : z;
            set
            {
                if (index == 0) x = value;
                else if (index == 1) y = value;
                else z = value;
            }
        }

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y), Mathf.Max(a.z, b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        /// <summary>
        /// Prints full floats in the current culture; Unity rounds each part to a fixed number of
        /// decimals.
        /// </summary>
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Rotates the point: v + 2w(q x v) + 2q x (q x v).</summary>
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Cross(u, v) * 2f;
            return v + t * q.w + Cross(u, t);
        }

        private static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
    }
}
