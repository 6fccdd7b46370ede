/*
 * Decides whether a disguised host at a given position may change form without any live player
 * witnessing it. Each call gathers the room volumes around the host, then checks every live player
 * for four things: a shared room according to that player's room tracker, a shared room according
 * to a sphere probe at the player's chest, a distance of 15 units or less, and a clear sight line
 * to the host's chest or head. Any one of these refuses the change and resets the timer. Only
 * after every player passes does it open or keep a clear window tied to the exact set of rooms. It
 * returns true once that set has stayed unchanged for two seconds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FalseFriend
{
    /// <summary>
    /// Allows the transition only after the host's rooms have stayed free of every
    /// live listener's rooms, close range and line of sight for two seconds.
    /// The two-second clear window makes closed doors or broken sight lines usable.
    /// </summary>
    internal sealed class DisguiseWitnessGuard
    {
        /// <summary>
        /// A negative clearSince means no window is running, so the next passing call starts timing
        /// from zero.
        /// </summary>
        internal void Reset()
        {
            clearSince = -1f;
            stableRooms.Clear();
        }

        internal bool CanChange(Vector3 position, float now)
        {
            // Cleared on every call so rooms found near an earlier position never carry over.
            currentRooms.Clear();

            int layer = LayerMask.NameToLayer("RoomVolume");
            // NameToLayer returns -1 for an unknown layer; without it no room can be probed, so
            // the change is refused.
            if (layer < 0)
            {
                Reset();
                return false;
            }

            // A single offset point misses rooms when details lie over the centre.
            CollectRooms(position + Vector3.up * 0.2f, 1 << layer);
            CollectRooms(position + Vector3.up * 1.1f, 1 << layer);
            // A host found inside no room volume cannot be compared with the listeners, so it is
            // refused.
            if (currentRooms.Count == 0)
            {
                Reset();
                return false;
            }

            foreach (PlayerAvatar listener in GameBridge.Players)
            {
                if (!GameBridge.Alive(listener))
                    continue;

                RoomVolumeCheck roomCheck = listener.RoomVolumeCheck;
                // A listener whose room tracker is missing or empty counts as an unknown location
                // and blocks the change.
                if (!roomCheck || roomCheck.CurrentRooms == null || roomCheck.CurrentRooms.Count == 0)
                {
                    Reset();
                    return false;
                }

                foreach (RoomVolume room in roomCheck.CurrentRooms)
                {
                    if (room && currentRooms.Contains(room))
                    {
                        Reset();
                        return false;
                    }
                }

                // A second probe at chest height also catches rooms the tracker has not reported
                // yet.
                Vector3 listenerPosition = GameBridge.Position(listener);
                Collider[] overlaps = Physics.OverlapSphere(
                    listenerPosition + Vector3.up * 1.1f,
                    0.15f,
                    1 << layer,
                    QueryTriggerInteraction.Collide);
                for (int overlap = 0; overlap < overlaps.Length; overlap++)
                {
                    // GetComponentInParent lets colliders on child objects resolve to their room.
                    RoomVolume listenerRoom = overlaps[overlap]
                        ? overlaps[overlap].GetComponentInParent<RoomVolume>()
                        : null;
                    if (listenerRoom && currentRooms.Contains(listenerRoom))
                    {
                        Reset();
                        return false;
                    }
                }

                // Fresh graph data can lag physical movement by a frame.
                if ((listenerPosition - position).sqrMagnitude <= 225f)
                {
                    // Reached when the listener is within 15 units, since 225 is 15 squared;
                    // nearness alone blocks the change, whatever the walls.
                    Reset();
                    return false;
                }

                Transform visionTransform = listener.PlayerVisionTarget
                    ? listener.PlayerVisionTarget.VisionTransform
                    : null;
                // Without a vision target the eye is taken as 1.2 units above the listener's feet.
                Vector3 eye = visionTransform
                    ? visionTransform.position
                    : listenerPosition + Vector3.up * 1.2f;
                // A sight line to either the chest (1.1) or the head (1.7) counts as being seen.
                if (GameBridge.Visible(eye, position + Vector3.up * 1.1f) ||
                    GameBridge.Visible(eye, position + Vector3.up * 1.7f))
                {
                    Reset();
                    return false;
                }
            }

            // The window restarts when none is running or the room set has changed, for example
            // when the host steps into a doorway that overlaps a second room.
            if (clearSince < 0f || !stableRooms.SetEquals(currentRooms))
            {
                stableRooms.Clear();
                stableRooms.UnionWith(currentRooms);
                clearSince = now;
            }
            // Worked example: a window opened at now = 10 returns false at 11.9 and true at 12.0.
            return now - clearSince >= 2f;
        }

        /// <summary>
        /// Adds to currentRooms without clearing it, so the two probe heights merge into one set.
        /// </summary>
        private void CollectRooms(Vector3 position, int mask)
        {
            Collider[] overlaps = Physics.OverlapSphere(
                position,
                0.15f,
                mask,
                QueryTriggerInteraction.Collide);
            for (int i = 0; i < overlaps.Length; i++)
            {
                RoomVolume room = overlaps[i] ? overlaps[i].GetComponentInParent<RoomVolume>() : null;
                if (room)
                    currentRooms.Add(room);
            }
        }

        private readonly HashSet<RoomVolume> currentRooms = new HashSet<RoomVolume>();
        /// <summary>
        /// The room set the current clear window was measured against.
        /// </summary>
        private readonly HashSet<RoomVolume> stableRooms = new HashSet<RoomVolume>();
        private float clearSince = -1f;
    }
}
