/*
 * Lets the "大蛤蟆" enemy eat a random non-"底牌" card from the hand. The card is licked, flown to the
 * toad, destroyed and recorded in ConsumePile, and it adds one "吞牌" stack. Nothing is eaten unless
 * such a toad with a view is in play.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DeckBuildingGame
{
	public class Consume : Card
	{
		public override async Task AreaHit(Unit source, Unit target)
		{
			bool hasUnconsumableCard = Battle.Instance.Hand.Any((Card c) => KeywordHelper.HasKeyword(c.Config.Keyword, "底牌"));
			// When any "底牌" card is in the hand, at least two cards are required; otherwise one is
			// enough.
			if (Battle.Instance.Hand.Count > (hasUnconsumableCard ? 1 : 0))
			{
				List<Card> normalCards = (from c in Battle.Instance.Hand
				where !KeywordHelper.HasKeyword(c.Config.Keyword, "底牌")
				select c).ToList<Card>();
				Card randCard = normalCards[UnityEngine.Random.Range(0, normalCards.Count)];
				Enemy toad = Battle.Instance.Enemies.FirstOrDefault((Enemy e) => e.Id == "大蛤蟆");
				if (toad != null && toad.UnitView != null)
				{
					toad.UnitView.LickCard(randCard.CardView.transform.position);
					await TaskHelper.Wait(0.15f);
					// The hand refresh below is not awaited, so the fly animation starts at once
					// from the card's current position.
					Battle.Instance.Hand.Remove(randCard);
					Battle.Instance.RefreshHand(0.4f, false);
					RunManager.Instance.CardFly(randCard.CardView.transform.position, toad.UnitView.GetPoint("Hit", false) + new Vector3(0f, 0f, -0.1f), randCard);
					UnityEngine.Object.Destroy(randCard.CardView.gameObject);
					Battle.Instance.ConsumePile.Add(new CardInfo(randCard, false));
					await toad.GetBuff("吞牌").AddStack(1);
					await TaskHelper.Wait(0.15f);
				}
			}
			if (Battle.Instance.PlayerState != BattleState.End)
			{
				AddSpawned(source);
			}
		}
	}

}
