// Stand-in for Photon Realtime's LoadBalancingClient. Operations queue until the next Service(), which sends
// them to the in-process PhotonServer and then dispatches what the server sent back to the callback targets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class LoadBalancingClient
    {
        private readonly Queue<Action> _operations = new Queue<Action>();
        private readonly Queue<Action> _incoming = new Queue<Action>();
        private readonly List<object> _targets = new List<object>();

        // What the server knows of this client.
        internal string Region, Lobby;
        internal PhotonServer.RoomState ServerRoom;
        internal int ActorNr;

        /// <summary>
        /// All four arguments are ignored here, unlike Photon, which keeps the address, app id,
        /// version and protocol for connecting.
        /// </summary>
        public LoadBalancingClient(string masterAddress, string appId, string gameVersion, ConnectionProtocol protocol)
        {
            LoadBalancingPeer = new LoadBalancingPeer(this);
            LocalPlayer = new Player(this) { IsLocal = true };
        }

        public LoadBalancingPeer LoadBalancingPeer { get; }
        public bool EnableLobbyStatistics { get; set; }
        public PhotonPortDefinition ServerPortOverrides { get; set; }
        public AuthenticationValues AuthValues { get; set; }
        public string UserId { get; set; }
        public string NickName { get; set; }
        public ClientState State { get; private set; }
        public DisconnectCause DisconnectedCause { get; private set; }
        public string DisconnectDebugMessage => DisconnectedCause.ToString();
        public bool IsConnected => State == ClientState.ConnectedToMasterServer || InLobby || State == ClientState.Joined;
        public bool InLobby => State == ClientState.JoinedLobby;
        public TypedLobby CurrentLobby { get; private set; }
        public Room CurrentRoom { get; private set; }
        public Player LocalPlayer { get; }
        public int PlayersInRoomsCount => PhotonServer.CountPlayers(Region, true);
        public int PlayersOnMasterCount => PhotonServer.CountPlayers(Region, false);
        public int RoomsCount => PhotonServer.CountRooms(Region);
        internal int QueuedOperations => _operations.Count;
        private bool CanEnterRoom => State == ClientState.ConnectedToMasterServer || InLobby;

        public void AddCallbackTarget(object target) => _targets.Add(target);

        public void RemoveCallbackTarget(object target) => _targets.Remove(target);

        public void Service()
        {
            while (_operations.Count > 0)
            {
                _operations.Dequeue()();
                PhotonServer.UpdateLobbies();
            }

            var incoming = _incoming.ToArray();
            _incoming.Clear();
            foreach (var message in incoming)
                message();
        }

        public bool ConnectToRegionMaster(string region)
        {
            if (State != ClientState.Disconnected)
                return false;
            State = ClientState.ConnectingToMasterServer;
            CurrentRoom = null;
            ServerRoom = null;
            return Send(null, () =>
            {
                if (!string.IsNullOrEmpty(AuthValues?.UserId))
                    UserId = AuthValues.UserId;
                if (string.IsNullOrEmpty(UserId))
                    UserId = Guid.NewGuid().ToString();
                PhotonServer.Connect(this, region);
                Post(() =>
                {
                    State = ClientState.ConnectedToMasterServer;
                    Call<IConnectionCallbacks>(t => t.OnConnected());
                    Call<IConnectionCallbacks>(t => t.OnConnectedToMaster());
                });
            });
        }

        public bool ReconnectAndRejoin()
        {
            if (State != ClientState.Disconnected || !PhotonServer.CanRejoin(this))
                return false;
            State = ClientState.ConnectingToMasterServer;
            return Send(null, () => PhotonServer.Rejoin(this));
        }

        public void Disconnect(DisconnectCause cause = DisconnectCause.DisconnectByClientLogic)
        {
            if (State != ClientState.Disconnected && State != ClientState.Disconnecting)
                Lose(cause, ServerRoom?.PlayerTtl > 0);
        }

        public bool OpJoinLobby(TypedLobby lobby) => State == ClientState.ConnectedToMasterServer && Send(null, () =>
        {
            Lobby = lobby.Name ?? "";
            var list = PhotonServer.Listing(Region, Lobby).ToList();
            Post(() =>
            {
                State = ClientState.JoinedLobby;
                CurrentLobby = lobby;
                Call<ILobbyCallbacks>(t => t.OnJoinedLobby());
                Call<ILobbyCallbacks>(t => t.OnRoomListUpdate(list));
            });
        });

        public bool OpLeaveLobby() => InLobby && Send(null, () =>
        {
            Lobby = null;
            Post(() =>
            {
                State = ClientState.ConnectedToMasterServer;
                CurrentLobby = null;
                Call<ILobbyCallbacks>(t => t.OnLeftLobby());
            });
        });

        // SQL lobbies are not served.
        public bool OpGetGameList(TypedLobby typedLobby, string sqlLobbyFilter) => false;

        public bool OpCreateRoom(EnterRoomParams enterRoomParams) =>
            CanEnterRoom && Send(null, () => PhotonServer.CreateRoom(this, enterRoomParams, enterRoomParams.Lobby?.Name));

        public bool OpJoinRoom(EnterRoomParams enterRoomParams) =>
            CanEnterRoom && Send(null, () => PhotonServer.JoinRoom(this, enterRoomParams.RoomName));

        public bool OpJoinRandomOrCreateRoom(OpJoinRandomRoomParams opJoinRandomRoomParams, EnterRoomParams createRoomParams) =>
            CanEnterRoom && Send(null, () => PhotonServer.JoinRandomOrCreateRoom(this, opJoinRandomRoomParams, createRoomParams));

        /// <summary>
        /// sendAuthCookie is ignored here, unlike Photon, which sends it along with the leave
        /// request.
        /// </summary>
        public bool OpLeaveRoom(bool becomeInactive, bool sendAuthCookie = false) => SendInRoom(CurrentRoom, null, r =>
        {
            PhotonServer.LeaveRoom(this, becomeInactive && r.PlayerTtl > 0);
            ServerRoom = null;
            Post(() =>
            {
                State = ClientState.ConnectedToMasterServer;
                CurrentRoom = null;
                Call<IMatchmakingCallbacks>(t => t.OnLeftRoom());
            });
        });

        /// <summary>
        /// sendOptions is ignored, and of raiseEventOptions only TargetActors is used, unlike
        /// Photon, which honours reliability and its other event options.
        /// </summary>
        public bool OpRaiseEvent(byte eventCode, object customEventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions) =>
            SendInRoom(CurrentRoom, customEventContent,
                r => PhotonServer.RaiseEvent(r, ActorNr, eventCode, customEventContent, raiseEventOptions?.TargetActors));

        public bool OpFindFriends(string[] friendsToFind) => IsConnected && Send(null, () =>
        {
            var friends = PhotonServer.FindFriends(friendsToFind);
            Post(() => Call<IMatchmakingCallbacks>(t => t.OnFriendListUpdate(friends)));
        });

        internal bool SendInRoom(Room room, object content, Action<PhotonServer.RoomState> operation) =>
            State == ClientState.Joined && room != null && room == CurrentRoom && Send(content, () =>
            {
                if (ServerRoom != null)
                    operation(ServerRoom);
            });

        internal void Joined(PhotonServer.RoomState state, bool created)
        {
            if (CurrentRoom?.Name != state.Name)
                CurrentRoom = new Room(this, state.Name);
            CurrentRoom.Sync(state);
            State = ClientState.Joined;
            CurrentLobby = null;
            if (created)
                Call<IMatchmakingCallbacks>(t => t.OnCreatedRoom());
            Call<IMatchmakingCallbacks>(t => t.OnJoinedRoom());
        }

        internal void Lose(DisconnectCause cause, bool stayInactive)
        {
            _operations.Clear();
            State = ClientState.Disconnecting;
            PhotonServer.Disconnect(this, stayInactive);
            Post(() =>
            {
                State = ClientState.Disconnected;
                DisconnectedCause = cause;
                CurrentLobby = null;
                Call<IConnectionCallbacks>(t => t.OnDisconnected(cause));
            });
        }

        internal void Post(Action message) => _incoming.Enqueue(message);

        internal void Call<T>(Action<T> callback)
        {
            foreach (var target in _targets.ToArray())
                if (target is T typed && _targets.Contains(target))
                    callback(typed);
        }

        private bool Send(object content, Action operation)
        {
            // This is an estimate from Size, not the serialized length Photon reports; any value
            // that is not null, bytes, text or a dictionary counts as 8.
            LoadBalancingPeer.ByteCountLastOperation = Size(content);
            _operations.Enqueue(operation);
            return true;
        }

        private static int Size(object content) => content switch
        {
            null => 0,
            byte[] bytes => bytes.Length,
            string text => Encoding.UTF8.GetByteCount(text),
            IDictionary map => map.Keys.Cast<object>().Sum(key => Size(key) + Size(map[key])),
            _ => 8
        };
    }
}
