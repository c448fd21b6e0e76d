/*
 * Keeps DrawLocked set across the inherited Use while AreaHit draws Config.Data cards with Data2
 * and TargetedTag, then hits each target, records a spawn and fires a shot when GetShot is above
 * zero.
 */
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    public class DrawCostModCurTurn : Card
    {
        public override async Task Use(Unit source, Unit target = null, bool conduct = false)
        {
            Battle.Instance.DrawLocked = true;
            await base.Use(source, target, conduct);
            Battle.Instance.DrawLocked = false;
        }

        public override async Task AreaHit(Unit source, Unit target)
        {
            for (var i = 0; i < int.Parse(Config.Data); i++)
            {
                // Differs from DrawCostMod only by passing true as the third DrawHand argument.
                await Battle.Instance.DrawHand(true, true, true, int.Parse(Config.Data2), Config.TargetedTag);
            }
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
            // Checked again here because an empty target list never reaches the check inside the
            // loop.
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
