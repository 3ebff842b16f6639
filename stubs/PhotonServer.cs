// Stand-in for the Photon server (a game's server, not rebuilt): one in-process server that every
// LoadBalancingClient of the process shares. It keeps the regions' lobbies, rooms and players, answers the
// clients' operations and tells each client what changed by messages that its next Service() dispatches.
// Not served: SQL lobbies, authentication providers (every auth is accepted), lobby statistics, region lists.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public static class PhotonServer
    {
        internal class Actor
        {
            public int Nr;
            public string UserId, NickName;
            public bool Inactive;
            public Hashtable Props = new Hashtable();
            public LoadBalancingClient Client;

            public Actor Clone()
            {
                var copy = (Actor)MemberwiseClone();
                copy.Props = Copy(Props);
                return copy;
            }
        }

        internal class RoomState
        {
            public string Name, Region, Lobby;
            public bool IsOpen, IsVisible;
            public int MaxPlayers, PlayerTtl, MasterClientId, LastActorNr;
            public string[] LobbyKeys;
            public Hashtable Props;
            public SortedDictionary<int, Actor> Actors = new SortedDictionary<int, Actor>();

            public bool IsListed => IsVisible && IsOpen && (MaxPlayers == 0 || Actors.Count < MaxPlayers);

            public RoomState Snapshot()
            {
                var copy = (RoomState)MemberwiseClone();
                copy.Props = Copy(Props);
                copy.Actors = new SortedDictionary<int, Actor>(Actors.ToDictionary(a => a.Key, a => a.Value.Clone()));
                return copy;
            }
        }

        private static readonly List<LoadBalancingClient> Clients = new List<LoadBalancingClient>();
        private static readonly List<RoomState> Rooms = new List<RoomState>();
        private static readonly Dictionary<(string, string), Dictionary<string, string>> Listed =
            new Dictionary<(string, string), Dictionary<string, string>>();

        // Drops the connected client of this user as a timeout would: its player stays in its room, inactive.
        public static void DropClient(string userId) =>
            Clients.FirstOrDefault(c => c.UserId == userId)?.Lose(DisconnectCause.ServerTimeout, true);

        // Sends the connected client of this user an error report.
        public static void SendErrorInfo(string userId, string info)
        {
            var client = Clients.First(c => c.UserId == userId);
            client.Post(() => client.Call<IErrorInfoCallback>(t => t.OnErrorInfo(new ErrorInfo(info))));
        }

        internal static void Connect(LoadBalancingClient client, string region)
        {
            client.Region = region;
            client.Lobby = null;
            Clients.Add(client);
        }

        internal static void Disconnect(LoadBalancingClient client, bool stayInactive)
        {
            if (!Clients.Remove(client))
                return;
            client.Lobby = null;
            if (client.ServerRoom != null)
                LeaveRoom(client, stayInactive);
            UpdateLobbies();
        }

        internal static bool CanRejoin(LoadBalancingClient client) =>
            Rooms.Contains(client.ServerRoom) && client.ServerRoom.Actors.TryGetValue(client.ActorNr, out var actor) &&
            actor.Inactive && actor.Client == client;

        internal static void Rejoin(LoadBalancingClient client)
        {
            Clients.Add(client);
            client.ServerRoom.Actors[client.ActorNr].Inactive = false;
            Announce(client, client.ServerRoom, client.ActorNr, false);
        }

        internal static void CreateRoom(LoadBalancingClient client, EnterRoomParams enterParams, string lobby)
        {
            var name = string.IsNullOrEmpty(enterParams.RoomName) ? Guid.NewGuid().ToString() : enterParams.RoomName;
            if (Find(client.Region, name) != null)
            {
                client.Post(() => client.Call<IMatchmakingCallbacks>(t =>
                    t.OnCreateRoomFailed(ErrorCode.GameIdAlreadyExists, $"A game named {name} exists already")));
                return;
            }

            var options = enterParams.RoomOptions ?? new RoomOptions();
            // RoomOptions.MaxPlayers is not copied here, so a created room starts with MaxPlayers
            // 0, no limit, until it is set later. The Photon server takes the room's player limit
            // from RoomOptions.MaxPlayers at creation.
            var room = new RoomState
            {
                Name = name, Region = client.Region, Lobby = lobby ?? "", IsOpen = options.IsOpen, IsVisible = options.IsVisible,
                PlayerTtl = options.PlayerTtl, Props = Copy(options.CustomRoomProperties),
                LobbyKeys = options.CustomRoomPropertiesForLobby ?? new string[0]
            };
            Rooms.Add(room);
            Enter(client, room, true);
        }

        internal static void JoinRoom(LoadBalancingClient client, string name)
        {
            var room = Find(client.Region, name);
            var error = room == null ? ErrorCode.GameDoesNotExist
                : !room.IsOpen ? ErrorCode.GameClosed
                : room.MaxPlayers > 0 && room.Actors.Count >= room.MaxPlayers ? ErrorCode.GameFull
                : (short)0;
            if (error == 0)
                Enter(client, room, false);
            else
                client.Post(() => client.Call<IMatchmakingCallbacks>(t => t.OnJoinRoomFailed(error, $"Cannot join the game {name}")));
        }

        internal static void JoinRandomOrCreateRoom(LoadBalancingClient client, OpJoinRandomRoomParams joinParams, EnterRoomParams createParams)
        {
            var lobby = joinParams.TypedLobby?.Name ?? "";
            var expected = joinParams.ExpectedCustomRoomProperties ?? new Hashtable();
            var room = Rooms.FirstOrDefault(r => r.Region == client.Region && r.Lobby == lobby && r.IsListed &&
                expected.Keys.Cast<object>().All(key => r.LobbyKeys.Contains(key as string) && Equals(r.Props[key], expected[key])));
            if (room != null)
                Enter(client, room, false);
            else if (Find(client.Region, createParams.RoomName) != null)
                client.Post(() => client.Call<IMatchmakingCallbacks>(t =>
                    t.OnJoinRandomFailed(ErrorCode.GameIdAlreadyExists, $"A game named {createParams.RoomName} exists already")));
            else
                CreateRoom(client, createParams, lobby);
        }

        internal static void LeaveRoom(LoadBalancingClient client, bool stayInactive)
        {
            var room = client.ServerRoom;
            var nr = client.ActorNr;
            // PlayerTtl is stored but never used here, so an inactive actor stays in the room
            // until its client rejoins. On the Photon server, an inactive player is removed once
            // PlayerTtl expires, unless it is -1.
            if (stayInactive)
                room.Actors[nr].Inactive = true;
            else
                room.Actors.Remove(nr);
            if (room.Actors.Count == 0)
                Rooms.Remove(room);
            ToRoom(room, client, nr, (c, player) => c.Call<IInRoomCallbacks>(t => t.OnPlayerLeftRoom(player)));

            var next = room.Actors.Values.FirstOrDefault(a => !a.Inactive);
            if (room.MasterClientId == nr && next != null)
            {
                room.MasterClientId = next.Nr;
                ToRoom(room, null, next.Nr, (c, player) => c.Call<IInRoomCallbacks>(t => t.OnMasterClientSwitched(player)));
            }
        }

        internal static void SetRoomProperties(RoomState room, Hashtable changes)
        {
            Merge(room.Props, changes);
            ToRoom(room, null, 0, (c, _) => c.Call<IInRoomCallbacks>(t => t.OnRoomPropertiesUpdate(Copy(changes))));
        }

        internal static void SetPlayerProperties(RoomState room, int nr, Hashtable changes)
        {
            if (!room.Actors.TryGetValue(nr, out var actor))
                return;
            Merge(actor.Props, changes);
            ToRoom(room, null, nr, (c, player) => c.Call<IInRoomCallbacks>(t => t.OnPlayerPropertiesUpdate(player, Copy(changes))));
        }

        // To the target actors where given, else to every other player.
        internal static void RaiseEvent(RoomState room, int sender, byte code, object content, int[] targets)
        {
            foreach (var actor in room.Actors.Values.Where(a => !a.Inactive && (targets?.Contains(a.Nr) ?? a.Nr != sender)).ToList())
            {
                var client = actor.Client;
                var data = new EventData { Code = code, Sender = sender, CustomData = content };
                client.Post(() => client.Call<IOnEventCallback>(t => t.OnEvent(data)));
            }
        }

        internal static List<FriendInfo> FindFriends(string[] userIds) => userIds.Select(id =>
        {
            var friend = Clients.FirstOrDefault(c => c.UserId == id);
            return new FriendInfo { UserId = id, IsOnline = friend != null, Room = friend?.ServerRoom?.Name ?? "" };
        }).ToList();

        internal static int CountPlayers(string region, bool inRooms) =>
            Clients.Count(c => c.Region == region && (c.ServerRoom != null) == inRooms);

        internal static int CountRooms(string region) => Rooms.Count(r => r.Region == region);

        internal static IEnumerable<RoomInfo> Listing(string region, string lobby) =>
            Rooms.Where(r => r.Region == region && r.Lobby == lobby && r.IsListed).Select(RoomInfo.Listed);

        // Sends the members of each lobby the rooms whose listing changed since the last call.
        internal static void UpdateLobbies()
        {
            var lobbies = Rooms.Select(r => (r.Region, r.Lobby))
                .Concat(Clients.Where(c => c.Lobby != null).Select(c => (c.Region, c.Lobby)))
                .Concat(Listed.Keys).Distinct().ToList();
            foreach (var lobby in lobbies)
            {
                var now = Listing(lobby.Item1, lobby.Item2).ToDictionary(info => info.Name);
                var before = Listed.GetValueOrDefault(lobby) ?? new Dictionary<string, string>();
                var changes = now.Values.Where(info => !before.TryGetValue(info.Name, out var s) || s != Signature(info)).ToList();
                changes.AddRange(before.Keys.Where(name => !now.ContainsKey(name))
                    .Select(name => new RoomInfo(name, new Hashtable()) { RemovedFromList = true }));
                Listed[lobby] = now.Values.ToDictionary(info => info.Name, Signature);
                if (changes.Count == 0)
                    continue;
                foreach (var client in Clients.Where(c => c.Region == lobby.Item1 && c.Lobby == lobby.Item2).ToList())
                    client.Post(() => client.Call<ILobbyCallbacks>(t => t.OnRoomListUpdate(new List<RoomInfo>(changes))));
            }
        }

        // Brings the room's copy of each active player (but one) up to date, then calls back with the copy of player nr.
        internal static void ToRoom(RoomState room, LoadBalancingClient except, int nr, Action<LoadBalancingClient, Player> callback)
        {
            var state = room.Snapshot();
            foreach (var client in room.Actors.Values.Where(a => !a.Inactive && a.Client != except).Select(a => a.Client).ToList())
                client.Post(() =>
                {
                    var copy = client.CurrentRoom;
                    if (copy?.Name != state.Name)
                        return;
                    copy.Players.TryGetValue(nr, out var player);
                    copy.Sync(state);
                    callback?.Invoke(client, player ?? copy.Players.GetValueOrDefault(nr));
                });
        }

        internal static Hashtable Copy(Hashtable source, string[] keys = null)
        {
            var copy = new Hashtable();
            if (source != null)
                foreach (System.Collections.DictionaryEntry entry in source)
                    if (keys == null || keys.Contains(entry.Key as string))
                        copy[entry.Key] = entry.Value;
            return copy;
        }

        private static RoomState Find(string region, string name) => Rooms.FirstOrDefault(r => r.Region == region && r.Name == name);

        private static void Enter(LoadBalancingClient client, RoomState room, bool created)
        {
            var actor = new Actor { Nr = ++room.LastActorNr, UserId = client.UserId, NickName = client.NickName, Client = client };
            room.Actors.Add(actor.Nr, actor);
            if (room.MasterClientId == 0)
                room.MasterClientId = actor.Nr;
            Announce(client, room, actor.Nr, created);
        }

        private static void Announce(LoadBalancingClient client, RoomState room, int nr, bool created)
        {
            client.Lobby = null;
            client.ServerRoom = room;
            client.ActorNr = nr;
            var state = room.Snapshot();
            client.Post(() => client.Joined(state, created));
            ToRoom(room, client, nr, (c, player) => c.Call<IInRoomCallbacks>(t => t.OnPlayerEnteredRoom(player)));
        }

        private static void Merge(Hashtable target, Hashtable changes)
        {
            foreach (System.Collections.DictionaryEntry entry in changes)
                if (entry.Value == null)
                    target.Remove(entry.Key);
                else
                    target[entry.Key] = entry.Value;
        }

        private static string Signature(RoomInfo info) =>
            $"{info.PlayerCount}/{info.MaxPlayers}:" + string.Join(",",
                info.CustomProperties.Keys.Cast<object>().Select(key => $"{key}={info.CustomProperties[key]}").OrderBy(s => s));
    }
}
