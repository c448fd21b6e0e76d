/*
 * Changes the battle's CharmCap by the integer in Config.Data, clamped between 0 and the count of
 * SummonPositions. It shows only the applied change on the player's view, then fires a shot when
 * GetShot is positive.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    // Token: 0x02000195 RID: 405
    public class ExtendCharmCap : Card
    {
        // Token: 0x06000A9F RID: 2719 RVA: 0x0003C9E0 File Offset: 0x0003ABE0
        public override async Task AreaHit(Unit source, Unit target)
        {
            int oldCap = Battle.Instance.CharmCap;
            Battle.Instance.CharmCap += int.Parse(Config.Data);
            Battle.Instance.CharmCap = Mathf.Clamp(Battle.Instance.CharmCap, 0, Battle.Instance.SummonPositions.Count);
            // Uses the clamped difference: with cap 3, four positions and Data 2, the cap becomes
            // 4 and the view gets 1.
            Battle.Instance.Player.UnitView.AddCharmCap(Battle.Instance.CharmCap - oldCap, false);
            
            if (GetShot() > 0) await Battle.Instance.FireShot();
            AddSpawned(source);
        }
    }
}
