/*
 * Checks PhotonNetworkManager's operations against the in-process server: connect, abort,
 * disconnect, reconnect, lobbies, listing, creating, joining and leaving games, friends, protocol
 * switching and status. Most tests first try an operation in a state where it is refused and
 * assert the NetworkError it reports, then run it where it works. Server-side events come from
 * PhotonServer.DropClient and SendErrorInfo. Their effects show only after the Loop runs frames
 * that call Service.
 */
using System.Collections.Generic;
using System.Linq;
using Fennelia.Networking;
using Photon.Realtime;
using Xunit;

namespace Tests
{
    public class ManagerTests
    {
        private readonly Loop _loop = new Loop();

        [Fact]
        public void ConnectCompletesOnTheMasterServerAndRefusesWhatItChecks()
        {
            var manager = _loop.Manager();
            // A default ConnectAuthenticationPayload is refused with RequestRejected, unlike
            // Loop.Auth.
            Assert.Equal(NetworkError.RequestRejected, _loop.Await(manager.Connect("u", "n", NetworkRegion.Asia, default)).error);
            var connect = manager.Connect(Loop.NewId(), "n", NetworkRegion.Asia, Loop.Auth);
            // A second Connect while the first is pending fails at once, and the first still
            // succeeds.
            Assert.Equal(NetworkError.AnotherOperationIsRunning, _loop.Await(manager.Connect("u", "n", NetworkRegion.Asia, Loop.Auth)).error);
            Assert.True(_loop.Await(connect).success);
            Assert.True(manager.isConnected);
            Assert.Equal(NetworkRegion.Asia, manager.currentRegion);
            // Once the manager is connected, a further Connect fails with AlreadyConnected.
            Assert.Equal(NetworkError.AlreadyConnected, _loop.Await(manager.Connect("u", "n", NetworkRegion.Asia, Loop.Auth)).error);
        }

        [Fact]
        public void AbortAnyConnectAttemptInterruptsThePendingConnect()
        {
            var manager = _loop.Manager();
            var connect = manager.Connect(Loop.NewId(), "n", NetworkRegion.Europe, Loop.Auth);
            manager.AbortAnyConnectAttempt();
            Assert.Equal(NetworkError.WaitInterrupted, _loop.Await(connect).error);
        }

        [Fact]
        public void DisconnectSendsTheQueuedCommandsFirstAndDropsTheGame()
        {
            // A manager that never connected completes Disconnect at once, with no frame run.
            Assert.True(_loop.Manager().Disconnect().isCompleted);
            var host = _loop.Connected();
            var game = _loop.Create(host);
            var guestGame = _loop.Join(_loop.Connected(), game);
            // The property change is queued just before Disconnect, and the guest still receives
            // it, so Disconnect sends the queued commands before it closes.
            game.SetProperty("last", "words");
            _loop.Await(host.Disconnect());
            Assert.False(host.isConnected);
            _loop.RunUntil(() => guestGame.properties.ContainsKey("last"));
            _loop.Await(host.Connect(Loop.NewId(), "n", NetworkRegion.Europe, Loop.Auth));
            // After reconnecting, the old game is gone, so LeaveGame has nothing to leave and is
            // rejected.
            Assert.Equal(NetworkError.RequestRejected, _loop.Await(host.LeaveGame()).error);
        }

        [Fact]
        public void DisconnectGivesUpWaitingForQueuedCommandsAfterTheMaximumTime()
        {
            var host = _loop.Connected();
            _loop.Create(host).SetProperty("never", "sent");
            var disconnect = host.Disconnect();
            // Frames without Service never send the queued change. After 40 frames, 0.8 simulated
            // seconds, the manager is still connected; after 150 frames, 3 seconds, Disconnect has
            // stopped waiting and closed.
            for (var frame = 0; frame < 40; frame++)
                _loop.Frame(service: false);
            Assert.True(host.isConnected);
            for (var frame = 0; frame < 110; frame++)
                _loop.Frame(service: false);
            Assert.True(disconnect.isCompleted);
            Assert.False(host.isConnected);
        }

        [Fact]
        public void ReconnectRejoinsTheSameGameAfterTheServerDroppedTheConnection()
        {
            var hostGame = _loop.Create(_loop.Connected());
            var userId = Loop.NewId();
            var guest = _loop.Connected(userId);
            var guestGame = _loop.Join(guest, hostGame);
            string cause = null;
            guest.onDisconnected = c => cause = c;
            // The server keeps the dropped guest as an inactive player and tells its client
            // ServerTimeout, so the host's players list shrinks to 1.
            PhotonServer.DropClient(userId);
            _loop.RunUntil(() => cause != null && hostGame.players.Length == 1);

            var reconnect = guest.Reconnect();
            // A second Reconnect while the first is pending fails. The first returns the very same
            // game object, and the guest becomes active in it again.
            Assert.Equal(NetworkError.AnotherOperationIsRunning, _loop.Await(guest.Reconnect()).error);
            Assert.Same(guestGame, _loop.Await(reconnect).result);
            _loop.RunUntil(() => hostGame.players.Length == 2);
            Assert.True(guestGame.localPlayer.isActive);
        }

