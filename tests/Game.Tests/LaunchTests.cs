/*
 * Starts the game twice on one data folder that the test creates and deletes itself. The first
 * start checks the logo, the main page's buttons, language, profile and card codex, then changes
 * and saves the profile. The second start checks that those values come back from the saved
 * profile.
 */
using System;
using System.IO;
using System.Linq;
using DeckBuildingGame;
using TMPro;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class LaunchTests
    {
        static MainMenuManager Menu => MainMenuManager.Instance;

        /// <summary>Loading over, the main page up, and the menu's first frames done: 开始游戏 set, 继续游戏 greyed while there is no run.</summary>
        static bool MainPageUp() =>
            Menu != null && Menu.MainPage.activeInHierarchy && !GameManager.Instance.MainLoadingScreen.activeSelf
            && !GameManager.Instance.LoadingScreen.activeSelf && Menu.ContinueBtn.GetComponent<TextMeshPro>().color == Color.gray;

        [Fact]
        public void LaunchShowsTheLogosLoadsAndEndsOnTheMainPage_ASecondStartLoadsTheSavedProfile()
        {
            // A folder passed in is kept on Dispose, so the second GameHost finds the saved
            // profile; the finally block removes it.
            string dir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var h = new GameHost("Main", dir))
                {
                    h.RunUntil(() => GameManager.Instance.BravoLinLogo.activeSelf, 5, "the first logo");
                    h.RunUntil(MainPageUp, 30, "the main page");

                    Assert.Equal("开始游戏", Menu.NewGameBtn.GetComponent<TextMeshPro>().text);
                    Assert.True(Menu.NewGameBtn.activeInHierarchy);
                    Assert.False(Menu.ContinueBtn.GetComponent<MenuBtnController>().enabled);
                    Assert.All(new[] { Menu.ChallengeBtn, Menu.CodexBtn, Menu.SettingBtn }, b => Assert.True(b.activeInHierarchy));
                    Assert.Equal(GameManager.Language.中文, GameManager.Instance.CurLanguage);
                    Assert.True(SaveHelper.HasProfile());
                    // Counts cards of the six hero colors that are not upgraded (no +) and have
                    // Rarity 0 or more; the codex must hold one child per such card.
                    int heroCards = DataManager.Instance.GetAll<Card_>().Count(c => Enumerable.Range(0, 6).Select(GameManager.HeroIdByIdx).Contains(c.CardColor) && !c.id.Contains("+") && c.Rarity >= 0);
                    Assert.Equal(heroCards, CodexManager.Instance.rootCardView.transform.childCount);
                    Assert.Empty(EngineLoop.Exceptions);

                    GameManager.Instance.UnlockStep = 1;
                    GameManager.Instance.AscensionSteps[0] = 1;
                    // Saved explicitly before Dispose, so these values are on disk for the second
                    // start.
                    SaveHelper.SaveProfile();
                }

                using (var h = new GameHost("Main", dir))
                {
                    h.RunUntil(MainPageUp, 30, "the main page on the second start");
                    Assert.Equal(1, GameManager.Instance.UnlockStep);
                    // Hero 0, saved with AscensionSteps 1, gives canTower 2; hero 1, saved with
                    // none, gives 0.
                    Assert.Equal(2, GameManager.Instance.canTower[0]); // rebuilt from the loaded AscensionSteps
                    Assert.Equal(0, GameManager.Instance.canTower[1]);
                    Assert.Empty(EngineLoop.Exceptions);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
