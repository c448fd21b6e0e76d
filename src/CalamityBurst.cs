/*
 * For each target, CalamityBurst detonates the target's "灾祸" buff as damage equal to its stack,
 * adds 2 "虚弱" to the survivor if the player holds "咒殇", then applies the card's hit to the
 * survivor. It stops early when the battle ends, and fires a shot if GetShot is positive.
 */
using System.Threading.Tasks;
using DeckBuildingGame;
using UnityEngine;
namespace DeckBuildingGame
{
    public class CalamityBurst : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            var targets = GetTargets(source, target);
            foreach (var hitTarget in targets)
            {
                if (!hitTarget.Alive())
                {
                    return;
                }

                var calamityBuff = hitTarget.GetBuff("灾祸");
                if (calamityBuff != null)
                {
	                calamityBuff.InstantEfx(calamityBuff.EfxConfig.TriggerSound, calamityBuff.EfxConfig.TriggerEffect);
	                // The calamity stack is read but not reduced here.
	                await hitTarget.GetHarm(calamityBuff.Stack, false, null, null, 0, true);
	                if (hitTarget.Alive())
	                {
	                    if (Battle.Instance.Player.GetBuff("咒殇") != null)
	                    {
	                        await calamityBuff.Unit.AddBuff("虚弱", 2);
	                    }
	                }
                }

                if (hitTarget.Alive())
                {
	                await Hit(source, hitTarget);
                }

                if (Battle.Instance.PlayerState == BattleState.End)
                {
                    return;
                }
            }

            if (GetShot() > 0)
            {
                await Battle.Instance.FireShot();
            }
            AddSpawned(source);
        }
    }
}
