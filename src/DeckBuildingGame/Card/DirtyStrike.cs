/*
 * Adds Config.Data bonus damage for each card with Rarity -1 in the draw pile, discard pile and
 * hand. DamageMul does the count and returns 0 when there is no battle or the battle has ended;
 * AltDamage and BaseDamage both add its result.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public class DirtyStrike : Card
    {
        public int DamageMul(Unit target)
        {
            if (Battle.Instance == null || Battle.Instance.PlayerState == BattleState.End)
            { 
                return 0;
            }
            
            int z = 0;
            foreach (CardInfo cardInfo in Battle.Instance.DrawPile)
            {
                // Pile entries are CardInfo records, so rarity comes from the Card_ data looked up
                // by Id; hand cards already carry their Config.
                if (DataManager.Instance.Get<Card_>(cardInfo.Id, true).Rarity == -1)
                {
                    z++;
                }
            }
            foreach (CardInfo cardInfo in Battle.Instance.DiscardPile)
            {
                if (DataManager.Instance.Get<Card_>(cardInfo.Id, true).Rarity == -1)
                {
                    z++;
                }
            }
            foreach (Card card in Battle.Instance.Hand)
            {
                if (card.Config.Rarity == -1)
                {
                    z++;
                }
            }
            return z * int.Parse(Config.Data);
        }

        public override int AltDamage(int baseDamage, Unit target, int ammoOrder = 1)
        {
            return base.AltDamage(baseDamage + DamageMul(target), target, ammoOrder);
        }

        public override int BaseDamage(Unit source, Unit target)
        {
            // The bonus is added after Mul scaling, not inside it: Mul 2, Atk 5, three such cards
            // and Data "2" give floor(10 + 6) = 16.
            return Mathf.FloorToInt((float)Mul * (float)(this.Config.Atk >= 0 ? this.Config.Atk : this.Config.HPDec) + (float)DamageMul(target));
        }
        
    }
}
