/*
 * Sets the line, character and word spacing of the TextMeshPro text on the same GameObject to
 * match GameManager's current language. Awake caches the component and Start applies the spacing
 * once, so GameManager.Instance must exist by then. UpdateFormat is public, so it can be run again
 * after the language changes. Line spacing and word spacing are chosen from separate groups, so
 * one language can match one group of each.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace DeckBuildingGame
{
    public class CardEffectTextEditor : MonoBehaviour
    {
        // 下沉
        List<GameManager.Language> lowLineList1 = new List<GameManager.Language> { GameManager.Language.德语, GameManager.Language.俄语, GameManager.Language.法语, GameManager.Language.英语, GameManager.Language.西班牙语 };
        // 上浮修正
        List<GameManager.Language> lowLineList2 = new List<GameManager.Language> { GameManager.Language.日语 };
        // 上浮
        List<GameManager.Language> lowLineList3 = new List<GameManager.Language> { GameManager.Language.韩语 };
        // 单词排版修正
        List<GameManager.Language> lowWordList1 = new List<GameManager.Language> { GameManager.Language.英语 };
        List<GameManager.Language> lowWordList2 = new List<GameManager.Language> { GameManager.Language.韩语 };

        TMP_Text targetText; // 引用 TextMeshPro 组件
        private void Awake()
        {
            // 从挂载该脚本的对象获取 TextMeshPro 组件
            targetText = GetComponent<TMP_Text>();
        }

        private void Start()
        {
            UpdateFormat();
        }

        public void UpdateFormat()
        {
            // The three line-spacing lists are checked in order, and only the first match applies.
            // Any language in none of them is reset to 0. For example, German gets -30, Japanese
            // -10 and Korean -20.
            if (lowLineList1.Contains(GameManager.Instance.CurLanguage))
            {
                // Every branch checks for a missing TMP_Text, so without one the call changes
                // nothing instead of throwing.
                if (targetText != null)
                {
                    targetText.lineSpacing = -30f; // 修改为需要设置的行距值
                }
            }
            else if (lowLineList2.Contains(GameManager.Instance.CurLanguage))
            {
                if (targetText != null)
                {
                    targetText.lineSpacing = -10f; // 修改为需要设置的行距值
                }
            }
            else if (lowLineList3.Contains(GameManager.Instance.CurLanguage))
            {
                if (targetText != null)
                {
                    targetText.lineSpacing = -20f; // 修改为需要设置的行距值
                }
            }
            else
            {
                if (targetText != null)
                {
                    targetText.lineSpacing = 0f; // 修改为需要设置的行距值
                }
            }

            // Word layout is decided separately from line spacing. English, which is also in
            // lowLineList1, ends with line spacing -30, character spacing -8.5 and word spacing
            // -5. Korean ends with line spacing -20, word spacing -15 and character spacing 0.
            if (lowWordList1.Contains(GameManager.Instance.CurLanguage))
            {
                if (targetText != null)
                {
                    targetText.characterSpacing = -8.5f;
                    targetText.wordSpacing = -5f;
                }
            }
            else if (lowWordList2.Contains(GameManager.Instance.CurLanguage))
            {
                if (targetText != null)
                {
                    targetText.characterSpacing = 0f;
                    targetText.wordSpacing = -15f;
                }
            }
            else
            {
                if (targetText != null)
                {
                    targetText.characterSpacing = 0f;
                    targetText.wordSpacing = 0f;
                }
            }
        }
    }
}
