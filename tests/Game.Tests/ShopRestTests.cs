/*
 * Checks the shop and the rest places through clicks on a live run. OpenCargo walks the first road
 * to a Shop node, clicks the shopkeeper and waits until Cargo has stocked its cards, pills and
 * potions, and the shop tests buy from it, check prices against GetSystemData's keys and the item
 * configs, and leave by the skip button. The rest tests set HP to 30, enter a BonfireManager place
 * by its road and press its button by click or pad. The theory sets the floor, chapter and place
 * so each place's effect can be read off the deck, HP, crystals or items once the map returns.
 */
using System.Collections.Generic;
using System.Linq;
using DeckBuildingGame;
using TMPro;
using UnityEngine;
using Xunit;
using static Game.Tests.GameHost;

namespace Game.Tests
{
    /// <summary>Jobs 9-10: buy in the shop (Shop → Cargo), use a rest place (BonfireManager); the shop's and the places' rules.</summary>
    public class ShopRestTests
    {
        static RunManager Run => RunManager.Instance;
        static MainMenuManager Menu => MainMenuManager.Instance;
        static List<string> DeckIds => Run.Deck.Select(c => c.Id).ToList();
        /// <summary>
        /// The price text's controller for a shop slot; GetMoney(false) is read as the price shown
        /// and compared with the crystals taken.
        /// </summary>
        static MoneyTextController Price(Transform slot) => slot.Find("MoneyIcon/MoneyText").GetComponent<MoneyTextController>();

        /// <summary>A new 侍卫 run, its opening event left by 直接上路; the map open, its first road the given node.</summary>
        static GameHost AtMap(string node) => ToMap(node);

        /// <summary>Road click to the shop, then a click on the shopkeeper: the cargo stocked.</summary>
        internal static Cargo OpenCargo(GameHost h)
        {
            h.Click(Run.Map.Roads[0]);
            // Waits until the road's node carries a Shop whose keeper is shown, which is when the
            // keeper can be clicked.
            h.RunUntil(() => Run.UnknownMapNode?.GetComponent<Shop>()?.ShopKeeper.activeSelf == true, 20, "the shopkeeper");
            var shop = Run.UnknownMapNode.GetComponent<Shop>();
            h.Click(shop.ShopKeeper.transform.Find("Spine").gameObject);
            // Two stocked potions mark the cargo as filled.
            h.RunUntil(() => shop.Cargo?.GetComponent<Cargo>()?.ShopPotions.Count == 2, 5, "the stocked cargo");
            h.Run(0.5f); // Cargo's prepTime
            return shop.Cargo.GetComponent<Cargo>();
        }

