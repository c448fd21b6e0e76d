/*
 * Doubles the damage passed to the base calculation while the player's state is not End and this
 * card is the only card in the hand.
 */
using Spine;
using Spine.Unity;
using System.Linq;
using UnityEngine;

namespace DeckBuildingGame
{
    public class BladeDrag : Card
    {
        public override int AltDamage(int baseDamage, Unit target, int ammoOrder = 1)
        {
            return base.AltDamage(baseDamage * (Battle.Instance.PlayerState != BattleState.End && 
                Battle.Instance.Hand.Contains(this) && Battle.Instance.Hand.Count == 1 ? 2 : 1), target, ammoOrder);
        }
    }
}
