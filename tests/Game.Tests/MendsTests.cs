using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DeckBuildingGame;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Game.Tests.GameHost;

namespace Game.Tests
{
    /// <summary>Mends seen in play (objects shown again after fading out, pad on the custom and settings screens,
    /// the tutorial in the player's language, what a run start keeps and does, clicks on labels and icons, a potion before the
    /// first battle, the main page in the other languages, the DLC hero by pad).</summary>
    public class MendsTests
    {
        static MainMenuManager Menu => MainMenuManager.Instance;
        static RunManager Run => RunManager.Instance;
        static Battle B => Battle.Instance;
        /// <summary>
        /// Throws naming the path, rather than a null reference later on.
        /// </summary>
        static GameObject G(string path) => GameObject.Find(path) ?? throw new Exception("no " + path);
        static string Text(GameObject g) => g.GetComponent<TMP_Text>().text;
        /// <summary>
        /// The pointer sits 500 units up, over the trigger line, so Return plays the card without
        /// an enemy target.
        /// </summary>
        static readonly Vector3 Above = new Vector3(0, 500, 0);

        /// <summary>A new start of the game is a new process: DataManager's static instance, loaded in that start's language, goes with it.</summary>
        static void DropDataManager()
        {
            // The fields are private statics, reached by reflection. _isInitial false and
            // _instance null make the next start load again.
            foreach (var f in new[] { "_instance", "_isInitial" })
                typeof(DataManager).GetField(f, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, f == "_isInitial" ? false : null);
        }

        /// <summary>The hand's Nth card by its 选择牌N key, played over the trigger line by 确认选牌.</summary>
        static void PlayByKeys(GameHost h, Card card)
        {
            UnityEngine.Input.SetPointer(Above);
            h.Key(KeyCode.Alpha1 + B.Hand.IndexOf(card));
            h.Key(KeyCode.Return);
            h.RunUntil(() => PlayersTurn() && !B.Hand.Contains(card), 10, "the card's use");
        }

        /// <summary>
        /// Active is not enough: every sprite and text must also have finished its fade in, with
        /// alpha above 0.99.
        /// </summary>
        static bool Shown(Transform t) => t.gameObject.activeInHierarchy && t.GetComponentsInChildren<SpriteRenderer>().All(s => s.color.a > 0.99f)
                                          && t.GetComponentsInChildren<TextMeshPro>().All(s => s.color.a > 0.99f);

        /// <summary>Unit.json's Armor fades out when the armour is gone; UnitView.UpdateHp shows it again by SetActive alone, so it needs
        /// its Anim_FadeIn as HpArmored has.</summary>
        [Fact]
        public void ArmourGainedOnALaterTurnIsShown()
        {
            using var h = EnterBattle("山贼");
            var armour = B.Player.UnitView.transform.Find("HpBase/Armor");
            PlayByKeys(h, B.Hand.First(c => c.Id == "挡"));
            h.RunUntil(() => Shown(armour), 2, "the armour shown");
            // E ends the turn.
            h.Key(KeyCode.E); // 结束回合: the bandit's blow, the armour gone by the next turn
            h.RunUntil(() => B.TurnCnt == 1 && PlayersTurn(), 30, "the second turn");
            h.RunUntil(() => !armour.gameObject.activeSelf, 2, "the armour faded out");

            PlayByKeys(h, B.Hand.First(c => c.Id == "挡"));
            // The old armour is gone, so one 挡 leaves exactly 5.
            Assert.Equal(5, B.Player.CurArmor);
            h.RunUntil(() => Shown(armour), 2, "the armour shown again");
            Assert.Equal("5", Text(armour.Find("Text").gameObject));
            // Only null references raised from CardView.Update() are let through. Any other
            // exception fails the test.
            Assert.DoesNotContain(EngineLoop.Exceptions, e => !(e is NullReferenceException && e.StackTrace.Contains("CardView.Update()")));
        }

        /// <summary>启用手柄 ticked in the settings, then 挑战 → 自定义模式: frames until its mutation list is filled.</summary>
        static CustomModeController2 CustomScreenWithPadTicked(GameHost h)
        {
            h.RunUntil(MenuUp, 30, "the main page");
            h.Click(Menu.SettingBtn);
            h.Click(G("SettingManager/Root/常规/GamepadCanUsed"));
            h.Click(SettingManager.Instance.CloseBtn);
            h.Click(Menu.ChallengeBtn);
            h.RunUntil(() => Menu.selectedState == MainMenuManager.SelectedState.ChallengeSelected, 5, "the challenge menu");
            h.Click(G("ChallengeManager/CategoryMenu/CustomBtn"));
            var cm = Menu.自定义模式界面.GetComponent<CustomModeController2>();
            // The mutation list is filled over frames after the screen opens.
            h.RunUntil(() => cm.特效按钮.Count > 0, 5, "the mutation list");
            return cm;
        }

