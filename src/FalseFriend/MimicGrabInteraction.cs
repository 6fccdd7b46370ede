/*
 * Lets a local player hook a physics-grab tether onto the active mimic, and lets the authority
 * turn hold messages into a pull on the mimic's root. On the client, a Harmony prefix on
 * PhysGrabber.RayCheck calls BeforeRayCheck, which raycasts from the camera and starts a local
 * hold when the nearest hit is the current mimic. Update then re-checks that hold every frame,
 * sends hold messages at a fixed interval with a rising sequence number, and draws a beam. On the
 * authority, ReceiveHold checks each message and keeps one lease per sender. PruneHolders drops
 * stale or blocked leases, and TryGetHoldMotion averages the remaining leases into a target root
 * position.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FalseFriend
{
    /// <summary>
    /// An execution order of 500 makes this Update run after scripts with a lower order, including
    /// default-ordered ones.
    /// </summary>
    [DefaultExecutionOrder(500)]
    public sealed class MimicGrabInteraction : MonoBehaviour
    {
        /// <summary>
        /// A lease lasts 0.35 seconds without a refresh. At the 0.05 second send interval, a
        /// holding client resends about seven times inside that window.
        /// </summary>
        internal const float LeaseSeconds = 0.35f;
        internal const float BasePullSpeed = 2.3f;
        internal const float MaximumPullSpeed = 4.1f;
        private const float SendInterval = 0.05f;

        /// <summary>
        /// These reflection handles may be null. In that case InputDisabled and IsTumbling read
        /// them as not disabled and not tumbling.
        /// </summary>
        private static readonly FieldInfo InputDisableField = AccessTools.Field(typeof(PlayerController), "InputDisableTimer");
        private static readonly FieldInfo TumblingField = AccessTools.Field(typeof(PlayerAvatar), "isTumbling");
        /// <summary>
        /// This static buffer is shared by all instances for aim raycasts. If it fills,
        /// BeforeRayCheck gives up, because the nearest hit may have been dropped.
        /// </summary>
        private static readonly RaycastHit[] AimHits = new RaycastHit[64];
        private readonly RaycastHit[] sightHits = new RaycastHit[32];
        /// <summary>
        /// Leases are keyed by sender actor number. The sequences map keeps the highest accepted
        /// sequence per sender, so late or repeated messages are refused; unlike holders, it is
        /// never cleared.
        /// </summary>
        private readonly Dictionary<int, HoldLease> holders = new Dictionary<int, HoldLease>();
        private readonly Dictionary<int, int> sequences = new Dictionary<int, int>();
        /// <summary>
        /// Scratch list of keys, so PruneHolders can remove leases without changing holders while
        /// iterating over it.
        /// </summary>
        private readonly List<int> expired = new List<int>();
        private MimicActor actor;
        private CapsuleCollider capsule;
        private Action<int, bool, Vector3, Vector3> submit;
        private bool localHeld;
        private bool applicationPaused;
        private int localSequence;
        private int beganFrame;
        private float nextSend;
        private float pullDistance;
        private Vector3 localGrip;
        private PhysGrabber localGrabber;
        private PlayerAvatar localPlayer;
        private GameObject beamObject;
        private LineRenderer beam;
        private Material beamMaterial;

        /// <summary>
        /// A null sendRequest makes Send call ReceiveHold directly, and only when this peer is the
        /// authority.
        /// </summary>
        internal void Initialize(MimicActor owner, Action<int, bool, Vector3, Vector3> sendRequest)
        {
            actor = owner;
            capsule = owner ? owner.GetComponent<CapsuleCollider>() : null;
            submit = sendRequest;
        }

        internal bool HostHeld
        {
            // Prunes first, so the answer counts only leases that are still valid.
            get
            {
                PruneHolders();
                return holders.Count != 0;
            }
        }

        /// <summary>
        /// Returns true when a message is accepted, including a release. The sequence is stored
        /// before the hold itself is checked, so a rejected hold message still uses up its number.
        /// For example, after sequence 7 has been recorded, sequence 5 is dropped.
        /// </summary>
        internal bool ReceiveHold(int sender, int sequence, bool held, Vector3 gripPoint, Vector3 pullPoint)
        {
            int previousSequence;
            if (!GameBridge.Authority || !CurrentActor || sender < 0 || sequence <= 0 ||
                sequences.TryGetValue(sender, out previousSequence) && sequence <= previousSequence)
                return false;
            var player = GameBridge.FindActor(sender);
            if (!player)
                return false;
            sequences[sender] = sequence;
            if (!held)
            {
                holders.Remove(sender);
                return true;
            }
            // Each failed check below also removes the sender's lease, so a bad refresh ends an
            // existing hold at once instead of letting it expire.
            if (!GameBridge.InExpedition || !GameBridge.Alive(player) || !capsule ||
                !GameBridge.Finite(gripPoint) || !GameBridge.Finite(pullPoint))
            {
                holders.Remove(sender);
                return false;
            }

            var grabber = player.GetComponent<PhysGrabber>();
            if (!grabber || grabber.grabbed || IsTumbling(player) || !player.PlayerVisionTarget ||
                !player.PlayerVisionTarget.VisionTransform)
            {
                holders.Remove(sender);
                return false;
            }
            Vector3 muzzle = player.PlayerVisionTarget.VisionTransform.position;
            if (!GameBridge.Finite(muzzle) || !GameBridge.Finite(grabber.grabRange) ||
                !GameBridge.Finite(grabber.maxDistanceFromPlayer))
            {
                holders.Remove(sender);
                return false;
            }
            // Example with grabRange 3: a new hold must grip within 3.6 m of the muzzle. A holder
            // refreshed within the lease window gets max(6, 10) = 10 m, so a grip can stretch
            // during a pull but not at the start.
            float gripRange = Mathf.Clamp(grabber.grabRange, 1f, 8f);
            HoldLease previous;
            bool currentHolder = holders.TryGetValue(sender, out previous) &&
                Time.unscaledTime - previous.RefreshedAt <= LeaseSeconds;
            if (!currentHolder)
                holders.Remove(sender);
            float gripTolerance = currentHolder
                ? Mathf.Clamp(Mathf.Max(gripRange * 2f, 10f), 1f, 12f)
                : gripRange + 0.6f;
            // The pull point may lie up to the clamped maximum hold distance, plus 0.4 m of slack,
            // from the muzzle.
            float pullTolerance = Mathf.Clamp(grabber.maxDistanceFromPlayer, 1f, 8f) + 0.4f;
            // 0.49 is 0.7 squared, so the grip must be within 0.7 m of the capsule surface.
            if ((muzzle - gripPoint).sqrMagnitude > gripTolerance * gripTolerance ||
                (muzzle - pullPoint).sqrMagnitude > pullTolerance * pullTolerance ||
                (capsule.ClosestPoint(gripPoint) - gripPoint).sqrMagnitude > 0.49f ||
                !ClearLine(muzzle, gripPoint) || !ClearLine(muzzle, pullPoint))
            {
                holders.Remove(sender);
                return false;
            }
            HoldLease lease;
            if (!holders.TryGetValue(sender, out lease))
            {
                // No more than 16 senders can hold at once. A new sender beyond that is refused,
                // and existing leases are left alone.
                if (holders.Count >= 16)
                    return false;
                lease = new HoldLease();
                holders.Add(sender, lease);
            }
            lease.Player = player;
            // The grip is snapped onto the capsule and stored in the mimic's authoritative local
            // frame, so it follows the mimic as it moves and turns.
            lease.LocalGrip = Quaternion.Inverse(actor.AuthoritativeRotation) *
                (capsule.ClosestPoint(gripPoint) - actor.AuthoritativePosition);
            lease.PullPoint = pullPoint;
            lease.RefreshedAt = Time.unscaledTime;
            return true;
        }

        /// <summary>
        /// Each lease wants the root placed so that its grip lands on its pull point, which is pull
        /// minus the rotated local grip. The root moves toward the average of these. When false is
        /// returned, desiredRoot is left at the current position.
        /// </summary>
        internal bool TryGetHoldMotion(float deltaTime, out Vector3 desiredRoot)
        {
            desiredRoot = actor ? actor.AuthoritativePosition : transform.position;
            PruneHolders();
            if (!GameBridge.Authority || holders.Count == 0 || !GameBridge.Finite(deltaTime) ||
                deltaTime <= 0f)
                return false;
            Vector3 average = Vector3.zero;
            foreach (HoldLease lease in holders.Values)
                average += lease.PullPoint - actor.AuthoritativeRotation * lease.LocalGrip;
            average /= holders.Count;
            // Speed by holder count: 1 gives 2.3, 2 gives 2.9, 3 gives 3.5, and 4 or more gives
            // 4.1.
            float speed = Mathf.Min(MaximumPullSpeed, BasePullSpeed + (holders.Count - 1) * 0.6f);
            // deltaTime is capped at 0.1, so one long frame moves the root at most 0.41 m.
            desiredRoot = Vector3.MoveTowards(desiredRoot, average,
                speed * Mathf.Min(deltaTime, 0.1f));
            return true;
        }

        private bool CurrentActor
        {
            // True only for the director's active mimic while it is enabled. Leases on any other
            // mimic are cleared.
            get
            {
                return actor && actor.Director && actor.Director.Active == actor && actor.isActiveAndEnabled;
            }
        }

        private void PruneHolders()
        {
            // Leaving authority, the active mimic or the expedition drops every lease at once.
            if (!GameBridge.Authority || !CurrentActor || !GameBridge.InExpedition)
            {
                holders.Clear();
                return;
            }
            expired.Clear();
            foreach (var item in holders)
            {
                var lease = item.Value;
                PlayerAvatar player = lease.Player;
                if (!GameBridge.Alive(player) || Time.unscaledTime - lease.RefreshedAt > LeaseSeconds ||
                    !player.PlayerVisionTarget || !player.PlayerVisionTarget.VisionTransform)
                {
                    expired.Add(item.Key);
                    continue;
                }
                Vector3 grip = actor.AuthoritativePosition + actor.AuthoritativeRotation * lease.LocalGrip;
                Vector3 muzzle = player.PlayerVisionTarget.VisionTransform.position;
                // 144 is 12 squared, the widest grip tolerance ReceiveHold allows. Blocked sight
                // to the grip or to the pull point also expires the lease.
                if ((muzzle - grip).sqrMagnitude > 144f || !ClearLine(muzzle, grip) ||
                    !ClearLine(muzzle, lease.PullPoint))
                    expired.Add(item.Key);
            }
            foreach (int sender in expired)
                holders.Remove(sender);
        }

        private void Update()
        {
            if (!localHeld)
                return;
            // Any of these, such as a grabber change, pause, lost focus, disabled input, tumbling
            // or a real grab, ends the local hold and sends a release.
            if (!CurrentActor || !GameBridge.InExpedition || !GameBridge.Alive(localPlayer) ||
                !localGrabber || localGrabber != PhysGrabber.instance || localPlayer != PlayerAvatar.instance ||
                applicationPaused || !Application.isFocused || TestingPanel.BlocksGameInput ||
                !PlayerController.instance || InputDisabled || IsTumbling(localPlayer) || localGrabber.grabbed)
            {
                EndLocalHold();
                return;
            }
            var inputs = InputManager.instance;
            // Grab works in toggle or hold mode. In toggle mode a new press releases the hold,
            // except on the frame the hold began, so the press that started it does not end it at
            // once. In hold mode, letting go of the key releases it.
            bool toggled = inputs && inputs.InputToggleGet(InputKey.Grab);
            bool pressedThisFrame = toggled && Time.frameCount != beganFrame &&
                SemiFunc.InputDown(InputKey.Grab);
            if (!toggled && !SemiFunc.InputHold(InputKey.Grab) || pressedThisFrame)
            {
                EndLocalHold();
                return;
            }
            Transform view = View(localGrabber);
            if (!view)
            {
                EndLocalHold();
                return;
            }
            Vector3 grip = actor.transform.TransformPoint(localGrip);
            // Uses the same reach formula as the authority uses for a current holder, so the
            // client lets go before its messages would be refused.
            float range = Mathf.Clamp(Mathf.Max(localGrabber.grabRange * 2f, 10f), 1f, 12f);
            if ((grip - view.position).sqrMagnitude > range * range || !ClearLine(view.position, grip))
            {
                EndLocalHold();
                return;
            }
            if (inputs)
            {
                // Each frame with wheel input moves the hold distance 0.2 m toward or away from
                // the player. The clamp below then keeps it between max(0.5, the minimum distance)
                // and the maximum distance clamped to 1–8.
                float wheel = inputs.KeyPullAndPush();
                if (wheel != 0f)
                    pullDistance += Mathf.Sign(wheel) * 0.2f;
            }
            pullDistance = Mathf.Clamp(pullDistance,
                Mathf.Max(0.5f, localGrabber.minDistanceFromPlayer),
                Mathf.Clamp(localGrabber.maxDistanceFromPlayer, 1f, 8f));
            Vector3 pullPoint = view.position + view.forward * pullDistance;
            if (!ClearLine(view.position, pullPoint))
            {
                EndLocalHold();
                return;
            }
            // Messages are limited to one per SendInterval, while the crosshair and beam update
            // every frame.
            if (Time.unscaledTime >= nextSend)
            {
                nextSend = Time.unscaledTime + SendInterval;
                Send(true, grip, pullPoint);
            }
            if (Aim.instance)
                Aim.instance.SetState(Aim.State.Grab);
            DrawBeam(grip, view);
        }

        private void BeginLocalHold(PhysGrabber grabber, RaycastHit hit)
        {
            // Needs a way to deliver messages, either a submit callback or authority to apply them
            // directly.
            if (localHeld || !CurrentActor || !SubmitAvailable || !grabber || !grabber.isLocal || grabber.grabbed)
                return;
            localGrabber = grabber;
            localPlayer = grabber.playerAvatar;
            // The grip is kept in the mimic's transform-local space, so it moves with the mimic on
            // this client.
            localGrip = actor.transform.InverseTransformPoint(hit.point);
            pullDistance = Mathf.Clamp(hit.distance,
                Mathf.Max(0.5f, grabber.minDistanceFromPlayer),
                Mathf.Clamp(grabber.maxDistanceFromPlayer, 1f, 8f));
            localHeld = true;
            beganFrame = Time.frameCount;
            // The first message is sent at once below, so the next periodic send waits a full
            // interval.
            nextSend = Time.unscaledTime + SendInterval;
            Transform view = View(grabber);
            if (!view)
            {
                EndLocalHold();
                return;
            }
            // If the camera view is missing, the hold ends before anything is sent.
            Send(true, hit.point, view.position + view.forward * pullDistance);
            DrawBeam(hit.point, view);
            if (grabber.startSound != null)
                grabber.startSound.Play(view.position);
        }

        private bool SubmitAvailable
        {
            get { return submit != null || GameBridge.Authority; }
        }

        private static bool InputDisabled
        {
            get
            {
                if (!PlayerController.instance)
                    return true;
                var value = InputDisableField == null ? null : InputDisableField.GetValue(PlayerController.instance);
                return value is float timer && timer > 0f;
            }
        }

        private static bool IsTumbling(PlayerAvatar player)
        {
            if (!player)
                return false;
            var value = TumblingField == null ? null : TumblingField.GetValue(player);
            return value is bool tumbling && tumbling;
        }

        private void Send(bool held, Vector3 grip, Vector3 pull)
        {
            // The sequence rises on every send, including releases, so the authority can order
            // hold and release messages.
            ++localSequence;
            if (submit != null)
                submit(localSequence, held, grip, pull);
            else if (GameBridge.Authority && localPlayer)
                ReceiveHold(GameBridge.Actor(localPlayer), localSequence, held, grip, pull);
        }

        private void EndLocalHold()
        {
            // When no hold is active, this only hides the beam and clears the grabber and player
            // references.
            if (localHeld)
            {
                localHeld = false;
                // No release is sent when the mimic is no longer current, because the authority
                // has already cleared those leases.
                if (CurrentActor)
                    Send(false, Vector3.zero, Vector3.zero);
                var stopping = localGrabber;
                if (stopping && stopping.stopSound != null && AudioManager.instance && GameBridge.InExpedition)
                    stopping.stopSound.Play(localPlayer ? GameBridge.Position(localPlayer) : transform.position);
            }
            if (beam)
                beam.enabled = false;
            localGrabber = null;
            localPlayer = null;
        }

        private static Transform View(PhysGrabber grabber)
        {
            PlayerAvatar player = grabber ? grabber.playerAvatar : null;
            // Returns the camera's override transform, or null when there is no avatar or camera.
            return player && player.localCamera ? player.localCamera.GetOverrideTransform() : null;
        }

        /// <summary>
        /// This is the Harmony prefix result: true runs the original RayCheck and false skips it.
        /// While a hold is active it always returns false, so a normal grab cannot start. Aiming at
        /// the mimic also skips the original and shows the grabbable crosshair, even when grab is
        /// false.
        /// </summary>
        internal static bool BeforeRayCheck(PhysGrabber grabber, bool grab)
        {
            if (!grabber || !grabber.isLocal || !GameBridge.InExpedition ||
                !GameBridge.Alive(grabber.playerAvatar) || TestingPanel.BlocksGameInput || InputDisabled)
                return true;
            var current = Plugin.Director ? Plugin.Director.Active : null;
            var interaction = current ? current.GetComponent<MimicGrabInteraction>() : null;
            if (!interaction || !interaction.isActiveAndEnabled)
                return true;
            if (interaction.localHeld)
                return false;
            if (grabber.grabbed || IsTumbling(grabber.playerAvatar))
                return true;
            Transform view = View(grabber);
            if (!view || !GameBridge.Finite(view.position) || !GameBridge.Finite(view.forward) ||
                !GameBridge.Finite(grabber.grabRange))
                return true;

            RaycastHit hit = new RaycastHit();
            bool found = false;
            float distance = Mathf.Clamp(grabber.grabRange, 1f, 8f);
            int count = Physics.RaycastNonAlloc(view.position, view.forward, AimHits, distance,
                ~0, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped the nearest hit, so the normal grab logic runs
            // instead.
            if (count >= AimHits.Length)
                return true;
            for (int i = 0; i < count; i++)
            {
                RaycastHit candidate = AimHits[i];
                // Colliders of any PlayerController and of the grabber's own avatar are ignored.
                // Among the rest the nearest hit wins, so anything in front of the mimic blocks
                // the grab.
                if (!candidate.collider || candidate.collider.GetComponentInParent<PlayerController>() ||
                    candidate.collider.GetComponentInParent<PlayerAvatar>() == grabber.playerAvatar)
                    continue;
                if (!found || candidate.distance < hit.distance)
                {
                    hit = candidate;
                    found = true;
                }
            }
            if (!found || hit.collider.GetComponentInParent<MimicActor>() != current)
                return true;
            if (Aim.instance)
                Aim.instance.SetState(Aim.State.Grabbable);
            if (grab)
                interaction.BeginLocalHold(grabber, hit);
            return false;
        }

        /// <summary>
        /// Returns false on non-finite input or when anything other than a player or mimic collider
        /// lies between the points. Points closer than 0.01 m count as clear, and a full hit buffer
        /// counts as blocked.
        /// </summary>
        private bool ClearLine(Vector3 from, Vector3 to)
        {
            if (!GameBridge.Finite(from) || !GameBridge.Finite(to))
                return false;
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            if (distance < 0.01f)
                return true;
            int count = Physics.RaycastNonAlloc(from, delta / distance, sightHits, distance,
                ~0, QueryTriggerInteraction.Ignore);
            if (count >= sightHits.Length)
                return false;
            for (int i = 0; i < count; i++)
            {
                Collider hit = sightHits[i].collider;
                if (hit && !hit.GetComponentInParent<PlayerAvatar>() &&
                    !hit.GetComponentInParent<PlayerController>() &&
                    !hit.GetComponentInParent<MimicActor>())
                    return false;
            }
            return true;
        }

        private void DrawBeam(Vector3 grip, Transform view)
        {
            if (!beam)
            {
                // The beam object is created once, as a child of this object, and reused for later
                // holds.
                beamObject = new GameObject("False Friend local grab tether");
                beamObject.transform.SetParent(transform, false);
                beam = beamObject.AddComponent<LineRenderer>();
                beam.useWorldSpace = true;
                beam.positionCount = 2;
                beam.startWidth = 0.018f;
                beam.endWidth = 0.012f;
                beam.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                beam.receiveShadows = false;
                if (localGrabber && localGrabber.physGrabBeamMaterial)
                {
                    // The grabber's beam material is copied, so OnDestroy frees only the copy and
                    // not the shared material.
                    beamMaterial = new Material(localGrabber.physGrabBeamMaterial);
                    beam.sharedMaterial = beamMaterial;
                }
            }
            Transform origin = localGrabber && localGrabber.physGrabBeamComponent
                ? localGrabber.physGrabBeamComponent.PhysGrabPointOrigin
                : null;
            beam.enabled = true;
            // The beam starts at the grabber's own beam origin if it has one. Otherwise it starts
            // at a point offset right and down from the camera.
            beam.SetPosition(0, origin ? origin.position : view.position + view.right * 0.2f - view.up * 0.25f);
            beam.SetPosition(1, grip);
        }

        private void OnApplicationFocus(bool focused)
        {
            // Losing focus ends the hold. Update also checks Application.isFocused each frame.
            if (!focused)
                EndLocalHold();
        }

        private void OnApplicationPause(bool paused)
        {
            // The flag is kept so that Update keeps refusing a hold until the pause ends.
            applicationPaused = paused;
            if (paused)
                EndLocalHold();
        }

        /// <summary>
        /// The release is sent before the authority leases are cleared.
        /// </summary>
        private void OnDisable()
        {
            EndLocalHold();
            holders.Clear();
        }

        private void OnDestroy()
        {
            EndLocalHold();
            holders.Clear();
            // Only objects created here are destroyed: the copied material and the beam child.
            if (beamMaterial)
                Destroy(beamMaterial);
            if (beamObject)
                Destroy(beamObject);
        }

        /// <summary>
        /// A class rather than a struct, so ReceiveHold can refresh a lease in place through the
        /// dictionary lookup.
        /// </summary>
        private sealed class HoldLease
        {
            internal PlayerAvatar Player;
            internal Vector3 LocalGrip;
            internal Vector3 PullPoint;
            internal float RefreshedAt;
        }
    }

    /// <summary>
    /// Routes every PhysGrabber.RayCheck call through BeforeRayCheck, which decides whether the
    /// original method runs.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabber), "RayCheck")]
    internal static class MimicGrabRayPatch
    {
        private static bool Prefix(PhysGrabber __instance, bool _grab)
        {
            return MimicGrabInteraction.BeforeRayCheck(__instance, _grab);
        }
    }
}
