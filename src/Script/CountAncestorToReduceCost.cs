/*
 * Lowers this card's cost by one for each "先祖牌"-tagged card in the draw pile, discard pile and
 * hand, never below zero. Cost 3 with 4 such cards becomes 0.
 */
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DeckBuildingGame
{
	public class CountAncestorToReduceCost : Card
	{
		public int GetAncestorCnt()
		{
			int ancestorCnt = 0;
			// Outside a battle, or once it has ended, no discount applies.
			if (Battle.Instance == null || Battle.Instance.PlayerState == BattleState.End)
			{
				return ancestorCnt;
			}
			foreach (CardInfo cardInfo in Battle.Instance.DrawPile)
			{
				if (StringHelper.IsValidTag("先祖牌", DataManager.Instance.Get<Card_>(cardInfo.Id, true).Tag))
				{
					ancestorCnt++;
				}
			}
			foreach (CardInfo cardInfo2 in Battle.Instance.DiscardPile)
			{
				if (StringHelper.IsValidTag("先祖牌", DataManager.Instance.Get<Card_>(cardInfo2.Id, true).Tag))
				{
					ancestorCnt++;
				}
			}
			foreach (Card card in Battle.Instance.Hand)
			{
				// The card itself is skipped, so its own tag never discounts it.
				if (StringHelper.IsValidTag("先祖牌", card.Config.Tag) && card != this)
				{
					ancestorCnt++;
				}
			}
			return ancestorCnt;
		}

		public override int GetCost(bool isShowingDiffWeapon = false)
		{
			return Mathf.Max(0, base.GetCost(isShowingDiffWeapon) - this.GetAncestorCnt());
		}
	}

}
