/*
 * Summons the creature named in Config.Data, in the count that Data also encodes, then records the
 * spawn unless the battle ended during the summon.
 */
using Cysharp.Threading.Tasks;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class InstantSummon : Card
    {
        public override async Task AreaHit(Unit source,Unit target)
        {
            await Battle.Instance.AddEnemy(StringHelper.GetSummonName(Config.Data), StringHelper.GetSummonCnt(Config.Data), this);
            if (Battle.Instance.PlayerState == BattleState.End) { return; }
            AddSpawned(source);
        }
    }
   
}
