// Stand-in for Photon's transport types (ExitGames.Client.Photon).
namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public int Sender;
        public object CustomData;
    }

    public struct SendOptions
    {
        public bool Reliability;
    }
}
