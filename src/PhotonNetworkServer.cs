/*
 * Acts as the host-side messaging endpoint over a Photon room. It forwards membership and host
 * changes from a PhotonNetworkGame as player ids and sends messages as Photon events. The
 * constructor subscribes to the game's join, leave and host-change events, and those handlers stay
 * attached until Dispose removes them. Outgoing messages are split into parts, and each part is
 * raised as a reliable MESSAGE_FROM_SERVER event. A message for the local player skips the network
 * and goes straight to the game client's callback, and every result comes back as an already
 * completed Async.
 */
using System;
using System.Linq;
using Fennelia.Utilities;
using UnityEngine;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace Fennelia.Networking.Photon
{
    public class PhotonNetworkServer : INetworkServer, IDisposable
    {
        readonly PhotonNetworkGame _game;
        readonly bool _enableVerboseLogging;

        public PhotonNetworkServer(PhotonNetworkGame game, bool enableVerboseLogging)
        {
            _game = game;
            _enableVerboseLogging = enableVerboseLogging;

            _game.onPlayerJoined += HandlePlayerJoined;
            _game.onPlayerLeft += HandlePlayerLeft;
            _game.onHostChanged += HandleHostChanged;
        }

        void HandleHostChanged(INetworkPlayer newHost)
        {
            onHostSwitched?.Invoke(newHost.id);
        }

        void HandlePlayerJoined(INetworkPlayer player)
        {
            // The Early callback fires before the regular one for the same player, so its
            // listeners always run first; leaving follows the same order.
            onClientConnectedEarly?.Invoke(player.id);
            onClientConnected?.Invoke(player.id);
        }

        void HandlePlayerLeft(INetworkPlayer player)
        {
            onClientDisconnectedEarly?.Invoke(player.id);
            onClientDisconnected?.Invoke(player.id);
        }

        /// <summary>
        /// True only while a local player exists and is the master client; with no game or no local
        /// player it is false.
        /// </summary>
        public bool    isActive           => _game?.localPlayer != null && _game.localPlayer.isServer ;
        public int[]   connectedPlayerIds => _game.players.Select(x => x.id).ToArray();
        public int     masterClientId     => _game.masterClientId      ;
        /// <summary>
        /// Number of commands the Photon peer still holds for sending, read straight from the
        /// LoadBalancingPeer.
        /// </summary>
        public int     QueuedMessagesGoingOut => _game._photon.LoadBalancingPeer.QueuedOutgoingCommands;

        /// <summary>
        /// Constant, so this transport always asks for compressed messages.
        /// </summary>
        public bool ShouldCompressMessages => true;

        #region Messaging
        public Action<int>                   onClientConnected        { get; set; }
        public Action<int>                   onClientDisconnected     { get; set; }
        public Action<int>                   onHostSwitched           { get; set; }
        public Action<int, NetworkMessage>   onMessageReceived        { get; set; }

        public Action<int> onClientConnectedEarly { get; set; }
        public Action<int> onClientDisconnectedEarly { get; set; }

        public Async<AsyncNetworkResponse> Send(int playerId, NetworkMessage msg)
        {
            // Without a Photon client nothing can be sent or delivered, so the call fails at once
            // with NetworkError.Unknown.
            if (_game?._photon == null)
            {
                return Async<AsyncNetworkResponse>.MakePrecompleted(new AsyncNetworkResponse(false, NetworkError.Unknown));
            }

            // A message addressed to this client's own actor never touches the network. It is
            // handed synchronously to the local client callback and reported as sent.
            if (playerId == _game._photon.LocalPlayer.ActorNumber)
            {
                if (_enableVerboseLogging)
                {
                    Debug.Log($"Server: Passing message to local client: {msg.ToString()}");
                }
                _game.client.onMessageReceived?.SafeInvoke(msg);
                return Async<AsyncNetworkResponse>.MakePrecompleted(new AsyncNetworkResponse(true, NetworkError.Unknown));
            }

            var allSent = true;

            // With no current room there is no one to address, so the result is a failure and no
            // event is raised.
            if (_game?._photon?.CurrentRoom != null)
            {
                // A message may become several parts, each raised as its own event. A failed part
                // does not stop the remaining parts from being tried.
                foreach (var msgPart in PartialNetworkMessage.SplitNetworkMessage(msg, _game._photon.CurrentRoom.MasterClientId))
                {
                    // TargetActors limits delivery to the one addressed actor, and SendReliable
                    // makes Photon resend until it is acknowledged.
                    var sent = _game._photon.OpRaiseEvent(
                        eventCode       : PhotonEventCodes.MESSAGE_FROM_SERVER,
                        customEventContent : msgPart.ConvertToSendableHashtable(),
                        raiseEventOptions  : new RaiseEventOptions(){TargetActors = new []{playerId}},
                        sendOptions        : SendOptions.SendReliable);

                    // Size of the operation just issued, in kilobytes; for example, 3072 bytes
                    // gives 3kb.
                    var kbSentOverNetwork = _game._photon.LoadBalancingPeer.ByteCountLastOperation / 1024f;

                    // Part numbers are 1-based here, so the first of three parts logs as 1/3,
                    // while the verbose logs below print the raw 0-based index.
                    _game.LogActivity($"Server sent {msg.LogMessage} ({msgPart.PackageIndex+1}/{msgPart.TotalPackages}) - {kbSentOverNetwork}kb");

                    if (_enableVerboseLogging && sent)
                    {
                        Debug.Log($"Server: Succeeded to send message part to remote client ({playerId}): {msgPart.PackageIndex}/{msgPart.TotalPackages}");
                    }

                    if (!sent)
                    {
                        allSent = false;
                        Debug.Log($"Server: FAILED to send message part to remote client ({playerId}): {msgPart.PackageIndex}/{msgPart.TotalPackages}");
                    }
                }
            }
            else
            {
                allSent = false;
            }

            if (allSent && _enableVerboseLogging)
            {
                Debug.Log($"Server: Sending message to remote client ({playerId}): {msg}");
            }
            else if (!allSent)
            {
                Debug.Log($"Server: FAILED to message to remote client ({playerId}): {msg}");
            }

            // Any failed part, or a missing room, makes the whole send fail with
            // NetworkIsInactive. Full success uses NetworkError.None, unlike the local path above,
            // which reports Unknown.
            return Async<AsyncNetworkResponse>.MakePrecompleted(new AsyncNetworkResponse(allSent, allSent ? NetworkError.None : NetworkError.NetworkIsInactive));
        }

        public Async<AsyncNetworkResponse> SendAll(NetworkMessage msg)
        {
            if (_enableVerboseLogging)
            {
                Debug.Log($"Server: Passing ALL message to local client: {msg.ToString()}");
            }

            // The local client gets the message directly, before the broadcast and whether or not
            // it succeeds. Photon's default event options address the other actors in the room, so
            // this is how the sender's own client receives it.
            _game.client.onMessageReceived?.SafeInvoke(msg);
            var allSent = true;

            if (_game?._photon?.CurrentRoom != null)
            {
                foreach (var msgPart in PartialNetworkMessage.SplitNetworkMessage(msg, _game._photon.CurrentRoom.MasterClientId))
                {
                    // Same per-part loop as Send, but with default options instead of a single
                    // target actor.
                    var sent = _game._photon.OpRaiseEvent(
                        PhotonEventCodes.MESSAGE_FROM_SERVER,
                        msgPart.ConvertToSendableHashtable(),     
                        RaiseEventOptions.Default,
                        SendOptions.SendReliable);

                    if (_enableVerboseLogging && sent)
                    {
                        Debug.Log($"Server: Succeeded to send message part to all clients {msgPart.PackageIndex}/{msgPart.TotalPackages}");
                    }

                    if (!sent)
                    {
                        allSent = false;
                        Debug.Log($"Server: FAILED to send message part to all clients {msgPart.PackageIndex}/{msgPart.TotalPackages}");
                    }
                }
            }
            else
            {
                allSent = false;
            }

            if (allSent && _enableVerboseLogging)
            {
                Debug.Log($"Server: Sending message to all clients {msg}");
            }
            else if (!allSent)
            {
                Debug.Log($"Server: FAILED to message to all clients {msg}");
            }

            // The result can report failure even though the local client has already received the
            // message.
            return Async<AsyncNetworkResponse>.MakePrecompleted(new AsyncNetworkResponse(allSent, allSent ? NetworkError.None : NetworkError.NetworkIsInactive));
        }

        /// <summary>
        /// Clears only the message callback among the public callbacks, then detaches the three
        /// handlers added in the constructor.
        /// </summary>
        public void Dispose()
        {
            onMessageReceived = null;

            _game.onPlayerJoined -= HandlePlayerJoined;
            _game.onPlayerLeft -= HandlePlayerLeft;
            _game.onHostChanged -= HandleHostChanged;
        }
        #endregion
    }
}
