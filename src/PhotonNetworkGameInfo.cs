using System.Collections.Generic;
using Photon.Realtime;

namespace Fennelia.Networking.Photon
{
    // Represents a visible game.
    public class PhotonNetworkGameInfo : INetworkGameInfo
    {
        private readonly RoomInfo _info;
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public PhotonNetworkGameInfo(RoomInfo info)
        {
            _info = info;
            PhotonNetworkManager.HashtableToDictionary(info.CustomProperties, _properties);
        }

        // Internal ID of this room.
        public string GameId => _info.Name;

        // Name of the game [visible to other users].
        public string GameName => _properties.ContainsKey("gn") ? _properties["gn"] as string : $"Unknown Game Name ({GameId})";

        // Name of the platform that spawned this game.
        public string PlatformName => _properties.ContainsKey("pn") ? _properties["pn"] as string : string.Empty;

        // Version identifier of the platform that spawned this game.
        public string ApplicationVersion => _properties.ContainsKey("av") ? _properties["av"] as string : "unknown_version";

        // Game type.
        public byte GameType => _properties.ContainsKey("gt") ? (byte)_properties["gt"] : (byte)0;

        // Crossplay realm.
        public byte CrossplayRealm => _properties.ContainsKey("cr") ? (byte)_properties["cr"] : (byte)0;

        // Whether the game is invite only.
        public bool IsInviteOnly =>  _properties.ContainsKey("ivo") && (bool) _properties["ivo"];

        // Current player count in the game.
        public int PlayerCount => _info.PlayerCount;

        // Should this room be visible to other users?
        public bool IsVisible => _info.IsVisible;

        // Has this room been flagged as open?
        public bool IsOpen => _info.IsOpen;
        
        // Maximum number of players allowed in the room.
        public int MaxPlayers => _info.MaxPlayers;
    }
}
