/*
 * Changes ShotCap by the integer in Config.Data, shows that same amount on the player's view, and
 * fires a shot when GetShot is positive.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    // Token: 0x02000198 RID: 408
    public class ExtendShotCap : Card
    {
        // Token: 0x06000AA5 RID: 2725 RVA: 0x0003CB00 File Offset: 0x0003AD00
        public override async Task AreaHit(Unit source, Unit target)
        {
            Battle.Instance.ShotCap += int.Parse(Config.Data);
            // Only when the hero color is "道士" is the cap floored at 1.
            if (RunManager.Instance.HeroColor == "道士" && Battle.Instance.ShotCap < 1) Battle.Instance.ShotCap = 1;
            // The view receives the parsed Data amount even when the floor above raised the cap.
            Battle.Instance.Player.UnitView.AddShotCap(int.Parse(Config.Data));
            
            if (GetShot() > 0) await Battle.Instance.FireShot();
            AddSpawned(source);
        }
    }
}
