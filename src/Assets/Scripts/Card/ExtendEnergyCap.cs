/*
 * Changes CostCap by the integer in Config.Data and keeps it at 1 or more. It then calls SetCost
 * with the unchanged current cost before the base AreaHit runs.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    // Token: 0x02000196 RID: 406
    public class ExtendEnergyCap : Card
    {
        // Token: 0x06000AA1 RID: 2721 RVA: 0x0003CA38 File Offset: 0x0003AC38
        public override async Task AreaHit(Unit source, Unit target)
        {
            Battle.Instance.CostCap += int.Parse(Config.Data);
            
            if (Battle.Instance.CostCap < 1) Battle.Instance.CostCap = 1;
            
            // CurCost is passed unchanged, so SetCost runs again under the new CostCap.
            Battle.Instance.SetCost(Battle.Instance.CurCost);
            await base.AreaHit(source, target);
        }
    }
}
