/*
 * Plays three flows through GameHost's helpers and checks what each shows from the game's data
 * tables. The flows are a boss win as 道士 whose inner core offers three of his 心法, the waterfall
 * turning one 踢 into 踢+, and the codex listing a monster met in chapter 1. Each test waits on game
 * state with RunUntil, and ends by requiring that no exception was recorded over its frames.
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
    /// <summary>The data rows every hero and card needs: another hero's 心法 offers (Hex_/Talent_), an upgrade of a
    /// card other than 砍/挡 (its Card_ + row), a chapter 1 monster in the codex (Codex_).</summary>
    public class DataRowsTests
    {
        /// <summary>
        /// Expression-bodied, so each read fetches the current Instance and a singleton replaced by
        /// a scene change or a new GameHost is not held stale.
        /// </summary>
        static RunManager Run => RunManager.Instance;
        static Battle B => Battle.Instance;
        static MainMenuManager Menu => MainMenuManager.Instance;

        /// <summary>Exceptions in frames, but the stand-in's (as RewardsTests: CardView.Update's raycast for the "Weapon" layer).</summary>
        [Fact]
        public void ADaoshisInnerCoreOffersThreeOfHis心法_ThePickedOneIsAdded()
        {
            using var h = EnterBattle("大野猪", "道士"); // a 头目
            h.Win("踢"); // the last blow: 踢 by its key, aimed at the boar, 确认选牌
            // Waits up to 10 game seconds (600 frames) for the relic to exist with its BoxCollider
            // enabled, so the Click that follows finds it ready.
            h.RunUntil(() => Run.Relic != null && Run.Relic.GetComponent<BoxCollider>().enabled, 10, "the inner core");

            var relics = RelicManager.Instance;
            h.Click(Run.Relic);
            // Names are read only after every offer object is active, not merely once isChoosing
            // turns true.
            h.RunUntil(() => relics.isChoosing && relics.relicList.All(r => r.activeSelf), 5, "the offers");
            var offers = relics.relicList.Select(r => r.name).ToList();
            Assert.Equal(3, offers.Distinct().Count());
            // Each offer's object name is a Hex_ id whose Color must be the hero's id, and the
            // next check ties the same id to a Talent_ row's Name, so a 心法 missing from either
            // table fails here.
            Assert.All(offers, id => Assert.Equal("道士", DataManager.Instance.Get<Hex_>(id).Color));
            Assert.All(relics.relicList, r => Assert.Equal(DataManager.Instance.Get<Talent_>(r.name).Name, r.transform.Find("Name").GetComponent<TextMeshPro>().text));

            // Run(0.4f) steps 24 frames at 60 per game second, past the delay before the offers
            // take a click.
            h.Run(0.4f); // the click delay
            var pick = offers[1];
            // The count taken before the click lets Skip(items).Single() find the one item added;
            // zero or two new items fail.
            int items = Run.Items.Count;
            h.Click(relics.relicList[1]);
            h.RunUntil(() => CampManager.Instance.IsShowed, 10, "the reward panel");
            Assert.Equal(pick, Run.Items.Skip(items).Single().Id);
            // The talent icons list the hero's starting 竹火剑 first and the pick after it, in that
            // order.
            Assert.Equal(new[] { "竹火剑", pick }, ItemManager.Instance.TalentIcons.Select(i => i.name));
            Assert.Empty(EngineLoop.Exceptions);
        }

        /// <summary>A card's effect text without its rich-text tags and spaces.</summary>
        static string Plain(string text) => System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>| ", "");

        [Fact]
        public void TheWaterfallUpgradesADaoshisKick_TheDeckShowsItsNineDamage()
        {
            using var h = ToMap("Fall", "道士"); // chapter 1's Fall is 瀑布: upgrade one card
            h.Click(Run.Map.Roads[0]);
            var bf = BonfireManager.Instance;
            h.RunUntil(() => bf.IsShowed, 20, "the waterfall");
            h.Click(bf.RockBtn.transform.Find("Bgd").gameObject);
            var dm = DisplayManager.Instance;
            h.RunUntil(() => dm.ListedCards.Count == 10 && Run.ClickDelay <= 0, 10, "the upgrade pick");
            h.Run(0.4f);
            var kick = dm.ListedCards.First(c => c.Id == "踢");
            // The card's No stays the same through the upgrade while its Id changes, so No is what
            // finds the same card in the deck afterwards.
            int no = kick.No;
            h.Click(kick.CardView.gameObject);
            var preview = UpgradePreviewManager.Instance;
            Assert.Equal(new[] { "踢", "踢+" }, preview.GetComponentsInChildren<CardView>().Select(v => v.Card.Id));
            h.Click(preview.ConfirmBtn);
            h.RunUntil(() => Run.Map.RoadPicking, 10, "the map");
            Assert.Equal("踢+", Run.Deck.Single(c => c.No == no).Id);

            h.Click(Run.DeckIcon);
            var shown = dm.ListedCards.Single(c => c.Id == "踢+");
            // Plain drops tags and spaces, so a text such as 造成<b>9</b> 点伤害。 compares as 造成9点伤害。;
            // another 踢 still in the deck shows 6.
            Assert.Equal("造成9点伤害。", Plain(shown.CardView.EffectText.text));
            Assert.Equal("造成6点伤害。", Plain(dm.ListedCards.First(c => c.Id == "踢").CardView.EffectText.text));
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void TheCodexListsASnakeMetInChapterOne()
        {
            using var h = EnterBattle("毒蛇"); // met: Unit.MeetCount
            // The killCount entry exists and is 0: the snake was met by entering its battle but
            // never killed.
            Assert.Equal(0, GameManager.Instance.killCount["毒蛇"]);
            GameManager.Instance.ReturnFromRun(); // what 设置 → 保存并退出 does
            h.RunUntil(() => Menu != null && Menu.InitFinished && Menu.MainPage.activeInHierarchy && !GameManager.Instance.LoadingScreen.activeSelf, 30, "the main page");
            var cm = CodexManager.Instance;
            h.Click(Menu.CodexBtn); h.Run(0.5f);
            h.Click(GameObject.Find("CodexManager/CategoryMenu/妖怪")); h.Run(0.5f);
            var tiles = cm.rootMonsterView.GetComponentsInChildren<Monster>();
            var snake = tiles.Single(t => t.config.id == "毒蛇");
            Assert.True(Array.IndexOf(tiles, snake) >= 4);
            // Its portrait shows and the question-mark portrait is hidden, which is how a met
            // monster's tile looks.
            Assert.True(snake.transform.Find("头像").gameObject.activeSelf);
            Assert.False(snake.transform.Find("头像 问号").gameObject.activeSelf);
            h.Click(snake.gameObject); h.Run(0.2f);
            Assert.Equal("毒蛇", GameObject.Find("CodexManager/Monsters/名称").GetComponent<TMP_Text>().text);
            Assert.Equal(new[] { "毒牙", "喷毒" }, new[] { "技能1", "技能2" }.Select(s => GameObject.Find("CodexManager/Monsters/" + s).GetComponent<TMP_Text>().text));
            Assert.Empty(EngineLoop.Exceptions);
        }
    }
}
