/*
 * Resolves an area hit that removes its targets instead of leaving them to die from damage. In the
 * first pass, each living target is hit and plays its escape animation. In the second pass, any
 * target still alive is killed, and the method stops early if that ends the battle. Spawns and an
 * optional shot are handled only after both passes finish.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DeckBuildingGame {
	public class Escape : Card {
		public async override Task AreaHit(Unit source, Unit target) {
			List<Unit> targets = GetTargets(source, target);
			foreach(Unit unit in targets) {
				Unit hittarget = unit;
				if (!hittarget.Alive()) {
					continue;
				}
				await Hit(source, hittarget);
				await hittarget.UnitView.EscapeAnim();
			}
			foreach(Unit unit in targets) {
				Unit hittarget = unit;
				if (!hittarget.Alive()) {
					continue;
				}
				await hittarget.Die(false, false, false, false);
				await hittarget.CheckEnd();
				// Returning here skips AddSpawned and FireShot once the battle has already ended.
				if(Battle.Instance.PlayerState == BattleState.End) {
					return;
				}
			}
			AddSpawned(source);
			if (GetShot() > 0) {
				await Battle.Instance.FireShot();
			}
		}
	}
}
