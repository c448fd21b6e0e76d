/*
 * Runs the base area hit and pays Config.Data crystals at the target's old position when the hit
 * changes Kills.
 */
using Cysharp.Threading.Tasks;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class HeadHunter : Card
    {
        public override async Task AreaHit(Unit source,Unit target)
        {
            var tempKill=Kills;
            // The position is captured before the hit so the reward appears where the target
            // stood; a null or already dead target gives Vector3.zero.
            var pos = target == null || !target.Alive() ? Vector3.zero : target.UnitView.OldPosition;
            Debug.Log("pos = " + pos);
            await base.AreaHit(source, target);
            if (tempKill != Kills)
            {
                RunManager.Instance.SetCrystal(int.Parse(Config.Data), pos);
            }
        }
    }
   
}
