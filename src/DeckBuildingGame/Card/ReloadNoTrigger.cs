/*
 * Loads Config.Data rounds of type Config.Data2 the way Reload does, but no "上子弹时" buffs are
 * triggered afterwards. A value of 999 loads up to ShotCap. A value of 7770 or more loads a random
 * count from Utils.随机数, with Data minus 7770 as the bound.
 */
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    public class ReloadNoTrigger : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            int ammoCnt = int.Parse(Config.Data);
            if (ammoCnt == 999)
                ammoCnt = Battle.Instance.ShotCap - Battle.Instance.CurShot;
            if (ammoCnt >= 7770)//特殊数字，尾数7770+n 装填0到n-1颗弹药，均匀分布
                ammoCnt = Utils.随机数(0, ammoCnt - 7770);
            
            for (int i = 0; i < ammoCnt; i++)
            {
                await Battle.Instance.SetShot(Battle.Instance.CurShot+1, false, false);
                await Battle.Instance.LoadShot(Config.Data2, false);
            }
            
            if (Battle.Instance.PlayerState == BattleState.End) return;
            AddSpawned(source);
        }
    }
}
