/*
 * Offers up to three card ids from Config.Data, Data2 and Data3 as a pick of one. It then builds,
 * educates and plays the chosen card before this card's own hits. The top UI stays locked while
 * the picker is open.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Managers;

namespace DeckBuildingGame
{
	public class Choose : Card
	{
		public override async Task AreaHit(Unit source, Unit target)
		{
			List<string> chooseTypeList = new List<string>();
			if (!string.IsNullOrEmpty(Config.Data))
			{
				chooseTypeList.Add(Config.Data);
			}
			if (!string.IsNullOrEmpty(Config.Data2))
			{
				chooseTypeList.Add(Config.Data2);
			}
			if (!string.IsNullOrEmpty(Config.Data3))
			{
				chooseTypeList.Add(Config.Data3);
			}
			string chooseText = DataManager.GetTextForCurLangById("选择一个效果");
			LanguageUtils.TextMeshChange(DisplayManager.Instance.TitleText, chooseText, "");
			RunManager.Instance.IsTopUILocked = true;
			DisplayManager.Instance.CreateAndShow((from cardName in chooseTypeList
			select new CardInfo(cardName, 0, 0, 0, 0, 0, false, false, false, false, false, "")).ToList<CardInfo>(), 1, false, 3, false, false, true, false, true, false);
			using (List<Card>.Enumerator enumerator = DisplayManager.Instance.ListedCards.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					Card card = enumerator.Current;
					CardView cardView = card?.CardView;
					if (cardView != null)
					{
						// ForBattle is set before the refresh so the listed options draw in their
						// battle form.
						cardView.ForBattle = true;
						card.CardView.Refresh(null, false, false);
					}
				}
			}
			List<Card> cardChosen = await DisplayManager.Instance.PickComplete();
			RunManager.Instance.IsTopUILocked = false;
			// The temporary card gets the next run-wide No, appears at screen centre and is played
			// against its first computed target, or none.
			Card card2 = Battle.CreateCard(cardChosen[0].Id, true);
			card2.Born(null);
			card2.No = RunManager.Instance.No++;
			Vector3 spawnPos = Camera.main.ViewportToWorldPoint(new Vector3(0.5f, 0.5f));
			spawnPos.z = 10f;
			card2.Spawn(spawnPos, null);
			card2.CardView.Refresh(null, false, false);
			List<Unit> cardTargets = card2.GetTargets(source, null);
			await Educate(card2);
			await card2.Use(source, (cardTargets.Count > 0) ? cardTargets[0] : null, false);
			// Its view is destroyed after use, so the card does not stay on screen past this play.
			RunManager.Instance.CardRemove(card2.CardView.transform.position);
			UnityEngine.Object.Destroy(card2.CardView.gameObject);
			Debug.Log(source.Id + " is using a card " + this.Id + " on " + ((target != null) ? target.Id : null));
			List<Unit> list = GetTargets(source, target);
			foreach (Unit unit in list)
			{
				// A dead target ends the method at once, skipping later targets, the shot and
				// AddSpawned. The battle ending after a hit does the same.
				if (!unit.Alive())
				{
					return;
				}
				await Hit(source, unit);
				if (Battle.Instance.PlayerState == BattleState.End)
				{
					return;
				}
			}
			if (GetShot() > 0)
			{
				await Battle.Instance.FireShot();
			}
			AddSpawned(source);
		}
	}

}
