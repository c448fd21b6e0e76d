/*
 * Stores the energy spent when played and multiplies each follow-up card's Combo by it, plus one
 * with "扭曲". Cost 3 and Combo 2 give 8 with the buff.
 */
using System;
using System.Threading.Tasks;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DeckBuildingGame
{
	public class CostXToDo : Card
	{
		public override async Task Educate(Card son)
		{
			await base.Educate(son);
			Card card = son;
			int num = card.Combo;
			int num2 = this.ComboModifier;
			int num3;
			if (Battle.Instance.Player.GetBuff("扭曲") == null)
			{
				num3 = 0;
			}
			else
			{
				num3 = 1;
			}
			card.Combo = num * (num2 + num3);
		}

		public override int CostAfterUse(int curCost)
		{
			ComboModifier = curCost;
			return 0;
		}

		public int ComboModifier;
	}

}
