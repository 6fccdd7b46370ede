// Stand-in for Photon Realtime: players, the room and event receivers.
using System.Collections.Generic;
using System.Linq;

namespace Photon.Realtime
{
    public class Player
    {
        internal Room room;
        public Player(int actorNumber) => ActorNumber = actorNumber;
        public int ActorNumber { get; }
        public bool IsMasterClient => room != null && room.MasterClientId == ActorNumber;
    }

    public class Room
    {
        private readonly Dictionary<int, Player> players = new();
        public int PlayerCount => players.Count;
        public int MasterClientId { get; internal set; }
        public Player GetPlayer(int id) => players.TryGetValue(id, out var player) ? player : null;

        internal void Add(Player player)
        {
            player.room = this;
            players[player.ActorNumber] = player;
        }

        internal void Remove(int actor)
        {
            if (players.Remove(actor, out var player)) player.room = null;
            if (actor == MasterClientId) MasterClientId = players.Count == 0 ? 0 : players.Keys.Min();
        }
    }

    /// <summary>
    /// Only Others is defined here; Photon's ReceiverGroup also has All and MasterClient.
    /// </summary>
    public enum ReceiverGroup { Others }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }
}
