/*
 * Gives the mod one entry point into game state. It reads private game fields by reflection
 * through Harmony's AccessTools, looking each field up once when the type loads. It also wraps the
 * network role, the expedition phase, player lookup, line-of-sight tests and damage. When a field
 * cannot be found, the queries that rely on it fall back: Alive and Dead return false, Voice
 * returns null, and maximum health comes from stats or defaults to 100. Hurt acts only on the
 * authority.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace FalseFriend
{
    internal static class GameBridge
    {
        /// <summary>
        /// Each lookup is null if the field does not exist, and every user checks for that.
        /// </summary>
        private static readonly FieldInfo DeadField =
            AccessTools.Field(typeof(PlayerAvatar), "deadSet");
        private static readonly FieldInfo SaveField =
            AccessTools.Field(typeof(StatsManager), "saveFileCurrent");
        private static readonly FieldInfo VoiceField =
            AccessTools.Field(typeof(PlayerAvatar), "voiceChat");
        private static readonly FieldInfo MaximumHealthField =
            AccessTools.Field(typeof(PlayerHealth), "maxHealth");

        /// <summary>
        /// One shared empty list, returned when there is no director so callers can loop without a
        /// null check.
        /// </summary>
        private static readonly List<PlayerAvatar> EmptyPlayers = new List<PlayerAvatar>();

        internal static bool Multiplayer =>
            GameManager.instance && GameManager.Multiplayer() && PhotonNetwork.InRoom;

        /// <summary>
        /// Offline play always counts as authority.
        /// </summary>
        internal static bool Authority =>
            !Multiplayer || PhotonNetwork.IsMasterClient;

        /// <summary>
        /// True offline, with no current room, or with at most one player in the room.
        /// </summary>
        internal static bool SoloLobby =>
            !Multiplayer || PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.PlayerCount <= 1;

        internal static bool InExpedition =>
            RunManager.instance &&
            GameDirector.instance &&
            LevelGenerator.Instance &&
            LevelGenerator.Instance.Generated &&
            SemiFunc.RunIsLevel() &&
            !SemiFunc.RunIsRecording() &&
            GameDirector.instance.currentState == GameDirector.gameState.Main;

        // One-based depth of the current level.
        internal static int Level =>
            !RunManager.instance ? 0 : RunManager.instance.levelsCompleted + 1;

        internal static string SaveIdentity =>
            StatsManager.instance && SaveField != null
                ? SaveField.GetValue(StatsManager.instance) as string ?? ""
                : "";

        internal static List<PlayerAvatar> Players =>
            GameDirector.instance ? GameDirector.instance.PlayerList : EmptyPlayers;

        /// <summary>
        /// Returns -1 for a missing player, 0 offline or without a photon view, and the owner actor
        /// number otherwise.
        /// </summary>
        internal static int Actor(PlayerAvatar player)
        {
            if (!player)
                return -1;
            if (!Multiplayer || !player.photonView)
                return 0;
            return player.photonView.OwnerActorNr;
        }

        internal static PlayerAvatar FindActor(int actor)
        {
            foreach (PlayerAvatar player in Players)
            {
                if (player && Actor(player) == actor)
                    return player;
            }
            // Offline, actor 0 falls back to the local avatar when no listed player matches.
            return !Multiplayer && actor == 0 ? PlayerAvatar.instance : null;
        }

        internal static bool Alive(PlayerAvatar player)
        {
            // An unreadable dead flag counts as not alive; Dead also returns false in that case,
            // so both can be false for one player.
            return player &&
                   player.gameObject.activeInHierarchy &&
                   DeadField != null &&
                   DeadField.GetValue(player) is bool dead &&
                   !dead;
        }

        internal static bool Dead(PlayerAvatar player)
        {
            return player &&
                   DeadField != null &&
                   DeadField.GetValue(player) is bool dead &&
                   dead;
        }

        internal static PlayerVoiceChat Voice(PlayerAvatar player)
        {
            return player ? VoiceField?.GetValue(player) as PlayerVoiceChat : null;
        }

        internal static Vector3 Position(PlayerAvatar player)
        {
            return player ? player.transform.position : Vector3.zero;
        }

        internal static bool Visible(Vector3 origin, Vector3 destination)
        {
            Vector3 delta = destination - origin;
            // Points closer than 0.1 units apart (0.01 is 0.1 squared) count as visible without
            // casting a ray.
            if (delta.sqrMagnitude < 0.01f)
                return true;

            // RaycastAll hits come back unordered, but any hit that is not a body blocks sight, so
            // order does not matter here.
            RaycastHit[] hits = Physics.RaycastAll(
                origin,
                delta.normalized,
                delta.magnitude,
                ~0,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                Collider collider = hits[i].collider;
                if (!collider)
                    continue;

                // Bodies of players and impostors do not block sight.
                if (collider.GetComponentInParent<MimicActor>() ||
                    collider.GetComponentInParent<PlayerAvatar>() ||
                    collider.GetComponentInParent<PlayerController>())
                    continue;
                return false;
            }
            return true;
        }

        internal static bool Finite(Vector3 point)
        {
            return Finite(point.x) && Finite(point.y) && Finite(point.z);
        }

        internal static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        // Two fifths of the victim's maximum health, rounded up.
        internal static int BiteDamage(PlayerAvatar victim)
        {
            if (!victim || !victim.playerHealth)
                return 0;

            // Used when neither the stored field nor the stats give a positive value.
            int maximumHealth = 100;
            if (MaximumHealthField?.GetValue(victim.playerHealth) is int stored &&
                stored > 0)
            {
                maximumHealth = stored;
            }
            else if (StatsManager.instance)
            {
                string identity = SemiFunc.PlayerGetSteamID(victim);
                if (!string.IsNullOrEmpty(identity))
                {
                    // The stat value is a bonus on top of the base 100, clamped to the int range.
                    long statValue = 100L + StatsManager.instance.GetPlayerMaxHealth(identity);
                    if (statValue > 0)
                        maximumHealth = (int)Math.Min(int.MaxValue, statValue);
                }
            }

            // (2h + 4) / 5 is 2h/5 rounded up: h = 100 gives 40 and h = 101 gives 41, with a
            // minimum of 1.
            return (int)Math.Max(1L, ((long)2 * maximumHealth + 4) / 5);
        }

        internal static void Hurt(PlayerAvatar victim, int damage, Vector3 position)
        {
            // Non-authority clients and dead or missing victims are skipped, so the damage is
            // applied only once.
            if (!Authority || !Alive(victim) || !victim.playerHealth)
                return;
            victim.playerHealth.HurtOther(damage, position, false, -1, false);
        }
    }
}
