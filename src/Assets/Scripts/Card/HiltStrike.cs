/*
 * Adds Battle.Instance.Ammos.Count × Config.Data to the card's damage. For example, Atk 4, three
 * ammos, Data 2 and Mul 1 give 10 base damage.
 */
using Cysharp.Threading.Tasks;
using System.Resources;
using UnityEngine;

namespace DeckBuildingGame
{
    public class HiltStrike : Card
    {
        public override int AltDamage(int baseDamage, Unit target,int ammoOrder=1)
        {
            // When there is no running battle, the ammo bonus is skipped.
            if (Battle.Instance == null || (Battle.Instance.PlayerState == BattleState.End))
            {
                return base.AltDamage(baseDamage, target, ammoOrder);
            }
            return base.AltDamage(baseDamage + Battle.Instance.Ammos.Count * int.Parse(Config.Data), target,ammoOrder);
        }
        public override int BaseDamage(Unit source, Unit target)
        {
            return Mathf.FloorToInt(Mul * ((Config.Atk >= 0 ? Config.Atk : Config.HPDec) + Battle.Instance.Ammos.Count * int.Parse(Config.Data)));
        }
    }
}
