/*
 * These are the contracts for the network layer. A manager's operations return Async results
 * wrapped in AsyncNetworkResponse. A game carries properties and exposes a client side and a
 * server side for messages, and players carry properties too. Game and friend listings are
 * read-only. Callers set the Action members to be told of events.
 */
using System;
using System.Collections.Generic;
using Fennelia.Utilities;

namespace Fennelia.Networking
{
    public interface INetworkManager
    {
        /// <summary>
        /// The example calls Service only once at least this many milliseconds have passed since
        /// its previous call.
        /// </summary>
        int UpdateFrequencyMs { get; }
        void Service();
        Action<string> onLog { get; set; }
        Action<string> onDisconnected { get; set; }
        bool enableVerboseLogging { get; set; }
        bool isConnected { get; }
        bool isInLobby { get; }
        string currentLobby { get; }
        NetworkRegion currentRegion { get; }
        int activePlayerCount { get; }
        int inactivePlayerCount { get; }
        int activeGameCount { get; }
        string[] recentErrors { get; }
        Action<INetworkGameInfo[]> GamesListUpdated { get; set; }
        /// <summary>
        /// Completes with a response whose success flag and NetworkError give the outcome.
        /// </summary>
        Async<AsyncNetworkResponse> Connect(string userId, string nickname, NetworkRegion region, ConnectAuthenticationPayload authPayload);
        void AbortAnyConnectAttempt();
        Async<AsyncNetworkResponse<INetworkGame>> Reconnect();
        /// <summary>
        /// Unlike the other operations, this yields a plain Async, so callers learn only that it
        /// finished.
        /// </summary>
        Async Disconnect();
        Async<AsyncNetworkResponse> JoinLobby(string name);
        Async<AsyncNetworkResponse> LeaveLobby();
        /// <summary>
        /// The filter defaults to empty; the example passes none.
        /// </summary>
        Async<AsyncNetworkResponse<INetworkGameInfo[]>> ListGames(string filter = "");
        /// <summary>
        /// The response's result is the game; the example uses its client and server to exchange
        /// messages.
        /// </summary>
        Async<AsyncNetworkResponse<INetworkGame>> CreateGame(CreateGameSettings settings);
        Async<AsyncNetworkResponse<INetworkGame>> JoinGame(string name);
        Async<AsyncNetworkResponse<INetworkGame>> JoinRandomOrCreateGame(JoinRandomGameSettings joinSettings, CreateGameSettings createSettings);
        Async<AsyncNetworkResponse> LeaveGame();
        Async<AsyncNetworkResponse<IFriend[]>> FindFriends(string[] userIds);
        void SwitchProtocol(ProtocolSettings settings);
    }

    /// <summary>
    /// Games and players both extend this, so they share one way to read, set and remove
    /// properties.
    /// </summary>
    public interface INetworkProperties
    {
        Action onUpdated { get; set; }
        Action<string[]> onPropertiesUpdated { get; set; }
        Dictionary<string, object> properties { get; }
        Async<AsyncNetworkResponse> SetProperty(string key, object value);
        Async<AsyncNetworkResponse> RemoveProperty(string key);
    }

    public interface INetworkGame : INetworkProperties
    {
        Action<string, string> onDisconnected { get; set; }
        Action<INetworkPlayer> onPlayerJoined { get; set; }
        Action<INetworkPlayer> onPlayerLeft { get; set; }
        Action<INetworkPlayer> onHostChanged { get; set; }
        string gameId { get; }
        NetworkRegion region { get; }
        string gameName { get; set; }
        string platformName { get; set; }
        string ApplicationVersion { get; }
        bool isInviteOnly { get; set; }
        byte gameType { get; }
        byte crossplayRealm { get; set; }
        string psSessionID { get; set; }
        /// <summary>
        /// The client side sends to the server without a player id, while the server side addresses
        /// players by id.
        /// </summary>
        INetworkClient client { get; }
        INetworkServer server { get; }
        int playerCount { get; }
        INetworkPlayer localPlayer { get; }
        INetworkPlayer[] players { get; }
        int masterClientId { get; }
        bool isConnected { get; }
        bool isVisible { get; set; }
        bool isOpen { get; set; }
        int maxPlayers { get; set; }
        int averageEloRating { get; }
        string[] GetActivityLog();
        Async<AsyncNetworkResponse> Leave();
    }

    public interface INetworkClient
    {
        int localPlayerId { get; }
        bool isMasterClient { get; }
        Action<INetworkPlayer> OnHostSwitched { get; set; }
        Action<NetworkMessage> onMessageReceived { get; set; }
        Action<byte, object> onSimpleMessageReceived { get; set; }
        bool ShouldCompressMessages { get; }
        int RoundTripTime { get; }
        float TotalSentKiloBytes { get; }
        Async<AsyncNetworkResponse> Send(NetworkMessage msg);
        void SendSimple(byte identifier, object data, int[] targets, bool reliable = false);
    }

    public interface INetworkServer
    {
        bool isActive { get; }
        int[] connectedPlayerIds { get; }
        int masterClientId { get; }
        int QueuedMessagesGoingOut { get; }
        bool ShouldCompressMessages { get; }
        Action<int> onClientConnected { get; set; }
        Action<int> onClientDisconnected { get; set; }
        Action<int> onHostSwitched { get; set; }
        /// <summary>
        /// The int is the sending player's id, which the example passes back to Send to reply.
        /// </summary>
        Action<int, NetworkMessage> onMessageReceived { get; set; }
        Action<int> onClientConnectedEarly { get; set; }
        Action<int> onClientDisconnectedEarly { get; set; }
        Async<AsyncNetworkResponse> Send(int playerId, NetworkMessage msg);
        Async<AsyncNetworkResponse> SendAll(NetworkMessage msg);
    }

    public interface INetworkPlayer : INetworkProperties
    {
        int id { get; }
        string userID { get; }
        string name { get; }
        bool isLocal { get; }
        bool isServer { get; }
        bool isActive { get; }
    }

    /// <summary>
    /// ListGames results have this shape; the example prints these fields and joins a game by its
    /// GameId.
    /// </summary>
    public interface INetworkGameInfo
    {
        string GameId { get; }
        string GameName { get; }
        string PlatformName { get; }
        string ApplicationVersion { get; }
        byte GameType { get; }
        byte CrossplayRealm { get; }
        bool IsInviteOnly { get; }
        int PlayerCount { get; }
        bool IsVisible { get; }
        bool IsOpen { get; }
        int MaxPlayers { get; }
    }

    /// <summary>
    /// PhotonNetworkFriend implements this and takes GameId from the friend's room as reported by
    /// FindFriends.
    /// </summary>
    public interface IFriend
    {
        string UserId { get; }
        bool IsOnline { get; }
        string GameId { get; }
    }
}
