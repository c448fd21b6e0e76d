/*
 * Hits each living target in turn, then adds the integer in its config data to the battle's cost
 * increment and reapplies the current cost, firing a shot if any.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using UnityEngine;

namespace DeckBuildingGame
{
public class AttuneNextTurn : Card
{
	public override async Task AreaHit(Unit source,Unit target)
	{
		List<Unit> units=GetTargets(source,target);
		foreach(var unit in units){
			if(!unit.Alive()) continue;
			await Hit(source,unit);
			// If the battle ends mid-loop, this returns before the cost change, the shot and
			// AddSpawned.
			if(Battle.Instance.PlayerState==BattleState.End) return;
		}
        Battle.Instance.CostInc+=int.Parse(Config.Data);
        Battle.Instance.SetCost(Battle.Instance.CurCost,false);
        if(GetShot()>0){ await Battle.Instance.FireShot(); }
        AddSpawned(source);
	}
}
}
