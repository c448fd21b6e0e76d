/*
 * BuryCard first hits its own source, then gathers hand cards through SetHands(0) and GetHands,
 * lifts them out of the hand and applies a per-card effect chosen by Config.Data. Buried cards
 * with the "被掩埋时打出" keyword play a bury variant and are discarded or exhausted; the others return
 * to the draw pile. Each burial advances "埋N张牌" buff counters. A draw mode then draws cards, and
 * the hand is refreshed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DeckBuildingGame;
using DG.Tweening;
using UnityEngine;

namespace DeckBuildingGame
{
	public class BuryCard : Discard
	{
		public override async Task AreaHit(Unit source, Unit target)
		{
			await Hit(source, source);
			// Stops if the self-hit ended the battle.
			if (Battle.Instance.PlayerState == BattleState.End)
			{
				return;
			}
			SetHands(0);
			var targets = await GetHands();
			var tasks = new List<Task>();

			string targetu = "";
			int valu = 0;
			if(Config.Data != null)
			{
				// The first two characters of Data pick the mode and the rest is the value, 0 when
				// it is not an integer: "费用-1" gives cost mode with -1.
				targetu = Config.Data.Substring(0,2) == "费用" ? "cost" :
						  Config.Data.Substring(0,2) == "护甲" ? "armor" :
						  Config.Data.Substring(0,2) == "升级" ? "upgrade" :
						  Config.Data.Substring(0,2) == "抽牌" ? "use" : "";
				valu = int.TryParse(Config.Data.Substring(2), out var i) ? i:0;
			}
			
			// Burning stays set while the lift animations run; they run in parallel and are
			// awaited together before it is cleared.
			Battle.Instance.Burning = true;
			SfxManager.Instance.PlaySfx("弃牌", false);
			for (var i = targets.Count - 1; i >= 0; i--)
			{
				if (isSelected)
				{
					continue;
				}
				Battle.Instance.Hand.Remove(targets[i]);
				tasks.Add(targets[i].CardView.MoveTo(
					targets[i].CardView.transform.position + new Vector3(0, 2, 0),
					targets[i].CardView.transform.rotation,
					0.4f,
					Ease.OutExpo));
			}

			await Task.WhenAll(tasks);
			Battle.Instance.Burning = false;
			foreach (var card in targets)
			{
				switch (targetu)
				{
					case "cost":
						Debug.Log("费用" + valu);
						card.CostModifierOutOfHand += valu;
						break;
					case "armor":
						Debug.Log("护甲" + valu);
						// Armor mode creates and uses a "防{valu}" card from the source once per
						// buried card.
						var son = Battle.CreateCard($"防{valu}");
						son.Born();
						await Educate(son);
						await son.Use(source);
						break;
					case "upgrade":
						Debug.Log("升级" + valu);
						// Antique cards gain two levels, capped at 18: "X" becomes "X+2", "X+5"
						// becomes "X+7" and "X+17" becomes "X+18". The new id is applied, along
						// with OneMoreTimeId and OldCard, only if the card data defines it.
						if (card.Config.Tag != null && card.Config.Tag.Contains("古董"))
						{
							var id = card.Id.Contains("+") ?
										card.Id.Split('+')[0] + "+" + Mathf.Min(18, int.Parse(card.Id.Split('+')[1]) + 2)
							  			: card.Id + "+2";
							if (DataManager.Instance.GetAll<Card_>().Any(ci => ci.id == id))
							{
								card.Id = id;
								if(!string.IsNullOrEmpty(card.OneMoreTimeId))
								{
									card.OneMoreTimeId = id;
								}
								if (card.OldCard != null && DataManager.Instance.GetAll<Card_>().Any(ci => ci.id == card.OldCard.Id + "+"))
								{
									card.OldCard.Id = id;
								}
								card.CardView.AllRefresh();
							}
						}
						else
						{
							// Other cards gain one "+" when that id exists in the card data.
							if (DataManager.Instance.GetAll<Card_>().Any(ci => ci.id == card.Id + "+"))
							{
								card.Id += "+";
								if(!string.IsNullOrEmpty(card.OneMoreTimeId))
								{
									card.OneMoreTimeId += "+";
								}
								if (card.OldCard != null && DataManager.Instance.GetAll<Card_>().Any(ci => ci.id == card.OldCard.Id + "+"))
								{
									card.OldCard.Id += "+"; 
								}
								card.CardView.AllRefresh();
							}
						}
						break;
				}
				if (card.Config.Keyword != null && card.Config.Keyword.Contains("被掩埋时打出"))
				{
					var cardTargets = card.GetTargets(source);
					// The bury variant inserts "掩埋" before a trailing "+": "X+" becomes "X掩埋+" and
					// "X" becomes "X掩埋". It is aimed at the card's first target, if any.
					var burySon = card.Id.Contains("+") ? card.Id.Substring(0, card.Id.Length - 1) + "掩埋+" : card.Id + "掩埋";
					var son = Battle.CreateCard(burySon);
					son.Born();
					await Educate(son);
					await son.Use(source, cardTargets.Count > 0 ? cardTargets[0] : null);
					if (card.Config.Keyword.Contains("消散"))
					{
						Battle.Instance.DiscardHandToExhaust(card);
					}
					else
					{
						Battle.Instance.DiscardHand(card);
					}
				}
				else
				{
					Battle.Instance.DiscardHandToDraw(card);
				}
				// Each burial advances the counter modulo Data, so with Data 3 the buff fires on
				// the 3rd, 6th and later burials. The index steps back when a buff removed itself,
				// so the next buff is not skipped.
				for (var i = 0; i < Battle.Instance.Player.Buffs.Count; i++)
				{
					var buff = Battle.Instance.Player.Buffs[i];
					if (StringHelper.IsValidTrigger(buff, "埋N张牌"))
					{
						buff.Counter = (buff.Counter + 1) % int.Parse(buff.Config.Data);
						if (buff.Counter == 0)
						{
							await buff.UseMore();
						}
					}

					if (Battle.Instance.Player.Buffs.Contains(buff) == false)
					{
						i--;
					}
				}
			}

			if (Battle.Instance.PlayerState == BattleState.End)
			{
				return;
			}

			if(targetu == "use")
			{
				// Draw mode draws valu cards, or as many as were buried when valu is 0.
				var num = valu != 0 ? valu : targets.Count;
				var son = Battle.CreateCard($"抽{num}");
				son.Born();
				await Educate(son);
				await son.Use(source);
			}

			await Battle.Instance.RefreshHand(0.4f);
			AddSpawned(source);
		}
	}
}
