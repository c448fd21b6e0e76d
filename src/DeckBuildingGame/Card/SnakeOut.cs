/*
 * Forces every 灵蛇 and 灵蛇+ in the draw pile, the hand and the discard pile, in that order, to be
 * used, with the 使用乱舞 flag raised the whole time. Cards from the piles are created, spawned at the
 * pile's position, moved into the hand and played through UseFromHand like hand cards. Afterwards
 * it may reshuffle, grants an achievement for five or more snakes, and fires a shot if the card
 * has any.
 */
using System.Linq;
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    // 436,灵蛇出动

    public class SnakeOut : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            // 触发乱舞效果
            Battle.Instance.使用乱舞 = true;
            
            // The piles are iterated as copies taken now, so cards that reach them while snakes
            // are being used are not picked up.
            var drawList = Battle.Instance.DrawPile.ToList();
            var discardList = Battle.Instance.DiscardPile.ToList();
            var snakeCount = 0;
            for (var i = 0; i < drawList.Count; i++)
            {
                var cardInfo = drawList[i];
                if (cardInfo.Id is "灵蛇" or "灵蛇+")
                {
                    snakeCount += 1;
                    
                    var card = Battle.CreateCard(cardInfo); 
                    card.Born();
                    card.Spawn(Battle.Instance.DrawFromPosition.position);
                    Battle.Instance.DrawPile.Remove(cardInfo);
                    Battle.Instance.Hand.Add(card);
                    card.CardView.RefreshState = CardView.CardRefreshState.Used;
                    await Battle.Instance.UseFromHand(card, null, false, true);
                }
            }
            for (var i = 0; i < Battle.Instance.Hand.Count; i++)
            {
                var card = Battle.Instance.Hand[i];
                if (!(card.Id == "灵蛇" || card.Id == "灵蛇+")) continue;
                
                snakeCount += 1;
                card.CardView.RefreshState = CardView.CardRefreshState.Used;
                await Battle.Instance.UseFromHand(card,null, false, true);
                // Steps the index back so the slot is read again, since a used card leaving the
                // hand moves the next card into it.
                --i;
            }
            for (var i = 0; i < discardList.Count; i++)
            {
                var cardInfo = discardList[i];
                if (cardInfo.Id is "灵蛇" or "灵蛇+")
                {
                    snakeCount += 1;
                    
                    // 弃牌堆+被迫使用
                    var card = Battle.CreateCard(cardInfo);
                    card.Born();
                    card.Spawn(Battle.Instance.DiscardCntText.transform.parent.position);
                    Battle.Instance.DiscardPile.Remove(cardInfo);
                    Battle.Instance.Hand.Add(card);
                    card.CardView.RefreshState = CardView.CardRefreshState.Used;
                    await Battle.Instance.UseFromHand(card,null, false, true);
                }
            }

            // With 不知疲倦, a draw pile emptied here, for instance one that held only snakes, is
            // refilled at once.
            if (RunManager.Instance.HasEffect("不知疲倦") && Battle.Instance.DrawPile.Count == 0)
                await Battle.Instance.ShuffleByCard();


            if (snakeCount >= 5)
                AchievementManager.Instance.ChangeAchievementStatus("灵蛇很多");

            if (GetShot() > 0)
                await Battle.Instance.FireShot();
            
            AddSpawned(source);

            Battle.Instance.使用乱舞 = false;
        }
    }
}
