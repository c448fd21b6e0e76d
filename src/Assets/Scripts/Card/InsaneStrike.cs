/*
 * Adds (SanCap − CurSan) × Config.Data damage; for example, SanCap 10, CurSan 7 and Data 2 add 6.
 * The target argument is not used.
 */
using Cysharp.Threading.Tasks;
using System.Resources;
using UnityEngine;

namespace DeckBuildingGame
{
    public class InsaneStrike : Card
    {
        public int DamageMul(Unit target)
        {
            if (Battle.Instance == null || (Battle.Instance.PlayerState == BattleState.End))
            {
                return 0;
            }
            return (Battle.Instance.SanCap - Battle.Instance.CurSan) * int.Parse(Config.Data);
        }
        public override int AltDamage(int baseDamage, Unit target, int ammoOrder = 1)
        {
            return base.AltDamage(baseDamage + DamageMul(target), target, ammoOrder);
        }
        public override int BaseDamage(Unit source,  Unit target)
        {
            // The bonus is added after Mul is applied, so Mul does not scale it.
            return Mathf.FloorToInt(Mul * (Config.Atk >= 0 ? Config.Atk : Config.HPDec) + DamageMul(target));
        }
    }
}