        /// <summary>The custom screen and the settings pages by pad (GamepadCanUsed ticked): CustomModeController2 scrolls until the
        /// picked mutation is inside y -3.6..3.2, and SettingManager walks its firstOptions / secondOptions.</summary>
        [Fact]
        public void PadPressesOnTheCustomScreenAndTheSettingsPages()
        {
            using var h = new GameHost();
            var cm = CustomScreenWithPadTicked(h);
            Assert.True(GameManager.Instance.GamepadCanUsed);
            // All of them start inside the scroll range.
            Assert.All(cm.特效按钮, t => Assert.InRange(t.transform.position.y, -3.6f, 3.2f)); // else a pad press never ends its frame
            Pad("dpad/down"); // controller mode on, and the next mutation
            Assert.True(GameManager.Instance.ControllerInputMode);
            Pad("buttonSouth");
            // South ticks only the mutation the down moved to, index 1.
            Assert.Equal(new[] { cm.特效按钮[1] }, cm.特效按钮.Where(t => t.isOn));
            Pad("buttonWest"); // 角色
            Pad("dpad/right");
            Assert.Equal("道士", GameManager.Instance.HeroId);
            Pad("buttonEast");
            Assert.False(Menu.自定义模式界面.activeSelf);
            Assert.Equal(MainMenuManager.SelectedState.MenuSelected, Menu.selectedState);

            var set = SettingManager.Instance;
            while (Menu.MenuButtons[Menu.menuIndex] != Menu.SettingBtn) Pad("dpad/down");
            Pad("buttonSouth");
            Assert.True(set.IsShowed);
            Pad("dpad/down"); // 常规: Language → ScreenResolution
            Assert.Equal(G("SettingManager/Root/常规/ScreenResolution"), set.option);
            Pad("buttonSouth"); // opens the list on its first item
            Pad("dpad/down");
            Pad("buttonSouth");
            // The list's second item is 2560×1440.
            Assert.Equal((2560, 1440), (Screen.width, Screen.height));
            Pad("dpad/right"); // over to the boxes' column (屏幕震动, 关闭对话, 显示快捷键): 关闭对话
            // Down, down, up ends on the middle box of the three.
            Pad("dpad/down"); Pad("dpad/down"); Pad("dpad/up");
            Assert.Equal(G("SettingManager/Root/常规/CloseDialogue"), set.option);
            Pad("buttonSouth");
            Assert.True(GameManager.Instance.CloseDialogue);

            Pad("rightShoulder"); // 音量
            Assert.True(G("SettingManager/Root/音量").activeSelf);
            Pad("dpad/down");
            Assert.Equal(G("SettingManager/Root/音量/MusicBar"), set.option);
            Pad("buttonSouth"); // take the bar, lower it, let it go
            Pad("dpad/left");
            Assert.True(set.MusicVolumnRatio < 1);
            Pad("buttonEast");
            // East lets go of the bar.
            Assert.False(set.VolumeUsed);
            Assert.Empty(EngineLoop.Exceptions);
        }

        /// <summary>With Steam in English (no language picked yet) the first battle loads Prefabs/EN侍卫教程
        /// (Battle.TurnStart): its pages in English, then the turn goes on.</summary>
        [Fact]
        public void AnEnglishFirstBattleShowsTheEnglishTutorialAndPlays()
        {
            // The language is read at start, so it is set before the host boots.
            Environment.SetEnvironmentVariable("STEAM_STANDIN_LANGUAGE", "english");
            // DataManager is dropped so it loads in English.
            DropDataManager();
            try
            {
                using var h = ToMap("山贼", tutorialsSeen: false);
                Assert.Equal(GameManager.Language.英语, GameManager.Instance.CurLanguage);
                h.Click(Run.Map.Roads[0]);
                HelpPageController help = null;
                h.RunUntil(() => (help = UnityEngine.Object.FindObjectOfType<HelpPageController>()) != null, 30, "the tutorial");
                Assert.Equal("EN侍卫教程(Clone)", help.name);
                Assert.Equal("1 / 4", Text(help.transform.Find("Root/标题").gameObject));
                Assert.StartsWith("Drag a move card onto an enemy", Text(help.Page[0].transform.Find("Text").gameObject));
                h.Click(help.ContBtn);
                // Two clicks go from page 1 to page 3, Page[2].
                h.Click(help.ContBtn);
                Assert.Contains("Blood-Drinking Blade", Text(help.Page[2].transform.Find("Text").gameObject));
                Assert.True(help.Page[2].activeSelf);
                h.Click(help.SkipBtn);
                Assert.False(GameManager.Instance.training);

                h.RunUntil(() => B.CanEndTurn, 10, "the end-turn button");
                h.Click(B.EndTurnCollider.gameObject);
                h.RunUntil(() => B.TurnCnt == 1 && PlayersTurn(), 30, "the second turn");
                Assert.Empty(EngineLoop.Exceptions);
            }
            finally
            {
                // Runs even when the test fails, so the next test starts without the English
                // setting.
                Environment.SetEnvironmentVariable("STEAM_STANDIN_LANGUAGE", null);
                DropDataManager(); // the next test's start loads its own language
            }
        }

