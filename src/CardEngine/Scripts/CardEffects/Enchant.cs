/*
 * Counts uses per No in Battle.Instance.EnchantCnt after each AfterUse. It adds count ×
 * Config.Data to the card's armor, in both the shown value and the base value.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class Enchant : Card
    {
        public override async Task AfterUse(Unit source, Unit target, bool conduct = false)
        {
            await base.AfterUse(source, target);
            if (Battle.Instance.EnchantCnt.ContainsKey(No))
            {
                Battle.Instance.EnchantCnt[No]++;
            }
            else
            {
                Battle.Instance.EnchantCnt.Add(No, 1);
            }
        }

        public override int AltArmor(int baseArmor)
        {
            if (Battle.Instance == null || Battle.Instance.PlayerState == BattleState.End)
            {
                return baseArmor;
            }
            return ShowArmor(baseArmor + (Battle.Instance.EnchantCnt.TryGetValue(No, out var cnt) ? cnt : 0) * int.Parse(Config.Data));
        }

        public override int BaseArmor()
        {
            // Armor 5, a count of 2, Data 3 and Mul 1 give 11; a No not yet in the map counts as
            // 0.
            return Mathf.FloorToInt(Mul * (Config.Armor + (Battle.Instance.EnchantCnt.TryGetValue(No, out var cnt) ? cnt : 0) * int.Parse(Config.Data)));
        }
    }
}
