/*
 * After each use, puts a copy of this card into hand whose CostModifierCurTurn is one higher than
 * this card's own.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class Pursuit :  Card
    {
        public override async Task AfterUse(Unit source, Unit target, bool conduct = false)
        {
            await base.AfterUse(source, target);
            //生成一张一样的牌
            var pickCard = Battle.CreateCard(new CardInfo(this));
            pickCard.Born();
            // Example: a card with modifier 0 makes a copy with 1, and that copy would make one
            // with 2.
            pickCard.CostModifierCurTurn = CostModifierCurTurn + 1;
            Vector3 cardPos = Camera.main.ViewportToWorldPoint(new Vector3(0.5f, 0.5f));
            cardPos.z = 10f;
            pickCard.Spawn(cardPos);
            pickCard.CardView.Refresh();
            Battle.Instance.Hand.Add(pickCard);
            await Battle.Instance.RefreshHand();
        }
    }
}
