/*
 * Drives PhotonNetworkManager instances the way the host's frame loop would, so tests can wait for
 * asynchronous operations and server messages. Manager builds each manager with fixed test
 * settings and one shared AsyncTaskProcessor, and registers it so that every Frame services and
 * ticks all managers made through this Loop. RunUntil and Await step frames until a condition or a
 * callback holds. Connected, Create and Join chain these calls into the common setup steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Fennelia.Networking;
using Fennelia.Networking.Photon;
using Fennelia.Utilities;
using Xunit;

// The stand-in server and Time.deltaTime are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The host's frame loop over managers built as the program builds them.
    public class Loop
    {
        /// <summary>
        /// A payload of type None passes the connect check, whereas a default payload is refused
        /// with RequestRejected.
        /// </summary>
        public static readonly ConnectAuthenticationPayload Auth = new ConnectAuthenticationPayload { Type = ConnectAuthenticationType.None };
        private readonly AsyncTaskProcessor _tasks = new AsyncTaskProcessor();
        private readonly List<PhotonNetworkManager> _managers = new List<PhotonNetworkManager>();

        public static string NewId() => Guid.NewGuid().ToString();

        public static NetworkMessage Message(int size) => new NetworkMessage(Enumerable.Range(0, size).Select(i => (byte)(i % 251)).ToArray());

        public PhotonNetworkManager Manager()
        {
            var manager = new PhotonNetworkManager(new PhotonSettings
            {
                AppId = "tests", AppVersion = "1.0", TimeBetweenUpdates = 0.02f, Protocol = ConnectionProtocol.Udp,
                MaxDisconnectTimeBeforeTimeoutSeconds = 1
            }, _tasks);
            _managers.Add(manager);
            return manager;
        }

        public void Frame(bool service = true)
        {
            // Every frame counts as 0.02 s for time-based waits, so 50 frames make one simulated
            // second.
            UnityEngine.Time.deltaTime = 0.02f;
            // With service false, server messages stay undispatched, which the disconnect timeout
            // test uses to keep queued commands from going out.
            if (service)
                _managers.ForEach(m => m.Service());
            _tasks.Tick();
            _managers.ForEach(m => m.Tick());
        }

        public void RunUntil(Func<bool> condition)
        {
            for (var frames = 0; !condition(); frames++)
            {
                // The loop gives up after 500 frames, 10 simulated seconds, and fails the test
                // instead of looping forever.
                Assert.True(frames < 500, "the condition never held");
                Frame();
            }
        }

        public T Await<T>(Async<T> async)
        {
            var done = false;
            var result = default(T);
            async.Wait(r => (result, done) = (r, true));
            RunUntil(() => done);
            return result;
        }

        public void Await(Async async) => RunUntil(() => async.isCompleted);

        public PhotonNetworkManager Connected(string userId = null, NetworkRegion region = NetworkRegion.Europe)
        {
            var manager = Manager();
            Assert.True(Await(manager.Connect(userId ?? NewId(), "player", region, Auth)).success);
            return manager;
        }

        public INetworkGame Create(PhotonNetworkManager manager, CreateGameSettings settings = null) =>
            Await(manager.CreateGame(settings ?? new CreateGameSettings { UniqueLobbyId = NewId() })).result;

        public INetworkGame Join(PhotonNetworkManager manager, INetworkGame game)
        {
            var joined = Await(manager.JoinGame(game.gameId)).result;
            // Join also waits until the existing game lists as many players as the joiner sees, so
            // both sides agree before the test goes on.
            RunUntil(() => game.players.Length == joined.players.Length);
            return joined;
        }
    }
}
