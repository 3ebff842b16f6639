// The start: does what a Unity scene and Zenject would do for two players' games, a host's and a guest's,
// on the in-process Photon server stand-in, and prints each step's response and each message received.
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using ExitGames.Client.Photon;
using Fennelia.Networking;
using Fennelia.Networking.Photon;
using Fennelia.Utilities;

// A single loop drives two managers that share the settings and one AsyncTaskProcessor. Frame
// services both managers once the host's update interval has passed, then ticks the processor and
// both managers. Step and RunUntil keep pumping Frames until an Async completes or a condition
// holds, so each step finishes before the next one starts.
var settings = new PhotonSettings
{
    AppId = "example-app",
    AppVersion = "1.0",
    TimeBetweenUpdates = 0.05f,
    Protocol = ConnectionProtocol.Udp,
    MaxDisconnectTimeBeforeTimeoutSeconds = 5
};
var taskProcessor = new AsyncTaskProcessor();
var host = new PhotonNetworkManager(settings, taskProcessor);
var guest = new PhotonNetworkManager(settings, taskProcessor);
var clock = Stopwatch.StartNew();
// lastService holds when Service last ran, so servicing is paced separately from the roughly 10 ms
// frames.
TimeSpan lastFrame = TimeSpan.Zero, lastService = TimeSpan.Zero;

// One frame of the main loop.
void Frame()
{
    var now = clock.Elapsed;
    UnityEngine.Time.deltaTime = (float)(now - lastFrame).TotalSeconds;
    lastFrame = now;
    // If UpdateFrequencyMs were 50, with frames about 10 ms apart, both managers would be serviced
    // about every fifth frame; the guest is paced by the host's value.
    if ((now - lastService).TotalMilliseconds >= host.UpdateFrequencyMs)
    {
        lastService = now;
        host.Service();
        guest.Service();
    }
    taskProcessor.Tick();
    host.Tick();
    guest.Tick();
    Thread.Sleep(10);
}

void RunUntil(Func<bool> condition)
{
    while (!condition())
        Frame();
}

// Wait runs the callback at once on an already completed Async, so RunUntil may return without
// running a frame; an Async that never completes loops forever.
T Step<T>(string step, Async<T> async) where T : AsyncNetworkResponse
{
    T response = null;
    async.Wait(r => response = r);
    RunUntil(() => response != null);
    Console.WriteLine($"{step}: success {response.success}, error {response.error}");
    return response;
}

string Text(NetworkMessage msg) => Encoding.UTF8.GetString(msg.Data);
var auth = new ConnectAuthenticationPayload { Type = ConnectAuthenticationType.None };

Step("Host connects", host.Connect("host-user", "Host", NetworkRegion.Europe, auth));
var hostGame = Step("Host creates a game", host.CreateGame(new CreateGameSettings
{
    UniqueLobbyId = "example-game",
    CustomProperties = { ["gn"] = "The example game", ["pn"] = "console", ["av"] = settings.AppVersion }
})).result;

Step("Guest connects", guest.Connect("guest-user", "Guest", NetworkRegion.Europe, auth));
Step("Guest joins the lobby", guest.JoinLobby(""));
var games = Step("Guest lists the games", guest.ListGames()).result;
foreach (var game in games)
    Console.WriteLine($"  {game.GameId}: {game.GameName} ({game.PlatformName} {game.ApplicationVersion}), {game.PlayerCount} player(s)");
// First throws if the list is empty, so the host's game must already be listed.
var guestGame = Step("Guest joins the host's game", guest.JoinGame(games.First().GameId)).result;

string answer = null;
hostGame.server.onMessageReceived = (playerId, msg) =>
{
    Console.WriteLine($"Host's server received from player {playerId}: {Text(msg)}");
    // Calling Step inside the handler pumps further Frames before the handler returns.
    Step("Host's server answers the player", hostGame.server.Send(playerId, new NetworkMessage(Encoding.UTF8.GetBytes($"Welcome, player {playerId}!"))));
};
guestGame.client.onMessageReceived = msg =>
{
    answer = Text(msg);
    Console.WriteLine($"Guest's client received: {answer}");
};
Step("Guest's client sends to the server", guestGame.client.Send(new NetworkMessage(Encoding.UTF8.GetBytes("Hello from the guest"))));
RunUntil(() => answer != null);

Step("Guest leaves the game", guest.LeaveGame());
Step("Host leaves the game", host.LeaveGame());
foreach (var (name, manager) in new[] { ("Guest", guest), ("Host", host) })
{
    var disconnected = false;
    // Disconnect yields a plain Async with no response, so only its completion is awaited.
    manager.Disconnect().Wait(() => disconnected = true);
    RunUntil(() => disconnected);
    Console.WriteLine($"{name} disconnected: isConnected {manager.isConnected}");
}
