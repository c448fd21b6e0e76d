/*
 * Hits each target first. It then plays "全体召唤物神力2带动作" when the player has "喂食" and summons are at
 * CharmCap. Otherwise, when the player is the source and charm is below CharmMax, it clones the
 * target as a summon.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DeckBuildingGame
{
	public class Clone : Card
	{
		public override async Task AreaHit(Unit source, Unit target)
		{
			List<Unit> list = this.GetTargets(source, target);
			foreach (Unit unit in list)
			{
				await Hit(source, unit);
			}
			if (Battle.Instance.Player.GetBuff("喂食") != null && Battle.Instance.Summons.Count >= Battle.Instance.CharmCap)
			{
				await TaskHelper.Wait(Config.PreparationTime, default(CancellationToken));
				Card card = Battle.CreateCard("全体召唤物神力2带动作", false);
				card.Born(null);
				card.IsAncestor = true;
				await card.Use(source, target, false);
			}
			else if (source == Battle.Instance.Player)
			{
				if (Battle.Instance.CurCharm < Battle.Instance.CharmMax)
				{
					await Battle.Instance.CloneSummon(target as Enemy, this);
				}
			}
			else
			{
				// An enemy user gets no clone, only a log entry.
				Debug.Log("Enemy should not use this skill.");
			}
			if (Battle.Instance.PlayerState != BattleState.End)
			{
				AddSpawned(source);
			}
		}
	}

}