        [Fact]
        public void JoinAndLeaveALobby()
        {
            Assert.Equal(NetworkError.NotConnected, _loop.Await(_loop.Manager().JoinLobby("x")).error);
            var manager = _loop.Connected();
            Assert.True(_loop.Await(manager.JoinLobby("lobby")).success);
            Assert.True(manager.isInLobby);
            Assert.Equal("lobby", manager.currentLobby);
            // Joining the lobby the manager is already in is rejected, as is leaving when it is in
            // no lobby.
            Assert.Equal(NetworkError.RequestRejected, _loop.Await(manager.JoinLobby("lobby")).error);
            Assert.True(_loop.Await(manager.LeaveLobby()).success);
            Assert.False(manager.isInLobby);
            Assert.Equal(NetworkError.RequestRejected, _loop.Await(manager.LeaveLobby()).error);

            var userId = Loop.NewId();
            var dropped = _loop.Connected(userId);
            var join = dropped.JoinLobby("lobby");
            PhotonServer.DropClient(userId);
            // Losing the connection while the lobby join is pending fails the join with
            // ConnectionLost, and the same user id can connect again afterwards.
            Assert.Equal(NetworkError.ConnectionLost, _loop.Await(join).error);
            Assert.True(_loop.Await(dropped.Connect(userId, "n", NetworkRegion.Europe, Loop.Auth)).success);
        }

        [Fact]
        public void ListGamesFollowsTheLobbysChanges()
        {
            var lobby = Loop.NewId();
            var watcher = _loop.Connected();
            // ListGames outside a lobby is rejected, and inside a lobby a filter string is
            // rejected too.
            Assert.Equal(NetworkError.RequestRejected, _loop.Await(watcher.ListGames()).error);
            _loop.Await(watcher.JoinLobby(lobby));
            Assert.Equal(NetworkError.RequestRejected, _loop.Await(watcher.ListGames("gt = 1")).error);
            INetworkGameInfo[] updated = null;
            watcher.GamesListUpdated = list => updated = list;

            var game = _loop.Create(_loop.Connected(), new CreateGameSettings { UniqueLobbyId = Loop.NewId(), LobbyName = lobby });
            _loop.RunUntil(() => updated?.Length == 1);
            Assert.Equal(game.gameId, _loop.Await(watcher.ListGames()).result.Single().GameId);
            // Closing the game takes it off the listing, both in the update callback and in a
            // fresh ListGames.
            game.isOpen = false;
            _loop.RunUntil(() => updated.Length == 0);
            Assert.Empty(_loop.Await(watcher.ListGames()).result);
        }

        [Fact]
        public void CreateGameWithSettingsAndProperties()
        {
            Assert.Equal(NetworkError.NotConnected, _loop.Await(_loop.Manager().CreateGame(new CreateGameSettings())).error);
            var host = _loop.Connected();
            var name = Loop.NewId();
            var settings = new CreateGameSettings { UniqueLobbyId = name, CustomProperties = { ["gn"] = "My game", ["seed"] = 7 } };
            var game = _loop.Create(host, settings);
            // UniqueLobbyId becomes the gameId, and the custom properties come back on the created
            // game, with "gn" read as gameName.
            Assert.Equal(name, game.gameId);
            Assert.Equal("My game", game.gameName);
            Assert.Equal(7, game.properties["seed"]);
            // A manager that is already in a game cannot create another one and gets
            // RequestRejected.
            Assert.Equal(NetworkError.RequestRejected, _loop.Await(host.CreateGame(settings)).error);

            var taken = _loop.Await(_loop.Connected().CreateGame(settings));
            Assert.False(taken.success);
            // Another client creating a game whose name is already taken in the region gets
            // OperationFailed.
            Assert.Equal(NetworkError.OperationFailed, taken.error);
        }

        [Fact]
        public void JoinGameByNameOrSayWhyNot()
        {
            var hostGame = _loop.Create(_loop.Connected());
            var guest = _loop.Connected();
            Assert.Equal(NetworkError.GameDoesNotExist, _loop.Await(guest.JoinGame(Loop.NewId())).error);
            hostGame.isOpen = false;
            // The test relies on one frame carrying the host's change to the server before the
            // guest tries to join.
            _loop.Frame();
            Assert.Equal(NetworkError.GameClosed, _loop.Await(guest.JoinGame(hostGame.gameId)).error);
            hostGame.isOpen = true;
            // With the host already inside, a limit of 1 makes the game full; raising the limit to
            // 2 lets the guest in.
            hostGame.maxPlayers = 1;
            _loop.Frame();
            Assert.Equal(NetworkError.GameFull, _loop.Await(guest.JoinGame(hostGame.gameId)).error);
            hostGame.maxPlayers = 2;
            _loop.Frame();
            Assert.Equal(hostGame.gameId, _loop.Await(guest.JoinGame(hostGame.gameId)).result.gameId);
        }

