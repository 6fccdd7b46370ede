// Stand-in for Unity (UnityEngine): rigid bodies stepped on Engine.PhysicsStep, with box sweeps and collision messages.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1 }
    public enum RigidbodyInterpolation { None, Interpolate }
    public enum CollisionDetectionMode { ContinuousSpeculative = 3 }

    [Flags]
    public enum RigidbodyConstraints { FreezeRotation = 112 }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Every grounded body loses horizontal speed at this fixed rate whatever its colliders are
        /// made of, unlike Unity, where friction comes from the colliders' physic materials.
        /// </summary>
        private const float Friction = 6f;
        private static readonly Dictionary<Type, MethodInfo> Handlers = new();
        public bool isKinematic;
        public bool useGravity = true;
        public bool detectCollisions = true;
        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public float maxAngularVelocity = 7f;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        /// <summary>
        /// interpolation and collisionDetectionMode are stored but never read by the step, unlike
        /// Unity, where they decide how the transform is smoothed between steps and how fast bodies
        /// are checked for contacts.
        /// </summary>
        public RigidbodyInterpolation interpolation;
        public RigidbodyConstraints constraints;
        public CollisionDetectionMode collisionDetectionMode;
        private Vector3? movePosition;
        private Collider[] touching = Array.Empty<Collider>();

        static Rigidbody() { Engine.PhysicsStep += Step; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => Shape(out Box box) ? box.Center : transform.position;

        public void MovePosition(Vector3 position) => movePosition = position;

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            Vector3 change = Change(force, mode);
            velocity += change;
            // The angular change is the cross product of lever arm and velocity change, with no
            // inertia tensor, where Unity divides the torque by the body's inertia tensor.
            angularVelocity = Vector3.ClampMagnitude(
                angularVelocity + Vector3.Cross(position - worldCenterOfMass, change), maxAngularVelocity);
        }

        private Vector3 Change(Vector3 force, ForceMode mode)
        {
            float m = Mathf.Max(mass, 1e-4f);
            return mode == ForceMode.Impulse ? force / m : force / m * Time.fixedDeltaTime;
        }

        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool any = false;
            foreach (Collider own in Parts())
            {
                // Sweeps each collider's world-aligned box rather than its real shape as Unity
                // does, so a rotated or round collider can report a hit sooner than in Unity.
                Box box = own.WorldBox();
                foreach (RaycastHit hit in Physics.Cast(box.Center, box.Extents, direction, maxDistance,
                             Physics.AllLayers, queryTriggerInteraction, true, this))
                    if (!any || hit.distance < hitInfo.distance) { hitInfo = hit; any = true; }
            }
            return any;
        }

        private List<Collider> Parts()
        {
            var parts = new List<Collider>();
            foreach (Collider c in GetComponentsInChildren<Collider>())
                if (c.enabled && !c.isTrigger && c.attachedRigidbody == this) parts.Add(c);
            return parts;
        }

        private bool Shape(out Box box)
        {
            box = default;
            bool any = false;
            foreach (Collider c in Parts())
            {
                box = any ? box.Union(c.WorldBox()) : c.WorldBox();
                any = true;
            }
            return any;
        }

        private static void Step(float dt)
        {
            foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>())
                if (body) body.Simulate(dt);
        }

        private void Simulate(float dt)
        {
            bool moved = movePosition.HasValue;
            if (moved) transform.position = movePosition.Value;
            movePosition = null;
            if (isKinematic || moved)
            {
                touching = Array.Empty<Collider>();
                return;
            }
            if (useGravity) velocity += Physics.gravity * dt;
            velocity *= Mathf.Clamp01(1f - drag * dt);
            angularVelocity *= Mathf.Clamp01(1f - angularDrag * dt);
            for (int i = 0; i < 3; i++)
            {
                if ((constraints & (RigidbodyConstraints)(2 << i)) != 0) velocity = Box.Set(velocity, i, 0f);
                if ((constraints & (RigidbodyConstraints)(16 << i)) != 0) angularVelocity = Box.Set(angularVelocity, i, 0f);
            }
            var now = new List<Collider>();
            bool grounded = false;
            // Contacts are solved one axis at a time on world-aligned boxes, y first, and only
            // zero the velocity on that axis, so impacts never bounce or spin a body, unlike
            // Unity's physics engine.
            foreach (int axis in new[] { 1, 0, 2 }) grounded |= MoveAxis(axis, Box.Get(velocity, axis) * dt, now);
            if (grounded)
            {
                Vector3 flat = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), Vector3.zero, Friction * dt);
                velocity = new Vector3(flat.x, velocity.y, flat.z);
                angularVelocity = Vector3.MoveTowards(angularVelocity, Vector3.zero, Friction * dt);
            }
            if (angularVelocity.sqrMagnitude > 1e-8f)
                transform.rotation = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity.normalized) *
                    transform.rotation;
            touching = now.ToArray();
        }

        // Moves along one axis up to the nearest collider ahead; true when it came to rest on something below.
        private bool MoveAxis(int axis, float delta, List<Collider> now)
        {
            if (Mathf.Abs(delta) < 1e-7f) return false;
            List<Collider> parts = detectCollisions ? Parts() : new List<Collider>();
            float travel = Mathf.Abs(delta), sign = Mathf.Sign(delta);
            Collider hit = null, mine = null;
            foreach (Collider own in parts)
            {
                Box a = own.WorldBox();
                foreach (Collider other in Physics.Candidates(Physics.AllLayers, QueryTriggerInteraction.Ignore))
                {
                    if (other.attachedRigidbody == this) continue;
                    Box b = other.WorldBox();
                    if (!Across(a, b, axis)) continue;
                    float gap = sign > 0f ? Box.Get(b.Lo, axis) - Box.Get(a.Hi, axis) : Box.Get(a.Lo, axis) - Box.Get(b.Hi, axis);
                    if (gap < -0.01f || gap > travel) continue;
                    travel = Mathf.Max(0f, gap);
                    hit = other;
                    mine = own;
                }
            }
            transform.position += Box.Set(Vector3.zero, axis, sign * travel);
            if (hit == null) return false;
            now.Add(hit);
            Vector3 before = velocity;
            velocity = Box.Set(velocity, axis, 0f);
            if (Array.IndexOf(touching, hit) < 0) Enter(mine, hit, before);
            return axis == 1 && sign < 0f;
        }

        private static bool Across(Box a, Box b, int axis)
        {
            for (int i = 0; i < 3; i++)
                if (i != axis && (Box.Get(a.Lo, i) >= Box.Get(b.Hi, i) || Box.Get(b.Lo, i) >= Box.Get(a.Hi, i))) return false;
            return true;
        }

        // Sent once the contact is resolved, as the engine does; relativeVelocity keeps the velocities from before it.
        private void Enter(Collider mine, Collider other, Vector3 before)
        {
            Rigidbody otherBody = other.attachedRigidbody;
            Vector3 relative = before - (otherBody ? otherBody.velocity : Vector3.zero);
            var toOther = new Collision { collider = mine, relativeVelocity = relative };
            var toSelf = new Collision { collider = other, relativeVelocity = -relative };
            Send(gameObject, toSelf);
            if (mine.gameObject != gameObject) Send(mine.gameObject, toSelf);
            Send(other.gameObject, toOther);
            if (otherBody && otherBody.gameObject != other.gameObject) Send(otherBody.gameObject, toOther);
        }

        private static void Send(GameObject target, Collision collision)
        {
            foreach (MonoBehaviour behaviour in target.GetComponents<MonoBehaviour>())
            {
                Type type = behaviour.GetType();
                if (!Handlers.TryGetValue(type, out MethodInfo method))
                {
                    // Only OnCollisionEnter is looked up; this stub never sends OnCollisionStay,
                    // OnCollisionExit or trigger messages, which Unity does.
                    for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                        method = t.GetMethod("OnCollisionEnter", BindingFlags.Instance | BindingFlags.Public |
                            BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { typeof(Collision) }, null);
                    Handlers[type] = method;
                }
                if (method == null || !behaviour) continue;
                try { method.Invoke(behaviour, new object[] { collision }); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }
    }
}
