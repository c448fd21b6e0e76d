/*
 * Scales the card with the battle's spider summon count, adding it to Combo on Use and to the
 * shown count.
 */
namespace DeckBuildingGame
{
    public class SpiderGrasp : Card
    {
        public override System.Threading.Tasks.Task Use(Unit source, Unit target = null, bool conduct = false)
        {
            // Outside a battle the bonus is zero.
            Combo += Battle.Instance == null ? 0 : Battle.Instance.SpiderSummonCnt;
            return base.Use(source, target, conduct);
        }
    
        public override int ShowCnt(int baseCnt)
        {
            return baseCnt + (Battle.Instance == null ? 0 : Battle.Instance.SpiderSummonCnt);
        
        }
    }
}
