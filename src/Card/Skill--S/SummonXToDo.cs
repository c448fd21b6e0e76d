/*
 * Multiplies a derived card's Combo by this card's AoeCnt after the base Educate step; for
 * example, Combo 3 with AoeCnt 2 becomes 6.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class SummonXToDo : Card
    {
        public override async Task Educate(Card son)
        {
            await base.Educate(son);
            son.Combo *= AoeCnt;
        }
    }
}
