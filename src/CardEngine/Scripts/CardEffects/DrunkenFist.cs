/*
 * Lowers the card's cost by one for each card whose Id contains "酒醉" or "微醺" across the draw pile,
 * discard pile and hand, never going below zero.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public class DrunkenFist : Card
    {
        public int GetDrunkCnt()
        {
            var cnt = 0;
            // With no battle, or one that has ended, the count is 0, so the cost is unchanged.
            if (Battle.Instance == null || Battle.Instance.PlayerState == BattleState.End)
            {
                return cnt;
            }
            foreach (var card in Battle.Instance.DrawPile)
            {
                if (card.Id.Contains("酒醉") || card.Id.Contains("微醺"))
                {
                    cnt++;
                }
            }
            foreach (var card in Battle.Instance.DiscardPile)
            {
                if (card.Id.Contains("酒醉") || card.Id.Contains("微醺"))
                {
                    cnt++;
                }
            }
            foreach (var card in Battle.Instance.Hand)
            {
                if (card.Id.Contains("酒醉") || card.Id.Contains("微醺"))
                {
                    cnt++;
                }
            }
            
            return cnt;
        }
        
        public override int GetCost(bool isShowingDiffWeapon = false)
        {
            var cost = base.GetCost(isShowingDiffWeapon);
            // A base cost of 3 with two matching cards gives 1; five matching cards give 0, not
            // −2.
            return Mathf.Max(0, cost - GetDrunkCnt());
        }
    }
}
