using Photon.Realtime;

namespace Fennelia.Networking.Photon
{
    // A friend found by FindFriends.
    public class PhotonNetworkFriend : IFriend
    {
        private readonly FriendInfo _info;

        public PhotonNetworkFriend(FriendInfo info)
        {
            _info = info;
        }

        public string UserId => _info.UserId;

        public bool IsOnline => _info.IsOnline;

        // Internal ID of the game the friend is in, empty when in none.
        public string GameId => _info.Room;
    }
}
