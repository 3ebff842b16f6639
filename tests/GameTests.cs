/*
 * Checks, through the games that PhotonNetworkManager returns, that room and player properties,
 * room settings, the lobby listing and the players list travel between clients of the in-process
 * server. Each test connects managers through its own Loop, creates a host game with Loop.Create
 * and joins guests with Loop.Join. It then changes something on one side and runs frames with
 * RunUntil until the other side shows it. Other clients learn of a change only when a later
 * frame's Service dispatches the server's message.
 */
using System.Linq;
using Fennelia.Networking;
using Xunit;

namespace Tests
{
    public class GameTests
    {
        private readonly Loop _loop = new Loop();

        [Fact]
        public void RoomPropertiesReachTheOtherPlayers()
        {
            var hostGame = _loop.Create(_loop.Connected());
            var guestGame = _loop.Join(_loop.Connected(), hostGame);
            string[] changed = null;
            guestGame.onPropertiesUpdated = keys => changed = keys;
            hostGame.gameName = "Renamed";
            _loop.RunUntil(() => changed != null);
            // Renaming reports only the key "gn", so gameName is carried in that room property.
            Assert.Equal(new[] { "gn" }, changed);
            Assert.Equal("Renamed", guestGame.gameName);

            // Removing a key the room does not have fails with ChangingPropertyFailed, while a
            // player's RemoveProperty of a missing key fails with NetworkService instead.
            Assert.Equal(NetworkError.ChangingPropertyFailed, _loop.Await(hostGame.RemoveProperty("missing")).error);
            hostGame.RemoveProperty("gn");
            _loop.RunUntil(() => !guestGame.properties.ContainsKey("gn"));
        }

        [Fact]
        public void RoomSettingsChangeWhatTheLobbyLists()
        {
            var lobby = Loop.NewId();
            var watcher = _loop.Connected();
            _loop.Await(watcher.JoinLobby(lobby));
            INetworkGameInfo[] listed = null;
            watcher.GamesListUpdated = list => listed = list;
            var game = _loop.Create(_loop.Connected(), new CreateGameSettings { UniqueLobbyId = Loop.NewId(), LobbyName = lobby });
            // The watcher joined the lobby before the game existed, so it learns of the game only
            // through GamesListUpdated; the later waits for a length of 0 rely on the callback
            // carrying the whole current list.
            _loop.RunUntil(() => listed?.Length == 1);

            game.isVisible = false;
            _loop.RunUntil(() => listed.Length == 0);
            game.isVisible = true;
            game.maxPlayers = 3;
            _loop.RunUntil(() => listed.Length == 1 && listed[0].MaxPlayers == 3);
            // The host is the one player, so a limit of 1 makes the room full; IsListed needs
            // Actors.Count below MaxPlayers, so the room drops out of the list just as it did when
            // hidden.
            game.maxPlayers = 1;
            _loop.RunUntil(() => listed.Length == 0);
        }

        [Fact]
        public void PlayersComeAndGo()
        {
            var hostGame = _loop.Create(_loop.Connected());
            INetworkPlayer joined = null, left = null;
            hostGame.onPlayerJoined += p => joined = p;
            hostGame.onPlayerLeft += p => left = p;
            var guest = _loop.Connected();
            var guestGame = _loop.Join(guest, hostGame);

            // Actor numbers count up from 1 in each room, so the creator is 1 and becomes master
            // client, and the first guest is 2.
            Assert.Equal(2, joined.id);
            Assert.Equal((2, 2, 1), (hostGame.playerCount, hostGame.players.Length, hostGame.masterClientId));
            Assert.True(hostGame.localPlayer.isServer);
            Assert.False(guestGame.localPlayer.isServer);
            Assert.Equal(2, guestGame.localPlayer.id);
            _loop.Await(guest.LeaveGame());
            _loop.RunUntil(() => left != null);
            Assert.Equal(2, left.id);
        }

