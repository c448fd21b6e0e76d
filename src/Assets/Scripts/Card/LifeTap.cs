/*
 * Hits each target, then pools the HP of the source and all targets and sets each of them to the
 * same fraction of its own MaxHp.
 */
using Cysharp.Threading.Tasks;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class LifeTap : Card
    {
        public override async Task AreaHit(Unit source,Unit target)
        {
            var targets = GetTargets(source, target);
            foreach (var hitTarget in targets)
            {
                if (!hitTarget.Alive()) { return; }
                await Hit(source, hitTarget);
                if (Battle.Instance.PlayerState == BattleState.End) { return; }
            }
            var totalCurHp = source.CurHp;
            var totalMaxHp = source.MaxHp;
            foreach(var hitTarget in targets)
            {
                // A target that died from the hit stops the method here, before any HP is shared.
                if (!hitTarget.Alive()) { return; }
                totalCurHp += hitTarget.CurHp;
                totalMaxHp += hitTarget.MaxHp;
            }
            // For example, source 20/50 and one target 80/100 give a ratio of 100/150. The target
            // drops to ceil(66.7) = 67, losing 13, and the source rises to ceil(33.3) = 34,
            // healing 14. Rounding up can make the pool grow slightly.
            var hpRate = ((float)totalCurHp / totalMaxHp);
            foreach (var hitTarget in targets)
            {
                var tempCurHp = Mathf.CeilToInt(hitTarget.MaxHp * hpRate);
                if (tempCurHp > hitTarget.CurHp)
                {
                    await hitTarget.GetHealing(tempCurHp - hitTarget.CurHp);
                }
                else if(tempCurHp < hitTarget.CurHp)
                {
                    // HP is lowered through GetHarm with its second flag set to true.
                    await hitTarget.GetHarm(hitTarget.CurHp - tempCurHp, true);
                }
                if (Battle.Instance.PlayerState == BattleState.End) { return; }
            }
            var tempSourceCurHp = Mathf.CeilToInt(source.MaxHp * hpRate);
            if (tempSourceCurHp > source.CurHp)
            {
                await source.GetHealing(tempSourceCurHp - source.CurHp);
            }
            else if (tempSourceCurHp < source.CurHp)
            {
                await source.GetHarm(source.CurHp - tempSourceCurHp, true);
            }
            AddSpawned(source);
        }
    }
   
}
