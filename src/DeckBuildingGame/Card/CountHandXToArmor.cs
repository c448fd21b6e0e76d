/*
 * Armor grows by the whole hand size, this card included, times Config.Data. BaseArmor folds the
 * bonus in and scales by Mul; AltArmor adds it during battle and returns ShowArmor once the battle
 * has ended.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public class CountHandXToArmor : Card
    {
        public override int BaseArmor()
        {
            return Mathf.FloorToInt(Mul * (Config.Armor + Battle.Instance.Hand.Count * int.Parse(Config.Data)));
        }
        
        public override int AltArmor(int baseArmor)
        {
            if (Battle.Instance.PlayerState == BattleState.End)
            {
                return ShowArmor(baseArmor);
            }
            return base.AltArmor(baseArmor + Battle.Instance.Hand.Count * int.Parse(Config.Data));
        }
    }
}
