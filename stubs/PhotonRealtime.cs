// Stand-in for the Photon Realtime client types that the layer calls: values, options, rooms, players and the
// callback interfaces. LoadBalancingClient (LoadBalancingClient.cs) talks to the in-process PhotonServer.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public enum ClientState
    {
        Disconnected,
        ConnectingToMasterServer,
        ConnectedToMasterServer,
        JoinedLobby,
        Joined,
        Disconnecting,
    }

    public enum DisconnectCause
    {
        None,
        DisconnectByClientLogic,
        ExceptionOnConnect,
        DnsExceptionOnConnect,
        ServerTimeout,
    }

    public enum LobbyType
    {
        Default,
        SqlLobby,
    }

    public enum CustomAuthenticationType
    {
        None,
        Xbox,
        PlayStation5,
    }

    public static class ErrorCode
    {
        /// <summary>
        /// These values are not Photon's own error codes, so match them by name, not by number.
        /// </summary>
        public const short GameIdAlreadyExists = 1;
        public const short GameFull = 2;
        public const short GameClosed = 3;
        public const short GameDoesNotExist = 4;
    }

    public struct PhotonPortDefinition
    {
        /// <summary>
        /// Carries no ports here, unlike Photon's, which lists alternative UDP ports.
        /// </summary>
        public static readonly PhotonPortDefinition AlternativeUdpPorts = new PhotonPortDefinition();
    }

    public class TypedLobby
    {
        public TypedLobby(string name, LobbyType type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }
        public LobbyType Type { get; }
    }

    public class TypedLobbyInfo : TypedLobby
    {
        public TypedLobbyInfo(string name, LobbyType type) : base(name, type)
        {
        }

        public int PlayerCount { get; set; }
        public int RoomCount { get; set; }
        public bool IsDefault => string.IsNullOrEmpty(Name);
    }

    public class AuthenticationValues
    {
        public CustomAuthenticationType AuthType { get; set; }
        public string UserId { get; set; }
        public Dictionary<string, string> AuthParameters { get; } = new Dictionary<string, string>();
        public byte[] AuthPostData { get; private set; }

        public void AddAuthParameter(string key, string value) => AuthParameters[key] = value;
        public void SetAuthPostData(byte[] data) => AuthPostData = data;
    }

    public class RoomOptions
    {
        public bool IsVisible = true;
        public bool IsOpen = true;
        public int PlayerTtl;
        public bool PublishUserId;
        public Hashtable CustomRoomProperties;
        public string[] CustomRoomPropertiesForLobby;
    }

    public class EnterRoomParams
    {
        public string RoomName;
        public RoomOptions RoomOptions;
        public TypedLobby Lobby;
    }

    public class OpJoinRandomRoomParams
    {
        public TypedLobby TypedLobby;
        public Hashtable ExpectedCustomRoomProperties;
    }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();

        /// <summary>
        /// Only TargetActors exists here; Photon's options also choose receivers, caching and
        /// interest groups.
        /// </summary>
        public int[] TargetActors;
    }

    public class FriendInfo
    {
        public string UserId { get; set; }
        public bool IsOnline { get; set; }
        public string Room { get; set; }
    }

    public class ErrorInfo
    {
        public ErrorInfo(string info)
        {
            Info = info;
        }

        public string Info { get; }

        public override string ToString() => "ErrorInfo: " + Info;
    }

    /// <summary>
    /// Empty here, unlike Photon's, which holds the region list and pings the regions.
    /// </summary>
    public class RegionHandler
    {
    }

    public class LoadBalancingPeer : PhotonPeer
    {
        private readonly LoadBalancingClient _client;

        internal LoadBalancingPeer(LoadBalancingClient client)
        {
            _client = client;
        }

        public int QueuedOutgoingCommands => _client.QueuedOperations;
    }

    public class RoomInfo
    {
        protected bool isOpen = true, isVisible = true;
        protected int maxPlayers, playerCount;

        internal RoomInfo(string name, Hashtable customProperties)
        {
            Name = name;
            CustomProperties = customProperties;
        }

        public string Name { get; }
        public Hashtable CustomProperties { get; protected set; }
        public bool RemovedFromList { get; internal set; }
        public bool IsOpen => isOpen;
        public bool IsVisible => isVisible;
        public int MaxPlayers => maxPlayers;
        public int PlayerCount => playerCount;

        internal static RoomInfo Listed(PhotonServer.RoomState room) =>
            new RoomInfo(room.Name, PhotonServer.Copy(room.Props, room.LobbyKeys))
            {
                isOpen = room.IsOpen, isVisible = room.IsVisible, maxPlayers = room.MaxPlayers, playerCount = room.Actors.Count
            };
    }

    // A client's own copy of the room it is in, brought up to date by the server's messages.
    public class Room : RoomInfo
    {
        private readonly LoadBalancingClient _client;

        internal Room(LoadBalancingClient client, string name) : base(name, new Hashtable())
        {
            _client = client;
        }

        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int MasterClientId { get; private set; }
        /// <summary>
        /// Always false here, unlike Photon, where it tells whether the room is in offline mode.
        /// </summary>
        public bool IsOffline => false;

        public new bool IsOpen
        {
            get => isOpen;
            set
            {
                isOpen = value;
                Change(r => r.IsOpen = value);
            }
        }

        public new bool IsVisible
        {
            get => isVisible;
            set
            {
                isVisible = value;
                Change(r => r.IsVisible = value);
            }
        }

        public new int MaxPlayers
        {
            get => maxPlayers;
            set
            {
                maxPlayers = value;
                Change(r => r.MaxPlayers = value);
            }
        }

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            var changes = PhotonServer.Copy(propertiesToSet);
            return _client.SendInRoom(this, changes, r => PhotonServer.SetRoomProperties(r, changes));
        }

        private void Change(System.Action<PhotonServer.RoomState> change) =>
            _client.SendInRoom(this, null, r =>
            {
                change(r);
                PhotonServer.ToRoom(r, null, 0, null);
            });

        internal void Sync(PhotonServer.RoomState state)
        {
            isOpen = state.IsOpen;
            isVisible = state.IsVisible;
            maxPlayers = state.MaxPlayers;
            playerCount = state.Actors.Count;
            MasterClientId = state.MasterClientId;
            CustomProperties = PhotonServer.Copy(state.Props);
            foreach (var gone in Players.Keys.Except(state.Actors.Keys).ToList())
                Players.Remove(gone);
            foreach (var actor in state.Actors.Values)
            {
                var isLocal = actor.Client == _client;
                if (!Players.TryGetValue(actor.Nr, out var player))
                    Players[actor.Nr] = player = isLocal ? _client.LocalPlayer : new Player(_client);
                player.Sync(actor, this, isLocal);
            }
        }
    }

    // A client's own copy of a player.
    public class Player
    {
        private readonly LoadBalancingClient _client;
        private Room _room;

        internal Player(LoadBalancingClient client)
        {
            _client = client;
        }

        public int ActorNumber { get; private set; } = -1;
        public string UserId { get; private set; }
        public string NickName { get; private set; }
        public bool IsLocal { get; internal set; }
        public bool IsInactive { get; private set; }
        public bool IsMasterClient => _room != null && _room.MasterClientId == ActorNumber;
        public Hashtable CustomProperties { get; private set; } = new Hashtable();

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            var nr = ActorNumber;
            var changes = PhotonServer.Copy(propertiesToSet);
            return _client.SendInRoom(_room, changes, r => PhotonServer.SetPlayerProperties(r, nr, changes));
        }

        internal void Sync(PhotonServer.Actor actor, Room room, bool isLocal)
        {
            _room = room;
            ActorNumber = actor.Nr;
            UserId = actor.UserId;
            NickName = actor.NickName;
            IsLocal = isLocal;
            IsInactive = actor.Inactive;
            CustomProperties = PhotonServer.Copy(actor.Props);
        }
    }

    public interface IConnectionCallbacks
    {
        void OnConnected();
        void OnConnectedToMaster();
        void OnDisconnected(DisconnectCause cause);
        void OnRegionListReceived(RegionHandler regionHandler);
        void OnCustomAuthenticationResponse(Dictionary<string, object> data);
        void OnCustomAuthenticationFailed(string debugMessage);
    }

    public interface ILobbyCallbacks
    {
        void OnJoinedLobby();
        void OnLeftLobby();
        void OnRoomListUpdate(List<RoomInfo> roomList);
        void OnLobbyStatisticsUpdate(List<TypedLobbyInfo> lobbyStatistics);
    }

    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnJoinRandomFailed(short returnCode, string message);
        void OnLeftRoom();
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public interface IErrorInfoCallback
    {
        void OnErrorInfo(ErrorInfo errorInfo);
    }
}
