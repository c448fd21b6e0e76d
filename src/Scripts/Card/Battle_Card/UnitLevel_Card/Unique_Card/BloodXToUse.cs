/*
 * Affordable only when current blood equals the integer in Config.Data and the base affordability
 * check also passes.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public class BloodXToUse : Card
    {
        public override bool CanAfford()
        {
            if (Battle.Instance.CurBlood != int.Parse(Config.Data) || !base.CanAfford())
            {
                return false;
            }
            return true;
        }
    }
}
