/*
 * Returns cards used this turn whose weapon is "弩箭" from the discard pile to hand. A card
 * qualifies only if a discard entry matches both its Id and No. That entry is removed, and a new
 * card is built from the used-card info, spawned at screen centre and added to hand, with a 0.15 s
 * pause for each card.
 */
using System.Threading.Tasks;
using System.Linq;
using UnityEngine;

namespace DeckBuildingGame
{
    public class Recycle : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            //本回合使用过的牌
            for (int i = 0; i < Battle.Instance.UsedCardThisTurn.Count; i++)
            {
                if (Battle.Instance.DiscardPile.Count > 0)
                {
                    var cardInfo = Battle.Instance.UsedCardThisTurn[i];
                    // Matching both Id and No picks out one particular copy when several discard
                    // entries share an Id.
                    if (Battle.Instance.DiscardPile.Any(c => c.Id == cardInfo.Id && c.No == cardInfo.No) && cardInfo.Weapon == "弩箭")
                    {
                        var card = Battle.CreateCard(cardInfo);
                        var ciToRetrieve =
                            Battle.Instance.DiscardPile.Find(c => c.Id == cardInfo.Id && c.No == cardInfo.No);
                        Battle.Instance.DiscardPile.Remove(ciToRetrieve);
                        card.Born();
                        Vector3 cardPos = Camera.main.ViewportToWorldPoint(new Vector3(0.5f, 0.5f));
                        cardPos.z = 10f;
                        card.Spawn(cardPos);
                        Battle.Instance.AddHand(card);
                        // RefreshHand is not awaited; the fixed 0.15 s wait below paces the
                        // returns instead.
                        Battle.Instance.RefreshHand(delay: 0.15f, isDrawing: true);
                        await TaskHelper.Wait(0.15f);
                    }
                }
            }

            AddSpawned(source);
            if (GetShot() > 0)
                await Battle.Instance.FireShot();
        }
    }
}
