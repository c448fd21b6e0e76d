/*
 * Lowers the cost by Battle.HpLostCnt, never below 0. For example, a cost of 3 after 5 losses
 * becomes 0.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public class BloodThirst : Card
    {
        public override int GetCost(bool isShowingDiffWeapon = false)
        {
            return Mathf.Max(base.GetCost(isShowingDiffWeapon) - (Battle.Instance == null ? 0 : (Battle.Instance.HpLostCnt)), 0);
        }
    }
}
