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
    /// <summary>Issue 19: playing past chapter 1 (RoadMap.NextStage), the run's end after chapter 3 or the tower (chapter 4),
    /// the ascension step the win opens, and an achievement earned in play on the achievements page.</summary>
    public class ChapterTests
    {
        static MainMenuManager Menu => MainMenuManager.Instance;
        static RunManager Run => RunManager.Instance;
        static Battle B => Battle.Instance;
        static CampManager Camp => CampManager.Instance;
        static SummaryController Summary => GameObject.Find("SummaryPanel").GetComponent<SummaryController>();
        static string Text(GameObject g) => g.GetComponent<TMP_Text>().text;
        static string Text(string path) => Text(GameObject.Find(path));
        static bool MenuUp() => Menu != null && Menu.InitFinished && Menu.MainPage.activeInHierarchy && !GameManager.Instance.LoadingScreen.activeSelf;

        /// <summary>Exceptions in frames, but the stand-in's: its Physics.Raycast ignores layer masks, so CardView.Update's
        /// raycast for the "Weapon" layer hits the hovered card or unit itself, whose transform.parent.parent is null (CardView.cs:1132).</summary>
        static System.Collections.Generic.IEnumerable<Exception> Unexpected() =>
            EngineLoop.Exceptions.Where(e => !(e is NullReferenceException && e.StackTrace.Contains("CardView.Update()")));

        /// <summary>The first road made <paramref name="troop"/> in a run put at <paramref name="chapter"/>; its battle entered by a click.</summary>
        static GameHost Fight(string troop, int chapter)
        {
            var h = ToMap(troop);
            Run.StageCnt = chapter; // a run at a later chapter
            Run.战斗洗牌种子 = new System.Random(1);
            h.Click(Run.Map.Roads[0]);
            h.RunUntil(() => B.LevelId == troop && PlayersTurn(), 30, "the battle's first turn");
            return h;
        }

        /// <summary>The last blow as the player plays it: the enemy left 1 hp, a 砍 picked up by its key, aimed, struck with Return.</summary>
        static void Win(GameHost h)
        {
            var enemy = B.Enemies.Single();
            enemy.CurHp = 1;
            h.Key(KeyCode.Alpha1 + B.Hand.FindIndex(c => c.Id == "砍"));
            Input.SetPointer(enemy.UnitView.GetComponentInChildren<BoxCollider>().gameObject);
            h.Run(0.3f);
            h.Key(KeyCode.Return);
            h.RunUntil(() => B.PlayerState == BattleState.End, 10, "the win");
        }

        static void CampClick(GameHost h, GameObject btn)
        {
            h.Click(btn);
            h.RunUntil(() => { System.Threading.Thread.Sleep(2); return Camp.CanClick; }, 5, "the panel's next click");
        }

        /// <summary>A 大BOSS's rewards left for the next chapter: the 翡翠 draw taken (the skip waits for it), then 跳过.</summary>
        static string TakeTheDrawAndLeave(GameHost h)
        {
            h.RunUntil(() => Camp.IsShowed && Camp.CanClick, 10, "the reward panel");
            CampClick(h, Camp.DrawBtn);
            h.RunUntil(() => Run.CardPicking && DisplayManager.Instance.ListedCards.Count > 0, 5, "the card draw");
            Assert.All(DisplayManager.Instance.ListedCards, c => Assert.Equal(4, DataManager.Instance.Get<Card_>(c.Id).Rarity));
            h.Run(0.4f);
            var card = DisplayManager.Instance.ListedCards[0].Id;
            h.Click(DisplayManager.Instance.ListedCards[0].CardView.gameObject);
            h.RunUntil(() => !Run.CardPicking, 5, "the pick");
            h.RunUntil(() => { System.Threading.Thread.Sleep(2); return Camp.CanClick; }, 5, "the panel");
            CampClick(h, Camp.SkipBtn);
            return card;
        }

        /// <summary>The chapter's opening event (Hero_.DefaultEvent[StageCnt-1]) left by its one road, 【上路】.</summary>
        static void LeaveTheOpening(GameHost h, string id)
        {
            h.RunUntil(() => Ev != null && Ev.Id == id && Ev.Results?.Count > 0 && Ev.Results[0].activeInHierarchy, 30, id);
            h.Run(0.5f);
            h.Click(Ev.Results[0]);
            h.RunUntil(() => Run.Map.RoadPicking && Run.Map.Roads.Count > 0 && Run.Map.Roads.All(r => r.activeInHierarchy), 10, "the open map");
            h.Run(0.3f);
        }

        [Fact]
        public void TheFirstChaptersBossWon_TheRewardsLeadToTheSecondChaptersOpeningEvent_ThenItsMap()
        {
            using var h = EnterBattle("蛇妖");
            Win(h);
            h.RunUntil(() => Run.Relic != null && Run.Relic.GetComponent<BoxCollider>().enabled, 10, "the inner core");
            h.Click(Run.Relic);
            var relics = RelicManager.Instance;
            h.RunUntil(() => relics.isChoosing && relics.relicList.All(r => r.activeSelf), 5, "the 心法 offers");
            h.Run(0.4f);
            h.Click(relics.relicList[0]);
            var card = TakeTheDrawAndLeave(h);
            Assert.Equal("血饮斩", card); // 侍卫's 翡翠 card
            Assert.Equal(1, GameManager.Instance.UnlockStep); // 巫女 and 龙妹 are free now

            h.RunUntil(() => Ev != null && Ev.Id == "第二章开场" && Ev.Results?.Count > 0 && Ev.Results[0].activeInHierarchy, 30, "the second chapter's opening");
            Assert.Equal(2, Run.StageCnt);
            Assert.Equal("洪水河", Text(Run.UnknownMapNode.transform.Find("Title").gameObject));
            LeaveTheOpening(h, "第二章开场");
            Assert.Equal(0, Run.Map.CurrentFloor);
            Assert.Equal("河神", Run.Map.BossId);
            var level = DataManager.Instance.Get<Troop_>(Run.Map.LevelId[4, 0]);
            Assert.Equal((2, "BOSS"), (level.Chapter, level.Type)); // the chapter's two 头目
            Assert.Equal((2, "BOSS"), (DataManager.Instance.Get<Troop_>(Run.Map.LevelId[9, 0]).Chapter, DataManager.Instance.Get<Troop_>(Run.Map.LevelId[9, 0]).Type));
            foreach (var id in Enumerable.Range(0, Run.Map.Roads.Count).Select(i => Run.Map.LevelId[0, i]))
            {
                var t = DataManager.Instance.Get<Troop_>(id.TrimEnd('+'), false);
                Assert.True(t == null ? DataManager.Instance.Get<InEvent_>(id, false) != null : t.Chapter == 2, id);
            }

            h.Click(Run.Map.Roads.First(r => DataManager.Instance.Get<Troop_>(Run.Map.LevelId[0, Run.Map.Roads.IndexOf(r)].TrimEnd('+'), false) != null));
            h.RunUntil(() => B.LevelId != "蛇妖" && PlayersTurn(), 30, "a second-chapter battle");
            Assert.Equal(2, DataManager.Instance.Get<Troop_>(B.LevelId).Chapter);
            Assert.Empty(Unexpected());
        }
    }
}
