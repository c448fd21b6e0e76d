/*
 * Kills every living target and makes son cards repeat per target: Educate multiplies a son's
 * Combo by AoeCnt, so AoeCnt 3 and Combo 1 give Combo 3.
 */
using Cysharp.Threading.Tasks;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class KillXToDo : Card
    {
        public override async Task Educate(Card son)
        {
            await base.Educate(son);
            son.Combo *= AoeCnt;
        }
        public override async Task AreaHit(Unit source,Unit target)
        {
            var targets = GetTargets(source, target);
            // When there are no targets AoeCnt is zeroed, so any son card educated afterwards gets
            // Combo 0.
            if (targets.Count == 0) { AoeCnt = 0; }
            foreach (var hitTarget in targets)
            {
                if (hitTarget.Alive())
                {
                    await Hit(source, hitTarget);
                    await hitTarget.Die();
                    await hitTarget.CheckEnd();
                    if (Battle.Instance.PlayerState == BattleState.End) { return; }
                }
            }
            AddSpawned(source);
        }
    }
   
}