        [Fact]
        public void BuyingACardAPillAndAPotionTakesTheirPricesAndSkipLeavesToTheMap()
        {
            using var h = AtMap("Shop");
            // SetCrystal takes a change, as the refusal test shows, so this adds 300 crystals to
            // make all three buys affordable.
            Run.SetCrystal(300);
            var cargo = OpenCargo(h);
            var root = cargo.transform.Find("Root");
            // Six cards, four pills and two potions on sale, with every pill of a 丹药 type.
            Assert.Equal((6, 4, 2), (cargo.ShopCards.Count, cargo.ShopPills.Count, cargo.ShopPotions.Count));
            Assert.All(cargo.ShopPills, p => Assert.Contains("丹药", p.Config.Type));

            var card = cargo.ShopCards[0];
            var cardSlot = root.Find("Card1");
            int crystal = Run.Crystal, price = Price(cardSlot).GetMoney(false), deck = Run.Deck.Count;
            h.Click(card.CardView.gameObject);
            h.RunUntil(() => Run.Deck.Count == deck + 1, 2, "the bought card");
            // The bought card joins the deck last, so ^1 is the one just bought.
            Assert.Equal(card.Id, Run.Deck[^1].Id);
            Assert.Equal(crystal - price, Run.Crystal);
            // A sold card loses its view and its slot's price icon, so it can't be bought twice.
            Assert.Null(card.CardView);
            Assert.Null(cardSlot.Find("MoneyIcon"));

            var pill = cargo.ShopPills[0];
            crystal = Run.Crystal; price = Price(root.Find("Pill1")).GetMoney(false);
            // A pill is bought by clicking its cabinet; Cabinet1 goes with the Pill1 price.
            h.Click(root.Find("Cabinet1").gameObject);
            // Waits for Solding to clear too, so the next buy doesn't start mid-sale.
            h.RunUntil(() => Run.Items.Any(it => it.Id == pill.Id) && !cargo.Solding, 5, "the bought pill");
            Assert.Equal(crystal - price, Run.Crystal);
            Assert.True(root.Find("Cabinet1").GetComponent<SpriteRenderer>().enabled); // the cabinet shows it sold

            var potion = cargo.ShopPotions[0];
            crystal = Run.Crystal; price = Price(root.Find("Potion1")).GetMoney(false);
            h.Click(root.Find("Potion1/Icon").gameObject);
            // Two buttons: the potion the run started with and the one just bought, placed second.
            h.RunUntil(() => PotionManager.Instance.PotionBtns.Count == 2, 3, "the bought potion");
            Assert.Equal(potion.Id, PotionManager.Instance.PotionBtns[1].name);
            Assert.Equal(crystal - price, Run.Crystal);
            Assert.Equal(Run.Crystal.ToString(), Run.CrystalText.GetComponent<TextMeshPro>().text);

            var keeper = cargo.Shop.GetComponent<Shop>().ShopKeeper;
            h.Click(cargo.SkipBtn);
            h.RunUntil(() => Run.Map.RoadPicking, 10, "the map");
            Assert.Equal("客官慢走，后会有期。", keeper.transform.Find("Dialogue/Text").GetComponent<TextMeshPro>().text); // 商人走了, something sold
            Assert.False(keeper.activeSelf);
            Assert.Equal(1, Run.Map.CurrentFloor);
            Assert.Empty(EngineLoop.Exceptions);
        }

