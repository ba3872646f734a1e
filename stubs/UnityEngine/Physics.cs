// Stand-in for Unity's physics API: rigidbodies that keep and integrate their velocities, forces
// by ForceMode, joints that only hold their settings, colliders, collisions that the host's part
// sends, layers, and raycasts against box colliders. No gravity, contacts or solver are simulated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }

    public class Rigidbody : Component
    {
        private bool m_sleeping;

        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public Vector3 centerOfMass { get; set; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public Vector3 GetPointVelocity(Vector3 point) => linearVelocity + Vector3.Cross(angularVelocity, point - worldCenterOfMass);

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            linearVelocity += Change(force, mode);
            m_sleeping = false;
        }

        /// <summary>The stand-in takes the mass as the moment of inertia about every axis.</summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            angularVelocity += Change(torque, mode);
            m_sleeping = false;
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        private Vector3 Change(Vector3 v, ForceMode mode) => mode switch
        {
            ForceMode.Force => v / mass * Time.fixedDeltaTime,
            ForceMode.Acceleration => v * Time.fixedDeltaTime,
            ForceMode.Impulse => v / mass,
            _ => v,
        };

        public void WakeUp() => m_sleeping = false;
        /// <summary>
        /// A body never falls asleep in this stub, because m_sleeping is only ever set to false, so
        /// IsSleeping always returns false; Unity puts slow bodies to sleep on its own.
        /// </summary>
        public bool IsSleeping() => m_sleeping;

        /// <summary>Moves every live body by its velocities, with its damping.</summary>
        internal static void Integrate(float dt)
        {
            foreach (var body in Alive<Rigidbody>().Where(b => b.gameObject.activeInHierarchy).ToArray())
            {
                if (body.m_sleeping) continue;
                body.position += body.linearVelocity * dt;
                var w = body.angularVelocity;
                if (w.sqrMagnitude > 0f)
                    body.transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * body.transform.rotation;
                body.linearVelocity /= 1f + body.linearDamping * dt;
                body.angularVelocity /= 1f + body.angularDamping * dt;
            }
        }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
    }

    public class ConfigurableJoint : Joint { }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) => this.name = name;

        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }

        internal bool Live => enabled && !m_destroyed && gameObject.activeInHierarchy;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>The ray against this box in its own space; a ray starting inside misses.</summary>
        internal bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var o = transform.InverseTransformPoint(origin) - center;
            var d = transform.InverseTransformPoint(origin + direction) - transform.InverseTransformPoint(origin);
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, half = { size.x / 2f, size.y / 2f, size.z / 2f };
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            var normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-9f)
                {
                    if (Math.Abs(os[i]) > half[i]) return false;
                    continue;
                }
                float t1 = (-half[i] - os[i]) / ds[i], t2 = (half[i] - os[i]) / ds[i];
                if (Math.Min(t1, t2) > near)
                {
                    near = Math.Min(t1, t2);
                    normal = Vector3.zero;
                    if (i == 0) normal.x = -Math.Sign(ds[i]); else if (i == 1) normal.y = -Math.Sign(ds[i]); else normal.z = -Math.Sign(ds[i]);
                }
                far = Math.Min(far, Math.Max(t1, t2));
            }
            if (near < 0f || near > far || near > maxDistance) return false;
            hit = new RaycastHit
            {
                collider = this,
                distance = near,
                point = origin + direction * near,
                normal = (transform.rotation * normal).normalized,
            };
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public int direction { get; set; } = 1;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public float distance { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
    }

    public struct ContactPoint
    {
        /// <summary>Stand-in constructor, for the host's part to send a contact.</summary>
        public ContactPoint(Vector3 point, Vector3 normal, Collider thisCollider, Collider otherCollider)
        {
            this.point = point;
            this.normal = normal;
            this.thisCollider = thisCollider;
            this.otherCollider = otherCollider;
        }

        public Vector3 point { get; }
        public Vector3 normal { get; }
        public Collider thisCollider { get; }
        public Collider otherCollider { get; }
    }

    public class Collision
    {
        private readonly ContactPoint[] m_contacts;

        /// <summary>Stand-in constructor, for the host's part to send a collision.</summary>
        public Collision(Vector3 relativeVelocity, params ContactPoint[] contacts)
        {
            this.relativeVelocity = relativeVelocity;
            m_contacts = contacts;
        }

        public Vector3 relativeVelocity { get; }
        public int contactCount => m_contacts.Length;
        public ContactPoint GetContact(int index) => m_contacts[index];

        public int GetContacts(List<ContactPoint> contacts)
        {
            contacts.Clear();
            contacts.AddRange(m_contacts);
            return m_contacts.Length;
        }
    }

    /// <summary>The game's layer names, at fixed numbers.</summary>
    public struct LayerMask
    {
        private static readonly string[] s_names = new string[32];

        static LayerMask()
        {
            foreach (var (name, layer) in new[] { ("Default", 0), ("Water", 4), ("UI", 5), ("effect", 8), ("character", 9),
                ("piece", 10), ("terrain", 11), ("item", 12), ("static_solid", 15), ("Default_small", 16), ("vehicle", 28) })
                s_names[layer] = name;
        }

        public static int NameToLayer(string layerName) => Array.IndexOf(s_names, layerName);

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        private static IEnumerable<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            direction = direction.normalized;
            foreach (var box in Object.Alive<BoxCollider>())
            {
                if (!box.Live || (layerMask & 1 << box.gameObject.layer) == 0) continue;
                if (box.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                if (box.Raycast(origin, direction, maxDistance, out var hit)) yield return hit;
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).OrderBy(h => h.distance).FirstOrDefault();
            return hitInfo.collider != null;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            foreach (var hit in Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).OrderBy(h => h.distance).Take(results.Length))
                results[count++] = hit;
            return count;
        }
    }
}