        /// <summary>A custom run with 负伤前行 ticked starts at 1 HP (GlobalEvent: SetCurHp takes a change) and keeps the music volume
        /// (开局音乐静音 off in the Main scene); the game closed without 保存并退出 and the run continued, its end is counted in 局数.</summary>
        [Fact]
        public void ARunStart_负伤前行LeavesOneHp_TheMusicVolumeIsKept_AContinuedRunCountsIn局数()
        {
            // One folder for two starts: the second continues the run the first one saved.
            string dir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var h = new GameHost("Main", dir))
                {
                    h.RunUntil(MenuUp, 30, "the main page");
                    h.Click(Menu.ChallengeBtn);
                    h.RunUntil(() => Menu.selectedState == MainMenuManager.SelectedState.ChallengeSelected, 5, "the challenge menu");
                    h.Click(G("ChallengeManager/CategoryMenu/CustomBtn"));
                    var cm = Menu.自定义模式界面.GetComponent<CustomModeController2>();
                    h.RunUntil(() => cm.特效按钮.Count > 0, 5, "the mutation list");
                    h.Click(G("自定义模式界面/Canvas/Panel/选择项/负伤前行/特效名"));
                    h.Click(cm.开始按钮);
                    h.RunUntil(() => Ev?.Results?.Count > 0 && !GameManager.Instance.LoadingScreen.activeSelf, 40, "the run's opening event");
                    Assert.Equal(1f, SettingManager.Instance.MusicVolumnRatio);
                    Assert.Equal(1f, PlayerPrefs.GetFloat("MusicVolumnRatio", -1));
                    // Marked seen so the battle opens without the tutorial.
                    GameManager.Instance.TutorialSteps[0] = 1; // the first-battle tutorial was seen
                    Run.Map.选关id = "山贼";
                    // Option 2.
                    h.Click(Ev.Results[2]); // 直接上路: the opening event's answer brings the run's effects
                    h.RunUntil(() => Run.Map.RoadPicking && Run.Map.Roads.All(r => r.activeInHierarchy), 10, "the open map");
                    // 负伤前行 leaves 1 of 80 HP.
                    Assert.Equal((1, 80), (Run.Player.CurHp, Run.Player.MaxHp));
                    Assert.Equal("1/80", Text(Run.HpText.gameObject));
                    // 0.3 s, OpenMap's click delay, as in EndEvent.
                    h.Run(0.3f);
                    h.Click(Run.Map.Roads[0]); // the run saved as it enters the battle
                    h.RunUntil(() => B?.LevelId == "山贼" && PlayersTurn(), 30, "the battle's first turn");
                    Assert.Empty(EngineLoop.Exceptions);
                } // the window closed: no 保存并退出

