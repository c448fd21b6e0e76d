/*
 * Scales this card's damage by the number of "伤口" stacks on the target. A target without that buff
 * takes no damage from it.
 */
using System.Collections.Generic;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DeckBuildingGame
{
	public class Carnage : Card
	{
		/// <summary>
		/// Returns the target's "伤口" stack count, or 0 when the buff is absent, which zeroes every
		/// product it feeds.
		/// </summary>
		public int DamageMul(Unit target)
		{
			Buff buff = target.GetBuff("伤口");
			return buff != null ? buff.Stack : 0;
		}

		public override int AltDamage(int baseDamage, Unit target, int ammoOrder = 1)
		{
			// Once the player state is End, the damage passes through unscaled. Otherwise, for
			// example, base 5 with 3 stacks goes on as 15 to the base adjustment.
			bool playStateEqualToEnd = Battle.Instance.PlayerState == BattleState.End;
			int result;
			if (playStateEqualToEnd)
			{
				result = baseDamage;
			}
			else
			{
				int baseDamage2 = baseDamage * DamageMul(target);
				result = base.AltDamage(baseDamage2, target, ammoOrder);
			}
			return result;
		}

		public override int BaseDamage(Unit source, Unit target)
		{
			return Mathf.FloorToInt((float)Mul * (float)((Config.Atk >= 0) ? Config.Atk : Config.HPDec) * (float)this.DamageMul(target));
		}
	}

}
