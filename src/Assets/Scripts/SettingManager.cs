/*
 * Runs the settings panel as a persistent singleton that loads audio, display, language, checkbox
 * and shortcut values from PlayerPrefs, applies them to the audio mixer, the screen and fields on
 * GameManager, and writes changes back to PlayerPrefs. Awake builds the shortcut names from the
 * InputSettingController buttons and fills the KeyCode map, MegaInit restores the language, and
 * Init restores volumes, resolution, full-screen mode and checkboxes. Dropdown and checkbox
 * widgets report changes through GetDropBoxValue, which dispatches to the matching setter, while
 * SetDropBoxValue and SetClickBoxValue push stored values back onto those widgets. Update drives
 * the open panel each frame, either by gamepad over a fixed grid of option indices on two pages or
 * by mouse raycast over tab and action buttons. Show and Hide toggle the panel's root and the
 * screen darkening.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem; // 引入新输入系统的命名空间
using Steamworks;
using UnityEngine.UI;
using TMPro;

namespace DeckBuildingGame
{
    public class SettingManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to wake; other scripts reach the panel through it, and the
        /// static FadeInnerRatio relies on it too.
        /// </summary>
        public static SettingManager Instance { get; private set; }

        [Header("主混音器")] public AudioMixer MainMixer;
        [Header("放弃本局")] public GameObject AbandonBtn;
        [Header("保存&返回")] public GameObject SaveReturnBtn;
        [Header("制作组")] public GameObject CreditBtn;
        [Header("关闭按钮")] public GameObject CloseBtn;
        /// <summary>
        /// TagBtns and TagPages are parallel: TagBtns[i] opens TagPages[i]. The tab loops index
        /// TagBtns by TagPages' length, so TagBtns needs at least as many entries as TagPages. The
        /// last tab is hidden in controller mode.
        /// </summary>
        [Header("TAG按钮")] public GameObject[] TagBtns;
        [Header("TAG选项组")] public GameObject[] TagPages;

        // 用于手柄切换焦点的选项列表
        public List<GameObject> firstOptions = new List<GameObject>();
        /// <summary>
        /// Both lists are indexed by _optionIndex, so firstOptions needs indices 0 to 4 and
        /// secondOptions 0 to 5, the ranges the grid helpers below can reach.
        /// </summary>
        public List<GameObject> secondOptions = new List<GameObject>();
        /// <summary>
        /// Reset to 0 whenever the tab changes, so an index from one page's grid is never used with
        /// the other page's list.
        /// </summary>
        private int _optionIndex = 0;

        // 控制是否正在操作音量滑块或下拉框
        public bool Dropdown;
        /// <summary>
        /// While either flag is true the gamepad branch in Update is skipped, so stick and d-pad
        /// input don't move focus during that operation.
        /// </summary>
        public bool VolumeUsed;

        // 用于控制器逻辑
        [HideInInspector] public GameObject[] ControllerTagBtns;
        /// <summary>
        /// Copies of all tabs and pages except the last, built in Awake.
        /// </summary>
        [HideInInspector] public GameObject[] ControllerTagPages;
        /// <summary>
        /// Tab used by gamepad control; the controller reaches only 0 and 1, and a 2 left by a
        /// mouse click is folded back to 0 at the top of Update.
        /// </summary>
        private int _controllerTag = 0;

        [Header("当前选项")]
        public GameObject option;

        public GameObject RebootAlert;
        /// <summary>
        /// Linear ratios last passed to SetVolumn, normally 0 to 1; the mixer receives them in
        /// decibels. InnerRatio is an extra multiplier applied to music only, driven by
        /// SetInnerVolumnRatio and FadeInnerRatio.
        /// </summary>
        public float MainVolumnRatio = 1;
        public float MusicVolumnRatio = 1;
        public float SfxVolumnRatio = 1;
        public float InnerRatio = 1;

        /// <summary>
        /// True between Show and Hide; 使用快捷键 ignores every shortcut while it is set.
        /// </summary>
        public bool IsShowed = false;

        // 快捷键相关
        public List<string> shortCuts = new List<string>();
        /// <summary>
        /// Maps each shortcut name to its KeyCode; filled in Awake from PlayerPrefs and kept equal
        /// to the stored value by SetShortCut.
        /// </summary>
        public Dictionary<string, KeyCode> ShortCutMap;

        // 主音量缓存
        private string CacheKey = "MainVolumn_Backup";
        /// <summary>
        /// Loaded as a linear ratio in Init, but MuteInBackground overwrites it with the mixer's
        /// "MainVolumn" reading in decibels, the unit the unmute path converts from.
        /// </summary>
        private float mainMixerRatioCache;
        /// <summary>
        /// Time.time before which left-stick input is ignored, giving one step per 0.3 seconds
        /// while the stick is held.
        /// </summary>
        private float coolDown = 0f;
        /// <summary>
        /// Set only after a successful mixer read in MuteInBackground; unmuting prefers the field
        /// over the PlayerPrefs backup once it is true.
        /// </summary>
        private bool mainMixerRatioCached = false;

        // 本局勾选框控制，存储名字
        public List<string> clickBoxNames = new List<string>();

        public bool isChangingShortCut = false;
        public InputSettingController isc = null;

        private void Awake()
        {
            // 单例处理
            if (Instance != null && Instance != this)
            {
                // A duplicate destroys its own GameObject and returns before touching Instance,
                // prefs or the shortcut list, so only the first instance survives scene loads.
                Destroy(gameObject);
                return;
            }

            Instance = this;

            DontDestroyOnLoad(gameObject);
            IsShowed = false;

            // 自动找到InputSettingController脚本
            if (isc == null)
            {
                // 根据场景结构，按路径获取
                isc = transform.Find("Root/按键").GetComponent<InputSettingController>();
            }

            // 防止重复键位映射
            shortCuts.Clear();
            // Shortcut names are the button objects' names, so renaming a button changes the
            // PlayerPrefs key its binding is stored under.
            foreach (var button in isc.buttons)
            {
                shortCuts.Add(button.name);
            }

            // 处理第一次启动的情况
            if (GetPrefsData("已初始化", 0) == 0)
            {
                // Defaults must be written before ShortCutMap is built below; otherwise
                // GetShortCutPrefsData would find no key and store 0 (KeyCode.None) for every
                // shortcut. GetPrefsData has already stored 0 for the flag before it is set to 1
                // here.
                InitShortCut();
                SetPrefsData("已初始化", 1);
            }

            ShortCutMap = new Dictionary<string, KeyCode>();
            foreach (var shortCut in shortCuts)
            {
                ShortCutMap[shortCut] = GetShortCutPrefsData(shortCut);
            }

            // 控制器相关初始化
            ControllerTagBtns = new GameObject[TagBtns.Length - 1];
            // Both arrays are sized from their own source minus one but filled using TagPages'
            // count; with three tabs they hold tabs 0 and 1.
            ControllerTagPages = new GameObject[TagPages.Length - 1];
            for (int i = 0; i < TagPages.Length - 1; ++i)
            {
                ControllerTagBtns[i] = TagBtns[i];
                ControllerTagPages[i] = TagPages[i];
            }

            // Cleared so gamepad navigation starts enabled.
            Dropdown = false;
            VolumeUsed = false;
        }

        public void MegaInit()
        {
            // 初始化语言
            string lang = GetPrefsData("Language", (GameManager.Instance.接入Steam) && (SteamApps.GameLanguage == "english") ? "English" : "Chinese");
            // A stored "Language" string wins; otherwise the default is English when
            // GameManager.接入Steam is set and Steam reports english, else Chinese, and GetPrefsData
            // stores that default. The dropdown shows the option at the enum's numeric value, so
            // the enum order must match OptionTexts and the Language cases in GetDropBoxValue.
            SetLanguage(StrToLanguage(lang), true);
            Debug.Log(StrToLanguage(lang));
            SetDropBoxValue("Language", (int)StrToLanguage(lang));
        }

        public void Init()
        {
            mainMixerRatioCache = GetPrefsData("MainVolumnRatio", 1f);
            Debug.Log("mainMixerRatioCache： " + mainMixerRatioCache);
            // Each stored linear ratio is re-applied with notCalculatelog false so it is converted
            // to decibels; SetVolumn also writes the same value back to prefs.
            SetVolumn("Main", mainMixerRatioCache, false);

            SetVolumn("Music", GetPrefsData("MusicVolumnRatio", 1f), false);
            Debug.Log("Music： " + GetPrefsData("MusicVolumnRatio", 1f));
            SetVolumn("Sfx", GetPrefsData("SfxVolumnRatio", 1f), false);
            Debug.Log("Sfx： " + GetPrefsData("SfxVolumnRatio", 1f));

            // 分辨率
            int screen_width = GetPrefsData("ScreenWidth", 1920);
            int screen_height = GetPrefsData("ScreenHeight", 1080);
            SetResolution(screen_width, screen_height);

            // The stored width selects the resolution dropdown entry using the same index table
            // GetDropBoxValue uses in reverse: 1366 gives 4, which maps back to 1366x768. A width
            // with no entry shows index 0 while the screen keeps the stored size.
            int screen_option = screen_width switch
            {
                3840 => 0,
                2560 => 1,
                1920 => 2,
                1600 => 3,
                1366 => 4,
                1280 => 5,
                1024 => 6,
                800 => 7,
                _ => 0
            };
            SetDropBoxValue("ScreenResolution", screen_option);

            // 全屏
            int isFullScreen = GetPrefsData("IsFullScreen", 0);
            Debug.Log(isFullScreen);
            // Full-screen mode is applied after the resolution, because modes 1 and 2 replace the
            // stored width and height with the display's size and overwrite the resolution
            // dropdown text set just above.
            SetFullScreen(isFullScreen);
            SetDropBoxValue("IsFullScreen", isFullScreen);

            // 初始化勾选项
            clickBoxNames = new List<string> { "IsScreenShake", "CloseDialogue", "ShowShortCut", "MuteInBackground" , "GamepadCanUsed"};
            // Each name must match a public bool field on GameManager, which InitAllClickBox sets
            // by reflection; only IsScreenShake is ticked when no value is stored yet.
            var 默认勾选 = new List<string> { "IsScreenShake" };
            InitAllClickBox(默认勾选);
        }

        private void InitAllClickBox(List<string> 默认勾选)
        {
            // Reads each box's stored 0 or 1, writing the default when missing, then sets the
            // same-named GameManager field, writes the value back and ticks the widget. GetField
            // returns null for a name with no public field, and the SetValue call then throws,
            // stopping the remaining boxes.
            foreach (var boxName in clickBoxNames)
            {
                bool isChecked = GetPrefsData(boxName, 默认勾选.Contains(boxName) ? 1 : 0) == 1;
                if (isChecked)
                {
                    typeof(GameManager).GetField(boxName).SetValue(GameManager.Instance, true);
                    SetPrefsData(boxName, 1);
                }
                else
                {
                    typeof(GameManager).GetField(boxName).SetValue(GameManager.Instance, false);
                    SetPrefsData(boxName, 0);
                }
                SetClickBoxValue(boxName, isChecked);
            }
        }

        private void SetClickBox(string boxName, bool isTriggered)
        {
            // Runtime counterpart of InitAllClickBox for one box: GameManager field by reflection,
            // stored 0 or 1, then the widget tick. GetDropBoxValue uses it for the checkbox items
            // that have no dedicated setter.
            if (isTriggered)
            {
                typeof(GameManager).GetField(boxName).SetValue(GameManager.Instance, true);
                SetPrefsData(boxName, 1);
            }
            else
            {
                typeof(GameManager).GetField(boxName).SetValue(GameManager.Instance, false);
                SetPrefsData(boxName, 0);
            }
            SetClickBoxValue(boxName, isTriggered);
        }

        // 当控制器模式下，需要每帧处理手柄输入
        private async void Update()
        {
            // 控制器模式下隐藏最后一个TAG
            TagBtns[TagBtns.Length - 1].SetActive(!GameManager.Instance.ControllerInputMode);

            // A 2 comes from a mouse click on the third tab; folding it to 0 means the gamepad,
            // which only reaches tabs 0 and 1, reopens the first page when it next takes over.
            _controllerTag = (_controllerTag == 2) ? 0 : _controllerTag;

            // 恢复TAG的外观
            foreach (var tag in TagBtns)
                tag.transform.Find("Glow").gameObject.SetActive(false);

            // 恢复按钮的Glow
            AbandonBtn.transform.Find("Glow").gameObject.SetActive(false);
            // Glows are cleared every frame and the mouse branch re-lights only the hovered item,
            // so a highlight disappears as soon as the pointer leaves it.
            SaveReturnBtn.transform.Find("Glow").gameObject.SetActive(false);
            CreditBtn.transform.Find("Glow").gameObject.SetActive(false);

            // 每帧检查快捷键按下
            UpdateShortCutStatus();

            // 处理手柄
            if (GameManager.Instance.ControllerInputMode && !Dropdown && !VolumeUsed &&
                ((MainMenuManager.Instance != null &&
                  MainMenuManager.Instance.selectedState == MainMenuManager.SelectedState.SettingSelected) ||
                 (GameManager.Instance != null &&
                  GameManager.Instance.controllerState == GameManager.ControllerState.settingState)))
            {
                // 如果正在确认弹窗
                if (BackConfirm.Instance != null && BackConfirm.Instance.transform.Find("Root").gameObject.activeInHierarchy)
                    return;

                // Shoulder buttons run first so the page and _optionIndex are settled before the
                // grid helpers move focus within the page.
                ControllerLeftOrRightShoulderPressed();

                // West opens the abandon confirmation only when the abandon button is showing,
                // which Show arranges only inside a run.
                if (Gamepad.current.buttonWest.wasPressedThisFrame && AbandonBtn.activeInHierarchy)
                {
                    BackConfirm.Instance.Show();
                }

                if (Gamepad.current.buttonNorth.wasPressedThisFrame)
                {
                    // Show makes at most one of SaveReturnBtn and CreditBtn active:
                    // save-and-return in a run, credits outside one. In online mode during a run
                    // both are off, so the north button does nothing.
                    if (SaveReturnBtn.activeInHierarchy && !CreditBtn.activeInHierarchy)
                    {
                        Battle.Instance.PlayerState = BattleState.End;
                        Hide();
                        GameManager.Instance.ReturnFromRun();
                    }
                    if (!SaveReturnBtn.activeInHierarchy && CreditBtn.activeInHierarchy)
                    {
                        Hide();
                        var credit = ResHelper.Instantiate("Prefabs/制作组");
                        var controller = credit.GetComponent<CreditController>();
                        controller.Show();
                        // Unity keeps calling Update on the following frames while this await is
                        // pending, because an async void method returns to its caller at the first
                        // await.
                        await TaskHelper.Wait(0.3f);
                    }
                }

                if (_controllerTag == 0) // 语言设置等
                {
                    ControllerFirstOptionsChanged();
                    // option is refreshed every frame in this branch, after the helpers have moved
                    // the index.
                    option = firstOptions[_optionIndex];
                }
                else if (_controllerTag == 1) // 按键设置
                {
                    ControllerSecondOptionsChanged();
                    option = secondOptions[_optionIndex];
                }
            }
            else
            {
                // 鼠标射线检测
                if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out RaycastHit hitInfo))
                {
                    // Physics.Raycast needs a 3D collider on each tab and button; the hit object
                    // is then compared by reference with the configured GameObjects.
                    GameObject hitObj = hitInfo.collider.gameObject;

                    if (TagBtns.Contains(hitObj))
                    {
                        // 当鼠标悬浮在TAG上时，显示蓝框
                        foreach (var TagBtn in TagBtns)
                        {
                            if (TagBtn == hitObj)
                            {
                                TagBtn.transform.Find("Glow").gameObject.SetActive(true);
                            }
                        }

                        // 左键切换TagPage
                        if (Input.GetKeyDown(KeyCode.Mouse0))
                        {
                            // Clicking tab i shows page i and its arrow, hides the others, makes i
                            // the controller tab and puts focus on option 0.
                            for (int i = 0; i < TagPages.Length; ++i)
                            {
                                if (TagBtns[i] == hitObj)
                                {
                                    TagPages[i].SetActive(true);
                                    TagBtns[i].transform.Find("Arrow").gameObject.SetActive(true);
                                    _controllerTag = i;
                                    _optionIndex = 0;
                                }
                                else
                                {
                                    TagPages[i].SetActive(false);
                                    TagBtns[i].transform.Find("Arrow").gameObject.SetActive(false);
                                }
                            }
                        }
                    }
                    else if (AbandonBtn == hitObj)
                    {
                        AbandonBtn.transform.Find("Glow").gameObject.SetActive(true);
                        if (Input.GetKeyDown(KeyCode.Mouse0))
                        {
                            BackConfirm.Instance.Show();
                        }
                    }
                    else if (SaveReturnBtn == hitObj)
                    {
                        SaveReturnBtn.transform.Find("Glow").gameObject.SetActive(true);
                        if (Input.GetKeyDown(KeyCode.Mouse0))
                        {
                            // Ends the battle, refreshes the codex save, closes the panel and
                            // leaves the run, in that order.
                            Battle.Instance.PlayerState = BattleState.End;
                            SaveHelper.RefreshCodex();
                            Hide();
                            GameManager.Instance.ReturnFromRun();
                        }
                    }
                    else if (hitObj == CreditBtn)
                    {
                        CreditBtn.transform.Find("Glow").gameObject.SetActive(true);
                        if (Input.GetKeyDown(KeyCode.Mouse0))
                        {
                            var credit = ResHelper.Instantiate("Prefabs/制作组");
                            var controller = credit.GetComponent<CreditController>();
                            controller.Show();
                            // The settings panel stays open for 0.3 seconds after the credits are
                            // shown and then hides; Update keeps running during the wait.
                            await TaskHelper.Wait(0.3f);
                            Hide();
                        }
                    }
                }
            }
        }

        // 放弃本局游戏
        public void AbandonGame()
        {
            // In online mode before the race has begun, the run ends at once with no summary and
            // no abandon save.
            if (GameManager.Instance.联机模式 && SteamManager.Instance != null && !SteamManager.Instance.已经开始竞速)
            {
                Battle.Instance.PlayerState = BattleState.End;
                Hide();
                GameManager.Instance.EndRun();
            }
            else
            {
                // 一场游戏结束只会算一次，用来解决通关后放弃游戏出现两个胜利界面的问题
                if (RunManager.Instance.IsRunEnded)
                {
                    // IsRunEnded keeps a run from being scored twice; when a summary is already up
                    // the panel only closes. GameObject.Find locates only active objects, so this
                    // path expects SummaryPanel to be active.
                    if (GameObject.Find("SummaryPanel").activeSelf) Hide();
                    return;
                }

                Battle.Instance.PlayerState = BattleState.End;
                Hide();
                RunManager.Instance.result = RunResult.Abandon;
                bool nextLevel;
                // nextLevel is true when the hero's stored ascension level is exactly one above
                // this run's: a run at level 3 with a stored 4 gives true. A HeroIdx of -1
                // switches the lookup to ModAscensionLevel keyed by HeroId.
                if (GameManager.Instance.HeroIdx() != -1) nextLevel = GameManager.Instance.AscensionLevels[GameManager.Instance.HeroIdx()] == RunManager.Instance.AscensionLevel + 1;
                else nextLevel = GameManager.Instance.ModAscensionLevel[GameManager.Instance.HeroId] == RunManager.Instance.AscensionLevel + 1;
                // The third flag is true only when StageCnt is 4 and nextLevel holds; the abandon
                // save is written after the summary is shown.
                GameObject.Find("SummaryPanel").GetComponent<SummaryController>().Show(
                    false, true, RunManager.Instance.StageCnt == 4 & nextLevel);
                SaveHelper.AbandonRun();
            }
        }

        // 左右肩按键切换TagPage
        private void ControllerLeftOrRightShoulderPressed()
        {
            // Right shoulder selects tab 1 and left selects tab 0, both resetting focus to option
            // 0. With neither pressed the loop below still redraws the current tab each frame in
            // controller mode.
            if (Gamepad.current.rightShoulder.wasPressedThisFrame)
            {
                _controllerTag = 1;
                _optionIndex = 0;
            }
            else if (Gamepad.current.leftShoulder.wasPressedThisFrame)
            {
                _controllerTag = 0;
                _optionIndex = 0;
            }

            // 更新页面显示
            for (int i = 0; i < TagPages.Length; ++i)
            {
                if (i == _controllerTag)
                {
                    TagPages[i].SetActive(true);
                    TagBtns[i].transform.Find("Arrow").gameObject.SetActive(true);
                }
                else
                {
                    TagPages[i].SetActive(false);
                    TagBtns[i].transform.Find("Arrow").gameObject.SetActive(false);
                }
            }
        }

        // 语言设置等的TAG中手柄的按键控制
        private void ControllerFirstOptionsChanged()
        {
            // The d-pad moves one step per press; the stick below can add one more step in the
            // same frame.
            if (Gamepad.current.dpad.up.wasPressedThisFrame)
            {
                _optionIndex = FirstUp(_optionIndex);
            }
            else if (Gamepad.current.dpad.down.wasPressedThisFrame)
            {
                _optionIndex = FirstDown(_optionIndex);
            }
            else if (Gamepad.current.dpad.left.wasPressedThisFrame)
            {
                _optionIndex = FirstLeft(_optionIndex);
            }
            else if (Gamepad.current.dpad.right.wasPressedThisFrame)
            {
                _optionIndex = FirstRight(_optionIndex);
            }

            // 左摇杆
            if (Mathf.Abs(Gamepad.current.leftStick.ReadValue().x) > 0.3f && coolDown <= Time.time)
            {
                // Horizontal stick input wins: after a horizontal step the method returns, so a
                // diagonal push moves one step per 0.3-second cooldown, not two.
                _optionIndex = (Gamepad.current.leftStick.ReadValue().x > 0f)
                    ? FirstRight(_optionIndex)
                    : FirstLeft(_optionIndex);
                coolDown = Time.time + 0.3f;
                return;
            }

            if (Mathf.Abs(Gamepad.current.leftStick.ReadValue().y) > 0.3f && coolDown <= Time.time)
            {
                _optionIndex = (Gamepad.current.leftStick.ReadValue().y > 0f)
                    ? FirstUp(_optionIndex)
                    : FirstDown(_optionIndex);
                coolDown = Time.time + 0.3f;
            }
        }

        private int FirstUp(int input)
        {
            // The first page's grid has a left column of 0 and 1 and a right column of 2, 3 and 4.
            // Up stops at the top of each column (0 and 2) and otherwise moves one index back, so
            // 4 goes to 3.
            return input switch
            {
                0 => 0,
                2 => 2,
                _ => input - 1,
            };
        }

        private int FirstDown(int input)
        {
            // Down stops at each column's bottom (1 and 4) and otherwise moves one index on, so 0
            // goes to 1 and 2 goes to 3.
            return input switch
            {
                1 => 1,
                4 => 4,
                _ => input + 1,
            };
        }

        private int FirstLeft(int input)
        {
            // Left moves 2 and 3 across to 0 and 1; 4 has no left neighbour and stays, as do 0 and
            // 1.
            return input switch
            {
                2 => 0,
                3 => 1,
                _ => input,
            };
        }

        private int FirstRight(int input)
        {
            // Inverse of FirstLeft: 0 goes to 2 and 1 goes to 3; indices already in the right
            // column stay.
            return input switch
            {
                0 => 2,
                1 => 3,
                _ => input,
            };
        }

        // 按键设置TAG中手柄按键控制
        private void ControllerSecondOptionsChanged()
        {
            // Same input handling as ControllerFirstOptionsChanged, but moving over the second
            // page's grid.
            if (Gamepad.current.dpad.up.wasPressedThisFrame)
            {
                _optionIndex = SecondUp(_optionIndex);
            }
            else if (Gamepad.current.dpad.down.wasPressedThisFrame)
            {
                _optionIndex = SecondDown(_optionIndex);
            }
            else if (Gamepad.current.dpad.left.wasPressedThisFrame)
            {
                _optionIndex = SecondLeft(_optionIndex);
            }
            else if (Gamepad.current.dpad.right.wasPressedThisFrame)
            {
                _optionIndex = SecondRight(_optionIndex);
            }

            // 左摇杆
            if (Mathf.Abs(Gamepad.current.leftStick.ReadValue().x) > 0.3f && coolDown <= Time.time)
            {
                _optionIndex = (Gamepad.current.leftStick.ReadValue().x > 0f)
                    ? SecondRight(_optionIndex)
                    : SecondLeft(_optionIndex);
                coolDown = Time.time + 0.3f;
                return;
            }

            if (Mathf.Abs(Gamepad.current.leftStick.ReadValue().y) > 0.3f && coolDown <= Time.time)
            {
                _optionIndex = (Gamepad.current.leftStick.ReadValue().y > 0f)
                    ? SecondUp(_optionIndex)
                    : SecondDown(_optionIndex);
                coolDown = Time.time + 0.3f;
            }
        }

        private int SecondUp(int input)
        {
            // The second page has even indices on the left and odd on the right, three rows deep
            // (0 1, 2 3, 4 5). Up subtracts 2 except on the top row, so 5 goes to 3.
            return input switch
            {
                0 => 0,
                1 => 1,
                _ => input - 2,
            };
        }

        private int SecondDown(int input)
        {
            // Down adds 2 except on the bottom row (4 and 5), so 1 goes to 3.
            return input switch
            {
                4 => 4,
                5 => 5,
                _ => input + 2,
            };
        }

        private int SecondLeft(int input)
        {
            // Left maps each odd index to the even one beside it, so 3 goes to 2; even indices
            // stay.
            return input switch
            {
                1 => 0,
                3 => 2,
                5 => 4,
                _ => input,
            };
        }

        private int SecondRight(int input)
        {
            // Right maps each even index to its odd neighbour, so 4 goes to 5; odd indices stay.
            return input switch
            {
                0 => 1,
                2 => 3,
                4 => 5,
                _ => input,
            };
        }

        // 显示设置面板
        public void Show()
        {
            // The run's top UI is closed first. Whether RunManager exists decides the buttons:
            // abandon and save-and-return in a run, credits only outside one.
            if (RunManager.Instance != null) RunManager.Instance.CloseTopUI();

            IsShowed = true;
            if (DarkManager.Instance != null) DarkManager.Instance.SetToBlack(true);
            transform.Find("Root").gameObject.SetActive(true);


            // 确定按键显示状态
            if (RunManager.Instance == null)
            {
                AbandonBtn.SetActive(false);
                SaveReturnBtn.SetActive(false);
                CreditBtn.SetActive(true);
            }
            else
            {
                AbandonBtn.SetActive(true);
                SaveReturnBtn.SetActive(true);
                CreditBtn.SetActive(false);
            }

            // 默认显示第一页
            _controllerTag = 0;
            // Opening always starts on the first page with focus on option 0.
            _optionIndex = 0;

            // 正在联机时不允许保存退出
            if (GameManager.Instance.联机模式)
            {
                // Placed after the button choice above so it overrides it.
                SaveReturnBtn.SetActive(false);
            }

            for (int i = 0; i < TagPages.Length; ++i)
            {
                if (i == 0)
                {
                    TagPages[i].SetActive(true);
                    TagBtns[i].transform.Find("Arrow").gameObject.SetActive(true);
                }
                else
                {
                    TagPages[i].SetActive(false);
                    TagBtns[i].transform.Find("Arrow").gameObject.SetActive(false);
                }
            }

            if (RunManager.Instance != null)
            {
                // If SettingIcon has no Glow child, Find returns null and the null-conditional
                // skips the call.
                RunManager.Instance.SettingIcon.transform.Find("Glow")?.gameObject.SetActive(true);
            }
        }

        // 隐藏设置面板
        public void Hide()
        {
            // Reverses Show's darkening and root activation and clears IsShowed, which lets 使用快捷键
            // report keys again; tab and button states are left for the next Show to reset.
            if (DarkManager.Instance != null) DarkManager.Instance.SetToBlack(false);
            transform.Find("Root").gameObject.SetActive(false);

            IsShowed = false;

            if (RunManager.Instance != null)
            {
                RunManager.Instance.SettingIcon.transform.Find("Glow")?.gameObject.SetActive(false);
            }
        }

        // 设置内音量比例
        public void SetInnerVolumnRatio(float ratio)
        {
            // Music is re-sent to the mixer with its unchanged stored ratio so the new multiplier
            // takes effect at once; this also writes MusicVolumnRatio to prefs again.
            InnerRatio = ratio;
            SetVolumn("Music", MusicVolumnRatio);
        }

        public static async Task FadeInnerRatio(float from, float to, float duration)
        {
            // Moves InnerRatio linearly from `from` to `to` over duration seconds of
            // Time.deltaTime, one step each time the loop resumes after Task.Yield. Halfway
            // through a fade from 1 to 0 the multiplier is 0.5, which with a music ratio of 1
            // gives about -6 dB. A duration of 0 or less skips the loop, and the last call lands
            // exactly on `to`.
            float time = 0f;
            while (time < duration)
            {
                time += Time.deltaTime;
                float t = Mathf.Clamp01(time / duration);
                float current = Mathf.Lerp(from, to, t);
                Instance.SetInnerVolumnRatio(current);
                await Task.Yield();
            }
            Instance.SetInnerVolumnRatio(to);
        }

        public void SetVolumn(string item, float ratio, bool notCalculatelog = false)
        {
            // Only "Main", "Music" and "Sfx" update a field and prefs; any other name, such as
            // "Mainn" from MuteInBackground, changes the mixer without being stored.
            switch (item)
            {
                case "Main":
                    MainVolumnRatio = ratio;
                    SetPrefsData("MainVolumnRatio", ratio);
                    break;
                case "Music":
                    MusicVolumnRatio = ratio;
                    SetPrefsData("MusicVolumnRatio", ratio);
                    break;
                case "Sfx":
                    SfxVolumnRatio = ratio;
                    SetPrefsData("SfxVolumnRatio", ratio);
                    break;
            }

            // "Mainn" is mapped to the mixer's "Main" parameter only after the switch, so muting
            // reaches the mixer while the saved MainVolumnRatio is kept.
            item = (item == "Mainn") ? "Main" : item;
            // The exposed mixer parameter is the item name plus "Volumn". A linear ratio becomes
            // 20 times its base-10 log, clamped at 0.0001: 1 gives 0 dB, 0.5 about -6 dB and 0
            // gives -80 dB. Music is scaled by InnerRatio first, so 0.5 with an inner ratio of 0.5
            // gives about -12 dB. With notCalculatelog true the value is sent as given.
            MainMixer.SetFloat(item + "Volumn",
                notCalculatelog ? ratio : Mathf.Log10(Mathf.Max(0.0001f, ratio * (item == "Music" ? InnerRatio : 1))) * 20);
        }

        public void MuteInBackground(bool mute)
        {
            if (mute)
            {
                // GetFloat yields the current decibel value; when it succeeds the value is kept in
                // the field and under CacheKey, so the backup outlasts the session.
                if (MainMixer.GetFloat("MainVolumn", out float oldVal))
                {
                    mainMixerRatioCache = oldVal;
                    mainMixerRatioCached = true;
                }

                PlayerPrefs.SetFloat(CacheKey, mainMixerRatioCache);
                PlayerPrefs.Save();

                // Ratio 0 sends -80 dB through the "Mainn" alias, leaving the saved main ratio
                // untouched.
                SetVolumn("Mainn", 0f, false);
            }
            else
            {
                // The backup is in decibels and is turned back into a ratio as 10 to the power
                // dB/20: -6.02 dB gives 0.5, which SetVolumn stores and converts back to -6.02 dB.
                // This session's mixer reading takes precedence over the stored backup.
                float cachedVol = PlayerPrefs.GetFloat(CacheKey, 1.0f);
                float target = mainMixerRatioCached ? mainMixerRatioCache : cachedVol;
                SetVolumn("Main", Mathf.Pow(10f, target / 20f), false);
            }
        }

        // 字符串和枚举值转换
        public GameManager.Language StrToLanguage(string str)
        {
            // Unknown strings fall back to Chinese; LanguageToStr below is the inverse with the
            // same fallback, so a stored name round-trips.
            return str switch
            {
                "Chinese" => GameManager.Language.中文,
                "English" => GameManager.Language.英语,
                "Traditional Chinese" => GameManager.Language.繁体中文,
                "Japanese" => GameManager.Language.日语,
                "Korean" => GameManager.Language.韩语,
                "Russian" => GameManager.Language.俄语,
                "German" => GameManager.Language.德语,
                "French" => GameManager.Language.法语,
                "Spanish" => GameManager.Language.西班牙语,
                _ => GameManager.Language.中文
            };
        }

        public string LanguageToStr(GameManager.Language language)
        {
            return language switch
            {
                GameManager.Language.中文 => "Chinese",
                GameManager.Language.英语 => "English",
                GameManager.Language.繁体中文 => "Traditional Chinese",
                GameManager.Language.日语 => "Japanese",
                GameManager.Language.韩语 => "Korean",
                GameManager.Language.俄语 => "Russian",
                GameManager.Language.德语 => "German",
                GameManager.Language.法语 => "French",
                GameManager.Language.西班牙语 => "Spanish",
                _ => "Chinese"
            };
        }

        public void SetLanguage(GameManager.Language language, bool isInitial = false)
        {
            // Only the initial call changes the running language; a later choice that differs from
            // it only raises RebootAlert and takes effect when MegaInit reads the stored value on
            // the next start. The choice is stored in both cases.
            if (isInitial)
            {
                GameManager.Instance.CurLanguage = language;
            }
            else
            {
                if (language != GameManager.Instance.CurLanguage)
                {
                    RebootAlert.SetActive(true);
                }
            }
            SetPrefsData("Language", LanguageToStr(language));
        }

        public void SetFullScreen(int fullScreenMode)
        {
            // 0 is windowed, 1 exclusive full screen and 2 full-screen window; any other value
            // changes nothing and is not stored. Windowed mode re-enables the resolution dropdown,
            // while the full-screen modes set the display's size, show it in the dropdown, grey it
            // out and disable it.
            switch (fullScreenMode)
            {
                case 0: // 窗口模式
                    Screen.fullScreenMode = FullScreenMode.Windowed;
                    Screen.fullScreen = false;
                    SetPrefsData("IsFullScreen", fullScreenMode);
                    foreach (var box in GetComponentsInChildren<DropdownBoxController>(true))
                    {
                        if (box.ItemName == "ScreenResolution")
                        {
                            box.enabled = true;
                            box.BoxText.color = Color.white;
                            box.DownArrow.color = Color.white;
                        }
                    }
                    break;
                case 1: // 全屏独占
                    // SetResolution stores this size, so the next Init reads the display size as
                    // the saved resolution.
                    SetResolution(Screen.currentResolution.width, Screen.currentResolution.height);
                    Screen.fullScreenMode = FullScreenMode.ExclusiveFullScreen;
                    Screen.fullScreen = true;
                    SetPrefsData("IsFullScreen", fullScreenMode);
                    foreach (var box in GetComponentsInChildren<DropdownBoxController>(true))
                    {
                        if (box.ItemName == "ScreenResolution")
                        {
                            box.BoxText.text = $"{Screen.currentResolution.width}*{Screen.currentResolution.height}";
                            box.BoxText.color = Color.gray;
                            box.DownArrow.color = Color.gray;
                            box.enabled = false;
                        }
                    }
                    break;
                case 2: // 窗口全屏
                    // Uses the main display's native size, whereas case 1 takes
                    // Screen.currentResolution.
                    SetResolution(Display.main.systemWidth, Display.main.systemHeight);
                    Screen.fullScreenMode = FullScreenMode.FullScreenWindow;
                    Screen.fullScreen = true;
                    SetPrefsData("IsFullScreen", fullScreenMode);
                    foreach (var box in GetComponentsInChildren<DropdownBoxController>(true))
                    {
                        if (box.ItemName == "ScreenResolution")
                        {
                            box.BoxText.text = $"{Display.main.systemWidth}*{Display.main.systemHeight}";
                            box.BoxText.color = Color.gray;
                            box.DownArrow.color = Color.gray;
                            box.enabled = false;
                        }
                    }
                    break;
            }
        }

        public void SetDialogueSetting(bool Close)
        {
            // Sets the GameManager flag and stores it as 0 or 1; the checkbox widget is not
            // updated here.
            if (Close)
            {
                GameManager.Instance.CloseDialogue = true;
                SetPrefsData("CloseDialogue", 1);
            }
            else
            {
                GameManager.Instance.CloseDialogue = false;
                SetPrefsData("CloseDialogue", 0);
            }
        }

        public void SetScreenShake(bool isShakeScreen)
        {
            // Same pattern as SetDialogueSetting, for the screen-shake flag.
            if (isShakeScreen)
            {
                GameManager.Instance.IsScreenShake = true;
                SetPrefsData("IsScreenShake", 1);
            }
            else
            {
                GameManager.Instance.IsScreenShake = false;
                SetPrefsData("IsScreenShake", 0);
            }
        }

        public void SetResolution(int width, int height)
        {
            // Always passes windowed to Screen.SetResolution; the mode is set separately by
            // SetFullScreen, which is why Init calls it afterwards. During a battle the hand is
            // refreshed for the new size.
            SetPrefsData("ScreenWidth", width);
            SetPrefsData("ScreenHeight", height);
            Screen.SetResolution(width, height, false);
            if (Battle.Instance != null) Battle.Instance.RefreshHand();
        }

        // 下拉框值改变时的回调
        public void GetDropBoxValue(string item, int value)
        {
            // Called with a widget's item name and chosen index, where checkboxes pass 0 or 1.
            // Unknown item names and out-of-range values fall through with no effect.
            if (item == "IsFullScreen")
            {
                SetFullScreen(value);
            }
            else if (item == "ScreenResolution")
            {
                // Indices must match the screen_option table in Init: 0 is 3840x2160, down to 7 at
                // 800x600.
                switch (value)
                {
                    case 0:
                        SetResolution(3840, 2160);
                        break;
                    case 1:
                        SetResolution(2560, 1440);
                        break;
                    case 2:
                        SetResolution(1920, 1080);
                        break;
                    case 3:
                        SetResolution(1600, 900);
                        break;
                    case 4:
                        SetResolution(1366, 768);
                        break;
                    case 5:
                        SetResolution(1280, 720);
                        break;
                    case 6:
                        SetResolution(1024, 768);
                        break;
                    case 7:
                        SetResolution(800, 600);
                        break;
                }
            }
            else if (item == "Language")
            {
                // Indices follow the enum order that MegaInit uses to pick the dropdown label.
                switch (value)
                {
                    case 0:
                        SetLanguage(GameManager.Language.中文);
                        break;
                    case 1:
                        SetLanguage(GameManager.Language.英语);
                        break;
                    case 2:
                        SetLanguage(GameManager.Language.繁体中文);
                        break;
                    case 3:
                        SetLanguage(GameManager.Language.日语);
                        break;
                    case 4:
                        SetLanguage(GameManager.Language.韩语);
                        break;
                    case 5:
                        SetLanguage(GameManager.Language.俄语);
                        break;
                    case 6:
                        SetLanguage(GameManager.Language.德语);
                        break;
                    case 7:
                        SetLanguage(GameManager.Language.法语);
                        break;
                    case 8:
                        SetLanguage(GameManager.Language.西班牙语);
                        break;
                }
            }
            else if (item == "IsScreenShake")
            {
                switch (value)
                {
                    case 0: // 抖屏关闭
                        SetScreenShake(false);
                        break;
                    case 1: // 抖屏开启
                        SetScreenShake(true);
                        break;
                }
            }
            else if (item == "CloseDialogue")
            {
                switch (value)
                {
                    case 0: // 小拉祖关闭
                        SetDialogueSetting(false);
                        break;
                    case 1: // 小拉祖开启
                        SetDialogueSetting(true);
                        break;
                }
            }
            else if (item == "ShowShortCut")
            {
                SetClickBox("ShowShortCut", value == 1);
            }
            else if (item == "MuteInBackground")
            {
                SetClickBox("MuteInBackground", value == 1);
            }
            else if (item == "StoryShowed")
            {
                // StoryShowed is not in clickBoxNames, so Init never restores its widget, but
                // SetClickBox still needs a public StoryShowed field on GameManager for its
                // reflection.
                SetClickBox("StoryShowed", value == 1);
            }
            else if (item == "GamepadCanUsed") // 控制器模式
            {
                SetClickBox("GamepadCanUsed", value == 1);
            }
        }

        public void SetDropBoxValue(string item, int idx)
        {
            foreach (var box in GetComponentsInChildren<DropdownBoxController>(true))
            {
                if (box.ItemName == item)
                {
                    // Language labels are shown exactly as written in OptionTexts; other labels
                    // use the option text as a text ID looked up for the current language. idx
                    // must be inside OptionTexts.
                    box.BoxText.text = (item == "Language") ? box.OptionTexts[idx] : DataManager.GetTextForCurLangById(box.OptionTexts[idx]);
                }
            }
        }

        public void SetClickBoxValue(string item, bool isTriggered)
        {
            // Every matching box is updated, inactive ones included because of the true argument,
            // and its Ticked child mirrors IsTicked.
            foreach (var box in GetComponentsInChildren<ClickBoxController>(true))
            {
                if (box.ItemName == item)
                {
                    box.IsTicked = isTriggered;
                    box.transform.Find("Ticked").gameObject.SetActive(box.IsTicked);
                }
            }
        }

        // 快捷键
        public KeyCode GetShortCutPrefsData(string shortCut)
        {
            // A stored int is cast to KeyCode as it is; a missing key stores and returns 0, which
            // is KeyCode.None, so that shortcut matches no key until it is rebound.
            if (PlayerPrefs.HasKey(shortCut))
            {
                var keyInt = PlayerPrefs.GetInt(shortCut);
                try
                {
                    return (KeyCode)keyInt;
                }
                catch (Exception) { }
            }

            // 如果没获取到，默认先赋0并返回
            SetPrefsData(shortCut, 0);
            return 0;
        }

        // 通用获取/设置PrefsData
        public string GetPrefsData(string name, string defaultVal)
        {
            // Each GetPrefsData overload stores the default when the key is missing, so the first
            // read also creates the entry.
            if (PlayerPrefs.HasKey(name))
            {
                return PlayerPrefs.GetString(name);
            }
            SetPrefsData(name, defaultVal);
            return defaultVal;
        }

        public float GetPrefsData(string name, float defaultVal)
        {
            if (PlayerPrefs.HasKey(name))
            {
                return PlayerPrefs.GetFloat(name);
            }
            SetPrefsData(name, defaultVal);
            return defaultVal;
        }

        public int GetPrefsData(string name, int defaultVal)
        {
            if (PlayerPrefs.HasKey(name))
            {
                return PlayerPrefs.GetInt(name);
            }
            SetPrefsData(name, defaultVal);
            return defaultVal;
        }

        public void SetPrefsData(string name, string val)
        {
            PlayerPrefs.SetString(name, val);
        }

        public void SetPrefsData(string name, float val)
        {
            PlayerPrefs.SetFloat(name, val);
        }

        public void SetPrefsData(string name, int val)
        {
            PlayerPrefs.SetInt(name, val);
        }

        public void SetShortCutPrefsData(string shortCut, KeyCode keycode)
        {
            SetPrefsData(shortCut, (int)keycode);
        }

        public void SetShortCut(string shortCut, KeyCode keycode)
        {
            // Map and prefs are written together so the live binding and the stored one stay
            // equal.
            ShortCutMap[shortCut] = keycode;
            SetShortCutPrefsData(shortCut, keycode);
        }

        // 回滚尝试快捷键
        public bool RollBackShortCut()
        {
            // Rolls back only while the key-binding controller is enabled and has a locked slot
            // (lockedIndex not -1), and reports whether a rollback was made.
            if (isc != null && isc.enabled && isc.lockedIndex != -1)
            {
                isc.RollBack();
                return true;
            }
            return false;
        }

        public void UpdateShortCutStatus()
        {
            if (isc != null && isc.isActiveAndEnabled)
            {
                isChangingShortCut = true;
            }
            isChangingShortCut = false;
        }

        public void InitShortCut()
        {
            // 如果是首次初始化，重新加载配对
            if (shortCuts == null)
            {
                if (isc == null)
                {
                    isc = transform.Find("Root").Find("按键").GetComponent<InputSettingController>();
                }
                shortCuts.Clear();
                foreach (var button in isc.buttons)
                {
                    shortCuts.Add(button.name);
                }
            }

            // Defaults: 确认选牌 to Return, 结束回合 to E, 选择牌1 to 选择牌9 to the number keys 1 to 9 and
            // 选择牌10 to 0; every other name gets KeyCode.None. Only prefs are written, so
            // ShortCutMap shows these only once it is rebuilt, as Awake does after calling this.
            foreach (var shortCut in shortCuts)
            {
                // 赋默认值
                if (shortCut == "确认选牌")
                {
                    SetShortCutPrefsData(shortCut, KeyCode.Return);
                }
                else if (shortCut == "结束回合")
                {
                    SetShortCutPrefsData(shortCut, KeyCode.E);
                }
                else if (shortCut == "选择牌1")
                {
                    SetShortCutPrefsData(shortCut, KeyCode.Alpha1);
                }
                else if (shortCut == "选择牌2")
                {
                    SetShortCutPrefsData(shortCut, KeyCode.Alpha2);
                }
                else if (shortCut == "选择牌3")
                {
                    SetShortCutPrefsData(shortCut, KeyCode.Alpha3);
                }
                else if (shortCut == "选择牌4")
                {
                    SetShortCutPrefsData(shortCut, KeyCode.Alpha4);
                }
                else if (shortCut == "选择牌5")
                {
                    SetShortCutPrefsData(shortCut, KeyCode.Alpha5);
                }
                else if (shortCut == "选择牌6")
                {
                    SetShortCutPrefsData(shortCut, KeyCode.Alpha6);
                }
                else if (shortCut == "选择牌7")
                {
                    SetShortCutPrefsData(shortCut, KeyCode.Alpha7);
                }
                else if (shortCut == "选择牌8")
                {
                    SetShortCutPrefsData(shortCut, KeyCode.Alpha8);
                }
                else if (shortCut == "选择牌9")
                {
                    SetShortCutPrefsData(shortCut, KeyCode.Alpha9);
                }
                else if (shortCut == "选择牌10")
                {
                    SetShortCutPrefsData(shortCut, KeyCode.Alpha0);
                }
                else
                {
                    SetShortCutPrefsData(shortCut, KeyCode.None);
                }

                SetPrefsData("已初始化", 1);
            }
        }

        // 检查是否按下了某个快捷键
        public bool 使用快捷键(string 快捷键)
        {
            // Shortcuts count only while the panel is hidden, and while DisplayManager is showing
            // only the four pile and deck shortcuts still work. The result is true only on the
            // frame the bound key goes down; a name missing from the map gives false.
            if (!IsShowed)
            {
                if (DisplayManager.Instance.IsShowed && 快捷键 != "抽牌堆" && 快捷键 != "弃牌堆" && 快捷键 != "消散牌堆" && 快捷键!="查看牌组")
                {
                    return false;
                }
                if (ShortCutMap.ContainsKey(快捷键) && Input.GetKeyDown(ShortCutMap[快捷键]))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
