/*
 * Hits each target, then calls Die on it whether or not the hit killed it, followed by CheckEnd. A
 * target that is already dead stops the loop before AddSpawned and the shot.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using UnityEngine;

namespace DeckBuildingGame
{
    public class QuickKill : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            List<Unit> hitTargets = GetTargets(source, target);
            foreach (var hitTarget in hitTargets)
            {
                if (!hitTarget.Alive()) return;
                await Hit(source, hitTarget);
                await hitTarget.Die(false, false, true);
                await hitTarget.CheckEnd();
                if (Battle.Instance.PlayerState == BattleState.End) return;
            }

            AddSpawned(source);
            if (GetShot() > 0)
                await Battle.Instance.FireShot();
        }
    }
}
