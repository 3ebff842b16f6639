/*
 * These are the value types shared by the network layer: responses with a success flag and a
 * NetworkError, the generic response that adds a result, regions, protocols, authentication input,
 * and the settings for creating or joining games.
 */
using System.Collections.Generic;

namespace Fennelia.Networking
{
    public class AsyncNetworkResponse
    {
        public AsyncNetworkResponse(bool success, NetworkError error)
        {
            this.success = success;
            this.error = error;
        }

        public bool success { get; }
        public NetworkError error { get; }
    }

    /// <summary>
    /// Adds a result; Step in the example accepts any response and reads result only from this
    /// generic one.
    /// </summary>
    public class AsyncNetworkResponse<T> : AsyncNetworkResponse
    {
        public AsyncNetworkResponse(bool success, T result, NetworkError error) : base(success, error)
        {
            this.result = result;
        }

        public T result { get; }
    }

    public enum NetworkError
    {
        None = 0,
        /// <summary>
        /// Nothing is a second name for None; both are 0 and compare equal.
        /// </summary>
        Nothing = None,
        Unknown,
        RequestRejected,
        AlreadyConnected,
        AnotherOperationIsRunning,
        NotConnected,
        AuthenticationFailed,
        ConnectionLost,
        WaitInterrupted,
        OperationFailed,
        GameClosed,
        GameFull,
        GameDoesNotExist,
        NoGameJoined,
        CallerNotInRoom,
        LeaveRoomFailed,
        FailedToLeaveGame,
        ChangingPropertyFailed,
        NetworkService,
        FailedToSend,
        NetworkIsInactive,
    }

    public enum NetworkRegion
    {
        None,
        Asia,
        Australia,
        Canada,
        Europe,
        India,
        Japan,
        Russia,
        RussiaEast,
        SouthAfrica,
        SouthAmerica,
        SouthKorea,
        Turkey,
        USA,
        USA_West,
        USA_SouthCenter,
        UnitedArabEmirates,
        HongKong,
    }

    public enum NetworkProtocol
    {
        Udp,
        Tcp,
    }

    public class ProtocolSettings
    {
        public NetworkProtocol Protocol;
        public bool UseAlternativePorts;
        public int TimePingInterval;

        /// <summary>
        /// A null argument gives false; this is not an Equals override, so == still compares
        /// references.
        /// </summary>
        public bool AreEqual(ProtocolSettings other) =>
            other != null && other.Protocol == Protocol && other.UseAlternativePorts == UseAlternativePorts &&
            other.TimePingInterval == TimePingInterval;
    }

    public enum ConnectAuthenticationType
    {
        Invalid,
        None,
        Xbox,
        PlayStation5,
    }

    /// <summary>
    /// As a struct, its default Type is Invalid, the enum's 0, which is why the example sets None
    /// explicitly; copies share the same dictionary and byte array.
    /// </summary>
    public struct ConnectAuthenticationPayload
    {
        public ConnectAuthenticationType Type;
        public Dictionary<string, string> AuthParameters;
        public string UserId;
        public byte[] AuthPostDataBytes;
    }

    public class CreateGameSettings
    {
        public string UniqueLobbyId;
        public string LobbyName;
        public bool IsVisible = true;
        public bool IsOpen = true;
        /// <summary>
        /// Starts empty, so an object initializer can add entries without creating the dictionary,
        /// as the example does.
        /// </summary>
        public Dictionary<string, object> CustomProperties = new Dictionary<string, object>();
    }

    public class JoinRandomGameSettings
    {
        public string UniqueLobbyId;
        public Dictionary<string, object> ExpectedCustomProperties = new Dictionary<string, object>();
    }
}
