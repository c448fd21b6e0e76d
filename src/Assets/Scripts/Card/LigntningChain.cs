/*
 * Passes AreaHit straight to the base Card with no change to its behaviour.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class LigntningChain : Card
    {

        public override Task AreaHit(Unit source, Unit target)
        {
            return base.AreaHit(source, target);
        }
    }
}
