/*
 * The test makes a fresh temp folder, points STEAM_STANDIN_DIR at it and writes a lobby log there
 * as if another player had created it. It then drives the game through a race: joining that lobby,
 * the seed sync, the countdown, a score and the other player's arrival. The other player's
 * messages are appended to the log as chat lines. The game's own join, chat and leave lines are
 * read back from the same file. The finally block clears the variable and deletes the folder even
 * when an assert fails.
 */
using System;
using System.IO;
using System.Linq;
using DeckBuildingGame;
using TMPro;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>竞速: the game meets another player on this machine through the Steam stand-in's shared lobby folder.</summary>
    public class RaceTests
    {
        /// <summary>
        /// This is the other player's id, used in its join, chat and Arrive lines.
        /// </summary>
        const ulong Other = 76561190000000200UL;
        /// <summary>
        /// G throws with the missing path in its message instead of returning null.
        /// </summary>
        static GameObject G(string path) => GameObject.Find(path) ?? throw new Exception("no " + path);
        static string Text(string path) => G(path).GetComponent<TextMeshPro>().text;

        [Fact]
        public void Race_JoinsTheOtherPlayersLobby_SameSeeds_CountsDown_TheirArrivalEndsThisRun()
        {
            // A Guid in the folder name keeps each run's lobby files apart.
            string dir = Path.Combine(Path.GetTempPath(), "steam-standin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", dir);
            try
            {
                // The other player pressed 竞速 first and waits in its race run: its lobby, as its Steam stand-in wrote it.
                ulong lobbyId = 109775240000000000UL + (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1000;
                string log = Path.Combine(dir, lobbyId + ".log");
                void Write(string line) => File.AppendAllText(log, line + "\n");
                // These are the four header lines of the lobby log; Skip(4) below passes over
                // them.
                Write("max 4");
                Write($"join {Other} 对手");
                Write("data createTime " + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                Write("type Public");

                using var h = new GameHost();
                var sm = SteamManager.Instance;
                // Say appends a chat line from Other and runs 0.1 s, so the game has read it
                // before the next assert.
                void Say(string message) { Write($"chat {Other} {message}"); h.Run(0.1f); }
                h.RunUntil(() => MainMenuManager.Instance?.InitFinished == true && MainMenuManager.Instance.MainPage.activeInHierarchy, 30, "the main menu");
                h.Click(MainMenuManager.Instance.ChallengeBtn);
                h.RunUntil(() => MainMenuManager.Instance.selectedState == MainMenuManager.SelectedState.ChallengeSelected, 5, "the challenge menu");
                h.Click(G("ChallengeManager/CategoryMenu/RaceBtn"));
                // The wait lasts until the joined lobby is the written one and 匹配中 has cleared.
                h.RunUntil(() => sm.currentLobby?.Id == lobbyId && !sm.匹配中, 10, "joining the other's lobby");
                ulong me = sm.steamid;
                // After the header, the game must have appended its own join and then a "Hello,"
                // chat, in that order.
                Assert.Equal(new[] { $"join {me} Player", $"chat {me} Hello," }, File.ReadAllLines(log).Skip(4));
                Assert.Equal(new[] { log }, Directory.GetFiles(dir, "*.log")); // the game's own lobby, left, is gone

                // The message carries the event seed, the battle seed and the id of the player it
                // answers.
                Say($"SyncSeed,12345,67890,{me}"); // the host's answer to a join
                h.RunUntil(() => RunManager.Instance?.UnknownMapNode?.GetComponent<DeckBuildingGame.Event>()?.Results?.Count > 0
                    && !GameManager.Instance.LoadingScreen.activeSelf, 40, "the race run's opening event");
                Assert.Equal((12345, 67890), (GameManager.Instance.事件随机数种子, GameManager.Instance.战斗随机数种子));
                // The test repeats the game's draw: new Random(12345).Next(0, 3) indexes the three
                // heroes, so it must land on the same hero.
                Assert.Equal(new[] { "侍卫", "道士", "巫女" }[new System.Random(12345).Next(0, 3)], RunManager.Instance.HeroColor);
                Assert.Equal(5, RunManager.Instance.AscensionLevel);
                Assert.False(SaveHelper.HasRun()); // a race isn't saved
                Assert.Equal("等待其他玩家", Text("GameManager/Race/倒计时文本"));
                Assert.Equal(("Player", "对手"), (Text("GameManager/Race/Player1/Name"), Text("GameManager/Race/Player2/Name")));
                Assert.Contains($"chat {me} ,RunStartFinished", File.ReadAllLines(log)); // what the other's game waits for

                // A SyncTime of 3 shows the countdown at 3, and 0 starts the race (已经开始竞速).
                Say("3,SyncTime");
                Assert.Equal(("倒计时", "3"), (Text("GameManager/Race/倒计时文本"), Text("GameManager/Race/Countdown")));
                Say("0,SyncTime");
                Assert.True(sm.已经开始竞速);
                // The score 120 from this message appears on player 2's board.
                Say("120,Score,1");
                Assert.Equal("120", Text("GameManager/Race/Player2/Score"));

                Say($"{Other},Arrive"); // the other reached the end first: 处理胜利
                var summary = G("SummaryPanel").GetComponent<SummaryController>();
                h.RunUntil(() => summary.ReturnBtn.activeInHierarchy, 5, "the summary");
                Assert.True(summary.FailTitle.activeSelf && !summary.VicTitle.activeSelf);
                h.Click(summary.ReturnBtn); // back to the menu, out of the lobby
                h.RunUntil(() => MainMenuManager.Instance?.MainPage.activeInHierarchy == true && !GameManager.Instance.LoadingScreen.activeSelf, 30, "the menu");
                // Returning to the menu must end the log with this player's leave line.
                Assert.Equal($"leave {me}", File.ReadAllLines(log).Last());
                Assert.Empty(EngineLoop.Exceptions);
            }
            finally
            {
                // The variable is cleared before the folder is deleted, so later hosts do not read
                // a folder that is gone.
                Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", null);
                Directory.Delete(dir, true);
            }
        }
    }
}
