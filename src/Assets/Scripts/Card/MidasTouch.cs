/*
 * Turns every loaded ammo into the kind named by Config.Data. The player's buff for the first ammo
 * is removed, all entries are replaced, and the buff for the new first ammo is added before the
 * shot display refreshes.
 */
using Cysharp.Threading.Tasks;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class MidasTouch : Card
    {
        public override async Task AreaHit(Unit source,Unit target)
        {
            // With no ammo nothing changes, but the spawn is still recorded unless the battle has
            // ended.
            if (Battle.Instance.Ammos.Count > 0)
            {
                var ammo = Battle.Instance.Player.GetBuff(Battle.Instance.Ammos[0]);
                if (ammo != null)
                {
                    await Battle.Instance.Player.RemoveBuff(ammo);
                }
                for (int i = 0; i < Battle.Instance.Ammos.Count; i++)
                {
                    Battle.Instance.Ammos[i] =Config.Data;
                }
                if (Battle.Instance.Ammos.Count >= 1)
                {
                    await Battle.Instance.Player.AddBuff(Battle.Instance.Ammos[0]);
                }
                Battle.Instance.Player.UnitView.RefreshShot();
            }
            if (Battle.Instance.PlayerState == BattleState.End) { return; }
            AddSpawned(source);
        }
    }
   
}
