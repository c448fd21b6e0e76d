/*
 * The card can be played only when no other card in hand has the "攻击" tag; otherwise the base
 * CanAfford result decides.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public class NoAtkToUse : Card
    {
        public override bool CanAfford()
        {
            bool baseResult = base.CanAfford();
            bool haveAtkCard = false;
            foreach (var card in Battle.Instance.Hand)
                if (card != this && StringHelper.IsValidTag("攻击",card.Config.Tag))
                    haveAtkCard = true;
            if (haveAtkCard)
                return false;
            return baseResult;
        }
    }
}
