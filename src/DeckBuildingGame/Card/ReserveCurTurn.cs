/*
 * A variant of Reserve that marks picked hand cards with IsReservedCurTurn and changes no costs.
 * SetHands makes cards that are already reserved, or have the "保留" keyword, unselectable, and
 * GetHands awaits the choice. Picked cards are added back to Hand only when isSelected is set,
 * then the hand is refreshed and the state returns to Normal after 0.3 s.
 */
using System.Threading.Tasks;
using System.Linq;
using UnityEngine;

namespace DeckBuildingGame
{
    public class ReserveCurTurn : Discard
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            isSelected = false;
            SetHands();
            var hands = await GetHands();
            // For a card Id containing "节约材料", this check only adds a log line with the number of
            // picked cards.
            if (Id.Contains("节约材料"))
            {
                Debug.Log("targets count is : " + hands.Count);
            }
            foreach (var card in hands)
            {
                card.IsReservedCurTurn = true;
                card.CardView.Refresh();
            }
            // Iterating from the end adds the picked cards back in reverse order; the loop stops
            // early if the battle ends.
            for (int i = hands.Count - 1; i >= 0; i--)
            {
                if (isSelected)
                {
                    Battle.Instance.Hand.Add(hands[i]);
                }

                if (Battle.Instance.PlayerState == BattleState.End) return;
            }

            Battle.Instance.RefreshHand();
            await TaskHelper.Wait(0.3f);
            Battle.Instance.PlayerState = BattleState.Normal;
            AddSpawned(source);
        }

        public override void SetHands(int isCostModifier = 0)
        {
            base.SetHands(isCostModifier);
            foreach (var card in Battle.Instance.Hand)
            {
                if (card.CardView.CanSelect)
                {
                    if (card.IsReservedCurTurn || card.IsReservedCurDraw || KeywordHelper.HasKeyword(card.Config.Keyword, "保留"))
                    {
                        Debug.Log(card.IsReservedCurDraw+", "+card.IsReservedCurTurn+", "
                        +KeywordHelper.HasKeyword(card.Config.Keyword, "保留"));
                        card.CardView.CanSelect = false;
                    }
                }
            }
        }
    }
}
