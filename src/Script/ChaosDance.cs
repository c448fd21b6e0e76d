/*
 * Plays cards straight from the draw pile. Up to int.Parse(Config.Data) times, it takes the next
 * card, optionally filtered by Config.Data2, moves it into the hand and uses it through
 * Battle.Instance.UseFromHand. The 使用乱舞 flag stays set for the whole run.
 */
using System;
using System.Threading.Tasks;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DeckBuildingGame
{
	public class ChaosDance : Card
	{
		public override async Task AreaHit(Unit source, Unit target)
		{
			Battle.Instance.使用乱舞 = true;
			int idx = 0;
			int num;
			int i = 0;
			while (i < int.Parse(Config.Data))
			{
				if (idx >= Battle.Instance.DrawPile.Count)
				{
					break;
				}
				if (!string.IsNullOrEmpty(Config.Data2))
				{
					Card_ card = DataManager.Instance.Get<Card_>(Battle.Instance.DrawPile[idx].Id, true);
					string data = Config.Data2;
					if (!(data == "召唤物"))
					{
						if (data == "弩箭")
						{
							// The filters scan forward for a "弩箭" weapon card or a "召唤物" tag,
							// stopping at the last pile index even if that card does not match.
							while (idx < Battle.Instance.DrawPile.Count - 1 && card.Weapon != "弩箭")
							{
								num = idx + 1;
								idx = num;
								card = DataManager.Instance.Get<Card_>(Battle.Instance.DrawPile[idx].Id, true);
							}
						}
					}
					else
					{
						while (idx < Battle.Instance.DrawPile.Count - 1 && !StringHelper.IsValidTag("召唤物", card.Tag))
						{
							num = idx + 1;
							idx = num;
							card = DataManager.Instance.Get<Card_>(Battle.Instance.DrawPile[idx].Id, true);
						}
					}
				}
				// Without "不知疲倦" the last card in the pile is never taken; with 3 cards, idx must
				// be 0 or 1.
				if (idx >= Battle.Instance.DrawPile.Count - (RunManager.Instance.HasEffect("不知疲倦") ? 0 : 1))
				{
					break;
				}
				CardInfo cardInfo = Battle.Instance.DrawPile[idx];
				if (cardInfo != null && Battle.Instance.PlayerState != BattleState.End)
				{
					if (Anim != null)
					{
						await Anim;
					}
					Card card2 = Battle.CreateCard(cardInfo, true);
					card2.Born(null);
					card2.Spawn(Battle.Instance.DrawFromPosition.position, null);
					if (card2 is CostXToDo)
					{
						card2.CostAfterUse(Battle.Instance.CurCost);
					}
					await Utils.RemoveAtAndShuffle(Battle.Instance.DrawPile, idx);
					Battle.Instance.Hand.Add(card2);
					card2.CardView.RefreshState = CardView.CardRefreshState.Used;
					// Targets a random enemy, or none when no enemies remain or summons are being
					// played.
					await Battle.Instance.UseFromHand(card2, (Battle.Instance.Enemies.Count == 0 || Config.Data2 == "召唤物") ? null : Battle.Instance.Enemies[Utils.随机数(0, Battle.Instance.Enemies.Count)], false, true, false);
					// Stepping back cancels the increment below, so the same slot, now holding a
					// different card after the removal, is examined next.
					num = idx - 1;
					idx = num;
				}
				num = idx + 1;
				idx = num;
				num = i + 1;
				i = num;
			}
			if (GetShot() > 0)
			{
				await Battle.Instance.FireShot();
			}
			AddSpawned(source);
			Battle.Instance.使用乱舞 = false;
		}
	}

}
