/*
 * Makes each living target, treated as an Enemy, run its own SelfUse after a short wait, then
 * pauses half a second before recording the spawn. After use, every summon shows its intent.
 */
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    // 514,灵魂相契+

    public class SoulboundAroma : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            var targetList = GetTargets(source, target);
            foreach (var hitTarget in targetList)
            {
                if (!hitTarget.Alive()) continue;
                
                var summon = hitTarget as Enemy;
                await 0.01f.Wait();
                await summon.SelfUse();
                // The loop stops only when the battle has ended while this summon is still alive.
                if (summon.Alive() && Battle.Instance.PlayerState == BattleState.End) return;
            }

            await 0.5f.Wait();
            AddSpawned(source);
        }

        public override async Task AfterUse(Unit source, Unit target, bool conduct = false)
        {
            await base.AfterUse(source, target, conduct);
            
            // 为了支持人偶,所有人偶都会显示
            foreach (var enemy in Battle.Instance.Summons)
                enemy.ShowIntent();
        }
    }
}
