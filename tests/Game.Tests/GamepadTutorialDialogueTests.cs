/*
 * Drives the first-battle tutorial, a monster's and a shopkeeper's dialogue lines, and long
 * stretches of play with only a gamepad, all through GameHost. Text reads a TextMeshPro label by
 * child path, and Line finds the dialogue row for a timing, so bubbles are compared with the data
 * table's text. The pad tests first switch on the gamepad setting with mouse clicks. From then on
 * they send only Pad presses and assert the menu indexes, GameManager.controllerState and battle
 * state each press leads to. The last steps check that a mouse click and the next pad press pass
 * control back and forth.
 */
using System.Linq;
using DeckBuildingGame;
using TMPro;
using UnityEngine;
using Xunit;
using static Game.Tests.GameHost;

namespace Game.Tests
{
    /// <summary>The first-battle tutorial pages, the dialogue bubbles, and play with a gamepad.</summary>
    public class GamepadTutorialDialogueTests
    {
        static MainMenuManager Menu => MainMenuManager.Instance;
        static RunManager Run => RunManager.Instance;
        static Battle B => Battle.Instance;
        static string Text(Transform t, string path) => t.Find(path).GetComponent<TextMeshPro>().text;
        /// <summary>
        /// Single throws unless exactly one Dialogue_ row has the timing, so a duplicate or missing
        /// row fails the test at the lookup.
        /// </summary>
        static string Line(string timing) => DataManager.Instance.GetAll<Dialogue_>().Single(d => d.Timing == timing).Text;

