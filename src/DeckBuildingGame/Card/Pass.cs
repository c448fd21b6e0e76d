/*
 * Using this card does nothing: Use has an empty body, so none of the base Use steps run.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class Pass : Card
    {
        public override async Task Use(Unit source, Unit target = null, bool conduct = false)
        {
        }
    }
}
