/*
 * Drives the main menu's codex and run-history screens through a GameHost. Each test waits for the
 * main page, then clicks or pads its way in, and checks what the screens show against
 * DataManager's tables and GameManager's records. Before opening a screen, the tests set
 * GameManager state directly: killCount, PlayHistory.RunRecords or GamepadCanUsed. The checks that
 * follow expect the screen to show those values, and each test ends by asserting that EngineLoop
 * caught no exception.
 */
using System.Linq;
using DeckBuildingGame;
using Steamworks;
using TMPro;
using UnityEngine;
using Xunit;
using static Game.Tests.GameHost;

namespace Game.Tests
{
    /// <summary>The main menu's screens: the codex, the run history, the achievements and all-time statistics.</summary>
    public class MenuScreensTests
    {
        static MainMenuManager Menu => MainMenuManager.Instance;
        static GameObject Go(string path) => GameObject.Find(path);
        static string Text(GameObject g) => g.GetComponent<TMP_Text>().text;
        /// <summary>
        /// Gives the card ids of every CardView under the codex list, in hierarchy order. A locked
        /// card reports the id 侍卫未解锁 rather than its own, as the first test expects.
        /// </summary>
        static string[] ShownCards() => CodexManager.Instance.rootCardView.GetComponentsInChildren<CardView>().Select(v => v.Card.Id).ToArray();

