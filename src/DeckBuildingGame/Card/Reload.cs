/*
 * Loads rounds of type Config.Data2 one at a time, raising CurShot and calling LoadShot for each.
 * After the base AfterUse, it runs UseMore on every player buff whose trigger is "上子弹时".
 */
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class Reload : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            int ammoCnt = int.Parse(Config.Data);
            // 999 fills the magazine: with ShotCap 6 and CurShot 2, four rounds are loaded.
            if (ammoCnt == 999)
                ammoCnt = Battle.Instance.ShotCap - Battle.Instance.CurShot;
            else
            {
                if (ammoCnt >= 7770)//特殊数字，尾数7770+n 装填n颗弹药，50%概率
                {
                    int cnt = 0;
                    // Example: Data 7773 rolls three times, so between 0 and 3 rounds are loaded.
                    for (int i = 0; i < ammoCnt - 7770; i++)
                    {
                        if (Utils.随机数(0f, 1f) <= 0.5f)
                            cnt++;
                    }

                    ammoCnt = cnt;
                }
            }

            for (int i = 0; i < ammoCnt; i++)
            {
                await Battle.Instance.SetShot(Battle.Instance.CurShot+1, false, false);
                await Battle.Instance.LoadShot(Config.Data2, false);
            }
            
            if (Battle.Instance.PlayerState == BattleState.End) return;
            AddSpawned(source);
        }
        public override async Task AfterUse(Unit source, Unit target, bool conduct = false)
        {
            await base.AfterUse(source, target);
            // Walking the list backwards keeps the remaining indices valid if a triggered buff
            // takes itself out of Buffs.
            for (int i = Battle.Instance.Player.Buffs.Count - 1; i >= 0; i--)
            {
                var buff = Battle.Instance.Player.Buffs[i];
                if (StringHelper.IsValidTrigger(buff, "上子弹时"))
                    await buff.UseMore();
            }
        }
    }
}
