/*
 * Sacrifices every living summon and then summons the units from Config.Data, passing the
 * sacrifice count where Summon passes 1. For example, three living summons give cnt 3. A caster
 * other than the player instead spawns enemies, ignoring the count.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class SummonZombie : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            var cnt = 0;
            // The list is walked from the end, so a summon's death cannot shift the indices still
            // to be visited.
            for (var i = Battle.Instance.Summons.Count - 1; i >= 0; --i)
            {
                var summon = Battle.Instance.Summons[i];
                // Dead summons are skipped and do not add to cnt.
                if (i < Battle.Instance.Summons.Count && summon.Alive())
                {
                    cnt++;
                    await summon.Die();
                    await summon.CheckEnd();
                    // Each death can end the battle, so the method returns at once in that case
                    // and nothing is summoned.
                    if (Battle.Instance.PlayerState == BattleState.End)
                    {
                        return;
                    }
                }
            }
            
            if (source == Battle.Instance.Player)
            {
                await Battle.Instance.AddSummon(StringHelper.GetSummonName(Config.Data), StringHelper.GetSummonCnt(Config.Data), this,
                    Config.MovePattern == "召唤", 0, 0, cnt);
            }
            else
            {
                Debug.Log("Enemy should not use this skill.");
                await Battle.Instance.AddEnemy(StringHelper.GetSummonName(Config.Data), StringHelper.GetSummonCnt(Config.Data), this, true);
            }
            if (Battle.Instance.PlayerState == BattleState.End)
            {
                return;
            }
            AddSpawned(source);
        }
    }
}
