/*
 * Lets the player rebind keyboard shortcuts. Each entry in buttons is a row whose "键盘底" collider
 * is clicked to lock it, and the next key pressed is then written to that row's label and saved
 * through SettingManager.Instance.SetShortCut under the row's GameObject name. Awake builds three
 * lookups keyed by row index and fills the labels from SettingManager.Instance.ShortCutMap. A key
 * already bound to another row is taken from that row, which is left empty. RollBack restores the
 * key a locked row showed when it was clicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.PlayerLoop;

namespace DeckBuildingGame
{
    public class InputSettingController : MonoBehaviour
    {
        public GameObject[] buttons;
        /// <summary>
        /// Maps each row's "键盘底" object, the raycast target, to its row index.
        /// </summary>
        public Dictionary<GameObject, int> map;
        public Dictionary<int, GameObject> 发光底座字典;
        public Dictionary<int, TextMeshPro> 文本字典;
        public bool IsShowing = false;
        /// <summary>
        /// The key the locked row showed when clicked, recovered from its label, or KeyCode.None if
        /// the label was empty.
        /// </summary>
        public KeyCode previousKey;

        private void Awake()
        {
            map = new Dictionary<GameObject, int>();
            发光底座字典 = new Dictionary<int, GameObject>();
            文本字典 = new Dictionary<int, TextMeshPro>();

            for (var i = 0; i < buttons.Length; i++)
            {
                map[buttons[i].transform.Find("键盘底").gameObject] = i;
                发光底座字典[i] = buttons[i].transform.Find("键盘底选中发光").gameObject;
                文本字典[i] = buttons[i].transform.Find("右边的字").GetComponentInChildren<TextMeshPro>();
                var name = buttons[i].name;
                // 设置文本
                设置文本(i, SettingManager.Instance.ShortCutMap[name].ToString());
            }
        }
        
        /// <summary>
        /// Shortens KeyCode names for display: "Alpha5" becomes "5", "Return" becomes "Enter",
        /// "Keypad7" becomes "Num7" and "None" becomes empty; any other name is returned unchanged.
        /// </summary>
        public static string 修剪文本(string text)
        {
            if (text.StartsWith("Alpha"))
            {
                text = text.Substring(5);
            }
            else if (text == "Return")
            {
                text = "Enter";
            }
            else if(text.StartsWith("Keypad"))
            {
                text = text.Replace("Keypad", "Num");
            }
            text = text == "None" ? "" : text;
            return text;
        }

        private void 设置文本(int index, string text)
        {
            text = 修剪文本(text);
             文本字典[index].text = text;
        }

        /// <summary>
        /// Every KeyCode except Mouse0, Mouse1 and Escape, so the left click that locks a row is
        /// never taken as its new binding.
        /// </summary>
        static readonly KeyCode[] _keyCodes =
            Enum.GetValues(typeof(KeyCode))
                .Cast<KeyCode>()
                .Where(k => k != KeyCode.Mouse0 && k != KeyCode.Mouse1 && k != KeyCode.Escape)
                .ToArray();
        // 记录上次被锁定的按键
        public int lockedIndex = -1;
        void Update()
        {
            // All glows except the locked row's are cleared each frame, and the hovered row is lit
            // again below.
            foreach(var kvp in 发光底座字典)
            {
                if (kvp.Key != lockedIndex)
                    kvp.Value.SetActive(false);
            }
            // 1. 鼠标射线检测按钮
            if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out var hit))
            {
                GameObject btnGo = hit.collider.gameObject;
                // Clicking a collider that is not a row clears the lock, while a click that hits
                // no collider keeps it.
                if (map.TryGetValue(btnGo, out var idx))
                {
                    发光底座字典[idx].SetActive(true);
                    // 鼠标左键点击 → 锁定
                    if (Input.GetKeyDown(KeyCode.Mouse0))
                    {
                        lockedIndex = idx;
                        Debug.LogWarning("点击了： " + buttons[idx].name);
                        // Labels hold display text, so the key is found by comparing each
                        // KeyCode's trimmed name with it; the first match in enum order wins, and
                        // with no match the result is KeyCode.None.
                        if (文本字典[idx].text == "")
                        {
                            previousKey = KeyCode.None;
                        }
                        else
                        {
                            // 更新previousKey
                            previousKey = Enum.GetValues(typeof(KeyCode)).Cast<KeyCode>().FirstOrDefault(k => 修剪文本(k.ToString()) == 文本字典[idx].text);
                        }
                        
                    }
                }
                else if (Input.GetKeyDown(KeyCode.Mouse0))
                {
                    // 没点到任何按钮 → 取消锁定
                    lockedIndex = -1;
                }
            }

            // 2. 如果当前有锁定按钮，就监听任意键/鼠标按键
            if (lockedIndex != -1)
            {
                // At most one key is taken per frame, the first pressed one in _keyCodes order,
                // after which the lock is released.
                foreach (var key in _keyCodes)
                {
                    if (Input.GetKeyDown(key))
                    {
                        bool flag = false;
                        // Walks indices 0..Count-1, matching the keys Awake created. Any row
                        // already showing this key is set to KeyCode.None and the key goes to the
                        // locked row; e.g. with A on row 2, pressing A while row 0 is locked
                        // empties row 2 and binds A to row 0.
                        for(int i = 0; i < 文本字典.Count; i++)
                        {
                            if (文本字典[i].text == 修剪文本(key.ToString()))
                            {
                                flag = true;
                                设置文本(i, "");
                                SettingManager.Instance.SetShortCut(buttons[i].name, KeyCode.None);
                                设置文本(lockedIndex, key.ToString());
                                SettingManager.Instance.SetShortCut(buttons[lockedIndex].name, key);
                            }
                        }
                        if(!flag)
                        {
                            设置文本(lockedIndex, key.ToString());
                            SettingManager.Instance.SetShortCut(buttons[lockedIndex].name, key);
                        }
                        lockedIndex = -1;
                        break;
                    }
                    
                }
            }
        }

        public void RollBack()
        {
            // Acts only while a row is locked, writing previousKey back to both the label and
            // SettingManager and releasing the lock.
            if(lockedIndex != -1)
            {
                设置文本(lockedIndex, previousKey.ToString());
                SettingManager.Instance.SetShortCut(buttons[lockedIndex].name, previousKey);
                lockedIndex = -1;
            }
        }

        private void OnDisable()
        {
            
        }
        public void SetDisabled()
        {

        }

        public void Show()
        {

        }

        public void Hide()
        {

        }
    }
}
