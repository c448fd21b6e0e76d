/*
 * Summons the units named in Config.Data for the player. For any other caster it logs a warning
 * and spawns them as enemies. AddSpawned runs only while the battle is still going.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class SummonStomach : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            if (source == Battle.Instance.Player)
            {
                await Battle.Instance.AddSummon(StringHelper.GetSummonName(Config.Data), StringHelper.GetSummonCnt(Config.Data), this);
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
