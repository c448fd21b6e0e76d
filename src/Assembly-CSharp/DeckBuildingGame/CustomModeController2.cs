/*
 * Drives a custom-run setup screen: it builds one toggle per challenge entry not banned for "自定义",
 * lets the player pick a hero, an ascension level from 0 to 20 and an optional seed, then passes
 * the chosen toggles, level and seed to GameManager.Instance.StartRun. Update splits each frame
 * between a gamepad path and a mouse path. The gamepad path runs only when controller mode is on
 * and the main menu reports this screen as selected; the mouse path raycasts physics colliders for
 * clicks and drags. The list's scroll state lives in slider.value: 滑动 turns it into a content
 * offset, LateUpdate clamps it to 0..1 and mirrors it onto the scrollBar handle, and dragging the
 * handle writes back through UpdateTextPosition. Unity runs Awake before OnEnable and Start, so
 * ascensions is loaded before any level change can look it up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DG.Tweening;
using Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using UnityEngine.Video;
using Button = UnityEngine.UI.Button;
using RectTransform = UnityEngine.RectTransform;
using Toggle = UnityEngine.UI.Toggle;

namespace DeckBuildingGame
{
    public class CustomModeController2 : MonoBehaviour
    {
        public GameObject 自定义模式选择项;
        public Slider slider;
        /// <summary>
        /// Local position of the scrolled content captured in Start; 滑動-style offsets in 滑动 are
        /// always added to this baseline, so it must be read before the slider first moves the
        /// content.
        /// </summary>
        private Vector3 初始位置;
        private List<string> 已选特效;
        /// <summary>
        /// Seed confirmed through 确认输入种子; 开始游戏 reads the input field text instead of this value.
        /// </summary>
        private string 种子;
        /// <summary>
        /// Ascension level, kept in 0..20 by the wrap-around in 增加进阶 and 降低进阶, and reset to 0 on
        /// every OnEnable.
        /// </summary>
        private int 进阶等级;

        public GameObject 关闭按钮;
        public GameObject 侍卫按钮;
        public GameObject 道士按钮;
        public GameObject 巫女按钮;
        public GameObject 龙妹按钮;
        public GameObject 盗贼按钮;

        public GameObject 左箭头;
        public GameObject 右箭头;
        /// <summary>
        /// Replaced with a new list in Start; its order matches 特效表数据, and mutationIndex indexes
        /// into it.
        /// </summary>
        public List<Toggle> 特效按钮;

        public GameObject 侍卫按钮发光;
        public GameObject 道士按钮发光;
        public GameObject 巫女按钮发光;
        public GameObject 龙妹按钮发光;
        public GameObject 盗贼按钮发光;

        public GameObject 开始按钮;
        public GameObject 解锁文字;
        public GameObject scroll;
        public GameObject scrollBar;

        /// <summary>
        /// Set when a click lands on the scroll handle and cleared on left mouse release; while
        /// true, Update makes the handle follow the mouse.
        /// </summary>
        bool isDragging = false;

        /// <summary>
        /// Which block of the screen receives gamepad input; the West button cycles it in Update.
        /// </summary>
        public CustomModeState customModeState = CustomModeState.MutationState;
        public TMP_InputField 种子显示文本;
        public TMP_InputField 输入框;
        private Ascension_[] ascensions;
        public TextMeshPro 进阶数文本;
        public TextMeshPro 进阶效果文本;

        /// <summary>
        /// Challenge rows kept after the banlist filter in Start; each one becomes one toggle whose
        /// GameObject name is the row id.
        /// </summary>
        public Challange_[] 特效表数据;

        [SerializeField]
        private Toggle 自定模式特效按钮Prefab;

        /// <summary>
        /// Running sum of how much taller each description became after its text was set; later
        /// toggles are pushed down by it, and 滑动 adds it to the scroll range.
        /// </summary>
        private float padding;

        /// <summary>
        /// Time.time before which left-stick movement is ignored; MutationSelected and
        /// CharacterSelected share it, so a stick step in either blocks the other for 0.3 s.
        /// </summary>
        private float coolDown = 0;

        private void Start()
        {
            // Start builds the list from scratch each time, so any toggles assigned in the
            // Inspector are discarded.
            特效按钮 = new List<Toggle>();
            slider.onValueChanged.AddListener((value) =>
            {
                滑动(value);
            });
            // Places the handle at the top for slider value 0; LateUpdate keeps it in sync
            // afterwards.
            UpdateScrollBarPosition();
            侍卫按钮发光.SetActive(true);
            道士按钮发光.SetActive(false);
            巫女按钮发光.SetActive(false);
            龙妹按钮发光.SetActive(false);
            盗贼按钮发光.SetActive(false);
            // The hero selection and the 侍卫 glow above start out matched, while characterIndex
            // already starts at 0 for the gamepad path.
            选择角色("侍卫");
            初始位置 = 自定义模式选择项.transform.localPosition;

            // Rows are kept when banlist is null or when none of its entries, split on the
            // full-width comma, equal "自定义".
            特效表数据 = DataManager.Instance.GetAll<Challange_>().Where(i =>
                        i.banlist == null || !i.banlist.Split('，').Contains("自定义"))
                    .ToArray();
            var panel = transform.Find("Canvas").Find("Panel").Find("选择项");
            for (var i = 0; i < 特效表数据.Length; i++)
            {
                var toggle = Instantiate(自定模式特效按钮Prefab);
                toggle.transform.parent = panel;
                toggle.name = 特效表数据[i].id;
                var rectTransform = toggle.GetComponent<RectTransform>();
                // Base layout is a 50-unit step per row: row 0 at y 400, row 1 at 350, row 2 at
                // 300, before the padding shift below.
                rectTransform.localPosition = new Vector3(-120, 400 - i * 50, 0);
                rectTransform.localScale = new Vector3(1, 1, 1);
                
                var mutationNameText = toggle.transform.Find("特效名").GetComponent<TextMeshProUGUI>();
                LanguageUtils.TextMeshChange(mutationNameText, 特效表数据[i].Name);
                var textMeshProUGUI = toggle.transform.Find("描述").GetComponent<TextMeshProUGUI>();
                // Measures the description before localisation so the growth in height can be
                // taken as new minus old bounds.
                textMeshProUGUI.ForceMeshUpdate();
                var oldTextBoundsSize = textMeshProUGUI.textBounds.size;
                var mutationDescriptionText = toggle.transform.Find("描述").GetComponent<TextMeshProUGUI>();
                LanguageUtils.TextMeshChange(mutationDescriptionText, 特效表数据[i].Description);

                textMeshProUGUI.ForceMeshUpdate();
                var newTextBoundsSize = textMeshProUGUI.textBounds.size;
                // Shifts this row down by the growth of all earlier rows. Example: if row 0's
                // description grows by 30, row 1 moves from 350 to 320.
                toggle.transform.localPosition -= new Vector3(0, padding, 0);

                toggle.transform.Find("Icon").GetComponent<Image>().sprite =
                    ResHelper.GetSkillSprite("Challenge/" + 特效表数据[i].Pic);
                特效按钮.Add(toggle);
                // Added after this row has been positioned, so a row's own growth only affects the
                // rows after it.
                padding += newTextBoundsSize.y - oldTextBoundsSize.y;
            }

            // The content area grows by 150 for each toggle beyond 15. For example, 18 toggles add
            // 450, and 15 or fewer add nothing.
            自定义模式选择项.GetComponent<RectTransform>().sizeDelta +=
                new Vector2(0, 特效按钮.Count - 15 > 0 ? (特效按钮.Count - 15) * 150 : 0);
            种子 = "";
        }

        public void Awake()
        {
            // Ascension rows are looked up by id string in 增加进阶 and 降低进阶.
            ascensions = DataManager.Instance.GetAll<Ascension_>();
            customModeState = CustomModeState.MutationState;
        }

        public void OnEnable()
        {
            LanguageUtils.TextMeshChange(解锁文字.GetComponent<TextMeshPro>(),
                DataManager.GetTextForCurLangById("领取免费DLC解锁"));
            // Only the displayed seed text is cleared here; 种子 and the input field 输入框 keep their
            // earlier values.
            种子显示文本.text = "";
            LanguageUtils.TextMeshChange(种子显示文本.transform.Find("Text Area/Placeholder").GetComponent<TextMeshProUGUI>(),
                DataManager.GetTextForCurLangById("点击设定种子"));
            LanguageUtils.TextMeshChange(种子显示文本.textComponent);

            进阶等级 = 0;
            LanguageUtils.TextMeshChange(进阶数文本, 0 + "");
            LanguageUtils.TextMeshChange(进阶效果文本, " ");
            customModeState = CustomModeState.MutationState;
        }

        public void Update()
        {
            // The gamepad branch needs both controller mode and the menu state; otherwise the
            // mouse and keyboard branch below runs.
            if (GameManager.Instance.ControllerInputMode &&
                MainMenuManager.Instance.selectedState == MainMenuManager.SelectedState.CustomModeSelected)
            {
                // Both sprites are loaded every frame in this branch and used to mark the focused
                // toggle.
                var normalSprite = Resources.Load<Sprite>("Sprites/Setting/开关按钮");
                var lightSprite = Resources.Load<Sprite>("Sprites/Setting/开关按钮悬停发光");
                {
                    // One light per right-hand block shows the gamepad focus; MutationState has no
                    // light here, so all three are off for it.
                    transform.Find("Root").Find("右边").Find("角色").Find("light").gameObject.SetActive(customModeState == CustomModeState.CharacterState);
                    transform.Find("Root").Find("右边").Find("妖气").Find("light").gameObject.SetActive(customModeState == CustomModeState.DifficultState);
                    transform.Find("Root").Find("右边").Find("种子").Find("light").gameObject.SetActive(customModeState == CustomModeState.SeedState);

                    if (Gamepad.current.buttonWest.wasPressedThisFrame)
                    {
                        // West steps the focus Mutation → Character → Difficult → Seed and back to
                        // Mutation.
                        customModeState = customModeState switch
                        {
                            CustomModeState.MutationState => CustomModeState.CharacterState,
                            CustomModeState.CharacterState => CustomModeState.DifficultState,
                            CustomModeState.DifficultState => CustomModeState.SeedState,
                            CustomModeState.SeedState => CustomModeState.MutationState,
                            _ => throw new InvalidOperationException()
                        };
                    }

                    if (Gamepad.current.buttonEast.wasPressedThisFrame)
                    {
                        MainMenuManager.Instance.关闭自定模式界面();
                        MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.MenuSelected;
                    }

                    // North can only start a run while the start button is visible, so the DLC
                    // rule below also blocks the gamepad.
                    if (Gamepad.current.buttonNorth.wasPressedThisFrame && 开始按钮.activeSelf)
                    {
                        开始游戏();
                    }

                    switch (customModeState)
                    {
                        case CustomModeState.MutationState:
                            MutationSelected();
                            // mutationIndex was just kept within 0..Count-1 by MutationSelected.
                            var currentSelectedMutation = 特效按钮[mutationIndex];
                            foreach (var mutation in 特效按钮)
                            {
                                var isMutationSelect = mutation == currentSelectedMutation;
                                mutation.transform.Find("Background").GetComponent<Image>().sprite =
                                    isMutationSelect ? lightSprite : normalSprite;
                                mutation.transform.Find("描述").GetComponent<TextMeshProUGUI>().color =
                                    isMutationSelect ? Color.yellow : Color.white;
                            }

                            // Each slider change fires onValueChanged, which calls 滑动 and moves
                            // the list. The loops therefore step the slider by 0.1 until the
                            // focused toggle's world y is back between -3.6 and 3.2.
                            while (currentSelectedMutation.transform.position.y < -3.6f)
                                slider.value += 0.1f;

                            while (currentSelectedMutation.transform.position.y > 3.2f)
                                slider.value -= 0.1f;

                            if (Gamepad.current.buttonSouth.wasPressedThisFrame)
                                currentSelectedMutation.isOn = !currentSelectedMutation.isOn;

                            break;
                        case CustomModeState.CharacterState:
                            CharacterSelected();
                            // Maps characterIndex 0..4 to the hero names in the same order as the
                            // glow objects below; CharacterSelected keeps the index in that range.
                            var index = characterIndex switch
                            {
                                0 => "侍卫",
                                1 => "道士",
                                2 => "巫女",
                                3 => "龙妹",
                                4 => "盗贼",
                                _ => throw new InvalidOperationException()
                            };
                            // Runs every frame while this block has focus, so
                            // GameManager.Instance.HeroId always follows the highlighted hero.
                            选择角色(index);
                            侍卫按钮发光.SetActive(characterIndex == 0);
                            道士按钮发光.SetActive(characterIndex == 1);
                            巫女按钮发光.SetActive(characterIndex == 2);
                            龙妹按钮发光.SetActive(characterIndex == 3);
                            盗贼按钮发光.SetActive(characterIndex == 4);
                            // The start button is hidden only for index 4 when
                            // SteamManager.Instance.HasDLC reports the DLC missing; 解锁文字 shows
                            // exactly when the button is hidden.
                            开始按钮.SetActive(characterIndex != 4 || SteamManager.Instance.HasDLC(SteamManager.DLC.盗墓贼沙儿));
                            解锁文字.SetActive(!开始按钮.activeSelf);
                            break;
                        case CustomModeState.DifficultState:
                            if (Gamepad.current.leftShoulder.wasPressedThisFrame)
                            {
                                降低进阶();
                            }
                            else if (Gamepad.current.rightShoulder.wasPressedThisFrame)
                            {
                                增加进阶();
                            }

                            break;
                        case CustomModeState.SeedState:
                            // Keeps the input field selected on every frame while the seed block
                            // has focus, and clears the literal text "点击设定种子" if it appears in the
                            // field.
                            输入框.Select();
                            if (输入框.text == "点击设定种子")
                            {
                                输入框.text = "";
                            }

                            break;
                    }


                    // Leaving mutation focus removes the toggle highlight that the MutationState
                    // case set.
                    if (customModeState != CustomModeState.MutationState)
                    {
                        foreach (var mutation in 特效按钮)
                        {
                            mutation.transform.Find("Background").GetComponent<Image>().sprite = normalSprite;
                            mutation.transform.Find("描述").GetComponent<TextMeshProUGUI>().color = Color.white;
                        }
                    }

                    // The seed light is active only in SeedState, so text entry is closed whenever
                    // focus moves elsewhere.
                    if (!transform.Find("Root").Find("右边").Find("种子").Find("light").gameObject.activeSelf)
                    {
                        输入框.DeactivateInputField();
                    }
                }
            }
            else
            {
                // Mouse mode never highlights a toggle, so every frame resets each one to the
                // normal sprite and white text.
                foreach (var mutation in 特效按钮)
                {
                    mutation.transform.Find("Background").GetComponent<Image>().sprite =
                        Resources.Load<Sprite>("Sprites/Setting/开关按钮");
                    mutation.transform.Find("描述").GetComponent<TextMeshProUGUI>().color = Color.white;
                }

                if (Input.GetKeyUp(KeyCode.Mouse0))
                {
                    isDragging = false;
                }

                if (Input.mouseScrollDelta.y != 0)
                {
                    // One wheel notch up (delta 1) lowers the slider by 0.05, which moves the list
                    // back toward its start; LateUpdate clamps the result.
                    slider.value -= Input.mouseScrollDelta.y * 0.05f; // 根据滚轮方向调整滑动条值
                }

                if (Camera.main != null)
                {
                    Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
                    RaycastHit hit;
                    // 执行射线检测
                    if (Physics.Raycast(ray, out hit) && Input.GetKeyDown(KeyCode.Mouse0))
                    {
                        var gameObject = hit.collider.gameObject;
                        // Maps each hero button to its selection. A hit on any other object falls
                        // through to the scroll, arrow, close and start checks.
                        var dictionary = new Dictionary<GameObject, Action>()
                        {
                            { 侍卫按钮, () => 选择角色("侍卫") },
                            { 巫女按钮, () => 选择角色("巫女") },
                            { 道士按钮, () => 选择角色("道士") },
                            { 龙妹按钮, () => 选择角色("龙妹") },
                            { 盗贼按钮, () => 选择角色("盗贼") }
                        };
                        if (dictionary.ContainsKey(gameObject))
                        {
                            dictionary[gameObject].Invoke();
                            侍卫按钮发光.SetActive(gameObject == 侍卫按钮);
                            巫女按钮发光.SetActive(gameObject == 巫女按钮);
                            道士按钮发光.SetActive(gameObject == 道士按钮);
                            龙妹按钮发光.SetActive(gameObject == 龙妹按钮);
                            盗贼按钮发光.SetActive(gameObject == 盗贼按钮);
                            // Same DLC rule as the gamepad path: choosing 盗贼按钮 without the DLC
                            // hides the start button and shows 解锁文字.
                            if (gameObject == 盗贼按钮 && !SteamManager.Instance.HasDLC(SteamManager.DLC.盗墓贼沙儿))
                            {
                                开始按钮.SetActive(false);
                                解锁文字.SetActive(true);
                            }
                            else
                            {
                                开始按钮.SetActive(true);
                                解锁文字.SetActive(false);
                            }
                        }
                        else if (gameObject == scroll)
                        {
                            // Begins a drag that lasts until the left mouse button is released.
                            isDragging = true;
                        }
                        else if (gameObject == 左箭头)
                        {
                            降低进阶();
                        }
                        else if (gameObject == 右箭头)
                        {
                            增加进阶();
                        }
                        else if (gameObject == 关闭按钮)
                        {
                            MainMenuManager.Instance.关闭自定模式界面();
                            MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.MenuSelected;
                        }
                        else if (gameObject == 开始按钮)
                        {
                            开始游戏();
                        }
                    }
                }

                if (isDragging)
                {
                    Vector3 mousePosition = Input.mousePosition;
                    // The mouse's world y is clamped to the handle's track, from -2.95 at the
                    // bottom to 2.3 at the top, the same range UpdateScrollBarPosition uses.
                    float worldYPosition = Mathf.Clamp(
                        Camera.main.ScreenToWorldPoint(
                                new Vector3(mousePosition.x, mousePosition.y, scrollBar.transform.position.z))
                            .y,
                        -2.95f,
                        2.3f
                    );
                    Vector3 newPosition = scrollBar.transform.position;
                    newPosition.y = worldYPosition;
                    scrollBar.transform.position = newPosition;
                    // Writes the handle position back into slider.value, which fires 滑动 and
                    // scrolls the list to match.
                    UpdateTextPosition();
                }

                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    MainMenuManager.Instance.关闭自定模式界面();
                    MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.MenuSelected;
                }
            }
        }

        /// <summary>
        /// Focused toggle for gamepad input, stepped by MutationSelected.
        /// </summary>
        private int mutationIndex = 0;
        /// <summary>
        /// Focused hero for gamepad input, 0..4, wrapping in CharacterSelected.
        /// </summary>
        private int characterIndex = 0;

        /// <summary>
        /// Runs after Update's slider changes (wheel, drag, gamepad nudging), clamps the value to
        /// 0..1, then moves the handle to match it.
        /// </summary>
        private void LateUpdate()
        {
            if (slider.value < 0)
            {
                slider.value = 0;
            }
            else if (slider.value > 1)
            {
                slider.value = 1;
            }

            if (scrollBar != null && scrollBar.activeSelf)
            {
                UpdateScrollBarPosition();
            }
        }

        private void MutationSelected()
        {
            if (Gamepad.current.dpad.up.wasPressedThisFrame)
            {
                mutationIndex--;
                // Stepping up from 0 gives -1, which is undone back to 0; the list stops at its
                // ends instead of wrapping.
                mutationIndex = mutationIndex < 0 ? mutationIndex + 1 : mutationIndex;
            }
            else if (Gamepad.current.dpad.down.wasPressedThisFrame)
            {
                mutationIndex++;
                // Stepping past the last toggle is undone, so the index stops at Count-1.
                mutationIndex = mutationIndex >= 特效按钮.Count ? mutationIndex - 1 : mutationIndex;
            }

            // Stick tilt above 0.3 moves one step and then waits 0.3 s; holding the stick repeats
            // about three steps per second.
            if (Gamepad.current.leftStick.ReadValue().y > 0.3f && coolDown <= Time.time)
            {
                mutationIndex--;
                mutationIndex = mutationIndex < 0 ? mutationIndex + 1 : mutationIndex;
                coolDown = Time.time + 0.3f;
            }
            else if (Gamepad.current.leftStick.ReadValue().y < -0.3f && coolDown <= Time.time)
            {
                mutationIndex++;
                mutationIndex = mutationIndex >= 特效按钮.Count ? mutationIndex - 1 : mutationIndex;
                coolDown = Time.time + 0.3f;
            }
        }

        private void CharacterSelected()
        {
            if (Gamepad.current.dpad.left.wasPressedThisFrame)
            {
                characterIndex--;
                // Unlike the toggle list, hero choice wraps: left from 0 becomes 4, and right from
                // 4 becomes 0.
                characterIndex = characterIndex < 0 ? characterIndex + 5 : characterIndex;
            }
            else if (Gamepad.current.dpad.right.wasPressedThisFrame)
            {
                characterIndex++;
                characterIndex = characterIndex >= 5 ? characterIndex - 5 : characterIndex;
            }

            if (Gamepad.current.leftStick.ReadValue().x < -0.3f && coolDown <= Time.time)
            {
                characterIndex--;
                characterIndex = characterIndex < 0 ? characterIndex + 5 : characterIndex;
                coolDown = Time.time + 0.3f;
            }
            else if (Gamepad.current.leftStick.ReadValue().x > 0.3f && coolDown <= Time.time)
            {
                characterIndex++;
                characterIndex = characterIndex >= 5 ? characterIndex - 5 : characterIndex;
                coolDown = Time.time + 0.3f;
            }
        }

        public void 滑动(float value)
        {
            // Offset is (padding + 24 + max(0, Count-5)·36) × value upward. Example: 20 toggles
            // and padding 100 give 100 + 24 + 540 = 664, so value 0.5 raises the content by 332.
            自定义模式选择项.transform.localPosition =
                初始位置 + new Vector3(0, padding + 24 + (特效按钮.Count - 5 > 0 ? (特效按钮.Count - 5) * 36 : 0), 0) *
                value;
            UpdateScrollBarPosition();
        }

        public void 开始游戏()
        {
            var customTitles = new List<string>();
            foreach (var customTitle in 特效按钮)
            {
                if (customTitle.isOn)
                {
                    // The toggle's name was set to its challenge row id in Start, so ids are what
                    // reach StartRun.
                    customTitles.Add(customTitle.name);
                }
            }

            // The seed counts as set only when the field is non-empty and not the literal
            // "点击设定种子"; otherwise the flag is false and null is passed.
            GameManager.Instance.StartRun(false, customTitles, GameType.Custom, 进阶等级,
                !string.IsNullOrEmpty(输入框.text) && 输入框.text != "点击设定种子",
                !string.IsNullOrEmpty(输入框.text) && 输入框.text != "点击设定种子" ? 输入框.text : null);
        }

        /// <summary>
        /// MD5 of the UTF-8 bytes, with the first four hash bytes read as an Int32 in the machine's
        /// byte order. Equal strings always give the same int.
        /// </summary>
        public static int GetSeedFromString(string value)
        {
            using (var md5 = MD5.Create())
            {
                byte[] data = md5.ComputeHash(Encoding.UTF8.GetBytes(value));
                return BitConverter.ToInt32(data, 0);
            }
        }

        public void 选择角色(string name)
        {
            // Resolves the hero row by name and stores its id as the hero for the next run.
            var hero_ = DataManager.Instance.Get<Hero_>(name, true);
            GameManager.Instance.HeroId = hero_.id;
        }

        public void 打开种子界面()
        {
            输入框.text = 种子;
        }

        public void 确认输入种子()
        {
            // Input longer than 15 characters is ignored, and both the previous seed and the
            // display text stay as they were.
            if (输入框.text.Length > 15) return;
            种子 = 输入框.text;
            种子显示文本.text = "设定种子 ：" + 种子;
        }

        public void 取消输入种子()
        {
        }

        public void 增加进阶()
        {
            // Level 20 wraps to 0, so the level never leaves 0..20.
            if (进阶等级 >= 20)
            {
                进阶等级 = 0;
            }
            else
            {
                进阶等级++;
            }

            LanguageUtils.TextMeshChange(进阶数文本, 进阶等级 + "");
            var previousHeight = 进阶效果文本.preferredHeight;
            LanguageUtils.TextMeshChange(进阶效果文本,
                ascensions.FirstOrDefault(i => i.id == 进阶等级 + "")?.Description);
            if (string.IsNullOrEmpty(进阶效果文本.text))
            {
                // An empty description is replaced by a single space.
                进阶效果文本.text = " ";
            }

            var currentHeight = 进阶效果文本.preferredHeight;
            // Moves the text up by its change in preferred height. Example: a height going from
            // 1.0 to 1.5 lifts it by 0.5, and a shorter text moves it down.
            if (previousHeight != currentHeight)
            {
                var difference = currentHeight - previousHeight;
                var newPosition = 进阶效果文本.transform.position + new Vector3(0, difference, 0);
                进阶效果文本.transform.position = newPosition;
            }
        }

        public void 降低进阶()
        {
            // Mirror of 增加进阶: level 0 wraps to 20, then the same lookup and height shift follow.
            if (进阶等级 <= 0)
            {
                进阶等级 = 20;
            }
            else
            {
                进阶等级--;
            }

            LanguageUtils.TextMeshChange(进阶数文本, 进阶等级 + "");
            var previousHeight = 进阶效果文本.preferredHeight;
            LanguageUtils.TextMeshChange(进阶效果文本,
                ascensions.FirstOrDefault(i => i.id == 进阶等级 + "")?.Description);
            if (string.IsNullOrEmpty(进阶效果文本.text))
            {
                进阶效果文本.text = " ";
            }

            var currentHeight = 进阶效果文本.preferredHeight;
            if (previousHeight != currentHeight)
            {
                var difference = currentHeight - previousHeight;
                var newPosition = 进阶效果文本.transform.position + new Vector3(0, difference, 0);
                进阶效果文本.transform.position = newPosition;
            }
        }

        void UpdateScrollBarPosition()
        {
            // 检查 scrollBar 是否被激活
            if (scrollBar == null || !scrollBar.activeSelf)
            {
                return;
            }

            // InverseLerp over 0..1 clamps the slider value to that range. Lerp then maps 0 to the
            // top of the track (2.3) and 1 to the bottom (-2.95); value 0.5 lands at -0.325.
            float normalizedValue = Mathf.InverseLerp(0f, 1f, slider.value);
            float worldYPosition = Mathf.Lerp(2.3f, -2.95f, normalizedValue);
            Vector3 newPosition = scrollBar.transform.position;
            newPosition.y = worldYPosition;
            scrollBar.transform.position = newPosition;
        }

        void UpdateTextPosition()
        {
            // 检查 scrollBar 是否被激活
            if (scrollBar == null || !scrollBar.activeSelf)
            {
                return;
            }

            float scrollBarY = scrollBar.transform.position.y;
            // Inverse of UpdateScrollBarPosition: y 2.3 gives value 0 and y -2.95 gives 1, and
            // setting the value fires 滑动.
            float normalizedValue = Mathf.InverseLerp(2.3f, -2.95f, scrollBarY);
            slider.value = Mathf.Lerp(0f, 1f, normalizedValue);
        }

        /// <summary>
        /// Gamepad focus blocks; Update's switch selects the input handling for each one, and the
        /// West-button cycle follows this declaration order.
        /// </summary>
        public enum CustomModeState
        {
            MutationState,
            CharacterState,
            DifficultState,
            SeedState,
        }
    }
}
