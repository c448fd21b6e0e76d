// Stand-in for Facepunch.Steamworks (namespace Steamworks): SteamClient, SteamId, AppId, Friend and SteamApps, a plain Steam client inside this process with one local user.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public static class SteamClient
    {
        static bool valid;
        static bool frameHooked;
        static SteamId localId;
        static readonly AsyncLocal<Friend?> actor = new AsyncLocal<Friend?>();
        // Callbacks (lobby events, achievement stored) wait here until RunCallbacks or the next frame, as Steam's do.
        static readonly ConcurrentQueue<Action> callbacks = new ConcurrentQueue<Action>();

        public static bool IsValid => valid;

        /// <summary>The local user, or the user a test acts as inside ActAsForTest.</summary>
        public static SteamId SteamId { get { Check(); return actor.Value?.Id ?? localId; } }
        public static string Name => new Friend(SteamId).Name;

        public static void Init(uint appid, bool asyncCallbacks = true)
        {
            if (valid) throw new Exception("Calling SteamClient.Init but is already initialized");
            // The stand-in's settings: the local user's id and name.
            string id = Environment.GetEnvironmentVariable("STEAM_STANDIN_ID");
            localId = ulong.TryParse(id, out ulong v) ? v : 76561190000000001UL;
            string name = Environment.GetEnvironmentVariable("STEAM_STANDIN_NAME");
            Friend.SetName(localId, string.IsNullOrEmpty(name) ? "Player" : name);
            valid = true;
            if (asyncCallbacks && !frameHooked)
            {
                frameHooked = true;
                UnityEngine.EngineLoop.FrameUpdate += () => { if (valid) RunCallbacks(); };
                AppDomain.CurrentDomain.ProcessExit += (_, _) => Shutdown(); // the client going away takes the user out of its lobbies
            }
        }

        public static void Shutdown()
        {
            if (valid) SteamMatchmaking.LeaveAll();
            valid = false;
            while (callbacks.TryDequeue(out _)) { }
        }

        public static void RunCallbacks()
        {
            if (!valid) return;
            SteamMatchmaking.Poll();
            int n = callbacks.Count; // the ones queued by now; those the handlers queue wait for the next run
            for (int i = 0; i < n && callbacks.TryDequeue(out Action a); i++)
            {
                try { a(); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); } // as Steam's dispatch does, a failing handler doesn't stop the rest
            }
        }

        /// <summary>
        /// For tests only (nothing in the game or the player calls it): until the result is disposed, Steam calls made
        /// on this async flow act as another Steam user (create/join/leave lobbies, chat, submit scores). Callbacks still
        /// go to the local user's handlers, as that user's Steam client would deliver them.
        /// </summary>
        public static IDisposable ActAsForTest(SteamId id, string name)
        {
            Check();
            Friend.SetName(id, name);
            Friend? before = actor.Value;
            actor.Value = new Friend(id);
            return new Restore(() => actor.Value = before);
        }

        sealed class Restore : IDisposable
        {
            readonly Action undo;
            public Restore(Action undo) { this.undo = undo; }
            public void Dispose() => undo();
        }

        internal static SteamId LocalId => localId;
        internal static void Queue(Action callback) { if (valid) callbacks.Enqueue(callback); }
        internal static void Check() { if (!valid) throw new InvalidOperationException("Steam isn't initialized (SteamClient.Init)"); }
    }

    public struct SteamId : IEquatable<SteamId>
    {
        public ulong Value;
        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId value) => value.Value;
        public bool Equals(SteamId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is SteamId s && Equals(s);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
    }

    public struct AppId
    {
        public uint Value;
        public static implicit operator AppId(uint value) => new AppId { Value = value };
        public static implicit operator uint(AppId value) => value.Value;
        public override string ToString() => Value.ToString();
    }

    public struct Friend
    {
        static readonly ConcurrentDictionary<ulong, string> names = new ConcurrentDictionary<ulong, string>();
        public SteamId Id;
        public Friend(SteamId steamid) { Id = steamid; }

        /// <summary>The persona name Steam knows for this user.</summary>
        public string Name => names.TryGetValue(Id.Value, out string n) ? n : "[unknown]";

        /// <summary>No avatars here: a blank 184x184 RGBA image, the size of Steam's large avatar.</summary>
        public Task<Image?> GetLargeAvatarAsync()
        {
            SteamClient.Check();
            const uint size = 184;
            return Task.FromResult<Image?>(new Image { Width = size, Height = size, Data = new byte[size * size * 4] });
        }

        public override string ToString() => $"{Name} ({Id})";
        internal static void SetName(SteamId id, string name) => names[id.Value] = name;
        internal static void Remember(SteamId id, string name) { if (name != null) names.TryAdd(id.Value, name); }
    }

    public static class SteamApps
    {
        static readonly ConcurrentDictionary<uint, bool> dlcInstalled = new ConcurrentDictionary<uint, bool>();

        /// <summary>The stand-in's language setting: $STEAM_STANDIN_LANGUAGE, default "schinese".</summary>
        public static string GameLanguage
        {
            get
            {
                SteamClient.Check();
                string lang = Environment.GetEnvironmentVariable("STEAM_STANDIN_LANGUAGE");
                return string.IsNullOrEmpty(lang) ? "schinese" : lang;
            }
        }

        /// <summary>No DLC is installed, unless a test said so with SetDlcInstalledForTest.</summary>
        public static bool IsDlcInstalled(AppId appid)
        {
            SteamClient.Check();
            return dlcInstalled.TryGetValue(appid.Value, out bool on) && on;
        }

        /// <summary>For tests only: nothing in the game or the player calls it.</summary>
        public static void SetDlcInstalledForTest(AppId appid, bool installed) => dlcInstalled[appid.Value] = installed;
    }
}

namespace Steamworks.Data
{
    /// <summary>Raw RGBA pixels, as Steam hands out avatars.</summary>
    public struct Image
    {
        public uint Width;
        public uint Height;
        public byte[] Data;
    }
}
