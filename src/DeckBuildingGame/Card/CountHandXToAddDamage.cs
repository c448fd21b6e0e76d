/*
 * Adds bonus damage equal to the other cards in hand times the integer in Config.Data. Use takes
 * that count into _handCnt before base.Use runs, and BaseDamage reads that stored count, while
 * AltDamage recounts the live hand on every call until the battle ends.
 */
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class CountHandXToAddDamage : Card
    {
        
        private int _handCnt;
        public override async Task Use(Unit source, Unit target = null, bool conduct = false)
        {
            // 在使用前计算手牌数量（不算自身）
            _handCnt = Battle.Instance.Hand.Count(c => c != this);
            await base.Use(source, target, conduct);
        }
        
        public override int AltDamage(int baseDamage, Unit target, int ammoOrder = 1)
        {
            if (Battle.Instance == null || Battle.Instance.PlayerState == BattleState.End)
            {
                return base.AltDamage(baseDamage, target, ammoOrder);
            }
            // 计算手牌数量（不算自身）
            int handCnt = Battle.Instance.Hand.Count(c => c != this);
            int extraDamage = handCnt * int.Parse(Config.Data);
            int altDamage = base.AltDamage(baseDamage + extraDamage, target, ammoOrder);
            return altDamage;
        }
        
        public override int BaseDamage(Unit source, Unit target)
        {
            // 使用使用时记录的手牌数量
            int extraDamage = _handCnt * int.Parse(Config.Data);
            // Example: Mul 1.5, Atk 4 and a stored bonus of 6 give floor(1.5 × 10) = 15; a
            // negative Atk switches the base value to HPDec.
            int baseDamage = Mathf.FloorToInt(Mul * ((Config.Atk >= 0 ? Config.Atk : Config.HPDec) + extraDamage));
            return baseDamage;
        }
    }
}
