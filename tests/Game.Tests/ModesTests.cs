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
            h.RunUntil(() => Menu != null && Menu.MainPage.activeInHierarchy && !GameManager.Instance.LoadingScreen.activeSelf
                && Menu.ContinueBtn.GetComponent<TextMeshPro>().color == Color.gray, 30, "the main page");
            return h;
        }

        /// <summary>挑战 opens the challenge menu; then the named button.</summary>
        static void Challenge(GameHost h, string btn)
        {
            if (!G("ChallengeManager").transform.Find("CategoryMenu").gameObject.activeSelf)
            {
                h.Click(Menu.ChallengeBtn);
                h.RunUntil(() => Menu.selectedState == MainMenuManager.SelectedState.ChallengeSelected, 5, "the challenge menu");
            }
            h.Click(G("ChallengeManager/CategoryMenu/" + btn));
        }

        [Fact]
        public void Workshop_ListsTheModFolders_SaveWritesTheUntickedOnes_StoreOpensThePage()
        {
            var data = new DirectoryInfo(Application.dataPath); // where the code looks, as in the game
            string content = Path.Combine(data.Parent.Parent.Parent.FullName, "workshop", "content", "STEAM_APP_ID");
            string dontLoad = Path.Combine(data.Parent.FullName, "DontLoadModsList.txt");
            foreach (var (id, title) in new[] { ("3100001", "更多卡牌"), ("3100002", "新的英雄") })
            {
                Directory.CreateDirectory(Path.Combine(content, id));
                File.WriteAllText(Path.Combine(content, id, "mod.bin"), $"{{\"Title\":\"{title}\",\"Des\":\"{title}的说明\"}}");
            }
            File.WriteAllText(dontLoad, "");
            var log = new List<string>();
            try
            {
                using var h = StartMain();
                Debug.LogTarget = s => log.Add(s);
                Challenge(h, "WorkShopBtn");
                var screen = G("创意工坊界面");
                Transform rows = screen.transform.Find("Canvas/Panel/选择项");
                Assert.Equal(new[] { "3100001", "3100002" }, rows.Cast<Transform>().Select(r => r.name).OrderBy(n => n));
                Assert.Equal("新的英雄", rows.Find("3100002/标题").GetComponent<TextMeshProUGUI>().text);
                Assert.Equal("已安装模组(2)", screen.transform.Find("文件数").GetComponent<TextMeshPro>().text);
                Assert.All(rows.Cast<Transform>(), r => Assert.True(r.Find("钩/Ticked").gameObject.activeSelf));

                h.Click(rows.Find("3100002/钩").gameObject);
                Assert.False(rows.Find("3100002/钩/Ticked").gameObject.activeSelf);
                h.Click(G("创意工坊界面/保存按钮"));
                Assert.Equal(new[] { "3100002" }, File.ReadAllLines(dontLoad));
                Assert.False(screen.activeSelf);

                Challenge(h, "WorkShopBtn"); // opened again: the list file read back
                Assert.True(screen.activeSelf);
                Assert.False(rows.Find("3100002/钩/Ticked").gameObject.activeSelf);
                Assert.True(rows.Find("3100001/钩/Ticked").gameObject.activeSelf);
                h.Click(G("创意工坊界面/打开商店按钮"));
                Assert.Contains(log, l => l.Contains("steamcommunity.com") && l.Contains("workshop"));
                Assert.Empty(EngineLoop.Exceptions);
            }
            finally
            {
                Directory.Delete(Path.Combine(data.Parent.Parent.Parent.FullName, "workshop"), true);
                File.Delete(dontLoad);
            }
        }
    }
}
