/*
 * Holds the sprite and text references for one player's info panel; 更新Info sets only the name text
 * and the avatar sprite.
 */
using TMPro;
using UnityEngine;

namespace DeckBuildingGame
{
    /// <summary>
    /// 联机竞速中一名玩家的信息栏：头像、名字、分数、血量、战败标记
    /// </summary>
    public class PlayerInfo : MonoBehaviour
    {
        public SpriteRenderer icon;
        /// <summary>
        /// new hides Component.name, so name here is this text field, not the GameObject's name.
        /// </summary>
        public new TextMeshPro name;
        public TextMeshPro score;
        public TextMeshPro hp;
        public TextMeshPro 战败文本;
        public bool alive = true;

        public void 更新Info(string playerName, Sprite sprite)
        {
            name.text = playerName;
            icon.sprite = sprite;
        }
    }
}
