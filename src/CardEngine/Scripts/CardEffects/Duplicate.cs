/*
 * Copies the hand cards the player picks through the Discard selection flow and adds the copies to
 * hand. Config.Data gives how many copies of each pick, and Config.Data2 gives a cost change for
 * this turn. Without Data2, a copy keeps the cost change for this turn of the first picked card
 * sharing its Id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class Duplicate : Discard
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            // The flag is cleared before selection so an earlier play cannot leave it set.
            isSelected = false;
            SetHands();
            var targets = await GetHands();
            var cardInfos = new List<CardInfo>();
            // Runs from the last pick back to the first; when isSelected is set the picks are put
            // back in hand, and the effect stops early once the player's battle state is End.
            for (var i = targets.Count - 1; i >= 0; i--)
            {
                if (isSelected)
                {
                    Battle.Instance.Hand.Add(targets[i]);
                }
                if (Battle.Instance.PlayerState == BattleState.End)
                {
                    return;
                }
            }
            if (!string.IsNullOrEmpty(Config.Data))
            {
                // Each pass appends one copy of every pick: Data "2" with picks A, B gives A, B,
                // A, B.
                for (var i = 0; i < int.Parse(Config.Data); i++) 
                {
                    foreach (var card in targets)
                    {
                        cardInfos.Add(new CardInfo(card));
                    }
                }
            }
            // Not awaited, so the hand layout animates while the copies are spawned.
            Battle.Instance.RefreshHand(0.4f);
            var spawnedCards = await Battle.Instance.SpawnCards(cardInfos);
            await TaskHelper.Wait(0.3f);
            foreach (var card in spawnedCards)
            {
                if (!string.IsNullOrEmpty(Config.Data2) && card.BaseCost() != -1)
                {
                    var delta = int.Parse(Config.Data2);
                    if (delta == 0)
                    {
                        card.CostModifierCurTurn = 0 - card.BaseCost() - card.CostModifier;
                    }
                    else
                    {
                        card.CostModifierCurTurn += delta;
                    }
                }
                else if (card.BaseCost() != -1)
                {
                    // Copies with cost -1 are skipped, as in the Data2 branch.
                    var sameTarget = targets.FirstOrDefault(t => t.Id == card.Id);
                    if (sameTarget != null && sameTarget.CostModifierCurTurn != 0)
                    {
                        card.CostModifierCurTurn = sameTarget.CostModifierCurTurn;
                    }
                }
                card.CardView.Refresh();
                Battle.Instance.AddHand(card);
                // Each copy joins the hand separately, with a 0.15 s pause between them.
                Battle.Instance.RefreshHand(0.15f, true);
                await TaskHelper.Wait(0.15f);
            }
            AddSpawned(source);
        }
    }
}
