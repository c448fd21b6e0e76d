/*
 * Resets the magazine after the base AreaHit. It empties the shots and drops ShotCap to 1, then
 * raises the cap back to 5 one slot at a time with 50 ms pauses. Finally it loads
 * RunManager.InitialShot rounds of "石弹", 100 ms apart.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class Renew : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            await base.AreaHit(source, target);
            // deltaShot is negative for any cap above 1; for example, cap 6 gives -5, and the view
            // removes those slots in one call.
            int deltaShot = 1-Battle.Instance.ShotCap;
            Battle.Instance.ShotCap = 1;
            await Battle.Instance.SetShot(0, false, true);
            await Task.Delay(50);
            Battle.Instance.Player.UnitView.AddShotCap(deltaShot);
            await Task.Delay(50);
            for (int i = 1; i < 5; i++)
            {
                Battle.Instance.ShotCap++;
                Battle.Instance.Player.UnitView.AddShotCap(1);
                await Task.Delay(50);

            }
            for (int i = 0; i < RunManager.Instance.InitialShot; i++)
            {
                await Battle.Instance.SetShot(Battle.Instance.CurShot + 1, false, false);
                await Battle.Instance.LoadShot("石弹", false);
                await Task.Delay(100);
            }


        }
    }
}
