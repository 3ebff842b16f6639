/*
 * Wraps a Photon room as the game session. It mirrors the room's custom properties into a
 * dictionary, keeps a map from actor number to player, and owns the local client and server that
 * send through the same LoadBalancingClient. Photon callbacks are moved onto the main thread by
 * the task processor before they touch this state or raise the game's events. Incoming events with
 * the two message codes are collected as parts keyed by (message id, client id), and each is
 * passed on as a whole message once all its parts are present. Leave allows one pending request at
 * a time, which OnLeftRoom completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennelia.Networking;
using Fennelia.Utilities;
using Photon.Realtime;
using Zenject;
using ExitGames.Client.Photon;
using Random = UnityEngine.Random;
using Debug = UnityEngine.Debug;
using Task = System.Threading.Tasks.Task;
using System.Threading.Tasks;



namespace Fennelia.Networking.Photon
{
    public class PhotonNetworkGame : INetworkGame, INetworkProperties, IDisposable,
		IInRoomCallbacks, IMatchmakingCallbacks, IOnEventCallback
	{
		private readonly IAsyncTaskProcessor _taskProcessor;
		
		private readonly Room _room;
		private readonly PhotonNetworkClient _localClient;
		private readonly PhotonNetworkServer _localServer;
		private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
		private readonly Dictionary<int, PhotonNetworkPlayer> _idToPlayer = new Dictionary<int, PhotonNetworkPlayer>();
		/// <summary>
		/// Non-null only while a leave is pending; the Wait callback registered in Leave resets it
		/// once the request completes.
		/// </summary>
		private Async<AsyncNetworkResponse> _leaveAsync;
		
		/// <summary>
		/// Parts from the master client waiting for their siblings, keyed by (message id, client
		/// id).
		/// </summary>
		private Dictionary<(long, int), List<PartialNetworkMessage>> _partialServerMessagesReceived = new Dictionary<(long, int), List<PartialNetworkMessage>>();
		/// <summary>
		/// Parts sent to the server by clients; OnPlayerLeftRoom drops any entries belonging to an
		/// actor who leaves.
		/// </summary>
		private Dictionary<(long, int), List<PartialNetworkMessage>> _partialClientMessagesReceived = new Dictionary<(long, int), List<PartialNetworkMessage>>();
		
		internal readonly LoadBalancingClient _photon;
		private readonly bool _enableVerboseLogging;
		private readonly NetworkRegion _region;

		/// <summary>
		/// Without a Photon client, no local client or server is created and no callbacks are
		/// registered, but the player map and properties are still filled from the room as it
		/// stands.
		/// </summary>
		public PhotonNetworkGame(
			IAsyncTaskProcessor taskProcessor, Room room, 
			LoadBalancingClient photon = null, bool enableVerboseLogging = false, 
			NetworkRegion region = NetworkRegion.None
		)
		{
			_taskProcessor = taskProcessor;
			_room = room;
			_photon = photon;
			_enableVerboseLogging = enableVerboseLogging;
			_region = region;

			if (photon != null)
			{
				_localClient = new PhotonNetworkClient(this, enableVerboseLogging);
				_localServer = new PhotonNetworkServer(this, enableVerboseLogging);
				photon.AddCallbackTarget(this);
			}
			
			PhotonNetworkManager.HashtableToDictionary(room.CustomProperties, _properties);
			foreach (var kvp in _room.Players)
			{
				_idToPlayer.Add(kvp.Key, new PhotonNetworkPlayer(kvp.Value, enableVerboseLogging));
			}
		}
		
		public Action<string, string> onDisconnected {get; set;}
		public Action onUpdated {get; set;}
		public Action<string[]> onPropertiesUpdated {get; set;}
		public Action<INetworkPlayer> onPlayerJoined { get; set; } 
		public Action<INetworkPlayer> onPlayerLeft { get; set; }
		public Action<INetworkPlayer> onHostChanged { get; set; }
		
		public string gameId => _room.Name;
		public NetworkRegion region => _region;
		
		private Queue<string> _activityLog = new Queue<string>();
		/// <summary>
		/// Keeps only the newest 64 entries; the 65th enqueue drops the oldest one.
		/// </summary>
		public void LogActivity(string activity)
		{
			_activityLog.Enqueue(activity);
			if (_activityLog.Count > 64)
			{
				_activityLog.Dequeue();
			}
		}

		/// <summary>
		/// Returns the entries newest first.
		/// </summary>
		public string[] GetActivityLog()
		{
			return _activityLog.Reverse().ToArray();
		}

		public string gameName
		{
			// If the stored value is not a string, the as-cast yields null rather than the
			// fallback name.
			get => properties.ContainsKey("gn") ? properties["gn"] as string : $"Unknown Game Name ({gameId})";
			set => SetProperty("gn", value);
		}

		public string platformName
		{
			get => properties.ContainsKey("pn") ? properties["pn"] as string : string.Empty;
			set => SetProperty("pn", value);
		}
		
		public string ApplicationVersion => properties.ContainsKey("av") ? properties["av"] as string : "unknown_version";

		public bool isInviteOnly 
		{
			// These getters cast directly, so a stored value of another type throws an
			// InvalidCastException.
			get => properties.ContainsKey("ivo") && (bool) properties["ivo"];
			set => SetProperty("ivo", value);
		}
		public byte gameType => properties.ContainsKey("gt") ? (byte) properties["gt"] : (byte)0;
		
		public byte crossplayRealm
		{
			get => properties.ContainsKey("cr") ? (byte) properties["cr"] : (byte)0;
			set => SetProperty("cr", value);
		}
		
		public string psSessionID
		{
			get => properties.ContainsKey("ps") ? (string) properties["ps"] : null;
			set => SetProperty("ps", value);
		}
		public INetworkClient client => _localClient;
		public INetworkServer server => _localServer;

		public int playerCount => _room.PlayerCount;

		public INetworkPlayer localPlayer {
			get {
				if (!isConnected)
					return null;
				if (_photon == null || _idToPlayer == null || _photon.LocalPlayer == null)
					return null;
				if (!_idToPlayer.ContainsKey(_photon.LocalPlayer.ActorNumber))
					return null;
				return _idToPlayer[_photon.LocalPlayer.ActorNumber];
			}
		}
		
		public INetworkPlayer[] players => _idToPlayer.Values.Cast<INetworkPlayer>().ToArray();
		
		public int masterClientId => _room.MasterClientId;

		//https://doc.photonengine.com/en-us/pun/current/manual/lifecycle-and-scopes#connection_lifecycle_scope
		public bool isConnected => _room != null && !_room.IsOffline;

		public bool isVisible
		{
			get => _room.IsVisible;
			set => _room.IsVisible = value;
		}

		public bool isOpen
		{
			get => _room.IsOpen;
			set => _room.IsOpen = value;
		}

		public int maxPlayers
		{
			get => _room.MaxPlayers;
			// The byte cast keeps only the low 8 bits, so 300 becomes 44.
			set => _room.MaxPlayers = (byte) value;
		}

		public int averageEloRating => 0;

		public Dictionary<string, object> properties
		{
			// Passes the room's current custom properties to HashtableToDictionary with the cached
			// dictionary, so every caller gets that same instance back.
			get
			{
				PhotonNetworkManager.HashtableToDictionary(_room.CustomProperties, _properties);
				return _properties;
			}
		}
		
		/// <summary>
		/// Only the changed key is uploaded. While connected, the result is always success, because
		/// SetCustomProperties' outcome is not checked.
		/// </summary>
		public Async<AsyncNetworkResponse> SetProperty(string key, object value)
		{
			if (!isConnected)
			{
				return _notConnectedAsync;
			}
			
			if(_properties.ContainsKey(key))
				_properties[key] = value;
			else
				_properties.Add(key, value);
			return TryUploadProperties(new Hashtable(){[key] = value});
		}

		public Async<AsyncNetworkResponse> RemoveProperty(string key)
		{
			if (!isConnected)
			{
				return _notConnectedAsync;
			}

			if (!_properties.ContainsKey(key))
			{
				return Async<AsyncNetworkResponse>.MakePrecompleted(new AsyncNetworkResponse(false, NetworkError.ChangingPropertyFailed));
			}
			_properties.Remove(key);
			// The key is sent with a null value, which Photon treats as removing that custom
			// property.
			return TryUploadProperties(new Hashtable() { [key] = null });
		}

		/// <summary>
		/// A second call while a leave is pending fails at once. If OpLeaveRoom is accepted, the
		/// result is completed later by OnLeftRoom.
		/// </summary>
		public Async<AsyncNetworkResponse> Leave()
		{
			if (!isConnected || _photon == null)
			{
				return _notConnectedAsync;
			}
			
			if (_leaveAsync != null)
			{
				return Async<AsyncNetworkResponse>.MakePrecompleted(new AsyncNetworkResponse(false, NetworkError.FailedToLeaveGame));
			}
			_leaveAsync = new Async<AsyncNetworkResponse>();
			// The reset handler is registered before anything can complete the request, so the
			// field is cleared whether the leave fails here or finishes in OnLeftRoom.
			_leaveAsync.Wait(x =>
			{
				_leaveAsync = null;
			});

			if (!_photon.OpLeaveRoom(true, false))
			{
				_leaveAsync.Complete(new AsyncNetworkResponse(false, NetworkError.LeaveRoomFailed));
			}
			return _leaveAsync;
		}

		#region PhotonCallbacks
		public void OnPlayerEnteredRoom(Player player)
		{
			_taskProcessor.WaitForMainThread().Wait(() =>
			{
				if (!isConnected)
				{
					return;
				}
				
				Debug.Log($"OnPlayerEnteredRoom ({player.ActorNumber}) {player.NickName}");
				var newPlayer = new PhotonNetworkPlayer(player, _enableVerboseLogging);
				_idToPlayer.Add(player.ActorNumber, newPlayer);
				onPlayerJoined?.Invoke(newPlayer);
			});
		}

		public void OnPlayerLeftRoom(Player player)
		{
			_taskProcessor.WaitForMainThread().Wait(() => {
				if (!isConnected)
				{
					return;
				}
				
				if (!_idToPlayer.ContainsKey(player.ActorNumber))
				{
					Debug.LogError($"Got event OnPlayerLeftRoom ({player.ActorNumber}) {player.NickName}. But no user was found!");
					return;
				}
				Debug.Log($"OnPlayerLeftRoom ({player.ActorNumber}) {player.NickName}");
				var leavingPlayer = _idToPlayer[player.ActorNumber];
				// onPlayerLeft fires before the removal, so handlers can still find the leaving
				// player in players.
				onPlayerLeft?.Invoke(leavingPlayer);
				_idToPlayer.Remove(player.ActorNumber);
				// Incomplete messages from the departed actor can never finish, so they are
				// dropped. ToList copies the keys so the dictionary is not modified while being
				// enumerated.
				foreach (var key in _partialClientMessagesReceived.Keys.Where(k => k.Item2 == player.ActorNumber).ToList())
				{
					_partialClientMessagesReceived.Remove(key);
				}
			});
		}

		public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
		{
			_taskProcessor.WaitForMainThread().Wait(() =>
			{
				if (!isConnected)
				{
					return;
				}
				
				onUpdated?.Invoke();
				onPropertiesUpdated?.Invoke(PhotonNetworkManager.HashtableToKeyArray(propertiesThatChanged));
			});
		}

		public void OnPlayerPropertiesUpdate(Player player, Hashtable propertiesThatChanged)
		{
			_taskProcessor.WaitForMainThread().Wait(() =>
			{
				if (!isConnected)
				{
					return;
				}
				var networkPlayer = _idToPlayer[player.ActorNumber];
				networkPlayer.onUpdated?.Invoke();
				networkPlayer.onPropertiesUpdated?.SafeInvoke(PhotonNetworkManager.HashtableToKeyArray(propertiesThatChanged));
			});
		}

		public void OnMasterClientSwitched(Player player)
		{
			_taskProcessor.WaitForMainThread().Wait(() =>
			{
				if (!isConnected)
				{
					return;
				}
				
				Debug.Log($"OnMasterClientSwitched ({player.ActorNumber}) {player.NickName}");
				var networkPlayer = _idToPlayer[player.ActorNumber];
				onHostChanged?.Invoke(networkPlayer);
			}); 
		}
		#endregion
		

		#region Useless
		public void OnFriendListUpdate(List<FriendInfo> friendList) {}
		public void OnCreatedRoom() {}
		public void OnCreateRoomFailed(short returnCode, string message){}
		public void OnJoinedRoom() {}
		public void OnJoinRoomFailed(short returnCode, string message) {}
		public void OnJoinRandomFailed(short returnCode, string message) {}
		/// <summary>
		/// Although grouped with the empty handlers, this completes any pending leave and reports
		/// the disconnect cause and debug message.
		/// </summary>
		public void OnLeftRoom()
		{
			_taskProcessor.WaitForMainThread().Wait(() =>
			{
				_leaveAsync?.Complete(new AsyncNetworkResponse(true, NetworkError.Nothing));
				onDisconnected?.Invoke(_photon.DisconnectedCause.ToString(), _photon.DisconnectDebugMessage);
			}); 
		}
		#endregion


		#region Callbacks & Events
		public void OnEvent(EventData evt)
		{
			// Connection is checked here on Photon's thread, before the work is queued to the main
			// thread.
			if (!isConnected)
			{
				return;
			}
			
			_taskProcessor.WaitForMainThread().Wait(() =>
			{
				switch (evt.Code)
				{
					case PhotonNetworkManager.SERVER_TO_CLIENT_MESSAGE_INDEX:
						// Server messages are accepted only from the current master client; events
						// from anyone else are ignored.
						if (evt.Sender != _room.MasterClientId)
							break;
						PartialNetworkMessage sPartialMessage = PartialNetworkMessage.ConvertFromSendableHashtable((Hashtable) evt.CustomData);
                    	if (!AddPartialMessage(_partialServerMessagesReceived, sPartialMessage))
                    		break;
                    	// AddPartialMessage rejects duplicate and out-of-range indexes, so a count
                    	// equal to TotalPackages means every index is present. For example, with 3
                    	// packages arriving as 0, 2, 1, the third arrival completes the message
                    	// and its entry is removed.
                    	if (_partialServerMessagesReceived[(sPartialMessage.Id, sPartialMessage.ClientId)].Count == sPartialMessage.TotalPackages)
                    	{
                    		if (_enableVerboseLogging)
                    		{
                    			Debug.Log($"Received message from server: {sPartialMessage.ToString()}");
                    		}
                    		_localClient?.onMessageReceived?.Invoke(NetworkMessage.FromPartials(_partialServerMessagesReceived[(sPartialMessage.Id, sPartialMessage.ClientId)]));
                            _partialServerMessagesReceived.Remove((sPartialMessage.Id, sPartialMessage.ClientId));  // to simplify memory, we remove after done
                    	}
	                    break;
					case PhotonNetworkManager.CLIENT_TO_SERVER_MESSAGE_INDEX:
						PartialNetworkMessage cPartialMessage = PartialNetworkMessage.ConvertFromSendableHashtable((Hashtable) evt.CustomData);
						// A part's ClientId must match the Photon sender, so one client cannot add
						// parts under another client's key.
						if (cPartialMessage.ClientId != evt.Sender)
							break;
						if (!AddPartialMessage(_partialClientMessagesReceived, cPartialMessage))
							break;
						if (_partialClientMessagesReceived[(cPartialMessage.Id, cPartialMessage.ClientId)].Count == cPartialMessage.TotalPackages)
						{
							if (_enableVerboseLogging)
							{
								Debug.Log($"Received message from client({evt.Sender}): {cPartialMessage.ToString()}");
							}
							_localServer?.onMessageReceived?.Invoke(evt.Sender, NetworkMessage.FromPartials(_partialClientMessagesReceived[(cPartialMessage.Id, cPartialMessage.ClientId)]));
							_partialClientMessagesReceived.Remove((cPartialMessage.Id, cPartialMessage.ClientId));  // to simplify memory, we remove after done
						}
	                    break;
				}

				// Checked after the switch; any code above the client-to-server code is forwarded
				// raw, matching the lower bound that SendSimple enforces.
				if (evt.Code > PhotonNetworkManager.CLIENT_TO_SERVER_MESSAGE_INDEX)
				{
					_localClient?.onSimpleMessageReceived?.Invoke(evt.Code, evt.CustomData);
				}
			});
		}
		#endregion

		#region Internal
		
		/// <summary>
		/// One shared, already completed response is returned by every not-connected path.
		/// </summary>
		private static readonly Async<AsyncNetworkResponse> _notConnectedAsync = Async<AsyncNetworkResponse>.MakePrecompleted(
			new AsyncNetworkResponse(false, NetworkError.NoGameJoined));

		/// <summary>
		/// Returns false to reject a part if its index is outside 0 to TotalPackages-1, if its
		/// TotalPackages differs from the first stored part, or if its index is already stored. The
		/// first accepted part creates the list.
		/// </summary>
		private static bool AddPartialMessage(Dictionary<(long, int), List<PartialNetworkMessage>> received, PartialNetworkMessage part)
		{
			if (part.PackageIndex < 0 || part.PackageIndex >= part.TotalPackages)
				return false;
			(long, int) key = (part.Id, part.ClientId);
			if (!received.TryGetValue(key, out var parts))
			{
				received.Add(key, new List<PartialNetworkMessage>() { part });
				return true;
			}
			if (parts[0].TotalPackages != part.TotalPackages || parts.Any(p => p.PackageIndex == part.PackageIndex))
				return false;
			parts.Add(part);
			return true;
		}

		private Async<AsyncNetworkResponse> TryUploadProperties(Hashtable hashtable)
		{		
			// Callers already check the connection, so this check is reached only by a direct
			// call. The upload itself is not awaited, so success is returned immediately.
			if (!isConnected) {
				return Async<AsyncNetworkResponse>.MakePrecompleted(
					new AsyncNetworkResponse(false, NetworkError.CallerNotInRoom));
			}
			
			_room.SetCustomProperties(hashtable);
			
			return Async<AsyncNetworkResponse>.MakePrecompleted(
				new AsyncNetworkResponse(true, NetworkError.Nothing));
		}

		/// <summary>
		/// The server and client are disposed first, which unhooks the client from onHostChanged.
		/// After that, Photon stops calling back into this object.
		/// </summary>
		public void Dispose()
		{
			_localServer?.Dispose();
			_localClient?.Dispose();
			_photon?.RemoveCallbackTarget(this);
			_properties?.Clear();
			_idToPlayer?.Clear();
			_partialServerMessagesReceived?.Clear();
			_partialClientMessagesReceived?.Clear();
			_activityLog?.Clear();
			_leaveAsync = null;
		}
		#endregion
	}
}
