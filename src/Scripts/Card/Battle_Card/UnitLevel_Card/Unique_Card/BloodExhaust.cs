/*
 * Doubles damage while the battle has a blood cap above zero and the current blood is empty.
 * Otherwise damage stays normal.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public class BloodExhaust : Card
    {
        /// <summary>
        /// Returns 2 only when BloodCap is positive and CurBlood is exactly 0, and 1 in every other
        /// case.
        /// </summary>
        public int DamageMul(Unit target)
        {
            return Battle.Instance.BloodCap > 0 && Battle.Instance.CurBlood == 0 ? 2 : 1;
        }

        public override int AltDamage(int baseDamage, Unit target, int ammoOrder = 1)
        {
            // Once the player state is End, the damage is returned unchanged and base.AltDamage is
            // never called.
            return Battle.Instance.PlayerState == BattleState.End ? baseDamage : base.AltDamage(baseDamage * DamageMul(target), target, ammoOrder);
        }

        public override int BaseDamage(Unit source, Unit target)
        {
            return Mathf.FloorToInt(Mul * (Config.Atk >= 0 ? Config.Atk : Config.HPDec) * DamageMul(target));
        }
    }
}
