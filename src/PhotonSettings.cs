/*
 * Serializable settings for the Photon connection: app id and version, update interval, logging,
 * transport protocol and disconnect timeout.
 */
using System;
using ExitGames.Client.Photon;
using UnityEngine.Serialization;

namespace Fennelia.Networking.Photon
{
    [Serializable]
    public struct PhotonSettings
    {
        public string     AppId          ;
        public string     AppVersion     ;
        /// <summary>
        /// Loads values saved under the old field name into this field.
        /// </summary>
        [FormerlySerializedAs("UpdateFrequency")]
        public float      TimeBetweenUpdates ;
        public bool       EnableVerboseLogging;
        public ConnectionProtocol  Protocol;
        public float      MaxDisconnectTimeBeforeTimeoutSeconds;
    }
}
