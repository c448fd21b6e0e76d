/*
 * Works like the permanent cost change but writes CostModifierCurTurn, so the change applies to
 * the current turn. It plays the "冻伤" or "背水一战" particle effect on changed cards for matching card
 * ids. SetHands marks which hand cards can be selected before GetHands waits for the pick.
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
	public class CostModifierCurTurn : Discard
	{
		public override async Task AreaHit(Unit source, Unit target)
		{
			isSelected = false;
			int costDelta = int.Parse(this.Config.Data);
			this.SetHands((costDelta < 0) ? -1 : 1);
			List<Card> targets_ = await this.GetHands();
			for (int i = targets_.Count - 1; i >= 0; i--)
			{
				if (TypeHelper.CardName(targets_[i].Config.Type) != "CostXToDo" && targets_[i].BaseCost() != -1 && !string.IsNullOrEmpty(this.Config.Data))
				{
					if (costDelta == 0)
					{
						// Zero sets the turn modifier so that base cost plus both modifiers sums
						// to zero.
						targets_[i].CostModifierCurTurn = -targets_[i].BaseCost() - targets_[i].CostModifier;
					}
					else if (costDelta > 7770)
					{
						int baseCost = targets_[i].BaseCost();
						// Values above 7770 roll a random turn modifier with an exclusive upper
						// bound. Data 7773 with base cost 2 rolls from -2 to 1, giving a cost of 0
						// to 3 before other modifiers.
						targets_[i].CostModifierCurTurn += UnityEngine.Random.Range(-1 * baseCost, costDelta - 7769 - baseCost);
					}
					else
					{
						targets_[i].CostModifierCurTurn += StringHelper.DataCnt(Config.Data);
					}
					targets_[i].CardView.Refresh(null, false, false);
					if (this.Id == "冻伤效果")
					{
						targets_[i].CardView.transform.Find("冻伤").GetComponent<ParticleSystem>().Play();
					}
					if (this.Id == "背水一战减费" || this.Id == "背水一战减费+")
					{
						targets_[i].CardView.transform.Find("背水一战").GetComponent<ParticleSystem>().Play();
					}
				}
				// Selected cards go back from the selection set into the hand.
				if (isSelected)
				{
					Battle.Instance.Hand.Add(targets_[i]);
					HandSelectionManager.Instance.selectedCards.Remove(targets_[i]);
				}
				if (Battle.Instance.PlayerState == BattleState.End)
				{
					return;
				}
			}
			await Battle.Instance.RefreshHand(0.08f, false);
			AddSpawned(source);
		}

		public override void SetHands(int isCostModifier = 0)
		{
			using (List<Card>.Enumerator enumerator = Battle.Instance.Hand.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					Card card = enumerator.Current;
					// "底牌" cards are locked when raising costs. When lowering, they are locked
					// here but fall through to the checks below, which may unlock them again.
					if (KeywordHelper.HasKeyword(card.Config.Keyword, "底牌"))
					{
						Debug.Log("底牌1");
						if (isCostModifier == 1)
						{
							Debug.Log("底牌加");
							card.CardView.CanSelect = false;
							continue;
						}
						else
						{
							Debug.Log("底牌减");
							card.CardView.CanSelect = false;
						}
					}
					if (isCostModifier != 0)
					{
						// Cost-changing modes exclude X-cost cards and cards with base cost -1.
						// Lowering also excludes cards already at cost 0.
						if (card.BaseCost() == -1 || TypeHelper.CardName(card.Config.Type) == "CostXToDo")
						{
							card.CardView.CanSelect = false;
							continue;
						}
						if (isCostModifier == -1 && card.GetCost(false) == 0)
						{
							card.CardView.CanSelect = false;
							continue;
						}
					}
					if (Config.TargetedTag == "脏牌")
					{
						if (card.Config.CardColor == "诅咒" || card.Config.CardColor == "状态")
						{
							card.CardView.CanSelect = true;
						}
						else
						{
							card.CardView.CanSelect = false;
						}
					}
					else if (Config.TargetedTag == "没升级过的")
					{
						if (card.Config.CardColor == "诅咒" || card.Config.CardColor == "状态" || card.Config.CardColor == "中立")
						{
							card.CardView.CanSelect = false;
						}
						else
						{
							// Under "没升级过的", ids containing '+' stay unselectable unless tagged
							// "古董". Cards coloured "诅咒", "状态" or "中立" never qualify.
							if (card.Id.Contains('+'))
							{
								string[] tag = card.Config.Tag;
								if (tag == null || !tag.Contains("古董"))
								{
									card.CardView.CanSelect = false;
									continue;
								}
							}
							card.CardView.CanSelect = true;
						}
					}
					else if (string.IsNullOrEmpty(Config.TargetedTag) || StringHelper.IsValidTag(Config.TargetedTag, card.Config.Tag) || StringHelper.IsValidTag(Config.TargetedTag, new string[]
					{
						card.Config.Weapon
					}))
					{
						// An empty TargetedTag allows every remaining card, while a set one must
						// match the card's tags or its weapon.
						card.CardView.CanSelect = true;
					}
					else
					{
						card.CardView.CanSelect = false;
					}
				}
			}
		}
	}

}
