/*
 * Keeps the shot count passed to ShotAfterUse and multiplies the educated card's Combo by it, so
 * that call must come before Educate.
 */
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    // 405,上子弹X杀

    public class ShotXToDo : Card
    {
        public int ComboModifier;
        
        public override async Task Educate(Card son)
        {
            await base.Educate(son);

            son.Combo *= ComboModifier;
        }

        public override int ShotAfterUse(int curShot)
        {
            ComboModifier = curShot;
            return 0;
        }
    }
}
