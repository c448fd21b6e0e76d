/*
 * Runs the main menu and hero-selection screen as a scene singleton. StartMainMenu binds hero
 * buttons to hero configs and records layout anchors. Update polls mouse, keyboard and gamepad
 * every frame and passes the chosen GameObject to OnSelection, which opens pages, starts,
 * continues or abandons runs, or scrolls the hero list. selectedState is the shared mode: it
 * decides which gamepad branch Update runs and which buttons it shows, and both OnSelection and
 * the back handling change it. SwitchHeroPage fills the hero page from the config whose id
 * StartMainMenu wrote into the button's name, and FadeOutAndMove gives an awaitable slide-and-fade
 * for other pages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DeckBuildingGame
{
    public class MainMenuManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake by the first instance; StartMainMenu reads MainPage through it.
        /// </summary>
        public static MainMenuManager Instance { get; private set; }
        /// <summary>
        /// Update gives gamepad navigation only to MenuSelected, HeroSelected, ChallengeSelected
        /// and CodexSelected. With any other value obj stays null, so only the back button is
        /// handled while that overlay is open.
        /// </summary>
        public enum SelectedState
        {
            MenuSelected,
            HeroSelected,
            SettingSelected,
            GiveUpSelected,
            HistorySelected,
            ChallengeSelected,
            CodexSelected,
            PillSelected,
            ItemSelected,
            CardSelected,
            TalentSelected,
            WorkShopSelected,
            CustomModeSelected,
            DailySelected,
            MonsterSelected,
            MonsterInfoSelected
        }
        

        public GameObject MainPage;
        public GameObject HeroPage;

        /// <summary>
        /// Selecting it abandons the whole profile and then rebuilds it through
        /// GameManager.InitProfile.
        /// </summary>
        public GameObject ClearSaveBtn;
        
        /// <summary>
        /// Update swaps this button's label between the start text and the give-up text, depending
        /// on whether a saved run exists.
        /// </summary>
        public GameObject NewGameBtn;
        /// <summary>
        /// When no run is saved, this is shown grey and its MenuBtnController is disabled, which
        /// also makes gamepad navigation step over it.
        /// </summary>
        public GameObject ContinueBtn;
        public GameObject CodexBtn;
        public GameObject SettingBtn;
        public GameObject QuitBtn;
        public GameObject ReturnBtn;
        /// <summary>
        /// Starts a new run from the hero page. SwitchHeroPage hides it for locked heroes, and its
        /// "pic" sprite comes from RockBtnSprite.
        /// </summary>
        public GameObject RockBtn;
        public GameObject ChallengeBtn;

        /// <summary>
        /// These two link buttons are shown by Update only in the menu, codex and challenge states,
        /// and each opens an external page through OnSelection.
        /// </summary>
        public GameObject QQBtn;
        public GameObject DiscordBtn;
        
        /// <summary>
        /// Update shows each arrow only when the five-button hero window can scroll in that
        /// direction.
        /// </summary>
        public GameObject HeroLeft;
        public GameObject HeroRight;
        /// <summary>
        /// Index of the first hero button in the visible window of five. Each arrow click in
        /// OnSelection changes it by one.
        /// </summary>
        private int HeroStartCnt;

        public GameObject btnRunStat;

        public GameObject MainBgd;
        public GameObject HeroArt;
        public GameObject HeroName;
        public GameObject HeroLevel;
        public GameObject HeroExp;
        public GameObject FourthUnlocked;
        public GameObject HeroDescription;
        public GameObject DefaultTalent1;
        public GameObject DefaultTalent2;

        /// <summary>
        /// Gamepad dpad and stick walk through this array in order, wrapping at both ends.
        /// </summary>
        public GameObject[] MenuButtons;
        public GameObject[] SettingButtons;
        public GameObject SelectedButton;
        public TextMeshPro HeroHp;
        public AscensionController AscensionCtrl;
        public GameObject Unlock;
        public GameObject LockedText;

        /// <summary>
        /// Indexed by GameManager.HeroIdx() and used only for non-mod heroes.
        /// </summary>
        public Sprite[] RockBtnSprite;

        /// <summary>
        /// Set before OnSelection is called and cleared at its end, after any awaits. While a
        /// confirmation dialog or scroll tween is in progress, further clicks and presses are
        /// therefore ignored.
        /// </summary>
        public bool IsBtnClicked;
        /// <summary>
        /// False from Awake until StartMainMenu finishes. Update syncs the New Game and Continue
        /// labels only when this is true.
        /// </summary>
        public bool InitFinished;

        /// <summary>
        /// StartMainMenu renames these buttons to hero config ids. Those names are then the lookup
        /// keys for the config, the HeroArt child and the HeroName child in SwitchHeroPage.
        /// </summary>
        public List<GameObject> HeroBtns;
        /// <summary>
        /// Index in HeroBtns of the hero currently shown on the hero page. The arrow handling keeps
        /// it inside the visible window.
        /// </summary>
        private int usedHeroBtn;

        public GameObject HeroChange;

        /// <summary>
        /// Base positions captured once in StartMainMenu. SwitchHeroPage offsets from these instead
        /// of from the current position, so repeated hero switches do not accumulate the shift.
        /// </summary>
        private Vector3 _txtPosTalent1;
        private Vector3 _txtPosTalent2;

        /// <summary>
        /// Amounts by which the hero description and the first talent description are taller than
        /// their default heights, clamped to zero.
        /// </summary>
        private float _padding0, _padding1;

        // 定义默认边界框高度，便于后续动态调整
        private const float DefaultBoundHeightHeroDescription = 1.4f;
        /// <summary>
        /// The first talent description's textBounds height is compared with this to give
        /// _padding1.
        /// </summary>
        private const float DefaultBoundHeightTalent1 = 0.9f;

        private GameObject _currHover;
        /// <summary>
        /// True while a FadeOutAndMove call waits out its duration. A second call for the same
        /// transform is dropped; a call for another transform waits for lastTask first.
        /// </summary>
        private bool isAnimating;

        /// <summary>
        /// Gamepad entries walked and highlighted in the Challenge and Codex states; the mouse path
        /// resets their sprite. Awake replaces any assigned list with an empty one.
        /// </summary>
        public List<GameObject> secondMenu;
        /// <summary>
        /// Only touched by the mouse path, which resets each entry to the base sprite.
        /// </summary>
        public List<GameObject> thirdMenu;
        public SelectedState selectedState;

        /// <summary>
        /// Gamepad cursor position in MenuButtons. Other classes can read it, but only this class
        /// writes it.
        /// </summary>
        public int menuIndex { get; private set; }
        private int heroIndex;
        public int secondMenuIndex;
        /// <summary>
        /// Time.time before which stick input is ignored. Each stick step sets it 0.3 s ahead, so
        /// holding the stick steps about three times a second, while dpad presses step once per
        /// press.
        /// </summary>
        private float coolDown;

        /// <summary>
        /// Pages opened and closed by the methods in the region below.
        /// </summary>
        public GameObject 自定义模式界面;
        public GameObject 创意工坊界面;
        public GameObject 每日挑战界面;

        /// <summary>
        /// Transform and task that FadeOutAndMove compares a new call against while isAnimating is
        /// set.
        /// </summary>
        public (Transform, Task) lastTask;

        /// <summary>
        /// A duplicate destroys its own GameObject and leaves Instance unchanged. The first
        /// instance resets the state Update depends on, so no label syncing happens before
        /// StartMainMenu.
        /// </summary>
        private void Awake()
        {
            // 确保单例
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject); // 如果已有实例，销毁重复的实例
            }
            else
            {
                Instance = this; // 设置当前实例为唯一的实例
                InitFinished = false;
                SelectedButton = NewGameBtn;
                selectedState = SelectedState.MenuSelected;
                
                // Replaces any serialized list, so the gamepad second-level navigation starts with
                // nothing to select.
                secondMenu = new List<GameObject>();
            }
        }

        /// <summary>
        /// Called once the menu is shown. It binds hero buttons to configs, captures talent
        /// anchors, applies the language filter and prepares the hero list's materials.
        /// </summary>
        public void StartMainMenu()
        {
            AudioManager.Instance.CutOff(GameManager.GetSystemData("音乐_大厅"));

            // Only configs with a non-empty Name count, in DataManager's order; entry i of this
            // list is matched to HeroBtns[i].
            var configs = DataManager.Instance.GetAll<Hero_>().Where(h => !string.IsNullOrEmpty(h.Name)).ToList();
            Debug.Log("config.count = " + configs.Count);
            for (var i = 0; i < HeroBtns.Count; i++)
            {
                // Example: with 6 buttons, 4 named configs and HeroNum 5, buttons 4 and 5 are
                // hidden and the rest are renamed. Hidden buttons stay in HeroBtns, so Count still
                // includes them.
                if (i >= configs.Count || i >= GameManager.Instance.HeroNum)
                {
                    HeroBtns[i].SetActive(false);
                    continue;
                }
                HeroBtns[i].name = configs[i].id;
            }
            
            // Must run before any SwitchHeroPage call, because the talent blocks are positioned
            // relative to these anchors.
            _txtPosTalent1 = DefaultTalent1.transform.position;
            _txtPosTalent2 = DefaultTalent2.transform.position;
            
            _padding0 = 0;
            _padding1 = 0;
            
            InitFinished = true;
            MainPage.SetActive(false);
            HeroPage.SetActive(false);


            // The true argument includes inactive children, so objects hidden earlier can be shown
            // again when their LanguageWhenActive contains the current language.
            foreach (var languageActiveController in Instance.MainPage.GetComponentsInChildren<LanguageActiveController>(true))
            {
                languageActiveController.gameObject.SetActive(languageActiveController.LanguageWhenActive.Contains(GameManager.Instance.CurLanguage));
            }

            mod补丁();

            // The change control is shown when there are more than five buttons, matching the
            // window width; this count includes buttons hidden above.
            HeroPage.transform.Find("HeroChange").gameObject.SetActive(HeroBtns.Count > 5);

            // Each direct child of HeroBtnList, along with its Picked and Unpicked children, gets
            // the stencil-masked sprite shader.
            foreach (Transform btn in HeroPage.transform.Find("HeroBtnList"))
            {
                ApplyMaskToButton(btn.gameObject);

                ApplyMaskToButton(btn.Find("Picked").gameObject);
                ApplyMaskToButton(btn.Find("Unpicked").gameObject);
            }
        }

        /// <summary>
        /// Objects without a SpriteRenderer are skipped. A new Material copied from the current one
        /// is assigned, so the shader swap affects only this renderer.
        /// </summary>
        private void ApplyMaskToButton(GameObject btn)
        {
            var renderer = btn.GetComponent<SpriteRenderer>();
            if (renderer == null)
            {
                return;
            }
            var mat = new Material(renderer.material);
            mat.shader = Shader.Find("Custom/Sprite_StencilMasked");
            renderer.material = mat;
        
        }

        public void mod补丁()
        {
        }
        
        #region 自定义模式管理器播放
        
        /// <summary>
        /// 按下自定义模式界面的关闭按钮关闭自定义模式界面
        /// </summary>
        public void 关闭自定模式界面()
        {
            自定义模式界面.SetActive(false);
        }
        /// <summary>
        /// 按下创意工坊界面的关闭按钮关闭创意工坊界面
        /// </summary>
        public void 关闭创意工坊界面()
        {
            创意工坊界面.SetActive(false);
        }

        /// <summary>
        /// 按下标准模式按钮选择标准模式
        /// </summary>
        public void 选择标准模式()
        {
            // Runs the same steps as New Game with no saved run: close the custom page, show the
            // first hero, reset canTower, enter HeroSelected and fade out the main page.
            自定义模式界面.SetActive(false);
            SwitchHeroPage(HeroBtns[0]);
            usedHeroBtn = 0;
            for (var i = 0; i < GameManager.Instance.HeroNum; i++)
            {
                // Example: AscensionSteps {0, 3} gives canTower {0, 2}. SwitchHeroPage shows
                // FourthUnlocked only when the current hero's value is 2.
                GameManager.Instance.canTower[i] = GameManager.Instance.AscensionSteps[i] >= 1 ? 2 : 0;
            }
            selectedState = SelectedState.HeroSelected;
            
            HeroPage.SetActive(true);
            // Disabling Anim_ScaleBack on the background and fading out every Anim_FadeOut child
            // hands the screen over to the hero page.
            foreach (var scaleBack in MainBgd.GetComponentsInChildren<Anim_ScaleBack>())
            {
                scaleBack.enabled = false;
            }
            foreach (var fadeOut in MainPage.GetComponentsInChildren<Anim_FadeOut>())
            {
                fadeOut.FadeOut(true);
            }
        }
        
        /// <summary>
        /// 按下自定义模式按钮选择自定义模式
        /// </summary>
        public void 选择自定模式()
        {
            自定义模式界面.SetActive(true);
        }
        
        /// <summary>
        /// 按下每日挑战按钮选择每日挑战
        /// </summary>
        public void 选择每日挑战()
        {
            每日挑战界面.SetActive(true);
        }

        public void 关闭每日挑战()
        {
            每日挑战界面.SetActive(false);
           
        }
        
        /// <summary>
        /// 按下创意工坊按钮打开创意工坊界面
        /// </summary>
        public void 打开创意工坊界面()
        {
            创意工坊界面.SetActive(true);
        }
        
        #endregion
        
        /// <summary>
        /// Refreshes button visibility and labels every frame. When controller mode is on and no
        /// loading screen is active, it handles only the gamepad and returns; otherwise it falls
        /// through to mouse picking and Escape.
        /// </summary>
        private void Update()        {
            QQBtn.SetActive(selectedState == SelectedState.MenuSelected || selectedState == SelectedState.CodexSelected || selectedState == SelectedState.ChallengeSelected);
            DiscordBtn.SetActive(selectedState == SelectedState.MenuSelected || selectedState == SelectedState.CodexSelected || selectedState == SelectedState.ChallengeSelected);
            // Example: with 8 buttons and HeroStartCnt 3, the right arrow hides (8 < 8 is false)
            // and the left arrow shows.
            HeroRight.SetActive(HeroStartCnt + 5 < HeroBtns.Count);
            HeroLeft.SetActive(HeroStartCnt > 0);
            
            if (InitFinished)
            {
                // The labels are rewritten only when the displayed state disagrees with
                // SaveHelper.HasRun(). The mismatch is detected through Continue's colour or New
                // Game's text, so the text is not reassigned every frame.
                if (SaveHelper.HasRun() && (ContinueBtn.GetComponent<TextMeshPro>().color == Color.gray || NewGameBtn.GetComponent<TextMeshPro>().text == DataManager.GetTextForCurLangById("开始游戏")))
                {
                    NewGameBtn.GetComponent<TextMeshPro>().text = DataManager.GetTextForCurLangById("放弃这局游戏");
                    ContinueBtn.GetComponent<TextMeshPro>().color = Color.white;
                    ContinueBtn.GetComponent<MenuBtnController>().enabled = true;
                }
                else if (!SaveHelper.HasRun() && (ContinueBtn.GetComponent<TextMeshPro>().color == Color.white || NewGameBtn.GetComponent<TextMeshPro>().text == DataManager.GetTextForCurLangById("放弃这局游戏")))
                {
                    NewGameBtn.GetComponent<TextMeshPro>().text = DataManager.GetTextForCurLangById("开始游戏");
                    ContinueBtn.GetComponent<TextMeshPro>().color = Color.gray;

                    // Disabling the controller also makes the gamepad menu navigation skip
                    // Continue.
                    ContinueBtn.GetComponent<MenuBtnController>().enabled = false;
                }
            }

            //手柄控制逻辑
            if (GameManager.Instance.ControllerInputMode)
            {
                //非loading状态，启动手柄输入
                if (GameObject.Find("MainLoading") == null || !GameObject.Find("MainLoading").activeSelf)
                {

                    // Target of the gamepad cursor this frame; it stays null when the current
                    // state has nothing to navigate.
                    GameObject obj = null;
                    //主菜单
                    if (selectedState == SelectedState.MenuSelected)
                    {
                        if (Gamepad.current.dpad.up.wasPressedThisFrame)
                        {
                            // Wraps around: with 5 buttons, index 0 moves to 4. If MenuButtons[4]
                            // is disabled, it moves once more to 3; only one disabled button is
                            // skipped per step.
                            menuIndex = (menuIndex - 1) < 0 ? menuIndex - 1 + MenuButtons.Length : menuIndex - 1;
                            if (!MenuButtons[menuIndex].GetComponent<MenuBtnController>().enabled)
                            {
                                menuIndex = (menuIndex - 1) < 0 ? menuIndex - 1 + MenuButtons.Length : menuIndex - 1;
                            }
                        }
                        else if (Gamepad.current.dpad.down.wasPressedThisFrame)
                        {
                            menuIndex = (menuIndex + 1) >= MenuButtons.Length ? menuIndex + 1 - MenuButtons.Length : menuIndex + 1;
                            if (!MenuButtons[menuIndex].GetComponent<MenuBtnController>().enabled)
                            {
                                menuIndex = (menuIndex + 1) >= MenuButtons.Length ? menuIndex + 1 - MenuButtons.Length : menuIndex + 1;
                            }
                        }
                        // The stick performs the same step as the dpad but is rate-limited by
                        // coolDown. Both are checked in the same frame.
                        if (Gamepad.current.leftStick.ReadValue().y > 0.3f && coolDown <= Time.time)
                        {
                            menuIndex = (menuIndex - 1) < 0 ? menuIndex - 1 + MenuButtons.Length : menuIndex - 1;
                            if (!MenuButtons[menuIndex].GetComponent<MenuBtnController>().enabled)
                            {
                                menuIndex = (menuIndex - 1) < 0 ? menuIndex - 1 + MenuButtons.Length : menuIndex - 1;
                            }

                            coolDown = Time.time + 0.3f;
                        }
                        else if (Gamepad.current.leftStick.ReadValue().y < -0.3f && coolDown <= Time.time)
                        {
                            menuIndex = (menuIndex + 1) >= MenuButtons.Length ? menuIndex + 1 - MenuButtons.Length : menuIndex + 1;
                            if (!MenuButtons[menuIndex].GetComponent<MenuBtnController>().enabled)
                            {
                                menuIndex = (menuIndex + 1) >= MenuButtons.Length ? menuIndex + 1 - MenuButtons.Length : menuIndex + 1;
                            }

                            coolDown = Time.time + 0.3f;
                        }

                        obj = MenuButtons[menuIndex];
                    }
                    else if (selectedState == SelectedState.HeroSelected)
                    {

                        if (Gamepad.current.dpad.left.wasPressedThisFrame)
                        {
                            // Wraps over HeroNum rather than over HeroBtns.Count. Example: with
                            // HeroNum 5, index 4 moved right becomes 0.
                            heroIndex = (heroIndex - 1) < 0 ? heroIndex - 1 + GameManager.Instance.HeroNum : heroIndex - 1;
                        }
                        else if (Gamepad.current.dpad.right.wasPressedThisFrame)
                        {
                            heroIndex = (heroIndex + 1) >= GameManager.Instance.HeroNum ? heroIndex + 1 - GameManager.Instance.HeroNum : heroIndex + 1;
                        }
                        if (Gamepad.current.leftStick.ReadValue().x < -0.3f && coolDown <= Time.time)
                        {
                            heroIndex = (heroIndex - 1) < 0 ? heroIndex - 1 + GameManager.Instance.HeroNum : heroIndex - 1;

                            coolDown = Time.time + 0.3f;
                        }
                        else if (Gamepad.current.leftStick.ReadValue().x > 0.3f && coolDown <= Time.time)
                        {
                            heroIndex = (heroIndex + 1) >= GameManager.Instance.HeroNum ? heroIndex + 1 - GameManager.Instance.HeroNum : heroIndex + 1;

                            coolDown = Time.time + 0.3f;
                        }
                        obj = HeroBtns[heroIndex];
                    }
                    //自定义、每日挑战、图鉴界面
                    else if (selectedState == SelectedState.ChallengeSelected || selectedState == SelectedState.CodexSelected)
                    {
                        //第二层级菜单
                        if (secondMenu.Count > 0)
                        {
                            // Reached only when secondMenu has entries. With none, obj stays null
                            // and only the back button below is handled.
                            if (Gamepad.current.dpad.up.wasPressedThisFrame)
                            {
                                secondMenuIndex = (secondMenuIndex - 1) < 0 ? secondMenuIndex - 1 + secondMenu.Count : secondMenuIndex - 1;
                            }
                            else if (Gamepad.current.dpad.down.wasPressedThisFrame)
                            {
                                secondMenuIndex = (secondMenuIndex + 1) >= secondMenu.Count ? secondMenuIndex + 1 - secondMenu.Count : secondMenuIndex + 1;
                            }
                            if (Gamepad.current.leftStick.ReadValue().y > 0.3f && coolDown <= Time.time)
                            {
                                secondMenuIndex = (secondMenuIndex - 1) < 0 ? secondMenuIndex - 1 + secondMenu.Count : secondMenuIndex - 1;

                                coolDown = Time.time + 0.3f;
                            }
                            else if (Gamepad.current.leftStick.ReadValue().y < -0.3f && coolDown <= Time.time)
                            {
                                secondMenuIndex = (secondMenuIndex + 1) >= secondMenu.Count ? secondMenuIndex + 1 - secondMenu.Count : secondMenuIndex + 1;

                                coolDown = Time.time + 0.3f;
                            }
                            obj = secondMenu[secondMenuIndex];
                        }
                    }
                    
                    
                    if (obj != null)
                    {
                        //英雄选择界面
                        if (selectedState == SelectedState.HeroSelected)
                        {
                            // When the cursor lands on a hero whose Unpicked child is visible,
                            // that hero is selected immediately without a press. SwitchHeroPage
                            // then hides Unpicked, so this fires once per move.
                            if (obj.transform.Find("Unpicked") != null && obj.transform.Find("Unpicked").gameObject.activeSelf)
                            {
                                IsBtnClicked = true;
                                OnSelection(obj);
                            }
                            // South starts a run only when RockBtn is visible, which means the
                            // hero is unlocked, and no selection is pending.
                            if (Gamepad.current.buttonSouth.wasPressedThisFrame && !IsBtnClicked && RockBtn.activeSelf)
                            {
                                IsBtnClicked = true;
                                OnSelection(RockBtn);
                            }

                        }
                        //主菜单上的自定义、每日挑战
                        else if (selectedState == SelectedState.MenuSelected)
                        {
                            if (Gamepad.current.buttonSouth.wasPressedThisFrame && !IsBtnClicked)
                            {
                                IsBtnClicked = true;
                                OnSelection(obj);
                            }
                        }
                        //查看自定义、每日挑战、图鉴界面
                        else if (selectedState == SelectedState.ChallengeSelected || selectedState == SelectedState.CodexSelected)
                        {
                            // Gives the cursor entry the highlight sprite and every other entry
                            // the base sprite.
                            var spriteBase = Resources.Load<Sprite>("Sprites/Setting/设置");
                            var spriteHighlight = Resources.Load<Sprite>("Sprites/Setting/设置外发光");
                            
                            foreach (var item in secondMenu)
                            {
                                if (item == obj)
                                {
                                    item.GetComponent<SpriteRenderer>().sprite = spriteHighlight;
                                }
                                if (item != obj)
                                {
                                    item.GetComponent<SpriteRenderer>().sprite = spriteBase;
                                }
                            }
                            
                            // East in these states passes the category button to OnSelection,
                            // which toggles that manager's category menu.
                            if (Gamepad.current.buttonEast.wasPressedThisFrame)
                            {
                                IsBtnClicked = true;
                                OnSelection(selectedState switch
                                {
                                    SelectedState.ChallengeSelected => ChallengeBtn,
                                    SelectedState.CodexSelected => CodexBtn,
                                    _ => throw new InvalidOperationException()
                                });
                            }
                        }


                    }


                    // East also acts as back. It leaves the hero page for the main page, or closes
                    // settings unless a dropdown or volume control is in use, so East inside those
                    // controls leaves the page open.
                    if (Gamepad.current.buttonEast.wasPressedThisFrame)
                    {
                        if (HeroPage.activeInHierarchy)
                        {
                            HeroPage.SetActive(false);
                            MainPage.SetActive(true);
                            foreach (var bgd in MainPage.GetComponentsInChildren<Anim_FadeIn>())
                            {
                                bgd.FadeIn();
                            }
                            selectedState = SelectedState.MenuSelected;
                        }
                        else if (SettingManager.Instance.IsShowed && !SettingManager.Instance.Dropdown && !SettingManager.Instance.VolumeUsed)
                        {
                            SettingManager.Instance.Hide();
                            selectedState = SelectedState.MenuSelected;
                        }
                    }
                    
                    // Returning here skips mouse picking and Escape while the gamepad drives the
                    // menu.
                    return;
                }
            }
            if (Camera.main != null)
            {
                var ray = Camera.main.ScreenPointToRay(Input.mousePosition);
                // Physics.Raycast only hits 3D colliders, so menu buttons need those to be
                // clickable.
                bool isCollider = Physics.Raycast(ray, out RaycastHit hit);
                if (isCollider)
                {
                    var go = hit.collider.gameObject;
                    var spriteBase = Resources.Load<Sprite>("Sprites/Setting/设置");

                    // Any gamepad highlight is cleared whenever the mouse ray hits something.
                    foreach (var item in secondMenu)
                    {
                        item.GetComponent<SpriteRenderer>().sprite = spriteBase;
                    }
                    foreach (var atk in thirdMenu)
                    {
                        atk.GetComponent<SpriteRenderer>().sprite = spriteBase;
                    }
                    // Selection fires on release of the left button, only when the collider under
                    // the cursor equals GameManager.Instance.LastHit and no selection is pending.
                    if (Input.GetKeyUp(KeyCode.Mouse0))
                    {
                        if (!IsBtnClicked && (hit.collider == GameManager.Instance.LastHit))
                        {
                            IsBtnClicked = true;
                            OnSelection(go);
                        }
                    }
                }
            }

            // Escape closes the hero page, or else the settings page, and returns to MenuSelected.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (HeroPage.activeInHierarchy)
                {
                    HeroPage.SetActive(false);
                    MainPage.SetActive(true);
                    foreach (var btn in MainPage.GetComponentsInChildren<Anim_FadeIn>())
                    {
                        btn.FadeIn();
                    }
                    selectedState = SelectedState.MenuSelected;
                }
                else if (SettingManager.Instance.IsShowed)
                {
                    SettingManager.Instance.Hide();
                    selectedState = SelectedState.MenuSelected;
                }
            }
        }
        
        /// <summary>
        /// Compares the argument by reference against known buttons in order, and the first match
        /// wins. Unmatched objects do nothing. Because this is async void, callers do not wait for
        /// it; IsBtnClicked is their only guard.
        /// </summary>
        async void OnSelection(GameObject itemSelected)
        {
            if (itemSelected == NewGameBtn)
            {
                if (SaveHelper.HasRun())
                {
                    // GiveUpSelected while the dialog is open leaves the gamepad branches in
                    // Update idle.
                    ConfirmationManager.Instance.Show();
                    selectedState = SelectedState.GiveUpSelected;
                    // On confirmation, tower flags, play history and the saved run are cleared
                    // before the profile is saved, so the saved profile no longer has the run.
                    if (await ConfirmationManager.Instance.Hide())
                    {
                        GameManager.Instance.ResetCanTower();
                        GameManager.Instance.PlayHistory.OnAbandonMainMenu();
                        SaveHelper.AbandonRun();
                        SaveHelper.SaveProfile();
                    }

                    // The state returns to MenuSelected only after this short wait, whether or not
                    // the player confirmed.
                    await TaskHelper.Wait(0.01f);
                    selectedState = SelectedState.MenuSelected;
                }
                else
                {
                    // No saved run: the first hero is shown and every hero's canTower is reset
                    // from its ascension steps before the hero page opens.
                    SwitchHeroPage(HeroBtns[0]);
                    usedHeroBtn = 0;
                    for (var i = 0; i < GameManager.Instance.HeroNum;i++)
                    {
                        if (GameManager.Instance.AscensionSteps[i] >= 1)
                        {
                            GameManager.Instance.canTower[i] = 2;
                        }
                        else
                        {
                            GameManager.Instance.canTower[i] = 0;
                        }
                    }
                    HeroPage.SetActive(true);
                    foreach (var scaleBack in MainBgd.GetComponentsInChildren<Anim_ScaleBack>())
                    {
                        scaleBack.enabled = false;
                    }
                    foreach (var fadeOut in MainPage.GetComponentsInChildren<Anim_FadeOut>())
                    {
                        fadeOut.FadeOut(true);
                    }
                    selectedState = SelectedState.HeroSelected;
                }
            }
            else if (HeroBtns.Contains(itemSelected) && IsInMaskArea(itemSelected.transform.position))
            {
                // A hero button counts only when its position lies inside the mask area, so
                // buttons scrolled out of view cannot be picked.
                SwitchHeroPage(itemSelected);
                usedHeroBtn = HeroBtns.IndexOf(itemSelected);
            }
            else if (itemSelected == HeroRight)
            {
                HeroStartCnt += 1;
                // Example: the window start moves from 0 to 1 while hero 0 is shown; hero 0 is now
                // out of view, so button 1 becomes the shown hero.
                if (usedHeroBtn < HeroStartCnt)
                {
                    SwitchHeroPage(HeroBtns[HeroStartCnt]);
                    usedHeroBtn = HeroStartCnt;
                }
                // The list moves 1.35 units per step. Awaiting the tween and then 200 ms keeps
                // IsBtnClicked set for about half a second, so rapid clicks cannot overlap
                // scrolls.
                await HeroPage.transform.Find("HeroBtnList").DOMoveX(HeroPage.transform.Find("HeroBtnList").position.x-1.35f, 0.3f).AsyncWaitForCompletion();
                await Task.Delay(200);
            }
            else if (itemSelected == HeroLeft)
            {
                HeroStartCnt-=1;
                // Example: the start moves from 3 to 2, so buttons 2 to 6 are visible; a shown
                // hero at 7 is beyond 6, so button 6 is selected instead.
                if (usedHeroBtn > HeroStartCnt + 4)
                {
                    SwitchHeroPage(HeroBtns[HeroStartCnt + 4]);
                    usedHeroBtn = HeroStartCnt + 4;


                }
                await HeroPage.transform.Find("HeroBtnList").DOMoveX(HeroPage.transform.Find("HeroBtnList").position.x+1.35f, 0.3f).AsyncWaitForCompletion();
                await Task.Delay(200);
            }
            else if (itemSelected == ReturnBtn)
            {
                // Same return path as the back button and Escape in Update, but it calls
                // FadeIn(true).
                HeroPage.SetActive(false);
                MainPage.SetActive(true);
                foreach (var bgd in MainPage.GetComponentsInChildren<Anim_FadeIn>())
                {
                    bgd.FadeIn(true);
                }
                selectedState = SelectedState.MenuSelected;
            }
            else if (itemSelected == RockBtn)
            {
                // RockBtn starts a new run, while Continue resumes one with StartRun(true) only if
                // a saved run exists.
                GameManager.Instance.StartRun();
            }
            else if (itemSelected == ContinueBtn)
            {
                if (SaveHelper.HasRun())
                {
                    GameManager.Instance.StartRun(true);
                }
            }
            else if (itemSelected == ChallengeBtn)
            {
                ChallengeManager.Instance.ToggleCategorySelectMenu();
            }
            else if (itemSelected == CodexBtn)
            {
                CodexManager.Instance.ToggleCategorySelectMenu();
            }
            else if (itemSelected == btnRunStat)
            {
                HistoryPageManager.Instance.Init();
                HistoryPageManager.Instance.ShowAllMetric();
            }
            else if (itemSelected == SettingBtn)
            {
                // SettingSelected leaves the gamepad branches idle until East or Escape hides
                // settings.
                SettingManager.Instance.Show();
            
                selectedState = SelectedState.SettingSelected;

            }
            else if (itemSelected == QuitBtn)
            {
                Application.Quit();
            }
            else if (itemSelected == ClearSaveBtn)
            {
                // The profile is abandoned first and InitProfile runs afterwards to rebuild it.
                SaveHelper.AbandonProfile();
                GameManager.Instance.InitProfile();
            }
            else if (itemSelected == SettingManager.Instance.CloseBtn)
            {
                // Same result as hiding settings with East or Escape.
                SettingManager.Instance.Hide();
                selectedState = SelectedState.MenuSelected;
            }
            else if (itemSelected == QQBtn)
            {
                // QQ群
                Application.OpenURL("https://qq-group.example/join");
            }
            else if (itemSelected == DiscordBtn)
            {
                // Discord
                Application.OpenURL("https://discord-invite.example/join");
            }
            // Reached after every branch, including the awaited ones and objects that matched
            // nothing.
            IsBtnClicked = false;
        }
        /// <summary>
        /// Checks only x and y against the mask renderer's world bounds, with edges inclusive; z is
        /// ignored. Example: with bounds x from -3 to 3, a button at x 3.5 gives false. If the
        /// renderer component is absent, the method returns true.
        /// </summary>
        private bool IsInMaskArea(Vector3 worldPos)
        {
            var mask = HeroPage.transform.Find("HeroMaskArea").GetComponent<Renderer>();
            if (mask == null)
            {
                // 如果未配置蒙版区域，始终交互
                return true;
            }

            var bounds = mask.bounds;
            return worldPos.x >= bounds.min.x && worldPos.x <= bounds.max.x &&
                   worldPos.y >= bounds.min.y && worldPos.y <= bounds.max.y;
        }

        private void SwitchHeroPage(GameObject btnClicked, bool isInitial = false)
        {
            // The button name is the config id. Setting HeroId first makes the following
            // GameManager calls (HeroIdx, GetCanTower, GetLevel) refer to this hero.
            var config = DataManager.Instance.Get<Hero_>(btnClicked.name);
            GameManager.Instance.HeroId = config.id;
            // A HeroIdx of -1 is treated as a mod hero: it skips the lock checks, the RockBtn
            // sprite and the enter animation, and is passed to AscensionCtrl.Refresh.
            bool isMod = GameManager.Instance.HeroIdx() == -1;
            Debug.Log("选中了mod角色  " + isMod + "  " + GameManager.Instance.HeroIdx());
            // Heroes at index 2 or 3 stay locked while UnlockStep is 0, and index 4 stays locked
            // without the DLC. Locked heroes hide ascension and the start button and show a reason
            // text instead.
            if (!isMod && (GameManager.Instance.HeroIdx() == 2 || GameManager.Instance.HeroIdx() == 3) && GameManager.Instance.UnlockStep ==0)
            {
                AscensionCtrl.gameObject.SetActive(false);
                AscensionCtrl.Refresh();
                RockBtn.SetActive(false);
                LockedText.SetActive(true);
                LockedText.GetComponent<TextMeshPro>().text = DataManager.GetTextForCurLangById("使用任意角色通关第一章解锁");
            }
            else if (!isMod && GameManager.Instance.HeroIdx() == 4 && !SteamManager.Instance.HasDLC(SteamManager.DLC.盗墓贼沙儿))
            {
                AscensionCtrl.gameObject.SetActive(false);
                AscensionCtrl.Refresh();
                RockBtn.SetActive(false);
                LockedText.SetActive(true);
                LockedText.GetComponent<TextMeshPro>().text = DataManager.GetTextForCurLangById("领取免费DLC解锁");
            }
            else
            {
                AscensionCtrl.gameObject.SetActive(true);
                AscensionCtrl.Refresh(isMod);
                RockBtn.SetActive(true);
                if (!isMod)
                {
                    RockBtn.transform.Find("pic").GetComponent<SpriteRenderer>().sprite =
                        RockBtnSprite[GameManager.Instance.HeroIdx()];
                }

                LockedText.SetActive(false);
            }
            

            HeroLevel.GetComponent<TextMeshPro>().text = "Lv " + GameManager.Instance.GetLevel(GameManager.Instance.HeroId);
            // Shows FourthUnlocked only when the current hero's canTower value is 2.
            if (GameManager.Instance.GetCanTower() == 2)
            {
                FourthUnlocked.SetActive(true);
            }
            else
            {
                FourthUnlocked.SetActive(false);
            }
            
            // Level 8 hides the experience text. Otherwise it shows "exp/cap" with the cap from
            // ExpCaps[level - 1]; for example, level 3 uses ExpCaps[2].
            if (GameManager.Instance.GetLevel(GameManager.Instance.HeroId) == 8)
            {
                HeroExp.SetActive(false);
            }
            else
            {
                HeroExp.SetActive(true);
                HeroExp.GetComponent<TextMeshPro>().text =  GameManager.Instance.GetExp(GameManager.Instance.HeroId) +  "/" + GameManager.Instance.ExpCaps[GameManager.Instance.GetLevel(GameManager.Instance.HeroId)-1];

            }

            var heroDescription = HeroDescription.GetComponent<TextMeshPro>();

            // ForceMeshUpdate makes textBounds reflect the new text within this same call, which
            // the padding depends on.
            heroDescription.text = config.Description;
            // 强制刷新文本以获取最新的边界信息
            heroDescription.ForceMeshUpdate();

            // 如果文本边界超过默认值，则计算额外高度
            Debug.Log($"heroDescription textBoundSize: {heroDescription.textBounds.size}");
            // Example: a text height of 2.0 gives _padding0 = 0.6; a height of 1.1 gives -0.3,
            // which is clamped to 0.
            _padding0 = heroDescription.textBounds.size.y - DefaultBoundHeightHeroDescription;
            if (_padding0 < 0)
            {
                _padding0 = 0;
            }
            
            HeroHp.text = config.Hp.ToString();


            if (config.Item != null)
            {
                DefaultTalent1.SetActive(true);

                // The first talent moves down by the description's overflow, so the two blocks do
                // not overlap.
                DefaultTalent1.transform.position = _txtPosTalent1 + new Vector3(0, -_padding0, 0);
                
                var talent = DataManager.Instance.Get<Talent_>(config.Item[0]);
                DefaultTalent1.transform.Find("DefaultTalentIcon").GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite("TalentIcons/" + talent.Pic);
                DefaultTalent1.transform.Find("DefaultTalentName").GetComponent<TextMeshPro>().text = talent.Name;
                
                // 设置描述文本
                var defaultTalentDescription = DefaultTalent1.transform.Find("DefaultTalentDescription").GetComponent<TextMeshPro>();
                defaultTalentDescription.text = talent.Description;
                defaultTalentDescription.ForceMeshUpdate();
                Debug.Log($"talent1 textBoundSize: {defaultTalentDescription.textBounds.size}");
                // Recomputed whenever the first talent is shown. The second talent is shown only
                // in that case, so it never uses a value from an earlier hero.
                _padding1 = defaultTalentDescription.textBounds.size.y - DefaultBoundHeightTalent1;
                if (_padding1 < 0)
                {
                    _padding1 = 0;
                }
            }
            else
            {
                DefaultTalent1.SetActive(false);
            }

            if (config.Item != null && config.Item.Length > 1)
            {
                DefaultTalent2.SetActive(true);
                
                // Moved down by both overflows. Example: 0.6 + 0.3 places it 0.9 below its anchor.
                DefaultTalent2.transform.position = _txtPosTalent2 + new Vector3(0, -_padding0 - _padding1, 0);
                
                var talent = DataManager.Instance.Get<Talent_>(config.Item[1]);
                DefaultTalent2.transform.Find("DefaultTalentIcon").GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite("Skills/" + talent.Pic);
                DefaultTalent2.transform.Find("DefaultTalentName").GetComponent<TextMeshPro>().text = talent.Name;
                DefaultTalent2.transform.Find("DefaultTalentDescription").GetComponent<TextMeshPro>().text = talent.Description;
            }
            else
            {
                DefaultTalent2.SetActive(false);
            }
            
            
            
            // Only the chosen button shows Picked. Update's gamepad branch uses the visible
            // Unpicked child to decide when to auto-select.
            foreach (var heroBtn in HeroBtns)
            {
                if (btnClicked == heroBtn)
                {
                    heroBtn.transform.Find("Picked").gameObject.SetActive(true);
                    heroBtn.transform.Find("Unpicked").gameObject.SetActive(false);
                }
                else
                {
                    heroBtn.transform.Find("Picked").gameObject.SetActive(false);
                    heroBtn.transform.Find("Unpicked").gameObject.SetActive(true);
                }
            }
            // All art children are hidden first, then the one named after the config id is shown.
            for (int i = 0; i < HeroArt.transform.childCount; i++)
            {
                HeroArt.transform.GetChild(i).gameObject.SetActive(false);
            }
            HeroArt.transform.Find(btnClicked.name).gameObject.SetActive(true);

            if (!isMod)
            {
                // The animation key is built from the config id and played at z -50.
                GameManager.Instance.AnimOnPoint("选人界面切" + config.id, new Vector3(0, 0, -50));
            }
            


            // The name child is swapped the same way, then the language filter runs again over its
            // children, including inactive ones.
            for (int i = 0; i < HeroName.transform.childCount; i++)
            {
                HeroName.transform.GetChild(i).gameObject.SetActive(false);
            }
            HeroName.transform.Find(btnClicked.name).gameObject.SetActive(true);
            foreach (var languageActiveController in HeroName.GetComponentsInChildren<LanguageActiveController>(true))
            {
                languageActiveController.gameObject.SetActive(languageActiveController.LanguageWhenActive.Contains(GameManager.Instance.CurLanguage));
            }
        }
        
        /// <summary>
        /// When isToAlpha is true, it fades children in and slides trans into its current place
        /// from Distance behind. When false, it fades them out while sliding Distance along
        /// direction, then deactivates trans unless notSetActive, and moves it back. Example:
        /// direction UP, Distance 2, y 5. Fading in, y is set to 3 and the coroutine moves it to 5.
        /// Fading out, it moves from 5 to 7 and is then reset to 5.
        /// </summary>
        public async Task FadeOutAndMove(Transform trans, string direction, bool isToAlpha, float Duration, float Distance, bool notSetActive = false)
        {
            // A repeated call for the animating transform returns at once; a call for another
            // transform waits for lastTask's task before starting.
            if (isAnimating)
            {
                if (trans != lastTask.Item1)
                {
                    await lastTask.Item2;
                }
                else
                {
                    return;
                }
            }
            isAnimating = true;
            // Sets the starting alpha, which is 0 when fading in and 1 when fading out.
            float toAlpha = isToAlpha ? 0 : 1;


            // Only direct children are changed; trans itself and deeper descendants keep their
            // alpha.
            for (int i=0; i < trans.childCount; i++)
            {
                Transform itemTransform = trans.GetChild(i);

                if (itemTransform.GetComponent<SpriteRenderer>() != null)
                {
                    Color itemColor = itemTransform.GetComponent<SpriteRenderer>().color;
                    itemColor.a = toAlpha;
                    itemTransform.GetComponent<SpriteRenderer>().color = itemColor;

                }

                if (itemTransform.GetComponent<TextMeshPro>() != null)
                {

                    Color itemColor = itemTransform.GetComponent<TextMeshPro>().color;
                    itemColor.a = toAlpha;
                    itemTransform.GetComponent<TextMeshPro>().color = itemColor;

                }
            }

            // The shift against direction means the coroutine's slide ends back at the original
            // position.
            if (isToAlpha)
            {
                switch (direction.ToUpper())
                {
                    case "UP":
                        var positionUP = trans.position;
                        positionUP.y -= Distance;
                        trans.position = positionUP;
                        break;
                    case "DOWN":
                        var positionDown = trans.position;
                        positionDown.y += Distance;
                        trans.position = positionDown;
                        break;
                    case "LEFT":
                        var positionLeft = trans.position;
                        positionLeft.x += Distance;
                        trans.position = positionLeft;
                        break;
                    case "RIGHT":
                        var positionRight = trans.position;
                        positionRight.x -= Distance;
                        trans.position = positionRight;
                        break;

                }  
            }

            // Activated before the coroutine starts so the fade-in is visible from its first
            // frame.
            if (isToAlpha && !notSetActive)
            {
                trans.gameObject.SetActive(true);
            }
            
            // The coroutine runs on this component, not on trans, so deactivating trans does not
            // stop it.
            StartCoroutine(FadeOutAndMoveAsync(trans, direction, isToAlpha, Duration, Distance));

            // Waits for Duration through TaskHelper instead of waiting for the coroutine itself.
            await TaskHelper.Wait(Duration);

            isAnimating = false;

            // The shift back against direction undoes the coroutine's slide, so the next fade-in
            // starts from the original place.
            if (!isToAlpha)
            {
                if (!notSetActive)
                {
                    trans.gameObject.SetActive(false);
                }

                switch (direction.ToUpper())
                {
                    case "UP":
                        var positionUP = trans.position;
                        positionUP.y -= Distance;
                        trans.position = positionUP;
                        break;
                    case "DOWN":
                        var positionDown = trans.position;
                        positionDown.y += Distance;
                        trans.position = positionDown;
                        break;
                    case "LEFT":
                        var positionLeft = trans.position;
                        positionLeft.x += Distance;
                        trans.position = positionLeft;
                        break;
                    case "RIGHT":
                        var positionRight = trans.position;
                        positionRight.x -= Distance;
                        trans.position = positionRight;
                        break;

                }
            }
        }
        
        /// <summary>
        /// Each frame, it raises both timers by deltaTime and moves alpha and position together
        /// until both durations are reached.
        /// </summary>
        private IEnumerator FadeOutAndMoveAsync(Transform trans, string direction, bool isToAlpha, float Duration, float Distance)
        {
            float fadeTimer = 0f;     // 淡入淡出计时器
            float moveTimer = 0f;     // 移动计时器
            float fadeDuration = Duration; // 淡入淡出总时长
            float moveDuration = Duration; // 移动总时长，相同
            float moveDistance = Distance; // 移动距离

            Vector3 startPosition = trans.position; // 当前位置
            // Any direction string other than UP, DOWN, LEFT or RIGHT, in any letter case, throws
            // InvalidOperationException.
            Vector3 directionNormalized = direction.ToUpper() switch
            {
                "UP" => Vector3.up,
                "DOWN" => Vector3.down,
                "LEFT" => Vector3.left,
                "RIGHT" => Vector3.right,
                _ => throw new InvalidOperationException()
            };

            // A sign of 1 fades alpha from 0 to 1, and -1 fades it from 1 to 0.
            int toAlpha = isToAlpha ? 1 : -1; // 透明度转换方向

            Vector3 targetPosition = startPosition + directionNormalized * moveDistance;

            // 合并逻辑
            while (fadeTimer < fadeDuration || moveTimer < moveDuration)
            {
                // 阶段 1：淡入淡出
                if (fadeTimer < fadeDuration)
                {
                    fadeTimer += Time.deltaTime;

                    // Mathf.Lerp clamps t, so the final frame's overshoot still ends at exactly 0
                    // or 1. Example: a fade-in halfway through gives alpha 0.5.
                    float currentAlpha = Mathf.Lerp(-0.5f * toAlpha + 0.5f, 0.5f * toAlpha + 0.5f, fadeTimer / fadeDuration);

                    for (int i = 0; i < trans.childCount; i++)
                    {
                        ChangeFade(trans.GetChild(i), currentAlpha);
                    }
                }

                // 阶段 2：移动
                if (moveTimer < moveDuration)
                {
                    moveTimer += Time.deltaTime;

                    float t = moveTimer / moveDuration;
                    // Vector3.Lerp also clamps, so the last frame lands exactly on targetPosition.
                    trans.position = Vector3.Lerp(startPosition, targetPosition, t);
                }

                // Yielding null resumes the loop on the next frame.
                yield return null;
            }
        }
        
        /// <summary>
        /// If both components exist, only the SpriteRenderer's alpha changes; a TextMeshPro's alpha
        /// is changed only when it is the sole component.
        /// </summary>
        private void ChangeFade(Transform trans, float alpha)
        {
            // 获取 SpriteRenderer 和 TextMeshPro 组件
            var spriteRenderer = trans.GetComponent<SpriteRenderer>();
            var textMeshPro = trans.GetComponent<TextMeshPro>();

            // 如果两个组件都为空，直接退出
            if (spriteRenderer == null && textMeshPro == null)
            {
                return;
            }

            // 获取当前颜色
            var color = spriteRenderer != null ? spriteRenderer.color : textMeshPro.color;

            // 修改透明度
            color.a = alpha;

            // 应用颜色到相应组件
            if (spriteRenderer != null)
            {
                spriteRenderer.color = color;
            }
            else
            {
                textMeshPro.color = color;
            }
        }
    }
}
