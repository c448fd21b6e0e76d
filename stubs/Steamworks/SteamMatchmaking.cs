// Stand-in for Facepunch.Steamworks (Steamworks.SteamMatchmaking, Steamworks.Data.Lobby/LobbyQuery): lobbies, their data and chat kept in memory in this process; their events reach the local user's handlers at the next RunCallbacks or frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public static class SteamMatchmaking
    {
        public static event Action<Lobby, Friend, string> OnChatMessage;
        public static event Action<Lobby, Friend> OnLobbyMemberJoined;
        public static event Action<Lobby, Friend> OnLobbyMemberLeave;

        internal enum LobbyType { Private, Public, Invisible }

        internal class LobbyState
        {
            public ulong Id;
            public ulong Owner;
            public int MaxMembers;
            public LobbyType Type;
            public readonly List<ulong> Members = new List<ulong>();
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
        }

        internal static readonly object Gate = new object();
        internal static readonly List<LobbyState> Lobbies = new List<LobbyState>(); // in creation order
        static ulong lastId = 109775240000000000UL; // lobby ids grow with creation, as Steam's do

        public static LobbyQuery LobbyList => new LobbyQuery();

        /// <summary>A new lobby owned by the user, who is its one member; invisible until SetPublic.</summary>
        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 100)
        {
            SteamClient.Check();
            lock (Gate)
            {
                var st = new LobbyState { Id = ++lastId, Owner = SteamClient.SteamId, MaxMembers = maxMembers, Type = LobbyType.Invisible };
                st.Members.Add(st.Owner);
                Lobbies.Add(st);
                return Task.FromResult<Lobby?>(new Lobby(st.Id));
            }
        }

        /// <summary>Joins a public or invisible lobby with room; null when it's gone, private or full.</summary>
        public static Task<Lobby?> JoinLobbyAsync(SteamId lobbyId)
        {
            SteamClient.Check();
            lock (Gate)
            {
                var st = Find(lobbyId);
                SteamId me = SteamClient.SteamId;
                if (st == null) return Task.FromResult<Lobby?>(null);
                if (st.Members.Contains(me)) return Task.FromResult<Lobby?>(new Lobby(st.Id));
                if (st.Type == LobbyType.Private || st.Members.Count >= st.MaxMembers) return Task.FromResult<Lobby?>(null);
                ToLocal(st, me, (l, f) => OnLobbyMemberJoined?.Invoke(l, f));
                st.Members.Add(me);
                return Task.FromResult<Lobby?>(new Lobby(st.Id));
            }
        }

        internal static LobbyState Find(ulong id) => Lobbies.FirstOrDefault(l => l.Id == id);

        // Queues a callback for the local user's handlers when the local user is in the lobby and isn't the one acting.
        internal static void ToLocal(LobbyState st, SteamId who, Action<Lobby, Friend> raise)
        {
            if (who.Value == SteamClient.LocalId.Value || !st.Members.Contains(SteamClient.LocalId)) return;
            var lobby = new Lobby(st.Id);
            var friend = new Friend(who);
            SteamClient.Queue(() => raise(lobby, friend));
        }

        internal static void Chat(LobbyState st, SteamId who, string message)
        {
            if (!st.Members.Contains(SteamClient.LocalId)) return;
            var lobby = new Lobby(st.Id);
            var friend = new Friend(who);
            SteamClient.Queue(() => OnChatMessage?.Invoke(lobby, friend, message)); // the sender gets its own message too
        }

        // Closing the client takes the user out of every lobby, as leaving Steam does.
        internal static void LeaveAll(SteamId who)
        {
            lock (Gate) foreach (var st in Lobbies.Where(l => l.Members.Contains(who)).ToList()) new Lobby(st.Id).LeaveAs(who);
        }

        internal static void Left(LobbyState st, SteamId who) => ToLocal(st, who, (l, f) => OnLobbyMemberLeave?.Invoke(l, f));
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        public SteamId Id { get; internal set; }
        internal Lobby(SteamId id) { Id = id; }

        SteamMatchmaking.LobbyState State => SteamMatchmaking.Find(Id);

        public Friend Owner { get { lock (SteamMatchmaking.Gate) return new Friend(State?.Owner ?? 0); } }

        public int MemberCount { get { lock (SteamMatchmaking.Gate) return State?.Members.Count ?? 0; } }

        public IEnumerable<Friend> Members
        {
            get { lock (SteamMatchmaking.Gate) return (State?.Members ?? new List<ulong>()).Select(m => new Friend(m)).ToList(); }
        }

        /// <summary>The lobby's value for key, "" when unset.</summary>
        public string GetData(string key)
        {
            lock (SteamMatchmaking.Gate) return State != null && State.Data.TryGetValue(key, out string v) ? v : "";
        }

        /// <summary>Only the owner may set lobby data.</summary>
        public bool SetData(string key, string value)
        {
            lock (SteamMatchmaking.Gate)
            {
                var st = OwnedState();
                if (st == null) return false;
                st.Data[key] = value;
                return true;
            }
        }

        public bool SetPublic() => SetType(SteamMatchmaking.LobbyType.Public);
        public bool SetPrivate() => SetType(SteamMatchmaking.LobbyType.Private);
        public bool SetInvisible() => SetType(SteamMatchmaking.LobbyType.Invisible);

        /// <summary>Every member, the sender too, gets the message; false when the user isn't in the lobby.</summary>
        public bool SendChatString(string message)
        {
            SteamClient.Check();
            lock (SteamMatchmaking.Gate)
            {
                var st = State;
                SteamId me = SteamClient.SteamId;
                if (st == null || !st.Members.Contains(me)) return false;
                SteamMatchmaking.Chat(st, me, message);
                return true;
            }
        }

        /// <summary>The user leaves; the next member becomes owner; an empty lobby is gone.</summary>
        public void Leave()
        {
            SteamClient.Check();
            LeaveAs(SteamClient.SteamId);
        }

        internal void LeaveAs(SteamId me)
        {
            lock (SteamMatchmaking.Gate)
            {
                var st = State;
                if (st == null || !st.Members.Remove(me)) return;
                if (st.Members.Count == 0) { SteamMatchmaking.Lobbies.Remove(st); return; }
                if (st.Owner == me.Value) st.Owner = st.Members[0];
                SteamMatchmaking.Left(st, me);
            }
        }

        bool SetType(SteamMatchmaking.LobbyType type)
        {
            lock (SteamMatchmaking.Gate)
            {
                var st = OwnedState();
                if (st == null) return false;
                st.Type = type;
                return true;
            }
        }

        SteamMatchmaking.LobbyState OwnedState()
        {
            SteamClient.Check();
            var st = State;
            return st != null && st.Owner == SteamClient.SteamId.Value ? st : null;
        }
    }

    public struct LobbyQuery
    {
        int? maxResults;

        /// <summary>Every lobby here is in this process, so within any distance.</summary>
        public LobbyQuery FilterDistanceFar() => this;

        public LobbyQuery WithMaxResults(int max) { maxResults = max; return this; }

        /// <summary>Public lobbies with room, oldest first; null when there are none.</summary>
        public Task<Lobby[]> RequestAsync()
        {
            SteamClient.Check();
            lock (SteamMatchmaking.Gate)
            {
                var found = SteamMatchmaking.Lobbies
                    .Where(l => l.Type == SteamMatchmaking.LobbyType.Public && l.Members.Count < l.MaxMembers)
                    .Take(maxResults ?? 50).Select(l => new Lobby(l.Id)).ToArray();
                return Task.FromResult(found.Length == 0 ? null : found);
            }
        }
    }
}
