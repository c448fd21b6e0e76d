/*
 * Educating a son card multiplies its Combo by the current blood, then sets blood to 0 and marks
 * this card IsBlood. The blood option is offered only while blood is above 0.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class BloodXToDo : Card
    {
        public override async Task Educate(Card son)
        {
            await base.Educate(son);
            son.Combo = son.Combo * Battle.Instance.CurBlood;
            await Battle.Instance.SetBlood(0);
            IsBlood = true;
        }

        public override bool CanBlood()
        {
            return Battle.Instance.CurBlood > 0;
        }
    }
}
