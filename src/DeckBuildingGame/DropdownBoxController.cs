/*
 * Drives a settings dropdown that works either by gamepad or by mouse raycast, chosen each frame
 * by GameManager.Instance.ControllerInputMode and whether this box is SettingManager's focused
 * option. Awake fills each option's DropdownText from OptionTexts, using the texts as given for
 * the "Language" item and looking them up through DataManager otherwise. Update opens the list
 * with Show and moves a highlight, either a cursor index or a hover glow. On confirmation it
 * copies the chosen option's text and font into BoxText, reports the index through
 * SettingManager.Instance.GetDropBoxValue and closes with Hide. Show and Hide are meant to
 * alternate, since each shifts the box 2 units along local z and sets
 * SettingManager.Instance.Dropdown.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using static DeckBuildingGame.GameManager;

namespace DeckBuildingGame
{
    public class DropdownBoxController : MonoBehaviour
    {
        /// <summary>
        /// Passed with each selection to SettingManager.GetDropBoxValue and to LanguageUtils; the
        /// value "Language" also makes Awake show OptionTexts without translation.
        /// </summary>
        public string ItemName = "";

        /// <summary>
        /// Option objects in display order, and the array index is the value reported on selection;
        /// each needs "DropdownText" and "Glow" children, and there must be at least OptionCnt
        /// entries.
        /// </summary>
        public GameObject[] DropdownItems;
        /// <summary>
        /// Gamepad cursor, kept within 0..OptionCnt-1 by UpPressed and DownPressed and reset to 0
        /// each time the gamepad opens the list.
        /// </summary>
        public int itemIndex = 0;

        /// <summary>
        /// Literal labels for the "Language" item, otherwise ids passed to
        /// DataManager.GetTextForCurLangById.
        /// </summary>
        public string[] OptionTexts;
        /// <summary>
        /// Overwritten in Awake with OptionTexts.Length, so the inspector value has no effect.
        /// </summary>
        public int OptionCnt = 0;        

        /// <summary>
        /// True between Show and Hide; OnDisable reads it to undo Show's z offset.
        /// </summary>
        public bool IsShowed = false;

        public TextMeshPro BoxText;
        public SpriteRenderer DownArrow;

        private void Awake()
        {
            OptionCnt = OptionTexts.Length;

            for (var a = 0; a < OptionCnt; a++)
            {
                Managers.LanguageUtils.TextMeshChange(DropdownItems[a].transform.Find("DropdownText").GetComponent<TextMeshPro>(),
                                             ItemName == "Language" ? OptionTexts[a] : DataManager.GetTextForCurLangById(OptionTexts[a]), 
                                             ItemName);
            }
        }

        private void OnEnable()
        {
        }
        /// <summary>
        /// Clamps at the top: 0 stays 0, 3 becomes 2.
        /// </summary>
        private int UpPressed(int input)
        {
            return input == 0 ? 0 : input - 1;
        }
        /// <summary>
        /// Clamps at the bottom: with OptionCnt 4, index 3 stays 3 and 1 becomes 2.
        /// </summary>
        private int DownPressed(int input)
        {
            return input == OptionCnt - 1 ? input : input + 1;
        }
        /// <summary>
        /// Time.time before which the left stick may not move the cursor again.
        /// </summary>
        private float coolDown = 0f;
        /// <summary>
        /// Each d-pad press moves one step. The stick moves when its vertical deflection exceeds
        /// 0.3 and repeats at most every 0.3 s while held, with positive y moving toward index 0.
        /// </summary>
        private void ControllerUpOrDownPressed()
        {
            if(Gamepad.current.dpad.up.wasPressedThisFrame) 
            {
                itemIndex = UpPressed(itemIndex);
            } 
            else if (Gamepad.current.dpad.down.wasPressedThisFrame) 
            {
                itemIndex = DownPressed(itemIndex);
            }
            if (Mathf.Abs(Gamepad.current.leftStick.ReadValue().y) > 0.3f && coolDown <= Time.time){
                itemIndex = Gamepad.current.leftStick.ReadValue().y> 0f ? UpPressed(itemIndex) : DownPressed(itemIndex);
                coolDown = Time.time + 0.3f;
            }
        }
        private void Update()
        {
            // The "light" child under "Frame" shows whether this box is the option SettingManager
            // currently has focused, in either input mode.
            transform.Find("Frame").Find("light").gameObject.SetActive(SettingManager.Instance.option == gameObject);

            // flag marks the frame the list opened, so the same press is not also read as a
            // selection or a close; mouseStay marks that focus or the pointer is on this control,
            // which stops the outside-click close below.
            bool flag = false; // 刚刚展开
            bool mouseStay = false;

            // The mouse path in the else branch also runs in controller mode whenever another
            // option has focus.
            if (GameManager.Instance.ControllerInputMode
                && SettingManager.Instance.option == gameObject)
            {
                mouseStay = true;
                // South opens a closed list with the cursor at 0, or on a later press confirms the
                // highlighted option.
                if(Gamepad.current.buttonSouth.wasPressedThisFrame) 
                {
                    if (!IsShowed)
                    {
                        flag = true;
                        itemIndex = 0;
                        Show();
                    }
                

                    // Without the flag check, the press that just opened the list would at once
                    // select option 0 and close it.
                    if (IsShowed && !flag)
                    {
                        BoxText.text = DropdownItems[itemIndex].transform.Find("DropdownText").GetComponent<TextMeshPro>().text;
                        BoxText.font = DropdownItems[itemIndex].transform.Find("DropdownText").GetComponent<TextMeshPro>().font;
                        SettingManager.Instance.GetDropBoxValue(ItemName, itemIndex);
                        Hide();
                    }                  
                }

                if (IsShowed)
                {
                    ControllerUpOrDownPressed();
                }

                if (IsShowed)
                {
                    // Only the option at itemIndex glows; every other glow is switched off each
                    // frame.
                    var hit = DropdownItems[itemIndex];
                    foreach (GameObject g in DropdownItems)
                    {
                        g.transform.Find("Glow").gameObject.SetActive(g == hit);
                    }
                }

                //关闭下拉框
                if(Gamepad.current.buttonEast.wasPressedThisFrame)
                {
                    // East closes without reporting a value, so BoxText keeps its previous choice.
                    if (IsShowed && !flag)
                    {
                        Hide();
                    }
                }
            }
            else
            {
                // Glows are cleared before the raycast so that only the option under the pointer
                // this frame is lit.
                if (IsShowed)
                {
                    foreach (GameObject g in DropdownItems)
                    {
                        g.transform.Find("Glow").gameObject.SetActive(false);
                    }
                }

                if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out var hit))
                {
                    // A click on the box itself opens the list, or closes it if it is already
                    // open.
                    if (hit.collider.gameObject == gameObject)
                    {
                        mouseStay = true;
                        //下拉框的框被点击
                        if (!IsShowed && Input.GetKeyDown(KeyCode.Mouse0))
                        {
                            flag = true;
                            Show();
                        }
                        else if (IsShowed && !flag && Input.GetKeyDown(KeyCode.Mouse0)) //下拉框内被点击
                        {
                            Hide();
                        }
                    }
                    //选项被鼠标移上SetActive
                    if (hit.collider.transform.parent != null && DropdownItems.Contains(hit.collider.transform.parent.gameObject))
                    {
                        mouseStay = true;
                        hit.collider.transform.parent.gameObject.transform.Find("Glow").gameObject.SetActive(true);
                        // Selection happens on mouse release, and only when
                        // GameManager.Instance.LastHit equals the collider now under the pointer.
                        if (Input.GetKeyUp(KeyCode.Mouse0) && GameManager.Instance.LastHit == hit.collider)
                        {
                            // The reported index is the option's position in DropdownItems, found
                            // through the hit collider's parent.
                            int idx = DropdownItems.ToList().IndexOf(hit.collider.transform.parent.gameObject);
                            BoxText.text = hit.collider.transform.parent.Find("DropdownText").GetComponent<TextMeshPro>().text;
                            BoxText.font = hit.collider.transform.parent.Find("DropdownText").GetComponent<TextMeshPro>().font;
                            SettingManager.Instance.GetDropBoxValue(ItemName, idx);
                            Hide();
                        }
                    }
                }
                //在其他地方点击关闭下拉框
                if (IsShowed && !flag && !mouseStay && Input.GetKeyDown(KeyCode.Mouse0))
                {
                    // A click that lands on neither this box nor one of its options closes the
                    // list without a selection.
                    Hide();
                }
            }
        }

        private void OnDisable()
        {
            // Hiding here undoes the z offset and clears SettingManager.Instance.Dropdown before
            // the object goes inactive.
            if (IsShowed)
            {
                Hide();
            }
        }

        public void SetDisabled()
        {
        }

        /// <summary>
        /// Sets SettingManager.Instance.Dropdown, moves the box 2 units toward negative local z and
        /// activates the first OptionCnt items.
        /// </summary>
        public void Show()
        {
            SettingManager.Instance.Dropdown = true;
            IsShowed = true;
            Vector3 pos = transform.localPosition;
            pos.z -= 2;
            transform.localPosition = pos;
            Debug.Log($"is showed");
            for (var a = 0; a < OptionCnt; a++)
            {
                DropdownItems[a].SetActive(true);
            }
        }
        /// <summary>
        /// Reverses Show: clears the flag, deactivates the items and moves the box back 2 units
        /// along local z.
        /// </summary>
        public void Hide()
        {
            SettingManager.Instance.Dropdown = false;
            IsShowed = false;
            for (var a = 0; a < OptionCnt; a++)
            {
                DropdownItems[a].SetActive(false);
            }
            Vector3 pos = transform.localPosition;
            pos.z += 2;
            transform.localPosition = pos;
            Debug.Log($"is hidden");
        }

    }
}
