/*
 * Free while a battle is running and UsedThisTurn is false; otherwise it costs the base cost.
 */
namespace DeckBuildingGame
{
    public class Surprise : Card
    {
        public override int GetCost(bool isShowingDiffWeapon = false)
        {
            if (Battle.Instance == null || Battle.Instance.PlayerState == BattleState.End || Battle.Instance.UsedThisTurn) return base.GetCost(isShowingDiffWeapon);
            return 0;
        }
    }
}
