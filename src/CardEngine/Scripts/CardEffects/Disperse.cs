/*
 * Strips one non-debuff buff that has a Pic from each target, choosing it by the index
 * Utils.随机数(0, count) returns. It then registers spawned cards and fires a shot when GetShot is
 * positive.
 */
using System.Threading.Tasks;
using System.Linq;

namespace DeckBuildingGame
{
    public class Disperse : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            var targets = GetTargets(source, target);
            foreach (var v in targets)
            {
                // A dead target ends the whole effect, so the remaining targets, AddSpawned and
                // the shot are all skipped.
                if (!v.Alive())
                {
                    return;
                }
                var buffs = v.Buffs.Where(b => !string.IsNullOrEmpty(b.Config.Pic) && !b.Config.Debuff).ToList();
                if (buffs.Count > 0)
                {
                    var rndBuff = Utils.随机数(0, buffs.Count);
                    await v.RemoveBuff(buffs[rndBuff]);
                }

                if (Battle.Instance.PlayerState == BattleState.End)
                {
                    return;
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
