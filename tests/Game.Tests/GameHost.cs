using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>Starts the game as the stand-in player does, in a fresh data folder, and runs frames faster than real time.</summary>
    public sealed class GameHost : IDisposable
    {
        public readonly string DataDir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
        readonly bool ownsDataDir;

        /// <summary>A given data folder is the caller's (kept on Dispose, e.g. for a second start on it); a fresh one is deleted.</summary>
        public GameHost(string scene = "Main", string dataDir = null)
        {
            ownsDataDir = dataDir == null;
            if (dataDir != null) DataDir = dataDir;
            Directory.CreateDirectory(DataDir);
            Environment.SetEnvironmentVariable("GAME_DATA_DIR", DataDir);
            UnityEngine.Debug.LogTarget = _ => { };
            EngineLoop.Reset();
            DeckBuildingGame.TaskHelper.TimeScale = 1; // a game static, fresh in a new process
            EngineLoop.Boot(scene);
        }

        /// <summary>Runs frames until the condition holds; fails after the given game seconds.</summary>
        public void RunUntil(Func<bool> condition, float seconds = 30, string what = "condition")
        {
            for (int i = 0; i < seconds * 60; i++)
            {
                if (condition()) return;
                EngineLoop.Frame();
            }
            Assert.True(condition(), $"timed out waiting for {what}; exceptions: {string.Join("\n", EngineLoop.Exceptions)}");
        }

        public void Run(float seconds) { for (int i = 0; i < seconds * 60; i++) EngineLoop.Frame(); }

        public static GameObject Find(string path) => GameObject.Find(path);
        /// <summary>The event node the run shows now, if any.</summary>
        public static DeckBuildingGame.Event Ev => DeckBuildingGame.RunManager.Instance?.UnknownMapNode?.GetComponent<DeckBuildingGame.Event>();
        /// <summary>The battle waits for the player: no card queued or in use, the turn can be ended.</summary>
        public static bool PlayersTurn()
        {
            var b = DeckBuildingGame.Battle.Instance;
            return b.PlayerState == DeckBuildingGame.BattleState.Normal && b.CanEndTurn && b.CardsToUse.Count == 0 && b.CardInUse == null;
        }

        /// <summary>Pointer over the object, Mouse0 down one frame and up the next, as the player's click.</summary>
        public void Click(GameObject go)
        {
            UnityEngine.Input.SetPointer(go);
            EngineLoop.Frame();
            UnityEngine.Input.PressKey(KeyCode.Mouse0); EngineLoop.Frame();
            UnityEngine.Input.ReleaseKey(KeyCode.Mouse0); EngineLoop.Frame();
        }

        public void Key(KeyCode k)
        {
            UnityEngine.Input.PressKey(k); EngineLoop.Frame();
            UnityEngine.Input.ReleaseKey(k); EngineLoop.Frame();
        }

        public void Dispose()
        {
            EngineLoop.Reset();
            if (ownsDataDir) try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
