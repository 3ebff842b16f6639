/*
 * Photon event codes that mark message direction between server and clients.
 */
namespace Fennelia.Networking.Photon
{
    public static class PhotonEventCodes
    {
        public const byte MESSAGE_FROM_SERVER = 32;
        public const byte MESSAGE_FROM_CLIENT = 33;
    }
}
