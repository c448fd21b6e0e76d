using DG.Tweening;
using Spine.Unity;
using UnityEngine;

namespace DeckBuildingGame
{
    // Token: 0x020001A2 RID: 418
    public class Finale : Card
    {
        // Token: 0x06000AB9 RID: 2745 RVA: 0x0003CC98 File Offset: 0x0003AE98
        public override int AltDamage(int baseDamage, Unit target, int ammoOrder = 1)
        {
            return (Battle.Instance == null || Battle.Instance.PlayerState == BattleState.End) ? baseDamage : base.AltDamage(baseDamage * ((Battle.Instance.Ammos.Count == 1) ? int.Parse(base.Config.Data) : 1), target, ammoOrder);
        }

        // Token: 0x06000ABA RID: 2746 RVA: 0x0003CCE4 File Offset: 0x0003AEE4
        public override int BaseDamage(Unit source, Unit target)
        {
            return Mathf.FloorToInt((float)(this.Mul * ((base.Config.Atk >= 0) ? base.Config.Atk : base.Config.HPDec) * ((Battle.Instance.Ammos.Count == 1) ? int.Parse(base.Config.Data) : 1)));
        }
    }
}
