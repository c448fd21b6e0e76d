/*
 * Lets the player pick hand cards and permanently shifts their cost by Config.Data, or sets it to
 * zero when the data is 0. The sign of the data chooses the selection rules for raising or
 * lowering cost. Cards of CostXToDo type or with base cost -1 keep their cost.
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
	public class CostModifier : Discard
	{
		public override async Task AreaHit(Unit source, Unit target)
		{
			this.isSelected = false;
			int costDelta = int.Parse(Config.Data);
			SetHands((costDelta < 0) ? -1 : 1);
			List<Card> targets_ = await GetHands();
			Debug.Log("targets.count = " + targets_.Count.ToString());
			for (int i = targets_.Count - 1; i >= 0; i--)
			{
				if (TypeHelper.CardName(targets_[i].Config.Type) != "CostXToDo" && targets_[i].BaseCost() != -1)
				{
					if (costDelta == 0)
					{
						// Setting CostModifier to minus BaseCost minus CostModifierCurTurn makes
						// the three sum to zero.
						targets_[i].CostModifier = -targets_[i].BaseCost() - targets_[i].CostModifierCurTurn;
					}
					else
					{
						targets_[i].CostModifier += StringHelper.DataCnt(this.Config.Data);
					}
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
