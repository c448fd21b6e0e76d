/*
 * Sets Battle.NullMinded even if the battle has already ended. After that, unless the battle has
 * ended, it records the spawn and fires a shot when GetShot() is positive.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class NullMind : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            //当前累计，等待下次开枪触发
            Battle.Instance.NullMinded = true;
            
            if (Battle.Instance.PlayerState == BattleState.End) return;
            AddSpawned(source);
            if (GetShot() > 0)
                await Battle.Instance.FireShot();
        }
    }
}
