/*
 * Re-prices the hand after the player picks cards. Every unpicked card has its cost doubled for
 * this turn, and each picked card has its cost set to zero or shifted by Config.Data.
 */
using System.Linq;
using TMPro;
using System.Collections.Generic;
using System.Threading.Tasks;
using DeckBuildingGame;

namespace DeckBuildingGame
{
    public class GiveAndTake : Discard
    {
        public override async Task AreaHit(Unit source,Unit target)
        {
            isSelected =false;
            SetHands();
            var hands = await GetHands();
            foreach (var handcard in Battle.Instance.Hand)
            {
                // CostXToDo cards and cards with base cost -1 are skipped. The new value makes
                // BaseCost + CostModifier + CostModifierCurTurn equal twice GetCost; for example,
                // base 2, modifier 0 and GetCost 2 give CostModifierCurTurn 2.
                if(!hands.Contains(handcard) && TypeHelper.CardName(handcard.Config.Type) != "CostXToDo" && handcard.BaseCost() != -1){
                    handcard.CostModifierCurTurn = handcard.GetCost() * 2 - handcard.BaseCost() - handcard.CostModifier;
                    handcard.CardView.Refresh();
                }
            }
            for (int i = hands.Count - 1; i >= 0; i--)
            {
                if (TypeHelper.CardName(hands[i].Config.Type) != "CostXToDo" && hands[i].BaseCost() != -1 && !string.IsNullOrEmpty(Config.Data))
                {
                    var cara=int.Parse(Config.Data);
                    // A Data value of 0 makes BaseCost + CostModifier + CostModifierCurTurn sum to
                    // zero. Any other value is added, so -1 makes the card one cheaper; a
                    // non-numeric Data makes int.Parse throw.
                    if(cara == 0)
                    {
                        hands[i].CostModifierCurTurn = 0 - hands[i].BaseCost()-hands[i].CostModifier;
                    }
                    else
                    {
                        hands[i].CostModifierCurTurn += cara;
                    }
                    hands[i].CardView.Refresh();
                }
                if (isSelected)
                {
                    Battle.Instance.Hand.Add(hands[i]);
                    HandSelectionManager.Instance.selectedCards.Remove(hands[i]);
                }
                if(Battle.Instance.PlayerState == BattleState.End) { return; }
            }
            await Battle.Instance.RefreshHand(0.4f);
            AddSpawned(source);


        }
    }
}
