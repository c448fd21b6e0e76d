/*
 * For each living target whose MaxHp is negative, sets CurHp from Config.Data, clamped to
 * 0..|MaxHp|. It then kills the target if it is no longer alive, or applies the card hit, and
 * stops early once the battle ends.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    // 379,确定生命力

    public class SetPp : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            var targetList = GetTargets(source, target);
            foreach (var hitTarget in targetList)
            {
                if (!hitTarget.Alive()) continue;

                // 只有是能力值的时候改成当前值
                if (hitTarget.MaxHp < 0)
                {
                    hitTarget.CurHp = int.Parse(Config.Data);
                    // With MaxHp -10, a Config.Data of 15 gives CurHp 10, while -3 gives 0.
                    hitTarget.CurHp = Mathf.Clamp(hitTarget.CurHp, 0, Mathf.Abs(hitTarget.MaxHp));
                    await hitTarget.UnitView.UpdatePp();
                }

                if (!hitTarget.Alive() && hitTarget.UnitView != null)
                    await hitTarget.Die();
                else
                {
                    await Hit(source, hitTarget);
                    if (Battle.Instance.PlayerState == BattleState.End) return;
                }
            }

            if (GetShot() > 0)
                await Battle.Instance.FireShot();
            
            AddSpawned(source);
        }
    }
}
