/*
 * Each test starts its own GameHost in a using declaration, so the host is disposed when the test
 * ends. The tests drive the game only through that host: they click objects, press pad buttons,
 * place the pointer, run frames until a condition holds, and then assert game state. The static
 * accessors below reach the scene singletons. MainMenu is a helper that opens the challenge menu
 * for the daily-screen test.
 */
using System.Linq;
using DeckBuildingGame;
using TMPro;
using UnityEngine;
using Xunit;
using static Game.Tests.GameHost;

namespace Game.Tests
{
    /// <summary>The pointer stays where the player put it, a cast finds what lies at its point, text fields take
    /// typing, FixedUpdate runs: a card picked up then its target clicked, pad casts with the pointer over another item,
    /// the daily screen's time left (the typed seed: ModesTests' custom run).</summary>
    public class PointerTests
    {
        /// <summary>
        /// These properties are read again on every use, so after a scene change they return the
        /// new instance rather than a stale one.
        /// </summary>
        static RunManager Run => RunManager.Instance;
        static Battle B => Battle.Instance;
        static MainMenuManager Menu => MainMenuManager.Instance;

        /// <summary>
        /// This is the enemy avatar's clickable child. If the path is missing, Find returns null
        /// and the .gameObject access throws.
        /// </summary>
        static GameObject Spine(Unit u) => u.UnitView.transform.Find("Avatar/Spine").gameObject;

        [Fact]
        public void ACardPickedUp_ThenItsTargetClickedAMomentLater_IsPlayedOnIt()
        {
            using var h = EnterBattle("山贼");
            var enemy = B.Enemies.Single();
            var strike = B.Hand.First(c => c.Id == "砍");
            // The click only picks the card up. Nothing is paid or dealt until the target is
            // clicked.
            h.Click(strike.CardView.gameObject); // picked up: the pointer stays where the card was
            h.Run(1);
            // A single tuple compare checks three things at once: the card is dragged, the enemy
            // is still at 20 hp, and the cost is still 5.
            Assert.Equal((CardView.CardRefreshState.Dragged, 20, 5), (strike.CardView.RefreshState, enemy.CurHp, B.CurCost));
            h.Click(Spine(enemy));
            h.RunUntil(PlayersTurn, 10, "the card's use");
            // 砍 dealt 6 damage (20 to 14) and cost 1 (5 to 4).
            Assert.Equal((14, 4), (enemy.CurHp, B.CurCost));
            Assert.DoesNotContain(strike, B.Hand);
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void ByPad_ARoadAndAnEventOption_AreTakenWithThePointerOverAnother()
        {
            using var h = ToMap("茶摊1");
            GameManager.Instance.GamepadCanUsed = true;
            var roads = Run.Map.Roads;
            // The pointer is placed over a road other than the one the pad will choose, so the
            // pad's selection has to win over the hover.
            if (roads.Count > 1) Input.SetPointer(roads[1]); else Input.SetPointer(Vector3.zero); // over another road (or none)
            // The loop is capped at roads.Count + 1 presses, so it ends even if the Glow never
            // lights. It stops as soon as roads[0] glows.
            for (int i = 0; i <= roads.Count && !roads[0].transform.Find("Glow").gameObject.activeSelf; i++) Pad("dpad/up"); // the first road selected
            Assert.True(roads.Count == 1 || !roads[1].transform.Find("Glow").gameObject.activeSelf);
            Pad("buttonSouth");
            // The options are built over several frames, so the wait lasts until all three exist.
            // The 0.5 s run afterwards lets them become usable.
            h.RunUntil(() => Ev != null && Ev.Id == "茶摊1" && Ev.Results?.Count == 3 && Ev.Results.All(r => r != null), 10, "the tea stall");
            h.Run(0.5f);

            int crystal = Run.Crystal;
            Input.SetPointer(Ev.Results[2]); // over 【离开】, while the pad selects 【喝茶】
            Pad("buttonSouth");
            h.RunUntil(() => Ev.Id == "茶摊2", 5, "【喝茶】's event");
            // Taking 【喝茶】 cost 20 crystals.
            Assert.Equal(crystal - 20, Run.Crystal);
        }

        [Fact]
        public void ByPad_TheRewardsFirstButtonIsTakenWithThePointerOverAnother()
        {
            using var h = EnterBattle("山贼");
            var enemy = B.Enemies.Single();
            // At 1 hp, one strike wins the battle and opens the rewards.
            enemy.CurHp = 1;
            h.Click(B.Hand.First(c => c.Id == "砍").CardView.gameObject);
            h.Click(Spine(enemy));
            var camp = CampManager.Instance;
            h.RunUntil(() => camp.IsShowed && camp.CanClick, 10, "the reward panel");
            GameManager.Instance.GamepadCanUsed = true;
            Input.SetPointer(camp.BtnList[1]);
            // Pressing down and then up puts the pad cursor on the first button, whatever the
            // pointer hovers.
            Pad("dpad/down"); Pad("dpad/up");
            Assert.Same(camp.PickBtn, camp.BtnList[camp.buttonId]);
            int crystal = Run.Crystal, n = camp.BtnList.Count;
            Pad("buttonSouth");
            // The taken button pays exactly CrystalPicked.
            h.RunUntil(() => Run.Crystal == crystal + camp.CrystalPicked, 5, "the crystals");
            Assert.Equal(n - 1, camp.BtnList.Count);
            Assert.DoesNotContain(camp.PickBtn, camp.BtnList);
            Assert.False(Input.SetPointer(camp.PickBtn)); // parked off the screen (MoveController.OldPosition): no click reaches it
        }

        /// <summary>
        /// The helper waits for menu init, the main page and the loading screen to clear, then
        /// opens the challenge menu. The caller disposes the host it returns.
        /// </summary>
        static GameHost MainMenu()
        {
            var h = new GameHost();
            h.RunUntil(() => Menu != null && Menu.InitFinished && Menu.MainPage.activeInHierarchy && !GameManager.Instance.LoadingScreen.activeSelf, 30, "the main menu");
            h.Click(Menu.ChallengeBtn);
            h.RunUntil(() => Menu.selectedState == MainMenuManager.SelectedState.ChallengeSelected, 5, "the challenge menu");
            return h;
        }

        [Fact]
        public void TheDailyScreen_ShowsTheTimeLeftToday()
        {
            using var h = MainMenu();
            h.Click(GameObject.Find("ChallengeManager/CategoryMenu/DailyChallenge"));
            h.Run(0.1f);
            // The expected value uses the current time in China Standard Time, so the countdown is
            // measured to that zone's next midnight.
            var now = System.TimeZoneInfo.ConvertTimeFromUtc(System.DateTime.UtcNow, System.TimeZoneInfo.FindSystemTimeZoneById("China Standard Time"));
            var shown = GameObject.Find("每日挑战界面/剩余时间").GetComponent<TextMeshPro>().text;
            Assert.StartsWith("剩余时间: ", shown);
            var left = System.TimeSpan.Parse(shown.Substring("剩余时间: ".Length));
            // The remaining time to midnight and the shown value must agree within ±2 s, which
            // allows for the frames between drawing and reading. For example, at 23:00:00 the
            // shown value should be 01:00:00.
            Assert.InRange((now.AddDays(1).Date - now - left).TotalSeconds, -2, 2);
        }
    }
}
