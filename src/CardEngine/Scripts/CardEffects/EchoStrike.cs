/*
 * Once BaseDmgMdr is 0 or more, base damage becomes Mul × BaseDmgMdr rounded down. Born resets it
 * to −1, so the inherited damage applies until it is set.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public class EchoStrike : Card
    {
        public int BaseDmgMdr;

        public override void Born(Enemy enemy = null)
        {
            base.Born(enemy);
            BaseDmgMdr = -1;
        }
        public override int BaseDamage(Unit source, Unit target)
        {
            if (BaseDmgMdr >= 0)
            {
                return Mathf.FloorToInt(Mul * BaseDmgMdr);
            }
            return base.BaseDamage(source, target);
        }
    }
}
