/*
 * Hits each target and sets each hit Enemy's InterpolatedSkill to Config.Data, then fires a shot
 * when GetShot is positive.
 */
using Cysharp.Threading.Tasks;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class InterpolateSkillCurTurn : Card
    {
        public override async Task AreaHit(Unit source,Unit target)
        {
            var targets = GetTargets(source, target);
            foreach (var hitTarget in targets)
            {
                // A dead target ends the whole method, so the remaining targets, the shot and
                // AddSpawned are all skipped.
                if (!hitTarget.Alive()) { return; }
                await Hit(source, hitTarget);
                if (hitTarget is Enemy)
                {
                    (hitTarget as Enemy).InterpolatedSkill = Config.Data;
                }
                if (Battle.Instance.PlayerState == BattleState.End) { return; }
            }
            if (GetShot() > 0) { await Battle.Instance.FireShot(); }
            if (Battle.Instance.PlayerState == BattleState.End) { return; }
            AddSpawned(source);
        }
    }
   
}
