/*
 * Sends client messages to the room's master client. When the local server is active, the message
 * goes straight to that server. Otherwise it is split into parts, and each part is raised as a
 * reliable Photon event targeted at the master client. Host changes from the owning
 * PhotonNetworkGame are relayed through OnHostSwitched, and the local player id and master status
 * are read from that game. Codes above the client-to-server code are reserved for simple raw
 * events. Dispose unhooks the host-change handler and clears the callbacks.
 */
using System;
using Fennelia.Networking;
using Fennelia.Utilities;
using Photon.Realtime;
using ExitGames.Client.Photon;
using Random = System.Random;

namespace Fennelia.Networking.Photon
{
    public class PhotonNetworkClient : INetworkClient, IDisposable
	{
		private readonly PhotonNetworkGame _game;
		private readonly bool _enableVerboseLogging;
		
		/// <summary>
		/// The constructor subscribes to the game's onHostChanged, so Dispose must run to remove
		/// that subscription; until then the game keeps this client reachable through the handler.
		/// </summary>
		[Zenject.Inject]
		public PhotonNetworkClient(PhotonNetworkGame game, bool enableVerboseLogging)
		{
			_game = game;
			_enableVerboseLogging = enableVerboseLogging;

			_game.onHostChanged += HandleHostSwitched;
		}
        
        
        private void HandleHostSwitched(INetworkPlayer newHost) => OnHostSwitched.SafeInvoke(newHost);

        /// <summary>
        /// This is -1 whenever the game has no local player: not connected, no Photon client, or
        /// the local actor not yet in the game's player map.
        /// </summary>
        public int localPlayerId => _game.localPlayer?.id ?? -1;
        public bool isMasterClient => _game.localPlayer?.isServer ?? false ;
        
        public Action<INetworkPlayer> OnHostSwitched { get; set; }
        public Action<NetworkMessage> onMessageReceived { get; set; }
        public Action<byte, object> onSimpleMessageReceived { get; set; }

        public bool ShouldCompressMessages => true;
        
        /// <summary>
        /// Every path returns an already completed response, so a success here only means the send
        /// calls were accepted, not that anything was received.
        /// </summary>
        public Async<AsyncNetworkResponse> Send(NetworkMessage msg)
        {
	        // When this machine hosts the server, Photon is skipped entirely. The message is
	        // delivered synchronously to the server handler, with the local actor number as
	        // sender, the same way OnEvent delivers messages from remote clients.
	        if (_game.server.isActive)
	        {
		        if (_enableVerboseLogging)
		        {
			        UnityEngine.Debug.Log($"Client: Sending message to local server: {msg.ToString()}");
		        }
		        _game.server.onMessageReceived?.Invoke(_game._photon.LocalPlayer.ActorNumber, msg);
		        return Async<AsyncNetworkResponse>.MakePrecompleted(new AsyncNetworkResponse(true, NetworkError.Nothing));
	        }
	        
	        if (_game._photon != null)
	        {
	        
		        // The actor number passed here becomes each part's ClientId. OnEvent on the master
		        // drops parts whose ClientId differs from the Photon sender, and it reassembles
		        // them by (Id, ClientId).
		        var parts = PartialNetworkMessage.SplitNetworkMessage(msg, _game._photon.LocalPlayer.ActorNumber);
		        var success = true;
		        foreach (var msgPart in parts)
		        {
			        var sent = _game._photon.OpRaiseEvent(
				        PhotonNetworkManager.CLIENT_TO_SERVER_MESSAGE_INDEX,
				        msgPart.ConvertToSendableHashtable(),
				        new RaiseEventOptions() {TargetActors = new []{ _game._photon.CurrentRoom.MasterClientId }},
				        SendOptions.SendReliable
			        );
			        
			        // ByteCountLastOperation covers only the latest operation, so it is read right
			        // after each OpRaiseEvent to measure that one part; for example, 2048 bytes
			        // adds 2.0 to TotalSentKiloBytes.
			        var kb = _game._photon.LoadBalancingPeer.ByteCountLastOperation / 1024f;
					TotalSentKiloBytes += kb;
					_game.LogActivity($"Client sent {msg.LogMessage} ({msgPart.PackageIndex + 1}/{msgPart.TotalPackages}) - {kb}kb");
					if (_enableVerboseLogging && sent) {UnityEngine.Debug.Log($"Server: Succeeded to send message part to master client: {msgPart.PackageIndex}/{msgPart.TotalPackages}");}
			        // A failed part does not stop the loop; the remaining parts are still raised,
			        // and the overall response becomes FailedToSend.
			        if (!sent)
			        {
				        success = false;
				        UnityEngine.Debug.Log($"Server: FAILED to send message part to master client: {msgPart.PackageIndex}/{msgPart.TotalPackages}");
			        }
		        }
		        
		        if (success && _enableVerboseLogging)
		        {
			        UnityEngine.Debug.Log($"Server: Sending message to master client: {msg}");
		        }
		        else if (!success)
		        {
			        UnityEngine.Debug.Log($"Server: FAILED to message to master client: {msg}");
		        }

		        return Async<AsyncNetworkResponse>.MakePrecompleted(new AsyncNetworkResponse(success, success ? default(NetworkError) : NetworkError.FailedToSend));
	        }

	        return Async<AsyncNetworkResponse>.MakePrecompleted(new AsyncNetworkResponse(false, NetworkError.FailedToSend));
        }

        /// <summary>
        /// Codes at or below the client-to-server code carry the partial-message protocol. OnEvent
        /// forwards only codes above it to onSimpleMessageReceived.
        /// </summary>
        public void SendSimple(byte identifier, object data, int[] targets, bool reliable = false)
        {
	        if (identifier <= PhotonNetworkManager.CLIENT_TO_SERVER_MESSAGE_INDEX)
	        {
		        throw new Exception($"identifier must be higher than {PhotonNetworkManager.CLIENT_TO_SERVER_MESSAGE_INDEX}");
	        }
	        
	        _game._photon.OpRaiseEvent(identifier, data, new RaiseEventOptions() {TargetActors = targets}, reliable ? SendOptions.SendReliable : SendOptions.SendUnreliable);
        }

        public int RoundTripTime => _game._photon.LoadBalancingPeer.RoundTripTime;
        public float TotalSentKiloBytes { get; private set; } 
        
        public void Dispose()
        {
            onMessageReceived = null;
            OnHostSwitched = null;
            _game.onHostChanged -= HandleHostSwitched;
        }
	}
}
