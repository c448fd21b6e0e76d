/*
 * Damage grows with the number of cards carrying a given tag across hand, draw pile and discard
 * pile. Use counts them into ancestorCnt, and BaseDamage reads that stored count. AltDamage
 * recounts live for the preview, so the two counts can differ.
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
	public class CountHandAncestorToAddDamage : Card
	{
		public override async Task Use(Unit source, Unit target = null, bool conduct = false)
		{
			// Hand cards are checked through their own Config, while pile entries are only ids, so
			// each is looked up through DataManager to read its tag.
			this.ancestorCnt = Battle.Instance.Hand.Count((Card c) => StringHelper.IsValidTag("先祖牌", c.Config.Tag)) + Battle.Instance.DrawPile.Count((CardInfo c) => StringHelper.IsValidTag("先祖牌", DataManager.Instance.Get<Card_>(c.Id, true).Tag)) + Battle.Instance.DiscardPile.Count((CardInfo c) => StringHelper.IsValidTag("先祖牌", DataManager.Instance.Get<Card_>(c.Id, true).Tag));
			// The count is assigned before awaiting base.Use so it is already in place during that
			// call.
			await base.Use(source, target, conduct);
		}

		public override int AltDamage(int baseDamage, Unit target, int ammoOrder = 1)
		{
			if (Battle.Instance == null || Battle.Instance.PlayerState == BattleState.End)
			{
				return base.AltDamage(baseDamage, target, ammoOrder);
			}
			// The preview leaves this card out of the hand count; e.g. 2 other tagged hand cards,
			// 1 in the draw pile, none discarded, Data "3" adds 9.
			return base.AltDamage(baseDamage + (Battle.Instance.Hand.Count((Card c) => c != this && StringHelper.IsValidTag("先祖牌", c.Config.Tag)) + Battle.Instance.DrawPile.Count((CardInfo c) => StringHelper.IsValidTag("先祖牌", DataManager.Instance.Get<Card_>(c.Id, true).Tag)) + Battle.Instance.DiscardPile.Count((CardInfo c) => StringHelper.IsValidTag("先祖牌", DataManager.Instance.Get<Card_>(c.Id, true).Tag))) * int.Parse(Config.Data), target, ammoOrder);
		}

		public override int BaseDamage(Unit source, Unit target)
		{
			return Mathf.FloorToInt((float)Mul * ((float)((Config.Atk >= 0) ? Config.Atk : Config.HPDec) + (float)(this.ancestorCnt * int.Parse(Config.Data))));
		}

		/// <summary>
		/// Stays zero until Use runs, so BaseDamage adds no tag bonus before the first play.
		/// </summary>
		private int ancestorCnt;
	}

}
