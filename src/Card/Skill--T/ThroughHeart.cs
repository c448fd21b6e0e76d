/*
 * Deals a multi-target attack whose damage is computed once from the first target and grows with
 * each hit, then detonates fire counters. AreaHit fixes _damage, calls Hit on each living target
 * and stops if the battle ends; then, for every unit, it removes one nonzero "炎火计数" buff and deals
 * harm equal to its stack, and finally may fire a shot and records spawns. Hit advances HitIdx,
 * plays effects, and in its damage branch passes CalculateDamage(_damage, HitIdx) to GetHarm
 * before a long chain of on-hit effects driven by the source's buffs. After either branch, block,
 * healing and the card's own buffs follow, each only while the target stays alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class ThroughHeart : Card
    {
        /// <summary>
        /// Base damage set by AreaHit from the first target and reused for every hit of the same
        /// play.
        /// </summary>
        private int _damage;
    
        /// <summary>
        /// Adds x times the integer in Config.Data to y; with y 10, x 2 and Data "3", the result is
        /// 16.
        /// </summary>
        private int CalculateDamage(int y, int x)
        {
            return y + x * int.Parse(Config.Data);
        }
        public override async Task AreaHit(Unit source, Unit target)
        {
            Debug.Log(source.Id + " is using a card " + Id + " on " + target?.Id);
            var targets = GetTargets(source, target);

            // Damage is evaluated once against targets[0], so later targets take the same base and
            // differ only by hit index.
            _damage = GetDamage(source, targets[0]);
            
            foreach (var hitTarget in targets)
            {
                if (!hitTarget.Alive()) continue;
                await Hit(source, hitTarget);
                if (Battle.Instance.PlayerState == BattleState.End)
                {
                    return;
                }
            }

            foreach (var unit in Battle.Instance.GetAllUnits())
            {
                // Walking backwards keeps indices valid while a buff is removed; the stack is read
                // before removal, and break limits each unit to one detonation.
                for (var i = unit.Buffs.Count - 1; i >= 0; --i)
                {
                    if (unit.Buffs[i].Id == "炎火计数" && unit.Buffs[i].Stack != 0)
                    {
                        var fireStack = unit.Buffs[i].Stack;
                        await unit.RemoveBuff(unit.Buffs[i]);
                        await unit.GetHarm(fireStack);
                        break;
                    }
                }
            }

            if (GetShot() > 0)
            {
                await Battle.Instance.FireShot(); 
            }
            AddSpawned(source);
        }

        public override async Task Hit(Unit source, Unit target)
        {
            // A dead target returns before HitIdx moves, so it does not raise the damage of later
            // hits.
            if (!target.Alive()) return;
            HitIdx++;
            Debug.Log("HitIdx: " + HitIdx);
            // With this target setting the hit only counts toward HitIdx and has no other effect.
            if (Config.Target == "指向但是不放") return;
        
            PlayFireAnim(source);
            // The projectile plays only when a hit position is set and needs a target, and on
            // every hit unless SingleShot limits it to HitIdx 0.
            if (!string.IsNullOrEmpty(EfxConfig.HitPosition) && IsHitPositionNeedTarget(EfxConfig.HitPosition, false) &&
                (HitIdx == 0 || !EfxConfig.SingleShot))
            {
                if (source.UnitView != null) {
                    await source.UnitView.ProjectileAnim(target, EfxConfig, default(Vector3)); 
                }
            }

            // While any enemy holds "潜行", a player or summon attack on a single enemy target ends
            // here, before any buff or damage; cards whose Target contains "全体" still go through.
            if ((source == Battle.Instance.Player || (Battle.Instance.Summons?.Contains(source) ?? false)) &&
                (Battle.Instance.Enemies?.Count > 0 && Battle.Instance.Enemies.Any(e => e.GetBuff("潜行") != null) &&
                 Config.Alignment == "敌人" && !string.IsNullOrEmpty(Config.Target) &&
                 !Config.Target.Contains("全体")))
            {
                return;
            }

            await AddBuffBeforeHit(target);
            // Cards whose Id contains this name spend one "灵魂碎片" stack per hit and refresh the
            // soul display.
            if (Id.Contains("黑风老祖灵魂冲击"))
            {
                await source!.GetBuff("灵魂碎片").AddStack(-1);
                source.UnitView.SetSoulCharge();
            }

            // Damage applies when Atk or HPDec is non-negative, or when Atk is -1 and the card is
            // tagged "攻击" with a keyword containing "伤害".
            if (Config.Atk >= 0 || Config.HPDec >= 0 ||
                (Config.Atk == -1 && Config.Tag != null && Config.Tag.Contains("攻击") && Config.Keyword != null && Config.Keyword.Any(c => c.Contains("伤害"))))
            {
                var damage = CalculateDamage(_damage, HitIdx);
                // DmgCnt counts hits with positive damage, and DmgPoint is raised to any larger
                // single hit.
                if (damage > 0) DmgCnt++;
                if (damage > DmgPoint)
                {
                    DmgPoint = damage;
                }
                
                // These flags are read before GetHarm, so the wound, burn and noctilucent effects
                // below follow the state from before this hit's harm.
                var woundTriggered = target.GetBuff("伤口") != null;
                bool burnAmmoLoaded = source.GetBuff("燃烧弹") != null;
                var noctilucentAmmoLoaded = source.GetBuff("夜光弹") != null;

                // IsDodged is cleared per hit and read at the end to decide whether the card's
                // buffs reach the target.
                IsDodged = false;
                if (damage >= 100 && TypeHelper.CardName(Config.Type) == "PoisonBurst")
                {
                    AchievementManager.Instance.ChangeAchievementStatus("毒爆很疼");
                }
                await target.GetHarm(damage, Config.HPDec > 0, this, source);
                // Wound-triggered buffs on the source fire once per hit, except for the Carnage
                // card type; the reverse walk keeps indices valid if a buff removes itself.
                if (source.Alive() && woundTriggered && TypeHelper.CardName(Config.Type) != "Carnage")
                {
                    for (var i = source.Buffs.Count - 1; i >= 0; --i)
                    {
                        var buff = source.Buffs[i];
                        if (buff.IsValidTrigger("触发敌人伤口"))
                        {
                            await buff.UseMore();
                        }
                    }
                }

                if (source.Alive() && source.GetBuff("血槽牙") != null)
                {
                    var bloodStack = source.GetBuff("血槽牙").Stack;
                    // Heals damage times the stack; for example, 7 damage with 2 stacks heals 14.
                    // If the source is not alive afterwards, the rest of the hit is skipped.
                    var healValue = Mathf.FloorToInt(damage * bloodStack);
                    await source.GetHealing(healValue);
                    if (!source.Alive()) return;
                }
                
                // Adds a fixed 6 harm with the second flag set unless the card is marked
                // IsPenetrated.
                if (target.Alive() && source.GetBuff("透骨钉BUFF") != null && !IsPenetrated)
                {
                    await target.GetHarm(6, true);
                }
                
                // Only hits of at least 8 computed damage add the extra 5 harm.
                if (target.Alive() && source.GetBuff("钩镰BUFF") != null && damage >= 8)
                {
                    await target.GetHarm(5);
                }

                // The ammo effects need CanShot and never apply when a unit hits itself.
                if (target.Alive() && burnAmmoLoaded && source != target && CanShot())
                {
                    await target.AddBuff("燃烧", 5);
                }

                if (target.Alive() && noctilucentAmmoLoaded && source != target && CanShot())
                {
                    await target.AddBuff("易伤", 3);
                }

                if (target.Alive() && source.GetBuff("慢性毒药") != null && source != target)
                {
                    await target.AddBuff("虚弱", source.GetBuff("慢性毒药").Stack);
                }
                
                if (target.Alive() && source.GetBuff("毒牙") != null && source != target)
                {
                    await target.AddBuff("中毒", source.GetBuff("毒牙").Stack);
                }

                // This and the next effect apply only to attacks by summons and depend on a buff
                // held by the player.
                if (target.Alive() && Battle.Instance.Player.GetBuff("毒液浸泡") != null && Battle.Instance.Summons.Contains(source) && source != target)
                {
                    ItemManager.Instance.TriggerGlow("毒液浸泡");
                    await target.AddBuff("中毒", 2);
                }
                
                if (target.Alive() && Battle.Instance.Player.GetBuff("粘液") != null && Battle.Instance.Summons.Contains(source) && source != target)
                {
                    if (source.Id.Contains("玉蟾") || source.Id.Contains("壁虎"))
                    {
                        ItemManager.Instance.TriggerGlow("粘液");
                        await target.AddBuff("中毒", 4);
                    }
                }

                // Each source buff whose config names a BuffViaAtk passes that buff to the target
                // with the same stack count.
                if (target.Alive() && source != target)
                {
                    for (var i = source.Buffs.Count - 1; i >= 0; --i)
                    {
                        var buff = source.GetBuff(source.Buffs[i].Id);
                        if (buff != null && !string.IsNullOrEmpty(buff.Config.BuffViaAtk))
                        {
                            Debug.Log("is " + buff.Id);
                            await target.AddBuff(buff.Config.BuffViaAtk, buff.Stack);
                        }
                    }
                }

                // The target gains "三花聚顶" and every other enemy loses it, so the mark moves to the
                // latest target; the removal runs even if the target died.
                if (source.GetBuff("三花聚顶生成器") != null && source != target && CanShot())
                {
                    if (target.Alive())
                    {
                        await target.AddBuff("三花聚顶", 1);
                    }
                    foreach (var unit in Battle.Instance.Enemies)
                    {
                        if (unit != target)
                        {
                            var buff = unit.GetBuff("三花聚顶");
                            if (buff != null)
                            {
                                await unit.RemoveBuff(buff);
                            }
                        }
                    }
                }

                // Only in this monster battle, a player hit on a target without "头牌" moves the
                // mark to that target, clearing it from the other enemies.
                if (Battle.Instance.Config.Monster1 == "3_R_狐狸三姐妹" && target.Alive() && source != target && source == Battle.Instance.Player && target.GetBuff("头牌") == null)
                {
                    await target.AddBuff("头牌", 1);
                    foreach (var unit in Battle.Instance.Enemies)
                    {
                        if (unit != target)
                        {
                            var buff = unit.GetBuff("头牌");
                            if (buff != null)
                            {
                                await unit.RemoveBuff(buff);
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

                // Applies wounds at twice the stack, then removes the source buff, so it works on
                // one hit only.
                if (target.Alive() && source.GetBuff("齿刃2段") != null && source != target)
                {
                    ItemManager.Instance.TriggerGlow("齿刃");
                    await target.AddBuff("伤口", source.GetBuff("齿刃2段").Stack * 2);
                    await source.RemoveBuff(source.GetBuff("齿刃2段"));
                }
                
                // Both effects give a negative "临时神力" stack: twice the stack here, the stack
                // itself below.
                if (target.Alive() && source.GetBuff("伤害降低2临时力量") != null && source != target)
                {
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

                // Damage-dealt triggers depend only on the source being alive, not on the target.
                if (source.Alive())
                {
                    for (var i = source.Buffs.Count - 1; i >= 0; --i)
                    {
                        var buff = source.Buffs[i];
                        if (buff.IsValidTrigger("攻击造成伤害"))
                        {
                            await buff.UseMore();
                        }
                    }
                }
            }
            else
            {
                PlayHitAnim(target, false);
            }
            
            // Each step rechecks the target, since the previous await may have left it dead; block
            // and healing run only when their config value is non-negative.
            if (!target.Alive()) return;
            if (Config.Armor >= 0)
            {
                await target.GetBlock(GetArmor(source));
            }
            if (!target.Alive()) return;
            if (Config.Heal >= 0)
            {
                await target.GetHealing(GetHeal(source));
            }
            if (!target.Alive()) return;
            if (!IsDodged)
            {
                await AddBuff(source, target);
            }
        }
    }
}
