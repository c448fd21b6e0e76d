/*
 * Maps a Chinese card name to an English identifier string, and resolves a buff configuration
 * record to the id of the buff it is declared equal to. CardName is a self-contained lookup. It is
 * one chain of exact string comparisons in which the first match returns at once, and anything
 * unmatched falls through to "Card". The two BuffId overloads work as a pair. The string form
 * fetches the Buff_ record through DataManager.Instance and passes it to the record form, which
 * follows the record's Equal field one step. The class holds no state of its own, so its methods
 * can be called in any order, and results depend only on the argument and on what
 * DataManager.Instance returns at call time.
 */
using System;

namespace DeckBuildingGame
{
    /// <summary>
    /// Static with no fields, so there is nothing to initialise before use and nothing shared
    /// between calls beyond the DataManager singleton read by BuffId.
    /// </summary>
    public static class TypeHelper
    {
        /// <summary>
        /// Gets its result by walking a single if/else-if chain from top to bottom and returning
        /// the identifier paired with the first key equal to name. A name that matches nothing is
        /// compared against every key, nearly two hundred of them, before the final else returns
        /// "Card". The method never throws for any input: null and empty strings simply match no
        /// key. The mapping is fixed in code, so adding or renaming a card name means editing this
        /// chain.
        /// </summary>
        public static string CardName(string name)
        {
            // Every test in the chain uses C#'s string ==, which compares ordinally and
            // case-sensitively, character by character. A key therefore matches only when the
            // input is identical. A leading or trailing space, a line break, or a look-alike
            // character makes the test fail. Comparing null with a literal yields false rather
            // than throwing, so a null name passes every branch and reaches the fallback.
            if (name == "生成道具")
            {
                // Each branch returns immediately, so branch order never changes which identifier
                // a name receives as long as keys are distinct. If the same key were written
                // twice, only the earlier branch could ever match, and the later one would be
                // dead. Order otherwise affects only how many comparisons run before a hit: names
                // near the top are found fastest.
                return "SpawnItem";
            }
            else if (name == "无念无想")
            {
                return "NullMind";
            }
            else if (name == "结束回合")
            {
                return "EndTurn";
            }
            else if (name == "空过")
            {
                return "Pass";
            }
            else if (name == "变身")
            {
                return "ShapeShift";
            }
            else if (name == "龙妹变身")
            {
                return "DragonShift";
            }
            else if (name == "改动作")
            {
                return "StanceShift";
            }
            else if (name == "召唤")
            {
                return "Summon";
            }
            else if (name == "牺牲召唤")
            {
                return "SacrificeSummon";
            }
            else if (name == "牺牲召唤+")
            {
                // The '+' key is its own entry, separate from the plain key on the branch above.
                // Because matching is whole-string equality rather than prefix or containment,
                // "牺牲召唤" never lands here and "牺牲召唤+" never takes the previous branch. Each gets
                // its own identifier, SacrificeSummon or SacrificeSummonPlus.
                return "SacrificeSummonPlus";
            }
            else if (name == "召唤符尸")
            {
                return "SummonZombie";
            }
            else if (name == "直接召唤")
            {
                return "InstantSummon";
            }
            else if (name == "泥巴召唤")
            {
                return "MudSummon";
            }
            else if (name == "将军直接召唤")
            {
                return "GeneralInstantSummon";
            }
            else if (name == "老猴子分身")
            {
                return "MonkeySummon";
            }
            else if (name == "呼吸")
            {
                return "Breathe";
            }
            else if (name == "层数翻倍")
            {
                return "Double";
            }
            else if (name == "净化")
            {
                return "Purify";
            }
            else if (name == "释放所有静电")
            {
                return "ShockRelease";
            }
            else if (name == "释放静电")
            {
                return "ShockReleaseTo";
            }
            else if (name == "辟邪")
            {
                return "Disperse";
            }
            else if (name == "永久保留")
            {
                return "Reserve";
            }
            else if (name == "本回合保留")
            {
                return "ReserveCurTurn";
            }
            else if (name == "洗牌")
            {
                return "Shuffle";
            }
            else if (name == "抽牌")
            {
                // This branch matches only the bare key. The longer names on the following
                // branches begin with the same characters, and they are caught only because each
                // has its own entry. A new variant that extends an existing key must get its own
                // branch, or it falls through to "Card".
                return "Draw";
            }
            else if (name == "下回合抽牌")
            {
                return "DrawNextTurn";
            }
            else if (name == "抽牌改费")
            {
                return "DrawCostMod";
            }
            else if (name == "抽牌临时改费")
            {
                return "DrawCostModCurTurn";
            }
            else if (name == "抽牌后弃牌")
            {
                return "DrawAndDiscard";
            }
            else if (name == "抽牌后临时费用变化")
            {
                return "DrawAndCostModCurTurn";
            }
            else if (name == "放回手牌到牌堆顶")
            {
                return "DragToTop";
            }
            else if (name == "放回手牌到牌堆底")
            {
                return "DragToBottom";
            }
            else if (name == "回行动力")
            {
                return "Attune";
            }
            else if (name == "下回合回行动力")
            {
                return "AttuneNextTurn";
            }
            else if (name == "行动力翻倍")
            {
                return "Arcane";
            }
            else if (name == "装填弹药")
            {
                return "Reload";
            }
            else if (name == "装填弹药到满")
            {
                return "ReloadAll";
            }
            else if (name == "装填弹药但是不算装填")
            {
                return "ReloadNoTrigger";
            }
            else if (name == "换个新的竹火剑")
            {
                return "Renew";
            }
            else if (name == "点石成金")
            {
                return "MidasTouch";
            }
            else if (name == "回怒气")
            {
                return "Charge";
            }
            else if (name == "回理智")
            {
                return "SanRecover";
            }
            else if (name == "回灵力")
            {
                return "Survive";
            }
            else if (name == "灵力等于")
            {
                return "SetPp";
            }
            else if (name == "行动力上限")
            {
                return "ExtendEnergyCap";
            }
            else if (name == "加弹药上限")
            {
                return "ExtendShotCap";
            }
            else if (name == "生命值上限永久增加")
            {
                return "ExtendHpCap";
            }
            else if (name == "加召唤物上限")
            {
                return "ExtendCharmCap";
            }
            else if (name == "复制召唤物")
            {
                return "Clone";
            }
            else if (name == "复制手牌")
            {
                return "Duplicate";
            }
            else if (name == "升级牌")
            {
                return "Upgrade";
            }
            else if (name == "丢弃手牌")
            {
                return "Discard";
            }
            else if (name == "丢弃手牌带儿子")
            {
                return "DiscardToDo";
            }
            else if (name == "丢弃手牌打伤害")
            {
                return "DiscardToDamage";
            }
            else if (name == "消散手牌")
            {
                return "Exhaust";
            }
            else if (name == "消散手牌带儿子")
            {
                return "ExhaustToDo";
            }
            else if (name == "消散手牌改儿子生成牌数量")
            {
                // The keys around here share a common prefix but differ in their endings. Because
                // only exact equality is tested, the position of the shorter key relative to the
                // longer ones does not matter. For example, "消散手牌" returns Exhaust wherever it
                // sits, and the longer keys still reach their own branches.
                return "ExhaustToMulSpawnCnt";
            }
            else if (name == "消散手牌回行动力")
            {
                return "ExhaustToAttune";
            }
            else if (name == "消散手牌为了爆发")
            {
                return "ExhaustToMul";
            }
            else if (name == "消散手牌如果是先祖牌才能带儿子2")
            {
                return "ExhaustAncestorToLittleSon";
            }
            else if (name == "数手牌带儿子")
            {
                return "CountHandXToDo";
            }
            else if (name == "数手牌加护甲")
            {
                return "CountHandXToArmor";
            }
            else if (name == "数手牌受伤害")
            {
                return "CountHandXToDamage";
            }
            else if (name == "数先祖牌减费用")
            {
                return "CountAncestorToReduceCost";
            }
            else if (name == "数手牌中脏牌加连击数")
            {
                return "CountHandXToAddCombo";
            }
            else if (name == "数手牌减施法层数")
            {
                return "CountHandXToMinusCastStack";
            }
            else if (name == "数手牌先祖牌伤害增加")
            {
                return "CountHandAncestorToAddDamage";
            }
            else if (name == "数手牌伤害增加")
            {
                return "CountHandXToAddDamage";
            }
            else if (name == "火麒麟踩踏")
            {
                return "CountBuffXToDamage";
            }
            else if (name == "用光行动力带儿子")
            {
                return "CostXToDo";
            }
            else if (name == "数剩余行动力带儿子")
            {
                return "CountXToDo";
            }
            else if (name == "用光弹药带儿子")
            {
                return "ShotXToDo";
            }
            else if (name == "用光弹药记倍数")
            {
                return "ShotXToMul";
            }
            else if (name == "用光怒气带儿子")
            {
                return "BloodXToDo";
            }
            else if (name == "用光残魂带儿子")
            {
                return "SpiritXToDo";
            }
            else if (name == "用光失控值带儿子")
            {
                return "SanXToDo";
            }
            else if (name == "随机打出带儿子")
            {
                return "ThrowXToDo";
            }
            else if (name == "数召唤物带儿子")
            {
                return "SummonXToDo";
            }
            else if (name == "数召唤物带儿子还抽灵力")
            {
                return "SummonSurviveXToDo";
            }
            else if (name == "杀光召唤物带儿子")
            {
                return "KillXToDo";
            }
            else if (name == "水灵珠连击")
            {
                return "PearlXToDo";
            }
            else if (name == "乱舞")
            {
                return "ChaosDance";
            }
            else if (name == "引蛇出洞")
            {
                return "SnakeOut";
            }
            else if (name == "本场战斗费用翻倍")
            {
                return "CostMultiplier";
            }
            else if (name == "费用变化")
            {
                return "CostModifier";
            }
            else if (name == "临时费用变化")
            {
                return "CostModifierCurTurn";
            }
            else if (name == "临时伤害变化")
            {
                return "AttackModifierCurTurn";
            }
            else if (name == "偷袭")
            {
                return "Surprise";
            }
            else if (name == "醉拳")
            {
                return "DrunkenFist";
            }
            else if (name == "偷窃")
            {
                return "Steal";
            }
            else if (name == "收税")
            {
                return "TaxCollection";
            }
            else if (name == "取舍")
            {
                return "GiveAndTake";
            }
            else if (name == "临时换技能")
            {
                return "SwitchSkillCurTurn";
            }
            else if (name == "临时插技能")
            {
                return "InterpolateSkillCurTurn";
            }
            else if (name == "换成下回合的行动")
            {
                return "SwitchToSkillNextTurn";
            }
            else if (name == "怒气等于几才让用")
            {
                return "BloodXToUse";
            }
            else if (name == "有buff才让用")
            {
                // This key mixes Chinese characters with the lowercase Latin letters "buff". Under
                // the case-sensitive comparison, an input spelled with "Buff" or "BUFF" fails this
                // test, matches nothing later, and returns "Card".
                return "BuffToUse";
            }
            else if (name == "有牌可耗才能用")
            {
                return "CanExhaustToUse";
            }
            else if (name == "有召唤物才能用")
            {
                return "CurCharmNot0ToUse";
            }
            else if (name == "没有攻击牌才能用")
            {
                return "NoAtkToUse";
            }
            else if (name == "有牌可封印才能用")
            {
                return "CanLockToUse";
            }
            else if (name == "给一张牌点鬼火")
            {
                return "LightUp";
            }
            else if (name == "给一张牌点高级鬼火")
            {
                return "LightUp2";
            }
            else if (name == "炉子烧牌")
            {
                return "StoveBurn";
            }
            else if (name == "炉子吞牌")
            {
                return "StoveEat";
            }
            else if (name == "吞一张牌")
            {
                return "Consume";
            }
            else if (name == "吐所有牌")
            {
                return "Vomit";
            }
            else if (name == "破防")
            {
                return "ArmorBreak";
            }
            else if (name == "损失护甲")
            {
                return "ArmorReduction";
            }
            else if (name == "丢石块")
            {
                return "StoneThrowing";
            }
            else if (name == "吸血")
            {
                return "Suck";
            }
            else if (name == "生命分流")
            {
                return "LifeTap";
            }
            else if (name == "治疗波")
            {
                return "HealingWave";
            }
            else if (name == "百足爆炸")
            {
                return "CentipedeExplode";
            }
            else if (name == "万蛛手")
            {
                return "SpiderGrasp";
            }
            else if (name == "炼化毒虫")
            {
                return "WormStrike";
            }
            else if (name == "推手")
            {
                return "MindBlast";
            }
            else if (name == "暴行")
            {
                return "Carnage";
            }
            else if (name == "最后一剑")
            {
                return "Finale";
            }
            else if (name == "引爆灾祸")
            {
                return "CalamityBurst";
            }
            else if (name == "毒发")
            {
                return "PoisonBurst";
            }
            else if (name == "中毒攻击")
            {
                return "PoisonStrike";
            }
            else if (name == "顶心肘")
            {
                return "ElbowToHeart";
            }
            else if (name == "回声的伤害")
            {
                return "EchoStrike";
            }
            else if (name == "有先祖牌伤害翻倍")
            {
                return "AncestorStrike";
            }
            else if (name == "数脏牌伤害翻倍")
            {
                return "DirtyStrike";
            }
            else if (name == "数失控层数伤害翻倍")
            {
                return "InsaneStrike";
            }
            else if (name == "奋力一击")
            {
                return "PowerStrike";
            }
            else if (name == "剑柄打击")
            {
                return "HiltStrike";
            }
            else if (name == "废料撞击")
            {
                return "GarbageStrike";
            }
            else if (name == "处刑")
            {
                return "Execute";
            }
            else if (name == "喂血")
            {
                return "BloodDonation";
            }
            else if (name == "灵魂收割")
            {
                return "Reap";
            }
            else if (name == "走火")
            {
                return "Discharge";
            }
            else if (name == "送钱")
            {
                return "Donate";
            }
            else if (name == "逃跑")
            {
                return "Escape";
            }
            else if (name == "杀死")
            {
                return "Kill";
            }
            else if (name == "快速杀死")
            {
                return "QuickKill";
            }
            else if (name == "女祭司复活")
            {
                return "PriestRevive";
            }
            else if (name == "死而不僵")
            {
                return "SummonRevive";
            }
            else if (name == "暗影步")
            {
                return "ShadowStep";
            }
            else if (name == "蓄谋")
            {
                return "Intend";
            }
            else if (name == "预知")
            {
                return "Predict";
            }
            else if (name == "本职业3选1")
            {
                return "Discover";
            }
            else if (name == "祈祷")
            {
                return "Pray";
            }
            else if (name == "吐纳法")
            {
                return "WayOfBreathe";
            }
            else if (name == "取回赃物")
            {
                return "RetrieveGoods";
            }
            else if (name == "夜观天象")
            {
                return "Astrology";
            }
            else if (name == "先发制人")
            {
                return "FirstStrike";
            }
            else if (name == "竹蜻蜓")
            {
                return "Dragonfly";
            }
            else if (name == "拖刀")
            {
                return "BladeDrag";
            }
            else if (name == "反手就是一刀")
            {
                return "BladeAmbush";
            }
            else if (name == "机不可失！")
            {
                // This key ends in a full-width exclamation mark, not the ASCII '!'. A name typed
                // with the half-width character fails this test and falls through to the default,
                // although it looks the same on screen.
                return "CriticalPoint";
            }
            else if (name == "追击")
            {
                return "Pursuit";
            }
            else if (name == "竹箱格挡")
            {
                return "BambooBoxBlock";
            }
            else if (name == "引魂香")
            {
                return "SoulboundAroma";
            }
            else if (name == "惑幻")
            {
                return "Enchant";
            }
            else if (name == "命令攻击")
            {
                return "Order";
            }
            else if (name == "本场战斗损失生命值减费用")
            {
                return "BloodThirst";
            }
            else if (name == "本场战斗不可使用")
            {
                return "LockDown";
            }
            else if (name == "伸懒腰")
            {
                return "Stretch";
            }
            else if (name == "故技重施")
            {
                return "Mimic";
            }
            else if (name == "损血加成")
            {
                return "BloodBound";
            }
            else if (name == "损血次数加成")
            {
                return "BloodCntBound";
            }
            else if (name == "空怒翻倍")
            {
                return "BloodExhaust";
            }
            else if (name == "呛水")
            {
                return "WaterChoke";
            }
            else if (name == "河神切水底")
            {
                return "WaterAboveHead";
            }
            else if (name == "炎拳")
            {
                return "FirePunch";
            }
            else if (name == "闪电风暴")
            {
                return "ThunderStorm";
            }
            else if (name == "获得心法")
            {
                return "GainTalent";
            }
            else if (name == "换武器")
            {
                return "ChangeWeapon";
            }
            else if (name == "用光弩箭带儿子")
            {
                return "NuXToDo";
            }
            else if (name == "用光匕首带儿子")
            {
                return "DaoXToDo";
            }
            else if (name == "探宝")
            {
                return "TreasureHunt";
            }
            else if (name == "游龙")
            {
                return "UseTwiceCount";
            }
            else if (name == "换鬼")
            {
                return "GhostChange";
            }
            else if (name == "剑魔隐身")
            {
                return "BladeInvisible";
            }
            else if (name == "剑魔现身")
            {
                return "BladeShow";
            }
            else if (name == "老猴子隐身")
            {
                return "MonkeyInvisible";
            }
            else if (name == "掩埋手牌")
            {
                return "BuryCard";
            }
            else if (name == "抽牌后升级")
            {
                return "DrawUpdate";
            }
            else if (name == "猎头")
            {
                return "HeadHunter";
            }
            else if (name == "穿心攻击")
            {
                return "ThroughHeart";
            }
            else if (name == "箭雨")
            {
                return "ArrowRain";
            }
            else if (name == "回收")
            {
                return "Recycle";
            }
            else if (name == "加耐久度")
            {
                return "WeaponPlus";
            }
            else if (name == "敲开宝箱")
            {
                return "ForeverPlus";
            }
            else if (name == "鉴宝专家升级")
            {
                return "AntiqueUpgrade";
            }
            else if (name == "抉择")
            {
                return "Choose";
            }
            else if (name == "洛阳铲")
            {
                return "ChooseDeck";
            }
            else if (name == "护身符")
            {
                // This is the last listed key. A new mapping must be added as another else-if
                // before the final else. Code placed after that else could never be reached for a
                // matching name, because every path through the chain has already returned.
                return "Amulet";
            }
            else
            {
                // This is the fallback for every name not listed above, including null, empty,
                // mis-spaced or misspelled names. None of these produces an error. No listed key
                // returns "Card", so a caller receiving this value can tell that the name went
                // unrecognised, rather than being one that explicitly maps here.
                return "Card";
            }
        }

