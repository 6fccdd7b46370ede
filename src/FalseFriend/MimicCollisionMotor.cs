/*
 * Moves a kinematic capsule body with its own sweeps and overlap queries instead of letting the
 * physics engine simulate it. Initialize must run first; until it has stored a body and a capsule,
 * the public methods return the current position or false. Move and Fall follow the same order.
 * First Recover pushes the body out of any overlaps. Then Sweep moves it along the clamped
 * displacement in up to three sliding passes, and only Move steps up ledges and snaps to the
 * ground. CanOccupy checks the result, and MovePosition applies it. Shape and ColliderPose turn
 * any root position into capsule geometry, so every query can test a pose the body does not occupy
 * yet.
 */
using UnityEngine;

namespace FalseFriend
{
    /// <summary>
    /// Collision-aware movement for the AI body.
    /// </summary>
    public sealed class MimicCollisionMotor : MonoBehaviour
    {
        /// <summary>
        /// Clearance kept between the capsule and other geometry: queries use the radius minus
        /// Skin, and travel stops Skin short of each hit.
        /// </summary>
        private const float Skin = 0.015f;
        private const float StepHeight = 0.30f;
        private const float GroundSnap = 0.30f;
        /// <summary>
        /// Caps both the movement per second in Move and the fall speed in Fall; with dt at its 0.1
        /// cap, one call moves at most 1.2 units.
        /// </summary>
        private const float MaximumSpeed = 12f;
        /// <summary>
        /// Total distance that one Recover call may push the body out of overlaps, shared across
        /// its passes.
        /// </summary>
        private const float MaximumRecovery = 0.30f;
        /// <summary>
        /// The hit and overlap buffers are shared by all queries; a result count that fills a
        /// buffer is treated as blocked rather than trusted.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[32];
        private readonly Collider[] overlaps = new Collider[32];
        /// <summary>
        /// Parallel to nextPushAt: the instance ids of recently pushed bodies, paired by index with
        /// the unscaled time before which each may not be pushed again; nextPushSlot is the ring
        /// index that receives the next new id.
        /// </summary>
        private readonly int[] pushedBodies = new int[32];
        private readonly float[] nextPushAt = new float[32];
        private int nextPushSlot;
        private Rigidbody body;
        private CapsuleCollider capsule;
        /// <summary>
        /// Vertical speed carried between Fall calls, with negative meaning down; Move and Teleport
        /// reset it to zero.
        /// </summary>
        private float fallSpeed;

        /// <summary>
        /// Nearest hit copied out of the shared hits buffer, so later casts, such as those in
        /// TryStep, cannot overwrite it.
        /// </summary>
        private struct Contact
        {
            internal Collider Collider;
            internal Vector3 Point;
            internal Vector3 Normal;
            internal float Distance;
        }

        /// <summary>
        /// Stores the references even when they are null; the physics settings are applied only
        /// when a rigidbody exists.
        /// </summary>
        internal void Initialize(Rigidbody rigidbody, CapsuleCollider collider)
        {
            body = rigidbody;
            capsule = collider;
            fallSpeed = 0f;
            if (!body)
            {
                return;
            }
            body.isKinematic = true;
            body.useGravity = false;
            body.detectCollisions = true;
            body.constraints = RigidbodyConstraints.FreezeRotation;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        }

        /// <summary>
        /// Moves toward desiredRoot and returns the final position. For example, with dt 0.016 the
        /// displacement is clamped to 12 × 0.016 = 0.192 units.
        /// </summary>
        internal Vector3 Move(
            Vector3 desiredRoot,
            float dt,
            bool pushProps = true)
        {
            if (!body || !capsule)
            {
                return transform.position;
            }
            Vector3 start = body.position;
            if (!GameBridge.Finite(desiredRoot) || !GameBridge.Finite(dt) || dt <= 0f)
            {
                return start;
            }
            // Caps dt so that a long frame cannot produce a sweep longer than 1.2 units.
            dt = Mathf.Min(dt, 0.1f);
            // Recovering first means the delta and the sweep start from a pose that does not
            // overlap anything.
            Vector3 recovered = Recover(start);
            Vector3 delta = desiredRoot - recovered;
            delta = Vector3.ClampMagnitude(delta, MaximumSpeed * dt);
            Vector3 moved = Sweep(
                recovered,
                delta,
                dt,
                pushProps,
                true);
            // Snaps only when the move rises by no more than 0.02, so that upward motion is not
            // pulled back to the ground.
            if (delta.y <= 0.02f)
            {
                moved = SnapDown(moved, GroundSnap);
            }
            // If the final pose fails the check, the body falls back to the recovered pose rather
            // than to start, which keeps the depenetration.
            if (!CanOccupy(moved))
            {
                moved = recovered;
            }
            body.MovePosition(moved);
            fallSpeed = 0f;
            return moved;
        }

