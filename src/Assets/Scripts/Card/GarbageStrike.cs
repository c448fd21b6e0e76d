using UnityEngine;

namespace DeckBuildingGame
{
    // Token: 0x020001BD RID: 445
    public class GarbageStrike : Card
    {
        // Token: 0x06000AEE RID: 2798 RVA: 0x0003DF02 File Offset: 0x0003C102
        public int DamageMod()
        {
            return (Battle.Instance == null || Battle.Instance.PlayerState == BattleState.End) ? 0 : (Battle.Instance.DiscardPile.Count / int.Parse(Config.Data));
        }

        // Token: 0x06000AEF RID: 2799 RVA: 0x0003DF4C File Offset: 0x0003C14C
        public override int AltDamage(int baseDamage, Unit target, int ammoOrder = 1)
        {
            return base.AltDamage(baseDamage + DamageMod(), target, ammoOrder);
        }

        // Token: 0x06000AF0 RID: 2800 RVA: 0x0003DF85 File Offset: 0x0003C185
        public override int BaseDamage(Unit source, Unit target)
        {
            return Mathf.FloorToInt((float)(Mul * (((Config.Atk >= 0) ? Config.Atk : Config.HPDec) + DamageMod())));
        }
    }
}
