/*
 * Adjusts the hp of each living target with negative MaxHp by Config.Data before striking it, so
 * targets that end up not alive die instead of being hit.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class Survive : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            var targets = GetTargets(source, target);
            foreach (var hitTarget in targets)
            {
                if (!hitTarget.Alive()) continue;
                if (hitTarget.MaxHp < 0)
                {
                    hitTarget.CurHp += int.Parse(Config.Data);
                    // The clamp keeps CurHp between 0 and the size of MaxHp; for example, MaxHp -8
                    // caps it at 8.
                    hitTarget.CurHp = Mathf.Clamp(hitTarget.CurHp, 0, Mathf.Abs(hitTarget.MaxHp));
                    await hitTarget.UnitView.UpdatePp();
                }
                if (!hitTarget.Alive())
                {
                    await hitTarget.Die();
                    continue;
                }
                await Hit(source, hitTarget);
                // An ended battle stops the loop before the shot and spawn steps.
                if (Battle.Instance.PlayerState == BattleState.End)
                {
                    return;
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
