/*
 * When GetTargets includes the source itself, damage comes from Config.Data instead of Atk (or
 * HPDec when Atk is negative), scaled by Mul and floored.
 */
using System.Linq;
using UnityEngine;

namespace DeckBuildingGame
{
	public class Discharge : Card
	{
		public override int BaseDamage(Unit source, Unit target)
		{
			bool targetsSelf = GetTargets(source, target).Contains(source);
			return Mathf.FloorToInt(Mul * ((float)(targetsSelf ? int.Parse(Config.Data) : ((Config.Atk >= 0) ? Config.Atk : Config.HPDec))));
		}
	}
}
