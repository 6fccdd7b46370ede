// Stand-in for Photon PUN: the network state of this peer and photon views.
using System;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; } = new(-1);
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && LocalPlayer.IsMasterClient;
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        public static double Time => HostTime;

        // host: the clock all peers share, set by the driver each frame.
        public static double HostTime;
        // host: an event leaving this peer for the others: (event name, content).
        public static Action<string, object> HostSend;

        // host: this peer joins a room whose members are the actors (the local one included).
        public static void HostJoin(int localActor, int[] actors, int masterActor)
        {
            CurrentRoom = new Room { MasterClientId = masterActor };
            foreach (int actor in actors) CurrentRoom.Add(new Player(actor));
            LocalPlayer = CurrentRoom.GetPlayer(localActor);
        }

        // host: another actor left the room; the master's role passes to the lowest remaining actor.
        public static void HostLeave(int actor) => CurrentRoom?.Remove(actor);
    }

    public class PhotonView : MonoBehaviour
    {
        public int OwnerActorNr; // host: set by whoever builds the owning object
        public bool IsMine => !PhotonNetwork.InRoom || OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;
    }
}
