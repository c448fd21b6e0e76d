/*
 * Component holding only a list of languages, which starts empty and is not read here.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DeckBuildingGame
{
    /// <summary>
    /// 只在列出的语言下显示的物体（如各语言的标题图）
    /// </summary>
    public class LanguageActiveController : MonoBehaviour
    {
        public List<GameManager.Language> LanguageWhenActive = new List<GameManager.Language>();
    }
}
