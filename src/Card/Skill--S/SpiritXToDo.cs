/*
 * Multiplies a derived card's Combo by the battle's current spirit after the base Educate step;
 * for example, Combo 2 with spirit 3 becomes 6, and spirit 0 gives 0.
 */
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    public class SpiritXToDo : Card
    {
        public override async Task Educate(Card son)
        {
            await base.Educate(son);
            son.Combo *= Battle.Instance.CurSpirit;
        }
    }
}
