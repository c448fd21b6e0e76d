/*
 * Plays the challenge menu's modes end to end through GameHost. StartMain waits for a main page
 * with no saved run, Challenge opens the category menu when needed and clicks one button, and
 * RunUntilRunStarted waits for a started run's opening event. CustomRun builds a custom run and
 * returns its map and one shop roll, so runs can be compared by seed. The daily test moves the
 * process time zone and fills the leaderboard as other Steam users. The workshop test writes mod
 * folders and a list file beside the data folder. Both of these tests restore what they changed in
 * finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DeckBuildingGame;
using TMPro;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The challenge menu's modes (workshop, custom, daily, race) and the hero page's ascension.</summary>
    public class ModesTests
    {
        static MainMenuManager Menu => MainMenuManager.Instance;
        static GameObject G(string path) => GameObject.Find(path) ?? throw new Exception("no " + path);

        static GameHost StartMain(string dir = null)
        {
            var h = new GameHost("Main", dir);
            // MendsTests waits for a white ContinueBtn when a run can be continued. The gray one
            // here therefore makes this wait for a page with no saved run, as well as no loading
            // screen.
            h.RunUntil(() => Menu != null && Menu.MainPage.activeInHierarchy && !GameManager.Instance.LoadingScreen.activeSelf
                && Menu.ContinueBtn.GetComponent<TextMeshPro>().color == Color.gray, 30, "the main page");
            return h;
        }

        /// <summary>挑战 opens the challenge menu; then the named button.</summary>
        static void Challenge(GameHost h, string btn)
        {
            // ChallengeBtn is clicked only while CategoryMenu is inactive, so Challenge can be
            // called again after a mode's screen closes.
            if (!G("ChallengeManager").transform.Find("CategoryMenu").gameObject.activeSelf)
            {
                h.Click(Menu.ChallengeBtn);
                h.RunUntil(() => Menu.selectedState == MainMenuManager.SelectedState.ChallengeSelected, 5, "the challenge menu");
            }
            h.Click(G("ChallengeManager/CategoryMenu/" + btn));
        }

        static DeckBuildingGame.Event OpeningEvent() => RunManager.Instance?.UnknownMapNode?.GetComponent<DeckBuildingGame.Event>();
        static void RunUntilRunStarted(GameHost h) =>
            h.RunUntil(() => OpeningEvent()?.Results?.Count > 0 && !GameManager.Instance.LoadingScreen.activeSelf, 40, "the run's opening event");

        /// <summary>自定义模式: DLC hero locked, 道士, one mutation, ascension 2, the seed typed; returns the run's map and a roll.</summary>
        static (string map, int roll) CustomRun(string seed)
        {
            using var h = StartMain();
            Challenge(h, "CustomBtn");
            var cm = Menu.自定义模式界面.GetComponent<CustomModeController2>();
            h.RunUntil(() => cm.特效按钮.Count > 0, 5, "the mutation list");
            // The list must equal, in table order, the Challange_ rows whose banlist, split on the
            // full-width comma, lacks 自定义. A null banlist allows the row.
            var allowed = DataManager.Instance.GetAll<Challange_>().Where(c => c.banlist == null || !c.banlist.Split('，').Contains("自定义")).Select(c => c.id);
            Assert.Equal(allowed, cm.特效按钮.Select(t => t.name));
            Assert.DoesNotContain("妖气浓郁", cm.特效按钮.Select(t => t.name));

            const string R = "自定义模式界面/Root/右边/";
            h.Click(G(R + "角色/盗贼"));
            Assert.False(cm.开始按钮.activeSelf); // the DLC hero stays locked
            Assert.True(cm.解锁文字.activeSelf);
            h.Click(G(R + "角色/道士"));
            Assert.True(cm.开始按钮.activeSelf);
            Assert.Equal("道士", GameManager.Instance.HeroId);

            h.Click(G("自定义模式界面/Canvas/Panel/选择项/体魄强健/特效名"));
            Assert.True(cm.特效按钮.Single(t => t.name == "体魄强健").isOn);
            h.Click(G(R + "妖气/左箭头")); // 0 wraps to 20
            Assert.Equal("20", G(R + "妖气/进阶数").GetComponent<TextMeshPro>().text);
            foreach (var _ in Enumerable.Range(0, 3)) h.Click(G(R + "妖气/右箭头")); // 20 → 0 → 1 → 2
            Assert.Equal("2", G(R + "妖气/进阶数").GetComponent<TextMeshPro>().text);
            Assert.Equal(DataManager.Instance.Get<Ascension_>("2").Description, G(R + "妖气/进阶效果").GetComponent<TextMeshPro>().text);

            Input.Type("x"); h.Run(0.1f); // no focus yet: not taken
            h.Click(cm.输入框.gameObject);
            // The extra x is removed by the Backspace key below, so the field must end as the seed
            // alone.
            Input.Type(seed + "x"); h.Run(0.1f);
            h.Key(KeyCode.Backspace);
            Assert.Equal(seed, cm.输入框.text);
            h.Click(cm.开始按钮);
            RunUntilRunStarted(h);
            var rm = RunManager.Instance;
            Assert.True(rm.自定义模式);
            Assert.Equal(2, rm.AscensionLevel);
            Assert.Equal("道士", rm.HeroColor);
            Assert.Contains("重整行囊-", rm.Deck.Select(c => c.Id)); // ascension 1's rule
            Assert.Equal(new[] { "体魄强健" }, rm.Effects.Select(e => e.Id));
            Assert.Equal(seed, GameManager.Instance.显示的随机数种子);
            Assert.Equal(seed, G("TopBar/Seed").GetComponent<TextMeshPro>().text);
            Assert.Empty(EngineLoop.Exceptions);
            // The map's level ids joined with commas and the first Next() of 商店种子 form the run's
            // fingerprint, which the test below compares.
            return (string.Join(",", rm.Map.LevelId.Cast<string>()), rm.商店种子.Next());
        }

        [Fact]
        public void CustomMode_TheSameSeedBuildsTheSameMapAndRolls()
        {
            // Each CustomRun starts and disposes its own GameHost, so both 山海经 runs start fresh.
            // Equal tuples show that the seed fixes the map and the roll, and 西游记 must give a
            // different tuple.
            var first = CustomRun("山海经");
            Assert.Equal(first, CustomRun("山海经"));
            Assert.NotEqual(first, CustomRun("西游记"));
        }

        [Fact]
        public void DailyChallenge_TodaysRunEndsOnTodaysBoard_WithRankTimeAndPages()
        {
            // Far from China's time zone, so that the local date is another day most hours: the board shown and the
            // board submitted to must still be the same (China's) day.
            string tz = Environment.GetEnvironmentVariable("TZ");
            // Etc/GMT+12 is UTC−12, since the sign is inverted in these names. That is twenty
            // hours behind China's UTC+8, so the two dates agree only from 20:00 China time
            // onward. ClearCachedData makes TimeZoneInfo read TZ again.
            Environment.SetEnvironmentVariable("TZ", "Etc/GMT+12");
            TimeZoneInfo.ClearCachedData();
            try
            {
                using var h = StartMain();
                var china = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("China Standard Time"));
                Challenge(h, "DailyChallenge");
                const string D = "每日挑战界面/";
                h.RunUntil(() => G(D + "TextRoot/特效3名字").GetComponent<TextMeshPro>().text != "", 5, "today's effects");
                // The expected hero comes from System.Random seeded with China's day of year plus
                // the year times 365, with Next(3) indexing the three heroes. The local date does
                // not enter into it.
                string hero = new[] { "侍卫", "道士", "巫女" }[new System.Random(china.DayOfYear + china.Year * 365).Next(3)];
                Assert.Equal(hero, GameManager.Instance.HeroId);
                Assert.Equal(china.Date.ToShortDateString(), G(D + "日期标题").GetComponent<TextMeshPro>().text);
                var effects = new[] { 1, 2, 3 }.Select(i => G(D + $"TextRoot/特效{i}名字").GetComponent<TextMeshPro>().text).ToList();
                // The three effects must be distinct, and none may carry 挑战 in its banlist; a null
                // banlist counts as empty.
                Assert.Equal(3, effects.Distinct().Count());
                Assert.All(effects, e => Assert.DoesNotContain("挑战", DataManager.Instance.Get<Challange_>(e).banlist ?? ""));

                h.Click(G(D + "StartGameBtn"));
                RunUntilRunStarted(h);
                var rm = RunManager.Instance;
                Assert.True(rm.每日挑战模式);
                Assert.Equal(hero, rm.HeroColor);
                Assert.Equal(effects, rm.Effects.Select(e => e.Id));
                Assert.Equal(effects.Contains("妖气浓郁") ? 10 : 5, rm.AscensionLevel);
                h.Run(2);

                GameManager.Instance.ReturnFromRun(); // as 保存并退出 does
                h.RunUntil(() => Menu != null && Menu.MainPage.activeInHierarchy && !GameManager.Instance.LoadingScreen.activeSelf
                    && Menu.NewGameBtn.GetComponent<TextMeshPro>().text == "放弃这局游戏", 30, "the menu with the saved run");
                var run = SaveHelper.GetRunData(); // the board's value: score*10000 + 9999 - seconds (LeaderBoardManager.UpdateLeaderBoardScore)
                // CeilToInt counts a part second as a whole one: 12.3 s becomes 13. The value is
                // read while the save still holds the run.
                int value = run.ScoreTotal * 10000 + 9999 - Mathf.CeilToInt(run.RunTime);
                h.Click(Menu.NewGameBtn);
                h.Click(ConfirmationManager.Instance.ConfirmBtn); // the run ends, abandoned: its score goes up
                h.RunUntil(() => !SaveHelper.HasRun(), 5, "the run abandoned");

                string key = china.ToString("MM/dd/yyyy");
                // Opponent i submits i*1000000 + 9999 − 600, which by the formula above is a score
                // of i*100 and 600 seconds. So 对手11 tops the board with 1100 and 00:10:00, and the
                // player's abandoned run must come twelfth.
                for (ulong i = 1; i <= 11; i++) // eleven others above it on today's board
                    using (Steamworks.SteamClient.ActAsForTest(76561190000000100UL + i, "对手" + i))
                        Steamworks.SteamUserStats.FindOrCreateLeaderboardAsync(key, Steamworks.LeaderboardSort.Descending, Steamworks.LeaderboardDisplay.Numeric)
                            .Result.Value.SubmitScoreAsync((int)i * 1000000 + 9999 - 600).Wait();

                Challenge(h, "DailyChallenge");
                // A page holds rows 榜项0 to 榜项9; the second page has only 榜项0 and 榜项1, ranks 11 and
                // 12.
                h.RunUntil(() => G(D + "TextRoot").transform.Find("榜项9") != null, 5, "the board's first page");
                Assert.Equal(("1", "对手11", "1100", "00:10:00"), Row(0));
                h.Click(G(D + "NextPageBtn"));
                h.RunUntil(() => G(D + "TextRoot").transform.Find("榜项2") == null, 5, "the second page");
                Assert.Equal("11", Row(0).rank);
                // The player's row reverses the value: value / 10000 is the score, and 9999 −
                // value % 10000 the seconds, shown as hh:mm:ss.
                Assert.Equal(("12", "Player", (value / 10000).ToString(), TimeSpan.FromSeconds(9999 - value % 10000).ToString(@"hh\:mm\:ss")), Row(1));
                h.Click(G(D + "FirstPageBtn"));
                h.RunUntil(() => G(D + "TextRoot").transform.Find("榜项9") != null, 5, "the first page again");
                Assert.Empty(EngineLoop.Exceptions);

                (string rank, string name, string score, string time) Row(int i)
                {
                    // G throws when the row is missing, so callers wait for the page before
                    // reading a row.
                    var t = G(D + "TextRoot/榜项" + i).transform;
                    string T(string c) => t.Find(c).GetComponent<TextMeshPro>().text;
                    return (T("排名"), T("id"), T("得分"), T("时间"));
                }
            }
            finally
            {
                // TZ is put back even when it was unset, since null removes the variable, and the
                // cache is cleared again for the tests that follow.
                Environment.SetEnvironmentVariable("TZ", tz);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void Ascension_HeroPageArrowsStayWithinTheUnlockedSteps_TheRunGetsThatLevelsRules()
        {
            using var h = StartMain();
            const string A = "MainMenuManager/HeroPage/AscensionCtrl/Root/";
            var gm = GameManager.Instance;
            gm.AscensionSteps[0] = 13; // 侍卫 has unlocked 13 steps and last played 12 (as a loaded profile says)
            gm.AscensionLevels[0] = 12;
            h.Click(Menu.NewGameBtn);
            Assert.Equal("侍卫", gm.HeroId);
            Assert.Equal("妖气值：12", G(A + "Level").GetComponent<TextMeshPro>().text);
            h.Click(Menu.HeroBtns[1]); // 道士: no steps unlocked, no ascension control
            Assert.False(Menu.AscensionCtrl.transform.Find("Root").gameObject.activeSelf);
            h.Click(Menu.HeroBtns[0]);

            // From 12 one Right reaches 13, the highest unlocked step, so the arrow's Glow goes
            // off.
            h.Click(G(A + "RightBtn"));
            Assert.Equal(13, gm.AscensionLevels[0]);
            Assert.Equal(DataManager.Instance.Get<Ascension_>("13").Description, G(A + "Tooltip").GetComponent<TextMeshPro>().text);
            Assert.False(G(A + "RightBtn").transform.Find("Glow").gameObject.activeSelf);
            h.Click(G(A + "RightBtn")); // past the unlocked steps: no change
            Assert.Equal("妖气值：13", G(A + "Level").GetComponent<TextMeshPro>().text);
            h.Click(G(A + "LeftBtn"));
            Assert.Equal(12, gm.AscensionLevels[0]);
            // The level is set back to 13 before Rock, so the run gets the level last picked on
            // the hero page.
            h.Click(G(A + "RightBtn"));

            h.Rock();
            var rm = RunManager.Instance;
            Assert.Equal(13, rm.AscensionLevel);
            Assert.Equal("13", G("TopBar/Ascension").GetComponent<TextMeshPro>().text);
            Assert.Contains("胆怯", rm.Deck.Select(c => c.Id)); // from 13
            Assert.Contains("重整架势-", rm.Deck.Select(c => c.Id)); // from 1
            Assert.DoesNotContain(rm.Items, i => i.Id == "伤药"); // below 6 only
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void Workshop_ListsTheModFolders_SaveWritesTheUntickedOnes_StoreOpensThePage()
        {
            var data = new DirectoryInfo(Application.dataPath); // where the code looks, as in the game
            string content = Path.Combine(data.Parent.Parent.Parent.FullName, "workshop", "content", "1915510"); // the game's Steam app id
            // The list holds one unticked mod id per line, as the reads below show.
            string dontLoad = Path.Combine(data.Parent.FullName, "DontLoadModsList.txt");
            foreach (var (id, title) in new[] { ("3100001", "更多卡牌"), ("3100002", "新的英雄") })
            {
                Directory.CreateDirectory(Path.Combine(content, id));
                // Each mod.bin holds a JSON object with Title and Des, and the row's 标题 shows
                // Title.
                File.WriteAllText(Path.Combine(content, id, "mod.bin"), $"{{\"Title\":\"{title}\",\"Des\":\"{title}的说明\"}}");
            }
            File.Delete(dontLoad); // a fresh install: the save writes the list
            var log = new List<string>();
            try
            {
                using var h = StartMain();
                // Log lines are collected so the store button can be checked by what it writes to
                // the log.
                Debug.LogTarget = s => log.Add(s);
                Challenge(h, "WorkShopBtn");
                var screen = G("创意工坊界面");
                Transform rows = screen.transform.Find("Canvas/Panel/选择项");
                Assert.Equal(new[] { "3100001", "3100002" }, rows.Cast<Transform>().Select(r => r.name).OrderBy(n => n));
                Assert.Equal("新的英雄", rows.Find("3100002/标题").GetComponent<TextMeshProUGUI>().text);
                Assert.Equal("已安装模组(2)", screen.transform.Find("文件数").GetComponent<TextMeshPro>().text);
                // With no list file every mod starts ticked. The rows are compared sorted because
                // their order on screen is not checked.
                Assert.All(rows.Cast<Transform>(), r => Assert.True(r.Find("钩/Ticked").gameObject.activeSelf));

                h.Click(rows.Find("3100002/钩").gameObject);
                Assert.False(rows.Find("3100002/钩/Ticked").gameObject.activeSelf);
                h.Click(G("创意工坊界面/保存按钮"));
                // Save writes only the unticked id and closes the screen.
                Assert.Equal(new[] { "3100002" }, File.ReadAllLines(dontLoad));
                Assert.False(screen.activeSelf);

                File.WriteAllLines(dontLoad, new[] { "3100001" }); // changed outside the game: read back on opening
                Challenge(h, "WorkShopBtn");
                Assert.True(screen.activeSelf);
                Assert.False(rows.Find("3100001/钩/Ticked").gameObject.activeSelf);
                Assert.True(rows.Find("3100002/钩/Ticked").gameObject.activeSelf);
                h.Click(G("创意工坊界面/打开商店按钮"));
                Assert.Contains(log, l => l.Contains("steamcommunity.com") && l.Contains("workshop") && l.EndsWith("appid%3D1915510"));
                Assert.Empty(EngineLoop.Exceptions);
            }
            finally
            {
                // Removes the whole workshop folder and the list file, so a later run starts from
                // a fresh install.
                Directory.Delete(Path.Combine(data.Parent.Parent.Parent.FullName, "workshop"), true);
                File.Delete(dontLoad);
            }
        }
    }
}
