/*
 * Confirmation box for abandoning the current run. Show activates the child named Root, and Update
 * then reads input only while Root is active, starting on the next frame. A gamepad south press,
 * or a left click whose ray hits ConfirmBtn, hides the box and calls SettingManager.AbandonGame.
 * An east press, or a click anywhere else, only hides it.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace DeckBuildingGame
{
    /// <summary>
    /// 设置界面中"放弃本局"的确认框（子物体Root）：确认则放弃本局，点别处或取消则关闭
    /// </summary>
    public class BackConfirm : MonoBehaviour
    {
        public static BackConfirm Instance { get; private set; }
        public GameObject ConfirmBtn;
        public GameObject CancelBtn;
        private int shownFrame;

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            if (!transform.Find("Root").gameObject.activeSelf || Time.frameCount == shownFrame) return;
            if (GameManager.Instance.ControllerInputMode)
            {
                if (Gamepad.current.buttonSouth.wasPressedThisFrame)
                    Confirm();
                else if (Gamepad.current.buttonEast.wasPressedThisFrame)
                    Hide();
            }
            else if (Input.GetKeyDown(KeyCode.Mouse0))
            {
                if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out RaycastHit hit) && hit.collider.gameObject == ConfirmBtn)
                    Confirm();
                else
                    Hide();
            }
        }

        public void Show()
        {
            transform.Find("Root").gameObject.SetActive(true);
            // Update skips the frame in which Show ran, so the press that opened the box is not
            // also read as a confirm or a dismiss.
            shownFrame = Time.frameCount;
        }

        public void Hide()
        {
            transform.Find("Root").gameObject.SetActive(false);
        }

        private void Confirm()
        {
            Hide();
            SettingManager.Instance.AbandonGame();
        }
    }
}