        [Fact]
        public void JoinRandomOrCreateGameJoinsAMatchingGameOrCreatesOne()
        {
            var lobby = Loop.NewId();
            // Each call connects a fresh manager and either joins a game in the shared lobby whose
            // gt matches or creates one with that gt.
            INetworkGame JoinRandom(byte gameType) => _loop.Await(_loop.Connected().JoinRandomOrCreateGame(
                new JoinRandomGameSettings { UniqueLobbyId = lobby, ExpectedCustomProperties = { ["gt"] = gameType } },
                new CreateGameSettings { CustomProperties = { ["gt"] = gameType } })).result;

            var first = JoinRandom(1);
            Assert.Equal(first.gameId, JoinRandom(1).gameId);
            // The second gt 1 request finds the first game, while gt 2 matches no game and creates
            // a new one.
            Assert.NotEqual(first.gameId, JoinRandom(2).gameId);

            // No game has gt 3, and the game to create would take the first game's name, so the
            // whole operation fails.
            var taken = _loop.Await(_loop.Connected().JoinRandomOrCreateGame(
                new JoinRandomGameSettings { UniqueLobbyId = lobby, ExpectedCustomProperties = { ["gt"] = (byte)3 } },
                new CreateGameSettings { UniqueLobbyId = first.gameId }));
            Assert.False(taken.success);
        }

        [Fact]
        public void LeaveGameLeavesTheGame()
        {
            var host = _loop.Connected();
            var hostGame = _loop.Create(host);
            var guest = _loop.Connected();
            _loop.Join(guest, hostGame);
            Assert.True(_loop.Await(guest.LeaveGame()).success);
            _loop.RunUntil(() => hostGame.players.Length == 1);
            // Once the guest is out, leaving again is rejected.
            Assert.Equal(NetworkError.RequestRejected, _loop.Await(guest.LeaveGame()).error);
        }

        [Fact]
        public void FindFriendsTellsWhoIsOnlineAndInWhichGame()
        {
            Assert.Equal(NetworkError.NotConnected, _loop.Await(_loop.Manager().FindFriends(new[] { "x" })).error);
            var friendId = Loop.NewId();
            var game = _loop.Create(_loop.Connected(friendId));
            var offlineId = Loop.NewId();
            var friends = _loop.Await(_loop.Connected().FindFriends(new[] { friendId, offlineId })).result;
            // An online friend reports the id of the game its client is in, and an unknown id
            // reports offline.
            Assert.Equal((friendId, true, game.gameId), (friends[0].UserId, friends[0].IsOnline, friends[0].GameId));
            Assert.Equal((offlineId, false), (friends[1].UserId, friends[1].IsOnline));
        }

        [Fact]
        public void SwitchProtocolBuildsTheNextClientWithIt()
        {
            var log = new List<string>();
            var manager = _loop.Connected();
            manager.onLog = log.Add;
            _loop.Await(manager.Disconnect());
            // The protocol switch takes effect on the next Connect, which logs that it builds a
            // new client with Tcp.
            manager.SwitchProtocol(new ProtocolSettings { Protocol = NetworkProtocol.Tcp });
            Assert.True(_loop.Await(manager.Connect(Loop.NewId(), "n", NetworkRegion.Europe, Loop.Auth)).success);
            Assert.Contains(log, line => line.Contains("Creating new LoadBalancingClient with Protocol:Tcp"));
        }

        [Fact]
        public void StatusCountsPlayersAndGamesAndKeepsTheRecentErrors()
        {
            var userId = Loop.NewId();
            // Only this test uses Japan, so the per-region counts see just these two clients (one
            // outside any room, one in its game) and that one game, not clients other tests left
            // on the shared server.
            var manager = _loop.Connected(userId, NetworkRegion.Japan);
            _loop.Create(_loop.Connected(null, NetworkRegion.Japan));
            Assert.Equal((1, 1, 1), (manager.activePlayerCount, manager.inactivePlayerCount, manager.activeGameCount));
            Assert.Equal(NetworkRegion.Japan, manager.currentRegion);

            for (var i = 1; i <= 6; i++)
                PhotonServer.SendErrorInfo(userId, $"error {i}");
            _loop.Frame();
            // Six reports arrive in one frame. recentErrors keeps the newest five, newest first,
            // so "error 1" is dropped.
            Assert.Equal(new[] { "error 6", "error 5", "error 4", "error 3", "error 2" }, manager.recentErrors);

            string cause = null;
            manager.onDisconnected = c => cause = c;
            PhotonServer.DropClient(userId);
            _loop.RunUntil(() => cause != null);
            // The disconnect cause is reported as the name of the DisconnectCause value.
            Assert.Equal(nameof(DisconnectCause.ServerTimeout), cause);
        }
    }
}
