/*
 * Lets the player pick cards from the hand and locks them. A locked card cannot be picked again,
 * and this card can be afforded only while an unlocked card is in the hand.
 */
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class LockDown : Discard
    {
        public override async Task AreaHit(Unit source,Unit target)
        {
            isSelected =false;
            SetHands();
            var hands = await GetHands();
            Debug.Log("targets.count = " + hands.Count);

            for (int i= hands.Count-1;i>=0;i--) 
            {
                // Picked cards are handled from last to first. When isSelected is set, each goes
                // back into Battle.Instance.Hand and leaves selectedCards.
                hands[i].IsLocked = true;
                hands[i].CardView.Refresh();
                if (isSelected)
                {
                    Battle.Instance.Hand.Add(hands[i]);
                    HandSelectionManager.Instance.selectedCards.Remove(hands[i]);
                }
                if (Battle.Instance.PlayerState == BattleState.End) { return; }

            }
            await Battle.Instance.RefreshHand(0.4f);
            AddSpawned(source);
        }
        public override void SetHands(int isCostModifier=0)
        {
            base.SetHands(isCostModifier);
            foreach (var handcard in Battle.Instance.Hand)
            {
                if (handcard.IsLocked)
                {
                    // This runs after the base setup, so it overrides any selectability the base
                    // gave to locked cards.
                    handcard.CardView.CanSelect = false;
                }
            }
        }
        public override bool CanAfford()
        {
            if (!base.CanAfford())
            {
                return false;
            }
            // An empty hand, or one holding only locked cards, makes this card unaffordable.
            foreach (var handcard in Battle.Instance.Hand)
            {
                if (!handcard.IsLocked)
                {
                    return true;
                }
            }
            return false;
        }
    }
   
}
