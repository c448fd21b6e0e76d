/*
 * AreaHit loads one round of type Config.Data, and AfterUse runs every player buff whose trigger
 * is "上子弹时". Born sets Combo again as the sum of int.Parse(Config.Data2) random draws, each 0 or 1
 * according to the inline comment. This gives every card instance its own random Combo.
 */
using System.Threading.Tasks;
using UnityEngine;


namespace DeckBuildingGame
{
    public class ReloadRandom : Card
    {
        public override void Born(Enemy enemy = null)
        {
            base.Born(enemy);
            Combo = 0;
            // Example: Data2 "3" gives a Combo anywhere from 0 to 3.
            for (int i = 0; i < int.Parse(Config.Data2); i++)
            {
                Combo += Utils.随机数(0, 2);//随机0-1
            }
        }

        public override async Task AreaHit(Unit source, Unit target)
        {
            await Battle.Instance.SetShot(Battle.Instance.CurShot + 1, false, false);
            await Battle.Instance.LoadShot(Config.Data, false);
            if (Battle.Instance.PlayerState == BattleState.End) return;
            AddSpawned(source);
        }
        
        public override async Task AfterUse(Unit source, Unit target, bool conduct = false)
        {
            await base.AfterUse(source, target);
            for (int i = Battle.Instance.Player.Buffs.Count - 1; i >= 0; i--)
            {
                var buff = Battle.Instance.Player.Buffs[i];
                if (StringHelper.IsValidTrigger(buff, "上子弹时"))
                    await buff.UseMore();
            }
        }
    }
}
