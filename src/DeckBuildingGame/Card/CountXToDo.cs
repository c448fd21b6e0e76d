/*
 * Multiplies each son card's Combo by Battle.Instance.CurCost, and CostAfterUse hands back the
 * cost it receives unchanged.
 */
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    public class CountXToDo : Card
    {
        public override async Task Educate(Card son)
        {
            await base.Educate(son);
            son.Combo = son.Combo * Battle.Instance.CurCost;
        }
        
        public override int CostAfterUse(int curCost)
        {
            return curCost;
        }
    }
}
