/*
 * Lets the player pick hand cards and doubles each one's current cost by rewriting CostModifier.
 * X-cost cards and cards with base cost -1 are left unchanged.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DeckBuildingGame
{
	public class CostMultiplier : Discard
	{
		public override async Task AreaHit(Unit source, Unit target)
		{
			this.isSelected = false;
			SetHands(1);
			List<Card> targets_ = await GetHands();
			Debug.Log("targets.count = " + targets_.Count.ToString());
			for (int i = targets_.Count - 1; i >= 0; i--)
			{
				if (TypeHelper.CardName(targets_[i].Config.Type) != "CostXToDo" && targets_[i].BaseCost() != -1)
				{
					// For example, base 2, turn modifier 1 and GetCost 3 give CostModifier 3, so
					// base plus both modifiers becomes 6.
					targets_[i].CostModifier = targets_[i].GetCost(false) * 2 - targets_[i].BaseCost() - targets_[i].CostModifierCurTurn;
					targets_[i].CardView.Refresh(null, false, false);
				}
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
			await Battle.Instance.RefreshHand(0.4f, false);
			AddSpawned(source);
		}
	}

}