        [Fact]
        public void Codex_CardListHoldsTheHerosCardRowsWithLockedPlaceholders_MonsterPageShowsItsSkills()
        {
            using var h = new GameHost();
            h.RunUntil(MenuUp, 30, "the main page");
            var cm = CodexManager.Instance;
            GameManager.Instance.killCount["野狗"] = 2; // met in play (Unit.MeetCount, killed twice); 山贼 met, never killed
            GameManager.Instance.killCount["山贼"] = 0;

            h.Click(Menu.CodexBtn); h.Run(0.5f);
            h.Click(Go("CodexManager/CategoryMenu/牌组")); h.Run(0.5f);
            // The locked ids from GetInvalidCardList(0) are the ones the list must show as 侍卫未解锁.
            // rows is the expected order: the hero's cards with no '+' in the id and Rarity 0 or
            // above, sorted by Rarity. LINQ's OrderBy is stable, so ties keep DataManager's order.
            var locked = StringHelper.GetInvalidCardList(0);
            var rows = DataManager.Instance.GetAll<Card_>().Where(c => c.CardColor == "侍卫" && !c.id.Contains("+") && c.Rarity >= 0).OrderBy(c => c.Rarity).Select(c => c.id).ToList();
            Assert.Contains("灵魂收割", locked); // HeroLevel_ 侍卫3, above a new profile's level 1
            Assert.Equal(rows.Select(id => locked.Contains(id) ? "侍卫未解锁" : id), ShownCards());
            Assert.Equal("侍卫 卡牌表", Text(Go("CodexManager/TooltipCard")));

            float y = cm.rootCardView.transform.position.y; // the wheel rolls the list
            // A roll of -1 must raise the list, so its y after 0.2 s has to be above the y taken
            // before it.
            Input.Scroll(-1); h.Run(0.2f);
            Assert.True(cm.rootCardView.transform.position.y > y);

            h.Click(Go("CodexManager/CodexPage/HeroBtn/道士")); h.Run(0.5f);
            var daoshi = ShownCards();
            // For 道士 only the count is checked, not which cards are locked. The ids are kept so
            // the detail opened below can be matched against the first one.
            Assert.Equal(DataManager.Instance.GetAll<Card_>().Count(c => c.CardColor == "道士" && !c.id.Contains("+") && c.Rarity >= 0), daoshi.Length);
            Assert.True(Go("CodexManager/CodexPage/HeroBtn/道士/Picked").activeSelf);

            var first = cm.rootCardView.GetComponentsInChildren<CardView>().First();
            h.Click(first.transform.Find("White").gameObject); h.Run(0.2f); // the card's rarity gem opens its detail
            Assert.True(CardInfoManager.Instance.IsShowed);
            Assert.Equal(daoshi[0], CardInfoManager.Instance.ShowedCard.Id);
            // Escape closes the detail but leaves the codex open. returnBtn then hides the codex
            // and removes every CardView, so ShownCards comes back empty.
            h.Key(KeyCode.Escape); h.Run(0.2f);
            Assert.False(CardInfoManager.Instance.IsShowed);
            h.Click(cm.returnBtn); h.Run(0.5f);
            Assert.False(cm.isShowing);
            Assert.Empty(ShownCards());

            h.Click(Menu.CodexBtn); h.Run(0.5f);
            h.Click(Go("CodexManager/CategoryMenu/妖怪")); h.Run(0.5f);
            // The tiles must match the Codex_ rows one for one and in table order. 大野猪 has no
            // killCount entry, so it shows its 头像 问号 child.
            var tiles = cm.rootMonsterView.GetComponentsInChildren<Monster>();
            Assert.Equal(DataManager.Instance.GetAll<Codex_>().Select(c => c.id), tiles.Select(t => t.config.id));
            Assert.True(tiles.Single(t => t.config.id == "大野猪").transform.Find("头像 问号").gameObject.activeSelf); // never met
            h.Click(tiles.Single(t => t.config.id == "野狗").gameObject); h.Run(0.2f);
            var page = cm.Monsters;
            Assert.True(page.activeSelf);
            Assert.Equal("野狗", Text(Go("CodexManager/Monsters/名称")));
            Assert.Equal("降伏 2", Text(Go("CodexManager/Monsters/击杀数")));
            Assert.Equal("扑咬", Text(Go("CodexManager/Monsters/技能1")));
            // GameObject.Find returns only active objects, so these nulls mean 野狗 shows no second
            // skill slot and no button back to an earlier monster.
            Assert.Null(Go("CodexManager/Monsters/技能2"));
            Assert.Null(Go("CodexManager/Monsters/PrevBtn")); // the first one met
            // NextBtn lands on 山贼, the other monster given a killCount entry above.
            h.Click(Go("CodexManager/Monsters/NextBtn")); h.Run(0.2f);
            Assert.Equal("山贼", Text(Go("CodexManager/Monsters/名称")));
            Assert.Equal(new[] { "乱掷", "收税" }, new[] { "技能1", "技能2" }.Select(s => Text(Go("CodexManager/Monsters/" + s))));
            UnityEngine.Input.SetPointer(Go("CodexManager/Monsters/技能2")); h.Run(0.1f); // hover a skill: its description
            Assert.Equal("夺走10碎银", Text(Go("CodexManager/Monsters/技能2/SkillDescription/Text")));
            // ReturnBtn closes only the monster page; the tile grid and the codex return button
            // stay up.
            h.Click(Go("CodexManager/Monsters/ReturnBtn")); h.Run(0.2f);
            Assert.False(page.activeSelf);
            Assert.True(cm.rootMonsterView.activeSelf && cm.returnBtn.activeSelf);
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void History_AnAbandonedRunComesFirstWithItsDeck_TenRunsAPage()
        {
            using var h = new GameHost();
            h.RunUntil(MenuUp, 30, "the main page");
            h.Click(Menu.NewGameBtn); h.Run(0.5f);
            h.Click(Menu.RockBtn); // 侍卫 sets out: the run is saved as it starts
            // The run must be saved and its first event showing before ReturnFromRun. This ensures
            // the main page offers 放弃这局游戏 and that the deck read here is the one the record keeps.
            h.RunUntil(() => SaveHelper.HasRun() && RunManager.Instance?.UnknownMapNode?.GetComponent<DeckBuildingGame.Event>()?.Results?.Count > 0, 30, "the run's first event");
            var deck = RunManager.Instance.Deck.Select(c => c.Id).ToList();
            GameManager.Instance.ReturnFromRun(); // what 设置 → 保存并退出 does
            h.RunUntil(() => MenuUp() && Text(Menu.NewGameBtn) == "放弃这局游戏", 30, "back on the main page");

            h.Click(Menu.NewGameBtn); h.Run(0.2f); // 放弃这局游戏 → 是
            h.Click(Go("ConfirmationManager/Root/是"));
            h.RunUntil(() => !SaveHelper.HasRun(), 5, "the run abandoned");
            // Abandoning writes one record holding RunResult.Abandon, the hero and the deck.
            var recs = GameManager.Instance.PlayHistory.RunRecords;
            var rec = Assert.Single(recs);
            Assert.Equal((RunResult.Abandon, "侍卫"), (rec.result, rec.heroColor));
            Assert.Equal(deck, rec.deck);
            // The inserts go in at indices 0 to 10, so the list reads 100 through 110 with the
            // abandoned run last. The page lists runs reversed, which is why the first rows
            // expected are 0, 110 and 109. Twelve records at ten a page give 1 / 2, and page 2
            // holds two rows.
            for (int i = 0; i < 11; i++) { var older = rec; older.score = 100 + i; recs.Insert(i, older); } // twelve runs, the abandoned one newest

            h.Click(Menu.ChallengeBtn); h.Run(0.5f);
            h.Click(Go("ChallengeManager/CategoryMenu/HistoryBtn"));
            var hp = HistoryPageManager.Instance;
            h.RunUntil(() => hp.isShowingRun, 2, "the history page");
            var list = Go("HistoryPageManager/Run/InfoList").transform;
            Assert.Equal(10, list.childCount);
            Assert.Equal("1 / 2", Text(Go("HistoryPageManager/Run/PageCnt")));
            Assert.Equal(new[] { "0", "110", "109" }, Enumerable.Range(0, 3).Select(i => Text(list.GetChild(i).Find("Score").gameObject)));
            // The list row shows 失败 for this run, while its info page below shows 放弃.
            Assert.Equal("失败", Text(list.GetChild(0).Find("Result").gameObject));
            h.Click(Go("HistoryPageManager/Run/RightBtn")); h.Run(0.1f);
            Assert.Equal(("2 / 2", 2), (Text(Go("HistoryPageManager/Run/PageCnt")), list.childCount));
            h.Click(Go("HistoryPageManager/Run/LeftBtn")); h.Run(0.1f);

            h.Click(list.GetChild(0).gameObject); h.Run(0.1f); // the newest run's page: its deck
            Assert.True(hp.isShowingInfo);
            Assert.Equal(("侍卫", "放弃"), (Text(Go("HistoryPageManager/Info/Hero")), Text(Go("HistoryPageManager/Info/Result"))));
            var items = Go("HistoryPageManager/Info/CardRoot/DeckList").GetComponentsInChildren<StatUICardItem>();
            var shown = items.Select(i => (Text(i.transform.Find("Name").gameObject), Text(i.transform.Find("Count").gameObject)));
            // Each StatUICardItem stands for one distinct card, with its Card_.CardName and "x"
            // plus its number of copies in the deck. Both sides are sorted by name because the
            // page's own order is not checked.
            Assert.Equal(deck.GroupBy(id => id).Select(g => (DataManager.Instance.Get<Card_>(g.Key).CardName, "x" + g.Count())).OrderBy(x => x.CardName),
                         shown.OrderBy(x => x.Item1));
            Assert.Equal(rec.relic.Count, Go("HistoryPageManager/Info/RelicList").transform.childCount);

            h.Click(hp.transform.Find("ReturnBtn").gameObject); h.Run(0.1f); // back to the list, then to the menu
            Assert.True(hp.isShowingRun && !hp.isShowingInfo);
            h.Click(hp.transform.Find("ReturnBtn").gameObject); h.Run(0.1f);
            // After the second return the Run panel is inactive, so GameObject.Find no longer
            // finds it.
            Assert.False(hp.isShowingRun || Go("HistoryPageManager/Run") != null);
            Assert.Equal(MainMenuManager.SelectedState.MenuSelected, Menu.selectedState);
            Assert.Empty(EngineLoop.Exceptions);
        }

        /// <summary>By pad (GamepadCanUsed ticked) with no run on record: the empty list, and East goes back to the menu.</summary>
        [Fact]
        public void History_EmptyIsLeftByPad()
        {
            using var h = new GameHost();
            h.RunUntil(MenuUp, 30, "the main page");
            // Set directly here, not ticked in the settings as CustomScreenWithPadTicked does.
            GameManager.Instance.GamepadCanUsed = true;
            h.Click(Menu.ChallengeBtn); h.Run(0.5f);
            h.Click(Go("ChallengeManager/CategoryMenu/HistoryBtn"));
            var hp = HistoryPageManager.Instance;
            h.RunUntil(() => hp.isShowingRun, 2, "the history page");
            Pad("dpad/down"); h.Run(0.2f); // controller mode on
            Pad("buttonEast"); h.Run(0.2f);
            Assert.False(hp.isShowingRun);
            Assert.Empty(EngineLoop.Exceptions);
        }
    }
}