        /// <summary>
        /// Applies one step of gravity and sweeps straight along the vertical axis, with no pushing
        /// and no stepping.
        /// </summary>
        internal Vector3 Fall(float dt)
        {
            if (!body || !capsule)
            {
                return transform.position;
            }
            Vector3 start = body.position;
            if (!GameBridge.Finite(dt) || dt <= 0f)
            {
                return start;
            }
            dt = Mathf.Min(dt, 0.1f);
            Vector3 recovered = Recover(start);
            // Falls back to -9.81 when the configured gravity is near zero or points upward.
            float gravity = Physics.gravity.y < -0.1f ?
                Physics.gravity.y :
                -9.81f;
            // Example: from rest with gravity -9.81 and dt 0.02, fallSpeed becomes -0.196; it
            // never goes below -12.
            fallSpeed = Mathf.Max(-MaximumSpeed, fallSpeed + gravity * dt);
            Vector3 delta = Vector3.up * (fallSpeed * dt);
            Vector3 moved = Sweep(
                recovered,
                delta,
                dt,
                false,
                false);
            // The sweep stopped above the full fall distance, which means the body landed, so the
            // speed is reset. Example: with fallSpeed -5 and dt 0.02 the expected drop is 0.1;
            // stopping after 0.03 leaves moved.y above recovered.y - 0.099.
            if (moved.y > recovered.y + fallSpeed * dt + 0.001f)
            {
                fallSpeed = 0f;
            }
            if (!CanOccupy(moved))
            {
                moved = recovered;
                fallSpeed = 0f;
            }
            body.MovePosition(moved);
            return moved;
        }

