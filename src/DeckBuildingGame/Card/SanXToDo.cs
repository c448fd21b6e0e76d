/*
 * Multiplies the educated card's Combo by the missing sanity, then refills sanity; cap 10 and
 * current 4 give Combo ×6.
 */
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    // 427,理智X杀

    public class SanXToDo : Card
    {
        public override async Task Educate(Card son)
        {
            await base.Educate(son);

            son.Combo *= Battle.Instance.SanCap - Battle.Instance.CurSan;
            await Battle.Instance.SetSan(Battle.Instance.SanCap);
        }
    }
}
