/*
 * Damage scales with the stack count of a configured buff: the base value gets floor(stack ×
 * Data2) added, scaled by Mul, and the damage preview adds the player's current stack of that
 * buff.
 */
using System.Collections.Generic;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DeckBuildingGame
{
	public class CountBuffXToDamage : Card
	{
		public override int BaseDamage(Unit source, Unit target)
		{
			// Atk is used when non-negative, else HPDec; e.g. Atk 6, 3 stacks, Data2 "1.5", Mul 1
			// gives 6 + floor(4.5) = 10.
			return Mathf.FloorToInt((float)Mul * ((float)((Config.Atk >= 0) ? Config.Atk : Config.HPDec) + (float)Mathf.FloorToInt((float)source.GetBuff(Config.Data).Stack * Utils.ParseFloat(Config.Data2))));
		}

		public override int AltDamage(int baseDamage, Unit target, int ammoOrder = 1)
		{
			// Once the player state is End, no buff bonus is added.
			if (Battle.Instance.PlayerState == BattleState.End)
			{
				return ShowDamage(baseDamage, target, ammoOrder, false);
			}
			return base.AltDamage(baseDamage + Mathf.FloorToInt((float)Battle.Instance.Player.GetBuff(Config.Data).Stack * Utils.ParseFloat(Config.Data2)), target, ammoOrder);
		}
	}

}
