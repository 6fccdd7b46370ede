// Stand-in for Photon Realtime: players, the room and event receivers.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;

namespace Photon.Realtime
{
    public class Player
    {
        internal Room room;
        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsMasterClient => room != null && room.MasterClientId == ActorNumber;
        public bool IsLocal => PhotonNetwork.LocalPlayer == this;
    }

    public class Room
    {
        public Room(string name) => Name = name;
        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new();
        public int PlayerCount => Players.Count;
        public int MasterClientId { get; internal set; }
        public Player GetPlayer(int id) => Players.TryGetValue(id, out var player) ? player : null;

        internal void Add(Player player)
        {
            player.room = this;
            Players[player.ActorNumber] = player;
        }

        internal void Remove(int actor)
        {
            if (Players.Remove(actor, out var player)) player.room = null;
            if (actor == MasterClientId) MasterClientId = Players.Count == 0 ? 0 : Players.Keys.Min();
        }
    }

    public enum ReceiverGroup { Others = 0, All = 1, MasterClient = 2 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }
}
