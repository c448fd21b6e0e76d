/*
 * Shows up to three random draw-pile cards, excluding those with the "底牌" keyword. The player
 * takes one into the hand, and it costs one less this turn.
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
	public class ChooseDeck : Card
	{
		public override async Task AreaHit(Unit source, Unit target)
		{
			List<CardInfo> drawPileShuffle = (from x in (from card in Battle.Instance.DrawPile
			where !KeywordHelper.HasKeyword(card, "底牌")
			select card).OrderBy(delegate(CardInfo x)
			{
				// Ordering by a fresh Random.value per card shuffles the candidates before the
				// first three are taken.
				float? num = new float?(UnityEngine.Random.value);
				return ((num != null) ? new float?(num.GetValueOrDefault()) : default(float?)).Value;
			})
			select x).Take(3).ToList<CardInfo>();
			string chooseText = DataManager.GetTextForCurLangById("选择1张牌抽取");
			DisplayManager.Instance.TitleText.text = chooseText;
			RunManager.Instance.IsTopUILocked = true;
			DisplayManager.Instance.CreateAndShow(drawPileShuffle, 1, false, 3, false, false, true, false, true, false);
			List<Card> cardChosen = await DisplayManager.Instance.PickComplete();
			RunManager.Instance.IsTopUILocked = false;
			// If nothing is chosen, no card moves and no spawn or shot follows.
			if (cardChosen.Count == 0)
			{
				return;
			}
			else
			{
				using (List<Card>.Enumerator enumerator = cardChosen.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						Card cardInfo = enumerator.Current;
						// Removes the first pile entry that matches the chosen card through
						// IsTheSame.
						await Utils.RemoveAndShuffle(Battle.Instance.DrawPile, Battle.Instance.DrawPile.First((CardInfo ci) => ci.IsTheSame(new CardInfo(cardInfo, false))));
					}
				}
				Card newCard = Battle.CreateCard(new CardInfo(cardChosen[0], false), true);
				newCard.Born(null);
				// A CostModifierCurTurn of -1 makes the drawn card one cheaper for the current
				// turn only.
				newCard.CostModifierCurTurn = -1;
				Vector3 point = Camera.main.ViewportToWorldPoint(new Vector3(0.5f, 0.5f));
				point.z = 10f;
				newCard.Spawn(point, null);
				newCard.CardView.Refresh(null, false, false);
				Battle.Instance.AddHand(newCard, false);
				await Battle.Instance.RefreshHand(0.4f, false);
				AddSpawned(source);
				if (GetShot() > 0)
				{
					await Battle.Instance.FireShot();
				}
			}
		}
	}

}
