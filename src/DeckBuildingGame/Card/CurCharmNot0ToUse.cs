/*
 * The card can be played only while the battle's CurCharm is not zero, and base.CanAfford is still
 * evaluated first either way.
 */
namespace DeckBuildingGame
{
    public class CurCharmNot0ToUse : Card
    {
        public override bool CanAfford()
        {
            var canAfford = base.CanAfford();
            if (Battle.Instance.CurCharm == 0)
            {
                return false;
            }
            return canAfford;
        }
    }
}
