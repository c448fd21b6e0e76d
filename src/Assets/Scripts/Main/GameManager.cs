/*
 * Keeps one persistent game controller alive across scene loads and drives startup. It shows the
 * logos, then runs a loading sequence that initialises Steam, settings and data tables, loads or
 * creates the profile and builds the codex, and then opens either the main menu or a run. Per-hero
 * progress lives in arrays indexed by HeroIdx for the six built-in heroes, and in dictionaries
 * keyed by hero id for any other hero. StartRun and ReturnFromRun switch between the Run and Main
 * scenes behind a fading loading screen, and the shared isLoadingScene flag keeps two transitions
 * from overlapping. Update tracks the clicked collider and the cursor icon, switches between
 * gamepad and mouse control, and pumps Steam callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DG.Tweening;
using Newtonsoft.Json;
using Spine.Unity;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Steamworks.Data;
using Newtonsoft.Json.Linq;
using TMPro;

namespace DeckBuildingGame
{
    /// <summary>
    /// Singleton component; other code reaches it through Instance, and most methods assume
    /// DataManager, SettingManager, SteamManager and the other managers already exist.
    /// </summary>
    public class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake; any later copy destroys its own GameObject, so Instance always
        /// points at the surviving object.
        /// </summary>
        public static GameManager Instance { get; private set; }

        public int 进章节序号 = 1;//允许进入第几章，序号从1开始
        public enum CombatType
        {
            战斗,
            事件
        }

        public enum ControllerState
        {
            cardState,
            skillState,
            potionState,
            endState,
            characterState,
            selectingState,
            talentState,
            itemState,
            settingState,
            trainState,
            summaryState,
            summonReleaseState,
            FinishState,
            /// <summary>
            /// none and normal are aliases with the same value as cardState, so at runtime the
            /// three cannot be told apart.
            /// </summary>
            none = cardState, normal = cardState
        }

        public GameManager.ControllerState controllerState;
        public enum Language
        {
            中文,
            英语,
            繁体中文,
            日语,
            韩语,
            俄语,
            德语,
            法语,
            西班牙语,
            /// <summary>
            /// 简体中文 and CN share 中文's value and are interchangeable with it.
            /// </summary>
            简体中文 = 中文, CN = 中文
        }
        public GameObject LoadingScreen;
        public TextMeshPro LoadingText;
        public Texture2D CursorClickIcon;
        public Texture2D CursorIdleIcon;
        public CombatType FirstCombat;
        public enum PreloadMode
        {
            无预加载,
            特效预加载
        }

        public PreloadMode PreloadTrigger;
        /// <summary>
        /// Constant alias for PreloadMode.无预加载, usable where a compile-time value is required.
        /// </summary>
        public static class ApplySetting { public const PreloadMode apply_no = PreloadMode.无预加载; }
        public Language CurLanguage;
        public Collider LastHit;
        /// <summary>
        /// False while Start runs the logo and loading coroutines, and set true only after loading
        /// finishes.
        /// </summary>
        public bool inputEnabled;
        public string HeroId;
        public int UnlockStep;
        public int ProfileIdx;
        public int[] TutorialSteps;
        public int[] AscensionSteps;
        public int[] AscensionLevels;
        public Dictionary<string, int> ModAscensionSteps;
        public Dictionary<string, int> ModAscensionLevel;
        /// <summary>
        /// ModId +角色名,对应角色等级
        /// </summary>
        public Dictionary<string, int> ModLevels;

        /// <summary>
        /// ModId +角色名,对应角色经验值
        /// </summary>
        public Dictionary<string, int> ModExps;
        /// <summary>
        /// Sized to 20 in LoadingShowed, but only indices 0 to 8 are filled from system data, so
        /// every later entry stays 0.
        /// </summary>
        public int[] ExpCaps;
        /// <summary>
        /// Indexed by HeroIdx for built-in heroes; SetLevels and SetExps store the caller's array
        /// reference, so later edits through either side are shared.
        /// </summary>
        int[] Levels;
        int[] Exps;
        /// <summary>
        /// Per built-in hero: 0 means locked, and 2 or more means unlocked. GetKey raises the value
        /// one step at a time up to 9, and ResetCanTower turns any value of 1 or more back into 2.
        /// </summary>
        public int[] canTower;
        /// <summary>
        /// Codex entry id to kill count; SetKillCounts fills every codex id missing from the loaded
        /// data with -1.
        /// </summary>
        public Dictionary<string, int> killCount;
        public PlayHistory PlayHistory;
        public GameObject MainLoadingScreen;
        public GameObject BrineVioLogo;
        public GameObject BravoLinLogo;
        public bool IsScreenShake;
        public bool CloseDialogue;
        public bool ShowShortCut;
        public bool MuteInBackground;
        public bool GamepadCanUsed;
        [HideInInspector] public bool training;
        [HideInInspector] public bool controllerInputMode;
        public bool EnterByMain;
        public bool 开局音乐静音 = true;
        [HideInInspector]
        public bool ControllerInputMode
        {
            get
            {
                // Reports controller mode only while the window has focus, so a backgrounded game
                // behaves as if in mouse mode without clearing the stored flag.
                return controllerInputMode && Application.isFocused;
            }
        }
        /// <summary>
        /// Mouse position captured at the moment Update switches into controller mode.
        /// </summary>
        Vector3 controllerMousePos;
        public int HeroNum;
        public bool 两章Demo结束;
        public bool 允许进入第四章;
        public bool 图鉴全亮;
        public bool 开启开发者选项;
        public bool 接入Steam; // 接入Steam成就系统和平台等
        public bool 显示关卡预告敌人轮廓;
        public bool 所有人都不掉血;
        public int 每回合行动力回复 = 3;
        public bool 分辨率适配;
        public bool 敌人点击播待机动画 = false;
        public bool 多语言中文走中文表;
        public GameObject Cargo;
        public List<string> 主动技能列表 = new List<string>();

        /// <summary>
        /// Clears the spine-loading task and sets both seeds to -1, which marks them as not
        /// supplied by a multiplayer session.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);
            StartSpineLoadingCompleted = null;
            事件随机数种子 = -1;
            战斗随机数种子 = -1;
        }
        public void InitSkillList() // 仅游戏开始时执行
        {
            // Keeps the SkillID of each Talent_ row of type 心法 that has a non-empty SkillID; order
            // follows DataManager, and duplicate ids are kept.
            主动技能列表 = DataManager.Instance.GetAll<Talent_>().Where(i => !string.IsNullOrEmpty(i.SkillID) && i.Type == "心法").Select(j => j.SkillID).ToList();
        }
        public int 手动调进阶 = 0;

        /// <summary>
        /// Coroutine. The logo renderers are switched on while their objects are switched off, so
        /// LogoShowed can later activate them and fade them in.
        /// </summary>
        private IEnumerator Start()
        {

            inputEnabled = false;
            if (MainMenuManager.Instance != null)
            {
                BrineVioLogo.GetComponent<SpriteRenderer>().enabled = true;
                BrineVioLogo.SetActive(false);
                BravoLinLogo.GetComponent<SpriteRenderer>().enabled = true;
                BravoLinLogo.SetActive(false);
            }

            if (EnterByMain)
            {
                yield return LogoShowed();
            }
            // Always runs, even without the logos, because it initialises every manager and the
            // profile that the code below reads.
            yield return LoadingShowed();



            inputEnabled = true;

            if (EnterByMain)
            {
                MainMenuManager.Instance.StartMainMenu();
                MainMenuManager.Instance.MainPage.SetActive(true);

                MainLoadingScreen.GetComponent<Anim_FadeOut>().FadeOut(true);

                Debug.Log(Screen.fullScreenMode);
                // Needs AscensionSteps and canTower to hold at least HeroNum entries, which the
                // loaded or freshly created profile must supply. Any hero with at least one
                // ascension step gets 2 (unlocked), and every other hero gets 0.
                for (int i = 0; i < HeroNum; i++) // 设置爬塔是否可爬
                {
                    if (AscensionSteps[i] >= 1)
                    {
                        canTower[i] = 2;
                    }
                    else
                    {
                        canTower[i] = 0;
                    }
                }

                AchievementManager.Instance.OnChapterFourUnlock();
            }
            else
            {
                // Reached when the game is launched straight into a run scene instead of through
                // the main menu.
                OpenWithRun();
            }
        }

        /// <summary>
        /// Plays the two logos one after the other; the waits add up to 6 seconds (1 + 1.5 + 1.5 +
        /// 1.5 + 0.5).
        /// </summary>
        private IEnumerator LogoShowed()
        {
            MainLoadingScreen.SetActive(true);
            yield return new WaitForSeconds(1.0f);

            BravoLinLogo.SetActive(true);
            BravoLinLogo.GetComponent<Anim_FadeIn>().FadeIn();
            yield return new WaitForSeconds(1.5f);

            BravoLinLogo.GetComponent<Anim_FadeOut>().FadeOut(true);
            yield return new WaitForSeconds(1.5f);

            BrineVioLogo.SetActive(true);
            BrineVioLogo.GetComponent<Anim_FadeIn>().FadeIn();
            yield return new WaitForSeconds(1.5f);

            BrineVioLogo.GetComponent<Anim_FadeOut>().FadeOut(true);
            yield return new WaitForSeconds(0.5f);
        }

        private bool isLoadingScene = false;
        [HideInInspector] public int 事件随机数种子; // 如果不为-1，则用于联机对战保持对手与自己的随机数相同
        [HideInInspector] public int 战斗随机数种子; // 如果不为-1，则用于联机对战保持对手与自己的随机数相同
        public bool 锁定随机数种子 = false;
        public int 随机数种子;
        public bool 使用mod角色 = false;
        public bool mod可以做成就;
        public string 显示的随机数种子;
        public TextMeshPro 倒计时文本;
        public TextMeshPro Countdown;
        public TextMeshPro 唯快不破Countdown;
        /// <summary>
        /// The order of steps matters. DataManager must be initialised before the scene text is
        /// parsed, before InitSkillList and before the ExpCaps reads, and the profile is loaded
        /// only after the data tables exist.
        /// </summary>
        private IEnumerator LoadingShowed()
        {
            isLoadingScene = true;

            LoadingScreen.gameObject.SetActive(true);
            LoadingScreen.GetComponent<Anim_FadeIn>().FadeIn();
            LoadingText.gameObject.SetActive(true);
            LoadingText.GetComponent<Anim_FadeIn>().FadeIn();
            // Lets the 0.4 s fade-in play before the blocking initialisation calls below.
            yield return new WaitForSeconds(0.4f);

            // Resets multiplayer state: the player list is emptied and 联机模式 is switched off.
            players = new List<ulong>();
            联机模式 = false;

            SteamManager.Instance.Init();
            ResHelper.LoadMixer();
            SettingManager.Instance.MegaInit();
            DataManager.Instance.Init();
            DataManager.ParseAllTextInScene();
            InitSkillList();//添加战斗场景的天赋松读表
            SettingManager.Instance.Init();
            AchievementManager.Instance.RefreshAchievementStatusOnSteam();

            Debug.Log(Screen.fullScreenMode);
            LastHit = null;
            ExpCaps = new int[20];
            // For example, i = 0 reads the system entry "等级1所需经验" into ExpCaps[0]; int.Parse
            // throws if an entry is not a whole number.
            for (int i = 0; i < 9; i++)
            {
                ExpCaps[i] = int.Parse(GameManager.GetSystemData("等级" + (i + 1).ToString() + "所需经验"));
            }

            if (SaveHelper.HasProfile())
            {
                Debug.Log("Profile loaded");
                SaveHelper.LoadProfile();
            }
            else
            {
                Debug.Log("Profile Init");
                InitProfile();
            }


            // A saved run whose data fails the validity check is discarded before the menu can
            // offer to resume it.
            if (SaveHelper.HasRun() && !RunRecord.CheckRunDataValidity())
            {
                SaveHelper.AbandonRun();
                Debug.Log("缺少Run存档中对应mod，将Run存档删除");
            }

            // The loading screen fades out only after the codex coroutine has finished.
            yield return StartCoroutine(CodexManager.Instance.Create());
            LoadingText.GetComponent<Anim_FadeOut>().FadeOut(true);
            LoadingScreen.GetComponent<Anim_FadeOut>().FadeOut(true);
            isLoadingScene = false;
        }

        private void OpenWithRun()
        {
            // With the seed unlocked, a new 10-character string is drawn and turned into the
            // numeric seed; with it locked, the stored 随机数种子 is reused.
            if (!锁定随机数种子)
            {
                显示的随机数种子 = 获取随机字符串(10); // 获取新的随机种子
                随机数种子 = CustomModeController.GetSeedFromString(显示的随机数种子);
            }
            // The seeded generator makes the seeds repeatable: the same 随机数种子 always yields the
            // same battleSeed followed by the same eventSeed, each between 10000 and 99999.
            // Swapping the two Next calls would swap the seeds.
            var seed = new System.Random(随机数种子);
            int battleSeed = seed.Next(10000, 100000);
            int eventSeed = seed.Next(10000, 100000);
            if (联机模式)
                battleSeed = 战斗随机数种子;
            if (联机模式)
                eventSeed = 事件随机数种子;
            RunManager.Instance.RunStart(eventSeed, battleSeed);

            // The keys icon appears when the current hero's tower value is at least 2 or chapter
            // four is allowed, and only before stage 4.
            GameObject.Find("TopBar").transform.Find("KeysIcon").gameObject.SetActive((GetCanTower() >= 2 || 允许进入第四章) && RunManager.Instance.StageCnt < 4);
        }

        public void 初始化光标()
        {
            // Leaves the cursors alone once 已经开始竞速 is set.
            if (RunManager.Instance != null && !SteamManager.Instance.已经开始竞速)
            {
                RunManager.Instance.Map?.InitCursors();
            }
        }

        public void SetExps(int[] exps)
        {
            Exps = exps;
        }

        public int[] GetExps()
        {
            return Exps;
        }

        public void SetCanTowers(int[] tower)
        {
            canTower = tower;
        }

        public int[] GetCanTowers()
        {
            return canTower;
        }

        public void SetLevels(int[] levels)
        {
            Levels = levels;
        }

        public int[] GetLevels()
        {
            return Levels;
        }

        /// <summary>
        /// The branch is chosen from the current HeroId field, not from the heroId argument; heroId
        /// is only used as the ModExps key. Nothing is written when Exps has not been set, even for
        /// a non-built-in hero.
        /// </summary>
        public void SetExp(string heroId, int exp)
        {
            if (Exps == null)
                return;

            if (HeroIdx() == -1)
            {
                ModExps[heroId] = exp;
            }
            else
            {
                Exps[HeroIdx()] = exp;
            }
        }

        /// <summary>
        /// Returns -1 when Exps is unset. A non-built-in hero with no entry gets 0 stored and
        /// returned, so reading also creates the entry.
        /// </summary>
        public int GetExp(string heroId)
        {
            if (Exps == null)
                return -1;
            if (HeroIdx() == -1)
            {
                if (ModExps.ContainsKey(heroId))
                    return ModExps[heroId];
                else
                {
                    ModExps[heroId] = 0;
                    return 0;
                }
            }
            else
            {
                return Exps[HeroIdx()];
            }
        }

        public void SetCanTower(int tower)
        {
            // A no-op for any hero outside the six built-in ones.
            if (canTower == null || HeroIdx() == -1)
                return;
            canTower[HeroIdx()] = tower;
        }

        public int GetCanTower()
        {
            // -2 means there is no tower data or the hero is not built-in, so callers testing for
            // a value of 2 or more treat it as locked.
            if (canTower == null)
                return -2;
            if (HeroIdx() == -1)
                return -2;

            return canTower[HeroIdx()];
        }

        /// <summary>
        /// Keeps unlocks but discards key progress. For example, 5 becomes 2 and 1 becomes 2, while
        /// 0 or a negative value becomes 0.
        /// </summary>
        public void ResetCanTower()
        {
            for (int i = 0; i < canTower.Length; i++)
            {
                if (canTower[i] >= 1)
                {
                    canTower[i] = 2;
                }
                else
                {
                    canTower[i] = 0;
                }
            }
            AchievementManager.Instance.OnChapterFourUnlock();
        }

        /// <summary>
        /// Despite its name, the exp parameter is the level value written. As in SetExp, HeroIdx
        /// picks between the array and the dictionary.
        /// </summary>
        public void SetLevel(string heroId, int exp)
        {
            if (Levels == null)
                return;
            if (HeroIdx() == -1)
            {
                ModLevels[heroId] = exp;
            }
            else
            {
                Levels[HeroIdx()] = exp;
            }
        }

        /// <summary>
        /// Returns -1 when Levels is unset; a non-built-in hero with no entry starts at level 1,
        /// and that entry is stored.
        /// </summary>
        public int GetLevel(string heroId)
        {
            if (Levels == null)
                return -1;
            if (HeroIdx() == -1)
            {
                if (ModLevels.ContainsKey(heroId))
                    return ModLevels[heroId];
                else
                {
                    ModLevels[heroId] = 1;
                    return 1;
                }
            }
            else
            {
                return Levels[HeroIdx()];
            }
        }

        public void SetKillCounts(Dictionary<string, int> dic)
        {
            // Copies the input so the caller's dictionary is never changed; null becomes an empty
            // map.
            killCount = new Dictionary<string, int>(dic ?? new Dictionary<string, int>());
            // For example, input {A:3} with codex ids A and B gives {A:3, B:-1}, so -1 marks an
            // entry that has no stored count.
            foreach (var mon in DataManager.Instance.GetAll<Codex_>().ToList().Where(mon => !killCount.ContainsKey(mon.id)))
            {
                killCount.Add(mon.id, -1);
            }
        }

        public Dictionary<string, int> GetKillCounts()
        {
            // Filled on first use, and a copy is returned so callers cannot edit the stored
            // counts.
            if (killCount == null)
                SetKillCounts(null);
            return new Dictionary<string, int>(killCount);
        }

        /// <summary>
        /// Creates a blank profile for HeroNum heroes, with every hero at level 1 and 0 exp,
        /// ascension and tower, and saves it at once.
        /// </summary>
        public void InitProfile()
        {
            UnlockStep = 0;
            ProfileIdx = 0;
            TutorialSteps = new int[HeroNum];
            AscensionSteps = new int[HeroNum];
            AscensionLevels = new int[HeroNum];
            Levels = new int[HeroNum];
            Exps = new int[HeroNum];
            canTower = new int[HeroNum];

            for (int i = 0; i < HeroNum; i++)
            {
                TutorialSteps[i] = 0;
                AscensionSteps[i] = 0;
                AscensionLevels[i] = 0;
                Levels[i] = 1;
                Exps[i] = 0;
                canTower[i] = 0;
            }

            PlayHistory = new PlayHistory();
            SetKillCounts(null);
            SaveHelper.SaveProfile();
        }

        public async void GetKey()
        {
            var tower = GameObject.Find("TopBar").transform.Find("KeysIcon");
            var heroTower = GetCanTower();
            // Adds one key only while the value is between 2 and 8, so a locked hero gains nothing
            // and 9 is the ceiling (8 becomes 9, 9 stays 9).
            if (heroTower >= 2 && heroTower <= 8)
            {
                SetCanTower(heroTower + 1);
            }
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            if (MuteInBackground && SettingManager.Instance != null)
            {
                // Mutes when focus is lost and unmutes when it returns, but only while the
                // MuteInBackground setting is on.
                SettingManager.Instance.MuteInBackground(!hasFocus);
            }
        }

        /// <summary>
        /// True if any connected gamepad has a pressed button or d-pad direction, a stick axis
        /// beyond 0.05, or a trigger above 0.05; the small deadzone keeps stick drift from
        /// triggering it.
        /// </summary>
        bool IsAnyControllerButtonPressed()
        {
            foreach (var device in InputSystem.devices)
            {
                if (device is Gamepad gamepad)
                {
                    // 检查所有按钮
                    if (gamepad.buttonEast.isPressed || gamepad.buttonWest.isPressed ||
                        gamepad.buttonNorth.isPressed || gamepad.buttonSouth.isPressed ||
                        gamepad.leftShoulder.isPressed || gamepad.rightShoulder.isPressed ||
                        gamepad.startButton.isPressed || gamepad.selectButton.isPressed ||
                        gamepad.dpad.left.isPressed || gamepad.dpad.right.isPressed ||
                        gamepad.dpad.up.isPressed || gamepad.dpad.down.isPressed ||
                        gamepad.leftStickButton.isPressed || gamepad.rightStickButton.isPressed)
                    {
                        return true;
                    }

                    // 检查摇杆
                    Vector2 leftStick = gamepad.leftStick.ReadValue();
                    Vector2 rightStick = gamepad.rightStick.ReadValue();
                    if (Mathf.Abs(leftStick.x) > 0.05f || Mathf.Abs(leftStick.y) > 0.05f ||
                        Mathf.Abs(rightStick.x) > 0.05f || Mathf.Abs(rightStick.y) > 0.05f)
                    {
                        return true;
                    }

                    // 检查扳机
                    if (gamepad.leftTrigger.ReadValue() > 0.05f || gamepad.rightTrigger.ReadValue() > 0.05f)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        bool IsAnyKeyOrMouseButtonPressed()
        {
            // Reads only the left, right and middle mouse buttons; keyboard keys are not checked
            // here.
            if (Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2))
            {
                return true;
            }
            return false;
        }

        private void Update()
        {
            // LastHit is set when the left button is pressed over a collider and cleared when it
            // is released over empty space, so a release over a collider keeps the value from the
            // press.
            if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out RaycastHit hit))
            {
                if (Input.GetMouseButtonDown(0))
                {
                    LastHit = hit.collider;
                }
            }
            else
            {
                if (Input.GetMouseButtonUp(0))
                {
                    LastHit = null;
                }
            }

            if (Input.GetMouseButtonDown(0))
            {
                // Click and idle cursors use different hotspots, (10, 14) and (7, 9), to match
                // their own images.
                Cursor.SetCursor(CursorClickIcon, new Vector2(10, 14), CursorMode.Auto);
            }
            else if (Input.GetMouseButtonUp(0))
            {
                Cursor.SetCursor(CursorIdleIcon, new Vector2(7, 9), CursorMode.Auto);
            }

            if (GamepadCanUsed)
            {
                // When entering controller mode, the state is chosen by priority: training, then
                // no battle (end), then a visible summary panel or history info (summary), then a
                // finished battle (end), and otherwise card selection.
                if (!controllerInputMode && IsAnyControllerButtonPressed())
                {
                    controllerInputMode = true;
                    if (MainMenuManager.Instance != null && MainMenuManager.Instance.selectedState == MainMenuManager.SelectedState.CustomModeSelected)
                    {
                        MainMenuManager.Instance.自定义模式界面.GetComponent<CustomModeController2>().customModeState = CustomModeController2.CustomModeState.MutationState;
                    }
                    // Locking the cursor stops the hidden mouse from hovering objects while the
                    // gamepad is in use.
                    Cursor.lockState = CursorLockMode.Locked;
                    if (training)
                        controllerState = ControllerState.trainState;
                    else if (Battle.Instance == null)
                        controllerState = ControllerState.endState;
                    else if (GameObject.Find("SummaryPanel").transform.Find("Root").gameObject.activeSelf || HistoryPageManager.Instance.isShowingInfo)
                        controllerState = ControllerState.summaryState;
                    else if (Battle.Instance.PlayerState == BattleState.End)
                        controllerState = ControllerState.endState;
                    else
                        controllerState = ControllerState.cardState;
                    controllerMousePos = Input.mousePosition;
                }
            }

            if (controllerInputMode)
            {
                // Leaves controller mode when gamepad use is disabled or a mouse button is
                // pressed. The hand hover is cleared and the skill buttons are unscaled, so no
                // gamepad highlight remains.
                if (!GamepadCanUsed || IsAnyKeyOrMouseButtonPressed())
                {
                    controllerInputMode = false;
                    Cursor.lockState = CursorLockMode.None;
                    if (Battle.Instance != null && Battle.Instance.Hand != null)
                    {
                        Battle.Instance.HoverHand = null;
                        Battle.Instance.RefreshHand(delay: 0.4f, isDrawing: false);
                        foreach (var skillbtn in Battle.Instance.SkillBtns)
                        {
                            skillbtn.transform.localScale = Vector3.one;
                        }
                    }
                }
            }

            if (ControllerInputMode)
            {
                // During a normal battle in card state, the hover is kept on a card that is still
                // in hand, falling back to the first card, and the hand layout is refreshed each
                // frame.
                if (controllerState == ControllerState.cardState && Battle.Instance?.PlayerState == BattleState.Normal)
                {
                    if (Battle.Instance.Hand != null && Battle.Instance.Hand.Any())
                    {
                        if (Battle.Instance.HoverHand == null || !Battle.Instance.Hand.Contains(Battle.Instance.HoverHand))
                        {
                            Battle.Instance.HoverHand = Battle.Instance.Hand[0];
                        }
                    }
                    Battle.Instance.RefreshHand(delay: 0.4f, isDrawing: false);
                }
            }

            // Steam callbacks are pumped once per frame only when Steam integration is switched
            // on.
            if (接入Steam)
                SteamClient.RunCallbacks();
        }

        private void OnEnable()
        {
            // Paired with the removal in OnDisable so the handler is not left registered on a
            // disabled or destroyed object.
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        /// <summary>
        /// Inside a run with NerfBonFire set, the DataPlus column is returned; in every other case
        /// the Data column is used.
        /// </summary>
        public static string GetSystemData(string id)
        {
            if (RunManager.Instance != null)
            {
                if (!RunManager.Instance.NerfBonFire)
                    return DataManager.Instance.Get<System_>(id, true).Data;
                else
                    return DataManager.Instance.Get<System_>(id, true).DataPlus;
            }
            else
            {
                return DataManager.Instance.Get<System_>(id, true).Data;
            }
        }

        public int HeroIdx()
        {
            return HeroIdxById(HeroId);
        }



        /// <summary>
        /// Substring checks run in a fixed order and the first match wins, so an id such as "侍卫_x"
        /// maps to 0. Any other id gives -1, which the progress methods treat as a non-built-in
        /// hero. A null id throws.
        /// </summary>
        public int HeroIdxById(string heroId)
        {
            if (heroId.Contains("侍卫"))
                return 0;
            if (heroId.Contains("道士"))
                return 1;
            if (heroId.Contains("巫女"))
                return 2;
            if (heroId.Contains("龙妹"))
                return 3;
            if (heroId.Contains("盗贼"))
                return 4;
            if (heroId.Contains("和尚"))
                return 5;
            return -1;
        }

        /// <summary>
        /// Reverse of HeroIdxById for 0 to 5; any other index, including negative ones, falls back
        /// to 侍卫.
        /// </summary>
        public static string HeroIdByIdx(int idx)
        {
            switch (idx)
            {
                case 1: return "道士";
                case 2: return "巫女";
                case 3: return "龙妹";
                case 4: return "盗贼";
                case 5: return "和尚";
                default: return "侍卫";
            }
        }




        public static string 获取随机字符串(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            // Each of the length characters is drawn on its own from the 36-symbol set through
            // UnityEngine.Random, so the result does not depend on the run seed.
            return new string(Enumerable.Repeat(chars, length).Select(s => s[UnityEngine.Random.Range(0, s.Length)]).ToArray());
        }
        public int[] 额外天赋;




        [HideInInspector]
        public bool 联机模式;
        /// <summary>
        /// Created only after the Run scene loads in StartRun and awaited there, so code that
        /// completes it must run after that point; it is null at all other times.
        /// </summary>
        public TaskCompletionSource<bool> StartSpineLoadingCompleted; // 等待战斗所有特效加载完成
        public List<ulong> players;
        /// <summary>
        /// 此处因为json文件储存的是枚举类，为了防止新版本出来修改枚举类顺序导致bug，故只允许往后加枚举类型
        /// </summary>

        public async Task StartRun(bool fromSave = false, List<string> 自定义特效 = null, GameType 游戏模式 = GameType.Standard, int 自定义进阶数 = 0, bool 使用自定义种子 = false, string 自定义种子 = null)
        {
            // Returns at once if another scene transition is running. The Run scene loads with
            // activation held back; Unity halts progress at 0.9 until activation is allowed, which
            // is why the loop switches activation on at that point.
            if (isLoadingScene)
                return;
            isLoadingScene = true;
            LoadingScreen.gameObject.SetActive(true);
            LoadingScreen.GetComponent<Anim_FadeIn>().FadeIn();
            LoadingText.gameObject.SetActive(true);
            LoadingText.GetComponent<Anim_FadeIn>().FadeIn();
            await TaskHelper.Wait(0.4f);

            var scene = SceneManager.LoadSceneAsync("Run");
            scene.allowSceneActivation = false;
            while (!scene.isDone)
            {
                await Task.Yield();
                if (scene.progress >= 0.9f)
                    scene.allowSceneActivation = true;
            }

            StartSpineLoadingCompleted = new TaskCompletionSource<bool>();
            // The text in the new scene is parsed only after the scene has activated and its
            // objects exist.
            DataManager.ParseAllTextInScene();

            if (fromSave)
            {



                SaveHelper.LoadRun();
                // A resumed run uses the same controller-state priority as Update.
                if (training)
                    controllerState = ControllerState.trainState;
                else if (Battle.Instance == null)
                    controllerState = ControllerState.endState;
                else if (GameObject.Find("SummaryPanel").transform.Find("Root").gameObject.activeSelf || HistoryPageManager.Instance.isShowingInfo)
                    controllerState = ControllerState.summaryState;
                else if (Battle.Instance.PlayerState == BattleState.End)
                    controllerState = ControllerState.endState;
                else
                    controllerState = ControllerState.cardState;
            }
            else
            {
                // A custom seed string overrides even a locked seed. Outside multiplayer, the
                // generated seeds are written back to 战斗随机数种子 and 事件随机数种子, so they can be read
                // later.
                if (!锁定随机数种子)
                {
                    显示的随机数种子 = 获取随机字符串(10); // 获取新的随机种子
                    随机数种子 = CustomModeController.GetSeedFromString(显示的随机数种子);
                }
                if (使用自定义种子)
                {
                    显示的随机数种子 = 自定义种子;
                    随机数种子 = CustomModeController.GetSeedFromString(显示的随机数种子);
                }
                var seed = new System.Random(随机数种子);
                int battleSeed = seed.Next(10000, 100000);
                int eventSeed = seed.Next(10000, 100000);
                if (联机模式)
                    battleSeed = 战斗随机数种子;
                else
                    战斗随机数种子 = battleSeed;
                if (联机模式)
                    eventSeed = 事件随机数种子;
                else
                    事件随机数种子 = eventSeed;
                Debug.Log("战斗随机数种子: " + 战斗随机数种子 + " 事件随机数种子: " + 事件随机数种子);
                print("显示的随机数种子: " + 显示的随机数种子 + " 随机数种子: " + 随机数种子 + " battleSeed: " + battleSeed + " eventSeed: " + eventSeed);
                controllerState = ControllerState.endState;
                RunManager.Instance.RunStart(eventSeed, battleSeed, 自定义特效, 游戏模式, 自定义进阶数);
            }

            // The loading screen stays up until the battle effects report that they have loaded.
            // If that task never completes, isLoadingScene stays true and every later transition
            // is refused.
            await StartSpineLoadingCompleted.Task;
            StartSpineLoadingCompleted = null;

            // Unlike OpenWithRun, this check does not look at StageCnt.
            GameObject.Find("TopBar").transform.Find("KeysIcon").gameObject.SetActive(GetCanTower() >= 2 || 允许进入第四章);

            LoadingText.GetComponent<Anim_FadeOut>().FadeOut(true);

            await TaskHelper.Wait(0.2f);

            LoadingScreen.GetComponent<Anim_FadeOut>().FadeOut(true);

            isLoadingScene = false;
        }

        public async void EndRun()
        {
            // 2章Demo结束演出
            if (两章Demo结束 && RunManager.Instance.Player.Alive())
            {
                GameObject.Find("DemoEndSprite").transform.Find("Root").gameObject.SetActive(true);
                await TaskHelper.Wait(0.5f);
            }

            ReturnFromRun();
        }
        public List<PlayerInfo> PlayerInfos;
        public int 联机index;
        public void 初始化用户信息()
        {
            // Clears each multiplayer player slot's score, defeat text, icon and name.
            foreach (var item in PlayerInfos)
            {
                item.score.text = "";
                item.战败文本.gameObject.SetActive(false);
                item.icon.sprite = null;
                item.name.text = "0";
            }
        }
        public void 更新联机用户信息(Sprite sprite, string name, int index, bool 显示 = true)
        {
            // An index outside PlayerInfos is ignored; otherwise the slot is shown with the new
            // name and sprite, or hidden.
            if (PlayerInfos.Count > index)
            {
                if (显示)
                {
                    PlayerInfos[index]?.gameObject.SetActive(true);
                    PlayerInfos[index]?.更新Info(name, sprite);
                }
                else
                {
                    PlayerInfos[index]?.gameObject.SetActive(false);
                }
            }
        }
        public async void ReturnFromRun()
        {
            if (isLoadingScene)
                return;
            // In multiplayer, the Steam lobby is left before the scene changes.
            if (联机模式)
            {
                SteamManager.Instance.LeaveLobby();
            }
            isLoadingScene = true;
            LoadingScreen.gameObject.SetActive(true);
            LoadingScreen.GetComponent<Anim_FadeIn>().FadeIn();
            LoadingText.gameObject.SetActive(true);
            LoadingText.GetComponent<Anim_FadeIn>().FadeIn();
            await TaskHelper.Wait(0.4f);

            var scene = SceneManager.LoadSceneAsync("Main");
            scene.allowSceneActivation = false;
            while (!scene.isDone)
            {
                await Task.Yield();
                if (scene.progress >= 0.9f)
                    scene.allowSceneActivation = true;
            }

            // isLoadingScene is cleared before the menu is set up, so a new transition can start
            // during the 0.5 s wait below.
            ClearStrayObjects();
            isLoadingScene = false;

            HistoryPageManager.Instance.Init();
            MainMenuManager.Instance.StartMainMenu();
            await TaskHelper.Wait(0.5f);

            MainMenuManager.Instance.MainPage.SetActive(true);
            DataManager.ParseAllTextInScene();

            LoadingScreen.GetComponent<Anim_FadeOut>().FadeOut(true);
            LoadingText.GetComponent<Anim_FadeOut>().FadeOut(true);
        }

        /// <summary>
        /// Removes objects left in the active scene whose name is exactly "丹药(Clone)". They are
        /// gathered first and destroyed afterwards, and only active objects are found.
        /// </summary>
        void ClearStrayObjects()
        {
            string[] targets = new string[]
            {
                "丹药(Clone)"
            };

            Scene scene = SceneManager.GetActiveScene();
            List<GameObject> junk = new List<GameObject>();

            foreach (GameObject item in FindObjectsOfType<GameObject>())
            {
                if (item == null)
                    continue;

                if (targets.Contains(item.name) == false)
                    continue;

                if (item.scene != scene)
                    continue;

                junk.Add(item);
            }

            foreach (GameObject item in junk)
            {
                Destroy(item);
            }
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode loadSceneMode)
        {
            // Every scene load, additive ones included, clears the sound effects.
            SfxManager.Instance.ClearSfx(null);
        }

        public void AnimOnPoint(string animName, Vector3 pos)
        {
            // The pooled effect must carry a ParticleSystem. It goes back to the pool after its
            // duration or 3 s, whichever is longer: a 1.2 s effect is released at 3 s and a 5 s
            // effect at 5 s.
            GameObject anim = ObjectPoolManager.Instance.GetObject("Effects", animName);
            var animPs = anim.GetComponent<ParticleSystem>();

            anim.transform.position = pos;
            ObjectPoolManager.Instance.ReleaseObject(anim, Mathf.Max(3.0f, animPs.main.duration));
        }
    }
}
