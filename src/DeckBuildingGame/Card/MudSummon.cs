/*
 * Summons the units whose name and count are parsed from Config.Data, but only while
 * Battle.MinionCnt is below MinionCap. It then records the spawn, unless the battle has ended.
 */
using System.Threading.Tasks;
using Spine.Unity;
using UnityEngine;
using System;

namespace DeckBuildingGame
{
    public class MudSummon : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            if (Battle.Instance.MinionCnt < Battle.Instance.MinionCap)
                await Battle.Instance.AddEnemy(StringHelper.GetSummonName(Config.Data), StringHelper.GetSummonCnt(Config.Data), this, false, true);
            if (Battle.Instance.PlayerState == BattleState.End) return;
            AddSpawned(source);
        }
    }
}
