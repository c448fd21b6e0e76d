/*
 * Adds armour-scaled damage: both the displayed base damage and the altered damage add
 * target.CurArmor × the integer in Config.Data.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    /*
     * 造成飞石伤害(叠甲算越多伤害)
     */
    public class StoneThrowing : Card
    {
        public override int AltDamage(int baseDamage, Unit target, int ammoOrder = 1)
        {
            // With no battle, or after it has ended, the armour bonus is left out.
            if (Battle.Instance == null || Battle.Instance.PlayerState == BattleState.End) return base.AltDamage(baseDamage, target, ammoOrder);
            return base.AltDamage(baseDamage + (target != null ? target.CurArmor * int.Parse(Config.Data) : 0), target, ammoOrder);
        }

        public override int BaseDamage(Unit source, Unit target)
        {
            // Example: Mul 1, Atk 5, armour 4, Data 2 gives floor(5 + 8) = 13; a negative Atk
            // falls back to HPDec.
            return Mathf.FloorToInt(Mul * (Config.Atk >= 0 ? Config.Atk : Config.HPDec) + (target != null ? target.CurArmor * int.Parse(Config.Data) : 0));
        }
    }
}
