/*
 * Drives whole runs through GameHost and checks what the end of a run, a save and a load, and
 * abandoning leave behind. Each test starts a host at an event or a battle, acts by clicks, and
 * waits with RunUntil on conditions over the live singletons (RunManager, Battle, GameManager)
 * before asserting scene texts and SaveHelper's files. The save test shares one temporary data
 * directory between two hosts, so the second start reads what the first wrote. Every test ends by
 * asserting that EngineLoop caught no exceptions.
 */
using System.Linq;
using DeckBuildingGame;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Game.Tests.GameHost;

namespace Game.Tests
{
    /// <summary>The end of a run (summary, credits), saving and continuing it, abandoning it.</summary>
    public class SaveRunTests
    {
        static MainMenuManager Menu => MainMenuManager.Instance;
        static RunManager Run => RunManager.Instance;
        static Battle B => Battle.Instance;
        /// <summary>
        /// Is null until a SummaryPanel object exists, which is why the waits read it through ?.
        /// before the summary is up.
        /// </summary>
        static SummaryController Summary => GameObject.Find("SummaryPanel")?.GetComponent<SummaryController>();
        static string Text(GameObject g) => g.GetComponent<TMP_Text>().text;
        static string Text(string path) => Text(GameObject.Find(path));

        /// <summary>
        /// Waits, up to a limit of 30, for the player's turn in the named battle: normal state, end
        /// turn allowed and a hand already drawn, so clicks and snapshots of the hand see a settled
        /// turn.
        /// </summary>
        static void BattleTurn(GameHost h, string troop) =>
            h.RunUntil(() => B.LevelId == troop && B.PlayerState == BattleState.Normal && B.CanEndTurn && B.Hand?.Count > 0, 30, "the battle's turn");

