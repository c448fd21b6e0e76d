/*
 * Ends the turn only when Battle.Instance.CanEndTurn is true; AddSpawned and the shot when GetShot
 * is positive run either way.
 */
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    public class EndTurn : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            if (Battle.Instance.CanEndTurn)
            {
                Battle.Instance.TurnEnd();
            }
            AddSpawned(source);
            if (GetShot() > 0)
            {
                await Battle.Instance.FireShot();
            }
        }
    }
}
