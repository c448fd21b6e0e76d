/*
 * Adds damage from a "临时神力" buff whose Id is "火气": each stack adds Config.Data minus 1 on top of
 * the base result. GetDamage reads the buff from the source and ignores it when the source targets
 * itself. AltDamage reads it from the player and returns the base result unchanged when there is
 * no battle or it has ended.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DeckBuildingGame
{
    // Token: 0x020001B2 RID: 434
    public class FirePunch : Card
    {
        // Token: 0x06000AD8 RID: 2776 RVA: 0x0003D984 File Offset: 0x0003BB84
        public override int GetDamage(Unit source, Unit target)
        {
            int damage = base.GetDamage(source, target);
            Buff buff = source.GetBuff("临时神力");
            // Example: 4 stacks with Data 3 add 4 × 2 = 8, while Data 1 adds nothing.
            if (buff != null && source != target && buff.Id == "火气") damage += buff.Stack * (int.Parse(Config.Data) - 1);
            return damage;
        }

        // Token: 0x06000AD9 RID: 2777 RVA: 0x0003D9E8 File Offset: 0x0003BBE8
        public override int AltDamage(int baseDamage, Unit target, int ammoOrder = 1)
        {
            int damage = base.AltDamage(baseDamage, target, ammoOrder);
            
            if (Battle.Instance == null || Battle.Instance.PlayerState == BattleState.End)
            {
                return damage;
            }
            
            // Here the buff is taken from the player, not from a source unit.
            Buff buff = Battle.Instance.Player.GetBuff("临时神力");
            if (buff != null && buff.Id == "火气") damage += buff.Stack * (int.Parse(Config.Data) - 1);
            return damage;
        }
    }
}
