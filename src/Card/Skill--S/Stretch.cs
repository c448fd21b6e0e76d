/*
 * Resets every skill card's cooldown and makes this turn's cost cheaper by its current cost, then
 * runs the base hit.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class Stretch : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            for (var i = 0; i < Battle.Instance.SkillCards.Count; ++i)
            {
                var card = Battle.Instance.SkillCards[i];
                // SkillCDs is indexed in parallel with SkillCards, so both lists must have at
                // least the same length.
                Battle.Instance.SkillCDs[i] = 0;
                // Example: a skill costing 2 has its per-turn cost modifier lowered by 2.
                card.CostModifierCurTurn += 0 - card.GetCost();
                Battle.Instance.RefreshSkillCD();
            }
            await base.AreaHit(source, target);
        }
    }
}
