/*
 * Revives, one each, the summons recorded as dead last turn.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class SummonRevive : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            var counter = 0;
            foreach(var enemy in Battle.Instance.DeadSummonsLastTurn)
            {
                counter++;
                await Battle.Instance.AddSummon(enemy, 1, this);
            }
            // Reviving at least 10 summons in one use unlocks the "复活很多" achievement.
            if (counter >= 10)
            {
                AchievementManager.Instance.ChangeAchievementStatus("复活很多");
            }
            // The end-of-battle check comes after every revival, so AddSpawned is skipped once the
            // battle has ended.
            if (Battle.Instance.PlayerState == BattleState.End)
            {
                return;
            }
            AddSpawned(source);
        }
    }
}
