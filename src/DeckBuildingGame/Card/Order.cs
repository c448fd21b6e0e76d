/*
 * Plays a card whose hits make the targeted enemies act on their own. After the cost, the name
 * banner and the attack animation, each combo step runs AreaHit, then has every living target run
 * SelfUse up to int.Parse(Config.Data) times. Paying Blood replaces the whole sequence when
 * Config.Blood is positive and affordable. Config.SonTiming decides when child cards (UseMore)
 * start: "立即" starts before the combo loop and runs alongside it, "连击" runs after every step, and
 * "正常" or "五行循环" run after the loop. Any pending child task is awaited before AfterUse.
 */
using System.Threading.Tasks;
using UnityEngine;
using System.Collections.Generic;

namespace DeckBuildingGame
{
    public class Order : Card
    {
        public override async Task Use(Unit source, Unit target = null, bool conduct = false)
        {
            await TaskHelper.Wait(Config.PreparationTime);
            // Example: Blood 3 with CurBlood 5 calls UseBlood and returns, skipping CostSan and
            // every step below.
            if (Config.Blood > 0 && Config.Blood <= Battle.Instance.CurBlood)
            {
                await UseBlood(source, target);
                return;
            }

            await CostSan(source, target);
            if (!string.IsNullOrEmpty(Config.Name))
                source.UnitView.ShowCard(Config.Name);
            PlayMetaFireAnim(source, target);
            // An action without "随机" or "不重复" animates once here; actions containing either word
            // animate inside the loop, once per combo step.
            if (string.IsNullOrEmpty(Config.Action) || (!Config.Action.Contains("随机") && !Config.Action.Contains("不重复")))
                await AtkAnim(source, target);
            if (Config.SonTiming != "连击") 
                CheckCanUseMore(source, target);
            // sonTask stays null unless a SonTiming branch starts it, which makes the await at the
            // end a no-op.
            Task sonTask = null;
            if (Config.SonTiming == "立即")
                sonTask = UseMore(source, target);
            
            await TaskHelper.Wait(EfxConfig.HitDelay);
            for (int i = 0; i < Combo; i++)
            {
                if (Config.SonTiming == "连击") 
                    CheckCanUseMore(source, target);
                if (!string.IsNullOrEmpty(Config.Action))
                {
                    if (Config.Action.Contains("随机") || Config.Action.Contains("不重复"))
                    {
                        await AtkAnim(source, target);
                    }
                }
                
                // The targetless projectile plays on every step unless EfxConfig.SingleShot is
                // set; with SingleShot it plays only while HitIdx is -1.
                if (!string.IsNullOrEmpty(EfxConfig.HitPosition) && !IsHitPositionNeedTarget(EfxConfig.HitPosition, true))
                {
                    if (HitIdx == -1 || !EfxConfig.SingleShot) 
                        await source.UnitView.ProjectileAnim(null, EfxConfig, Vector3.zero);
                }
                await AreaHit(source, target);
                await TaskHelper.Wait(Config.Delay);
                List<Unit> hitTargets = GetTargets(source, target);
                foreach (var hitTarget in hitTargets)
                {
                    if (!hitTarget.Alive())
                        continue;
                    Enemy enemy = hitTarget as Enemy;

                    // Config.Data is parsed again on each pass and must hold an integer. Each pass
                    // waits 0.01 s, lets the enemy act, and stops early once the enemy is dead.
                    for (int j = 0; j < int.Parse(Config.Data); j++)
                    {
                        await TaskHelper.Wait(0.01f);
                        
                        await enemy.SelfUse();
                        
                        Debug.Log("attack once");
                        if (!enemy.Alive())
                        {
                            // When SelfUse leaves the enemy dead, Die is called here and the loop
                            // moves on to the next target.
                            await enemy.Die();
                            break;
                        }
                        else
                        {
                            Debug.Log("attack once");
                            enemy.ShowIntent();
                        }
                    }

                    
                    if (Battle.Instance.PlayerState == BattleState.End) return;
                }
                if (Config.SonTiming == "连击")
                    await UseMore(source, target);
                PreTargets = null;
                // If the source dies or the battle ends mid-combo, InUse is completed with false
                // and a melee attacker returns to its place. AfterUse and any pending child task
                // are then skipped.
                if (!source.Alive() || Battle.Instance.PlayerState == BattleState.End)
                {
                    InUse.TrySetResult(false);
                    if (IsMelee)
                    {
                        if (MeleeAnim != null) await MeleeAnim;
                        await source.UnitView.MeleeReturn();
                    }

                    return;
                }

                await AfterAreaHit(source);
            }

            if (Config.SonTiming is "正常" or "五行循环")
                sonTask = UseMore(source, target);
            if (sonTask != null) await sonTask;
            await AfterUse(source, target);
        }
    }
}
