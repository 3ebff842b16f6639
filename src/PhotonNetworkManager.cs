/*
 * Wraps a Photon Realtime LoadBalancingClient behind INetworkManager. It turns Photon's
 * callback-driven operations into Async results for connecting, reconnecting, lobbies, game lists,
 * rooms and friend lookups. Each public operation checks the connection state and the
 * pending-operation fields, stores a new Async, starts the Photon operation and returns that
 * Async. The matching Photon callback later completes it through WaitForMainThread, and an
 * immediate false from Photon completes it with RequestRejected. Connect, JoinLobby and LeaveLobby
 * share _defaultAsync, and the room operations share _gameAsync, so only one operation of each
 * group can be pending. Disconnect is finished by Tick, and the client is built lazily and rebuilt
 * when the protocol settings change or a disconnect does not end cleanly.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Fennelia.Utilities;
using Photon.Realtime;
using UnityEngine;
using Zenject;
using DisconnectCause = Photon.Realtime.DisconnectCause;

#endregion

namespace Fennelia.Networking.Photon
{
    /// <summary>
    /// The client it creates registers this instance as a callback target, so Photon calls the
    /// lobby, connection, matchmaking and error methods below. Tick comes from Zenject's ITickable
    /// and runs once per frame to drive disconnect timing.
    /// </summary>
    public class PhotonNetworkManager : INetworkManager, ILobbyCallbacks, IConnectionCallbacks,
        IErrorInfoCallback, ITickable, IDisposable, IMatchmakingCallbacks
    {
        /// <summary>
        /// Backing field for Photon. It is null until the first access and again after Dispose.
        /// Read it directly only where a client must already exist, as Service, Dispose and
        /// Connect's region callback do.
        /// </summary>
        private LoadBalancingClient _photon;
        /// <summary>
        /// Region used by the last Connect and handed to each PhotonNetworkGame. It stays Europe
        /// until a Connect sets it.
        /// </summary>
        private NetworkRegion _currentRegion = NetworkRegion.Europe;
        /// <summary>
        /// Public aliases of the PhotonEventCodes values that mark server-to-client and
        /// client-to-server messages.
        /// </summary>
        public const byte SERVER_TO_CLIENT_MESSAGE_INDEX = PhotonEventCodes.MESSAGE_FROM_SERVER;
        public const byte CLIENT_TO_SERVER_MESSAGE_INDEX = PhotonEventCodes.MESSAGE_FROM_CLIENT;
        private readonly PhotonSettings _settings;
        /// <summary>
        /// Set once by the constructor. Every deferred completion in this class is scheduled
        /// through its WaitForMainThread.
        /// </summary>
        private readonly IAsyncTaskProcessor _asyncTaskProcessor = null;
        /// <summary>
        /// Pending result shared by Connect, JoinLobby and LeaveLobby. It is cleared only through
        /// CompleteDefaultAsync, which nulls it before completing.
        /// </summary>
        private Async<AsyncNetworkResponse> _defaultAsync;
        /// <summary>
        /// Pending FindFriends result. It is replaced by each call and completed by
        /// OnFriendListUpdate.
        /// </summary>
        private Async<AsyncNetworkResponse<IFriend[]>> _friendsAsync;
        /// <summary>
        /// Pending CreateGame, JoinGame or JoinRandomOrCreateGame result. Each of those registers a
        /// continuation that sets this field back to null once it completes.
        /// </summary>
        private Async<AsyncNetworkResponse<INetworkGame>> _gameAsync;
        /// <summary>
        /// Pending Reconnect result. It is cleared by its own continuation or by OnDisconnected.
        /// </summary>
        private Async<AsyncNetworkResponse<INetworkGame>> _reconnectAsync;
        /// <summary>
        /// Pending game list request. It is used only for SQL lobbies and completed by the next
        /// OnRoomListUpdate.
        /// </summary>
        private Async<AsyncNetworkResponse<INetworkGameInfo[]>> _gameListAsync;
        private Async<AsyncNetworkResponse> _leaveGameAsync;
        /// <summary>
        /// Pending Disconnect result. While it is set, Connect, JoinLobby and Reconnect are
        /// rejected and repeated Disconnect calls return it.
        /// </summary>
        private Async _disconnectAsync;
        /// <summary>
        /// Set only while Disconnect waits for queued outgoing commands to drain. Tick completes
        /// it.
        /// </summary>
        private Async _waitForOutgoingMessagesAsync;
        /// <summary>
        /// Rooms seen in lobby updates, keyed by room name. UpdateCachedRoomList merges into it,
        /// and joining or leaving a lobby empties it.
        /// </summary>
        private Dictionary<string, RoomInfo> _cachedRoomList = new Dictionary<string, RoomInfo>();
        /// <summary>
        /// Seconds left before Tick stops waiting during a disconnect. It is counted down only
        /// while a disconnect or drain wait is pending.
        /// </summary>
        private float _disconnectTimer;
        private PhotonNetworkGame _currentGame;
        /// <summary>
        /// The settings the next client should use, set by the constructor and SwitchProtocol.
        /// </summary>
        private ProtocolSettings _protocolSettings;
        /// <summary>
        /// The settings the current client was built with, recorded at the end of
        /// CreateLoadBalancingClient. A mismatch with _protocolSettings makes Connect and
        /// CompleteDisconnectAsync rebuild the client.
        /// </summary>
        private ProtocolSettings _previousProtocolSettings;

        /// <summary>
        /// Builds the client on first read. Any property or operation that goes through Photon can
        /// therefore create one, while Service and Dispose use the field and do nothing without a
        /// client.
        /// </summary>
        private LoadBalancingClient Photon
        {
            get
            {
                if (_photon == null) CreateLoadBalancingClient();
                return _photon;
            }
        }


        /// <summary>
        /// Zenject supplies the settings and task processor. The configured Photon protocol is
        /// converted to NetworkProtocol, and any protocol other than UDP or TCP throws
        /// InvalidOperationException. No client is built here; that waits for the first use of
        /// Photon.
        /// </summary>
        [Inject]
        public PhotonNetworkManager(PhotonSettings settings, IAsyncTaskProcessor asyncTaskProcessor)
        {
            if (UnityEngine.Application.isEditor)
                UnityEngine.Debug.Log($"Starting Photon with version {PhotonPeer.Version}");

            _settings = settings;
            _asyncTaskProcessor = asyncTaskProcessor;
            // Copied once. CreateCurrentGame passes this property to each new game, while Log
            // keeps reading _settings.EnableVerboseLogging directly.
            enableVerboseLogging = _settings.EnableVerboseLogging;

            _protocolSettings = new ProtocolSettings();
            switch (_settings.Protocol)
            {
                case ExitGames.Client.Photon.ConnectionProtocol.Udp:
                    _protocolSettings.Protocol = NetworkProtocol.Udp;
                    break;
                case ExitGames.Client.Photon.ConnectionProtocol.Tcp:
                    _protocolSettings.Protocol = NetworkProtocol.Tcp;
                    break;
                default:
                    throw new System.InvalidOperationException($"Not supported protocol! Name:{_settings.Protocol}");
            }
        }

        /// <summary>
        /// Builds a fresh client from _protocolSettings. An existing client first has its game
        /// disposed, is disconnected unless already Disconnected, and stops calling back into this
        /// manager, so its late callbacks cannot complete results meant for the new client. Any
        /// state held by the old client is discarded.
        /// </summary>
        private void CreateLoadBalancingClient()
        {
            if (_photon != null)
            {
                UnityEngine.Debug.LogWarning(
                    "[PhotonNetworkManager] An Old LoadBalancingClient was found when creating a new one. " +
                    "The old one will be removed and replaced. Cached data from Photons side will be lost");

                DisposeCurrentGame();

                if (_photon.State != ClientState.Disconnected)
                {
                    _photon.Disconnect(DisconnectCause.DisconnectByClientLogic);
                }

                _photon.RemoveCallbackTarget(this);
                _photon = null;
            }

            // Reverse of the constructor's mapping. Only UDP and TCP are accepted; anything else
            // throws ArgumentOutOfRangeException.
            ExitGames.Client.Photon.ConnectionProtocol connectionProtocol;
            switch (_protocolSettings.Protocol)
            {
                case NetworkProtocol.Udp:
                    connectionProtocol = ExitGames.Client.Photon.ConnectionProtocol.Udp;
                    break;
                case NetworkProtocol.Tcp:
                    connectionProtocol = ExitGames.Client.Photon.ConnectionProtocol.Tcp;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Not supported! name:" + _protocolSettings.Protocol);
            }

            Log( $"Creating new LoadBalancingClient " +
                 $"with Protocol:{connectionProtocol}. " +
                 $"UsingAlternativePorts:{_protocolSettings.UseAlternativePorts}. " +
                 $"TimePingInterval:{_protocolSettings.TimePingInterval}");

            // EnableLobbyStatistics makes Photon deliver lobby counts to OnLobbyStatisticsUpdate.
            _photon = new LoadBalancingClient(string.Empty, _settings.AppId, _settings.AppVersion, connectionProtocol)
            {
                EnableLobbyStatistics = true
            };

            // Peer debug output follows the verbose setting: everything when it is on, errors only
            // otherwise.
            _photon.LoadBalancingPeer.DebugOut = _settings.EnableVerboseLogging ? DebugLevel.ALL : DebugLevel.ERROR;
            // The timeout is 60 * 1000 = 60000 ms. The following lines set a 1200-byte transfer
            // unit and 3 quick resend attempts.
            _photon.LoadBalancingPeer.DisconnectTimeout = 60 * 1000;
            _photon.LoadBalancingPeer.MaximumTransferUnit = 1200;
            _photon.LoadBalancingPeer.QuickResendAttempts = 3;
            _photon.LoadBalancingPeer.SentCountAllowance = 7;
            // Alternative UDP ports are used only when the protocol is UDP and UseAlternativePorts
            // is set. TCP, or UDP without the flag, gets the default value.
            _photon.ServerPortOverrides = _protocolSettings.Protocol == NetworkProtocol.Udp && _protocolSettings.UseAlternativePorts
                ? PhotonPortDefinition.AlternativeUdpPorts
                : default;

            _photon.LoadBalancingPeer.TimePingInterval = _protocolSettings.TimePingInterval;

            // Registers this manager for every callback interface, then records the settings used
            // so later AreEqual checks detect a SwitchProtocol.
            _photon.AddCallbackTarget(this);
            _previousProtocolSettings = _protocolSettings;
        }

        /// <summary>
        /// Converts seconds to whole milliseconds. For example, TimeBetweenUpdates 0.05 gives 50,
        /// and 0.0333 gives 33 after rounding.
        /// </summary>
        public int UpdateFrequencyMs => Mathf.RoundToInt(_settings.TimeBetweenUpdates * 1000);

        /// <summary>
        /// Pumps the client's network traffic, which is also when its callbacks fire. It does
        /// nothing before a client exists because it reads the field rather than Photon.
        /// </summary>
        public void Service()
        {
            _photon?.Service();
        }

        public Action<string> onLog { get; set; }
        public Action<string> onDisconnected { get; set; }
        public bool enableVerboseLogging { get; set; }
        /// <summary>
        /// These read through Photon, so the first read builds a client. The three counts come
        /// straight from the client's PlayersInRoomsCount, PlayersOnMasterCount and RoomsCount.
        /// </summary>
        public bool isConnected => Photon.IsConnected;
        public bool isInLobby => Photon.InLobby;
        public string currentLobby => Photon.CurrentLobby?.Name;
        public NetworkRegion currentRegion => _currentRegion;
        public int activePlayerCount => Photon.PlayersInRoomsCount;
        public int inactivePlayerCount => Photon.PlayersOnMasterCount;
        public int activeGameCount => Photon.RoomsCount;

        /// <summary>
        /// Starts connecting to a region's master server. The guards run in order: rebuild the
        /// client if the protocol settings changed, reject an Invalid auth type, reject if already
        /// connected, and reject while a disconnect or default operation is pending. The result
        /// completes from OnConnectedToMaster on success, from OnDisconnected on failure, with
        /// RequestRejected if ConnectToRegionMaster refuses, or with WaitInterrupted from
        /// AbortAnyConnectAttempt.
        /// </summary>
        public Async<AsyncNetworkResponse> Connect(
            string userId,
            string nickname,
            NetworkRegion region,
            ConnectAuthenticationPayload authPayload)
        {
            Log( "Connect - Should be followed by ConnectToRegionMaster");

            // Runs before the guards, so a protocol change takes effect even when the call is then
            // rejected.
            if (!_protocolSettings.AreEqual(_previousProtocolSettings))
            {
                CreateLoadBalancingClient();
            }

            if (authPayload.Type == ConnectAuthenticationType.Invalid)
                return Async<AsyncNetworkResponse>.MakePrecompleted(
                    new AsyncNetworkResponse(false, NetworkError.RequestRejected));

            // Reading Photon here also guarantees _photon exists before the region callback below
            // uses the field directly.
            if (Photon.IsConnected)
                return Async<AsyncNetworkResponse>.MakePrecompleted(
                    new AsyncNetworkResponse(false, NetworkError.AlreadyConnected));

            if (_disconnectAsync != null)
                return Async<AsyncNetworkResponse>.MakePrecompleted(
                    new AsyncNetworkResponse(false, NetworkError.AnotherOperationIsRunning));

            if (_defaultAsync != null)
                return Async<AsyncNetworkResponse>.MakePrecompleted(
                    new AsyncNetworkResponse(false, NetworkError.AnotherOperationIsRunning));

            // Stored before the region lookup, so overlapping calls see an operation as running.
            _defaultAsync = new Async<AsyncNetworkResponse>();

            // Maps the enum to the region code Photon expects; for example, NetworkRegion.Japan
            // gives "jp".
            GetRegion(region).Wait(regionString =>
            {
                _currentRegion = region;
                // An empty or null user id or nickname keeps whatever value the client already
                // has.
                if (!string.IsNullOrEmpty(userId)) _photon.UserId = userId;
                if (!string.IsNullOrEmpty(nickname)) _photon.NickName = nickname;

                // A new AuthenticationValues is built on every connect, so parameters from an
                // earlier attempt are not carried over.
                _photon.AuthValues = new AuthenticationValues
                {
                    AuthType = ConvertToCustomAuthenticationType(authPayload.Type)
                };

                // Each optional part of the payload is applied only when present. Null parameters,
                // an empty UserId and null post data are skipped.
                if (authPayload.AuthParameters != null)
                {
                    foreach (KeyValuePair<string, string> kvp in authPayload.AuthParameters)
                    {
                        _photon.AuthValues.AddAuthParameter(kvp.Key, kvp.Value);
                    }
                }
                
                if (!string.IsNullOrEmpty(authPayload.UserId))
                {
                    _photon.AuthValues.UserId = authPayload.UserId;
                }

                if (authPayload.AuthPostDataBytes != null)
                {
                    _photon.AuthValues.SetAuthPostData(authPayload.AuthPostDataBytes);
                }

                Log( $"ConnectToRegionMaster ({_currentRegion})");

                // False means the request was not sent. The failure is completed through
                // WaitForMainThread like callback results, and CompleteDefaultAsync clears the
                // field so a retry can start.
                if (!Photon.ConnectToRegionMaster(regionString))
                {
                    _asyncTaskProcessor.WaitForMainThread().Wait(
                        () => CompleteDefaultAsync(
                            new AsyncNetworkResponse(false, NetworkError.RequestRejected)));
                }
            });

            return _defaultAsync;
        }

        /// <summary>
        /// Only None, Xbox and PlayStation5 map. Any other value throws
        /// ArgumentOutOfRangeException; Invalid never reaches here because Connect rejects it
        /// first.
        /// </summary>
        private CustomAuthenticationType ConvertToCustomAuthenticationType(ConnectAuthenticationType authenticationType)
        {
            switch (authenticationType)
            {
                case ConnectAuthenticationType.None:
                    return CustomAuthenticationType.None;
                case ConnectAuthenticationType.Xbox:
                    return CustomAuthenticationType.Xbox;
                case ConnectAuthenticationType.PlayStation5:
                    return CustomAuthenticationType.PlayStation5;

                default:
                    throw new ArgumentOutOfRangeException(nameof(authenticationType), authenticationType,
                        "Custom authentication type not supported! This needs code!");
            }
        }

        /// <summary>
        /// Clears the field before completing, so a continuation on the result can start another
        /// Connect or lobby call without being rejected as AnotherOperationIsRunning. It does
        /// nothing when no default operation is pending.
        /// </summary>
        void CompleteDefaultAsync(AsyncNetworkResponse response)
        {
            Async<AsyncNetworkResponse> retAsync = _defaultAsync;
            _defaultAsync = null;
            retAsync?.Complete(response);
        }

        /// <summary>
        /// Reconnects and rejoins the last room. It is rejected while a disconnect, default,
        /// reconnect or game operation is pending. The result completes from OnJoinedRoom with
        /// _currentGame, from OnJoinRoomFailed with the mapped error, from OnDisconnected with
        /// ConnectionLost, or with RequestRejected if ReconnectAndRejoin refuses.
        /// </summary>
        public Async<AsyncNetworkResponse<INetworkGame>> Reconnect()
        {
            if (_disconnectAsync != null)
                return Async<AsyncNetworkResponse<INetworkGame>>.MakePrecompleted(
                    new AsyncNetworkResponse<INetworkGame>(
                        false,
                        null,
                        NetworkError.AnotherOperationIsRunning));

            if (_defaultAsync != null)
                return Async<AsyncNetworkResponse<INetworkGame>>.MakePrecompleted(
                    new AsyncNetworkResponse<INetworkGame>(false, null, NetworkError.AnotherOperationIsRunning));

            if (_reconnectAsync != null)
                return Async<AsyncNetworkResponse<INetworkGame>>.MakePrecompleted(
                    new AsyncNetworkResponse<INetworkGame>(false, null, NetworkError.AnotherOperationIsRunning));

            if (_gameAsync != null)
                return Async<AsyncNetworkResponse<INetworkGame>>.MakePrecompleted(
                    new AsyncNetworkResponse<INetworkGame>(false, null, NetworkError.AnotherOperationIsRunning));

            _reconnectAsync = new Async<AsyncNetworkResponse<INetworkGame>>();
            // Clears the field once the result completes, so later callbacks that complete it
            // through a null check skip it.
            _reconnectAsync.Wait(_ => _reconnectAsync = null);

            if (!Photon.ReconnectAndRejoin())
            {
                _asyncTaskProcessor.WaitForMainThread()
                    .Wait(() =>
                        _reconnectAsync.Complete(
                            new AsyncNetworkResponse<INetworkGame>(false, null, NetworkError.RequestRejected)));
            }

            return _reconnectAsync;
        }

        /// <summary>
        /// Returns a completed Async when not connected, and the same pending Async for repeated
        /// calls. If outgoing commands are still queued, the real Disconnect waits on
        /// _waitForOutgoingMessagesAsync, which Tick completes when the queue empties or the timer
        /// runs out.
        /// </summary>
        public Async Disconnect()
        {
            if (!Photon.IsConnected)
            {
                return Async.MakePrecompleted();
            }

            if (_disconnectAsync != null)
                return _disconnectAsync;

            Async retAsync = new Async();
            _disconnectAsync = retAsync;

            Async dispatchAndSendOutgoingCommandsAsync;

            if (Photon.LoadBalancingPeer.QueuedOutgoingCommands > 0)
            {
                Log("Unsent messages are still left in the QueuedOutgoingCommands. " +
                         "And we need to wait before disconnecting...");

                dispatchAndSendOutgoingCommandsAsync = new Async();
                _waitForOutgoingMessagesAsync = dispatchAndSendOutgoingCommandsAsync;
                // Starts the drain period. For example, with MaxDisconnectTimeBeforeTimeoutSeconds
                // at 5, Tick gives the queue up to 5 seconds to empty.
                _disconnectTimer = _settings.MaxDisconnectTimeBeforeTimeoutSeconds;
            }
            else
            {
                dispatchAndSendOutgoingCommandsAsync = Async.MakePrecompleted();
            }

            // The timer is reset here, so the wait for the Disconnected state gets its own full
            // period after the drain wait. With a 5-second setting, a disconnect can therefore
            // take up to about 10 seconds.
            dispatchAndSendOutgoingCommandsAsync.Wait(() =>
            {
                _disconnectTimer = _settings.MaxDisconnectTimeBeforeTimeoutSeconds;

                Log("Disconnected by game logic");
                Photon.Disconnect(DisconnectCause.DisconnectByClientLogic);

                // If the client reached Disconnected right away, finish now. Otherwise Tick
                // finishes when the state changes or the timer expires.
                if (Photon.State == ClientState.Disconnected)
                {
                    CompleteDisconnectAsync();
                }
            });

            return retAsync;
        }

        /// <summary>
        /// Subtracts Time.deltaTime while either wait is pending and stops at or below zero, so the
        /// timer can end slightly negative. For example, 0.01 s left minus a 0.016 s frame gives
        /// -0.006.
        /// </summary>
        public void Tick()
        {
            if (_disconnectAsync != null || _waitForOutgoingMessagesAsync != null)
            {
                if (_disconnectTimer > 0f)
                {
                    _disconnectTimer -= Time.deltaTime;
                }
            }

            if (_waitForOutgoingMessagesAsync != null)
            {
                // Ends the drain wait when the queue is empty or time is up.
                if (Photon.LoadBalancingPeer.QueuedOutgoingCommands == 0 || _disconnectTimer <= 0)
                {
                    Log(_disconnectTimer <= 0
                        ? $"We have now waited {_settings.MaxDisconnectTimeBeforeTimeoutSeconds} seconds to dispatch the remaining messages. Proceeding to disconnect."
                        : "The unsent messages are now sent (or we timed out)! Proceeding with the disconnect.");

                    // The field is cleared before Complete, so Disconnect's continuation runs with
                    // no drain wait recorded. Returning here leaves the state check for a later
                    // tick.
                    Async dispatchAndSendOutgoingCommandsAsync = _waitForOutgoingMessagesAsync;
                    _waitForOutgoingMessagesAsync = null;
                    dispatchAndSendOutgoingCommandsAsync.Complete();
                    return;
                }
            }

            if (_disconnectAsync != null)
            {
                // Ends the disconnect once the state is Disconnected or the timer has expired. The
                // expired case is handled in CompleteDisconnectAsync by rebuilding the client.
                if (Photon.State == ClientState.Disconnected || _disconnectTimer <= 0)
                {
                    Log(_disconnectTimer <= 0
                        ? $"We have now waited {_settings.MaxDisconnectTimeBeforeTimeoutSeconds} seconds to disconnect. Trying to to it forcefully."
                        : "Successfully disconnected!");

                    CompleteDisconnectAsync();
                }
            }
        }

        /// <summary>
        /// Disposes the current game, then rebuilds the client if commands are still queued, the
        /// client is not Disconnected (as after a timeout), or the protocol settings changed. Any
        /// pending Connect or lobby result fails with NotConnected. The disconnect result completes
        /// last, after its field is cleared, so its continuation may call Connect again.
        /// </summary>
        private void CompleteDisconnectAsync()
        {
            DisposeCurrentGame();

            if (Photon.LoadBalancingPeer.QueuedOutgoingCommands > 0
                || Photon.State != ClientState.Disconnected
                || !_protocolSettings.AreEqual(_previousProtocolSettings))
            {
                UnityEngine.Debug.LogError(
                    "Failed to dispatch and send the last outgoing commands in Photon before disconnect " +
                    "OR the protocol changed!. The system till try to create a completely new LoadBalancing Client!");
                CreateLoadBalancingClient();
            }

            CompleteDefaultAsync(new AsyncNetworkResponse(false, NetworkError.NotConnected));

            if (_disconnectAsync != null)
            {
                Async retAsync = _disconnectAsync;
                _disconnectAsync = null;
                retAsync.Complete();
            }
        }

        /// <summary>
        /// Requires a connection and no current lobby, and uses _defaultAsync. It completes from
        /// OnJoinedLobby, from OnDisconnected, or with RequestRejected if OpJoinLobby refuses. The
        /// lobby requested is always of type Default.
        /// </summary>
        public Async<AsyncNetworkResponse> JoinLobby(string name)
        {
            if (!Photon.IsConnected)
                return Async<AsyncNetworkResponse>.MakePrecompleted(
                    new AsyncNetworkResponse(false, NetworkError.NotConnected));

            if (Photon.InLobby)
                return Async<AsyncNetworkResponse>.MakePrecompleted(
                    new AsyncNetworkResponse(false, NetworkError.RequestRejected));

            if (_disconnectAsync != null)
                return Async<AsyncNetworkResponse>.MakePrecompleted(
                    new AsyncNetworkResponse(false, NetworkError.AnotherOperationIsRunning));

            if (_defaultAsync != null)
                return Async<AsyncNetworkResponse>.MakePrecompleted(
                    new AsyncNetworkResponse(false, NetworkError.AnotherOperationIsRunning));

            _defaultAsync = new Async<AsyncNetworkResponse>();

            if (!Photon.OpJoinLobby(new TypedLobby(name, LobbyType.Default)))
            {
                _asyncTaskProcessor.WaitForMainThread()
                    .Wait(() => CompleteDefaultAsync(new AsyncNetworkResponse(false, NetworkError.RequestRejected)));
            }

            return _defaultAsync;
        }

        /// <summary>
        /// Mirrors JoinLobby. It requires being in a lobby and completes from OnLeftLobby, from
        /// OnDisconnected, or with RequestRejected.
        /// </summary>
        public Async<AsyncNetworkResponse> LeaveLobby()
        {
            if (!Photon.IsConnected)
                return Async<AsyncNetworkResponse>.MakePrecompleted(
                    new AsyncNetworkResponse(false, NetworkError.NotConnected));

            if (!Photon.InLobby)
                return Async<AsyncNetworkResponse>.MakePrecompleted(
                    new AsyncNetworkResponse(false, NetworkError.RequestRejected));

            if (_defaultAsync != null)
                return Async<AsyncNetworkResponse>.MakePrecompleted(
                    new AsyncNetworkResponse(false, NetworkError.AnotherOperationIsRunning));

            _defaultAsync = new Async<AsyncNetworkResponse>();

            if (!Photon.OpLeaveLobby())
            {
                _asyncTaskProcessor.WaitForMainThread()
                    .Wait(() => CompleteDefaultAsync(new AsyncNetworkResponse(false, NetworkError.RequestRejected)));
            }

            return _defaultAsync;
        }

        /// <summary>
        /// In a SQL lobby it asks Photon for a filtered list and completes from OnRoomListUpdate.
        /// In any other lobby type it completes at once from _cachedRoomList, and only an empty
        /// filter is accepted. For example, filter "" in a Default lobby returns every cached room,
        /// while a non-empty filter there is rejected.
        /// </summary>
        public Async<AsyncNetworkResponse<INetworkGameInfo[]>> ListGames(string filter = "")
        {
            if (!Photon.IsConnected)
                return Async<AsyncNetworkResponse<INetworkGameInfo[]>>.MakePrecompleted(
                    new AsyncNetworkResponse<INetworkGameInfo[]>(false, null, NetworkError.NotConnected));

            if (!Photon.InLobby)
                return Async<AsyncNetworkResponse<INetworkGameInfo[]>>.MakePrecompleted(
                    new AsyncNetworkResponse<INetworkGameInfo[]>(false, null, NetworkError.RequestRejected));

            if (_gameListAsync != null)
                return Async<AsyncNetworkResponse<INetworkGameInfo[]>>.MakePrecompleted(
                    new AsyncNetworkResponse<INetworkGameInfo[]>(false, null, NetworkError.AnotherOperationIsRunning));

            if (!string.IsNullOrEmpty(filter) && Photon.CurrentLobby.Type != LobbyType.SqlLobby)
            {
                UnityEngine.Debug.LogError(
                    $"Cannot use filter {filter} and not use a SQL-Lobby type! LobbyType:{Photon.CurrentLobby.Type}");

                return Async<AsyncNetworkResponse<INetworkGameInfo[]>>.MakePrecompleted(
                    new AsyncNetworkResponse<INetworkGameInfo[]>(
                        false,
                        null,
                        NetworkError.RequestRejected));
            }

            Async<AsyncNetworkResponse<INetworkGameInfo[]>> retAsync =
                new Async<AsyncNetworkResponse<INetworkGameInfo[]>>();

            if (Photon.CurrentLobby.Type == LobbyType.SqlLobby)
            {
                // Stored only on the SQL path, because the cached path completes before returning.
                _gameListAsync = retAsync;

                if (!Photon.OpGetGameList(Photon.CurrentLobby, filter))
                {
                    _asyncTaskProcessor.WaitForMainThread().Wait(() =>
                    {
                        // Cleared before completing, so a new ListGames call from the continuation
                        // is not rejected.
                        _gameListAsync = null;
                        retAsync.Complete(
                            new AsyncNetworkResponse<INetworkGameInfo[]>(false, null, NetworkError.RequestRejected));
                    });
                }
            }
            else
            {
                // Each cached RoomInfo is wrapped in a PhotonNetworkGameInfo. An empty cache
                // yields an empty array with success.
                retAsync.Complete(
                    new AsyncNetworkResponse<INetworkGameInfo[]>(
                        true,
                        _cachedRoomList.Values.Select(x => new PhotonNetworkGameInfo(x))
                            .ToArray<INetworkGameInfo>(),
                    NetworkError.None));
            }

            return retAsync;
        }

        /// <summary>
        /// Creates a room named by settings.UniqueLobbyId. It is rejected without a connection,
        /// when a game already exists, or while a game or reconnect operation is pending. The
        /// result succeeds from OnCreatedRoom (or OnJoinedRoom), fails with OperationFailed from
        /// OnCreateRoomFailed, or gets RequestRejected if OpCreateRoom refuses.
        /// </summary>
        public Async<AsyncNetworkResponse<INetworkGame>> CreateGame(CreateGameSettings settings)
        {
            if (!Photon.IsConnected)
                return Async<AsyncNetworkResponse<INetworkGame>>.MakePrecompleted(
                    new AsyncNetworkResponse<INetworkGame>(false, null, NetworkError.NotConnected));

            if (_currentGame != null)
                return Async<AsyncNetworkResponse<INetworkGame>>.MakePrecompleted(
                    new AsyncNetworkResponse<INetworkGame>(false, null, NetworkError.RequestRejected));

            if (_gameAsync != null || _reconnectAsync != null)
                return Async<AsyncNetworkResponse<INetworkGame>>.MakePrecompleted(
                    new AsyncNetworkResponse<INetworkGame>(false, null, NetworkError.AnotherOperationIsRunning));

            DisposeCurrentGame();

            _gameAsync = new Async<AsyncNetworkResponse<INetworkGame>>();
            _gameAsync.Wait(_ => _gameAsync = null);

            // These six custom room property keys are the ones published to lobby room listings.
            // Other custom properties stay visible only inside the room.
            List<string> lobbyPropNames = new List<string>
            {
                "gn",
                "pn",
                "av",
                "gt",
                "ivo",
                "cr"
            };
            
            // Copied into Photon's Hashtable, the type RoomOptions takes for custom properties.
            var customPropertiesPhoton = new Hashtable();
            foreach (var kvp in settings.CustomProperties)
            {
                customPropertiesPhoton.Add(kvp.Key, kvp.Value);
            }
            
            // PlayerTtl is 15 * 1000 = 15000 ms, how long a disconnected player's slot is kept in
            // the room. PublishUserId shares user ids with the other players.
            EnterRoomParams roomParams = new EnterRoomParams
            {
                RoomName = settings.UniqueLobbyId,
                RoomOptions = new RoomOptions
                {
                    IsVisible = settings.IsVisible,
                    IsOpen = settings.IsOpen,
                    PlayerTtl = 15 * 1000,
                    PublishUserId = true,
                    CustomRoomProperties = customPropertiesPhoton,
                    CustomRoomPropertiesForLobby = lobbyPropNames.ToArray()
                }
            };

            // Without a lobby name, Photon places the room in its default lobby.
            if (!string.IsNullOrEmpty(settings.LobbyName))
            {
                roomParams.Lobby = new TypedLobby(settings.LobbyName, LobbyType.Default);
            }

            if (!Photon.OpCreateRoom(roomParams))
            {
                // The null check covers the case where the field was already cleared by an earlier
                // completion.
                _asyncTaskProcessor.WaitForMainThread()
                    .Wait(() =>
                        _gameAsync?.Complete(
                            new AsyncNetworkResponse<INetworkGame>(false, null, NetworkError.RequestRejected)));
            }

            return _gameAsync;
        }

        /// <summary>
        /// Joins a room by exact name. It has the same guards as CreateGame and completes from
        /// OnJoinedRoom, from OnJoinRoomFailed with the mapped error, or with RequestRejected if
        /// OpJoinRoom refuses.
        /// </summary>
        public Async<AsyncNetworkResponse<INetworkGame>> JoinGame(string name)
        {
            if (!Photon.IsConnected)
                return Async<AsyncNetworkResponse<INetworkGame>>.MakePrecompleted(
                    new AsyncNetworkResponse<INetworkGame>(false, null, NetworkError.NotConnected));

            if (_currentGame != null)
                return Async<AsyncNetworkResponse<INetworkGame>>.MakePrecompleted(
                    new AsyncNetworkResponse<INetworkGame>(false, null, NetworkError.RequestRejected));

            if (_gameAsync != null || _reconnectAsync != null)
                return Async<AsyncNetworkResponse<INetworkGame>>.MakePrecompleted(
                    new AsyncNetworkResponse<INetworkGame>(false, null, NetworkError.AnotherOperationIsRunning));

            _gameAsync = new Async<AsyncNetworkResponse<INetworkGame>>();
            _gameAsync.Wait(_ => _gameAsync = null);

            EnterRoomParams roomParams = new EnterRoomParams
            {
                RoomName = name
            };

            if (!Photon.OpJoinRoom(roomParams))
            {
                _asyncTaskProcessor.WaitForMainThread()
                    .Wait(() =>
                        _gameAsync.Complete(
                            new AsyncNetworkResponse<INetworkGame>(false, null, NetworkError.RequestRejected)));
            }

            return _gameAsync;
        }

        /// <summary>
        /// Joins a random room in the lobby named by joinSettings.UniqueLobbyId whose properties
        /// match ExpectedCustomProperties, or else creates a room named by
        /// createSettings.UniqueLobbyId. It has the same guards as CreateGame. The result completes
        /// from whichever of OnJoinedRoom, OnCreatedRoom, OnJoinRoomFailed, OnJoinRandomFailed or
        /// OnCreateRoomFailed fires first.
        /// </summary>
        public Async<AsyncNetworkResponse<INetworkGame>> JoinRandomOrCreateGame(
            JoinRandomGameSettings joinSettings,
            CreateGameSettings createSettings)
        {
            if (!Photon.IsConnected)
                return Async<AsyncNetworkResponse<INetworkGame>>.MakePrecompleted(
                    new AsyncNetworkResponse<INetworkGame>(false, null, NetworkError.NotConnected));

            if (_currentGame != null)
                return Async<AsyncNetworkResponse<INetworkGame>>.MakePrecompleted(
                    new AsyncNetworkResponse<INetworkGame>(false, null, NetworkError.RequestRejected));

            if (_gameAsync != null || _reconnectAsync != null)
                return Async<AsyncNetworkResponse<INetworkGame>>.MakePrecompleted(
                    new AsyncNetworkResponse<INetworkGame>(false, null, NetworkError.AnotherOperationIsRunning));

            _gameAsync = new Async<AsyncNetworkResponse<INetworkGame>>();
            _gameAsync.Wait(_ => _gameAsync = null);


            // An empty set of expected properties puts no property condition on the match.
            var expectedCustomRoomProperties = new Hashtable();
            foreach (var kvp in joinSettings.ExpectedCustomProperties)
            {
                expectedCustomRoomProperties.Add(kvp.Key, kvp.Value);
            }
            
            OpJoinRandomRoomParams opJoinRandomRoomParams = new OpJoinRandomRoomParams
            {
                TypedLobby = new TypedLobby(joinSettings.UniqueLobbyId, LobbyType.Default),
                ExpectedCustomRoomProperties = expectedCustomRoomProperties
            };
            
            List<string> lobbyPropNames = new List<string>
            {
                "gn",
                "pn",
                "av",
                "gt",
                "ivo",
                "cr"
            };

            var customPropertiesPhoton = new Hashtable();
            foreach (var kvp in createSettings.CustomProperties)
            {
                customPropertiesPhoton.Add(kvp.Key, kvp.Value);
            }
            
            // Rooms created here keep a player's slot for 10 * 60 * 1000 = 600000 ms, forty times
            // the 15000 ms that CreateGame uses.
            EnterRoomParams createRoomParams = new EnterRoomParams
            {
                RoomName = createSettings.UniqueLobbyId,
                RoomOptions = new RoomOptions
                {
                    IsVisible = createSettings.IsVisible,
                    IsOpen = createSettings.IsOpen,
                    PlayerTtl = 10 * 60 * 1000,
                    PublishUserId = true,
                    CustomRoomProperties = customPropertiesPhoton,
                    CustomRoomPropertiesForLobby = lobbyPropNames.ToArray()
                }
            };

            if (!Photon.OpJoinRandomOrCreateRoom(opJoinRandomRoomParams, createRoomParams))
            {
                _asyncTaskProcessor.WaitForMainThread()
                    .Wait(() =>
                        _gameAsync.Complete(
                            new AsyncNetworkResponse<INetworkGame>(false, null, NetworkError.RequestRejected)));
            }

            return _gameAsync;
        }

        /// <summary>
        /// Requires a current game and rejects a second call while one is pending. It completes
        /// from OnLeftRoom, which also disposes the game, or with RequestRejected if OpLeaveRoom
        /// refuses.
        /// </summary>
        public Async<AsyncNetworkResponse> LeaveGame()
        {
            if (!Photon.IsConnected)
                return Async<AsyncNetworkResponse>.MakePrecompleted(
                    new AsyncNetworkResponse(false, NetworkError.NotConnected));

            if (_currentGame == null)
                return Async<AsyncNetworkResponse>.MakePrecompleted(
                    new AsyncNetworkResponse(false, NetworkError.RequestRejected));

            if (_leaveGameAsync != null)
                return Async<AsyncNetworkResponse>.MakePrecompleted(
                    new AsyncNetworkResponse(false, NetworkError.AnotherOperationIsRunning));

            _leaveGameAsync = new Async<AsyncNetworkResponse>();
            _leaveGameAsync.Wait(_ => _leaveGameAsync = null);

            if (!Photon.OpLeaveRoom(false, false))
            {
                _asyncTaskProcessor.WaitForMainThread().Wait(() =>
                    _leaveGameAsync.Complete(new AsyncNetworkResponse(false, NetworkError.RequestRejected)));
            }

            return _leaveGameAsync;
        }

        /// <summary>
        /// Fails only the pending default result, with WaitInterrupted. Photon's own connect
        /// attempt is not stopped, so a later OnConnectedToMaster finds no result to complete
        /// unless a new one was started.
        /// </summary>
        public void AbortAnyConnectAttempt()
        {
            CompleteDefaultAsync(new AsyncNetworkResponse(false, NetworkError.WaitInterrupted));
        }

        /// <summary>
        /// Each call replaces _friendsAsync without checking for a pending one, and
        /// OnFriendListUpdate completes whichever is stored. A refused request completes with an
        /// empty array and RequestRejected.
        /// </summary>
        public Async<AsyncNetworkResponse<IFriend[]>> FindFriends(string[] userIds)
        {
            if (!Photon.IsConnected)
                return Async<AsyncNetworkResponse<IFriend[]>>.MakePrecompleted(
                    new AsyncNetworkResponse<IFriend[]>(false, null, NetworkError.NotConnected));

            _friendsAsync = new Async<AsyncNetworkResponse<IFriend[]>>();

            if (Photon.OpFindFriends(userIds) == false)
            {
                _asyncTaskProcessor.WaitForMainThread().Wait(() =>
                    _friendsAsync.Complete(new AsyncNetworkResponse<IFriend[]>(false, Array.Empty<IFriend>(),
                        NetworkError.RequestRejected)));
            }

            return _friendsAsync;
        }

        public Action<INetworkGameInfo[]> GamesListUpdated { get; set; }

        /// <summary>
        /// Removes the callback target before Disconnect, so the resulting disconnect does not
        /// reach OnDisconnected here. Pending results are left as they are. A later access to
        /// Photon would build a new client.
        /// </summary>
        public void Dispose()
        {
            DisposeCurrentGame();
            _photon?.RemoveCallbackTarget(this);
            _photon?.Disconnect(DisconnectCause.DisconnectByClientLogic);
            _photon = null;
        }

        /// <summary>
        /// Disposes and clears _currentGame only when one exists, so repeated calls do nothing.
        /// </summary>
        private void DisposeCurrentGame()
        {
            if (_currentGame != null)
            {
                _currentGame.Dispose();
                _currentGame = null;
            }
        }

        #region IConnectionCallbacks

        public void OnConnected()
        {
            Log("Connected to Photon Services");
        }

        public void OnConnectedToMaster()
        {
            Log("OnConnectedToMaster");
            // Any pending default result succeeds here; normally that is Connect's.
            _asyncTaskProcessor.WaitForMainThread()
                .Wait(() => CompleteDefaultAsync(new AsyncNetworkResponse(true, NetworkError.None)));
        }

        public void OnDisconnected(DisconnectCause cause)
        {
            Log("OnDisconnected " + cause);

            // Connect-phase exceptions map to AuthenticationFailed and every other cause to
            // ConnectionLost, applied to whichever default operation is pending, such as
            // JoinLobby. A pending reconnect always fails with ConnectionLost. Finally,
            // onDisconnected receives the cause name, for example "DisconnectByClientLogic".
            _asyncTaskProcessor.WaitForMainThread().Wait(() =>
            {
                if (_defaultAsync != null)
                {
                    switch (cause)
                    {
                        case DisconnectCause.ExceptionOnConnect:
                        case DisconnectCause.DnsExceptionOnConnect:
                            CompleteDefaultAsync(new AsyncNetworkResponse(false, NetworkError.AuthenticationFailed));
                            break;
                        default:
                            CompleteDefaultAsync(new AsyncNetworkResponse(false, NetworkError.ConnectionLost));
                            break;
                    }
                }

                AsyncNetworkResponse<INetworkGame> reconnectResponse =
                    new AsyncNetworkResponse<INetworkGame>(false, null, NetworkError.ConnectionLost);
                Async<AsyncNetworkResponse<INetworkGame>> retReconnectAsync = _reconnectAsync;
                _reconnectAsync = null;
                retReconnectAsync?.Complete(reconnectResponse);
                onDisconnected?.Invoke(cause.ToString());
            });
        }

        public void OnRegionListReceived(RegionHandler regionHandler)
        {
            Log("OnRegionListReceived");
        }

        public void OnCustomAuthenticationResponse(Dictionary<string, object> data)
        {
            Log("OnCustomAuthenticationResponse");
        }

        public void OnCustomAuthenticationFailed(string debugMessage)
        {
            Log("OnCustomAuthenticationFailed: " + debugMessage);
        }
        #endregion

        #region ILobbyCallbacks

        public void OnJoinedLobby()
        {
            Log($"OnJoinedLobby: {Photon.CurrentLobby}");

            _asyncTaskProcessor.WaitForMainThread().Wait(() =>
            {
                // The cache is emptied on joining, and on leaving below, so rooms from another
                // lobby never show up in ListGames.
                _cachedRoomList.Clear();
                CompleteDefaultAsync(new AsyncNetworkResponse(true, NetworkError.None));
            });
        }

        public void OnLeftLobby()
        {
            Log("OnLeftLobby");

            _asyncTaskProcessor.WaitForMainThread().Wait(() =>
            {
                _cachedRoomList.Clear();
                CompleteDefaultAsync(new AsyncNetworkResponse(true, NetworkError.None));
            });
        }

        public void OnRoomListUpdate(List<RoomInfo> roomList)
        {
            // The copy is taken before deferring, so the later work does not depend on the list
            // passed in.
            List<RoomInfo> updatedList = new List<RoomInfo>(roomList);

            Log($"OnRoomListUpdate. RoomCount:{updatedList.Count}");

            _asyncTaskProcessor.WaitForMainThread().Wait(() =>
            {
                // The cache gets the merged view, but the pending ListGames result receives only
                // the rooms in this update.
                UpdateCachedRoomList(updatedList);

                Async<AsyncNetworkResponse<INetworkGameInfo[]>> retAsync = _gameListAsync;
                _gameListAsync = null;
                retAsync?.Complete(
                    new AsyncNetworkResponse<INetworkGameInfo[]>(
                        true,
                        updatedList.Select(x => new PhotonNetworkGameInfo(x)).ToArray<INetworkGameInfo>(),
                        NetworkError.None));
            });
        }

        public void OnLobbyStatisticsUpdate(List<TypedLobbyInfo> lobbyStatistics)
        {
            // Builds one log entry with a line per lobby; for example, two lobbies give a header
            // line plus two detail lines.
            string str = $"OnLobbyStatisticsUpdate - Count:{lobbyStatistics.Count}\n";
            foreach (TypedLobbyInfo info in lobbyStatistics)
            {
                str +=
                    $"LobbyName: {info.Name}. PlayerCount: {info.PlayerCount}. RoomCount: {info.RoomCount}. IsDefault: {info.IsDefault}\n";
            }

            Log(str);
        }

        #endregion

        #region IMatchmakingCallbacks

        public void OnFriendListUpdate(List<FriendInfo> friendList)
        {
            Log("OnFriendListUpdate");
            // Each FriendInfo is wrapped in a PhotonNetworkFriend. The stored result is not
            // cleared, so a later update can reach the same Async again.
            _asyncTaskProcessor.WaitForMainThread().Wait(() => _friendsAsync?.Complete(new AsyncNetworkResponse<IFriend[]>(
                true, friendList.Select(x => new PhotonNetworkFriend(x)).ToArray<IFriend>(), NetworkError.None)));
        }

        /// <summary>
        /// The game object is built before completion is deferred, so _currentGame is set by the
        /// time the result is delivered.
        /// </summary>
        public void OnCreatedRoom()
        {
            Log("OnCreatedRoom");
            CreateCurrentGame();
            _asyncTaskProcessor.WaitForMainThread().Wait(() =>
                _gameAsync?.Complete(new AsyncNetworkResponse<INetworkGame>(true, _currentGame, NetworkError.None)));
        }

        public void OnCreateRoomFailed(short returnCode, string message)
        {
            Log("OnCreateRoomFailed");
            // A create failure maps to OperationFailed whatever the return code.
            _asyncTaskProcessor.WaitForMainThread().Wait(() =>
                _gameAsync?.Complete(new AsyncNetworkResponse<INetworkGame>(false, null, NetworkError.OperationFailed)));
        }

        /// <summary>
        /// A game object is built only when a create or join is pending. For a reconnect, the
        /// result carries _currentGame as it already is. CreateCurrentGame keeps an existing
        /// instance, so if a create fires both OnCreatedRoom and this callback, only one game is
        /// built.
        /// </summary>
        public void OnJoinedRoom()
        {
            Log($"OnJoinedRoom IsCreatingNewGame{(_gameAsync != null)}. Is Reconnecting:{(_reconnectAsync != null)}");

            if (_gameAsync != null) CreateCurrentGame();

            _asyncTaskProcessor.WaitForMainThread().Wait(() =>
            {
                _reconnectAsync?.Complete(
                    new AsyncNetworkResponse<INetworkGame>(true, _currentGame, NetworkError.None));
                _gameAsync?.Complete(new AsyncNetworkResponse<INetworkGame>(true, _currentGame, NetworkError.None));
            });
        }

        public void OnJoinRoomFailed(short returnCode, string message)
        {
            Log($"OnJoinRoomFailed {returnCode} - {message}");

            NetworkError mappedError;

            // Three join errors keep their meaning. Any other return code becomes ConnectionLost.
            switch (returnCode)
            {
                case ErrorCode.GameClosed:
                    mappedError = NetworkError.GameClosed;
                    break;
                case ErrorCode.GameFull:
                    mappedError = NetworkError.GameFull;
                    break;
                case ErrorCode.GameDoesNotExist:
                    mappedError = NetworkError.GameDoesNotExist;
                    break;
                default:
                    mappedError = NetworkError.ConnectionLost;
                    break;
            }

            _asyncTaskProcessor.WaitForMainThread().Wait(() =>
            {
                // Both pending results get the same error; for example, GameFull fails a reconnect
                // and a join alike.
                _reconnectAsync?.Complete(new AsyncNetworkResponse<INetworkGame>(false, null, mappedError));
                _gameAsync?.Complete(new AsyncNetworkResponse<INetworkGame>(false, null, mappedError));
            });
        }

        public void OnJoinRandomFailed(short returnCode, string message)
        {
            Log("OnJoinRandomFailed");
            // Every random-join failure is reported as ConnectionLost regardless of the return
            // code.
            _asyncTaskProcessor.WaitForMainThread().Wait(() =>
                _gameAsync?.Complete(
                    new AsyncNetworkResponse<INetworkGame>(false, null, NetworkError.ConnectionLost)));
        }

        /// <summary>
        /// The game is disposed here only when LeaveGame is pending. A room left any other way
        /// keeps _currentGame until the next disconnect, rebuild or Dispose.
        /// </summary>
        public void OnLeftRoom()
        {
            Log("OnLeftRoom");
            _asyncTaskProcessor.WaitForMainThread().Wait(() =>
            {
                if (_leaveGameAsync != null)
                {
                    DisposeCurrentGame();
                    _leaveGameAsync?.Complete(new AsyncNetworkResponse(true, NetworkError.None));
                }
            });
        }

        #endregion

        /// <summary>
        /// Does nothing if a game already exists. Otherwise it wraps the current room and client
        /// together with the verbose flag and region.
        /// </summary>
        void CreateCurrentGame()
        {
            if (_currentGame != null)
                return;

            Log("PhotonNetworkManager.CreateCurrentGame: " + Photon.CurrentRoom.Name);
            _currentGame = new PhotonNetworkGame(_asyncTaskProcessor, Photon.CurrentRoom, _photon, enableVerboseLogging, _currentRegion);
        }

        /// <summary>
        /// Merges an update into the cache by room name, dropping entries flagged RemovedFromList.
        /// For example, cache {A, B} plus an update [B removed, C] gives {A, C}. Listeners then get
        /// the whole merged cache, not just the update.
        /// </summary>
        void UpdateCachedRoomList(List<RoomInfo> roomList)
        {
            for (int i = 0; i < roomList.Count; i++)
            {
                RoomInfo info = roomList[i];

                if (info.RemovedFromList)
                {
                    _cachedRoomList.Remove(info.Name);
                }
                else
                {
                    _cachedRoomList[info.Name] = info;
                }
            }

            GamesListUpdated.SafeInvoke(_cachedRoomList.Values.Select(x => new PhotonNetworkGameInfo(x)).ToArray<INetworkGameInfo>());
        }

        /// <summary>
        /// Writes to the Unity console only when verbose logging is configured, but always forwards
        /// the message to onLog.
        /// </summary>
        void Log(string message)
        {
            if (_settings.EnableVerboseLogging)
            {
                UnityEngine.Debug.Log(message);
            }

            onLog?.Invoke(message);
        }

        /// <summary>
        /// Maps each supported region to its code and returns it as an already completed Async. Any
        /// other value throws ArgumentException.
        /// </summary>
        private Async<string> GetRegion(NetworkRegion region)
        {
            switch (region)
            {
                case NetworkRegion.Asia: return Async<string>.MakePrecompleted("asia");
                case NetworkRegion.Australia: return Async<string>.MakePrecompleted("au");
                case NetworkRegion.Canada: return Async<string>.MakePrecompleted("cae");
                case NetworkRegion.Europe: return Async<string>.MakePrecompleted("eu");
                case NetworkRegion.India: return Async<string>.MakePrecompleted("in");
                case NetworkRegion.Japan: return Async<string>.MakePrecompleted("jp");
                case NetworkRegion.Russia: return Async<string>.MakePrecompleted("ru");
                case NetworkRegion.RussiaEast: return Async<string>.MakePrecompleted("rue");
                case NetworkRegion.SouthAfrica: return Async<string>.MakePrecompleted("za");
                case NetworkRegion.SouthAmerica: return Async<string>.MakePrecompleted("sa");
                case NetworkRegion.SouthKorea: return Async<string>.MakePrecompleted("kr");
                case NetworkRegion.Turkey: return Async<string>.MakePrecompleted("tr");
                case NetworkRegion.USA: return Async<string>.MakePrecompleted("us");
                case NetworkRegion.USA_West: return Async<string>.MakePrecompleted("usw");
                case NetworkRegion.USA_SouthCenter: return Async<string>.MakePrecompleted("ussc");
                case NetworkRegion.UnitedArabEmirates: return Async<string>.MakePrecompleted("uae");
                case NetworkRegion.HongKong: return Async<string>.MakePrecompleted("hk");
            }

            throw new ArgumentException($"Region {region} is not yet implemented!");
        }

        /// <summary>
        /// Empties the target dictionary first, then copies entries using each key's ToString. Two
        /// keys that stringify alike, such as int 1 and string "1", make Dictionary.Add throw.
        /// </summary>
        public static void HashtableToDictionary(Hashtable hashtable, Dictionary<string, object> dictionary)
        {
            dictionary.Clear();
            foreach (System.Collections.DictionaryEntry kvp in hashtable)
            {
                dictionary.Add(kvp.Key.ToString(), kvp.Value);
            }
        }
        
        /// <summary>
        /// Returns each key as a string, in the Hashtable's enumeration order; an empty table gives
        /// an empty array.
        /// </summary>
        public static string[] HashtableToKeyArray(Hashtable hashtable)
        {
            var arr= new string[hashtable.Count];
            int idx = 0;
            foreach (System.Collections.DictionaryEntry kvp in hashtable)
            {
                arr[idx] = kvp.Key.ToString();
                ++idx;
            }
            return arr;
        }

        /// <summary>
        /// Holds the Info text of the most recent error callbacks; OnErrorInfo caps it at five.
        /// </summary>
        private readonly Queue<string> _recentErrors = new Queue<string>();

        /// <summary>
        /// Newest first. For example, after errors A through F arrive, A has been dropped and this
        /// returns F, E, D, C, B.
        /// </summary>
        public string[] recentErrors => _recentErrors.Reverse().ToArray();

        /// <summary>
        /// Only stores the settings. They take effect at the next Connect or
        /// CompleteDisconnectAsync, when the mismatch with _previousProtocolSettings rebuilds the
        /// client.
        /// </summary>
        public void SwitchProtocol(ProtocolSettings settings)
        {
            _protocolSettings = settings;
        }

        public void OnErrorInfo(ErrorInfo errorInfo)
        {
            Log(errorInfo.ToString());
            // Adding a sixth entry drops the oldest, so the queue never holds more than five.
            _recentErrors.Enqueue(errorInfo.Info);
            if (_recentErrors.Count > 5)
            {
                _recentErrors.Dequeue();
            }
        }
    }
}
