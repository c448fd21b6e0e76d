/*
 * Hits each living target in turn. For every buff name in Config.Data that the target already
 * holds, it passes extra stacks to AddBuff, scaled by Config.Data2, and stops as soon as the
 * battle ends.
 */
using System.Linq;
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    public class Double : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            var targets = GetTargets(source, target);
            // A lone target whose Id contains "九头蛇" is swapped for the enemy whose Id is exactly
            // "九头蛇", so the effect lands on that one.
            if (targets.Count == 1 && targets[0].Id.Contains("九头蛇"))
            {
                targets[0] = Battle.Instance.Enemies.Find(enemy => enemy.Id == "九头蛇");
            }
            foreach (var hitTarget in targets.Where(hitTarget => hitTarget.Alive()))
            {
                await Hit(source, hitTarget);
                if (Battle.Instance.PlayerState == BattleState.End)
                {
                    return;
                }

                if (!string.IsNullOrEmpty(Config.Data))
                {
                    // Names are split on the full-width comma '，'; a name the target does not hold
                    // adds nothing.
                    var names = Config.Data.Split('，');
                    foreach (var buffName in names)
                    {
                        var buff = hitTarget.Buffs.FirstOrDefault(b => b.Id == buffName);
                        if (buff != null)
                        {
                            // Passes Stack × (Data2 − 1): 4 stacks with Data2 = 3 passes 8, and
                            // Data2 = 1 passes 0.
                            await hitTarget.AddBuff(buffName, buff.Stack * (int.Parse(Config.Data2) - 1));
                        }

                        if (Battle.Instance.PlayerState == BattleState.End)
                        {
                            return;
                        }
                    }
                }
            }
            AddSpawned(source);
            if (GetShot() > 0)
            {
                await Battle.Instance.FireShot();
            }
        }
    }
}
