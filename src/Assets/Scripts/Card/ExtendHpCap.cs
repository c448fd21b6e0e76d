/*
 * Changes the run's max HP by the integer in Config.Data through RunManager and waits for the
 * player's HP display to update. It stops if the battle has ended; otherwise it records the spawn
 * and fires a shot when GetShot is positive.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    // Token: 0x02000197 RID: 407
    public class ExtendHpCap : Card
    {
        // Token: 0x06000AA3 RID: 2723 RVA: 0x0003CAA8 File Offset: 0x0003ACA8
        public override async Task AreaHit(Unit source, Unit target)
        {
            await RunManager.Instance.SetMaxHp(int.Parse(Config.Data));
            await Battle.Instance.Player.UnitView.UpdateHp();
            
            // This check follows the HP change.
            if (Battle.Instance.PlayerState == BattleState.End) return;
            
            AddSpawned(source);
            if (GetShot() > 0) await Battle.Instance.FireShot();
        }
    }
}