        /// <summary>
        /// Returns the id that stands for buffConfig. If its Equal field names another buff, that
        /// buff's id is returned; otherwise the record's own id is returned. Only one hop is
        /// followed: the looked-up record's id is read directly and is not passed back through
        /// BuffId. For example, if A.Equal is "B" and B.Equal is "C", BuffId(A) yields B's id, not
        /// "C". A null buffConfig throws NullReferenceException at the Equal read below.
        /// </summary>
        public static string BuffId(Buff_ buffConfig)
        {
            // IsNullOrEmpty treats a missing Equal and a zero-length Equal alike. In either case
            // no lookup is attempted and the record's own id is used. An Equal holding only spaces
            // is not blank to this check, so it goes on to the lookup.
            if(!string.IsNullOrEmpty(buffConfig.Equal))
            {
                // Equal is used as the lookup key, with true as the second argument to Get. The id
                // is then read from the fetched record, so if the lookup yields null, the member
                // access here throws NullReferenceException. The returned value is the fetched
                // record's id field, which the caller receives even if it differs from the Equal
                // string used to find it.
                return DataManager.Instance.Get<Buff_>(buffConfig.Equal, true).id;
            }
            // Reached only when no alias is set. The record's own id is returned unchanged, so for
            // a record with id "A" and no Equal, the result is "A".
            return buffConfig.id;
        }

        /// <summary>
        /// Convenience form taking a buff id instead of a record. It loads the record through the
        /// same DataManager call and defers to the overload above. As a result, BuffId("A") and
        /// BuffId of the record for "A" agree, including the single-hop Equal resolution.
        /// </summary>
        public static string BuffId(string id)
        {
            // The lookup result is passed straight to the record overload, which reads its Equal
            // field first. An id for which Get returns null therefore throws
            // NullReferenceException there. With id "A" whose record has Equal "B", the result is
            // the id of record B.
            return BuffId(DataManager.Instance.Get<Buff_>(id, true));
        }
    }
}
