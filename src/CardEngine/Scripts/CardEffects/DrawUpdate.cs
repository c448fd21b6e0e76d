/*
 * Draws cards with isUpdate set, then hits each target, registers spawned cards and fires a shot
 * when GetShot is positive.
 */
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    public class DrawUpdate : Draw
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            var drawCnt = int.Parse(Config.Data);
            // 999 means fill to DrawCap: with a cap of 10 and 6 in hand it draws 4. A hand at or
            // over the cap gives 0 or less, so nothing is drawn.
            if (drawCnt == 999)
            {
                drawCnt = Battle.Instance.DrawCap - Battle.Instance.Hand.Count;
            }
            for (var i = 0; i < drawCnt; i++)
            {
                await Battle.Instance.DrawHand(isUpdate: true);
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
