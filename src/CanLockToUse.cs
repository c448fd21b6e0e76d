/*
 * Affordable only when another unlocked card is in hand and the base check passes.
 */
namespace DeckBuildingGame
{
    public class CanLockToUse : Card
	{
		public override bool CanAfford()
		{
			var can = base.CanAfford();
			var flag = false;
			foreach (var card in Battle.Instance.Hand)
			{
				if (card != this && !card.IsLocked)
				{
					flag = true;
				}
			}
			if (!flag)
			{
				return false;
			}
			return can;
		}
	}
}
