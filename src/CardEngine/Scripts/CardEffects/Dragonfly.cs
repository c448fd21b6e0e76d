/*
 * Lets the player take one card from the exhaust pile into hand, adjusting its cost for the
 * current turn from Config.Data. Top UI is locked while the picker awaits a choice; afterwards the
 * card is built, spawned at screen centre and added to hand, then AddSpawned runs and a shot fires
 * if GetShot is positive.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;

namespace DeckBuildingGame
{
    public class Dragonfly : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            // The picker only opens when at least one exhausted card lacks the keyword, but it
            // then offers the whole exhaust pile.
            if (Battle.Instance.ExhaustPile.Any(ci => !KeywordHelper.HasKeyword(ci, "底牌")))
            {
                DisplayManager.Instance.TooltipText.text = DataManager.GetTextForCurLangById("选择1张牌加入手牌");
                RunManager.Instance.IsTopUILocked = true;
                DisplayManager.Instance.CreateAndShow(Battle.Instance.ExhaustPile, 1, false);
                var list = await DisplayManager.Instance.PickComplete();
                RunManager.Instance.IsTopUILocked = false;
                foreach (var cardInfo in list)
                {
                    // Each picked card is removed from the exhaust pile through its first
                    // IsTheSame match, so only one of several identical copies leaves.
                    Battle.Instance.ExhaustPile.Remove(Battle.Instance.ExhaustPile.First(ci => ci.IsTheSame(new CardInfo(cardInfo))));
                }
                var card = Battle.CreateCard(new CardInfo(list[0]), true);
                card.Born();
                // The viewport centre (0.5, 0.5) becomes the spawn point; z is set to 10 so the
                // point sits in front of the camera.
                var pos = Camera.main.ViewportToWorldPoint(new Vector3(0.5f, 0.5f));
                pos.z = 10f;
                card.Spawn(pos);
                if (!string.IsNullOrEmpty(Config.Data) && card.BaseCost() != -1)
                {
                    var delta = int.Parse(Config.Data);
                    if (delta == 0)
                    {
                        // A delta of 0 makes the cost this turn zero: base 3 with modifier 1 gives
                        // CostModifierCurTurn = -4, and 3 + 1 - 4 = 0.
                        card.CostModifierCurTurn = 0 - card.BaseCost() - card.CostModifier;
                    }
                    else
                    {
                        card.CostModifierCurTurn += delta;
                    }
                }
                card.CardView.Refresh();
                Battle.Instance.AddHand(card);
                await Battle.Instance.RefreshHand(0.4f);
            }
            AddSpawned(source);
            if (GetShot() > 0)
            {
                await Battle.Instance.FireShot();
            }
        }
    }
}
