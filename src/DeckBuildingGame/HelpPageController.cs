/*
 * Runs a paged help overlay. The player advances with the gamepad South button or a click on
 * ContBtn, and skips with East or a click on SkipBtn. Show activates "Root", writes the "n /
 * total" counter into "标题" and puts GameManager into trainState. NextPage either moves one page
 * on, or from the last page fades out, schedules destruction and returns control to the battle in
 * cardState.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace DeckBuildingGame
{
    public class HelpPageController : MonoBehaviour
    {
        public GameObject ContBtn;
        public GameObject SkipBtn;
        public GameObject[] Page;
        public int PageIdx;

        private void Awake()
        {
            PageIdx = 0;
            // 设置初始文本
            var textMeshPros = GetComponentsInChildren<TextMeshPro>(true);
            foreach (TextMeshPro textMeshPro in textMeshPros)
            {
                // Each current text, including those on inactive pages, is used as an id and
                // replaced by DataManager's text for the current language.
                Managers.LanguageUtils.TextMeshChange(textMeshPro, DataManager.GetTextForCurLangById(textMeshPro.text), "");
            }
        }

        private void Update()
        {
            // Gamepad input is read only in trainState, which Show sets; otherwise the mouse path
            // runs even in controller mode.
            if (GameManager.Instance.ControllerInputMode && GameManager.Instance.controllerState == GameManager.ControllerState.trainState)
            {
                if (Gamepad.current.buttonSouth.wasPressedThisFrame)
                {
                    NextPage();
                    return;
                }
                else if (Gamepad.current.buttonEast.wasPressedThisFrame)
                {
                    // Skipping jumps to the last index so the following NextPage takes its closing
                    // branch.
                    PageIdx = Page.Length - 1;
                    NextPage();
                    return;
                }

            }
            else
            {
                if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out var hit))
                {
                    if (hit.collider.gameObject == ContBtn) // 点击 继续 按钮
                    {
                        if (Input.GetKeyDown(KeyCode.Mouse0))
                        {
                            NextPage();
                        }
                    }
                    else if (hit.collider.gameObject == SkipBtn) // 点击 直接开始游戏 按钮
                    {
                        if (Input.GetKeyDown(KeyCode.Mouse0))
                        {
                            PageIdx = Page.Length - 1;
                            NextPage();
                        }
                    }
                }
            }
        }

        public void Show()
        {
            transform.Find("Root").gameObject.SetActive(true);
            transform.Find("Root").Find("标题").GetComponent<TextMeshPro>().text = (PageIdx + 1)
                + " / " + Page.Length;
            GameManager.Instance.controllerState = GameManager.ControllerState.trainState;
            GameManager.Instance.training = true;
        }

        public void NextPage() // 下一页
        {
            // Only the page at PageIdx is active, and advancing hides it before showing the next;
            // with 3 pages, a call from index 1 sets the title to "3 / 3", and the call after that
            // closes.
            if (PageIdx == Page.Length - 1)
            {
                transform.Find("Root").GetComponent<Anim_FadeOut>().FadeOut(true);
                // The object is destroyed 3 seconds after the fade starts.
                Destroy(gameObject, 3f);
                // Undoes the states Show set, handing input back to the battle.
                Battle.Instance.PlayerState = BattleState.Normal;
                GameManager.Instance.controllerState = GameManager.ControllerState.cardState;
                GameManager.Instance.training = false;
            }
            else
            {
                Page[PageIdx].SetActive(false);
                PageIdx += 1;
                Page[PageIdx].SetActive(true);
                transform.Find("Root").Find("标题").GetComponent<TextMeshPro>().text = (PageIdx + 1)
                + " / " + Page.Length;
            }
        }
    }
}
