/*
 * Takes up to three random cards out of the draw pile and lets the player put one of them into
 * hand. Each card is removed with Utils.RemoveAndShuffle as soon as it is taken, so no card is
 * offered twice; this code never returns the cards to the pile. Before awaiting PickComplete, the
 * choice screen sets the top-UI lock, IsPredicting and BattleState.View.
 */
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class Predict :  Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            var randomPile = new System.Collections.Generic.List<CardInfo>();
            bool hasLastCard = Battle.Instance.DrawPile.Any(ci => KeywordHelper.HasKeyword(ci, "底牌"));
            // When any draw-pile card has "底牌", one card is always left in the pile, and the
            // random bound passed is Count-1 rather than Count, which keeps the last position out
            // of reach.
            while (randomPile.Count < 3 &&
                   Battle.Instance.DrawPile.Count > (hasLastCard?1:0))
            {
                var cardToGet = Battle.Instance.DrawPile[Utils.随机数(0, hasLastCard?Battle.Instance.DrawPile.Count-1:Battle.Instance.DrawPile.Count)];
                randomPile.Add(cardToGet);
                await Utils.RemoveAndShuffle(Battle.Instance.DrawPile, cardToGet);
            }

            // With an empty pile no choice is shown, but the spawn is still recorded and a shot
            // may still fire.
            if (randomPile.Count > 0)
            {
                DisplayManager.Instance.TitleText.text = DataManager.GetTextForCurLangById("选择1张牌加入手牌，弃掉其余牌");
                RunManager.Instance.IsTopUILocked = true;

                DisplayManager.Instance.IsPredicting = true;
                Debug.Log("Current time is: " + Time.time);
                DisplayManager.Instance.CreateAndShow(randomPile, 1, false, 3, false, false, true);
                Battle.Instance.PlayerState = BattleState.View;
                Debug.Log("Current time is: " + Time.time);
                var pickedCards = await DisplayManager.Instance.PickComplete();
                RunManager.Instance.IsTopUILocked = false;
                Debug.Log("Current time is: " + Time.time);
                var card = Battle.CreateCard(new CardInfo(pickedCards[0]));
                card.Born();
                Vector3 cardPos = Camera.main.ViewportToWorldPoint(new Vector3(0.5f, 0.5f));
                cardPos.z = 10f;
                card.Spawn(cardPos);
                card.CardView.Refresh();
                Battle.Instance.Hand.Add(card);
                await Battle.Instance.RefreshHand();
            }
            AddSpawned(source);
            if (GetShot() > 0)
                await Battle.Instance.FireShot();
        } 
    }
}
