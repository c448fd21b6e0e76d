/*
 * Hits each target and forces every hit enemy's current skill to the one named in Config.Data. Any
 * InterpolatedSkill on the enemy is cleared first so that the override takes effect. It then fires
 * a shot if the card has one, and records the card as spawned unless the battle has ended.
 */
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    public class SwitchSkillCurTurn : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            var targets = GetTargets(source, target);
            foreach (var hitTarget in targets)
            {
                // A dead target returns from the whole method, skipping the shot and AddSpawned.
                if (!hitTarget.Alive()) return;
                await Hit(source, hitTarget);
                if (hitTarget is Enemy)
                {
                    if (!string.IsNullOrEmpty((hitTarget as Enemy).InterpolatedSkill))
                    {
                        (hitTarget as Enemy).InterpolatedSkill = null;
                    }

                    (hitTarget as Enemy).OverriddenSkill = Config.Data;
                }

                if (Battle.Instance.PlayerState == BattleState.End)
                {
                    return;
                }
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
