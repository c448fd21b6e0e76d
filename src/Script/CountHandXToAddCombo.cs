/*
 * Raises the card's Combo by the number of hand cards whose CardColor is either of two configured
 * color strings, computed when the card is used.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DeckBuildingGame
{
	public class CountHandXToAddCombo : Card
	{
		public override async Task Use(Unit source, Unit target = null, bool conduct = false)
		{
			// Starts from Config.Combo on every use, so counts never pile up across plays.
			this.Combo = Config.Combo + Battle.Instance.Hand.Count((Card c) => c.Config.CardColor == "诅咒" || c.Config.CardColor == "状态");
			await base.Use(source, target, conduct);
		}
	}

}
