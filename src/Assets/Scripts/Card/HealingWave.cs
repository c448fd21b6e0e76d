/*
 * Resolves one hit of a card on one target. After the animations, an enemy target takes damage
 * followed by a long chain of on-hit effects from the source's buffs, while a same-side target is
 * healed by Config.Atk. Block, healing and the card's own buffs are applied after that. Each step
 * re-checks that the units are alive and returns once the target dies. LastHitTarget carries the
 * previous hit point from one call to the next.
 */
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class HealingWave : Card
    {
        /// <summary>
        /// Hit point of the previous target, kept across calls. It starts at the zero vector and is
        /// passed to the next projectile animation.
        /// </summary>
        public Vector3 LastHitTarget = new Vector3();
        public override async Task Hit(Unit source, Unit target)
        {
            if (!target.Alive())
            {
                return;
            }
            Debug.Log(source.Id + " is using a card " + Id + " on " + target.Id);
            // HitIdx is counted even when the card only points at the target and does not fire.
            HitIdx++;

            if (Config.Target == "指向但是不放")
            {
                return;
            }
            PlayFireAnim(source);
            if (!string.IsNullOrEmpty(EfxConfig.HitPosition) && IsHitPositionNeedTarget(EfxConfig.HitPosition, false))
            {
                // With SingleShot set, the projectile plays only when HitIdx is 0 after the
                // increment; without it, every hit plays the projectile.
                if (HitIdx == 0 || !EfxConfig.SingleShot)
                {
                    await source.UnitView.ProjectileAnim(target, EfxConfig, LastHitTarget);
                }
            }
            LastHitTarget =target.UnitView.GetPoint("Hit");
            // An Id containing 黑风老祖灵魂冲击 uses up one 灵魂碎片 stack from the source and refreshes its
            // soul-charge display.
            if (Id.Contains("黑风老祖灵魂冲击"))
            {
                await source.GetBuff("灵魂碎片").AddStack(-1);
                source.UnitView.SetSoulCharge();
            }
            bool damageDealt = false;
            // The damage branch is skipped when both Atk and HPDec are negative, and also when the
            // target is on the source's own side.
            if (Config.Atk >= 0 || Config.HPDec >= 0)
            {
                if (target.IsAlly != source.IsAlly)
                {
                    damageDealt = true;
                    var damage = GetDamage(source, target);
                    if (damage > 0)
                    {
                        // DmgCnt counts only hits whose computed damage is above zero.
                        DmgCnt++;
                    }
                    // These buff checks are read before GetHarm, so the effects below follow the
                    // state at the moment of the hit even if GetHarm changes it.
                    bool woundTriggered = target.GetBuff("伤口") != null;
                    bool burnAmmoLoaded = source.GetBuff("燃烧弹") != null;
                    bool noctilucentAmmoLoaded = source.GetBuff("夜光弹") != null;
                    // IsDodged is reset here and checked at the end to decide whether the card's
                    // own buffs are applied.
                    IsDodged = false;
                    await target.GetHarm(damage, Config.HPDec > 0, this, source);
                    // This does not apply to Carnage cards. The source's buffs are walked from the
                    // end so that removing the current buff does not shift the ones still to be
                    // visited.
                    if (source.Alive()&woundTriggered && TypeHelper.CardName(Config.Type) != "Carnage")
                    {
                        for (var i = source.Buffs.Count - 1; i >= 0; i--)
                        {
                            var buff = source.Buffs[i];
                            if (StringHelper.IsValidTrigger(buff, "触发敌人伤口"))
                            {
                                await buff.UseMore(null, false, -1);
                            }
                        }
                    }
                    if (source.Alive() && source.GetBuff("嗜血魔剑") != null)
                    {
                        var cnt = source.GetBuff("嗜血魔剑").Stack;
                        // Heals floor(damage × stacks × 0.5); for example, damage 9 with one stack
                        // heals 4. The method ends if the source died while healing.
                        var heals = Mathf.FloorToInt(damage * cnt * 0.5f);
                        await source.GetHealing(heals);
                        if (!source.Alive()) { return; }


                    }
                    if (source.Alive() && source.GetBuff("血槽牙") != null)
                    {
                        var cnt = source.GetBuff("血槽牙").Stack;
                        // Heals damage × stacks in full; for example, damage 5 with two stacks
                        // heals 10.
                        var heals = Mathf.FloorToInt(damage * cnt);
                        await source.GetHealing(heals);
                        if (!source.Alive()) { return; }


                    }
                    // Deals an extra 6 harm with the second GetHarm flag set, unless the hit
                    // IsPenetrated.
                    if (target.Alive() && source.GetBuff("透骨钉BUFF") != null && !IsPenetrated)
                    {
                        await target.GetHarm(6, true);
                    }
                    // Compares the computed damage, not what the target actually lost, with 8
                    // before adding 5 harm.
                    if (target.Alive() && source.GetBuff("钩镰BUFF") != null && damage >= 8)
                    {
                        await target.GetHarm(5);
                    }
                    // Loaded ammo buffs add 5 燃烧 or 2 易伤, but only when CanShot allows it and the
                    // source is not hitting itself.
                    if (target.Alive() & burnAmmoLoaded && source != target && CanShot())
                    {
                        await target.AddBuff("燃烧",5);
                    }
                    if (target.Alive() & noctilucentAmmoLoaded && source != target && CanShot())
                    {
                        await target.AddBuff("易伤",2);
                    }
                    if (target.Alive() && source.GetBuff("慢性毒药") != null && source != target)
                    {
                        await target.AddBuff("虚弱", source.GetBuff("慢性毒药").Stack);
                    }
                    if (target.Alive() && source.GetBuff("毒牙") != null && source != target)
                    {
                        await target.AddBuff("中毒", source.GetBuff("毒牙").Stack);
                    }
                    // Applies when the player holds 毒液浸泡 and the attacker is in
                    // Battle.Instance.Summons; it adds 中毒 with AddBuff's default stack.
                    if(target.Alive() && Battle.Instance.Player.GetBuff("毒液浸泡") != null && Battle.Instance.Summons.Contains(source as Enemy) && source != target)
                    {
                        ItemManager.Instance.TriggerGlow("毒液浸泡");
                        await target.AddBuff("中毒");
                    }
                    if(target.Alive() && source != target)
                    {
                        // Every source buff with a BuffViaAtk id passes that buff to the target
                        // with the same stack count. Each buff is looked up again by Id and
                        // skipped if it is gone.
                        for (var i = source.Buffs.Count - 1; i >= 0; i--)
                        {
                            var buff = source.GetBuff(source.Buffs[i].Id);
                            if (buff != null && !string.IsNullOrEmpty(buff.Config.BuffViaAtk)) 
                            {
                                Debug.Log("is " + buff.Id);
                                await target.AddBuff(buff.Config.BuffViaAtk,buff.Stack);
                            }
                        }
                    }
                    // Marks the target with 三花聚顶 and strips it from every other unit in Enemies,
                    // so at most the target keeps it among them.
                    if (source.GetBuff("三花聚顶生成器") != null && source != target && CanShot())
                    {
                        if (target.Alive())
                        {
                            await target.AddBuff("三花聚顶");
                        }              
                        foreach (var monster in Battle.Instance.Enemies)
                        {
                            if (monster != target)
                            {
                                var buff = monster.GetBuff("三花聚顶");
                                if (buff != null)
                                {
                                    await monster.RemoveBuff(buff);
                                }
                            }
                        }
                    }
                    // Applies only in the battle whose Monster1 is 3_R_狐狸三姐妹, and only when the
                    // player hits a target that lacks 头牌; the mark then moves to that target.
                    if (Battle.Instance.Config.Monster1 == "3_R_狐狸三姐妹" && target.Alive() && source != target && source == Battle.Instance.Player && target.GetBuff("头牌") == null)
                    {
                        await target.AddBuff("头牌");
                        foreach (var monster in Battle.Instance.Enemies)
                        {
                            if (monster != target)
                            {
                                var buff = monster.GetBuff("头牌");
                                if (buff != null)
                                {
                                    await monster.RemoveBuff(buff);
                                }
                            }
                        }
                    }
                    if (target.Alive() && source.GetBuff("淬毒") != null && source != target)
                    {
                        await target.AddBuff("中毒", source.GetBuff("淬毒").Stack);
                    }
                    if (target.Alive() && source.GetBuff("涂毒") != null && source != target)
                    {
                        await target.AddBuff("中毒", 3);
                    }
                    if (target.Alive() && source.GetBuff("攻击挂灾祸") != null && source != target)
                    {
                        await target.AddBuff("灾祸", source.GetBuff("攻击挂灾祸").Stack);
                    }
                    if (target.Alive() && source.GetBuff("攻击附带燃烧2耶") != null && source != target)
                    {
                        await target.AddBuff("燃烧", source.GetBuff("攻击附带燃烧2耶").Stack * 2);
                    }
                    if (target.Alive() && source.GetBuff("齿刃2段") != null && source != target)
                    {
                        ItemManager.Instance.TriggerGlow("齿刃");
                        await target.AddBuff("伤口", source.GetBuff("齿刃2段").Stack * 2);
                        // The 齿刃2段 buff is spent after giving 伤口 at twice its stacks; for example,
                        // 2 stacks give 4.
                        await source.RemoveBuff(source.GetBuff("齿刃2段"));
                    }
                    if (target.Alive() && source.GetBuff("伤害降低2临时力量") != null && source != target)
                    {
                        // Lowers the target's 临时神力 by twice the stacks; for example, 3 stacks give
                        // -6.
                        await target.AddBuff("临时神力", -source.GetBuff("伤害降低2临时力量").Stack * 2);
                    }
                    if (target.Alive() && source.GetBuff("劝善") != null && source != target)
                    {
                        await target.AddBuff("临时神力", -source.GetBuff("劝善").Stack);
                    }
                    if (target.Alive() && source.GetBuff("浸油") != null && source != target)
                    {
                        await target.AddBuff("燃烧", source.GetBuff("浸油").Stack);
                    }
                    if (source.Alive())
                    {
                        // Last, fires every source buff that triggers on 攻击造成伤害, walked from the
                        // end as above.
                        for (var i = source.Buffs.Count - 1; i >= 0; i--)
                        {
                            var buff = source.Buffs[i];
                            if (StringHelper.IsValidTrigger(buff, "攻击造成伤害"))
                            {
                                await buff.UseMore(null, false, -1);
                            }
                        }
                    }
                }
            }
            // The hit animation is played here only when the damage branch was skipped.
            if (!damageDealt)
            {
                PlayHitAnim(target);
            }
            if (!target.Alive())
            {
                return;
            }
            if (Config.Armor >= 0)
                await target.GetBlock(GetArmor(source));
            if (!target.Alive())
            {
                return;
            }
            if (Config.Heal >= 0)
                await target.GetHealing(GetHeal(source));
            // A same-side target is also healed by Config.Atk; for example, Atk 6 heals 6 on top
            // of any Config.Heal.
            if (target.IsAlly == source.IsAlly)
            {
                await target.GetHealing(Config.Atk);
            }
            if (!target.Alive())
            {
                return;
            }
            if (!IsDodged)
            {
                await AddBuff(source, target);
            }
        }
    }
   
}
