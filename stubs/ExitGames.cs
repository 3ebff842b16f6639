// Stand-in for the parts of Photon's ExitGames.Client.Photon library that the layer calls.
namespace ExitGames.Client.Photon
{
    /// <summary>
    /// Plain data imitating Photon's client types.
    /// </summary>
    public class Hashtable : System.Collections.Hashtable
    {
    }

    public enum ConnectionProtocol
    {
        Udp,
        Tcp,
    }

    public enum DebugLevel
    {
        ERROR,
        ALL,
    }

    public struct SendOptions
    {
        public bool Reliability;

        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }

    public class EventData
    {
        public byte Code { get; set; }
        public int Sender { get; set; }
        public object CustomData { get; set; }
    }

    public class PhotonPeer
    {
        public static string Version => "in-process stand-in";

        public DebugLevel DebugOut { get; set; }
        public int DisconnectTimeout { get; set; }
        public int MaximumTransferUnit { get; set; }
        public byte QuickResendAttempts { get; set; }
        public int SentCountAllowance { get; set; }
        public int TimePingInterval { get; set; }
        public int ByteCountLastOperation { get; set; }
        /// <summary>
        /// Fixed at 0 here, unlike Photon's peer, which measures the round trip.
        /// </summary>
        public int RoundTripTime => 0;
    }
}
