/*
 * Adjusts a TextMeshPro label on the same GameObject for two languages. For English it sets the
 * bottom margin, and for Japanese it picks one of two font sizes based on how tall the text wants
 * to be. Both steps run once in Start, after Awake has cached the component.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace DeckBuildingGame
{
    public class CargoPillEditor : MonoBehaviour
    {
        List<GameManager.Language> BottomChangeList = new List<GameManager.Language> { GameManager.Language.英语 };
        List<GameManager.Language> SizeChangeList = new List<GameManager.Language> { GameManager.Language.日语 };

        TMP_Text targetText; // 引用 TextMeshPro 组件

        private void Awake()
        {
            // 从挂载该脚本的对象获取 TextMeshPro 组件
            targetText = GetComponent<TMP_Text>();
        }

        private void Start()
        {
            UpdateFormat();
            SetFontSizeBasedOnLines();
        }

        private void UpdateFormat()
        {
            if (BottomChangeList.Contains(GameManager.Instance.CurLanguage))
            {
                if (targetText != null)
                {
                    // A TMP margin is a Vector4 of left, top, right and bottom, returned by value.
                    // So w is changed on a copy and then written back. The margin is never reset
                    // for other languages.
                    Vector4 margin = targetText.margin;
                    margin.w = 0.1f; // 设置 Bottom 边距
                    targetText.margin = margin;
                }
            }
        }

        private void SetFontSizeBasedOnLines()
        {
            if (SizeChangeList.Contains(GameManager.Instance.CurLanguage))
            {
                if (targetText != null)
                {
                    // preferredHeight is measured at the font size in effect before this call. A
                    // height of 0.5 or more shrinks the text to 0.65, and anything lower sets
                    // 0.85. For example, a height of 0.6 gives 0.65.
                    if (targetText.preferredHeight >= 0.5)
                    {
                        targetText.fontSize = 0.65f;
                    }
                    else
                    {
                        targetText.fontSize = 0.85f;
                    }
                }
            }
        }
    }
}
