/*
 * Multiplies each son card's Combo by the current hand size after base education, so an empty hand
 * gives zero.
 */
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    public class CountHandXToDo : Card
    {
        public override async Task Educate(Card son)
        {
            await base.Educate(son);
            son.Combo = son.Combo * Battle.Instance.Hand.Count;
        }
    }
}
