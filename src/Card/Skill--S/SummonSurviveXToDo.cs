/*
 * Hits each target, then shifts the hp of surviving units with negative MaxHp by Config.Data,
 * killing any left not alive, and stores the target count for Educate.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class SummonSurviveXToDo : Card
    {
        private int _summonCnt;
        
        /// <summary>
        /// Multiplies the child's Combo by the count from the latest AreaHit; before any AreaHit
        /// the count is 0.
        /// </summary>
        public override async Task Educate(Card son)
        {
            await base.Educate(son);
            son.Combo *= _summonCnt;
        }
        
        public override async Task AreaHit(Unit source, Unit target)
        {
            var targets = GetTargets(source, target);
            _summonCnt = targets.Count;
            foreach (var hitTarget in targets)
            {
                await Hit(source, hitTarget);
  
                if (Battle.Instance.PlayerState == BattleState.End)
                {
                    return;
                }
                if (!hitTarget.Alive()) continue;
                if (hitTarget.MaxHp < 0)
                {
                    // For example, MaxHp -10, CurHp 7 and Data "5" give 12, clamped to 10; a
                    // negative Data can drop it to 0.
                    hitTarget.CurHp += int.Parse(Config.Data);
                    hitTarget.CurHp = Mathf.Clamp(hitTarget.CurHp, 0, Mathf.Abs(hitTarget.MaxHp));
                    await hitTarget.UnitView.UpdatePp();
                }
                if (!hitTarget.Alive() && hitTarget.UnitView != null)
                {
                    await hitTarget.Die();
                }
                
            }
            if (GetShot() > 0)
            {
                await Battle.Instance.FireShot();
            }
            AddSpawned(source);
        }
    }
}
