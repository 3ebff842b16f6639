/*
 * NetworkMessage holds a message's bytes. PartialNetworkMessage cuts them into parts of at most
 * MaxPartSize bytes that share one Id, and turns each part into a Photon Hashtable keyed by the
 * bytes 0 to 4 and back again. FromPartials joins the gathered parts into one message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ExitGames.Client.Photon;

namespace Fennelia.Networking
{
    // A message that a game sends: its bytes.
    public class NetworkMessage
    {
        public NetworkMessage(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }

        public string LogMessage => $"NetworkMessage ({Data.Length} bytes)";

        public override string ToString() => LogMessage;

        /// <summary>
        /// Parts are joined in PackageIndex order with no check of Id or TotalPackages, so callers
        /// must pass exactly one message's complete set of parts.
        /// </summary>
        public static NetworkMessage FromPartials(IEnumerable<PartialNetworkMessage> parts) =>
            new NetworkMessage(parts.OrderBy(p => p.PackageIndex).SelectMany(p => p.Data).ToArray());
    }

    // One part of a message, as it is raised in one Photon event.
    public class PartialNetworkMessage
    {
        public const int MaxPartSize = 1000;
        private static long _lastId;

        public long Id;
        public int ClientId;
        public int PackageIndex;
        public int TotalPackages;
        public byte[] Data;

        public static List<PartialNetworkMessage> SplitNetworkMessage(NetworkMessage msg, int clientId)
        {
            // Interlocked keeps ids unique within the process even when several threads split
            // messages at once; the first id is 1.
            var id = Interlocked.Increment(ref _lastId);
            // Ceiling division: 2500 bytes gives (2500 + 999) / 1000 = 3 parts of 1000, 1000 and
            // 500 bytes; an empty message still gives one empty part.
            var total = Math.Max(1, (msg.Data.Length + MaxPartSize - 1) / MaxPartSize);
            return Enumerable.Range(0, total).Select(i => new PartialNetworkMessage
            {
                Id = id,
                ClientId = clientId,
                PackageIndex = i,
                TotalPackages = total,
                Data = msg.Data.Skip(i * MaxPartSize).Take(MaxPartSize).ToArray()
            }).ToList();
        }

        public Hashtable ConvertToSendableHashtable() => new Hashtable
        {
            [(byte)0] = Id, [(byte)1] = ClientId, [(byte)2] = PackageIndex, [(byte)3] = TotalPackages, [(byte)4] = Data
        };

        /// <summary>
        /// The casts expect the types that ConvertToSendableHashtable wrote, long for Id and int
        /// for the counters; any other type throws InvalidCastException.
        /// </summary>
        public static PartialNetworkMessage ConvertFromSendableHashtable(Hashtable hashtable) => new PartialNetworkMessage
        {
            Id = (long)hashtable[(byte)0],
            ClientId = (int)hashtable[(byte)1],
            PackageIndex = (int)hashtable[(byte)2],
            TotalPackages = (int)hashtable[(byte)3],
            Data = (byte[])hashtable[(byte)4]
        };

        public override string ToString() => $"Part {PackageIndex + 1}/{TotalPackages} of message {Id} from {ClientId}";
    }
}
