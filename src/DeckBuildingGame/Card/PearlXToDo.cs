/*
 * On Born, Combo is set to the stack count of the "水灵珠" buff on the first enemy; without that buff
 * the base Combo stays.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public class PearlXToDo : Card
    {
        public override void Born(Enemy enemy = null)
        {
            base.Born(enemy);
            //按照层数改变x
            Buff currentBuff = Battle.Instance.Enemies[0].GetBuff("水灵珠");
            if (currentBuff != null)
            {
                Combo = currentBuff.Stack;
            }
        }
    }
}
