/*
 * Each test reaches a state through GameHost helpers (EnterBattle, ToMap, Win), then clicks the
 * reward, relic, potion, deck or upgrade UI. It checks run state against table rows or earlier
 * values, and ends by asserting that EngineLoop.Exceptions stayed empty. CampClick is used for
 * reward-panel buttons, and plain Click for everything else.
 */
using System;
using System.Linq;
using DeckBuildingGame;
using TMPro;
using UnityEngine;
using Xunit;
using static Game.Tests.GameHost;

namespace Game.Tests
{
    /// <summary>Job 8: the rewards of a won battle (CampManager), a 心法 pick (RelicManager), potions (PotionManager),
    /// the deck view and card detail (DisplayManager, CardInfoManager) and an upgrade pick (UpgradePreviewManager).</summary>
    public class RewardsTests
    {
        static RunManager Run => RunManager.Instance;
        static Battle B => Battle.Instance;
        static CampManager Camp => CampManager.Instance;
        static PotionManager Potions => PotionManager.Instance;
        static DisplayManager Display => DisplayManager.Instance;

        /// <summary>
        /// This reads the hero's dialogue text. Any missing child in the Find chain throws.
        /// </summary>
        static string Bark => Run.Player.UnitView.transform.Find("Dialogue/Text").GetComponent<TextMeshPro>().text;

