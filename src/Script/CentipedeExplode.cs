/*
 * Damage is Atk, or HPDec when Atk is negative, plus ExtraDamage, times Mul and floored. For
 * example, Mul 2, Atk 4 and ExtraDamage 3 give 14.
 */
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DeckBuildingGame
{
	/// <summary>
	/// 蜈蚣用
	/// </summary>
	public class CentipedeExplode : Card
	{
		public override int BaseDamage(Unit source, Unit target)
		{
			return Mathf.FloorToInt((float)Mul * (float)(((Config.Atk >= 0) ? Config.Atk : Config.HPDec) + this.ExtraDamage));
		}

		public int ExtraDamage;
	}

}