        [Fact]
        public void DyingInABattleShowsTheSummary_TheHeroGainsTheScoreAsExpAndItsLevelReward()
        {
            using var h = EnterBattle("山贼");
            var gm = GameManager.Instance;
            // With 295 exp, a score of 40, for example, gives 335: level 2 with 35 left, which is
            // the (2, score - 5) asserted below; the score must be above 5 for that level-up.
            gm.SetExp("侍卫", 295); // 5 short of level 2 (等级1所需经验 300)
            int score = Run.score;
            Assert.True(score > 5);
            // One HP left, so the enemy's first hit after the turn ends is lethal.
            Run.Player.CurHp = 1;
            h.Click(B.EndTurnCollider.gameObject); // the bandit's 劈砍 finishes the hero: Unit.CheckEnd
            // !HasRun means the run's save is already gone when the summary shows, so a dead run
            // can't be continued.
            h.RunUntil(() => Summary?.TalentPanel?.activeSelf == true && !SaveHelper.HasRun(), 30, "the summary");

            Assert.True(Summary.FailTitle.activeSelf && !Summary.VicTitle.activeSelf);
            Assert.Equal((2, score - 5), (gm.GetLevel("侍卫"), gm.GetExp("侍卫")));
            Assert.Equal("侍卫 Lv2", Text("SummaryPanel/Root/HeroNameAndLevel"));
            Assert.Equal(score.ToString(), Text("SummaryPanel/Root/Score"));
            Assert.Equal(("0", "被山贼击败"), (Text("SummaryPanel/Root/NormalCnt"), Text("SummaryPanel/Root/ResultInfo")));
            Assert.Equal("返回", Text("SummaryPanel/Root/ReturnBtn/Text"));
            Assert.Equal("怒火中烧", Summary.TalentPositions[0].Find("Talent(Clone)/TalentIcon").GetComponent<SpriteRenderer>().sprite.name); // HeroLevel_ 侍卫2
            // The last history record is the run just lost, stored with its hero and score.
            var rec = gm.PlayHistory.RunRecords.Last();
            Assert.Equal(("侍卫", score), (rec.heroColor, rec.score));

            h.Click(Summary.RecordBtn); h.Run(0.2f); // the run's page in the history
            Assert.True(HistoryPageManager.Instance.isShowingInfo);
            Assert.Equal(("侍卫", "被山贼击败"), (Text("HistoryPageManager/Info/Hero"), Text("HistoryPageManager/Info/Result")));
            h.Click(GameObject.Find("HistoryPageManager/ReturnBtn")); h.Run(0.2f);
            Assert.False(HistoryPageManager.Instance.isShowingInfo);

            h.Click(Summary.ReturnBtn); // GameManager.EndRun: back to the main menu, no run to continue
            h.RunUntil(() => SceneManager.GetActiveScene().name == "Main" && MenuUp(), 30, "the main menu");
            h.Run(0.2f);
            Assert.Equal("开始游戏", Text(Menu.NewGameBtn));
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void ARunSavedOnEnteringABattleContinuesAfterANewStart_SameHeroHpDeckCrystalsMapAndRolls()
        {
            // A fresh directory per test, given to both hosts below, so the restart reads exactly
            // the files this run saved and no other test's.
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "game-tests-" + System.Guid.NewGuid().ToString("N"));
            try
            {
                string Rolls() // the run file's UnityEngine.Random.State and System.Random seeds
                {
                    // Keeps only RandomState and the properties ending in 种子, each written
                    // compactly on its own line, so two saves compare as plain strings.
                    var j = Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(SaveHelper.RunPath));
                    return string.Join("\n", j.Properties().Where(p => p.Name == "RandomState" || p.Name.EndsWith("种子")).Select(p => p.Name + p.Value.ToString(Newtonsoft.Json.Formatting.None)));
                }
                (int, int, int) hpCrystals; string[] deck, hand, intents; int floor; Vector3 cursor; string[,] levels;
                using (var h = ToEvent(dataDir: dir))
                {
                    // Forces the next floor's first road to 山贼, so the road clicked after the
                    // events leads to that battle.
                    Run.Map.选关id = "山贼";
                    h.Click(Ev.Results[0]); // 出手相助: -6 HP, +30 碎银
                    // Waits until every result of the second event exists, since EndEvent picks
                    // one by index.
                    h.RunUntil(() => Ev.Id == "侍卫开场2" && Ev.Results.Count > 0 && Ev.Results.All(r => r != null), 10, "侍卫开场2");
                    h.EndEvent(0);
                    h.Click(Run.Map.Roads[0]); // RunManager.LoadLevel saves the run as it enters the battle
                    BattleTurn(h, "山贼");
                    hpCrystals = (Run.Player.CurHp, Run.Player.MaxHp, Run.Crystal);
                    // 74 is 80 less 出手相助's 6 HP, and the 129 crystals include its 30.
                    Assert.Equal((74, 80, 129), hpCrystals);
                    deck = Run.Deck.Select(c => c.Id).ToArray();
                    (floor, cursor, levels) = (Run.Map.CurrentFloor, Run.Map.Cursor.transform.localPosition, Run.Map.LevelId);
                    // Pairs each card id with its Card.No, so the restored hand must match in
                    // order and in which copy was drawn, not only in ids.
                    hand = B.Hand.Select(c => c.Id + c.CardView.Card.No).ToArray(); // drawn by the run's shuffle seed after the save
                    intents = B.Enemies.Select(e => e.GetCurSkill()).ToArray();

                    // Changed after the battle's save, so the second host sees these values only
                    // if 保存并退出 writes the profile too.
                    GameManager.Instance.SetExp("侍卫", 42); // the profile goes with 保存并退出 too
                    GameManager.Instance.killCount["野狗"] = 2;
                    h.Click(Run.SettingIcon); // 设置 → 保存并退出
                    Assert.True(SettingManager.Instance.IsShowed);
                    h.Click(SettingManager.Instance.SaveReturnBtn);
                    h.RunUntil(() => SceneManager.GetActiveScene().name == "Main" && MenuUp(), 30, "the main menu");
                    Assert.Equal("放弃这局游戏", Text(Menu.NewGameBtn));
                    Assert.Empty(EngineLoop.Exceptions);
                }

                // A second host on the same directory stands for a new start of the game.
                using (var h = new GameHost("Main", dir)) // the game started again on the same saves
                {
                    h.RunUntil(() => MenuUp() && Text(Menu.NewGameBtn) == "放弃这局游戏", 30, "the main page with a run to continue");
                    Assert.Equal((42, 2, 1), (GameManager.Instance.GetExps()[0], GameManager.Instance.killCount["野狗"], GameManager.Instance.PlayHistory.runs[0]));
                    // White marks a run to continue; it is gray when there is none, as the abandon
                    // test checks.
                    Assert.Equal(Color.white, Menu.ContinueBtn.GetComponent<TextMeshPro>().color);
                    // Read before Continue, so the comparison after loading checks the file that
                    // the re-entered battle rewrites.
                    var saved = Rolls();
                    h.Click(Menu.ContinueBtn); // GameManager.StartRun(true) → SaveHelper.LoadRun
                    // Also waits for the loading screen to close, so no snapshot is taken
                    // mid-load.
                    h.RunUntil(() => Run != null && B != null && B.LevelId == "山贼" && B.PlayerState == BattleState.Normal && B.CanEndTurn && B.Hand?.Count > 0
                                     && !GameManager.Instance.LoadingScreen.activeSelf, 30, "the saved battle");
                    Assert.Equal(("侍卫", "侍卫"), (GameManager.Instance.HeroId, Run.HeroColor));
                    Assert.Equal(hpCrystals, (Run.Player.CurHp, Run.Player.MaxHp, Run.Crystal));
                    Assert.Equal("74/80", Run.HpText.GetComponent<TextMeshPro>().text);
                    Assert.Equal(deck, Run.Deck.Select(c => c.Id));
                    Assert.Equal((floor, cursor), (Run.Map.CurrentFloor, Run.Map.Cursor.transform.localPosition));
                    Assert.Equal(levels, Run.Map.LevelId);
                    Assert.Equal(saved, Rolls()); // saved again on re-entering the battle, before its draws: the same generator states
                    Assert.Equal(hand, B.Hand.Select(c => c.Id + c.CardView.Card.No));
                    // Same intents as well as the same hand, since the restored generator states
                    // drive both.
                    Assert.Equal(intents, B.Enemies.Select(e => e.GetCurSkill()));
                    Assert.Contains(Run.Items, it => it.Id == "血饮刀");
                    Assert.Equal(new[] { "伤药" }, PotionManager.Instance.PotionBtns.Select(b => b.name));
                    Assert.Empty(EngineLoop.Exceptions);
                }
            }
            finally { try { System.IO.Directory.Delete(dir, true); } catch (System.IO.IOException) { } }
        }

