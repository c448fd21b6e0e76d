/*
 * Hits each target, then, when an enemy is the caster, advances that enemy's turn counter and
 * recomputes its current skill, so it moves on to its next skill. It then fires a shot if the card
 * has one, and records the card as spawned unless the battle has ended.
 */
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    public class SwitchToSkillNextTurn : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            var targets = GetTargets(source, target);
            foreach (var hitTarget in targets)
            {
                // A dead target returns from the whole method, so the enemy's skill does not
                // advance.
                if (!hitTarget.Alive()) return;
                await Hit(source, hitTarget);
                
                if (Battle.Instance.PlayerState == BattleState.End)
                {
                    return;
                }
            }
            if (source is Enemy)
            {
                (source as Enemy).TurnCnt++;
                (source as Enemy).RefreshCurSkill();
            }
            if (GetShot() > 0)
            {
                await Battle.Instance.FireShot(); 
            }
            if (Battle.Instance.PlayerState == BattleState.End)
            {
                return;
            }
            AddSpawned(source);
        }
    }
}
