/*
 * Adds Config.Data to Battle.Instance.DrawCntInc and then hits each target. It finishes by
 * registering spawned cards and firing a shot when GetShot is positive.
 */
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    public class DrawNextTurn : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            // The increase is applied first, so it stays even when a dead target or the end of the
            // battle cuts the loop short.
            Battle.Instance.DrawCntInc += int.Parse(Config.Data);
            var targets = GetTargets(source, target);
            foreach (var v in targets)
            {
                if (!v.Alive())
                {
                    return;
                }
                await Hit(source, v);
                if (Battle.Instance.PlayerState == BattleState.End)
                {
                    return;
                }
            }
            if (Battle.Instance.PlayerState == BattleState.End)
            {
                return;
            }
            AddSpawned(source);
            if (GetShot() > 0)
            {
                await Battle.Instance.FireShot();
            }
        }
    }
}
