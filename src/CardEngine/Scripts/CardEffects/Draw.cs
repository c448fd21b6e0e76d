/*
 * Draws the number of cards given by Config.Data, passing Config.Data2 to each draw, then hits
 * each target, awaits a spawn task tracked in SpawnList and fires a shot when GetShot is positive.
 * Use keeps DrawLocked set across the whole inherited flow, then adds a stack to the player's 作旧升级
 * buff if present.
 */
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    public class Draw : Card
    {
        public override async Task Use(Unit source, Unit target = null, bool conduct = false)
        {
            // DrawLocked covers the draws made inside AreaHit and is cleared before the buff stack
            // is added.
            Battle.Instance.DrawLocked = true;
            await base.Use(source, target, conduct);
            Battle.Instance.DrawLocked = false;
            if (Battle.Instance.Player.GetBuff("作旧升级") != null)
            {
                await Battle.Instance.Player.GetBuff("作旧升级").AddStack(1);
            }
        }

        public override async Task AreaHit(Unit source, Unit target)
        {
            var drawCnt = int.Parse(Config.Data);
            // 999 fills up to DrawCap: cap 10 with 4 in hand draws 6; a hand at or over the cap
            // gives zero or less, so nothing is drawn.
            if (drawCnt == 999)
            {
                drawCnt = Battle.Instance.DrawCap - Battle.Instance.Hand.Count;
            }
            for (var i = 0; i < drawCnt; i++)
            {
                await Battle.Instance.DrawHand(drawData: Config.Data2);
            }
            var targets = GetTargets(source, target);
            foreach (var v in targets)
            {
                // A dead target ends the whole effect, skipping later targets, the spawn and the
                // shot.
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
            await AddSpawned(source, AoeCnt);
            if (GetShot() > 0)
            {
                await Battle.Instance.FireShot();
            }
        }

        /// <summary>
        /// Keeps the spawn task in SpawnList while it runs and removes it afterwards if it is still
        /// listed.
        /// </summary>
        private async Task AddSpawned(Unit target, int mult)
        {
            var task = AddSpawnedTask(target);
            Battle.Instance.SpawnList.Add(task);
            await task;
            if (Battle.Instance.SpawnList.Contains(task))
            {
                Battle.Instance.SpawnList.Remove(task);
            }
        }
    }
}
