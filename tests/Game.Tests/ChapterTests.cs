/*
 * Drives whole runs through GameHost (clicks, frames run, waits on conditions) to check what
 * follows a boss win: the next chapter's opening and map, the victory summary and credits after
 * chapter 3, the tower and its ending, and an achievement shown on the achievements page. Fight
 * puts a run at a chosen chapter and enters its first road's battle. After a win,
 * TakeTheDrawAndLeave is called before LeaveTheOpening, because the rewards panel must be closed
 * before the next chapter's opening event appears. Each test ends by asserting
 * EngineLoop.Exceptions is empty. The last test calls CombatHelper directly, without clicking
 * through the map.
 */
using System;
using System.Linq;
using DeckBuildingGame;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Game.Tests.GameHost;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    /// <summary>Playing past chapter 1 (RoadMap.NextStage), the run's end after chapter 3 or the tower (chapter 4),
    /// the ascension step the win opens, and an achievement earned in play on the achievements page.</summary>
    public class ChapterTests
    {
        /// <summary>
        /// Expression-bodied, so Instance is read again on every access instead of once; reads made
        /// after the return to the Main scene see whatever Instance is current then.
        /// </summary>
        static MainMenuManager Menu => MainMenuManager.Instance;
        static RunManager Run => RunManager.Instance;
        static Battle B => Battle.Instance;
        static CampManager Camp => CampManager.Instance;
        /// <summary>
        /// GameObject.Find only finds active objects and returns null otherwise, so reading Summary
        /// before the panel is up throws on GetComponent.
        /// </summary>
        static SummaryController Summary => GameObject.Find("SummaryPanel").GetComponent<SummaryController>();
        static string Text(GameObject g) => g.GetComponent<TMP_Text>().text;
        static string Text(string path) => Text(GameObject.Find(path));
        /// <summary>
        /// All four must hold before a menu click is safe: the manager exists, its init finished,
        /// the main page is active and the loading screen is hidden.
        /// </summary>
        static bool MenuUp() => Menu != null && Menu.InitFinished && Menu.MainPage.activeInHierarchy && !GameManager.Instance.LoadingScreen.activeSelf;

        /// <summary>Exceptions in frames, but the stand-in's: its Physics.Raycast ignores layer masks, so CardView.Update's
        /// raycast for the "Weapon" layer hits the hovered card or unit itself, whose transform.parent.parent is null (CardView.cs:1132).</summary>
        /// <summary>The first road made <paramref name="troop"/> in a run put at <paramref name="chapter"/>; its battle entered by a click.</summary>
        static GameHost Fight(string troop, int chapter)
        {
            // StageCnt is set after the map is reached but before the road is clicked, so the
            // battle and everything after its win belong to the given chapter.
            var h = ToMap(troop);
            Run.StageCnt = chapter; // a run at a later chapter
            // A fixed seed keeps the battle's shuffle the same on every run, so the win and the
            // reward draws can be asserted exactly.
            Run.战斗洗牌种子 = new System.Random(1);
            h.Click(Run.Map.Roads[0]);
            h.RunUntil(() => B.LevelId == troop && PlayersTurn(), 30, "the battle's first turn");
            return h;
        }
        /// <summary>A 大BOSS's rewards left for the next chapter: the 翡翠 draw taken (the skip waits for it), then 跳过.</summary>
        static string TakeTheDrawAndLeave(GameHost h)
        {
            // Every step waits on the panel's state before clicking, because the panel ignores
            // clicks while CanClick is false.
            h.RunUntil(() => Camp.IsShowed && Camp.CanClick, 10, "the reward panel");
            h.CampClick(Camp.DrawBtn);
            h.RunUntil(() => Run.CardPicking && DisplayManager.Instance.ListedCards.Count > 0, 5, "the card draw");
            // Every card offered by the draw must have rarity 4 in the data, not just the one that
            // is picked.
            Assert.All(DisplayManager.Instance.ListedCards, c => Assert.Equal(4, DataManager.Instance.Get<Card_>(c.Id).Rarity));
            // The short run lets the listed cards finish appearing before the first is clicked.
            h.Run(0.4f);
            var card = DisplayManager.Instance.ListedCards[0].Id;
            h.Click(DisplayManager.Instance.ListedCards[0].CardView.gameObject);
            h.RunUntil(() => !Run.CardPicking, 5, "the pick");
            // Each check sleeps 2 ms, so wall-clock time passes between checks as well as frames.
            h.RunUntil(() => { System.Threading.Thread.Sleep(2); return Camp.CanClick; }, 5, "the panel");
            h.CampClick(Camp.SkipBtn);
            // The picked card's id is returned so callers can assert which card the seeded draw
            // gave.
            return card;
        }

        /// <summary>The chapter's opening event (Hero_.DefaultEvent[StageCnt-1]) left by its one road, 【上路】.</summary>
        static void LeaveTheOpening(GameHost h, string id)
        {
            // Waits for the opening event with this id and for its first result button to be
            // active, since a click on an inactive button does nothing.
            h.RunUntil(() => Ev != null && Ev.Id == id && Ev.Results?.Count > 0 && Ev.Results[0].activeInHierarchy, 30, id);
            h.Run(0.5f);
            h.Click(Ev.Results[0]);
            // The map counts as open only once road picking has started and every road is active;
            // the extra run below lets it settle.
            h.RunUntil(() => Run.Map.RoadPicking && Run.Map.Roads.Count > 0 && Run.Map.Roads.All(r => r.activeInHierarchy), 10, "the open map");
            h.Run(0.3f);
        }

        [Fact]
        public void TheFirstChaptersBossWon_TheRewardsLeadToTheSecondChaptersOpeningEvent_ThenItsMap()
        {
            using var h = EnterBattle("蛇妖");
            h.Win();
            // The inner core is clicked only after its BoxCollider is enabled, because clicks land
            // on colliders.
            h.RunUntil(() => Run.Relic != null && Run.Relic.GetComponent<BoxCollider>().enabled, 10, "the inner core");
            h.Click(Run.Relic);
            var relics = RelicManager.Instance;
            // Waits until every 心法 offer is active, then takes the first.
            h.RunUntil(() => relics.isChoosing && relics.relicList.All(r => r.activeSelf), 5, "the 心法 offers");
            h.Run(0.4f);
            h.Click(relics.relicList[0]);
            var card = TakeTheDrawAndLeave(h);
            Assert.Equal("血饮斩", card); // 侍卫's 翡翠 card
            Assert.Equal(1, GameManager.Instance.UnlockStep); // 巫女 and 龙妹 are free now

            // After the rewards are skipped, the run should move into chapter 2's opening event
            // without any further clicks.
            h.RunUntil(() => Ev != null && Ev.Id == "第二章开场" && Ev.Results?.Count > 0 && Ev.Results[0].activeInHierarchy, 30, "the second chapter's opening");
            Assert.Equal(2, Run.StageCnt);
            Assert.Equal("洪水河", Text(Run.UnknownMapNode.transform.Find("Title").gameObject));
            LeaveTheOpening(h, "第二章开场");
            Assert.Equal(0, Run.Map.CurrentFloor);
            Assert.Equal("河神", Run.Map.BossId);
            // LevelId is indexed by floor, then road; floors 4 and 9 both hold chapter-2 troops of
            // type BOSS.
            var level = DataManager.Instance.Get<Troop_>(Run.Map.LevelId[4, 0]);
            Assert.Equal((2, "BOSS"), (level.Chapter, level.Type)); // the chapter's two 头目
            Assert.Equal((2, "BOSS"), (DataManager.Instance.Get<Troop_>(Run.Map.LevelId[9, 0]).Chapter, DataManager.Instance.Get<Troop_>(Run.Map.LevelId[9, 0]).Type));
            // Each floor-0 road is either a chapter-2 troop or, when no troop matches the id with
            // its trailing '+' removed, an InEvent_; a null from Get is read as "not a troop".
            foreach (var id in Enumerable.Range(0, Run.Map.Roads.Count).Select(i => Run.Map.LevelId[0, i]))
            {
                var t = DataManager.Instance.Get<Troop_>(id.TrimEnd('+'), false);
                Assert.True(t == null ? DataManager.Instance.Get<InEvent_>(id, false) != null : t.Chapter == 2, id);
            }

            // Picks the first road whose id names a troop, so the click starts a battle rather
            // than an event.
            h.Click(Run.Map.Roads.First(r => DataManager.Instance.Get<Troop_>(Run.Map.LevelId[0, Run.Map.Roads.IndexOf(r)].TrimEnd('+'), false) != null));
            // B.LevelId still holds 蛇妖 from the first battle, so the wait checks that it has
            // changed.
            h.RunUntil(() => B.LevelId != "蛇妖" && PlayersTurn(), 30, "a second-chapter battle");
            Assert.Equal(2, DataManager.Instance.Get<Troop_>(B.LevelId).Chapter);
            Assert.Empty(EngineLoop.Exceptions);
        }
        [Fact]
        public void TheThirdChaptersBossWon_VictorySummaryEndingCreditsMainMenu_TheNextAscensionStepOpensOnTheHeroPage()
        {
            using var h = Fight("狼王", 3);
            Assert.Equal((3, "大BOSS", "3_B_狼王"), (B.Config.Chapter, B.Config.Type, B.Config.Monster1));
            h.Win();
            // Summary is reached only once the ascension panel is active and no saved run remains.
            h.RunUntil(() => Summary.AscesionPanel.activeSelf && !SaveHelper.HasRun(), 30, "the summary");
            Assert.Equal(RunResult.Victory, Run.result);
            Assert.True(Summary.VicTitle.activeSelf);
            Assert.Equal("击败了狼王", Text("SummaryPanel/Root/ResultInfo"));
            Assert.Equal("妖气值1", Text("SummaryPanel/Root/AscesionPanel/UnlockAscession"));

            // Return leads to the ending picture first; the summary's HeroLine becomes active once
            // that picture's line is shown.
            h.Click(Summary.ReturnBtn); // the chapter-3 ending picture, then the credits
            h.RunUntil(() => { System.Threading.Thread.Sleep(5); return Summary.HeroLine.gameObject.activeSelf; }, 30, "the ending's line"); // Task.Delay: real time
            Assert.Equal("完结第三章侍卫", Summary.EndingScene.GetComponent<SpriteRenderer>().sprite.name);
            h.Run(0.1f);
            h.Click(Summary.EndingScene);
            h.RunUntil(() => { System.Threading.Thread.Sleep(5); return Object.FindObjectOfType<CreditController>()?.transform.Find("Root").gameObject.activeSelf == true; }, 30, "the credits");
            h.Run(1);
            var credits = Object.FindObjectOfType<CreditController>();
            // Space is held through 1.2 seconds of frames, then released; holding it is what skips
            // the credits.
            UnityEngine.Input.PressKey(KeyCode.Space); h.Run(1.2f); UnityEngine.Input.ReleaseKey(KeyCode.Space); // held: skipped
            h.Run(0.3f);
            // The reference from before the skip is used; a destroyed credits object compares
            // equal to null in Unity.
            Assert.True(credits == null || !credits.transform.Find("Root").gameObject.activeSelf); // long before its 25 seconds
            h.RunUntil(() => SceneManager.GetActiveScene().name == "Main" && MenuUp(), 30, "the main menu");

            h.Click(Menu.NewGameBtn);
            // Waits for IsBtnClicked to clear as well, so the hero page's own state is read after
            // the click has been handled.
            h.RunUntil(() => Menu.HeroPage.activeInHierarchy && !Menu.IsBtnClicked, 5, "the hero page");
            Assert.Equal("侍卫", GameManager.Instance.HeroId);
            Assert.True(Menu.AscensionCtrl.transform.Find("Root").gameObject.activeSelf);
            Assert.Equal("妖气值：1", Text(Menu.AscensionCtrl.Level.gameObject)); // the next step is chosen
            // Both the first hero's ascension level and step are 1 after the win.
            Assert.Equal((1, 1), (GameManager.Instance.AscensionLevels[0], GameManager.Instance.AscensionSteps[0]));
            Assert.True(Menu.FourthUnlocked.activeSelf); // and the tower opens
            Assert.Empty(EngineLoop.Exceptions);
        }
        [Fact]
        public void WithTheTowerKeys_TheThirdChaptersBossLeadsToTheTower_ItsBossEndsTheRunWithTheEndingAndCredits()
        {
            using var h = Fight("狼王", 3);
            // With the keys set, the same boss win as in the previous test leads to the rewards
            // panel instead of the summary.
            GameManager.Instance.SetCanTower(9); // seven keys picked up over the chapters (GameManager.GetKey)
            h.Win();
            // The seeded draw gives the same card as after chapter 1, since the seed and hero are
            // the same.
            Assert.Equal("血饮斩", TakeTheDrawAndLeave(h)); // no summary: the run goes on
            Assert.NotEqual(RunResult.Victory, Run.result);

            h.RunUntil(() => Ev != null && Ev.Id == "第四章开场" && Ev.Results?.Count > 0 && Ev.Results[0].activeInHierarchy, 30, "the tower's opening");
            Assert.Equal(4, Run.StageCnt);
            Assert.Equal("剑魔", Run.Map.BossId);
            // Column 0 of the tower's first six floors, in order; the boss is the seventh floor,
            // matching "0/7" below.
            Assert.Equal(new[] { "蝎王", "Buddhist", "猴王", "Buddhist", "Shop", "守卫的遗物1" }, Enumerable.Range(0, 6).Select(i => Run.Map.LevelId[i, 0]));
            LeaveTheOpening(h, "第四章开场");
            Assert.Equal("0/7", Run.Map.LevelCnt.text); // the tower has seven floors
            Assert.Single(Run.Map.Roads);
            Assert.Equal("蝎王", Run.Map.LevelId[0, 0]);

            // Setting floor 5 then advancing skips the fights on the floors below, leaving the
            // boss as the single road.
            Run.Map.CurrentFloor = 5; Run.Map.NextFloor(); // the tower climbed to its top
            h.Run(0.5f);
            Assert.Equal("剑魔", Text(Run.Map.Roads.Single().transform.Find("Name").gameObject));
            // Re-seeded before this battle as well, so the second win plays out the same on every
            // run.
            Run.战斗洗牌种子 = new System.Random(1);
            h.Click(Run.Map.Roads[0]);
            h.RunUntil(() => B.LevelId == "剑魔" && PlayersTurn(), 30, "the tower's boss");
            Assert.Equal("4_B_剑魔", B.Config.Monster1);
            h.Win();
            // In the tower the order is reversed from chapter 3: ending animation, credits, last
            // picture, then the victory summary.
            h.RunUntil(() => { System.Threading.Thread.Sleep(5); return Summary.EndingAnimation.activeSelf; }, 30, "the ending animation");
            Assert.Equal(RunResult.Victory, Run.result);
            // The finished run leaves no saved run behind.
            Assert.False(SaveHelper.HasRun());
            Assert.Equal("完结第四章侍卫2", Summary.EndingAnimation.transform.Find("2").GetComponent<SpriteRenderer>().sprite.name);
            h.RunUntil(() => { System.Threading.Thread.Sleep(5); return Object.FindObjectOfType<CreditController>()?.transform.Find("Root").gameObject.activeSelf == true; }, 30, "the credits");
            h.Run(1);
            UnityEngine.Input.PressKey(KeyCode.Space); h.Run(1.2f); UnityEngine.Input.ReleaseKey(KeyCode.Space); // held: skipped
            h.RunUntil(() => { System.Threading.Thread.Sleep(5); return Summary.HeroLine.gameObject.activeSelf; }, 30, "the last picture");
            Assert.Equal("完结第四章侍卫4", Summary.EndingScene.GetComponent<SpriteRenderer>().sprite.name);
            h.Click(Summary.EndingScene);
            h.RunUntil(() => { System.Threading.Thread.Sleep(5); return Summary.ReturnBtn.activeInHierarchy; }, 30, "the victory summary");
            Assert.True(Summary.VicTitle.activeSelf);
            Assert.Equal("击败了剑魔", Text("SummaryPanel/Root/ResultInfo"));
            h.Click(Summary.ReturnBtn);
            h.RunUntil(() => SceneManager.GetActiveScene().name == "Main" && MenuUp(), 30, "the main menu");
            Assert.Empty(EngineLoop.Exceptions);
        }
        [Fact]
        public void AnAchievementEarnedInPlay_ABossBeaten_ShowsAchievedOnTheAchievementsPage()
        {
            // The chapter-2 fight is entered directly, with the statistic checked at 0 first, so
            // the later 1 comes from this win.
            using var h = Fight("鱼人守卫", 2); // 2_R_鱼人守卫: AchievementManager's 打败盾哥
            Assert.Equal(0, SteamUserStats.GetStatInt("Stat_打败盾哥"));
            h.Win();
            // The statistic and achievement are asserted right after Win, with no wait, so both
            // are set by the time the battle is won.
            Assert.Equal(1, SteamUserStats.GetStatInt("Stat_打败盾哥"));
            Assert.Contains(SteamUserStats.Achievements, a => a.Identifier == "打败盾哥" && a.State);
            h.RunUntil(() => Run.Relic != null && Run.Relic.GetComponent<BoxCollider>().enabled, 10, "the inner core");
            // Saving and quitting through the settings reaches the Main scene without finishing
            // the run.
            h.Click(Run.SettingIcon); // 设置 → 保存并退出
            h.Click(SettingManager.Instance.SaveReturnBtn);
            h.RunUntil(() => SceneManager.GetActiveScene().name == "Main" && MenuUp(), 30, "the main menu");

            h.Click(Menu.btnRunStat); h.Run(0.2f);
            var items = GameObject.Find("HistoryPageManager/AllStat/AchievementList").GetComponentsInChildren<StatUIAchievementManager>();
            var all = DataManager.Instance.GetAll<Achievement_>().Select(a => a.id).ToList();
            // The page has one item per Achievement_ in data order, so an achievement's index in
            // the data list finds its item.
            Assert.Equal(all.Count, items.Length);
            var won = items[all.IndexOf("打败盾哥")].transform;
            Assert.True(won.Find("Achieved").gameObject.activeSelf && !won.Find("Locked").gameObject.activeSelf);
            Assert.Equal("打败盾哥", won.Find("Achieved").GetComponent<SpriteRenderer>().sprite.name);
            // 打败河神 is not earned by this run, so its item must show only the locked sprite.
            var locked = items[all.IndexOf("打败河神")].transform; // one not earned
            Assert.True(locked.Find("Locked").gameObject.activeSelf && !locked.Find("Achieved").gameObject.activeSelf);
            Assert.Equal("打败河神_未解锁", locked.Find("Locked").GetComponent<SpriteRenderer>().sprite.name);
            // Pointing at the item without clicking shows its tooltip with name and description on
            // two lines.
            UnityEngine.Input.SetPointer(won.gameObject); h.Run(0.1f); // hover: name and description
            Assert.Equal("打败盾哥\n打败鱼人守卫", Text(won.Find("Tooltip/Text").gameObject));
            Assert.Equal("1", Text("HistoryPageManager/AllStat/Stats/总计/局数")); // all-time statistics beside them: this run

            h.Click(GameObject.Find("HistoryPageManager/ReturnBtn")); h.Run(0.2f);
            // After return, Find gives null because AllStat is no longer active.
            Assert.Null(GameObject.Find("HistoryPageManager/AllStat"));
            Assert.Empty(EngineLoop.Exceptions);
        }
        [Fact]
        public void AChaptersBattlesRunOut_TheMapFallsBackToTroop3201_AndTakingTheLastOneDoesNotThrow()
        {
            // No troop is given, so only the map is reached; the battles are taken straight from
            // CombatHelper.
            using var h = ToMap();
            var used = new System.Collections.Generic.HashSet<string>();
            string id;
            // Each non-fallback id is marked chosen with its troop, found with the trailing '+'
            // removed, until GetCombatId can only return "3201".
            while ((id = CombatHelper.GetCombatId(0, 3, used)) != "3201") // each road shown takes one, each pick takes its troop's copies
                CombatHelper.UpdateChosen(0, 3, DataManager.Instance.Get<Troop_>(id.TrimEnd('+')));
            Assert.Equal("", DataManager.Instance.Get<Troop_>("3201").Type); // the fallback is a plain battle
            // Marking the fallback chosen when no list is left must not throw; the assert below
            // also checks no exception was logged in frames.
            CombatHelper.UpdateChosen(0, 3, DataManager.Instance.Get<Troop_>("3201")); // no list left: nothing to take
            Assert.Empty(EngineLoop.Exceptions);
        }
    }
}
