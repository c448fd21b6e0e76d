/*
 * Adds armor scaled by Config.Data to damage: AltDamage uses the battle player's CurArmor, while
 * BaseDamage uses the source's.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public class ElbowToHeart : Card
    {
        public override int AltDamage(int baseDamage, Unit target, int ammoOrder = 1)
        {
            if (Battle.Instance == null || Battle.Instance.PlayerState == BattleState.End)
            {
                return baseDamage;
            }
            return base.AltDamage(baseDamage + Mathf.FloorToInt(Battle.Instance.Player.CurArmor * Utils.ParseFloat(Config.Data)), target, ammoOrder);
        }
        public override int BaseDamage(Unit source, Unit target)
        {
            // Atk 6, armor 10, Data 0.5 and Mul 1 give 6 + 5 = 11; a negative Atk falls back to
            // HPDec.
            return Mathf.FloorToInt(Mul * ((Config.Atk >= 0 ? Config.Atk : Config.HPDec) + Mathf.FloorToInt(source.CurArmor * Utils.ParseFloat(Config.Data))));
        }
    }
}
