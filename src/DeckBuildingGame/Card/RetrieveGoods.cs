/*
 * Lets the player take one card from the discard pile into hand, as long as some discard lacks the
 * checked keyword. The top UI is locked during the pick, and the chosen card is removed from the
 * pile. A new copy of it is spawned at screen centre, given an optional cost change from
 * Config.Data, and added to hand. Spawn tracking and any pending shot run either way.
 */
using System.Linq;
using System.Threading.Tasks;
using Managers;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace DeckBuildingGame
{
    // 1,回收品

    public class RetrieveGoods : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            if (Battle.Instance.DiscardPile.Any(ci => !KeywordHelper.HasKeyword(ci, "底牌")))
            {
                LanguageUtils.TextMeshChange(DisplayManager.Instance.TooltipText, DataManager.GetTextForCurLangById("选择1张牌加入手牌"));
                RunManager.Instance.IsTopUILocked = true;
                DisplayManager.Instance.IsAstrological = true;
                DisplayManager.Instance.CreateAndShow(Battle.Instance.DiscardPile, 1, false, 5, true);
                var cardChosen = await DisplayManager.Instance.PickComplete();
                RunManager.Instance.IsTopUILocked = false;
                DisplayManager.Instance.IsAstrological = false;
                foreach (var cardInfo in cardChosen)
                {
                    // Each pick is matched back to a pile entry through IsTheSame.
                    await Utils.RemoveAndShuffle(Battle.Instance.DiscardPile, Battle.Instance.DiscardPile
                        .First(ci => ci.IsTheSame(new CardInfo(cardInfo))));
                }

                var card = Battle.CreateCard(new CardInfo(cardChosen[0]), true);
                card.Born();
                var summonPosition = Camera.main!.ViewportToWorldPoint(new Vector3(0.5f, 0.5f));
                summonPosition.z = 10f;
                card.Spawn(summonPosition);
                if (!string.IsNullOrEmpty(Config.Data) && card.BaseCost() != -1)
                {
                    var costModifier = int.Parse(Config.Data);
                    // A zero value cancels the cost entirely, so base 3 with modifier 1 gives -4;
                    // other values add on, and cost -1 cards are skipped.
                    if (costModifier == 0) card.CostModifierCurTurn = 0 - card.BaseCost() - card.CostModifier;
                    else card.CostModifierCurTurn += costModifier;
                }

                card.CardView.Refresh();
                Battle.Instance.AddHand(card);

                await Battle.Instance.RefreshHand(0.4f);
            }
            
            AddSpawned(source);

            // Fires only when GetShot is positive.
            if (GetShot() > 0)
                await Battle.Instance.FireShot();
        }
    }
}
