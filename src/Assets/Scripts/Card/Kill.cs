/*
 * Hits each target and then kills it outright, checking for the end of the battle after each one.
 */
using Cysharp.Threading.Tasks;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class Kill : Card
    {
        public override async Task AreaHit(Unit source,Unit target)
        {
            var targets = GetTargets(source, target);
            foreach (var hitTarget in targets) {
                if (!hitTarget.Alive()) { return; }
                await Hit(source, hitTarget);
                
                // Except on the 全体秒杀 card, a target with 狐灵 takes harm equal to its current HP
                // instead of calling Die, and the others die with the fourth Die flag set. 全体秒杀
                // uses Die's defaults.
                if (Config.id != "全体秒杀" &&hitTarget.GetBuff("狐灵")!= null)
                {
                    await hitTarget.GetHarm(hitTarget.CurHp);
                }
                else if(Config.id != "全体秒杀")
                {
                    await hitTarget.Die(false,false,false,true);
                }
                else
                    await hitTarget.Die();
                await hitTarget.CheckEnd();
                if (Battle.Instance.PlayerState == BattleState.End) { return; }
            }
            AddSpawned(source);
            if (GetShot() > 0) { await Battle.Instance.FireShot(); }
        }
    }
   
}
