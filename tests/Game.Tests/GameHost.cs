using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>Starts the game as the stand-in player does, in a fresh data folder, and runs frames faster than real time.</summary>
    public sealed class GameHost : IDisposable
    {
        /// <summary>
        /// A new folder per host, so no profile or run save carries from one test into the next.
        /// </summary>
        public readonly string DataDir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
        readonly bool ownsDataDir;

        /// <summary>A given data folder is the caller's (kept on Dispose, e.g. for a second start on it); a fresh one is deleted.</summary>
        public GameHost(string scene = "Main", string dataDir = null)
        {
            // Only a folder this host made is deleted on Dispose. A caller's folder is kept so a
            // second start can read what the first one saved.
            ownsDataDir = dataDir == null;
            if (dataDir != null) DataDir = dataDir;
            Directory.CreateDirectory(DataDir);
            // This is set before Boot, so the game's save paths resolve into this folder from its
            // first frame.
            Environment.SetEnvironmentVariable("GAME_DATA_DIR", DataDir);
            UnityEngine.Debug.LogTarget = _ => { };
            // Engine state is static and shared by the whole process, so it is reset before each
            // boot. The assembly attribute runs tests one at a time for the same reason.
            EngineLoop.Reset();
            // A static keeps its value from the previous host in the same process, so it is set
            // back to 1 here.
            DeckBuildingGame.TaskHelper.TimeScale = 1; // a game static, fresh in a new process
            EngineLoop.Boot(scene);
        }

        /// <summary>Runs frames until the condition holds; fails after the given game seconds.</summary>
        public void RunUntil(Func<bool> condition, float seconds = 30, string what = "condition")
        {
            // The loop assumes 60 frames per game second, so 30 seconds is 1800 frames. The
            // condition is checked before each frame, so one that already holds costs no frame.
            for (int i = 0; i < seconds * 60; i++)
            {
                if (condition()) return;
                EngineLoop.Frame();
            }
            // One more check after the last frame. On failure the message lists the exceptions the
            // engine caught.
            Assert.True(condition(), $"timed out waiting for {what}; exceptions: {string.Join("\n", EngineLoop.Exceptions)}");
        }

        static DeckBuildingGame.MainMenuManager Menu => DeckBuildingGame.MainMenuManager.Instance;
        static DeckBuildingGame.RunManager RunMgr => DeckBuildingGame.RunManager.Instance;

        /// <summary>A fresh start (or one on <paramref name="dataDir"/>), 开始游戏; frames until the hero page takes clicks.</summary>
        public static GameHost HeroPage(string dataDir = null)
        {
            var h = new GameHost("Main", dataDir);
            h.RunUntil(() => Menu != null && Menu.InitFinished && Menu.MainPage.activeInHierarchy && !DeckBuildingGame.GameManager.Instance.LoadingScreen.activeSelf, 30, "the main menu");
            h.Click(Menu.NewGameBtn);
            // IsBtnClicked stays set while the menu handles a click, and a click made during that
            // time would be lost.
            h.RunUntil(() => Menu.HeroPage.activeInHierarchy && !Menu.IsBtnClicked, 5, "the hero page");
            return h;
        }

        /// <summary>The hero's button on the hero page; frames until it is picked.</summary>
        public void PickHero(string hero)
        {
            Click(Menu.HeroBtns.First(b => b.name == hero));
            RunUntil(() => DeckBuildingGame.GameManager.Instance.HeroId == hero && !Menu.IsBtnClicked, 5, hero);
        }

        /// <summary>RockBtn; frames until the hero's opening event shows its options.</summary>
        public void Rock()
        {
            Click(Menu.RockBtn);
            // The event's options appear over several frames, so the wait is for all of them to
            // exist and the loading screen to be gone.
            RunUntil(() => Ev != null && Ev.Id == RunMgr.Player.HeroConfig.DefaultEvent[0] && Ev.Results?.Count > 0 && Ev.Results.All(r => r != null)
                && !DeckBuildingGame.GameManager.Instance.LoadingScreen.activeSelf, 30, "the opening event");
        }

        /// <summary>The event option that leaves it; frames until the map takes a road.</summary>
        public void EndEvent(int option)
        {
            Click(Ev.Results[option]);
            RunUntil(() => RunMgr.Map.RoadPicking && RunMgr.Map.Roads.Count > 0 && RunMgr.Map.Roads.All(r => r.activeInHierarchy), 10, "the open map");
            // 0.3 s is 18 frames. A road clicked sooner is ignored.
            Run(0.3f); // OpenMap's click delay
        }

        /// <summary>One way into a run: <see cref="HeroPage"/>, the hero's button (behind its lock and DLC answer: a test that plays
        /// 盗贼 installs the DLC itself; 巫女 and 龙妹 wait for a cleared chapter, which the profile is given, as one that beat a
        /// chapter's 大BOSS has it), <see cref="Rock"/>. The profile has seen the tutorials unless <paramref name="tutorialsSeen"/> is false.</summary>
        public static GameHost ToEvent(string hero = "侍卫", bool tutorialsSeen = true, string dataDir = null)
        {
            var h = HeroPage(dataDir);
            var gm = DeckBuildingGame.GameManager.Instance;
            // 1 marks a tutorial as seen.
            if (tutorialsSeen) for (int i = 0; i < gm.TutorialSteps.Length; i++) gm.TutorialSteps[i] = 1;
            // Max keeps a higher UnlockStep the profile may already have.
            if (hero == "巫女" || hero == "龙妹") gm.UnlockStep = Math.Max(gm.UnlockStep, 1); // the profile's UnlockStep (Battle: +1 at a 大BOSS's death)
            // A hero is picked only when it is not the current one.
            if (hero != gm.HeroId) h.PickHero(hero);
            // If the hero is locked, the message carries the lock text shown in its place.
            Assert.True(Menu.RockBtn.activeSelf, hero + ": " + Menu.LockedText.GetComponent<TMPro.TextMeshPro>().text);
            h.Rock();
            return h;
        }

        /// <summary><see cref="ToEvent"/>, then the opening event left by 直接上路 with the first road made <paramref name="node"/> (RoadMap.选关id).</summary>
        public static GameHost ToMap(string node = null, string hero = "侍卫", bool tutorialsSeen = true, string dataDir = null)
        {
            var h = ToEvent(hero, tutorialsSeen, dataDir);
            if (node != null) RunMgr.Map.选关id = node;
            h.EndEvent(2); // 直接上路
            return h;
        }

        /// <summary><see cref="ToMap"/>, <paramref name="beforeRoad"/>, then the first road's battle with the same first hand every time;
        /// frames until the first turn is the player's and the enemies show their intents.</summary>
        public static GameHost EnterBattle(string troop, string hero = "侍卫", Action beforeRoad = null)
        {
            var h = ToMap(troop, hero);
            // Seeded before the road click, because the battle shuffles as it starts. Seed 1 gives
            // the same first hand on every run.
            RunMgr.战斗洗牌种子 = new System.Random(1);
            // Runs after the seed is set and before the road is taken.
            beforeRoad?.Invoke();
            h.Click(RunMgr.Map.Roads[0]);
            var b = new Func<DeckBuildingGame.Battle>(() => DeckBuildingGame.Battle.Instance);
            // The first turn counts only once every enemy's intent is showing.
            h.RunUntil(() => b()?.LevelId == troop && PlayersTurn() && b().Enemies.All(e => e.UnitView.transform.Find("Intent").gameObject.activeSelf), 30, "the battle's first turn");
            return h;
        }

        public void Run(float seconds) { for (int i = 0; i < seconds * 60; i++) EngineLoop.Frame(); }

        public static GameObject Find(string path) => GameObject.Find(path);
        /// <summary>The event node the run shows now, if any.</summary>
        public static DeckBuildingGame.Event Ev => DeckBuildingGame.RunManager.Instance?.UnknownMapNode?.GetComponent<DeckBuildingGame.Event>();
        /// <summary>The battle waits for the player: no card queued or in use, the turn can be ended.</summary>
        public static bool PlayersTurn()
        {
            var b = DeckBuildingGame.Battle.Instance;
            return b.PlayerState == DeckBuildingGame.BattleState.Normal && b.CanEndTurn && b.CardsToUse.Count == 0 && b.CardInUse == null;
        }

        /// <summary>Pointer at the object's screen point, Mouse0 down one frame and up the next, as the player's click.</summary>
        public void Click(GameObject go)
        {
            // SetPointer returns false for an object off the screen. The first frame lets hover
            // register before the press.
            Assert.True(UnityEngine.Input.SetPointer(go), go.name + " is off the screen");
            EngineLoop.Frame();
            // Down and up fall in separate frames, so the game sees each edge once.
            UnityEngine.Input.PressKey(KeyCode.Mouse0); EngineLoop.Frame();
            UnityEngine.Input.ReleaseKey(KeyCode.Mouse0); EngineLoop.Frame();
        }

        /// <summary>Presses and releases a gamepad button (plugged in first), as the player's `pad BUTTON`.</summary>
        public static void Pad(string button, int frames = 2)
        {
            // A pad is plugged in only if none is current, so later calls reuse the same one.
            var pad = UnityEngine.InputSystem.Gamepad.current ?? UnityEngine.InputSystem.Gamepad.PlugIn();
            pad.Press(button); EngineLoop.Frame();
            pad.Release(button);
            // With frames = 2, one frame runs pressed and one runs after the release. With frames
            // = 1 the release is left for the caller's next frame.
            for (int i = 1; i < frames; i++) EngineLoop.Frame();
        }

        /// <summary>The main page is up and takes clicks.</summary>
        public static bool MenuUp() => Menu != null && Menu.InitFinished && Menu.MainPage.activeInHierarchy && !DeckBuildingGame.GameManager.Instance.LoadingScreen.activeSelf;

        /// <summary>The last blow, played as the player plays it: the enemy is left 1 hp, the card is picked up by its key
        /// (选择牌N), the pointer goes over the enemy and 确认选牌 (Return) strikes.</summary>
        public void Win(string card = "砍")
        {
            var b = DeckBuildingGame.Battle.Instance;
            // Single fails if the battle holds more than one enemy.
            var enemy = b.Enemies.Single();
            enemy.CurHp = 1;
            int i = b.Hand.FindIndex(c => c.Id == card);
            Assert.True(i >= 0, card + " in hand");
            // Hand index 0 maps to Alpha1, index 2 to Alpha3.
            Key(KeyCode.Alpha1 + i);
            UnityEngine.Input.SetPointer(enemy.UnitView.GetComponentInChildren<BoxCollider>().gameObject);
            // 0.3 s, which is 18 frames, for the lifted card to follow the pointer before Return.
            Run(0.3f);
            Key(KeyCode.Return);
            RunUntil(() => b.PlayerState == DeckBuildingGame.BattleState.End, 10, "the win");
        }

        /// <summary>A reward panel click; it ends on a real-time Task.Delay before the panel takes the next one.</summary>
        public void CampClick(GameObject btn)
        {
            Click(btn);
            // Frames run faster than real time, and a real-time Task.Delay only ends as wall time
            // passes. The 2 ms sleep per frame gives 300 frames at least 600 ms.
            RunUntil(() => { System.Threading.Thread.Sleep(2); return DeckBuildingGame.CampManager.Instance.CanClick; }, 5, "the panel's next click");
        }

        public void Key(KeyCode k)
        {
            UnityEngine.Input.PressKey(k); EngineLoop.Frame();
            UnityEngine.Input.ReleaseKey(k); EngineLoop.Frame();
        }

        public void Dispose()
        {
            EngineLoop.Reset();
            // An IOException leaves the folder behind instead of failing a test that has already
            // passed.
            if (ownsDataDir) try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
