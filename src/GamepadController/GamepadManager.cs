/*
 * Keeps one scene-persistent manager that, every frame, shows or hides the gamepad button prompts
 * listed in gamepadRefs, depending on whether controller input is on and which state the game or
 * the custom-mode screen is in. When a copy wakes in a newly loaded scene, it hands its own list
 * to the surviving instance and destroys itself, so the survivor drives the new scene's prompts.
 * Separately, it rumbles the current gamepad for a set time through a coroutine.
 */
using DeckBuildingGame;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DeckBuildingGame
{
    public class GamepadManager : MonoBehaviour
    {
        /// <summary>
        /// Each entry is matched in Update by WhereUse and ButtonName; the whole list is replaced
        /// by ReceiveGamepadIndices.
        /// </summary>
        public List<GamepadRef> gamepadRefs = new List<GamepadRef>(); // 新增用来引接的列表，如果还有别的界面要设置按键按这个格式添加进来就行
        public static GamepadManager Instance { get; private set; }

        private void Awake()
        {
            // A scene's own copy runs Awake while Instance still holds the older persistent one,
            // so the new copy's list is passed on before it is destroyed; otherwise the survivor
            // would keep driving the previous scene's buttons.
            if (Instance != null && Instance != this)
            {
                var gamepadManager = Instance;  // 当跳转场景时由于Awake先执行了导致新生成的指针会指向新的gamepad，所以新增了存储和转移之前gamepadstate的地方
                if(gamepadManager != null)
                {
                    gamepadManager.ReceiveGamepadIndices(gamepadRefs);
                }
                // The return skips setting Instance and DontDestroyOnLoad, so the older instance
                // stays the singleton.
                Destroy(gameObject);
                return;
            }
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        public void ReceiveGamepadIndices(List<GamepadRef> newGamepadRefs)
        {
            // Takes the caller's list object itself, dropping the old list and its references.
            gamepadRefs = newGamepadRefs;
        }

        //各个UI按键的开关
        private void Update()
        {
            // Entries with a null Button are skipped. For each entry only the first matching
            // branch runs, and any WhereUse not named below falls through to the final else.
            foreach(var gamepadRef in gamepadRefs)
            {
                if(gamepadRef.Button != null)
                {
                    if (gamepadRef.ButtonName == "X" && gamepadRef.WhereUse == "PotionList")
                    {
                        bool controllerMode = GameManager.Instance.ControllerInputMode;
                        bool inSkillState = GameManager.Instance.controllerState == GameManager.ControllerState.skillState;
                        bool inEndState = GameManager.Instance.controllerState == GameManager.ControllerState.endState;
                        bool campOpen = CampManager.Instance.transform.Find("Root").gameObject.activeSelf;
                        // The null check keeps Transform.Find from being reached when no Event
                        // object exists; the lookup is made twice.
                        bool eventOpen = FindObjectOfType<Event>() != null && FindObjectOfType<Event>().transform.Find("Title").gameObject.activeSelf;
                        bool bonfireOpen = BonfireManager.Instance.transform.Find("Root").gameObject.activeSelf;
                        // && binds tighter than ||, so this is skillState, or endState with at
                        // least one panel open. For example, with controller mode on, endState,
                        // and only the bonfire root active, the result is true.
                        bool spClickFit = controllerMode && (inSkillState || inEndState && (campOpen | eventOpen | bonfireOpen));

                        gamepadRef.Button.gameObject.SetActive(spClickFit);
                    }
                    else if (gamepadRef.ButtonName == "X" && gamepadRef.WhereUse == "SkillBtn") 
                    {
                        // The prompt shows only in these four controller states.
                        bool isClickFit = GameManager.Instance.ControllerInputMode == true && (GameManager.Instance.controllerState == GameManager.ControllerState.cardState 
                                          || GameManager.Instance.controllerState == GameManager.ControllerState.characterState
                                          || GameManager.Instance.controllerState == GameManager.ControllerState.itemState 
                                          || GameManager.Instance.controllerState == GameManager.ControllerState.talentState);

                        gamepadRef.Button.gameObject.SetActive(isClickFit);
                    }

                    else if (gamepadRef.WhereUse == "角色") 
                    {
                        // These custom-mode branches each read the state from the
                        // CustomModeController2 on MainMenuManager's 自定义模式界面.
                        bool isClickFit = GameManager.Instance.ControllerInputMode == true && (MainMenuManager.Instance.自定义模式界面.GetComponent<CustomModeController2>().customModeState == CustomModeController2.CustomModeState.MutationState);

                        gamepadRef.Button.gameObject.SetActive(isClickFit);
                    }
                    else if (gamepadRef.WhereUse == "选择项") 
                    {
                        bool isClickFit = GameManager.Instance.ControllerInputMode == true && (MainMenuManager.Instance.自定义模式界面.GetComponent<CustomModeController2>().customModeState == CustomModeController2.CustomModeState.SeedState);

                        gamepadRef.Button.gameObject.SetActive(isClickFit);
                    }
                    else if (gamepadRef.WhereUse == "妖气") 
                    {
                        // Under 妖气, the X prompt follows CharacterState and any other button
                        // follows DifficultState.
                        if(gamepadRef.ButtonName == "X")
                        {
                            bool isClickFit = GameManager.Instance.ControllerInputMode == true && MainMenuManager.Instance.自定义模式界面.GetComponent<CustomModeController2>().customModeState == CustomModeController2.CustomModeState.CharacterState;

                            gamepadRef.Button.gameObject.SetActive(isClickFit);
                        }
                        else
                        {
                            bool isClickFit = GameManager.Instance.ControllerInputMode == true && MainMenuManager.Instance.自定义模式界面.GetComponent<CustomModeController2>().customModeState == CustomModeController2.CustomModeState.DifficultState;

                            gamepadRef.Button.gameObject.SetActive(isClickFit);
                        }
                    }
                    else if (gamepadRef.WhereUse == "种子") 
                    {
                        // Shares DifficultState with the non-X 妖气 prompt, so both show together.
                        bool isClickFit = GameManager.Instance.ControllerInputMode == true && MainMenuManager.Instance.自定义模式界面.GetComponent<CustomModeController2>().customModeState == CustomModeController2.CustomModeState.DifficultState;

                        gamepadRef.Button.gameObject.SetActive(isClickFit);
                    }
                    else
                    {
                        // Default: the prompt is visible whenever controller input mode is on.
                        bool isClickFit = GameManager.Instance.ControllerInputMode == true;

                        gamepadRef.Button.gameObject.SetActive(isClickFit);
                    }
                }
            }
        }

        /// <summary>
        /// Each call starts an independent coroutine. While a later one is still looping, it
        /// resumes haptics every frame, so an earlier one's pause is undone on the next frame.
        /// </summary>
        public void GamepadVibrate(float low, float high, float time)
        {
            StartCoroutine(IEGamepadVibrate(low, high, time));
        }

        public IEnumerator IEGamepadVibrate(float low, float high, float time)
        {
            if (UnityEngine.InputSystem.Gamepad.current == null)
                yield break;
            UnityEngine.InputSystem.Gamepad.current.SetMotorSpeeds(low, high);
            UnityEngine.InputSystem.Gamepad.current.ResumeHaptics();
            // This is scaled game time. For example, time 0.5 started at Time.time 10 ends on the
            // first frame at or past 10.5.
            float endTime = Time.time + time;
            while (Time.time < endTime)
            {
                // The null-conditional lets the loop keep running if the gamepad disconnects
                // mid-rumble.
                UnityEngine.InputSystem.Gamepad.current?.ResumeHaptics();
                yield return null;
            }
            if (UnityEngine.InputSystem.Gamepad.current == null)
                yield break;
            // Pauses rather than zeroing the motor speeds, so the last speeds stay set on the
            // device.
            UnityEngine.InputSystem.Gamepad.current.PauseHaptics();
        }
    }
}
