// Stand-in for Facepunch.Steamworks (Steamworks.SteamUserStats, Steamworks.Data.Achievement/Leaderboard/LeaderboardEntry): stats, achievements and leaderboard scores kept in a JSON file under Application.persistentDataPath.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public enum LeaderboardSort { None = 0, Ascending = 1, Descending = 2 }
    public enum LeaderboardDisplay { None = 0, Numeric = 1, TimeSeconds = 2, TimeMilliSeconds = 3 }

    public static class SteamUserStats
    {
        /// <summary>Raised (with 0, 0) when an achievement gets unlocked and stored, as Steam's UserAchievementStored_t.</summary>
        public static event Action<Achievement, int, int> OnAchievementProgress;

        /// <summary>The achievements Steam knows for this user: those stored, and those the game asked about.</summary>
        public static IEnumerable<Achievement> Achievements
        {
            get
            {
                SteamClient.Check();
                lock (SteamStore.Gate)
                    return SteamStore.User(SteamClient.SteamId).Achievements.Keys.Select(k => new Achievement(k)).ToList();
            }
        }

        /// <summary>Sets the stat in this session; StoreStats keeps it.</summary>
        public static bool SetStat(string name, int value)
        {
            SteamClient.Check();
            lock (SteamStore.Gate) SteamStore.Pending(SteamClient.SteamId)[name] = value;
            return true;
        }

        public static int GetStatInt(string name)
        {
            SteamClient.Check();
            lock (SteamStore.Gate)
            {
                SteamId me = SteamClient.SteamId;
                if (SteamStore.Pending(me).TryGetValue(name, out int v)) return v;
                return SteamStore.User(me).Stats.TryGetValue(name, out v) ? v : 0;
            }
        }

        /// <summary>
        /// Writes the session's stats to the file. An achievement linked to a stat (the app's setting on Steam's side;
        /// here $STEAM_STANDIN_ACHIEVEMENT_STAT, default "Stat_{0}": stat Stat_X unlocks achievement X) unlocks when
        /// that stat reaches 1.
        /// </summary>
        public static bool StoreStats()
        {
            SteamClient.Check();
            var unlocked = new List<string>();
            lock (SteamStore.Gate)
            {
                SteamId me = SteamClient.SteamId;
                var user = SteamStore.User(me);
                var pending = SteamStore.Pending(me);
                foreach (var kv in pending) user.Stats[kv.Key] = kv.Value;
                pending.Clear();
                string pattern = Environment.GetEnvironmentVariable("STEAM_STANDIN_ACHIEVEMENT_STAT");
                if (string.IsNullOrEmpty(pattern) || !pattern.Contains("{0}")) pattern = "Stat_{0}";
                string prefix = pattern.Substring(0, pattern.IndexOf("{0}"));
                string suffix = pattern.Substring(pattern.IndexOf("{0}") + 3);
                foreach (var kv in user.Stats)
                {
                    if (kv.Value < 1 || kv.Key.Length <= prefix.Length + suffix.Length
                        || !kv.Key.StartsWith(prefix, StringComparison.Ordinal) || !kv.Key.EndsWith(suffix, StringComparison.Ordinal)) continue;
                    string id = kv.Key.Substring(prefix.Length, kv.Key.Length - prefix.Length - suffix.Length);
                    if (user.Achievements.TryGetValue(id, out bool done) && done) continue;
                    user.Achievements[id] = true;
                    unlocked.Add(id);
                }
                SteamStore.Save();
            }
            foreach (string id in unlocked)
            {
                var ach = new Achievement(id);
                SteamClient.Queue(() => OnAchievementProgress?.Invoke(ach, 0, 0));
            }
            return true;
        }

        /// <summary>The leaderboard by name, or null when nobody created it.</summary>
        public static Task<Leaderboard?> FindLeaderboardAsync(string name)
        {
            SteamClient.Check();
            lock (SteamStore.Gate)
                return Task.FromResult(SteamStore.Data.Leaderboards.ContainsKey(name) ? new Leaderboard(name) : (Leaderboard?)null);
        }

        public static Task<Leaderboard?> FindOrCreateLeaderboardAsync(string name, LeaderboardSort sort, LeaderboardDisplay display)
        {
            SteamClient.Check();
            lock (SteamStore.Gate)
            {
                if (!SteamStore.Data.Leaderboards.ContainsKey(name))
                {
                    SteamStore.Data.Leaderboards[name] = new SteamStore.BoardData { Sort = sort, Display = display };
                    SteamStore.Save();
                }
                return Task.FromResult<Leaderboard?>(new Leaderboard(name));
            }
        }
    }

    /// <summary>The file behind stats, achievements and leaderboards: &lt;persistentDataPath&gt;/steam_standin.json.</summary>
    internal static class SteamStore
    {
        internal static readonly object Gate = new object();
        static readonly JsonSerializerOptions json = new JsonSerializerOptions
            { IncludeFields = true, WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        static string loadedPath;
        static SaveData data;
        static readonly Dictionary<ulong, Dictionary<string, int>> pending = new Dictionary<ulong, Dictionary<string, int>>();

        internal class SaveData
        {
            public Dictionary<string, UserData> Users = new Dictionary<string, UserData>();
            public Dictionary<string, BoardData> Leaderboards = new Dictionary<string, BoardData>();
        }
        internal class UserData
        {
            public Dictionary<string, int> Stats = new Dictionary<string, int>();
            public Dictionary<string, bool> Achievements = new Dictionary<string, bool>();
        }
        internal class BoardData
        {
            public LeaderboardSort Sort;
            public LeaderboardDisplay Display;
            public List<EntryData> Entries = new List<EntryData>(); // in submission order
        }
        internal class EntryData
        {
            public ulong Id;
            public string Name;
            public int Score;
            public int[] Details;
        }

        static string FilePath => Path.Combine(UnityEngine.Application.persistentDataPath, "steam_standin.json");

        internal static SaveData Data
        {
            get
            {
                string path = FilePath;
                if (path != loadedPath)
                {
                    loadedPath = path;
                    pending.Clear();
                    data = File.Exists(path) ? JsonSerializer.Deserialize<SaveData>(File.ReadAllText(path), json) ?? new SaveData() : new SaveData();
                }
                return data;
            }
        }

        internal static UserData User(SteamId id)
        {
            var users = Data.Users;
            string key = id.Value.ToString();
            if (!users.TryGetValue(key, out UserData u)) users[key] = u = new UserData();
            return u;
        }

        internal static Dictionary<string, int> Pending(SteamId id)
        {
            _ = Data;
            if (!pending.TryGetValue(id.Value, out var p)) pending[id.Value] = p = new Dictionary<string, int>();
            return p;
        }

        internal static void Save()
        {
            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(Data, json));
            File.Move(path + ".tmp", path, true);
        }
    }
}