        [Fact]
        public void LeaveAsAnInactivePlayer()
        {
            var hostGame = _loop.Create(_loop.Connected());
            var guestGame = _loop.Join(_loop.Connected(), hostGame);
            var leave = guestGame.Leave();
            // A second Leave while the first is still pending fails at once with FailedToLeaveGame
            // and does not spoil the first.
            Assert.Equal(NetworkError.FailedToLeaveGame, _loop.Await(guestGame.Leave()).error);
            Assert.True(_loop.Await(leave).success);
            // The leaver stays in the room as an inactive player: the host's players drops to 1
            // while playerCount still counts 2.
            _loop.RunUntil(() => hostGame.players.Length == 1);
            Assert.Equal(2, hostGame.playerCount);
        }

        [Fact]
        public void TheActivityLogKeepsTheNewest64Parts()
        {
            var hostGame = _loop.Create(_loop.Connected());
            _loop.Join(_loop.Connected(), hostGame);
            // The 70 000-byte message to player 2 is logged as 70 parts. Only the newest 64 are
            // kept, newest first, so log[0] is part 70 and log[63] is part 70 - 63 = 7; parts 1 to
            // 6 are gone.
            hostGame.server.Send(2, Loop.Message(70 * 1000));
            var log = hostGame.GetActivityLog();
            Assert.Equal(64, log.Length);
            Assert.Contains("(70/70)", log[0]);
            Assert.Contains("(7/70)", log[63]);
        }

        [Fact]
        public void PlayerPropertiesReachTheOtherPlayers()
        {
            var hostGame = _loop.Create(_loop.Connected());
            var guestGame = _loop.Join(_loop.Connected(), hostGame);
            var guestSeenByHost = hostGame.players.Single(p => p.id == 2);
            string[] changed = null;
            guestSeenByHost.onPropertiesUpdated = keys => changed = keys;
            var local = guestGame.localPlayer;
            local.SetProperty("team", 1);
            local.SetProperty("ready", true);
            // The two SetProperty calls may reach the host as separate updates, so the wait is for
            // "ready", the later one; "team" has arrived by then.
            _loop.RunUntil(() => changed?.Contains("ready") == true);
            Assert.Equal(1, guestSeenByHost.properties["team"]);

            Assert.Equal(NetworkError.NetworkService, _loop.Await(local.RemoveProperty("missing")).error);
            local.RemoveProperty("team");
            _loop.RunUntil(() => !guestSeenByHost.properties.ContainsKey("team"));
            // Removing "team" drops only that key from the local copy; "ready" stays.
            Assert.False(local.properties.ContainsKey("team"));
            Assert.True((bool)local.properties["ready"]);
        }

        [Fact]
        public void ListedGameInfoIsReadFromTheLobby()
        {
            var lobby = Loop.NewId();
            var watcher = _loop.Connected();
            _loop.Await(watcher.JoinLobby(lobby));
            var game = _loop.Create(_loop.Connected(), new CreateGameSettings
            {
                UniqueLobbyId = Loop.NewId(), LobbyName = lobby,
                CustomProperties = { ["gn"] = "Game", ["pn"] = "pc", ["av"] = "2.1", ["gt"] = (byte)3, ["ivo"] = true, ["cr"] = (byte)2 }
            });
            game.maxPlayers = 4;
            // Each check of the condition lists the games again, and the loop ends once the
            // listing shows the new limit of 4.
            _loop.RunUntil(() => _loop.Await(watcher.ListGames()).result.FirstOrDefault()?.MaxPlayers == 4);
            var info = _loop.Await(watcher.ListGames()).result.Single();
            // The listing fills GameName, PlatformName, ApplicationVersion, GameType,
            // CrossplayRealm and IsInviteOnly from the custom properties gn, pn, av, gt, cr and
            // ivo.
            Assert.Equal((game.gameId, "Game", "pc", "2.1"), (info.GameId, info.GameName, info.PlatformName, info.ApplicationVersion));
            Assert.Equal(((byte)3, (byte)2, true), (info.GameType, info.CrossplayRealm, info.IsInviteOnly));
            Assert.Equal((1, 4, true, true), (info.PlayerCount, info.MaxPlayers, info.IsOpen, info.IsVisible));
        }
    }
}
