/*
 * Damage grows by one per card in hand, this card included, with no Config.Data multiplier.
 * BaseDamage scales the sum by Mul and floors it; AltDamage adds the count only while the battle
 * has not ended.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public class CountHandXToDamage : Card
    {
        public override int BaseDamage(Unit source, Unit target)
        {
            return Mathf.FloorToInt(Mul * ((Config.Atk >= 0 ? Config.Atk : Config.HPDec) + Battle.Instance.Hand.Count));
        }
        
        public override int AltDamage(int baseDamage, Unit target, int ammoOrder = 1)
        {
            if (Battle.Instance.PlayerState == BattleState.End)
            {
                return base.AltDamage(baseDamage, target, ammoOrder);
            }
            return base.AltDamage(baseDamage + Battle.Instance.Hand.Count, target, ammoOrder);
        }
    }
}
