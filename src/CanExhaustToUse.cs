/*
 * Affordable only with enough other eligible hand cards to exhaust, in addition to the base check.
 */
namespace DeckBuildingGame
{
	public class CanExhaustToUse : Card
	{
		public override bool CanAfford()
		{
			var can = base.CanAfford();
			var cnt = 0;
			foreach (var card in Battle.Instance.Hand)
			{
				// Cards with the "底牌" keyword never count. "脏牌" counts curse and status cards, an
				// empty tag counts every card, and any other tag must match.
				if (card == this || KeywordHelper.HasKeyword(card.Config.Keyword, "底牌"))
				{
					continue;
				}
				if (Config.TargetedTag == "脏牌")
				{
					if (card.Config.CardColor == "诅咒" || card.Config.CardColor == "状态")
					{
						cnt++;
					}
				}
				else if (string.IsNullOrEmpty(Config.TargetedTag) || StringHelper.IsValidTag(Config.TargetedTag, card.Config.Tag))
				{
					cnt++;
				}
			}
			// With Data 2 and only one eligible card, the card is unaffordable.
			if (cnt < int.Parse(Config.Data))
			{
				return false;
			}
			return can;
		}
	}
}
