/*
 * Adds a bonus equal to the target's "中毒" stacks times Config.Data to the card's damage, in both
 * BaseDamage and AltDamage.
 */
namespace DeckBuildingGame
{
    public class PoisonBurst : Card
    {
        public override int BaseDamage(Unit source, Unit target)
        {
            Buff poisonBuff = null;
            if (target != null)
                poisonBuff = target.GetBuff("中毒");
            
            // The base value is Config.Atk, or Config.HPDec when Atk is negative. Example: Atk 6,
            // 5 stacks, Data "1.5" and Mul 2 give 2 × (6 + floor(7.5)) = 26.
            return UnityEngine.Mathf.FloorToInt(
                Mul * ((Config.Atk >= 0 ? Config.Atk : Config.HPDec) + UnityEngine.Mathf.FloorToInt((poisonBuff != null ? poisonBuff.Stack : 0) * Utils.ParseFloat(Config.Data))));
        }

        public override int AltDamage(int baseDamage, Unit target, int ammoOrder = 1)
        {
            // Once the battle has ended, baseDamage is returned as it is, without the poison bonus
            // or the base AltDamage step.
            if (Battle.Instance.PlayerState == BattleState.End) return baseDamage;
            Buff poisonBuff = null;
            if (target != null)
                poisonBuff = target.GetBuff("中毒");
            return base.AltDamage(baseDamage + UnityEngine.Mathf.FloorToInt((poisonBuff!=null?poisonBuff.Stack:0) * Utils.ParseFloat(Config.Data)), target, ammoOrder);
        }
    }
}
