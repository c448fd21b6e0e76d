/*
 * Lets the player pick cards from hand and passes each pick to DragHand with true, walking from
 * the last pick to the first, then refreshes the hand layout.
 */
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    public class DragToTop : Discard
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            isSelected = false;
            SetHands();
            var targets = await GetHands();
            for (var i = targets.Count - 1; i >= 0; i--)
            {
                // isSelected is reset above; if it is still false after GetHands, each card is
                // taken out of Hand before it is dragged.
                if (!isSelected)
                {
                    Battle.Instance.Hand.Remove(targets[i]);
                }
                await Battle.Instance.DragHand(targets[i], true);
                if (Battle.Instance.PlayerState == BattleState.End)
                {
                    return;
                }
            }
            await Battle.Instance.RefreshHand(0.4f);
            AddSpawned(source);
        }
    }
}
