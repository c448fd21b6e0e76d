/*
 * Makes damage grow with Kills, adding 3 per kill when Id contains "+" and 2 per kill otherwise.
 */
using System;
using UnityEngine;

namespace DeckBuildingGame {
    public class Execute : Card {
        public override int AltDamage(int baseDamage, Unit target, int ammoOrder = 1) {
            return base.AltDamage(baseDamage + (Id.Contains("+") ? 3 : 2) * Kills, target, ammoOrder);
        }

        public override int BaseDamage(Unit source, Unit target) {
            // For example, with Mul 1.5, Kills 2, no "+" and Atk 5: 1.5 × (4 + 5) = 13.5, floored
            // to 13. A negative Atk switches to HPDec.
            return Mathf.FloorToInt(Mul * ((Id.Contains("+") ? 3 : 2) * Kills + (Config.Atk >= 0 ? Config.Atk : Config.HPDec)));
        }
    }
}
