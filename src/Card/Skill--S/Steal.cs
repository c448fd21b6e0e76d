/*
 * Grants crystals equal to the integer in Config.Data, anchored at the target's position, before
 * the base hit logic runs.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class Steal : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            // A null or dead target makes the crystal gain appear at Vector3.zero instead.
            var pos = target != null && target.Alive() ? target.UnitView.OldPosition : Vector3.zero;
            // int.Parse throws FormatException if Config.Data is not a plain integer.
            RunManager.Instance.SetCrystal(int.Parse(Config.Data), pos);
            Debug.Log("pos = " + pos);
            await base.AreaHit(source, target);
        }
    }
}
