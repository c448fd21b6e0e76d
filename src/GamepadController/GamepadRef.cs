using System;
using UnityEngine;

namespace DeckBuildingGame
{
    /// <summary>
    /// 界面上的一个手柄按键提示：GamepadManager按所在界面和手柄状态开关它
    /// </summary>
    [Serializable]
    public class GamepadRef
    {
        public Transform Button;
        /// <summary>
        /// 按键名，如"A"、"X"
        /// </summary>
        public string ButtonName;
        /// <summary>
        /// 所在界面，如"PotionList"、"Cargo"、"教程"
        /// </summary>
        public string WhereUse;
    }
}
