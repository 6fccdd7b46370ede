/*
 * Pins the local player's rigidbody in place while a mimic's bite attack holds them, and hides
 * jump input for that window. Callers invoke Refresh repeatedly with the captor and victim; it
 * checks the attack phase and attaches or renews a lock component on the local controller. One
 * static active lock holds a short lease that each Refresh renews, bounded by a hard end, and
 * LeaseValid rechecks captor, session, scene and distance. FixedUpdate and LateUpdate snap the
 * body back to the stored position, and the Harmony prefix reports the jump key as not pressed
 * while the lease is valid.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FalseFriend {
    /// <summary>
    /// The very late execution order lets the position correction run after most scripts on the
    /// default order have moved the body.
    /// </summary>
    [DisallowMultipleComponent, DefaultExecutionOrder(30000)]
    public sealed class VictimGrabLock : MonoBehaviour {
        /// <summary>
        /// MaxGripSeconds caps any hold, FreshnessSeconds is how long a lease lasts without another
        /// Refresh, MaxCorrection is the largest drift still snapped back, and MaxCaptorDistance
        /// bounds captor-to-body range.
        /// </summary>
        const float MaxGripSeconds = 0.85f, FreshnessSeconds = 0.18f, MaxCorrection = .35f, MaxCaptorDistance = 2.2f;
        /// <summary>
        /// At most one lock holds at a time across all instances; EndHold clears this when it
        /// belongs to the ending instance.
        /// </summary>
        static VictimGrabLock active;
        MimicActor captor;
        PlayerAvatar victim; PlayerController controller; Rigidbody body;
        /// <summary>
        /// Scene handle, authority flags, room, master actor and save identity are snapshots that
        /// LeaseValid compares against live values.
        /// </summary>
        Vector3 holdPosition; int serial, scene, masterActor;
        bool multiplayer, authority, captorAuthority, holding;
        object room; string save;
        float startedAt, hardEnd, freshUntil;
        static readonly FieldInfo JumpImpulse = AccessTools.Field(typeof(PlayerController), "JumpImpulse");
        static readonly FieldInfo JumpBuffer = AccessTools.Field(typeof(PlayerController), "JumpInputBuffer");
        static readonly FieldInfo Tumbling = AccessTools.Field(typeof(PlayerAvatar), "isTumbling");
        static readonly FieldInfo Disabled = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
        /// <summary>
        /// Boxed once so ClearPendingJump does not box new values on every call.
        /// </summary>
        static readonly object FalseValue = false, ZeroValue = 0f;

        public static void Refresh(MimicActor captor, PlayerAvatar victim, Vector3 anchor, float remainingSeconds) {
            PlayerController local = PlayerController.instance;
            // Any failed check ends a hold owned by this captor; remainingSeconds must lie in (0,
            // 0.85].
            if (!captor || !victim || !GameBridge.Finite(anchor) || !GameBridge.Finite(remainingSeconds) ||
                remainingSeconds <= 0f || remainingSeconds > MaxGripSeconds || !GameBridge.InExpedition ||
                !IsLocalVictim(local, victim) || captor.State != MimicState.Attack ||
                captor.AttackTargetActor != GameBridge.Actor(victim) ||
                captor.AttackElapsed < BiteAttackCycle.GrabAt || captor.AttackElapsed >= BiteAttackCycle.ReleaseAt) {
                Release(captor); return;
            }
            Rigidbody body = local.rb ? local.rb : local.GetComponent<Rigidbody>();
            if (!body || body.isKinematic || !GameBridge.Finite(body.position)) { Release(captor); return; }
            // A lock left on a different controller is ended before this one is used.
            if (active && active.controller != local) {
                active.EndHold();
            }
            VictimGrabLock lockObject = local.GetComponent<VictimGrabLock>();
            if (!lockObject) {
                lockObject = local.gameObject.AddComponent<VictimGrabLock>();
            }
            lockObject.Renew(captor, victim, local, body, remainingSeconds);
        }

        public static void Release(MimicActor captor) {
            if (active && ReferenceEquals(active.captor, captor)) {
                active.EndHold();
            }
        }

        static bool IsLocalVictim(PlayerController local, PlayerAvatar candidate) {
            if (!local || local != PlayerController.instance || !candidate ||
                !local.isActiveAndEnabled || !GameBridge.Alive(candidate)) {
                return false;
            }
            // The victim matches through the avatar script, or through its game object plus the
            // avatar singleton; in multiplayer the local client must also own its photon view.
            bool exactVictim = local.playerAvatarScript == candidate ||
                (local.playerAvatar == candidate.gameObject && PlayerAvatar.instance == candidate);
            return exactVictim && (!GameBridge.Multiplayer ||
                (bool)candidate.photonView && candidate.photonView.IsMine);
        }

        void Renew(MimicActor owner, PlayerAvatar target, PlayerController local,
            Rigidbody rigidbody, float remaining) {
            float now = Time.unscaledTime;
            int master = GameBridge.Multiplayer && PhotonNetwork.MasterClient != null
                ? PhotonNetwork.MasterClient.ActorNumber : 0;
            bool sameSession = owner.Authority == captorAuthority &&
                GameBridge.Authority == authority && GameBridge.Multiplayer == multiplayer &&
                master == masterActor;
            // A renewal for the same attack can only shorten the lease. Example: hardEnd 10.5, now
            // 10.0, remaining 0.4 gives hardEnd 10.4 and freshUntil 10.18.
            if (ReferenceEquals(captor, owner) && serial == owner.AttackSerial && sameSession) {
                if (!holding || !LeaseValid(now)) { EndHold(); return; }
                hardEnd = Mathf.Min(hardEnd, now + remaining);
                freshUntil = Mathf.Min(hardEnd, now + FreshnessSeconds);
                return;
            }
            // A different component whose lease is still valid keeps priority, and this call is
            // ignored.
            if (active && active != this) {
                if (active.LeaseValid(now)) {
                    return;
                }
                active.EndHold();
            }
            EndHold();
            captor = owner; victim = target; controller = local; body = rigidbody;
            serial = owner.AttackSerial; holdPosition = body.position; startedAt = now;
            // The hold ends at most MaxGripSeconds after it starts, whatever remaining says.
            hardEnd = now + Mathf.Min(MaxGripSeconds, remaining);
            freshUntil = Mathf.Min(hardEnd, now + FreshnessSeconds);
            scene = SceneManager.GetActiveScene().handle;
            multiplayer = GameBridge.Multiplayer;
            authority = GameBridge.Authority;
            captorAuthority = owner.Authority;
            room = multiplayer ? PhotonNetwork.CurrentRoom : null;
            masterActor = multiplayer && PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : 0;
            save = GameBridge.SaveIdentity;
            holding = true; active = this;
            // Checks the new snapshot at once, so a hold that is invalid from the start never
            // enforces a frame.
            if (!LeaseValid(now)) { EndHold(); return; }
            ClearPendingJump();
            controller.MoveMult(0f, 0.1f);
        }

        bool LeaseValid(float now) {
            if (!holding || now < startedAt || now >= hardEnd || now >= freshUntil ||
                !captor || !captor.isActiveAndEnabled || !victim || !controller || !body ||
                body.isKinematic || !GameBridge.InExpedition ||
                !IsLocalVictim(controller, victim) ||
                captor.State != MimicState.Attack || captor.AttackSerial != serial ||
                captor.AttackTargetActor != GameBridge.Actor(victim) ||
                captor.AttackElapsed < BiteAttackCycle.GrabAt || captor.AttackElapsed >= BiteAttackCycle.ReleaseAt ||
                !captor.Director || captor.Director.Active != captor ||
                captor.Authority != captorAuthority || GameBridge.Authority != authority ||
                GameBridge.Multiplayer != multiplayer || SceneManager.GetActiveScene().handle != scene ||
                !string.Equals(GameBridge.SaveIdentity, save, StringComparison.Ordinal) ||
                Tumbling?.GetValue(victim) is true || Disabled?.GetValue(victim) is true) {
                return false;
            }
            // In multiplayer, a changed room or master client voids the lease.
            if (multiplayer && (room != PhotonNetwork.CurrentRoom || PhotonNetwork.MasterClient == null ||
                                PhotonNetwork.MasterClient.ActorNumber != masterActor)) {
                return false;
            }
            // Squared distances avoid a square root; the limit is 2.2 squared, 4.84.
            return GameBridge.Finite(body.position) &&
                   (captor.transform.position - body.position).sqrMagnitude <= MaxCaptorDistance * MaxCaptorDistance;
        }

        /// <summary>
        /// Enforcement runs in both the physics step and the frame step.
        /// </summary>
        void FixedUpdate() { Enforce(true); }
        void LateUpdate() { Enforce(false); }

        void Enforce(bool physicsStep) {
            if (!holding) { return; }
            if (!LeaseValid(Time.unscaledTime)) { EndHold(); return; }
            Vector3 correction = holdPosition - body.position;
            float distance = correction.magnitude;
            // Drift beyond 0.35 or a blocked line of sight from captor height 1.15 to the player
            // ends the hold instead of teleporting.
            if (distance > MaxCorrection || !GameBridge.Visible(captor.transform.position + Vector3.up * 1.15f, body.position + Vector3.up)) {
                EndHold(); return;
            }
            // Sweeps the body toward the hold position and ends the hold if a collider lies more
            // than 5 mm short of it; moves under 1.5 cm skip the sweep.
            if (distance > 0.015f && body.SweepTest(correction / distance, out RaycastHit hit, distance,
                    QueryTriggerInteraction.Ignore) && hit.distance < distance - 0.005f) {
                EndHold(); return;
            }
            ClearPendingJump();
            controller.MoveMult(0f, 0.1f);
            body.velocity = Vector3.zero;
            // MovePosition suits the physics step, while the frame step writes position directly.
            if (physicsStep) { body.MovePosition(holdPosition); } else { body.position = holdPosition; }
        }

        void ClearPendingJump() {
            if (!controller) { return; }
            JumpImpulse?.SetValue(controller, FalseValue);
            JumpBuffer?.SetValue(controller, ZeroValue);
        }

        /// <summary>
        /// The component stays attached after ending, so Refresh can reuse it through GetComponent.
        /// </summary>
        void EndHold() { holding = false; if (active == this) { active = null; } }
        internal static bool BlocksLocalJump {
            get {
                if (!active) { return false; }
                // Reading this property also ends a lease that has gone stale.
                if (active.LeaseValid(Time.unscaledTime)) { return true; }
                active.EndHold();
                return false;
            }
        }
        void OnDisable() { EndHold(); }
        void OnDestroy() { EndHold(); }
    }

    [HarmonyPatch]
    internal static class VictimGrabJumpInputPatch {
        /// <summary>
        /// The same prefix is applied to all three key query methods.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods() {
            yield return AccessTools.Method(typeof(InputManager), "KeyDown");
            yield return AccessTools.Method(typeof(InputManager), "KeyHold");
            yield return AccessTools.Method(typeof(InputManager), "KeyUp");
        }
        /// <summary>
        /// Returning false skips the original method and makes it report false for the jump key
        /// only while a lock blocks jumping.
        /// </summary>
        static bool Prefix(InputKey key, ref bool __result) {
            if (key != InputKey.Jump || !VictimGrabLock.BlocksLocalJump) { return true; }
            __result = false; return false;
        }
    }
}