                using (var h = new GameHost("Main", dir))
                {
                    // A white 继续游戏 means the first start left a run save.
                    h.RunUntil(() => MenuUp() && Menu.ContinueBtn.GetComponent<TextMeshPro>().color == Color.white, 30, "the main page with a run to continue");
                    h.Click(Menu.ContinueBtn);
                    h.RunUntil(() => B?.LevelId == "山贼" && PlayersTurn() && !GameManager.Instance.LoadingScreen.activeSelf, 40, "the saved battle");
                    Assert.Equal(1, Run.Player.CurHp);
                    h.Click(B.EndTurnCollider.gameObject); // the bandit's blow ends the run
                    var summary = GameObject.Find("SummaryPanel").GetComponent<SummaryController>();
                    // The run's save is removed when the run ends.
                    h.RunUntil(() => summary.ReturnBtn.activeInHierarchy && !SaveHelper.HasRun(), 30, "the summary");
                    h.Click(summary.ReturnBtn);
                    h.RunUntil(() => SceneManager.GetActiveScene().name == "Main" && MenuUp(), 30, "the main menu");
                    h.Click(Menu.btnRunStat); h.Run(0.2f);
                    // The counted run is the continued one: 局数 shows 1 and one record is kept.
                    Assert.Equal("1", Text(G("HistoryPageManager/AllStat/Stats/总计/局数")));
                    Assert.Single(GameManager.Instance.PlayHistory.RunRecords);
                    Assert.Empty(EngineLoop.Exceptions);
                }
            }
            finally { try { Directory.Delete(dir, true); } catch (IOException) { } }
        }

        /// <summary>A click on an option's text reaches its Result's collider (Event compares that); a click on a pill's icon reaches
        /// the Cabinet that sits where that pill is (Cargo.json: the pairs apart).</summary>
        [Fact]
        public void AClickOnAnOptionsTextOrAPillsIconReachesTheColliderThere()
        {
            using var h = ToEvent();
            h.Click(Ev.Results[0].transform.Find("Text").gameObject); // 【出手相助】
            // Taking the option costs 6 HP, 80 to 74, and leaves a single option.
            h.RunUntil(() => Run.Player.CurHp == 74 && Ev.Results.Count == 1, 5, "the option taken");
            Run.Map.选关id = "Shop";
            h.EndEvent(0);
            var cargo = ShopRestTests.OpenCargo(h);
            // 999 crystals so the price never stops the purchase.
            Run.SetCrystal(999);
            h.Click(cargo.transform.Find("Root/Pill2/Icon").gameObject);
            // Pill2 is ShopPills[1], and the check below makes sure pill 0 was not the one bought.
            h.RunUntil(() => Run.Items.Any(it => it.Id == cargo.ShopPills[1].Id) && !cargo.Solding, 5, "the second pill bought");
            Assert.DoesNotContain(Run.Items, it => it.Id == cargo.ShopPills[0].Id);
            Assert.Empty(EngineLoop.Exceptions);
        }

        /// <summary>Before the start's first battle Battle.Ghosts is still null: 伤药's AreaHit skips the ghost check and heals.</summary>
        [Fact]
        public void APotionUsedBeforeTheFirstBattleHeals()
        {
            using var h = ToEvent();
            h.Click(Ev.Results[0]); // 【出手相助】: 74/80
            h.RunUntil(() => Run.Player.CurHp == 74 && Ev.Results.Count == 1, 5, "the option taken");
            h.EndEvent(0);
            h.Click(PotionManager.Instance.PotionBtns[0]);
            h.Click(G("PotionManager/ConfirmBtn/Confirm"));
            h.RunUntil(() => PotionManager.Instance.PotionBtns.Count == 0, 5, "the potion used");
            // The heal brings 74 back up to 80.
            h.RunUntil(() => Run.Player.CurHp == 80, 5, "the heal");
            Assert.Empty(EngineLoop.Exceptions);
        }

        /// <summary>日本語 picked in the settings: after a restart the main page's buttons come from System_InCode's Japanese column.</summary>
        [Fact]
        public void InJapaneseTheMainPagesButtonsAreNotBlank()
        {
            string dir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var h = new GameHost("Main", dir))
                {
                    h.RunUntil(MenuUp, 30, "the main page");
                    h.Click(Menu.SettingBtn);
                    h.Click(G("SettingManager/Root/常规/Language"));
                    // Item4 is 日本語, as the assert below confirms.
                    h.Click(G("SettingManager/Root/常规/Language/Item4/DropdownText"));
                    Assert.Equal("日本語", Text(G("SettingManager/Root/常规/Language/BoxText")));
                }
                // Dropped between the starts, so the second loads its text in Japanese.
                DropDataManager();
                using (var h = new GameHost("Main", dir))
                {
                    h.RunUntil(MenuUp, 30, "the main page");
                    Assert.Equal(GameManager.Language.日语, GameManager.Instance.CurLanguage);
                    Assert.Equal(new[] { "ゲーム開始", "続きから", "チャレンジ", "図鑑", "設定", "ゲーム終了" }, Menu.MenuButtons.Select(Text));
                }
            }
            finally
            {
                DropDataManager();
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        /// <summary>By pad the custom screen asks for the DLC as the mouse does: 盗贼 without it hides 开始按钮, and North starts nothing.</summary>
        [Fact]
        public void ByPadTheCustomScreensDlcHeroShowsItsUnlockTextAndDoesNotStart()
        {
            using var h = new GameHost();
            var cm = CustomScreenWithPadTicked(h);
            Pad("buttonWest"); // 角色
            // Four rights from 侍卫 land on 盗贼.
            for (int i = 0; i < 4; i++) Pad("dpad/right");
            Assert.Equal("盗贼", GameManager.Instance.HeroId);
            Assert.False(cm.开始按钮.activeSelf);
            Assert.True(cm.解锁文字.activeSelf);
            Pad("buttonNorth");
            // One second, 60 frames, long enough for a start to show its loading screen.
            h.Run(1);
            Assert.True(Menu.自定义模式界面.activeSelf);
            Assert.False(GameManager.Instance.LoadingScreen.activeSelf);
            Assert.Equal("Main", SceneManager.GetActiveScene().name);
            Assert.Empty(EngineLoop.Exceptions);
        }
    }
}
