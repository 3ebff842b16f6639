/*
 * Tests messaging across a networked game. Each test starts from a Loop that holds a host game
 * (player 1) and a guest game (player 2) that joined it. A test sets callbacks on the game, client
 * or server, sends through the public API, pumps the loop until the expected callback fires, then
 * checks ids, payloads and order. Some payloads need the loop to be pumped before they arrive.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Fennelia.Networking;
using Fennelia.Networking.Photon;
using Xunit;

namespace Tests
{
    public class MessagingTests
    {
        /// <summary>
        /// xUnit builds a new instance for each fact, so every test gets its own Loop and games.
        /// </summary>
        private readonly Loop _loop = new Loop();
        private readonly INetworkGame _hostGame, _guestGame;

        public MessagingTests()
        {
            // The host is created first, so it becomes player 1 and the guest becomes player 2, as
            // the asserts expect.
            _hostGame = _loop.Create(_loop.Connected());
            _guestGame = _loop.Join(_loop.Connected(), _hostGame);
        }

        [Fact]
        public void ClientSendReachesTheServer()
        {
            var received = new List<(int, string)>();
            // Payloads are stored as Base64 strings so that tuple equality compares the bytes
            // rather than the array references.
            _hostGame.server.onMessageReceived = (id, msg) => received.Add((id, Convert.ToBase64String(msg.Data)));
            _hostGame.client.Send(Loop.Message(10));
            // No pumping happens before this assert: the host client's message reaches its own
            // server during Send, tagged with sender id 1.
            Assert.Equal((1, Convert.ToBase64String(Loop.Message(10).Data)), Assert.Single(received));

            // The 2500-byte send is awaited until it reports success, then the loop runs until the
            // server has counted the message.
            Assert.True(_loop.Await(_guestGame.client.Send(Loop.Message(2500))).success);
            _loop.RunUntil(() => received.Count == 2);
            Assert.Equal((2, Convert.ToBase64String(Loop.Message(2500).Data)), received[1]);
        }

        [Fact]
        public void SendSimpleReachesTheTargets()
        {
            (byte, object) received = default;
            _hostGame.client.onSimpleMessageReceived = (id, data) => received = (id, data);
            // The target array holds only player 1, the host.
            _guestGame.client.SendSimple(40, "ping", new[] { 1 });
            // A tuple's default is (0, null), so any delivered message ends the wait.
            _loop.RunUntil(() => received != default);
            Assert.Equal(((byte)40, (object)"ping"), received);
            // The event code used for client messages cannot be used for simple messages.
            Assert.ThrowsAny<Exception>(() => _guestGame.client.SendSimple(PhotonEventCodes.MESSAGE_FROM_CLIENT, "x", new[] { 1 }));
        }

        [Fact]
        public void TheClientsAndTheServerFollowANewHost()
        {
            INetworkPlayer clientHost = null, gameHost = null;
            var serverHost = 0;
            _guestGame.client.OnHostSwitched = p => clientHost = p;
            _guestGame.onHostChanged += p => gameHost = p;
            _guestGame.server.onHostSwitched = id => serverHost = id;
            Assert.False(_guestGame.client.isMasterClient);
            // Once the host leaves, player 2 must take over as master client and as the active
            // server.
            _hostGame.Leave();
            _loop.RunUntil(() => clientHost != null);
            Assert.Equal((2, 2, 2), (clientHost.id, gameHost.id, serverHost));
            Assert.True(_guestGame.client.isMasterClient);
            Assert.True(_guestGame.server.isActive);
            Assert.Equal(2, _guestGame.client.localPlayerId);
        }

        [Fact]
        public void ServerSendReachesOnePlayer()
        {
            var hostReceived = new List<byte[]>();
            var guestReceived = new List<byte[]>();
            _hostGame.client.onMessageReceived = msg => hostReceived.Add(msg.Data);
            _guestGame.client.onMessageReceived = msg => guestReceived.Add(msg.Data);
            _hostGame.server.Send(1, Loop.Message(5));
            // A message from the server to its own player arrives during Send.
            Assert.Equal(Loop.Message(5).Data, Assert.Single(hostReceived));

            Assert.True(_loop.Await(_hostGame.server.Send(2, Loop.Message(3500))).success);
            _loop.RunUntil(() => guestReceived.Count == 1);
            Assert.Equal(Loop.Message(3500).Data, guestReceived[0]);
            // The message to player 2 must not also reach the host.
            Assert.Single(hostReceived);
        }

        [Fact]
        public void ServerSendAllReachesEveryPlayer()
        {
            var received = new List<int>();
            _hostGame.client.onMessageReceived = msg => received.Add(1);
            _guestGame.client.onMessageReceived = msg => received.Add(msg.Data.Length);
            _hostGame.server.SendAll(Loop.Message(1500));
            _loop.RunUntil(() => received.Count == 2);
            // The host records 1 and the guest records the length, so this checks both delivery
            // and order.
            Assert.Equal(new[] { 1, 1500 }, received);
        }

        [Fact]
        public void ServerEventsFollowThePlayers()
        {
            var events = new List<string>();
            var server = _hostGame.server;
            server.onClientConnectedEarly = id => events.Add($"early+{id}");
            server.onClientConnected = id => events.Add($"+{id}");
            server.onClientDisconnectedEarly = id => events.Add($"early-{id}");
            server.onClientDisconnected = id => events.Add($"-{id}");
            var third = _loop.Connected();
            _loop.Join(third, _hostGame);
            // The third player to join gets id 3.
            Assert.Equal(new[] { 1, 2, 3 }, server.connectedPlayerIds);
            _loop.Await(third.LeaveGame());
            _loop.RunUntil(() => events.Count == 4);
            // The early callback fires before the normal one, both on connect and on disconnect.
            Assert.Equal(new[] { "early+3", "+3", "early-3", "-3" }, events);
            Assert.Equal(new[] { 1, 2 }, server.connectedPlayerIds);
        }

        [Fact]
        public void OnEventPutsPartsInOrderAndRefusesRepeatedForeignOrOutOfRangeParts()
        {
            // Casting to the concrete type lets the test feed events to OnEvent directly.
            var game = (PhotonNetworkGame)_hostGame;
            var received = new List<byte[]>();
            game.server.onMessageReceived = (id, msg) => received.Add(msg.Data);
            game.client.onMessageReceived = msg => received.Add(msg.Data);
            // By default, Raise sends a part as a client message from player 2.
            void Raise(PartialNetworkMessage part, int sender = 2, byte code = PhotonEventCodes.MESSAGE_FROM_CLIENT) =>
                game.OnEvent(new EventData { Code = code, Sender = sender, CustomData = part.ConvertToSendableHashtable() });

            // The test uses three parts from this split.
            var parts = PartialNetworkMessage.SplitNetworkMessage(Loop.Message(2500), 2);
            // None of the events before the frame completes the message: the parts come out of
            // order, one is repeated, one has a foreign sender, one index is out of range, one
            // total does not match, and one uses the server code.
            Raise(parts[2]);
            Raise(parts[0]);
            Raise(parts[0]);
            Raise(parts[1], sender: 3);
            Raise(new PartialNetworkMessage { Id = parts[0].Id, ClientId = 2, PackageIndex = 3, TotalPackages = 3, Data = new byte[1] });
            Raise(new PartialNetworkMessage { Id = parts[0].Id, ClientId = 2, PackageIndex = 1, TotalPackages = 4, Data = new byte[1] });
            Raise(PartialNetworkMessage.SplitNetworkMessage(Loop.Message(5), 2)[0], code: PhotonEventCodes.MESSAGE_FROM_SERVER);
            _loop.Frame();
            Assert.Empty(received);

            // The real middle part completes the set, and the message is rebuilt once.
            Raise(parts[1]);
            _loop.Frame();
            Assert.Equal(Loop.Message(2500).Data, Assert.Single(received));
        }
    }
}
