/*
 * Summons for the enemy side. It takes the first enemy whose summonPos is -1, and if that enemy
 * has a "兵力" buff and MinionCnt is below MinionCap, adds the enemies named in Config.Data. It then
 * removes one stack of that buff. AddSpawned is skipped once the battle has ended.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    // Token: 0x020001CD RID: 461
    public class GeneralInstantSummon : Card
    {
        // Token: 0x06000B07 RID: 2823 RVA: 0x0003E454 File Offset: 0x0003C654
        public override async Task AreaHit(Unit source, Unit target)
        {
            // First throws if no enemy has summonPos -1.
            Buff troopNum = Battle.Instance.Enemies
                .First((Enemy e) => e.summonPos == -1).GetBuff("兵力");
            
            if (troopNum != null && Battle.Instance.MinionCnt < Battle.Instance.MinionCap)
            {
                await Battle.Instance.AddEnemy(Config.Data.GetSummonName(), Config.Data.GetSummonCnt(), this);
                // The stack is removed only after AddEnemy finishes.
                await troopNum.AddStack(-1);
            }
            
            if (Battle.Instance.PlayerState == BattleState.End) return;
            AddSpawned(source);
        }
    }
}
