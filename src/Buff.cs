/*
 * Buff is a status effect attached to one Unit. Born loads its Buff_ and BuffEffect_ configs by
 * id, sets Stack and Counter, and applies any on-creation effects, so it must run before any other
 * member. The battle-phase hooks (TurnStart, TurnEnd, BeforeTurnEnd, MegaTurnStart/End,
 * BigTurnStart/End, AnyTime) check the config triggers and the TypeId to deal damage or healing,
 * or to call UseMore. UseMore applies ActionAfterTrigger to the stack and then plays the card
 * named in Config.Card. TriggerDec and AddStack change the stack, and AddStack can fire threshold
 * triggers or remove the buff when it reaches zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DeckBuildingGame;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
namespace DeckBuildingGame
{
    public class Buff
    {       
        /// <summary>
        /// Key for the Buff_ lookup in Born; a few hooks ("人", "龙", "逃跑", "风速") test it directly
        /// instead of TypeId.
        /// </summary>
        public String Id;
        /// <summary>
        /// Derived from Config through TypeHelper.BuffId; most per-buff behaviour below switches on
        /// this value rather than on Id.
        /// </summary>
        public string TypeId;
        public Buff_ Config;
        public BuffEffect_ EfxConfig;
        /// <summary>
        /// Pooled continuous effect object; it stays null unless ContinuousEfx finds a
        /// ContinuousEffect name, and a stun on the unit may hide it.
        /// </summary>
        public GameObject Effect;
        public Unit Unit;
        public Tuple<Card, Unit> CardForConduct;
        public int Stack;
        /// <summary>
        /// Progress counter for count-based triggers: it is reset at turn end for "本回合用N张" and
        /// advanced modulo Config.Data by BuryCard for "埋N张牌".
        /// </summary>
        public int Counter;
        /// <summary>
        /// Threshold read from Config.Data for "层数到N"; AddStack fires UseMore once Stack reaches
        /// it.
        /// </summary>
        public int StackCapForCounter;
        /// <summary>
        /// True when "易伤" lands on the player during the enemy turn; BigTurnEnd then skips one
        /// decrement, so the buff outlasts the big turn in which it was applied.
        /// </summary>
        public Boolean IsFirstTurnVul;
        public async Task Born(string id, int stack, int counter, Unit unit)
        {
            Id = id;
            Config = DataManager.Instance.Get<Buff_>(Id);
            TypeId = TypeHelper.BuffId(Config);
            // A fresh BuffEffect_ is used when no effect is named, so later reads of EfxConfig
            // fields need no null check.
            EfxConfig = !string.IsNullOrEmpty(Config.Effect)
                ? DataManager.Instance.Get<BuffEffect_>(Config.Effect)
                : new BuffEffect_();
            Stack = stack;
            Counter = counter;
            // Compares the raw id, not TypeId; for this buff the passed counter is replaced by the
            // run's death count.
            if(id == "死亡契约"){
                Counter = RunManager.Instance.DieCnt;
            }
            if (StringHelper.IsValidTrigger(Config, "层数到N"))
            {
                // Config.Data must hold an integer for this trigger; int.Parse throws otherwise.
                StackCapForCounter = int.Parse(Config.Data);
            }

            Effect = null;
            Unit = unit;

            Debug.Log(id + ", " + unit.Id + ", " + stack);
            // Doubles both values, so the ratio is kept: 30/40 hp becomes 60/80.
            if (TypeId == "生命值双倍")
            {
                Unit.MaxHp *= 2;
                Unit.CurHp *= 2;
                await Unit.UnitView.UpdateHp();
            }
            // The mark animation is suppressed while the player holds "标记不生效".
            if (TypeId == "标记" && Battle.Instance.Player.GetBuff("标记不生效") == null) Unit.UnitView.MarkAnim();
            if (TypeId == "易伤" && Unit == Battle.Instance.Player && Battle.Instance.OnEnemyTurn)
            {
                IsFirstTurnVul = true;
            }
            else
            {
                IsFirstTurnVul = false;
            }
            // Stunning the player while the turn can end ends it at once; then the continuous
            // effects of the unit's buffs that have PauseOnStun are hidden.
            if (TypeId == "击晕")
            {
                if (Unit == Battle.Instance.Player && Battle.Instance.CanEndTurn)
                {
                    Battle.Instance.TurnEnd();
                }
                foreach (var buff in Unit.Buffs)
                {
                    var efxConfig = buff.EfxConfig;
                    if (efxConfig != null && efxConfig.PauseOnStun && buff.Effect != null)
                    {

                        buff.Effect.SetActive(false);
                    }
                }
            }
            // InstantEfx is async void and is not awaited, so Born continues while the start
            // effect plays.
            InstantEfx(EfxConfig.StartSound, EfxConfig.StartEffect);
            ContinuousEfx();
            AchievementManager.Instance.OnAddBuff(Id, Stack);
        }

        /// <summary>
        /// Adds cnt to Stack (a negative cnt removes stacks), refreshes the view, fires the "层数到N"
        /// threshold, removes zero-stack non-counter buffs, and reports the new total to
        /// achievements.
        /// </summary>
        public async Task AddStack(int cnt)
        {
            Stack += cnt;

            // Glow and stack effects play only on gains, never on decreases or on zero.
            if (cnt > 0)
            {
                InstantEfx(EfxConfig.StackSound, EfxConfig.StackEffect);
                TriggerGlow(true);
            }

            if (Stack != 0)
            {
                // With cnt 0 the view is left alone, but the threshold check below still runs.
                if (Unit.UnitView != null && cnt != 0)
                {
                    Unit.UnitView.StackBuff(this);
                }

                // With a cap of 10, going from 8 to 11 fires UseMore; "藏宝" first raises its cap to
                // 20, while other buffs keep their cap and fire again on every later call at or
                // above it.
                if (StringHelper.IsValidTrigger(Config, "层数到N") && Stack >= StackCapForCounter)
                {
                    if(TypeId == "藏宝")
                    {
                        StackCapForCounter += 10;
                    }
                    await UseMore();
                }
            }
            else
            {
                // Only a stack of exactly zero reaches here; buffs whose IsCounter contains "非计数器"
                // are removed, others stay at zero and only refresh the view.
                if (Config.IsCounter.Contains("非计数器"))
                {
                    await Unit.RemoveBuff(this);
                }
                else
                {
                    if (Unit.UnitView != null && cnt != 0)
                    {
                        Unit.UnitView.StackBuff(this);
                    }
                }
            }

            // Grants one "神力" per full 10 tax stacks, using "守财奴" stacks as the count already
            // granted: Stack 35 with 守财奴 at 1 adds 2 神力 and raises 守财奴 to 3. It never takes any
            // back.
            if(TypeId == "税款")
            {
                Buff miserBuff = Unit.GetBuff("守财奴");
                if(miserBuff != null)
                {
                    if(Stack/10 > miserBuff.Stack)
                    {
                        await Unit.AddBuff("神力", Stack/10 - miserBuff.Stack);
                        await miserBuff.AddStack(Stack/10 - miserBuff.Stack);
                    }
                }
            }
            AchievementManager.Instance.OnAddBuff(Id, Stack);
        }

        /// <summary>
        /// Fires UseMore when the config carries the "超级回合开始" trigger.
        /// </summary>
        public async Task MegaTurnStart()
        {
            if (StringHelper.IsValidTrigger(Config, "超级回合开始"))
            {
                await UseMore();
            }
        }

        /// <summary>
        /// Damage-over-time buffs run first, and each returns early if the unit dies, so the
        /// triggers and decrements further down are skipped for dead units.
        /// </summary>
        public async Task TurnStart()
        {
            // Poison ticks here only while the player holds "见血封喉"; otherwise TurnEnd ticks it, so
            // the same condition picks exactly one of the two. Damage equals the stack.
            if (TypeId == "中毒" && Battle.Instance.Player.GetBuff("见血封喉") != null)
            {
                InstantEfx(EfxConfig.TriggerSound, EfxConfig.TriggerEffect);
                await Unit.GetHarm(Stack);
                if (!Unit.Alive())
                {
                    return;
                }
                if(Battle.Instance.Player.GetBuff("溃烂") != null && Stack >= 5)
                {
                    // The cast yields null for a non-Enemy unit, so the "下回合易伤" rider applies only
                    // to poisoned enemies with 5 or more stacks.
                    if(Battle.Instance.Enemies.Contains(Unit as Enemy))
                    {
                        ItemManager.Instance.TriggerGlow("溃烂");
                        await Unit.AddBuff("下回合易伤", 2);
                    }
                }
            }

            if (TypeId == "流血")
            {
                await Unit.GetHarm(Stack);
                if (!Unit.Alive())
                {
                    return;
                }
            }

            if (TypeId == "憋气")
            {
                await Unit.GetHarm(Stack);
                if (!Unit.Alive())
                {
                    return;
                }
                // Damage equals the stack, which then doubles: 3 deals 3 and becomes 6, then deals
                // 6 and becomes 12.
                await AddStack(Stack);
            }
            if (TypeId == "吸魂")
            {
                // Fixed drain of 2 damage and 2 player healing, whatever the stack; the healing
                // happens even if the unit dies.
                await Unit.GetHarm(2);
                await Battle.Instance.Player.GetHealing(2);
                if (!Unit.Alive())
                {
                    return;
                }
            }

            if (StringHelper.IsValidTrigger(Config, "生命值小于N"))
            {
                bool isNForm = false;
                // Data "n" uses the stack as the hp threshold, an integer is an absolute hp, and
                // anything else is parsed as a fraction of MaxHp: if it yields 0.3 with MaxHp 50,
                // the trigger fires at CurHp 15 or less.
                if (Config.Data == "n")
                {
                    if (Unit.CurHp <= Stack)
                    {
                        isNForm = true;
                    }
                }
                else
                {
                    if (int.TryParse(Config.Data, out var n))
                    {
                        if (Unit.CurHp <= n)
                        {
                            isNForm = true;
                        }
                    }
                    else
                    {

                        if (Unit.CurHp <= Unit.MaxHp * Utils.ParseFloat(Config.Data))
                        {
                            isNForm = true;
                        }
                    }
                }
                Debug.Log(isNForm);
                if (isNForm)
                {
                    await UseMore();
                }
            }

            if (StringHelper.IsValidTrigger(Config, "回合开始"))
            {
                await UseMore();
            }

            // Skipped while TurnCnt is 0, i.e. on the first turn.
            if (StringHelper.IsValidTrigger(Config, "回合开始第一回合不算") && Battle.Instance.TurnCnt > 0)
            {
                await UseMore();
            }

            // WhenToDec holds a single value, so at most one of these three decrements runs per
            // turn start.
            if (Config.WhenToDec == "回合开始第一回合不算" && Battle.Instance.TurnCnt > 0)
            {
                await TriggerDec();
            }

            if (Config.WhenToDec == "回合开始")
            {
                await TriggerDec();
            }
            
            if (Config.WhenToDec == "回合开始或用镐牌")
            {
                await TriggerDec();
            }
        }

        public async Task TurnEnd()
        {
            // Gains block equal to the stack.
            if (TypeId == "岩甲")
            {
                await Unit.GetBlock(Stack);
            }

            // The first two characters of TypeId are dropped to get the target buff id ("失去X"
            // targets "X"). That buff is lowered by this buff's stack, or is added with a negative
            // stack if the unit does not have it.
            if (TypeId.Contains("失去"))
            {
                Buff decBuff = Unit.GetBuff(TypeId.Substring(2));
                if (decBuff != null)
                {
                    await decBuff.AddStack(-Stack);
                }
                else
                {
                    await Unit.AddBuff(TypeId.Substring(2), -Stack);
                }
            }

            if (TypeId == "中毒" && Battle.Instance.Player.GetBuff("见血封喉") == null)
            {
                InstantEfx(EfxConfig.TriggerSound, EfxConfig.TriggerEffect);
                await Unit.GetHarm(Stack);
                if (!Unit.Alive())
                {
                    return;
                }
                if(Battle.Instance.Player.GetBuff("溃烂") != null && Stack >= 5)
                {
                    if(Battle.Instance.Enemies.Contains(Unit as Enemy))
                    {
                        ItemManager.Instance.TriggerGlow("溃烂");
                        await Unit.AddBuff("下回合易伤", 2);
                    }
                }
            }
            // Unlike poison and burn, this step has no early return on death.
            if (TypeId == "蝎毒")
            {
                InstantEfx(EfxConfig.TriggerSound, EfxConfig.TriggerEffect);
                await Unit.GetHarm(Stack);
            }

            if (TypeId == "灼烧")
            {
                InstantEfx(EfxConfig.TriggerSound, EfxConfig.TriggerEffect);
                await Unit.GetHarm(Stack);
                if (!Unit.Alive())
                {
                    return;
                }
            }

            if (TypeId == "再生")
            {
                await Unit.GetHealing(Stack);
            }

            // "冷却" is excluded here because it fires at the end of this method, and only when no
            // shot was fired this turn.
            if (StringHelper.IsValidTrigger(Config, "回合结束") && TypeId != "冷却")
            {
                await UseMore();
            }

            // UseMore may have removed this buff (through "删除" or a stack reaching zero); once it
            // is gone, the armor triggers, counter reset and decrement below do not run.
            if (!(Unit.Buffs.Contains(this)))
            {
                return;
            }

            if (StringHelper.IsValidTrigger(Config, "回合结束时有护甲") &&  Unit.CurArmor > 0)
            {
                await UseMore();
            }

            if (StringHelper.IsValidTrigger(Config, "回合结束时无护甲") && Unit.CurArmor == 0)
            {
                await UseMore();
            }
            
            if (!string.IsNullOrEmpty(Config.Trigger) && StringHelper.IsValidTrigger(Config, "本回合用N张", true))
            {
                Counter = 0;
            }

            // Decrements only while the unit is alive.
            if (Unit.Alive() && Config.WhenToDec == "回合结束")
            {
                await TriggerDec();
            }

            if (TypeId == "冷却" && !Battle.Instance.ShotThisTurn)
            {
                await UseMore();
            }
        }

        /// <summary>
        /// Trigger first, then the decrement, then the "尖刺竹盾" rider.
        /// </summary>
        public async Task MegaTurnEnd()
        {
            if (StringHelper.IsValidTrigger(Config, "超级回合结束"))
            {
                await UseMore();
            }

            if (Unit.Alive() && Config.WhenToDec == "超级回合结束")
            {
                await TriggerDec();
            }

            // Grants half the armor, rounded down, as "临时反伤": armor 7 gives 3. Requiring at least
            // 2 armor ensures the grant is at least 1.
            if(TypeId == "尖刺竹盾" && Unit.CurArmor >= 2)
            {
                ItemManager.Instance.TriggerGlow("尖刺竹盾");
                await Unit.AddBuff("临时反伤", Unit.CurArmor/2);
            }
        }

        /// <summary>
        /// Checks conditions that can hold at any moment of the battle, such as summon count,
        /// sanity, or having no affordable card, and fires the matching triggers with anyTime set.
        /// </summary>
        public async Task AnyTime()
        {
            // Keeps "神力" in step with the summon count. The difference from SummonAtkCnt is added
            // (it can be negative) and SummonAtkCnt is then updated: going from 2 to 3 summons
            // adds 1, and from 3 to 1 removes 2. Nothing happens while fireHold is set.
            if(TypeId == "巫后" && !Battle.Instance.fireHold)
            {
                int strStack = Battle.Instance.Summons.Count;
                Buff strBuff = Unit.GetBuff("神力");
                int mod = TypeId == "巫后" ? 1: 2;
                if(strStack - Battle.Instance.SummonAtkCnt != 0)
                {
                    if(strBuff != null)
                    {
                        await strBuff.AddStack((strStack - Battle.Instance.SummonAtkCnt)*mod);
                    }
                    else
                    {
                        await Unit.AddBuff("神力", (strStack - Battle.Instance.SummonAtkCnt)*mod);
                    }
                        
                    Battle.Instance.SummonAtkCnt = strStack;
                }
            }
            if (StringHelper.IsValidTrigger(Config, "随时"))
            {
                await UseMore(null, true);
            }
            if (Id == "人" && Battle.Instance.CurSan == 0)
            {
                // Any living enemy qualifies; when Monster1 is "4_B_剑魔", ghosts also count.
                if (Battle.Instance.Enemies.Count > 0 || (Battle.Instance.Enemies.Count + Battle.Instance.Ghosts.Count > 0 && Battle.Instance.Config.Monster1 == "4_B_剑魔"))
                {
                    if (Battle.Instance.CurCost >= 0)
                    {

                        // Iterates a copy, because UseMore can add or remove player buffs; the
                        // Contains check skips buffs already removed by an earlier transformation
                        // in this loop.
                        var dragonForms = Battle.Instance.Player.Buffs.ToList();
                        foreach (var dragonForm in dragonForms)
                        {
                            if (Battle.Instance.Player.Buffs.Contains(dragonForm) && StringHelper.IsValidTrigger(dragonForm, "变龙"))
                            {
                                Debug.Log(dragonForm.Id + " 变龙了");
                                await dragonForm.UseMore(anyTime: true);
                            }
                        }
                    }
                }
            }

            if (Id == "龙")
            {
                // Debug logging
                Debug.Log($"player is {Battle.Instance.Player} and getbuff ren is {Battle.Instance.Player.GetBuff("人")} and hand count is{Battle.Instance.Hand.Count} and canafford is {Battle.Instance.Hand.Count(h => h.CanAfford())} and enemy count is{Battle.Instance.Enemies.Count}");
                Debug.Log($"Can end turn is {Battle.Instance.CanEndTurn}");
                Debug.Log($"Cost is {Battle.Instance.CurCost}");
                Debug.Log($"cur san is{Battle.Instance.CurSan}");
                Debug.Log($"直龙 is {Battle.Instance.直接变龙状态}");
            }

            // Reverts when the player has no "人" buff, no card in hand is affordable and the same
            // enemy condition as above holds; && binds tighter than ||, so the grouping matches
            // that check.
            if (Id == "龙" && Battle.Instance.Player != null && Battle.Instance.Player.GetBuff("人") == null )
            {
                if (Battle.Instance.Hand.Where(h => h.CanAfford()).Count() == 0)
                {
                    if (Battle.Instance.Enemies.Count > 0 || Battle.Instance.Enemies.Count + Battle.Instance.Ghosts.Count > 0 && Battle.Instance.Config.Monster1 == "4_B_剑魔")
                    {
                        if (StringHelper.IsValidTrigger(Config, "变人"))
                        {
                            Debug.Log(Id + " 变人了");
                            await UseMore(null, true);
                        }
                    }
                }
            }
            if (StringHelper.IsValidTrigger(Config, "没牌可用"))
            {
                if(Battle.Instance.Hand.Any(i => i.CanAfford()) == false)
                {
                    await UseMore(null, true);
                }
            }
        }

        public async Task BigTurnStart()
        {
            if (StringHelper.IsValidTrigger(Config, "大回合开始"))
            {
                await UseMore();
            }
        }

        /// <summary>
        /// Burn damage comes first and aborts on death; the decrement runs next and the trigger
        /// last, so UseMore sees the reduced stack.
        /// </summary>
        public async Task BigTurnEnd()
        {
            if (TypeId == "燃烧")
            {
                InstantEfx(EfxConfig.TriggerSound, EfxConfig.TriggerEffect);
                await Unit.GetHarm(Stack);

                if (!Unit.Alive())
                {
                    return;
                }
            }

            if (Config.WhenToDec == "大回合结束")
            {
                // The first-turn vulnerability flag absorbs one decrement and is then cleared.
                if (TypeId == "易伤" && IsFirstTurnVul)
                {
                    IsFirstTurnVul = false;
                }
                else
                {
                    await TriggerDec();
                }
            }
            if (StringHelper.IsValidTrigger(Config, "大回合结束"))
            {
                await UseMore();
            }
        }

        /// <summary>
        /// Applies ActionAfterTrigger, then creates the card from Config.Card and uses it from this
        /// buff's unit. dmgRef -1 means no reference damage; any other value is passed to
        /// EchoStrike.
        /// </summary>
        public async Task UseMore(Unit target = null, bool anyTime = false, int dmgRef = -1)
        {
            // Captured before ActionAfterTrigger, so with "清0" a stack of 3 drops to 0 but the
            // card is still used 3 times, and CentipedeExplode receives 3.
            var stack = Stack;
            if (Config.ActionAfterTrigger == "删除")
            {
                await Unit.RemoveBuff(this);
            }
            else if (Config.ActionAfterTrigger == "清0")
            {
                await AddStack(-Stack);
            }
            else if (Config.ActionAfterTrigger == "减1")
            {
                await AddStack(-1);
            }
            else if (Config.ActionAfterTrigger == "不变")
            {
            }

            // Without a card, only the stack action above takes effect.
            if (string.IsNullOrEmpty(Config.Card))
            {
                return;
            }

            // This buff plays its card only while the current weapon is "铁镐".
            if (TypeId == "蓄势打全体" && Battle.Instance.CurWeapon != "铁镐") return;

            TriggerGlow(false);
            var son = Battle.CreateCard(Config.Card);
            son.Born();
            son.IsAnyTime = anyTime;
            son.IsAncestor = true;
            if(TypeHelper.CardName(son.Config.Type) == "CentipedeExplode")
            {
                (son as CentipedeExplode).ExtraDamage = stack;
            }
            if(dmgRef != -1 && TypeHelper.CardName(son.Config.Type) == "EchoStrike")
            {
                (son as EchoStrike).BaseDmgMdr = dmgRef;
            }
            Debug.Log(("Usemore begins"));

            // TriggerOnce uses the card once; otherwise it is used once per captured stack, so a
            // stack of 0 or less plays nothing.
            if (Config.TriggerOnce)
            {
                if(son.Id == "熊拍拍")
                {
                    // While the "熊拍拍" card runs, its task is exposed on Battle.BearStunTask, and
                    // it is cleared when the card completes.
                    Battle.Instance.BearStunTask = son.Use(Unit, target);
                    await Battle.Instance.BearStunTask;
                    Battle.Instance.BearStunTask = null;
                }
                else
                {
                    await son.Use(Unit, target);
                }
            }
            else
            {
                for (var i = 0; i < stack; i++)
                {
                    await son.Use(Unit, target);
                }
            }
            Debug.Log(("Usemore ends on" + son.Id));
        }

        /// <summary>
        /// Plays a particle system named "buff内发光" (stack gains, from AddStack) or "buff外发光" (from
        /// UseMore) under this buff's icon, found by Id under HpBase/BuffPos; nothing happens if
        /// the icon is absent.
        /// </summary>
        public void TriggerGlow(bool isInner)
        {
            string buffLight = isInner ? "buff内发光" : "buff外发光";

            if (Unit != null && Unit.UnitView != null &&
                Unit.UnitView.transform.Find("HpBase").Find("BuffPos").Find(Id) != null)
            {
                Unit.UnitView.transform.Find("HpBase").Find("BuffPos")
                    .Find(Id).Find(buffLight).GetComponent<ParticleSystem>().Play();
            }
        }

        /// <summary>
        /// DecNum formats: "减半" removes half rounded up, "减N" removes N, "加N" adds N, and "全部"
        /// clears the stack; an empty value does nothing.
        /// </summary>
        public async Task TriggerDec()
        {
            if (string.IsNullOrEmpty(Config.DecNum))
            {
                return;
            }

            if (Config.DecNum[0] == '减')
            {
                if (Config.DecNum[1] == '半')
                {
                    if(Config.id == "中毒" && Unit.GetBuff("毒疮") != null)
                    {
                        return;
                    }
                    // Halving rounds the removal up: 5 loses 3 and becomes 2, and 1 loses 1 and
                    // becomes 0. Poison is not halved while the unit has "毒疮".
                    await AddStack(-Mathf.CeilToInt((float)Stack / 2));
                }
                else
                {
                    // An "逃跑" stack at 0 or below is not lowered further.
                    if (Id == "逃跑" && Stack <= 0)
                    {
                        return;
                    }

                    await AddStack(-int.Parse(Config.DecNum.Substring(1)));
                }
            }

            if (Config.DecNum[0] == '加')
            {
                // A "行云流水" buff is not increased while the unit holds "行云流水不掉耐久".
                if (Id != "行云流水" || Unit.GetBuff("行云流水不掉耐久") == null)
                {
                    await AddStack(int.Parse(Config.DecNum.Substring(1)));
                }
            }

            if (Config.DecNum == "全部")
            {
                // With "石脂水", burn is halved instead of cleared; with "御风", "风速" keeps its whole
                // stack.
                if(Config.id == "燃烧" && Unit.GetBuff("石脂水") != null)
                {
                    await AddStack(-Mathf.CeilToInt((float)Stack / 2));
                    return;
                }
                if(Id == "风速" && Unit.GetBuff("御风") != null)
                {
                    return;
                }
                await AddStack(-Stack);
            }
        }

        /// <summary>
        /// async void, so callers do not wait for it. The optional delay runs first; the sound
        /// plays even without a view, but the visual needs UnitView.
        /// </summary>
        public async void InstantEfx(string sound, string efx, float delay = 0)
        {
            if (delay > 0)
            {
                await TaskHelper.Wait(delay);
            }

            if (!string.IsNullOrEmpty(sound))
            {
                SfxManager.Instance.PlaySfx(sound, true);
            }

            if (string.IsNullOrEmpty(efx))
            {
                return;
            }
            if (Unit.UnitView != null)
            {
                Debug.Log(Id + " is triggering a effect named " + efx);
                Unit.UnitView.AnimOnPoint(efx, GetEfxPoint());
            }
        }


        /// <summary>
        /// Called from Born; takes the object from the "Effects" pool, parents it to the unit view
        /// and places it at the effect point.
        /// </summary>
        public void ContinuousEfx()
        {
            if (!string.IsNullOrEmpty(EfxConfig.ContinuousSound))
            {
                SfxManager.Instance.PlaySfx(EfxConfig.ContinuousSound, true);
            }

            if (string.IsNullOrEmpty(EfxConfig.ContinuousEffect))
            {
                return;
            }

            Effect = ObjectPoolManager.Instance.GetObject("Effects", EfxConfig.ContinuousEffect);
            Effect.transform.parent = Unit.UnitView.transform;
            Effect.transform.position = GetEfxPoint();
        }

        /// <summary>
        /// "头顶" uses the view's "Top" point and anything else the "Hit" point, both shifted one
        /// unit along negative z.
        /// </summary>
        public Vector3 GetEfxPoint()
        {
            if (EfxConfig.Position == "头顶")
            {
                return Unit.UnitView.GetPoint("Top") + new Vector3(0, 0, -1);
            }

            return Unit.UnitView.GetPoint("Hit") + new Vector3(0, 0, -1);
        }

        /// <summary>
        /// Runs the "回合结束前" trigger, then the "灾祸" roll.
        /// </summary>
        public async Task BeforeTurnEnd()
        {
            if (StringHelper.IsValidTrigger(Config, "回合结束前"))
            {
                await UseMore();
            }
            if (TypeId == "灾祸")
            {
                // 50% chance per call, drawn from the run's Buff概率种子 generator; on a hit it deals
                // damage equal to the stack, and "咒殇" adds 2 "虚弱" if the unit survives.
                if (RunManager.Instance.Buff概率种子.NextDouble() <= 0.5)
                {
                    InstantEfx(EfxConfig.TriggerSound, EfxConfig.TriggerEffect);
                    await Unit.GetHarm(Stack, false, null, null, 0, true);
                    if (!Unit.Alive())
                    {
                        return;
                    }
                    if (Battle.Instance.Player.GetBuff("咒殇") != null)
                    {
                        await Unit.AddBuff("虚弱", 2);
                    }
                }
            }
        }
    }
}
