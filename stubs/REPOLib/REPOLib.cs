// Stand-in for REPOLib: its plug-in and the networked events that ride on Photon's event channel.
using System;
using System.Collections.Generic;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace REPOLib
{
    [BepInPlugin("REPOLib", "REPOLib", "2.1.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
    }
}

namespace REPOLib.Modules
{
    public static class NetworkingEvents
    {
        public static readonly RaiseEventOptions RaiseOthers = new() { Receivers = ReceiverGroup.Others };
    }

    public class NetworkedEvent
    {
        private static readonly List<NetworkedEvent> Registered = new();
        private readonly Action<EventData> eventAction;

        public NetworkedEvent(string name, Action<EventData> eventAction)
        {
            Name = name;
            this.eventAction = eventAction;
            Registered.Add(this);
        }

        public string Name { get; }

        public void RaiseEvent(object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (PhotonNetwork.InRoom) PhotonNetwork.HostSend?.Invoke(Name, eventContent);
        }

        // host: hands an event that arrived from another peer to the same-named events here.
        public static void HostDeliver(string name, int sender, object content)
        {
            foreach (var networked in Registered.ToArray())
                if (networked.Name == name)
                    networked.eventAction(new EventData { Sender = sender, CustomData = content });
        }
    }
}