        [Fact]
        public void AWonBattleOpensTheRewardPanel_CrystalsPillPotionAndAPickedCardAreTaken_SkipWaitsForTheDraw_AFullBeltRefuses_AllTakenLeavesToTheMap()
        {
            using var h = EnterBattle("山贼");
            // AddItem returns something with IsCompleted, which is waited on here before the belt
            // is filled.
            var pickup = Run.AddItem("捡破烂"); // the 心法 that makes a potion certain
            h.RunUntil(() => pickup.IsCompleted, 5, "the pickup");
            // The results are discarded. The starting 伤药 plus three 飞刀 fill the belt, which the
            // next line asserts.
            for (int i = 0; i < 3; i++) _ = Run.AddItem("飞刀"); // 伤药 and three 飞刀: the belt is full
            Assert.Equal(Potions.PotionMax, Potions.PotionCards.Count);
            int crystal = Run.Crystal, deck = Run.Deck.Count;
            // Random(1) is a fixed seed whose reward roll includes a pill, so PillBtn is present.
            Run.随机卡牌奖励种子 = new System.Random(1); // a seed that rolls a pill too
            h.Win();
            h.RunUntil(() => Camp.IsShowed && Camp.transform.Find("Root").gameObject.activeSelf, 10, "the reward panel");
            // Exactly five buttons are offered, in this order.
            Assert.Equal(new[] { "PickBtn", "EventPickBtn", "Potion1", "PillBtn", "DrawBtn" }, Camp.BtnList.Select(b => b.name));
            // The event crystals come from the troop row's Money2.
            Assert.Equal(DataManager.Instance.Get<Troop_>("山贼").Money2, Camp.EventCrystalPicked);
            Assert.Equal(Camp.CrystalPicked.ToString(), Camp.PickBtn.transform.Find("Crystal").GetComponent<TextMeshPro>().text);
            Assert.Contains(Camp.PotionsPicked[0], new[] { "伤药", "飞刀" });

            // Skip is refused while DrawBtn is still offered, and the hero barks instead.
            h.CampClick(Camp.SkipBtn); // refused while the draw is left
            h.RunUntil(() => Bark.Contains("我还有一招没学"), 2, "the bark");
            // A full belt refuses the potion offer: the panel, the button and the belt count are
            // all unchanged.
            h.CampClick(Camp.PotionBtns[0]); // refused: no free slot
            Assert.True(Camp.IsShowed);
            Assert.Contains(Camp.PotionBtns[0], Camp.BtnList);
            Assert.Equal(Potions.PotionMax, Potions.PotionCards.Count);
            // Discarding slot 3 frees a slot, so the next click on the offer takes it.
            h.CampClick(Potions.PotionBtns[3]); // a slot freed: the offer is taken (any click makes the panel wait)
            h.CampClick(Potions.ConfirmBtn.transform.Find("Discard").gameObject);
            h.CampClick(Camp.PotionBtns[0]);
            h.RunUntil(() => Potions.PotionCards.Count == Potions.PotionMax, 5, "the potion");
            // The taken potion goes last on the belt.
            Assert.Equal(Camp.PotionsPicked[0], Potions.PotionBtns.Last().name);
            Assert.DoesNotContain(Camp.PotionBtns[0], Camp.BtnList);

            h.CampClick(Camp.PickBtn);
            h.CampClick(Camp.EventPickBtn);
            // Both crystal buttons credit their sums, and PickBtn leaves the list.
            h.RunUntil(() => Run.Crystal == crystal + Camp.CrystalPicked + Camp.EventCrystalPicked, 5, "the crystals");
            Assert.DoesNotContain(Camp.PickBtn, Camp.BtnList);
            int maxHp = Run.Player.MaxHp;
            h.CampClick(Camp.PillBtn); // 小还丹: into the pill bar, +3 max hp
            h.RunUntil(() => ItemManager.Instance.PotionIcons.Any(i => i.name == Camp.pillId), 5, "the pill");
            Assert.Equal(maxHp + 3, Run.Player.MaxHp);

            h.CampClick(Camp.DrawBtn);
            // The wait lasts until picking has begun and RewardCnt cards are listed.
            h.RunUntil(() => Run.CardPicking && Display.ListedCards.Count == Run.RewardCnt, 5, "the card draw");
            h.Run(0.4f); // the pick's click delay
            var card = Display.ListedCards[1];
            h.Click(card.CardView.gameObject);
            // Once the draw is spent the list is empty, and the panel gives way to the map on
            // floor 1.
            h.RunUntil(() => !Run.CardPicking && Camp.BtnList.Count == 0, 5, "the pick"); // the draw is spent (领悟最大次数 1)
            Assert.Equal((deck + 1, card.Id), (Run.Deck.Count, Run.Deck.Last().Id));
            h.RunUntil(() => Run.Map.RoadPicking && Run.Map.Roads.All(r => r.activeInHierarchy), 10, "the map");
            Assert.Equal(1, Run.Map.CurrentFloor);
            Assert.False(Camp.IsShowed);
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void ABossesInnerCoreOffersThree心法_RefreshedOnce_ThePickJoinsTheTalentBar()
        {
            // A boss fight, so winning yields the inner core (Run.Relic).
            using var h = EnterBattle("大野猪"); // a 头目 (Troop_ Type BOSS)
            h.Win();
            // Its collider is enabled once it can be clicked.
            h.RunUntil(() => Run.Relic != null && Run.Relic.GetComponent<BoxCollider>().enabled, 10, "the inner core");
            var relics = RelicManager.Instance;
            Assert.Equal(3, relics.relicList.Count);
            // Every offer's Hex_ row has the hero's color 侍卫.
            Assert.All(relics.relicList, r => Assert.Equal("侍卫", DataManager.Instance.Get<Hex_>(r.name).Color));

            h.Click(Run.Relic);
            h.RunUntil(() => relics.isChoosing && relics.relicList.All(r => r.activeSelf), 5, "the offers");
            h.Run(0.4f); // the click delay
            var first = relics.relicList.Select(r => r.name).ToList();
            int refreshes = Run.RelicRefreshCnt;
            h.Click(relics.refreshBtn);
            h.RunUntil(() => relics.relicList.Count == 3 && relics.relicList.All(r => r.activeSelf), 5, "new offers");
            // One refresh lowers RelicRefreshCnt by 1, and the label shows the new count as ×n.
            Assert.Equal(refreshes - 1, Run.RelicRefreshCnt);
            Assert.Equal($"×{refreshes - 1}", relics.refreshBtn.transform.Find("Cnt").GetComponent<TextMeshPro>().text);
            // The refreshed offers are three distinct names.
            Assert.Equal(3, relics.relicList.Select(r => r.name).Distinct().Count());

            h.Run(0.4f);
            var pick = relics.relicList[0].name;
            h.Click(relics.relicList[0]);
            h.RunUntil(() => Camp.IsShowed, 10, "the reward panel");
            Assert.Contains(Run.Items, it => it.Id == pick);
            Assert.Contains(ItemManager.Instance.ItemIcons, icon => icon.name == pick);
            // The talent bar keeps the starting 血饮刀 first and adds the pick after it.
            Assert.Equal(new[] { "血饮刀", pick }, ItemManager.Instance.TalentIcons.Select(i => i.name));
            Assert.Equal(B.CurBlood.ToString(), ItemManager.Instance.TalentIcons[0].transform.Find("Text").GetComponent<TextMeshPro>().text); // 血饮刀 counts 怒气
            // After the pick, the core is gone and the relic screen is closed.
            Assert.True(Run.Relic == null && !relics.isShowed);
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void APotionIsAimedLikeACard_ItsCardHits_TheSlotEmpties_ADiscardRemovesOne_OutOfBattleOnlyUseOutOfBattleOnesWork()
        {
            using var h = EnterBattle("山贼");
            for (int i = 0; i < 2; i++) _ = Run.AddItem("飞刀");
            // The starting 伤药 plus the two 飞刀 just added.
            Assert.Equal(new[] { "伤药", "飞刀", "飞刀" }, Potions.PotionBtns.Select(b => b.name));
            var enemy = B.Enemies.Single();
            int hp = enemy.CurHp, cost = B.CurCost;

            h.Click(Potions.PotionBtns[1]); // the confirm/discard buttons
            Assert.True(Potions.ConfirmBtn.activeSelf);
            // Confirming a potion that needs a target enters BattleState.Drag with InDrag set, as
            // a card would.
            h.Click(Potions.ConfirmBtn.transform.Find("Confirm").gameObject); // 飞刀 needs a target: aimed like a card
            Assert.Equal((BattleState.Drag, "飞刀"), (B.PlayerState, Potions.InDrag?.Id));
            h.Click(enemy.UnitView.GetComponentInChildren<BoxCollider>().gameObject);
            h.RunUntil(() => PlayersTurn() && Potions.PotionBtns.Count == 2, 10, "the potion's use");
            // The potion's card deals 10 damage and leaves the cost untouched.
            Assert.Equal((hp - 10, cost), (enemy.CurHp, B.CurCost)); // the 飞刀 card: 10 damage, no energy

            h.Click(Potions.PotionBtns[1]);
            h.Click(Potions.ConfirmBtn.transform.Find("Discard").gameObject);
            Assert.Equal(new[] { "伤药" }, Potions.PotionCards.Select(c => c.Id));
            // ItemLost records both the used 飞刀 and the discarded one.
            Assert.Equal(new[] { "飞刀", "飞刀" }, Run.ItemLost);

            // Re-adding one puts a 飞刀 back in slot 1 for the out-of-battle checks.
            _ = Run.AddItem("飞刀");
            h.Win(); // out of battle now
            // The hero loses 20 hp first, so the 10-point heal is not capped by max hp.
            Run.Player.CurHp -= 20;
            int heroHp = Run.Player.CurHp;
            h.Click(Potions.PotionBtns[1]); // 飞刀: its confirm is greyed and does nothing
            EngineLoop.Frame();
            // A confirm text that is not white marks it as unusable here.
            Assert.NotEqual(Color.white, Potions.ConfirmBtn.transform.Find("ConfirmText").GetComponent<TextMeshPro>().color);
            h.Click(Potions.ConfirmBtn.transform.Find("Confirm").gameObject);
            h.Run(0.5f);
            // Confirming changed nothing: both potions remain.
            Assert.Equal(2, Potions.PotionCards.Count);
            h.Click(Potions.PotionBtns[1]); // a second click on it closes the buttons
            Assert.False(Potions.ConfirmBtn.activeSelf);

            h.Click(Potions.PotionBtns[0]); // 伤药 (UseOutOfBattle) heals 10
            h.Click(Potions.ConfirmBtn.transform.Find("Confirm").gameObject);
            h.RunUntil(() => Run.Player.CurHp == heroHp + 10, 5, "the heal");
            // Only the used 伤药 has left the belt.
            Assert.Equal(new[] { "飞刀" }, Potions.PotionBtns.Select(b => b.name));
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void TheDeckIconShowsTheDeck_ScrollsIt_ACardsDetailShowsItsUpgrade_ReturnGoesBackToTheMap()
        {
            using var h = ToMap();
            h.Click(Run.DeckIcon);
            Assert.True(Display.IsShowingDeck && Run.ReturnIcon.activeSelf);
            // The listed cards follow the deck's order.
            Assert.Equal(Run.Deck.Select(c => c.Id), Display.ListedCards.Select(c => c.Id));
            Assert.Equal("侍卫 牌组", Display.TooltipText.text);
            float y = Display.transform.position.y;
            // One wheel step of -2 moves the view 1 to 2 units up. After a second it springs back
            // to within 0.5 of the start.
            Input.Scroll(-2); EngineLoop.Frame(); // the wheel moves it, past its limit it springs back
            Assert.InRange(Display.transform.position.y, y + 1, y + 2);
            h.Run(1);
            Assert.InRange(Display.transform.position.y, y, y + 0.5f);

            h.Click(Display.ListedCards[0].CardView.gameObject); // 砍: shown with 砍+ beside it
            var info = CardInfoManager.Instance;
            h.RunUntil(() => info.IsShowed, 2, "the card's detail");
            Assert.Equal(("砍", "砍+"), (info.ShowedCard.Id, info.HiddenCard.Id));
            // The deck view and the return icon hide while the detail is open, and they return
            // when it closes.
            Assert.False(Display.gameObject.activeSelf || Run.ReturnIcon.activeSelf);
            h.Click(info.HiddenCard.CardView.gameObject); // the twin swaps in
            h.RunUntil(() => info.ShowedCard.Id == "砍+", 2, "the swap");
            // Mouse1 is the right button.
            h.Key(KeyCode.Mouse1); // a right click closes it
            Assert.False(info.IsShowed);
            Assert.True(Display.gameObject.activeSelf && Display.IsShowingDeck && Run.ReturnIcon.activeSelf);

            h.Click(Run.ReturnIcon);
            Assert.False(Display.IsShowed || Display.IsShowingDeck || Run.ReturnIcon.activeSelf);
            // Closing clears ListedCards as well as hiding the view.
            Assert.Empty(Display.ListedCards);
            h.RunUntil(() => Run.Map.RoadPicking && Run.Map.Roads.All(r => r.activeInHierarchy), 5, "the map");
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void AnUpgradePickPreviewsTheCardAndItsUpgrade_CancelGoesBack_ConfirmUpgradesItInTheDeck()
        {
            using var h = ToMap("磨剑石1"); // an event whose option upgrades one card (InEvent_ Upgrade 1)
            h.Click(Run.Map.Roads[0]);
            h.RunUntil(() => Ev?.Id == "磨剑石1" && Ev.Results?.Count > 0, 20, "the event");
            h.Click(Ev.Results[0]);
            // The pick is ready when it allows one card, shows the preview and lists all 10 deck
            // cards.
            h.RunUntil(() => Display.AllowPicking == 1 && Display.ShowPreview && Display.ListedCards.Count == 10, 10, "the pick");
            h.Run(0.4f); // the pick's click delay
            var preview = UpgradePreviewManager.Instance;

            h.Click(Display.ListedCards.First(c => c.Id == "砍").CardView.gameObject);
            Assert.True(preview.IsShowed && preview.Root.activeSelf);
            // The preview holds exactly the card and its upgraded form.
            Assert.Equal(new[] { "砍", "砍+" }, preview.GetComponentsInChildren<CardView>().Select(v => v.Card.Id));
            // A click on the dark backdrop cancels the preview and gives controller input back to
            // the pick.
            h.Click(DarkManager.Instance.gameObject); // a click beside it: back to the pick
            Assert.False(preview.IsShowed || Display.disableControllerInput);

            var block = Display.ListedCards.First(c => c.Id == "挡");
            // No identifies this copy, since several cards share the Id 挡.
            int blockNo = block.No;
            h.Click(block.CardView.gameObject);
            Assert.True(preview.IsShowed);
            h.Click(preview.ConfirmBtn);
            h.RunUntil(() => Ev.Id == "磨剑石2" && !Display.IsShowed && Run.Deck.Any(c => c.Id == "挡+"), 10, "the upgrade");
            Assert.Equal("挡+", Run.Deck.Single(c => c.No == blockNo).Id);
            // Only the chosen 挡 changed: five 砍 remain, and exactly one card has a +.
            Assert.Equal((5, 1), (Run.Deck.Count(c => c.Id == "砍"), Run.Deck.Count(c => c.Id.EndsWith("+"))));
            Assert.False(preview.IsShowed || preview.Root.activeSelf);
            Assert.Empty(EngineLoop.Exceptions);
        }
    }
}