        [Fact]
        public void AbandoningFromTheMainMenu_否KeepsTheRun_是EndsIt_ClearSaveWipesTheProfile()
        {
            using var h = ToEvent();
            // Leaves the run saved and returns to the main menu without clicking through the
            // settings.
            GameManager.Instance.ReturnFromRun(); // what 设置 → 保存并退出 does
            h.RunUntil(() => MenuUp() && Text(Menu.NewGameBtn) == "放弃这局游戏", 30, "the main page with a run");
            // GameObject.Find only finds active objects, so the hidden Root is reached through its
            // active parent's transform.
            var confirm = GameObject.Find("ConfirmationManager").transform.Find("Root").gameObject;

            h.Click(Menu.NewGameBtn); h.Run(0.2f); // 放弃这局游戏 → 否
            Assert.True(confirm.activeSelf);
            // 否 must close the dialog and keep both the run file and the continue button.
            h.Click(GameObject.Find("ConfirmationManager/Root/否")); h.Run(0.5f);
            Assert.True(SaveHelper.HasRun() && !confirm.activeSelf);
            Assert.Equal(("放弃这局游戏", Color.white), (Text(Menu.NewGameBtn), Menu.ContinueBtn.GetComponent<TextMeshPro>().color));

            h.Click(Menu.NewGameBtn); h.Run(0.2f); // → 是
            h.Click(GameObject.Find("ConfirmationManager/Root/是"));
            h.RunUntil(() => !SaveHelper.HasRun() && Text(Menu.NewGameBtn) == "开始游戏", 5, "the run abandoned");
            Assert.Equal(Color.gray, Menu.ContinueBtn.GetComponent<TextMeshPro>().color);
            // Single: abandoning is the only run recorded in this fresh profile.
            Assert.Equal(RunResult.Abandon, GameManager.Instance.PlayHistory.RunRecords.Single().result);

            GameManager.Instance.SetExp("侍卫", 120);
            // Written to disk first, so the clear below must wipe a stored profile and not only
            // the one in memory.
            SaveHelper.SaveProfile();
            h.Click(Menu.ClearSaveBtn); h.Run(0.2f); // SaveHelper.AbandonProfile, then a new profile
            Assert.Equal((0, 0), (GameManager.Instance.GetExp("侍卫"), GameManager.Instance.PlayHistory.RunRecords.Count));
            Assert.True(SaveHelper.HasProfile());
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void AbandoningInARunAsksFirst_是ShowsTheSummaryAndTheRunIsGone()
        {
            using var h = ToEvent();
            // The confirm dialog's Root, taken through the transform because it starts hidden.
            var confirm = BackConfirm.Instance.transform.Find("Root").gameObject;
            h.Click(Run.SettingIcon);
            h.Click(SettingManager.Instance.AbandonBtn); // BackConfirm: 否 keeps the run
            Assert.True(confirm.activeSelf);
            h.Click(BackConfirm.Instance.CancelBtn);
            // Cancelling leaves the settings panel open with the run still saved.
            Assert.True(!confirm.activeSelf && SaveHelper.HasRun() && SettingManager.Instance.IsShowed);

            h.Click(SettingManager.Instance.AbandonBtn);
            h.Click(BackConfirm.Instance.ConfirmBtn); // 是: SettingManager.AbandonGame
            h.RunUntil(() => Summary.ReturnBtn.activeInHierarchy && !SaveHelper.HasRun(), 10, "the summary");
            Assert.False(SettingManager.Instance.IsShowed);
            // The run's result and the summary's text both show an abandon, with the fail title.
            Assert.Equal((RunResult.Abandon, "放弃"), (Run.result, Text("SummaryPanel/Root/ResultInfo")));
            Assert.True(Summary.FailTitle.activeSelf);
            Assert.Equal(RunResult.Abandon, GameManager.Instance.PlayHistory.RunRecords.Single().result);
            h.Click(Summary.ReturnBtn);
            h.RunUntil(() => SceneManager.GetActiveScene().name == "Main" && MenuUp(), 30, "the main menu");
            Assert.Equal("开始游戏", Text(Menu.NewGameBtn));
            Assert.Empty(EngineLoop.Exceptions);
        }
    }
}
