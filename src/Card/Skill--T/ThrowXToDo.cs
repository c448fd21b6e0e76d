/*
 * Lets the player pick cards from hand and plays each one at a random enemy.
 */
using System.Linq;
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    public class ThrowXToDo : DiscardToDo
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            isSelected = false;
            // Resets the selection state and hand limit before GetHands gathers the chosen cards.
            SetHands(0);
            var targets = await GetHands();
            // The combo modifier equals the number of picked cards; for example, three picks give
            // ComboModifier 3.
            ComboModifier = targets.Count;
            for (var i = targets.Count - 1; i >= 0; --i)
            {
                if (isSelected)
                {
                    // When isSelected is set after GetHands, each card is put back into Hand
                    // before UseFromHand plays it.
                    Battle.Instance.Hand.Add(targets[i]); 
                }

                targets[i].CardView.RefreshState = CardView.CardRefreshState.Used;
                // Each card picks its own random enemy index between 0 and the Enemies count.
                await Battle.Instance.UseFromHand(targets[i], Battle.Instance.Enemies[Utils.随机数(0, Battle.Instance.Enemies.Count)],
                    false);
                if (Battle.Instance.PlayerState == BattleState.End)
                {
                    return;
                }
            }
            // The hand is refreshed only once every card has been played; an ended battle returns
            // before this.
            await Battle.Instance.RefreshHand();
            AddSpawned(source);
        }
    }
}
