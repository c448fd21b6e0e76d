/*
 * Restores sanity by an amount decoded from the card data, then lets the player's buffs with the
 * 上子弹时 trigger fire again after use.
 */
using System;
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    // 412,回理智

    public class SanRecover : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            var sanRecover = int.Parse(Config.Data);
            // 999 fills sanity to the cap: with cap 10 and current 3 it adds 7.
            if (sanRecover == 999)
                sanRecover = Battle.Instance.SanCap - Battle.Instance.CurSan;
            else if (sanRecover >= 7770)
            {
                // Values from 7770 up roll once per point above 7770. For example, 7773 makes
                // three rolls, each adding 1 when the random value is at most 0.5, so it restores
                // 0 to 3.
                var succeedChance = sanRecover - 7770;
                var succeed = 0;
                for (var i = 0; i < succeedChance; i++)
                    if (Utils.随机数(0, 1f) <= 0.5f)
                        succeed++;

                sanRecover = succeed;
            }

            await Battle.Instance.SetSan(Battle.Instance.CurSan + sanRecover);
            
            if (Battle.Instance.PlayerState == BattleState.End) return;
            
            AddSpawned(source);
        }

        public override async Task AfterUse(Unit source, Unit target, bool conduct = false)
        {
            await base.AfterUse(source, target);
            
            // 理智破裂-每牌也会触发
            for(var i = Battle.Instance.Player.Buffs.Count - 1; i >= 0; i--)
            {
                var buff = Battle.Instance.Player.Buffs[i];
                if (StringHelper.IsValidTrigger(buff, "上子弹时"))
                    await buff.UseMore();
            }
        }
    }
}
