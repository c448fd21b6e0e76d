/*
 * Turns the shot count reported by ShotAfterUse into a damage multiplier for the educated card,
 * which also gets ShotModifier 1. The card's own damage scales with the ammo count, and after use
 * it fires MulModifier minus one extra shots.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    // 406,上子弹X倍

    public class ShotXToMul : Card
    {
        public int MulModifier;
        
        public override async Task Educate(Card son)
        {
            await base.Educate(son);

            son.Mul *= MulModifier;
            son.ShotModifier = 1;
        }
        
        public override int AltDamage(int baseDamage, Unit target, int ammoOrder = 1)
        {
            return base.AltDamage(baseDamage * Battle.Instance.Ammos.Count, target, ammoOrder);
        }
        
        public override async Task AfterUse(Unit source, Unit target, bool conduct = false)
        {
            await base.AfterUse(source, target);
            
            if (Battle.Instance.PlayerState == BattleState.End) return;
            
            // 为风怨添加Mul
            for (var i = 0; i < MulModifier - 1; i++)
                await Battle.Instance.FireShot();
        }

        public override int ShotAfterUse(int curShot)
        {
            MulModifier = curShot;
            return 0;
        }
    }
}
