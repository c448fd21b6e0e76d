// Stand-in for Facepunch.Steamworks (Steamworks.SteamMatchmaking, Steamworks.Data.Lobby/LobbyQuery): lobbies, their members, data and chat kept
// in a folder that every player on this machine shares (the stand-in's setting $STEAM_STANDIN_DIR, default <temp>/steam-standin), a file a
// lobby, <id>.log, a line an event, only ever appended: "max N", "join ID NAME", "leave ID", "type Public|Private|Invisible", "data KEY VALUE",
// "chat ID MESSAGE". A lobby is what its lines add up to; the last member's leaving deletes the file. At each RunCallbacks (or frame) the
// stand-in reads the new lines of the lobbies its user is in and raises OnLobbyMemberJoined/OnLobbyMemberLeave/OnChatMessage for them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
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
            public ulong Owner => Members.Count > 0 ? Members[0] : 0; // the longest-staying member
            public int MaxMembers;
            public LobbyType Type = LobbyType.Invisible;
            public readonly List<ulong> Members = new List<ulong>(); // in joining order
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
        }

        internal static readonly object Gate = new object();
        static readonly Dictionary<ulong, long> readTo = new Dictionary<ulong, long>(); // the local user's lobbies: how far their file is read
        const ulong FirstId = 109775240000000000UL;

        internal static string Dir
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("STEAM_STANDIN_DIR");
                return string.IsNullOrEmpty(dir) ? Path.Combine(Path.GetTempPath(), "steam-standin") : dir;
            }
        }
        static string FileOf(ulong id) => Path.Combine(Dir, id + ".log");

        public static LobbyQuery LobbyList => new LobbyQuery();

        /// <summary>A new lobby owned by the user, who is its one member; invisible until SetPublic.</summary>
        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 100)
        {
            SteamClient.Check();
            SteamId me = SteamClient.SteamId;
            return Task.FromResult<Lobby?>(Write(() =>
            {
                // lobby ids grow with creation, as Steam's do
                ulong id = Math.Max(FirstId + (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Ids().DefaultIfEmpty().Max() + 1);
                Joined(me, id, Append(id, "max " + maxMembers, Join(me)));
                return new Lobby(id);
            }));
        }

        /// <summary>Joins a public or invisible lobby with room; null when it's gone, private or full.</summary>
        public static Task<Lobby?> JoinLobbyAsync(SteamId lobbyId)
        {
            SteamClient.Check();
            SteamId me = SteamClient.SteamId;
            return Task.FromResult(Write<Lobby?>(() =>
            {
                var st = Find(lobbyId);
                if (st == null) return null;
                if (st.Members.Contains(me)) return new Lobby(st.Id);
                if (st.Type == LobbyType.Private || st.Members.Count >= st.MaxMembers) return null;
                Joined(me, st.Id, Append(st.Id, Join(me)));
                return new Lobby(st.Id);
            }));
        }

        static string Join(SteamId who) => $"join {who.Value} {new Friend(who).Name}";

        internal static IEnumerable<ulong> Ids() =>
            Directory.Exists(Dir) ? Directory.GetFiles(Dir, "*.log").Select(f => ulong.TryParse(Path.GetFileNameWithoutExtension(f), out ulong id) ? id : 0).Where(id => id != 0) : new ulong[0];

        /// <summary>The lobby as its file's lines add up; null when it's gone.</summary>
        internal static LobbyState Find(ulong id)
        {
            var st = new LobbyState { Id = id };
            foreach (string[] p in Lines(id, 0, out _))
                switch (p[0])
                {
                    case "max": st.MaxMembers = int.Parse(p[1]); break;
                    case "join": if (!st.Members.Contains(ulong.Parse(p[1]))) st.Members.Add(ulong.Parse(p[1])); break;
                    case "leave": st.Members.Remove(ulong.Parse(p[1])); break;
                    case "type": st.Type = Enum.Parse<LobbyType>(p[1]); break;
                    case "data": st.Data[p[1]] = p[2]; break;
                }
            return st.Members.Count == 0 ? null : st;
        }

        // The whole lines from byte offset on, each split in three (the word, the next, the rest); end is where they stop. Names of
        // joining members become known, as Steam tells a lobby's members' persona names.
        static List<string[]> Lines(ulong id, long from, out long end)
        {
            var lines = new List<string[]>();
            byte[] bytes;
            try { bytes = File.ReadAllBytes(FileOf(id)); }
            catch (IOException) { end = -1; return lines; } // no such lobby
            end = Array.LastIndexOf(bytes, (byte)'\n') + 1; // a line being written isn't there yet
            if (end <= from) return lines;
            foreach (string line in Encoding.UTF8.GetString(bytes, (int)from, (int)(end - from)).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = line.Split(' ', 3);
                p = p.Concat(Enumerable.Repeat("", 3 - p.Length)).ToArray();
                if (p[0] == "join") Friend.Remember(ulong.Parse(p[1]), p[2]);
                lines.Add(p);
            }
            return lines;
        }

        internal static long Append(ulong id, params string[] lines)
        {
            File.AppendAllText(FileOf(id), string.Concat(lines.Select(l => l + "\n")));
            return new FileInfo(FileOf(id)).Length;
        }

        // The local user reads its lobby's lines from its own join on.
        static void Joined(SteamId who, ulong id, long end) { if (who.Value == SteamClient.LocalId.Value) readTo[id] = end; }
        internal static void Left(SteamId who, ulong id) { if (who.Value == SteamClient.LocalId.Value) readTo.Remove(id); }

        /// <summary>Writes are one at a time: this process's threads (Gate) and every process (the folder's lock file).</summary>
        internal static T Write<T>(Func<T> write)
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Dir);
                FileStream held = null;
                while (held == null)
                {
                    try { held = new FileStream(Path.Combine(Dir, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                    catch (IOException) { Thread.Sleep(1); } // another process writes
                }
                using (held) return write();
            }
        }

        /// <summary>The new lines of the local user's lobbies become its callbacks: members joining and leaving (others), chat (the sender's too).</summary>
        internal static void Poll()
        {
            lock (Gate)
                foreach (ulong id in readTo.Keys.ToList())
                {
                    var lines = Lines(id, readTo[id], out long end);
                    if (end < 0) { readTo.Remove(id); continue; }
                    readTo[id] = Math.Max(end, readTo[id]);
                    var lobby = new Lobby(id);
                    foreach (string[] p in lines)
                    {
                        if (p[0] != "chat" && p[0] != "join" && p[0] != "leave") continue;
                        var who = new Friend(ulong.Parse(p[1]));
                        if (p[0] == "chat") SteamClient.Queue(() => OnChatMessage?.Invoke(lobby, who, p[2]));
                        else if (who.Id.Value != SteamClient.LocalId.Value)
                            SteamClient.Queue(p[0] == "join" ? () => OnLobbyMemberJoined?.Invoke(lobby, who) : () => OnLobbyMemberLeave?.Invoke(lobby, who));
                    }
                }
        }

        // Closing the client takes the local user out of every lobby, as leaving Steam does.
        internal static void LeaveAll()
        {
            List<ulong> ids;
            lock (Gate) ids = readTo.Keys.ToList();
            foreach (ulong id in ids) new Lobby(id).LeaveAs(SteamClient.LocalId);
            lock (Gate) readTo.Clear();
        }
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        public SteamId Id { get; internal set; }
        internal Lobby(SteamId id) { Id = id; }

        SteamMatchmaking.LobbyState State => SteamMatchmaking.Find(Id);

        public Friend Owner => new Friend(State?.Owner ?? 0);

        public int MemberCount => State?.Members.Count ?? 0;

        public IEnumerable<Friend> Members => (State?.Members ?? new List<ulong>()).Select(m => new Friend(m)).ToList();

        /// <summary>The lobby's value for key, "" when unset.</summary>
        public string GetData(string key) => State != null && State.Data.TryGetValue(key, out string v) ? v : "";

        /// <summary>Only the owner may set lobby data.</summary>
        public bool SetData(string key, string value) => Owned("data " + key + " " + value);

        public bool SetPublic() => Owned("type " + SteamMatchmaking.LobbyType.Public);
        public bool SetPrivate() => Owned("type " + SteamMatchmaking.LobbyType.Private);
        public bool SetInvisible() => Owned("type " + SteamMatchmaking.LobbyType.Invisible);

        /// <summary>Every member, the sender too, gets the message; false when the user isn't in the lobby.</summary>
        public bool SendChatString(string message)
        {
            SteamClient.Check();
            SteamId me = SteamClient.SteamId;
            ulong id = Id;
            return SteamMatchmaking.Write(() =>
            {
                var st = SteamMatchmaking.Find(id);
                if (st == null || !st.Members.Contains(me)) return false;
                SteamMatchmaking.Append(id, $"chat {me.Value} {message}");
                return true;
            });
        }

        /// <summary>The user leaves; the next member becomes owner; an empty lobby is gone.</summary>
        public void Leave()
        {
            SteamClient.Check();
            LeaveAs(SteamClient.SteamId);
        }

        internal void LeaveAs(SteamId me)
        {
            ulong id = Id;
            SteamMatchmaking.Write(() =>
            {
                var st = SteamMatchmaking.Find(id);
                if (st == null || !st.Members.Contains(me)) return false;
                SteamMatchmaking.Left(me, id);
                if (st.Members.Count == 1) File.Delete(Path.Combine(SteamMatchmaking.Dir, id + ".log"));
                else SteamMatchmaking.Append(id, "leave " + me.Value);
                return true;
            });
        }

        // The owner's change to the lobby (data or type).
        bool Owned(string line)
        {
            SteamClient.Check();
            SteamId me = SteamClient.SteamId;
            ulong id = Id;
            return SteamMatchmaking.Write(() =>
            {
                var st = SteamMatchmaking.Find(id);
                if (st == null || st.Owner != me.Value) return false;
                SteamMatchmaking.Append(id, line);
                return true;
            });
        }
    }

    public struct LobbyQuery
    {
        int? maxResults;

        /// <summary>Every lobby here is on this machine, so within any distance.</summary>
        public LobbyQuery FilterDistanceFar() => this;

        public LobbyQuery WithMaxResults(int max) { maxResults = max; return this; }

        /// <summary>Public lobbies with room, oldest first; null when there are none.</summary>
        public Task<Lobby[]> RequestAsync()
        {
            SteamClient.Check();
            var found = SteamMatchmaking.Ids().OrderBy(id => id).Select(SteamMatchmaking.Find)
                .Where(l => l != null && l.Type == SteamMatchmaking.LobbyType.Public && l.Members.Count < l.MaxMembers)
                .Take(maxResults ?? 50).Select(l => new Lobby(l.Id)).ToArray();
            return Task.FromResult(found.Length == 0 ? null : found);
        }
    }
}
