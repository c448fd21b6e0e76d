/*
 * Card that counts its uses on itself and on its matching run deck entry, and from the fifth use
 * adds a new card to the run deck before the shared play logic runs.
 */
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class BloodDonation : Card
    {
        public override async Task Use(Unit source, Unit target = null, bool conduct = false)
        {
            Offers++;

            // The deck entry with the same No is updated too, so the run deck keeps the same
            // count.
            if (RunManager.Instance.Deck.Any(ci => ci.No == No))
            {
                RunManager.Instance.Deck.First(ci => ci.No == No).Offers++;
            }

            Debug.Log("Offers" + Offers);

            // Each use from the fifth onward adds another card, not only the fifth.
            if (Offers >= 5)
            {
                Config.CardSpawned = new[] { Id.Contains("+") ? "血饮魔刀斩+" : "血饮魔刀斩" };
                var cardInfo = new CardInfo(Config.CardSpawned[0], RunManager.Instance.No++,
                    0, 0, 0, 0);
                RunManager.Instance.Deck.Add(cardInfo);
                RunManager.Instance.CardAdded.Add(cardInfo.Id);
                AchievementManager.Instance.ChangeAchievementStatus("阿巴阿巴斩");
            }
            else
            {
                Config.CardSpawned = null;
            }

            await base.Use(source, target, conduct);
        }
    }
}
