/*
 * Lets the player pick up to Config.Data cards from the draw pile and moves them, in pick order,
 * to the front of the pile, then runs the card's spawn and shot steps. The picker is awaited while
 * the top UI stays locked.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    public class Intend : Card
    {
        public override async Task AreaHit(Unit source,Unit target)
        {
            if (Battle.Instance.DrawPile.Count > 0)
            {
            DisplayManager.Instance.TooltipText.text = string.Format(DataManager.GetTextForCurLangById("选择最多{0}张牌，按顺序放回牌堆顶"), Config.Data);
            RunManager.Instance.IsTopUILocked = true;
            if(Battle.Instance.DrawPile.Count > 0)
                {
                    // A pile holding a single card with the "底牌" keyword skips the picker, but the
                    // lock is still released below.
                    if (Battle.Instance.DrawPile.Count > 1 || !Battle.Instance.DrawPile.Any(ci => KeywordHelper.HasKeyword(ci, "底牌")))
                    {
                        DisplayManager.Instance.CreateAndShow(Battle.Instance.DrawPile, int.Parse(Config.Data), false, 5, true, true, false, false, true, true);

                    var cards = await DisplayManager.Instance.PickComplete();
                    RunManager.Instance.IsTopUILocked = false;
                    var max = 0;
                    foreach (var card in cards)
                    {
                        // Each pick is found with IsTheSame and swapped into slot max. For
                        // example, the pile [A,B,C,D] with picks D then B becomes [D,B,C,A],
                        // because each displaced card takes the picked card's old slot.
                        var indexForward = Battle.Instance.DrawPile.IndexOf(Battle.Instance.DrawPile.First(ci => ci.IsTheSame(new CardInfo(card))));
                        var pile = Battle.Instance.DrawPile[indexForward];
                        Battle.Instance.DrawPile[indexForward] = Battle.Instance.DrawPile[max];
                        Battle.Instance.DrawPile[max] = pile;
                        max += 1;
                    }
                }
                    }
            RunManager.Instance.IsTopUILocked = false;
            }
            AddSpawned(source);
            if (GetShot() > 0) { await Battle.Instance.FireShot(); }
        }
    }
}
