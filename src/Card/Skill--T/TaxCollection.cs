/*
 * After the base hit, deducts tax crystals and adds them as "税款" stacks to every enemy carrying
 * that buff.
 */
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class TaxCollection : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            var point = Vector3.zero;
            if (Battle.Instance.Player == null || !Battle.Instance.Player.Alive())
            {
            }
            else
            {
                point = Battle.Instance.Player.UnitView.OldPosition;
            }
            await base.AreaHit(source, target);
            var tax = int.Parse(Config.Data);
            // The tax is capped at the crystals held: Data 10 with 6 crystals gives a tax of 6.
            if (RunManager.Instance.Crystal < tax)
            {
                tax = RunManager.Instance.Crystal;
            }
            if (tax > 0)
            {
                // Crystals are taken once, even if no enemy has the buff.
                RunManager.Instance.SetCrystal(-tax);
                var targetEnemies = Battle.Instance.Enemies.Where(e => e.GetBuff("税款") != null).ToList();
                foreach (var enemy in targetEnemies)
                {
                    await enemy.GetBuff("税款").AddStack(tax);
                    // Bounty grows by the tax for each enemy, so a tax of 6 with two taxed enemies
                    // adds 12.
                    Battle.Instance.Bounty += tax;
                }
            }
        }
    }
}