namespace Steamworks.Data
{
    public struct Achievement
    {
        readonly string identifier;
        public Achievement(string name) { identifier = name; }

        public string Identifier => identifier;

        /// <summary>The display name lives in the app's settings on Steam's side, which the stand-in hasn't: the identifier.</summary>
        public string Name => identifier;

        /// <summary>Whether the user has it. Asking about an identifier Steam doesn't know yet adds it, locked.</summary>
        public bool State
        {
            get
            {
                if (identifier == null) return false;
                SteamClient.Check();
                lock (SteamStore.Gate)
                {
                    var all = SteamStore.User(SteamClient.SteamId).Achievements;
                    if (all.TryGetValue(identifier, out bool done)) return done;
                    all[identifier] = false;
                    return false;
                }
            }
        }

        public override string ToString() => identifier;
    }

    public struct Leaderboard
    {
        readonly string name;
        internal Leaderboard(string name) { this.name = name; }

        SteamStore.BoardData Board => SteamStore.Data.Leaderboards.TryGetValue(name, out var b) ? b : new SteamStore.BoardData();

        public int EntryCount { get { SteamClient.Check(); lock (SteamStore.Gate) return Board.Entries.Count; } }

        /// <summary>Keeps the user's best score (by the board's sort); returns what changed.</summary>
        public Task<LeaderboardUpdate?> SubmitScoreAsync(int score, int[] details = null)
        {
            SteamClient.Check();
            lock (SteamStore.Gate)
            {
                var board = Board;
                SteamId me = SteamClient.SteamId;
                var old = board.Entries.FirstOrDefault(e => e.Id == me.Value);
                int oldRank = old == null ? 0 : Ranked(board).IndexOf(old) + 1;
                bool ascending = board.Sort == LeaderboardSort.Ascending;
                bool better = old == null || (ascending ? score < old.Score : score > old.Score);
                if (better)
                {
                    board.Entries.Remove(old);
                    var entry = new SteamStore.EntryData { Id = me.Value, Name = new Friend(me).Name, Score = score, Details = details ?? new int[0] };
                    board.Entries.Add(entry);
                    SteamStore.Save();
                    return Task.FromResult<LeaderboardUpdate?>(new LeaderboardUpdate
                        { Score = score, Changed = true, OldGlobalRank = oldRank, NewGlobalRank = Ranked(board).IndexOf(entry) + 1 });
                }
                return Task.FromResult<LeaderboardUpdate?>(new LeaderboardUpdate
                    { Score = old.Score, Changed = false, OldGlobalRank = oldRank, NewGlobalRank = oldRank });
            }
        }

        /// <summary>Entries ranked offset .. offset+count-1 (ranks from 1); null when there are none.</summary>
        public Task<LeaderboardEntry[]> GetScoresAsync(int count, int offset = 1)
        {
            if (offset <= 0) throw new ArgumentException("Should be 1+", nameof(offset));
            SteamClient.Check();
            lock (SteamStore.Gate)
            {
                var ranked = Ranked(Board);
                var result = new List<LeaderboardEntry>();
                for (int i = offset - 1; i < ranked.Count && i < offset - 1 + count; i++)
                {
                    var e = ranked[i];
                    Friend.Remember(e.Id, e.Name);
                    result.Add(new LeaderboardEntry { User = new Friend(e.Id), GlobalRank = i + 1, Score = e.Score, Details = e.Details ?? new int[0] });
                }
                return Task.FromResult(result.Count == 0 ? null : result.ToArray());
            }
        }

        // Best first; equal scores in the order they were reached.
        static List<SteamStore.EntryData> Ranked(SteamStore.BoardData board) =>
            (board.Sort == LeaderboardSort.Ascending ? board.Entries.OrderBy(e => e.Score) : board.Entries.OrderByDescending(e => e.Score)).ToList();
    }

    public struct LeaderboardEntry
    {
        public Friend User;
        public int GlobalRank;
        public int Score;
        public int[] Details;
    }

    public struct LeaderboardUpdate
    {
        public int Score;
        public bool Changed;
        public int NewGlobalRank;
        public int OldGlobalRank;
    }
}
