/*
 * HeroPage opens hero selection, Rock starts the run and ToMap drives to the first map with a
 * given node on its first road. Expected values come from DataManager rows (Hero_, InEvent_,
 * Troop_) and system data wherever possible, rather than fixed numbers. The DLC test sets the
 * installed flag on SteamApps and resets it in a finally block.
 */
using System.Linq;
using DeckBuildingGame;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Game.Tests.GameHost;

namespace Game.Tests
{
    /// <summary>Jobs 2-4: choose a hero and start a run, answer an event, move on the map (clicks through the stand-in input).</summary>
    public class RunStartTests
    {
        static MainMenuManager Menu => MainMenuManager.Instance;
        static RunManager Run => RunManager.Instance;

        /// <summary>
        /// ClickOption clicks option i and waits until the event becomes next with every result
        /// built. next also serves as the wait's label.
        /// </summary>
        static void ClickOption(GameHost h, int i, string next)
        {
            h.Click(Ev.Results[i]);
            h.RunUntil(() => Ev.Id == next && Ev.Results.Count > 0 && Ev.Results.All(r => r != null), 10, next);
        }

        [Fact]
        public void ChoosingAHeroStartsARunWithItsDeckHpItemsAndOpeningEvent()
        {
            using var h = HeroPage();
            Assert.Equal("侍卫", GameManager.Instance.HeroId);
            Assert.True(Menu.HeroRight.activeSelf); // six heroes, five shown
            Assert.False(Menu.HeroLeft.activeSelf);

            // After the scroll, 道士 is the selected hero and the left arrow appears.
            h.Click(Menu.HeroRight); // scrolls the list and picks the first hero left in view
            // The 2 ms sleep on each poll lets real time pass, since running frames alone does not
            // advance that delay.
            h.RunUntil(() => { System.Threading.Thread.Sleep(2); return !Menu.IsBtnClicked; }, 5, "the scroll"); // it ends on a real-time Task.Delay(200)
            Assert.Equal("道士", GameManager.Instance.HeroId);
            var hero = DataManager.Instance.Get<Hero_>("道士");
            Assert.True(Menu.HeroLeft.activeSelf);
            Assert.Equal("72", Menu.HeroHp.text);
            Assert.Equal(hero.Description, Menu.HeroDescription.GetComponent<TextMeshPro>().text);
            Assert.Equal("竹火剑", Menu.DefaultTalent1.transform.Find("DefaultTalentName").GetComponent<TextMeshPro>().text);
            Assert.True(Menu.RockBtn.activeSelf);

            h.Rock();
            Assert.Equal("Run", SceneManager.GetActiveScene().name);
            // The run's deck is the hero's InitialDeck with 重整行囊 appended last.
            Assert.Equal(hero.InitialDeck.Append("重整行囊"), Run.Deck.Select(c => c.Id));
            Assert.Equal((hero.Hp, hero.Hp), (Run.Player.CurHp, Run.Player.MaxHp));
            Assert.Equal("72/72", Run.HpText.GetComponent<TextMeshPro>().text);
            // Starting crystals come from the system data 初始灵石.
            Assert.Equal(int.Parse(GameManager.GetSystemData("初始灵石")), Run.Crystal);
            Assert.Contains(Run.Items, it => it.Id == "竹火剑");
            Assert.Equal(new[] { "伤药" }, PotionManager.Instance.PotionBtns.Select(b => b.name));
            Assert.Equal("道士开场", Ev.Id);
            Assert.Equal(3, Ev.Results.Count);
            // The map's final boss is a 大BOSS, and level [4, 0] is a BOSS.
            Assert.Equal("大BOSS", DataManager.Instance.Get<Troop_>(Run.Map.BossId).Type);
            Assert.Equal("BOSS", DataManager.Instance.Get<Troop_>(Run.Map.LevelId[4, 0]).Type);
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void AnEventOptionAppliesItsRowARefusedOneDoesNothingAndTheEndOpensTheMap()
        {
            using var h = HeroPage();
            h.Rock();
            int hp = Run.Player.CurHp, crystal = Run.Crystal;

            h.Click(Ev.Results[1]); // 花费150碎银: more than the hero has
            h.Run(0.5f);
            Assert.Equal(("侍卫开场", crystal), (Ev.Id, Run.Crystal));
            Assert.True(-DataManager.Instance.Get<InEvent_>("侍卫开场3").Money > crystal);

            ClickOption(h, 0, "侍卫开场2");
            var row = DataManager.Instance.Get<InEvent_>("侍卫开场2");
            // The row's Money is added to the crystals. Its Hp is a string, parsed before it is
            // compared.
            h.RunUntil(() => Run.Crystal == crystal + row.Money, 5, "the crystals");
            Assert.Equal(hp + int.Parse(row.Hp), Run.Player.CurHp);
            Assert.Equal($"{Run.Player.CurHp}/{Run.Player.MaxHp}", Run.HpText.GetComponent<TextMeshPro>().text);

            h.EndEvent(0); // 上路 → 结束
            var map = Run.Map;
            Assert.Equal(0, map.CurrentFloor);
            // Floor 0 shows RoadCnt[0] roads and accepts clicks.
            Assert.Equal(map.RoadCnt[0], map.Roads.Count);
            Assert.True(map.CanClick);
            Assert.Equal("选择路线", map.transform.Find("Title/Text").GetComponent<TextMeshPro>().text);
            Assert.False(Ev.transform.Find("Title").gameObject.activeSelf);
            Assert.Empty(EngineLoop.Exceptions);
        }

        /// <summary>The game's own level pick (RoadMap.选关id) puts a node of each kind on the first road of floor 1.</summary>
        [Theory]
        [InlineData("山贼")]
        [InlineData("书生1")]
        [InlineData("Shop")]
        [InlineData("Temple")]
        public void ARoadClickLoadsTheNodeOfThatRoadsType(string node)
        {
            using var h = ToMap(node);
            Assert.All(Ev.Results, r => Assert.False(r.activeInHierarchy)); // all three options hidden with the event, 直接上路 being the third
            var road = Run.Map.Roads[0];
            // ToMap placed the node at level [0, 0], the first road of the first floor.
            Assert.Equal(node, Run.Map.LevelId[0, 0]);
            // The road label is the current-language text of the node's name id.
            Assert.Equal(DataManager.GetTextForCurLangById(Run.Map.NameViaId(node)), road.transform.Find("Name").GetComponent<TextMeshPro>().text);

            h.Click(road);
            // The node's kind is chosen by the table that holds it: a Troop_ opens a battle, an
            // InEvent_ an event, Shop a shop, and anything else (Temple) the rest place.
            if (DataManager.Instance.Get<Troop_>(node, false) is Troop_ troop)
            {
                var b = Battle.Instance;
                h.RunUntil(() => b.LevelId == node && b.PlayerState == BattleState.Normal && b.Hand?.Count > 0, 30, "the battle's first turn");
                // The expected enemy count is the child count of the troop's Monster1 prefab under
                // Resources/Troops.
                int placed = Resources.Load<GameObject>("Troops/" + troop.Monster1).transform.childCount;
                Assert.Equal(placed, b.Enemies.Count);
                Assert.All(b.Enemies, e => Assert.False(string.IsNullOrEmpty(e.GetCurSkill())));
                // The first turn starts at TurnCnt 0 with 5 cost.
                Assert.Equal((0, 5), (b.TurnCnt, b.CurCost));
            }
            else if (DataManager.Instance.Get<InEvent_>(node, false) != null)
                h.RunUntil(() => Ev != null && Ev.Id == node && Ev.Results?.Count > 0, 20, "the event");
            else if (node == "Shop")
                h.RunUntil(() => Run.UnknownMapNode?.GetComponent<Shop>()?.ShopKeeper.activeSelf == true, 20, "the shop");
            else
            {
                h.RunUntil(() => BonfireManager.Instance.IsShowed && BonfireManager.Instance.Id == node, 20, "the rest place");
                Assert.Equal(GameManager.GetSystemData("破庙按钮上说明"), BonfireManager.Instance.Title.text);
            }
            Assert.False(Run.Map.RoadPicking);
            // Entering the node advances the level counter to 1 of 15.
            Assert.Equal("1/15", Run.Map.LevelCnt.text);
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void TheDlcHeroCannotBeStartedWhileItsDlcIsNotInstalled()
        {
            using var h = HeroPage();
            h.PickHero("巫女"); // locked until a first chapter is cleared
            Assert.Equal("使用任意角色通关第一章解锁", Menu.LockedText.GetComponent<TextMeshPro>().text);

            h.PickHero("盗贼");
            // 盗贼 hides RockBtn and shows the free-DLC text.
            Assert.False(Menu.RockBtn.activeSelf);
            Assert.True(Menu.LockedText.activeSelf);
            Assert.Equal("领取免费DLC解锁", Menu.LockedText.GetComponent<TextMeshPro>().text);
            // Clicking the hidden button starts nothing: the Main scene stays and no RunManager
            // exists.
            h.Click(Menu.RockBtn);
            h.Run(1);
            Assert.Equal("Main", SceneManager.GetActiveScene().name);
            Assert.True(RunManager.Instance == null);

            try
            {
                // The finally block resets this flag, so later tests see the DLC as not installed.
                SteamApps.SetDlcInstalledForTest(3654180, true);
                // Picking another hero and then 盗贼 again redraws the page with the new DLC state.
                h.PickHero("侍卫");
                h.PickHero("盗贼");
                Assert.True(Menu.RockBtn.activeSelf);
                Assert.False(Menu.LockedText.activeSelf);
            }
            finally { SteamApps.SetDlcInstalledForTest(3654180, false); }
            Assert.Empty(EngineLoop.Exceptions);
        }
    }
}
