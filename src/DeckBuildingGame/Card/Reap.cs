/*
 * Raises the player's MaxHp by Config.Data whenever a hit turns a living target dead, then
 * refreshes the HP display.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace DeckBuildingGame
{
    public class Reap : Card
    {
        public override async Task Hit(Unit source, Unit target)
        {
            // Alive is read before the hit, so hitting a target that is already dead gives no
            // MaxHp.
            bool wasAlive = target.Alive();
            await base.Hit(source, target);

            if (wasAlive && !target.Alive())
            {
                Battle.Instance.Player.MaxHp += int.Parse(Config.Data);
                await Battle.Instance.Player.UnitView.UpdateHp();
            }
        }
    }
}
