/*
 * Opens 设置 from the main menu in a fresh data directory, changes the general, volume and key
 * settings, then starts the Main scene again on the same directory to check they came back.
 * StartMain waits for a settled main page with no run to continue and opens the settings panel, so
 * each test begins there. The language test also resets DataManager's statics by reflection around
 * the restart, since this restart stays in one process.
 */
using System;
using System.IO;
using System.Reflection;
using DeckBuildingGame;
using TMPro;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>设置 from the main menu: changes go to PlayerPrefs and come back on the next start of the Main scene.</summary>
    public class SettingsTests
    {
        static MainMenuManager Menu => MainMenuManager.Instance;
        static SettingManager Set => SettingManager.Instance;
        /// <summary>
        /// Throws with the path when the object is missing, so a moved or renamed child fails here
        /// by name rather than later as a null reference.
        /// </summary>
        static GameObject G(string path) => GameObject.Find("SettingManager/Root/" + path) ?? throw new Exception("no " + path);
        static string Text(GameObject go) => go.GetComponent<TextMeshPro>().text;

        static GameHost StartMain(string dir)
        {
            var h = new GameHost("Main", dir);
            // A gray continue button is the mark of no saved run, which a new directory always
            // gives here.
            h.RunUntil(() => Menu != null && Menu.MainPage.activeInHierarchy && !GameManager.Instance.LoadingScreen.activeSelf
                && Menu.ContinueBtn.GetComponent<TextMeshPro>().color == Color.gray, 30, "the main page");
            h.Click(Menu.SettingBtn);
            Assert.True(Set.IsShowed);
            return h;
        }

        /// <summary>
        /// Opens the dropdown, then clicks the item with that number in its list.
        /// </summary>
        static void Pick(GameHost h, string box, int item)
        {
            h.Click(G($"常规/{box}"));
            h.Click(G($"常规/{box}/Item{item}/DropdownText"));
        }

        /// <summary>A real restart is a new process: DataManager's static instance (loaded once, in the language of that
        /// start) goes with it. GameHost restarts in this process, so drop it here.</summary>
        static void DropDataManager()
        {
            // _instance goes back to null and _isInitial to false, so the next access to
            // DataManager loads again.
            foreach (var f in new[] { "_instance", "_isInitial" })
                typeof(DataManager).GetField(f, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, f == "_isInitial" ? false : null);
        }

        [Fact]
        public void VolumeCheckBoxResolutionAndKeyBindingSurviveANewStart()
        {
            // Both hosts share this directory, so the second start reads the prefs and saves the
            // first one wrote.
            string dir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var h = StartMain(dir))
                {
                    Assert.True(GameManager.Instance.IsScreenShake); // the one box ticked by default
                    h.Click(G("常规/IsScreenShake"));
                    h.Click(G("常规/ShowShortCut"));
                    Assert.False(GameManager.Instance.IsScreenShake);
                    Assert.True(GameManager.Instance.ShowShortCut);
                    Pick(h, "ScreenResolution", 6);
                    // Item 6 of the resolution list is 1280*720, applied at once to Screen.
                    Assert.Equal((1280, 720), (Screen.width, Screen.height));

                    h.Click(G("TagBtns/音量"));
                    h.Click(G("音量/MusicBar/Capsule")); // the click lands mid-bar
                    Assert.Equal(0.5f, Set.MusicVolumnRatio, 3);
                    Assert.Equal("50", Text(G("音量/MusicBar/NumText")));

                    h.Click(G("TagBtns/按键"));
                    Assert.Equal("E", Text(G("按键/结束回合/右边的字")));
                    h.Click(G("按键/结束回合/键盘底"));
                    h.Key(KeyCode.Alpha1); // already 选择牌1's key: taken from it
                    Assert.Equal("1", Text(G("按键/结束回合/右边的字")));
                    Assert.Equal("", Text(G("按键/选择牌1/右边的字")));
                    h.Click(G("CloseBtn"));
                    Assert.False(Set.IsShowed);
                    Assert.Empty(EngineLoop.Exceptions);
                }

                // The second start on the same directory must show every change without touching
                // the settings first.
                using (var h = StartMain(dir))
                {
                    Assert.False(GameManager.Instance.IsScreenShake);
                    Assert.True(GameManager.Instance.ShowShortCut);
                    Assert.True(G("常规/ShowShortCut/Ticked").activeSelf);
                    Assert.Equal("1280*720", Text(G("常规/ScreenResolution/BoxText")));
                    Assert.Equal(0.5f, Set.MusicVolumnRatio, 3);
                    // The mixer stores decibels: 20·log10(0.5) is about -6.02 dB for the 0.5
                    // ratio, checked to two decimals.
                    Assert.True(Set.MainMixer.GetFloat("MusicVolumn", out float db));
                    Assert.Equal(20 * Math.Log10(0.5), db, 2);
                    // The main volume was not touched, so it keeps its full ratio of 1.
                    Assert.Equal(1f, Set.MainVolumnRatio);
                    // The map the battle's shortcuts read (使用快捷键 / CardView's 选择牌N lookup).
                    Assert.Equal(KeyCode.Alpha1, Set.ShortCutMap["结束回合"]);
                    // The key given to 结束回合 left 选择牌1 with none, and that loss survives the
                    // restart too; 选择牌2 keeps its own key.
                    Assert.Equal(KeyCode.None, Set.ShortCutMap["选择牌1"]);
                    Assert.Equal(KeyCode.Alpha2, Set.ShortCutMap["选择牌2"]);
                    h.Click(G("TagBtns/按键"));
                    Assert.Equal("1", Text(G("按键/结束回合/右边的字")));
                    Assert.Empty(EngineLoop.Exceptions);
                }
            }
            finally
            {
                // Unlike the save test, a failed delete here is not caught.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ChoosingEnglishIsStoredAndTheNextStartShowsTheMainMenuInEnglish()
        {
            string dir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var h = StartMain(dir))
                {
                    // Item 2 of the language list is English; it is stored in PlayerPrefs at once.
                    Pick(h, "Language", 2);
                    Assert.Equal("English", PlayerPrefs.GetString("Language"));
                    Assert.Equal("English", Text(G("常规/Language/BoxText")));
                    // The reboot alert tells the player the language waits for a restart.
                    Assert.True(Set.RebootAlert.activeSelf);
                    Assert.Equal(GameManager.Language.中文, GameManager.Instance.CurLanguage); // only after a restart
                    Assert.Equal("开始游戏", Text(Menu.NewGameBtn));
                    Assert.Empty(EngineLoop.Exceptions);
                }

                // Without this the restart would reuse the DataManager loaded in 中文 and the menu
                // would stay in Chinese.
                DropDataManager();
                using (var h = StartMain(dir))
                {
                    Assert.Equal(GameManager.Language.英语, GameManager.Instance.CurLanguage);
                    Assert.Equal("Start Game", Text(Menu.NewGameBtn));
                    Assert.Equal("Continue", Text(Menu.ContinueBtn));
                    Assert.Equal("Settings", Text(Menu.SettingBtn));
                    Assert.Equal("Codex", Text(Menu.CodexBtn));
                    Assert.Equal("English", Text(G("常规/Language/BoxText")));
                    Assert.Empty(EngineLoop.Exceptions);
                }
            }
            finally
            {
                DropDataManager(); // the next test's start loads its own language
                Directory.Delete(dir, true);
            }
        }
    }
}
