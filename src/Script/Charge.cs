/*
 * Adds blood from Config.Data. The value 999 fills up to BloodCap, and values of 7770 or more roll
 * a random amount, e.g. 7775 rolls between 0 and 5.
 */
using System;
using System.Threading.Tasks;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DeckBuildingGame
{
	public class Charge : Card
	{
		public override async Task AreaHit(Unit source, Unit target)
		{
			int blood = int.Parse(Config.Data);
			if (blood == 999)
			{
				blood = Mathf.Max(new int[]
				{
					Battle.Instance.BloodCap - Battle.Instance.CurBlood
				});
			}
			else if (blood >= 7770)
			{
				blood = Utils.随机数(0, blood - 7770);
			}
			await Battle.Instance.SetBlood(Battle.Instance.CurBlood + blood);
			// Spawns and the shot only follow while the battle is still running.
			if (Battle.Instance.PlayerState != BattleState.End)
			{
				AddSpawned(source);
				if (GetShot() > 0)
				{
					await Battle.Instance.FireShot();
				}
			}
		}
	}

}
