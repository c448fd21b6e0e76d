/*
 * Serializable data with no logic: string arrays for card and item changes, integer HP and money
 * changes, encounter and bonus ids and the room type. The arrays are null in a new instance until
 * they are set.
 */
using System;

namespace DeckBuildingGame
{
    /// <summary>
    /// 一局中每一层发生的事：牌和道具的得失、血量和碎银的变化、遇到的敌人和奖励
    /// </summary>
    [Serializable]
    public class FloorActivity
    {
        public string[] CardAdd;
        public string[] CardPass;
        public string[] CardPick;
        public string[] CardRemove;
        public string[] CardUpgrade;
        public string[] ItemObtain;
        public string[] ItemLost;
        public int ChangeOfHp;
        public int ChangeOfMoney;
        public string EncounterId;
        public string BonusId;
        public RoomType Type;
    }
}
