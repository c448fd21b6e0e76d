/*
 * Runs a yes/no confirmation dialog that stays alive across scene loads and delivers its answer
 * through a TaskCompletionSource. A caller first calls Show, which activates Root, resets Result
 * to false and creates a fresh IsCompleted. It then awaits Hide, which waits for that task,
 * deactivates Root and returns Result. Between the two, Update polls input every frame: in
 * controller mode, only while the main menu's selectedState is GiveUpSelected, it flips or accepts
 * Result; in mouse mode it raycasts from the cursor against ConfirmBtn and CancelBtn. The task's
 * bool is always true, and the answer itself travels in Result.
 */
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DeckBuildingGame
{
    /// <summary>
    /// 确认“是/否”对话框的管理器：
    /// - 支持鼠标与手柄输入
    /// - 用于收集玩家确认结果并以 Task 形式返回
    /// </summary>
    public class ConfirmationManager : MonoBehaviour
    {
        /// <summary>
        /// 对话框是否已显示
        /// </summary>
        public bool IsShowed;
        /// <summary>
        /// 玩家当前选择（true 是 / false 否）
        /// </summary>
        public bool Result;
        /// <summary>
        /// 异步任务完成源：在用户完成选择或撤销时设置结果
        /// </summary>
        public TaskCompletionSource<bool> IsCompleted;
        /// <summary>
        /// 确认按钮对象（用于鼠标/触屏场景）
        /// </summary>
        public GameObject ConfirmBtn;
        /// <summary>
        /// 取消按钮对象（用于鼠标/触屏场景）
        /// </summary>
        public GameObject CancelBtn;
        /// <summary>
        /// 限制左右移动输入频率的冷却时间戳
        /// </summary>
        private float coolDown;
        
        /// <summary>
        /// 实例访问器
        /// </summary>
        public static ConfirmationManager Instance { get; private set; }
        
        /// <summary>
        /// 初始化单例并保持跨场景
        /// </summary>
        void Awake()
        {
            // A second copy destroys its whole GameObject and returns before touching Instance, so
            // the first copy stays the one reached through Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(this.gameObject);
                return;
            }
            
            Instance = this;
            DontDestroyOnLoad(this.gameObject);
            IsShowed = false;
        }
        
        /// <summary>
        /// 每帧处理输入逻辑：
        /// - 手柄：方向键/摇杆切换选项，A 确认，B 取消
        /// - 鼠标：点击确认/取消按钮，或点击空白处取消
        /// </summary>
        void Update()
        {
            if (GameManager.Instance.ControllerInputMode)//手柄输入
            {
                //传参
                if (MainMenuManager.Instance.selectedState==MainMenuManager.SelectedState.GiveUpSelected)
                {
                    //切换左右选项
                    if (Gamepad.current.dpad.left.wasPressedThisFrame || Gamepad.current.dpad.right.wasPressedThisFrame)
                    {
                        // With only two options, either d-pad direction simply flips Result, once
                        // per press.
                        Result=(!Result);
                        RefreshBottom();
                    }
                    // The stick repeats while held past 0.3 on x, at most once per 0.3 s: coolDown
                    // holds the next allowed time, so a stick held from t=1.0 flips at 1.0, 1.3,
                    // 1.6 and so on.
                    if(Mathf.Abs(Gamepad.current.leftStick.ReadValue().x) > 0.3f && coolDown <= Time.time)
                    {
                        Result=(!Result);
                        RefreshBottom();
                        coolDown=Time.time + 0.3f;
                    }
                    
                    //确认结果
                    if (Gamepad.current.buttonSouth.wasPressedThisFrame)
                    {
                        // The south button accepts whatever Result holds now; TrySetResult does
                        // nothing once the task is completed, so repeated presses don't throw.
                        IsCompleted.TrySetResult(true);
                    }
                    if (Gamepad.current.buttonEast.wasPressedThisFrame)
                    {
                        Result = false;
                        IsCompleted.TrySetResult(true);
                    }
                }
                
            }
            else//鼠标输入
            {
                // ControllerInputMode is false here, so this hides both highlight strips every
                // frame.
                RefreshBottom();
                // 创建射线
                if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out RaycastHit hit))
                {
                    if(hit.collider.gameObject == ConfirmBtn)
                    {
                        // Confirm fires on button release and only if GameManager.Instance.LastHit
                        // is this same collider, while cancel below fires on press.
                        if (Input.GetKeyUp(KeyCode.Mouse0)&&GameManager.Instance.LastHit==hit.collider)
                        {
                            Result=true;
                            IsCompleted.TrySetResult(true);
                        }
                    }
                    else if (hit.collider.gameObject == CancelBtn)
                    {
                        if (Input.GetKeyDown(KeyCode.Mouse0))
                        {
                            Result=false;
                            IsCompleted.TrySetResult(true);
                        }
                    }
                }
                else if(Input.GetKeyDown(KeyCode.Mouse0) && IsShowed)
                {
                    // A click whose ray hits no collider counts as cancel while the dialog is
                    // shown; clicks on other colliders are ignored.
                    Result=false;
                    IsCompleted.TrySetResult(true);
                }
            }
        }

        /// <summary>
        /// 根据当前输入模式刷新底部指示UI（手柄场景下显示“底”光带）
        /// </summary>
        void RefreshBottom()
        {
            transform.Find("Root/是/底").gameObject.SetActive(Result && GameManager.Instance.ControllerInputMode);
            transform.Find("Root/否/底").gameObject.SetActive(!Result&& GameManager.Instance.ControllerInputMode);
        }

        /// <summary>
        /// 显示对话框并复位状态
        /// </summary>
        public void Show()
        {
            IsShowed=true;
            transform.Find("Root").gameObject.SetActive(true);
            Result=false;
            if(GameManager.Instance.ControllerInputMode)
                RefreshBottom();
            // A new source per showing is needed because awaiting an already completed task would
            // make Hide return at once.
            IsCompleted = new TaskCompletionSource<bool>();
        }

        /// <summary>
        /// 等待用户选择完成后隐藏对话框，并返回结果
        /// </summary>
        /// <returns>true 表示确认（是），false 表示取消（否）</returns>
        public async Task<bool> Hide()
        {
            await IsCompleted.Task;
            IsShowed=false;
            transform.Find("Root").gameObject.SetActive(false);
            return Result;
        }
        
    }
}