        [Fact]
        public void TheFirstBattleOfANewHeroShowsItsTutorialPagesThenGoesOn()
        {
            using var h = ToMap("山贼", tutorialsSeen: false); // a fresh profile
            Assert.Equal(0, GameManager.Instance.TutorialSteps[0]);
            h.Click(Run.Map.Roads[0]);
            // A delegate rather than a value, because the battle and its enemies may not exist
            // yet; the null-conditional chain yields null until the first enemy's view is there.
            var bandit = new System.Func<Transform>(() => B.Enemies?.FirstOrDefault()?.UnitView.transform);
            h.RunUntil(() => bandit() != null && Text(bandit(), "Dialogue/Text") == Line("战斗开始小怪，通用，1_N_山贼"), 30, "the bandit's battle-start line");

            HelpPageController help = null;
            // The assignment inside the condition keeps the found controller for the checks that
            // follow.
            h.RunUntil(() => (help = Object.FindObjectOfType<HelpPageController>()) != null, 30, "the tutorial");
            Assert.Equal("侍卫教程(Clone)", help.name);
            Assert.True(help.transform.Find("Root").gameObject.activeSelf);
            Assert.Equal("1 / 4", Text(help.transform, "Root/标题"));
            Assert.True(GameManager.Instance.training);
            // The step is already 1 while the first page shows, so this hero's tutorial is not
            // offered again; the second turn below finds none.
            Assert.Equal(1, GameManager.Instance.TutorialSteps[0]); // seen: once a hero
            Assert.False(help.transform.Find("Root/按钮 (1)/A").gameObject.activeSelf); // pad prompts only in controller mode

            h.Click(help.ContBtn);
            Assert.Equal("2 / 4", Text(help.transform, "Root/标题"));
            Assert.True(help.Page[1].activeSelf && !help.Page[0].activeSelf);
            // training and the player state are restored at once on the click, while the object is
            // destroyed only after its fade; help == null relies on Unity's overloaded equality,
            // which is true for a destroyed object.
            h.Click(help.SkipBtn); // the last page's end: fade out, battle state back
            Assert.False(GameManager.Instance.training);
            Assert.Equal(BattleState.Normal, B.PlayerState);
            h.RunUntil(() => help == null, 5, "the tutorial gone");

            h.RunUntil(() => B.CanEndTurn, 10, "the end-turn button");
            h.Click(B.EndTurnCollider.gameObject);
            // TurnCnt 1 is the player's second turn, reached after the enemy acts.
            h.RunUntil(() => B.TurnCnt == 1 && B.PlayerState == BattleState.Normal && B.CanEndTurn, 30, "the second turn");
            Assert.Null(Object.FindObjectOfType<HelpPageController>());
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void EnteringTheShopTheKeeperSpeaksHisDialogueLine()
        {
            using var h = ToMap("Shop", tutorialsSeen: false);
            h.Click(Run.Map.Roads[0]);
            Transform keeper = null;
            // The keeper is reached through the map node's Shop component; the wait lasts until it
            // exists and is active.
            h.RunUntil(() => (keeper = Run.UnknownMapNode?.GetComponent<Shop>()?.ShopKeeper.transform) != null && keeper.gameObject.activeSelf, 20, "the keeper");
            var bubble = keeper.Find("Dialogue");
            h.RunUntil(() => Text(keeper, "Dialogue/Text") == Line("商人来了"), 5, "the keeper's line typed out");
            Assert.True(bubble.gameObject.activeSelf);
            // After the full line is typed, the bubble hides by itself within 5 game seconds.
            h.RunUntil(() => !bubble.gameObject.activeSelf, 5, "the bubble faded");
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void PadAlone_MenuHeroPageMapTutorialHandSelectionBattleWonAndRewards_AMouseClickGivesThePointerBack()
        {
            using var h = new GameHost();
            var gm = GameManager.Instance;
            h.RunUntil(() => Menu != null && Menu.InitFinished && Menu.MainPage.activeInHierarchy && !gm.LoadingScreen.activeSelf, 30, "the main menu");
            // With the setting still off, pad input does not switch to controller mode.
            Pad("buttonSouth");
            Assert.False(gm.ControllerInputMode); // 手柄 is off by default
            h.Click(Menu.SettingBtn);
            h.Click(GameObject.Find("SettingManager/Root/常规/GamepadCanUsed"));
            h.Click(SettingManager.Instance.CloseBtn);
            Assert.True(gm.GamepadCanUsed);

            Pad("dpad/down"); // any pad input: controller mode; 继续游戏 is greyed, so down skips it
            Assert.True(gm.ControllerInputMode);
            // From index 0, down lands on 2 because the greyed 继续游戏 at 1 is skipped; up returns to
            // 0.
            Assert.Equal(2, Menu.menuIndex);
            Pad("dpad/up");
            Assert.Equal(0, Menu.menuIndex);
            Pad("buttonSouth");
            h.RunUntil(() => Menu.HeroPage.activeInHierarchy && Menu.selectedState == MainMenuManager.SelectedState.HeroSelected, 5, "the hero page");
            // East leaves the hero page for the main page at once, with no frames waited.
            Pad("buttonEast"); // back
            Assert.True(Menu.MainPage.activeSelf && !Menu.HeroPage.activeSelf);
            Pad("buttonSouth");
            h.RunUntil(() => Menu.HeroPage.activeInHierarchy && !Menu.IsBtnClicked, 5, "the hero page again");

            // Index 1 is 道士, one step right of 侍卫; with one step cleared, the right shoulder
            // raises his ascension from 0 to 1 and the left lowers it back.
            gm.AscensionSteps[1] = 1; // 道士 has cleared ascension 0
            Pad("dpad/right");
            Assert.Equal("道士", gm.HeroId);
            Pad("rightShoulder");
            Assert.Equal(1, gm.AscensionLevels[1]);
            Assert.Equal(DataManager.Instance.Get<Ascension_>("1").Description, Menu.AscensionCtrl.Tooltip.text);
            Pad("leftShoulder");
            Assert.Equal(0, gm.AscensionLevels[1]);
            Pad("dpad/left");
            Assert.Equal("侍卫", gm.HeroId);
            Pad("buttonSouth"); // 出发
            h.RunUntil(() => Ev != null && Ev.Results?.Count > 0 && Ev.Results.All(r => r != null), 30, "the opening event");
            Assert.NotNull(GamepadManager.Instance); // Main's, kept through the scene change

            // Set before leaving the event so the first road leads to the bandit troop.
            Run.Map.选关id = "山贼";
            Pad("dpad/down"); Pad("dpad/down"); // 直接上路
            h.Run(0.5f);
            Pad("buttonSouth");
            h.RunUntil(() => Run.Map.RoadPicking && Run.Map.Roads.Count > 0 && Run.Map.Roads.All(r => r.activeInHierarchy), 10, "the open map");
            Pad("dpad/up"); Pad("dpad/down"); // roads: up and down
            Run.Deck.Add(new CardInfo("翻检", 90)); // 抽2张牌，然后弃掉其中1张: a hand selection
            Run.战斗洗牌种子 = new System.Random(1); // the same first hand every time
            // Presses down at most three times, stopping as soon as road 0's Glow is on; the wait
            // that follows fails if it never lights.
            for (int i = 0; i < 3 && !Run.Map.Roads[0].transform.Find("Glow").gameObject.activeSelf; i++) Pad("dpad/down");
            h.RunUntil(() => Run.Map.Roads[0].transform.Find("Glow").gameObject.activeSelf, 2, "the selected road's glow");
            Pad("buttonSouth");
            h.RunUntil(() => B.LevelId == "山贼" && Object.FindObjectOfType<HelpPageController>() != null, 30, "the battle's tutorial");

            // The tutorial by pad: its prompts show, South turns the page, East skips to the end.
            var help = Object.FindObjectOfType<HelpPageController>();
            // While the tutorial is up, the pad drives it (trainState); skipping it hands the pad
            // to the cards (cardState).
            Assert.Equal(GameManager.ControllerState.trainState, gm.controllerState);
            h.Run(0.1f);
            // The 0.1 game seconds let the A and B prompts show, which happens only in controller
            // mode.
            Assert.True(help.transform.Find("Root/按钮 (1)/A").gameObject.activeSelf && help.transform.Find("Root/按钮/B").gameObject.activeSelf);
            Pad("buttonSouth");
            Assert.Equal("2 / 4", Text(help.transform, "Root/标题"));
            Pad("buttonEast");
            Assert.Equal(GameManager.ControllerState.cardState, gm.controllerState);
            h.RunUntil(() => help == null, 5, "the tutorial gone");

            // A hand selection by pad (HandSelectionManager): South picks the card under the cursor, North confirms.
            h.RunUntil(() => PlayersTurn() && B.HoverHand != null, 30, "the player's turn");
            // With the seeded shuffle the first hand holds exactly one 翻检; Single fails otherwise.
            var search = B.Hand.Single(c => c.Id == "翻检");
            while (B.HoverHand != search) Pad("dpad/right");
            // The first South lifts the card and the second plays it, as in the battle loop below.
            Pad("buttonSouth"); Pad("buttonSouth");
            var hsm = HandSelectionManager.Instance;
            h.RunUntil(() => B.PlayerState == BattleState.Select && hsm.ConfirmBtn.activeSelf, 10, "the hand selection");
            Assert.Equal("请选择1张手牌", hsm.Tooltip.text);
            Pad("dpad/right");
            var dropped = B.HoverHand;
            Pad("buttonSouth");
            // South on the hovered card selects it, so selectedCards holds just that one card, the
            // single one asked for.
            Assert.Equal(new[] { dropped }, hsm.selectedCards);
            Pad("buttonNorth");
            h.RunUntil(() => PlayersTurn() && B.HoverHand != null, 10, "the selection's end");
            // The card is matched by No in the discard pile, and the dropped object is gone from
            // the hand.
            Assert.Contains(B.DiscardPile, c => c.No == dropped.No);
            Assert.DoesNotContain(dropped, B.Hand);

            // The battle by pad: left/right picks the hand's card, South lifts it, South plays it on the enemy pointed at, North ends the turn.
            var bandit = B.Enemies.Single();
            for (int turn = 0; bandit.Alive(); turn++)
            {
                // Six turns bound the loop, so a bandit that never dies fails the test instead of
                // hanging it.
                Assert.True(turn < 6, "the bandit outlived six turns");
                h.RunUntil(() => PlayersTurn() && B.HoverHand != null, 30, "the player's turn");
                Card cut;
                // Plays every affordable 砍 in hand until none is left or the bandit dies; other
                // cards stay in hand.
                while ((cut = B.Hand.FirstOrDefault(c => c.Id == "砍" && c.CanAfford())) != null && bandit.Alive())
                {
                    // Moves right at most Hand.Count times; the next assertion fails if the cursor
                    // never reached the card.
                    for (int i = 0; B.HoverHand != cut && i < B.Hand.Count; i++) Pad("dpad/right");
                    Assert.Same(cut, B.HoverHand);
                    // Hp plus armor, so a blow the armor absorbs still counts as a decrease.
                    int hp = bandit.CurHp + bandit.CurArmor;
                    Pad("buttonSouth");
                    Assert.Equal(CardView.CardRefreshState.Dragged, cut.CardView.RefreshState);
                    Pad("buttonSouth");
                    // The last blow ends the battle instead of handing the turn back, so either
                    // state ends the wait.
                    h.RunUntil(() => PlayersTurn() && B.HoverHand != null || B.PlayerState == BattleState.End, 10, "the card's use");
                    Assert.True(bandit.CurHp + bandit.CurArmor < hp);
                }
                if (bandit.Alive()) Pad("buttonNorth");
            }
            var camp = CampManager.Instance;
            h.RunUntil(() => camp.IsShowed && camp.CanClick, 10, "the reward panel");
            Assert.Equal(GameManager.ControllerState.endState, gm.controllerState);

            // Rewards by pad: up/down picks the button, South takes it (碎银 first).
            Pad("dpad/down"); Pad("dpad/up");
            // Down then up lands back on the first button, which must be PickBtn.
            Assert.Same(camp.PickBtn, camp.BtnList[camp.buttonId]);
            int crystal = Run.Crystal, n = camp.BtnList.Count;
            Pad("buttonSouth");
            // Crystals rise by exactly CrystalPicked and the taken button leaves the list; for
            // example, 4 buttons become 3.
            h.RunUntil(() => Run.Crystal == crystal + camp.CrystalPicked, 5, "the crystals");
            Assert.Equal(n - 1, camp.BtnList.Count);

            h.Click(B.EndTurnCollider.gameObject); // any mouse click gives the pointer back
            Assert.False(gm.ControllerInputMode);
            Pad("dpad/down"); // and pad input takes it again, in the state of the screen (the battle is over: endState)
            Assert.True(gm.ControllerInputMode);
            Assert.Equal(GameManager.ControllerState.endState, gm.controllerState);
            Assert.Empty(EngineLoop.Exceptions);
        }

        /// <summary>The codex by pad: each list opens with South from its category and East goes back. (A list's pad branch scrolls
        /// its selected entry into view in the frame it opens; CodexManager/CardView's height keeps the first rows in view.)</summary>
        [Fact]
        public void PadOpensEachCodexListAndGoesBack()
        {
            using var h = new GameHost();
            h.RunUntil(() => Menu != null && Menu.InitFinished && Menu.MainPage.activeInHierarchy && !GameManager.Instance.LoadingScreen.activeSelf, 30, "the main menu");
            h.Click(Menu.SettingBtn);
            h.Click(GameObject.Find("SettingManager/Root/常规/GamepadCanUsed"));
            h.Click(SettingManager.Instance.CloseBtn);
            var lists = new[] { MainMenuManager.SelectedState.CardSelected, MainMenuManager.SelectedState.TalentSelected,
                MainMenuManager.SelectedState.PillSelected, MainMenuManager.SelectedState.ItemSelected, MainMenuManager.SelectedState.MonsterSelected };
            // Each round presses down until menuIndex is 3 (图鉴), starting from wherever the
            // previous round left the cursor.
            for (int i = 0; i < lists.Length; i++)
            {
                while (Menu.menuIndex != 3) Pad("dpad/down"); // 图鉴
                Pad("buttonSouth");
                // Five categories, one per entry of lists, in the same order as secondMenuIndex.
                h.RunUntil(() => Menu.selectedState == MainMenuManager.SelectedState.CodexSelected && Menu.secondMenu.Count == 5, 2, "the codex categories");
                while (Menu.secondMenuIndex != i) Pad("dpad/down");
                Pad("buttonSouth");
                h.RunUntil(() => Menu.selectedState == lists[i], 2, lists[i].ToString());
                // Moves once down and once right inside the open list before leaving it.
                Pad("dpad/down"); Pad("dpad/right");
                Pad("buttonEast");
                // East returns straight to the main menu, not to the categories.
                h.RunUntil(() => Menu.selectedState == MainMenuManager.SelectedState.MenuSelected, 2, "the main menu again");
            }
            Assert.Empty(EngineLoop.Exceptions);
        }
    }
}
