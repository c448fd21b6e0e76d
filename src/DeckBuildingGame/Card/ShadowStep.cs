/*
 * Hits each living target, kills it, and puts a new card built from that unit's Id into the hand.
 * The card spawns at the unit's "Hit" point with its cost modifier reset, and the loop stops once
 * the battle ends.
 */
using System.Threading.Tasks;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace DeckBuildingGame
{
    // 252,暗影步

    public class ShadowStep : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            var targetList = GetTargets(source, target);

            foreach (var hitTarget in targetList)
            {
                if (!hitTarget.Alive()) continue;

                await Hit(source, hitTarget);

                // Read before Die so that the card appears where the unit was hit.
                var targetPos = hitTarget.UnitView.GetPoint("Hit");
                await hitTarget.Die();

                var card = Battle.CreateCard(hitTarget.Id);
                card.Born();
                // For example, base cost 2 with modifier 1 gives a modifier of -3.
                card.CostModifierCurTurn = 0 - card.BaseCost() - card.CostModifierCurTurn;
                targetPos.z = 10f;
                card.Spawn(targetPos);
                card.CardView.Refresh();
                Battle.Instance.AddHand(card);

                await Battle.Instance.RefreshHand(0.15f, true);
                if (Battle.Instance.PlayerState == BattleState.End) return;
            }

            AddSpawned(source);

            if (GetShot() > 0)
                await Battle.Instance.FireShot();
        }
    }
}
