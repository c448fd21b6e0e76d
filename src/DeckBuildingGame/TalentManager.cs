/*
 * Exposes the last-awakened TalentManager through Instance and carries two flags: whether the
 * talent panel is open and whether a level-up blocks closing it.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    /// <summary>
    /// 局内天赋界面
    /// </summary>
    public class TalentManager : MonoBehaviour
    {
        public static TalentManager Instance { get; private set; }
        /// <summary>
        /// 天赋界面是否打开
        /// </summary>
        public bool IsShowed;
        /// <summary>
        /// 是否正在选择天赋升级（此时不能关掉天赋界面）
        /// </summary>
        public bool IsLevelingUp;

        private void Awake()
        {
            Instance = this;
        }
    }
}