        /// <summary>Three of the six shop pills owned: three on sale, and a buy still refreshes the prices (Cargo.RefreshPrice).</summary>
        [Fact]
        public void ABuyWithFewerThanFourPillsOnSaleEnds()
        {
            using var h = AtMap("Shop");
            Run.SetCrystal(300);
            // Three of the shop's pills owned, so the cargo stocks only the other three, short of
            // its usual four.
            foreach (var id in new[] { "回春丹", "小还丹", "洗髓丹" }) { var pill = new Item(); pill.Born(id); Run.Items.Add(pill); }
            var cargo = OpenCargo(h);
            Assert.Equal(3, cargo.ShopPills.Count);
            int deck = Run.Deck.Count;
            h.Click(cargo.ShopCards[0].CardView.gameObject);
            // The card buy must both reach the deck and finish its sale while fewer than four
            // pills are on sale.
            h.RunUntil(() => Run.Deck.Count == deck + 1 && !cargo.Solding, 2, "the bought card");
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void ShopPricesComeFromTheRarityKeysAndABuyWithoutTheCrystalsIsRefused()
        {
            using var h = AtMap("Shop");
            // Adds the difference so exactly 10 crystals remain, as the final check on (10, items,
            // 1) shows.
            Run.SetCrystal(10 - Run.Crystal);
            var cargo = OpenCargo(h);
            var root = cargo.transform.Find("Root");
            string[] keys = { "", "铜卡价格", "银卡价格", "金卡价格", "翡翠卡价格" };
            for (int i = 0; i < 6; i++)
            {
                var slot = root.Find("Card" + (i + 1));
                bool discounted = Price(slot).IsDiscount;
                // Only the first four card slots have banners; a discount shows as its slot's
                // banner.
                Assert.Equal(discounted, i < 4 && root.Find("Banner" + (i + 1)).gameObject.activeSelf);
                // A discounted price is half, so it is doubled back to the full one; the key is
                // read by the card's Rarity, and with a key of 50 the full price must lie from 40
                // to 60.
                float full = cargo.CardPrice[i] * (discounted ? 2 : 1), key = int.Parse(GameManager.GetSystemData(keys[cargo.ShopCards[i].Config.Rarity]));
                Assert.InRange(full, key * 0.8f, key * 1.2f);
                Assert.Equal(Mathf.RoundToInt(cargo.CardPrice[i]), Price(slot).GetMoney(false));
                Assert.Equal(Color.red, slot.Find("MoneyIcon/MoneyText").GetComponent<TextMeshPro>().color); // too dear
            }
            // Exactly two of the four bannered slots are discounted.
            Assert.Equal(2, Enumerable.Range(0, 4).Count(i => Price(root.Find("Card" + (i + 1))).IsDiscount));
            for (int i = 0; i < 4; i++)
                Assert.InRange(cargo.PillPrice[i], cargo.ShopPills[i].Config.Price * 0.8f, cargo.ShopPills[i].Config.Price * 1.2f);

            var deck = DeckIds;
            int items = Run.Items.Count;
            h.Click(cargo.ShopCards[0].CardView.gameObject);
            h.Click(root.Find("Cabinet1").gameObject);
            h.Click(root.Find("Potion1/Icon").gameObject);
            // One second for any sale to play out, after which nothing may have changed.
            h.Run(1);
            Assert.Equal(deck, DeckIds);
            Assert.Equal((10, items, 1), (Run.Crystal, Run.Items.Count, PotionManager.Instance.PotionBtns.Count));
            Assert.NotNull(cargo.ShopCards[0].CardView);
            // Its sprite is still off: the cabinet does not show sold, unlike after the real buy
            // above.
            Assert.False(root.Find("Cabinet1").GetComponent<SpriteRenderer>().enabled);
            Assert.False(cargo.Sold);
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void ARestAtTheTempleHealsAQuarterOfMaxHpAndGoesOnToTheNextFloor()
        {
            using var h = AtMap("Temple");
            // SetCurHp also takes a change, so HP becomes 30.
            _ = Run.SetCurHp(30 - Run.Player.CurHp);
            h.Click(Run.Map.Roads[0]);
            var bf = BonfireManager.Instance;
            h.RunUntil(() => bf.IsShowed, 20, "the rest place");
            Assert.Equal((GameManager.GetSystemData("破庙按钮名字"), GameManager.GetSystemData("破庙按钮上说明")),
                (bf.RockBtn.transform.Find("Text").GetComponent<TextMeshPro>().text, bf.Title.text));

            Run.Map.选关id = "Temple"; // the next floor's first road: a second rest place
            h.Click(bf.RockBtn.transform.Find("Bgd").gameObject);
            h.RunUntil(() => Run.Map.RoadPicking, 10, "the map");
            // A quarter of the 80 max HP: 30 + 20 = 50.
            Assert.Equal(30 + 80 / 4, Run.Player.CurHp);
            Assert.Equal("50/80", Run.HpText.GetComponent<TextMeshPro>().text);
            Assert.False(bf.transform.Find("Root").gameObject.activeSelf);
            Assert.Equal(1, Run.Map.CurrentFloor);
            // Waits until every road is active and lets the map settle, so the next click lands on
            // a live road.
            h.RunUntil(() => Run.Map.Roads.All(r => r.activeInHierarchy), 10, "the roads"); h.Run(0.3f);
            h.Click(Run.Map.Roads[0]); // faded out when left, its Root fades in again (Anim_FadeIn)
            h.RunUntil(() => bf.IsShowed && bf.transform.Find("Root").GetComponentsInChildren<TextMeshPro>().All(t => t.color.a > 0.99f), 20, "the second rest place shown");
            Assert.Empty(EngineLoop.Exceptions);
        }

        /// <summary>By pad (GamepadCanUsed ticked): South rests once, a second South while the place fades out does nothing.</summary>
        [Fact]
        public void ASecondPadPressWhileTheRestPlaceFadesOutDoesNothing()
        {
            using var h = AtMap("Temple");
            // Lets the pad work, so the presses below reach the rest place.
            GameManager.Instance.GamepadCanUsed = true;
            _ = Run.SetCurHp(30 - Run.Player.CurHp);
            h.Click(Run.Map.Roads[0]);
            var bf = BonfireManager.Instance;
            h.RunUntil(() => bf.IsShowed, 20, "the rest place");
            Pad("dpad/down"); // controller mode on
            // Two presses in a row: only the first may rest.
            Pad("buttonSouth"); Pad("buttonSouth");
            h.RunUntil(() => Run.Map.RoadPicking, 10, "the map");
            h.Run(1f);
            // Healed once to 50 and still on floor 1, so the second press neither healed again nor
            // moved the run on.
            Assert.Equal((30 + 80 / 4, 1), (Run.Player.CurHp, Run.Map.CurrentFloor));
            Assert.Empty(EngineLoop.Exceptions);
        }

        /// <summary>Each place of each chapter (佛堂: its option), entered by its road on the floor before the boss (a run set at that
        /// chapter and floor: the next floor is then the boss road, as the data holds chapter 1's troops only); its picks made by clicks.</summary>
        [Theory]
        [InlineData("Temple", 2, "茅屋")]
        [InlineData("Temple", 3, "客栈")]
        [InlineData("Fall", 1, "瀑布")]
        [InlineData("Fall", 2, "渡口")]
        [InlineData("Fall", 3, "演武场")]
        [InlineData("Cave", 1, "洞窟")]
        [InlineData("Cave", 2, "小岛")]
        [InlineData("Cave", 3, "集市")]
        [InlineData("Cellar", 1, "酒窖")]
        [InlineData("Cellar", 2, "漩涡")]
        [InlineData("Cellar", 3, "花街")]
        [InlineData("Buddhist", 0, "佛堂")]
        [InlineData("Buddhist", 1, "佛堂")]
        [InlineData("Buddhist", 2, "佛堂")]
        public void EachRestPlaceAppliesItsEffect(string node, int stageOrOption, string place)
        {
            using var h = ToEvent();
            // Floor 13 is the one before the boss, so after the place the next floor is the boss
            // road.
            Run.Map.CurrentFloor = 12; // 直接上路 goes on to floor 13, its first road the place
            Run.Map.选关id = node;
            h.EndEvent(2);
            // The chapter picks the place for a node; for 佛堂 the number is the option's index
            // instead.
            if (node != "Buddhist") Run.StageCnt = stageOrOption;
            _ = Run.SetCurHp(30 - Run.Player.CurHp);
            var deck0 = DeckIds;
            int crystal0 = Run.Crystal, items0 = Run.Items.Count;
            h.Click(Run.Map.Roads[0]);
            var bf = BonfireManager.Instance;
            h.RunUntil(() => bf.IsShowed, 20, "the rest place");
            Assert.Equal(place, Run.Map.NameViaId(node));
            var btn = node == "Buddhist" ? bf.BuddhistRockBtn[stageOrOption] : bf.RockBtn;
            // The button's name key is the place plus 按钮名字, with the 1-based option number added
            // for 佛堂: option 1 reads 佛堂按钮名字2.
            Assert.Equal(GameManager.GetSystemData(place + "按钮名字" + (node == "Buddhist" ? stageOrOption + 1 + "" : "")), btn.transform.Find("Text").GetComponent<TextMeshPro>().text);

            h.Click(btn.transform.Find("Bgd").gameObject);
            var dm = DisplayManager.Instance;
            // Up to 60 rounds of half a second, each answering whichever picker is open, until the
            // map takes roads again.
            for (int n = 0; n < 60 && !Run.Map.RoadPicking; n++)
            {
                h.Run(0.5f);
                // Waits for the run's click delay to run out, or a pick's click could be dropped.
                h.RunUntil(() => Run.ClickDelay <= 0, 1, "the pick's click delay");
                if (UpgradePreviewManager.Instance.IsShowed) h.Click(UpgradePreviewManager.Instance.ConfirmBtn); // 瀑布 / 参悟
                else if (dm.ListedCards.Count > 0 && (Run.CardPicking || dm.AllowPicking == 1 && !dm.IsRemove)) h.Click(dm.ListedCards[0].CardView.gameObject);
                else if (dm.ListedCards.Count > 0 && dm.AllowPicking > 0) // 酒窖 / 漩涡 / 花街 / 忏悔: pick, then confirm
                {
                    // Takes the first AllowPicking cards into a list before clicking, so the loop
                    // does not walk ListedCards while the clicks may change it.
                    foreach (var c in dm.ListedCards.Take(dm.AllowPicking).ToList()) h.Click(c.CardView.gameObject);
                    h.Click(dm.ConfirmBtn);
                }
            }
            Assert.True(Run.Map.RoadPicking, "back on the map");
            var deck = DeckIds;
            // Upgraded cards end in +, and 酒醉 counts the cards of that id the place added.
            int hp = Run.Player.CurHp, plus = deck.Count(id => id.EndsWith("+")), drunk = deck.Count(id => id == "酒醉");
            // The key is the place, with the option appended for 佛堂: option 1 gives 佛堂1.
            switch (place + (node == "Buddhist" ? stageOrOption : ""))
            {
                case "茅屋": case "佛堂0": Assert.Equal(30 + 80 / 4, hp); break;
                // 35% of 80 is 28, so HP goes from 30 to 58.
                case "客栈": Assert.Equal(30 + 80 * 35 / 100, hp); break;
                // One upgrade and no new card; the loop picked the first listed card, which comes
                // back as 砍+ at the deck's head.
                case "瀑布": case "佛堂1": Assert.Equal((1, deck0.Count), (plus, deck.Count)); Assert.Equal("砍+", deck[0]); break;
                case "演武场": Assert.Equal((2, deck0.Count), (plus, deck.Count)); break;
                case "洞窟": Assert.Equal(deck0.Count + 1, deck.Count); break;
                case "渡口": Assert.Equal(deck0.Count + 3, deck.Count); break;
                case "小岛":
                    // Crystals rise by 45 to 55, and a second potion joins the one held.
                    Assert.InRange(Run.Crystal - crystal0, 45, 55);
                    Assert.Equal(2, PotionManager.Instance.PotionBtns.Count);
                    break;
                case "集市":
                    var pill = Assert.Single(Run.Items.Skip(items0)).Config;
                    Assert.Equal("丹药", pill.Type);
                    Assert.InRange(pill.Price, 60, 100);
                    break;
                // Same deck size: each 酒醉 takes a card's place, leaving 4 砍 at 酒窖 and 3 at 花街 with
                // two 酒醉.
                case "酒窖": Assert.Equal((1, deck0.Count, 4), (drunk, deck.Count, deck.Count(id => id == "砍"))); break;
                case "花街": Assert.Equal((2, deck0.Count, 3), (drunk, deck.Count, deck.Count(id => id == "砍"))); break;
                case "漩涡":
                    Assert.Equal(deck0.Count, deck.Count);
                    // Same size with two ids the deck did not hold before.
                    Assert.Equal(2, deck.Count(id => !deck0.Contains(id)));
                    break;
                // 佛堂's third option removes one card, leaving 4 砍.
                case "佛堂2": Assert.Equal((deck0.Count - 1, 4), (deck.Count, deck.Count(id => id == "砍"))); break;
                default: Assert.Fail(place); break;
            }
            // Floor 13 plus one: the place leads on to the next floor.
            Assert.Equal(14, Run.Map.CurrentFloor);
            Assert.Empty(EngineLoop.Exceptions);
        }
    }
}
