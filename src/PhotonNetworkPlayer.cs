/*
 * Wraps a Photon room player as an INetworkPlayer and keeps a local dictionary mirror of its
 * custom properties. The mirror is filled from the player's CustomProperties on construction and
 * again each time properties is read. SetProperty and RemoveProperty edit the mirror first, then
 * push the whole mirror back through SetCustomProperties. They report the outcome as an already
 * completed Async, without waiting for the room to confirm.
 */
using System;
using System.Collections.Generic;
using Fennelia.Utilities;
using Photon.Realtime;
using UnityEngine;

namespace Fennelia.Networking.Photon
{
    public class PhotonNetworkPlayer : INetworkPlayer, INetworkProperties, IDisposable
    {
        readonly Player _player;
        readonly bool _enableVerboseLogging;
        /// <summary>
        /// The properties getter returns this same instance, so callers share it with the upload
        /// path.
        /// </summary>
        readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
        
        public PhotonNetworkPlayer(Player player, bool enableVerboseLogging)
        {
            _player = player;
            _enableVerboseLogging = enableVerboseLogging;       
            PhotonNetworkManager.HashtableToDictionary(_player.CustomProperties, _properties);     
        }
        
        public Action onUpdated { get; set; }
        /// <summary>
        /// The identity getters tolerate a null player, returning -1, null or false instead.
        /// </summary>
        public int id => _player?.ActorNumber ?? -1;
        public string userID => _player?.UserId;
        public string name => _player?.NickName;
        public bool isLocal => _player?.IsLocal ?? false;
        public bool isServer => _player?.IsMasterClient ?? false;
        /// <summary>
        /// A null player gives null == false, which is false, so a missing player counts as
        /// inactive.
        /// </summary>
        public bool isActive => _player?.IsInactive == false;
        public Action<string[]> onPropertiesUpdated { get; set; }
        public Dictionary<string, object> properties
        {
            get
            {
                PhotonNetworkManager.HashtableToDictionary(_player.CustomProperties, _properties);
                return _properties;
            }
        }

        public Async<AsyncNetworkResponse> SetProperty(string key, object value)
        {
            if (_enableVerboseLogging)
            {
                Debug.Log($"Set Player Property: {id} {name} + {key} = {value}");
            }

            if (_properties.ContainsKey(key))
            {
                _properties[key] = value;
            }
            else
            {
                _properties.Add(key, value);
            }

            // Uploads every mirrored entry, not only the key just set.
            return TryUploadProperties();
        }

        public Async<AsyncNetworkResponse> RemoveProperty(string key)
        {
            if (_enableVerboseLogging)
            {
                Debug.Log($"Remove Player Property: {id} {name} - {key}");
            }

            // Only keys already in the mirror can be removed; an unknown key fails at once with
            // NetworkService and nothing is sent.
            if (!_properties.ContainsKey(key))
            {
                return Async<AsyncNetworkResponse>.MakePrecompleted(new AsyncNetworkResponse(false, NetworkError.NetworkService));
            }

            // The key stays in the mirror with a null value, and that null is what gets uploaded
            // for it.
            _properties[key] = null;
            return TryUploadProperties();
        }

        Async<AsyncNetworkResponse> TryUploadProperties()
        {
            var hashtable = new ExitGames.Client.Photon.Hashtable();
            foreach (var kvp in _properties)
            {
                hashtable.Add(kvp.Key, kvp.Value);
            }

            // Success only means the request left this client, not that the room applied it. A
            // sent request is reported with NetworkError.Unknown and an unsent one with
            // CallerNotInRoom.
            bool sent = _player.SetCustomProperties(hashtable);
            return Async<AsyncNetworkResponse>.MakePrecompleted(new AsyncNetworkResponse(sent, sent ? NetworkError.Unknown : NetworkError.CallerNotInRoom));
        }

        /// <summary>
        /// Drops both callbacks and empties the mirror; the wrapped Photon player is left
        /// untouched.
        /// </summary>
        public void Dispose()
        {
            onUpdated = null;
            onPropertiesUpdated = null;
            _properties?.Clear();
        }
    }
}