        /// <summary>
        /// Uses a capsule shrunk by Skin and tolerates penetration up to 1.5 × Skin (0.0225), so
        /// resting contact with floors and walls still counts as free space.
        /// </summary>
        internal bool CanOccupy(Vector3 root)
        {
            if (!body || !capsule || !GameBridge.Finite(root))
            {
                return false;
            }
            Shape(root, out Vector3 a, out Vector3 b, out float radius);
            int count = Physics.OverlapCapsuleNonAlloc(
                a,
                b,
                Mathf.Max(0.02f, radius - Skin),
                overlaps,
                ~0,
                QueryTriggerInteraction.Ignore);
            // A full buffer may hide further overlaps, so the pose is reported as blocked.
            if (count >= overlaps.Length)
            {
                return false;
            }
            ColliderPose(
                root,
                out Vector3 position,
                out Quaternion rotation);
            for (int index = 0; index < count; index++)
            {
                Collider other = overlaps[index];
                if (!Obstacle(other))
                {
                    continue;
                }
                float depth;
                Vector3 direction;
                if (Physics.ComputePenetration(
                    capsule,
                    position,
                    rotation,
                    other,
                    other.transform.position,
                    other.transform.rotation,
                    out direction,
                    out depth) && depth > Skin * 1.5f)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Assigns body.position directly instead of calling MovePosition, and does so only when
        /// CanOccupy accepts the target.
        /// </summary>
        internal bool Teleport(Vector3 root)
        {
            if (!CanOccupy(root))
            {
                return false;
            }
            body.position = root;
            fallSpeed = 0f;
            return true;
        }

        /// <summary>
        /// Each pass casts Skin further than the remaining distance, advances to Skin short of the
        /// hit, and slides the leftover along the contact plane. Example: remaining (1,0,0) hits a
        /// wall with normal (-1,0,0) at 0.415; travel is 0.4, and the leftover (0.6,0,0) projects
        /// to zero, so the loop ends.
        /// </summary>
        private Vector3 Sweep(
            Vector3 start,
            Vector3 delta,
            float dt,
            bool pushProps,
            bool stepping)
        {
            Vector3 position = start;
            Vector3 remaining = delta;
            for (int pass = 0; pass < 3 && remaining.sqrMagnitude > 0.000001f; pass++)
            {
                float distance = remaining.magnitude;
                Vector3 direction = remaining / distance;
                if (!Cast(
                    position,
                    direction,
                    distance + Skin,
                    out Contact contact))
                {
                    position += remaining;
                    break;
                }
                float travel = Mathf.Clamp(
                    contact.Distance - Skin,
                    0f,
                    distance);
                position += direction * travel;
                Vector3 leftover = remaining - direction * travel;
                if (pushProps)
                {
                    Push(contact, remaining, dt);
                }
                // Stepping is tried only on the first pass, only when enabled (which Move does),
                // and only against steep faces whose normal.y is below 0.35.
                if (stepping &&
                    pass == 0 &&
                    contact.Normal.y < 0.35f &&
                    TryStep(position, leftover, out Vector3 stepped))
                {
                    return stepped;
                }
                remaining = Vector3.ProjectOnPlane(leftover, contact.Normal);
                // Projecting onto the plane cannot lengthen the vector; the clamp guarantees that
                // the slide never exceeds the leftover distance.
                remaining = Vector3.ClampMagnitude(remaining, leftover.magnitude);
            }
            return position;
        }

        /// <summary>
        /// Runs a chain of checks, and any failure returns false with result left at start. The
        /// body must stand on walkable ground, have headroom, fit when raised by StepHeight, and
        /// have a clear path ahead at that height. It must also find walkable ground below the
        /// advanced point and end no higher than StepHeight + Skin above start.
        /// </summary>
        private bool TryStep(
            Vector3 start,
            Vector3 remaining,
            out Vector3 result)
        {
            result = start;
            Vector3 horizontal = Vector3.ProjectOnPlane(
                remaining,
                Vector3.up);
            // Rejects a leftover that has no horizontal part, or one whose vertical part is larger
            // than a step.
            if (horizontal.sqrMagnitude < 0.00001f ||
                Mathf.Abs(remaining.y) > StepHeight + Skin)
            {
                return false;
            }
            // A normal.y of at least 0.6 corresponds to a slope of about 53 degrees or less.
            if (!Cast(start, Vector3.down, 0.1f + Skin, out Contact groundAhead) ||
                groundAhead.Normal.y < 0.6f ||
                Cast(start, Vector3.up, StepHeight + Skin, out Contact ceiling))
            {
                return false;
            }
            Vector3 raised = start + Vector3.up * StepHeight;
            if (!CanOccupy(raised))
            {
                return false;
            }
            float length = horizontal.magnitude;
            if (Cast(raised, horizontal / length, length + Skin, out Contact ahead))
            {
                return false;
            }
            Vector3 advanced = raised + horizontal;
            if (!Cast(advanced, Vector3.down, StepHeight + GroundSnap + Skin, out Contact ground) ||
                ground.Normal.y < 0.6f)
            {
                return false;
            }
            // Lowers the advanced pose onto the ground it found, keeping Skin of clearance.
            Vector3 stepped = advanced -
                Vector3.up * Mathf.Max(0f, ground.Distance - Skin);
            if (stepped.y > start.y + StepHeight + Skin || !CanOccupy(stepped))
            {
                return false;
            }
            result = stepped;
            return true;
        }

        /// <summary>
        /// Lowers the root onto walkable ground within the given distance; if no such ground is
        /// found, the root is returned unchanged.
        /// </summary>
        private Vector3 SnapDown(Vector3 root, float distance)
        {
            if (Cast(
                root,
                Vector3.down,
                distance + Skin,
                out Contact ground) &&
                ground.Normal.y >= 0.6f)
            {
                return root -
                    Vector3.up * Mathf.Max(0f, ground.Distance - Skin);
            }
            return root;
        }

        /// <summary>
        /// Returns the nearest obstacle hit of a capsule cast from root with the radius shrunk by
        /// Skin.
        /// </summary>
        private bool Cast(
            Vector3 root,
            Vector3 direction,
            float distance,
            out Contact closest)
        {
            closest = default;
            Shape(
                root,
                out Vector3 a,
                out Vector3 b,
                out float radius);
            int count = Physics.CapsuleCastNonAlloc(
                a,
                b,
                Mathf.Max(0.02f, radius - Skin),
                direction,
                hits,
                distance,
                ~0,
                QueryTriggerInteraction.Ignore);
            // A full buffer yields a contact at distance 0 facing back along the cast, so callers
            // treat the path as blocked.
            if (count >= hits.Length)
            {
                closest = new Contact
                {
                    Distance = 0f,
                    Normal = -direction,
                    Point = root
                };
                return true;
            }
            float closestDistance = float.PositiveInfinity;
            bool found = false;
            for (int index = 0; index < count; index++)
            {
                RaycastHit hit = hits[index];
                if (!Obstacle(hit.collider))
                {
                    continue;
                }
                // When the cast is not heading downward, walkable surfaces that the motion does
                // not run into are skipped, so a floor grazed during a horizontal move does not
                // block it.
                if (direction.y >= -0.05f &&
                    hit.normal.y >= 0.6f &&
                    Vector3.Dot(direction, hit.normal) >= -0.01f)
                {
                    continue;
                }
                if (!GameBridge.Finite(hit.distance) ||
                    !GameBridge.Finite(hit.normal) ||
                    hit.distance >= closestDistance)
                {
                    continue;
                }
                closestDistance = hit.distance;
                closest = new Contact
                {
                    Collider = hit.collider,
                    Point = hit.point,
                    Normal = hit.normal,
                    Distance = hit.distance
                };
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Each pass finds the deepest penetration at full radius and moves out by that depth plus
        /// Skin. For example, a depth of 0.1 gives a correction of 0.115 and leaves 0.185 of the
        /// 0.3 budget.
        /// </summary>
        private Vector3 Recover(Vector3 start)
        {
            Vector3 position = start;
            float totalCorrection = MaximumRecovery;
            for (
                int pass = 0;
                pass < 3 && totalCorrection > 0.001f;
                pass++)
            {
                Shape(
                    position,
                    out Vector3 a,
                    out Vector3 b,
                    out float radius);
                int count = Physics.OverlapCapsuleNonAlloc(
                    a,
                    b,
                    radius,
                    overlaps,
                    ~0,
                    QueryTriggerInteraction.Ignore);
                ColliderPose(
                    position,
                    out Vector3 colliderPosition,
                    out Quaternion colliderRotation);
                float distance = 0f;
                Vector3 direction = Vector3.zero;
                // The second bound keeps indexing inside the buffer even when count reports a full
                // buffer.
                for (
                    int index = 0;
                    index < count && index < overlaps.Length;
                    index++)
                {
                    Collider other = overlaps[index];
                    if (!Obstacle(other))
                    {
                        continue;
                    }
                    if (Physics.ComputePenetration(
                        capsule,
                        colliderPosition,
                        colliderRotation,
                        other,
                        other.transform.position,
                        other.transform.rotation,
                        out Vector3 candidate,
                        out float depth) &&
                        GameBridge.Finite(candidate) &&
                        GameBridge.Finite(depth) &&
                        depth > distance &&
                        depth > 0.001f)
                    {
                        distance = depth;
                        direction = candidate;
                    }
                }
                if (distance <= 0.001f)
                {
                    break;
                }
                float correction = Mathf.Min(
                    totalCorrection,
                    distance + Skin);
                position += direction * correction;
                totalCorrection -= correction;
            }
            return position;
        }

        /// <summary>
        /// Skips players, the body itself, kinematic bodies, masses outside (0, 20] and bodies
        /// already moving at 4.5 or more along the push direction. Each body then has a 0.2 second
        /// cooldown measured in unscaled time.
        /// </summary>
        private void Push(Contact contact, Vector3 movement, float dt)
        {
            Collider collider = contact.Collider;
            if (!collider ||
                collider.GetComponentInParent<PlayerAvatar>() ||
                collider.GetComponentInParent<PlayerController>())
            {
                return;
            }
            Rigidbody other = collider.attachedRigidbody;
            if (!other || other == body || other.isKinematic || other.mass <= 0f || other.mass > 20f)
            {
                return;
            }
            Vector3 direction = Vector3.ProjectOnPlane(
                movement,
                Vector3.up).normalized;
            // Purely vertical movement normalizes to zero and is skipped here.
            if (direction.sqrMagnitude < 0.5f ||
                Vector3.Dot(other.velocity, direction) >= 4.5f)
            {
                return;
            }
            int instance = other.GetInstanceID();
            float now = Time.unscaledTime;
            int slot = -1;
            for (int index = 0; index < pushedBodies.Length; index++)
            {
                if (pushedBodies[index] == instance)
                {
                    if (now < nextPushAt[index])
                    {
                        return;
                    }
                    slot = index;
                    break;
                }
            }
            // A body not found in the table takes the next ring slot, which overwrites the oldest
            // entry once all 32 slots are used.
            if (slot < 0)
            {
                slot = nextPushSlot;
                nextPushSlot = (nextPushSlot + 1) % pushedBodies.Length;
            }
            pushedBodies[slot] = instance;
            nextPushAt[slot] = now + 0.20f;
            // Example: a movement of 0.1 over dt 0.02 gives speed 5, capped to 4; a mass of 2 then
            // gets an impulse of 4, and a mass of 10 gets 20, capped to 6.
            float speed = movement.magnitude / Mathf.Max(0.001f, dt);
            float magnitude = Mathf.Min(6f, other.mass * Mathf.Min(4f, speed) * 0.5f);
            other.AddForceAtPosition(
                direction * magnitude,
                contact.Point,
                ForceMode.Impulse);
        }

        /// <summary>
        /// Excludes disabled colliders, triggers and every collider that belongs to this body.
        /// </summary>
        private bool Obstacle(Collider other)
        {
            return other &&
                other.enabled &&
                !other.isTrigger &&
                other != capsule &&
                other.attachedRigidbody != body &&
                !other.transform.IsChildOf(body.transform);
        }

        /// <summary>
        /// Computes the world-space segment ends and the radius of the capsule as if the body root
        /// were at root. Example: radius 0.3, height 1.8, unit scale and direction Y give ends 0.6
        /// above and below the center.
        /// </summary>
        private void Shape(
            Vector3 root,
            out Vector3 a,
            out Vector3 b,
            out float radius)
        {
            Vector3 scale = capsule.transform.lossyScale;
            Vector3 axis = capsule.direction == 0 ? Vector3.right :
                capsule.direction == 2 ? Vector3.forward :
                Vector3.up;
            float axisScale = capsule.direction == 0 ?
                Mathf.Abs(scale.x) :
                capsule.direction == 2 ?
                    Mathf.Abs(scale.z) :
                    Mathf.Abs(scale.y);
            float radiusScale = capsule.direction == 0 ?
                Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)) :
                capsule.direction == 2 ?
                    Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y)) :
                    Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            radius = Mathf.Max(0.035f, capsule.radius * radiusScale);
            // The height is at least one diameter, so the extent below is never negative.
            float height = Mathf.Max(radius * 2f, capsule.height * axisScale);
            // The center offset is measured in body-local space, rescaled, and rotated by
            // body.rotation, so it follows root instead of the current transform position.
            Vector3 localCenter = body.transform.InverseTransformPoint(
                capsule.transform.TransformPoint(capsule.center));
            Vector3 center = root + body.rotation *
                Vector3.Scale(localCenter, body.transform.lossyScale);
            Quaternion relative = Quaternion.Inverse(body.transform.rotation) *
                capsule.transform.rotation;
            Vector3 extent = body.rotation * relative * axis *
                Mathf.Max(0f, height * 0.5f - radius);
            a = center + extent;
            b = center - extent;
        }

        /// <summary>
        /// Gives the position and rotation that the capsule's transform would have with the body
        /// root at root, in the form that ComputePenetration expects.
        /// </summary>
        private void ColliderPose(
            Vector3 root,
            out Vector3 position,
            out Quaternion rotation)
        {
            Vector3 local = body.transform.InverseTransformPoint(
                capsule.transform.position);
            position = root + body.rotation *
                Vector3.Scale(local, body.transform.lossyScale);
            rotation = body.rotation *
                Quaternion.Inverse(body.transform.rotation) *
                capsule.transform.rotation;
        }
    }
}
