/*
 * Runs the battle's turn cycle: from the player's end-turn action, through hand disposal, summon
 * and enemy actions and every unit's BigTurnEnd hook, back into TurnStart. It also holds the hooks
 * that run after a card is used or completed. TurnEnd first waits for pending spawns, queued cards
 * and some buffs to settle, then mutates Hand, the piles, Summons and Enemies in a fixed order,
 * and stops early whenever PlayerState becomes BattleState.End. AfterUse and CompleteUse walk the
 * buff lists of the player and every unit, firing buffs whose trigger strings match the card and
 * decrementing buffs by their WhenToDec conditions. Many loops run backwards or re-check the index
 * against Count, because awaited buff effects can remove buffs, cards or units mid-loop.
 * SpawnCards creates cards one at a time at random positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DG.Tweening;
using Sirenix.Utilities;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DeckBuildingGame
{
    public partial class Battle : MonoBehaviour
    {
        /// <summary>
        /// Declared async void, so callers cannot await it. The next turn is started from inside
        /// this method by the TurnStart call at its end, and only if the battle has not ended on
        /// the way.
        /// </summary>
        public async void TurnEnd()
        {
            canClickEndTurn = false;
            SfxManager.Instance.PlaySfx("点回合结束");
            // Transform.Find returns null when no child named EndTurnClick exists, so this line
            // needs that child under EndTurnCollider.
            EndTurnCollider.transform.Find("EndTurnClick").gameObject.SetActive(true);
            await BeforeTurnEnd();
            // Polls every 100 ms for as long as the player carries a 龙 buff. The turn end does not
            // continue until something else removes that buff.
            while (Player.GetBuff("龙") != null)
            {
                await Task.Delay(100);
            }

            // ToArray snapshots SpawnList, so only the spawn tasks present at this moment are
            // awaited.
            await Task.WhenAll(SpawnList.ToArray());
            canClickEndTurn = true;
            CanEndTurn = false;
            // Holds the turn end until the card queue is empty, no card is in use, the 使用乱舞 flag
            // is off and BearStunTask is null. It checks again after each short TaskHelper.Wait.
            while (CardsToUse.Count > 0 || CardInUse != null || Instance.使用乱舞 || BearStunTask != null)
            {
                await TaskHelper.Wait(0.1f);
            }

            // ResolveConduct runs only when the player holds both 蓄力 and 顺其自然, and 使用乱舞 is raised
            // for exactly that call.
            if (Player.GetBuff("蓄力") != null && Player.GetBuff("顺其自然") != null)
            {
                使用乱舞 = true;
                await ResolveConduct();
                使用乱舞 = false;
            }


            HideBottomSmoke();
            UsedThisTurn = false;
            UsedCardThisTurn = new List<CardInfo>();
            await Player.TurnEnd();
            // Walks backwards so that a card leaving the hand during its own TurnEnd does not
            // shift the indexes still to be visited.
            for (int i = Hand.Count - 1; i >= 0; i--)
            {
                await Hand[i].TurnEnd();
            }

            foreach (var card in SkillCards)
            {
                await card.TurnEnd();
            }

            // A second backwards pass decides each card's fate. Cards with the 保留, 心魔 or 底牌
            // keywords, or flagged IsReservedCurTurn or IsReservedCurDraw, stay in hand. Every
            // other card leaves.
            for (int i = Hand.Count - 1; i >= 0; i--)
            {
                var card = Hand[i];
                if (Hand.Contains(card) &&
                    !KeywordHelper.HasKeyword(card.Config.Keyword, "保留") &&
                    !KeywordHelper.HasKeyword(card.Config.Keyword, "心魔") &&
                    !card.IsReservedCurTurn && !card.IsReservedCurDraw &&
                    !KeywordHelper.HasKeyword(card.Config.Keyword, "底牌"))
                {
                    // The card leaves Hand before RemoveHand runs. It then lands in exactly one
                    // pile, as a new CardInfo built from it, chosen by the first matching branch
                    // below.
                    Hand.Remove(card);
                    SfxManager.Instance.PlaySfx("弃牌");
                    RemoveHand(card, true);
                    // 返回 is checked first, so a card that is also fleeting goes to ReturnPile
                    // rather than being exhausted.
                    if (KeywordHelper.HasKeyword(card.Config.Keyword, "返回"))
                    {
                        ReturnPile.Add(new CardInfo(card));
                        continue;
                    }

                    if (KeywordHelper.HasKeyword(card.Config.Keyword, "自动消散") || card.IsFleeting ||
                        KeywordHelper.HasKeyword(card.Config.Keyword, "转瞬即逝"))
                    {
                        // Every player buff with the 消散一张牌 trigger fires before the card reaches
                        // ExhaustPile. The loop runs backwards so a buff removed by UseMore does
                        // not cause the next one to be skipped.
                        for (int j = Player.Buffs.Count - 1; j >= 0; j--)
                        {
                            var buff = Player.Buffs[j];
                            if (StringHelper.IsValidTrigger(buff, "消散一张牌"))
                            {
                                await buff.UseMore();
                            }
                        }
                        Debug.Log($"Card {card.Id} was exhausted at EOT.");
                        ExhaustPile.Add(new CardInfo(card));
                        continue;
                    }
                    
                    // Under 逆天改命 a non-fleeting card is put back into DrawPile at a random spot
                    // through RandomAdd. It is not recorded in UsedCardThisTurn.
                    if (Player.GetBuff("逆天改命") != null)
                    {
                        RandomAdd(DrawPile, new CardInfo(card));
                        continue;
                    }
                    
                    // Only cards that reach the plain discard path are recorded in
                    // UsedCardThisTurn.
                    UsedCardThisTurn.Add(new CardInfo(card));
                    DiscardPile.Add(new CardInfo(card));
                }

                // For kept cards, the one-turn reservation is dropped here, so IsReservedCurTurn
                // protects a card for a single turn end only.
                if (Hand.Contains(card))
                {
                    card.IsReservedCurTurn = false;
                    card.CardView.Refresh();
                }
            }

            // usedWeaponCount counts non-discarded card completions in CompleteUse and restarts at
            // zero each turn end. The 不留余力 buff also sets the cost to 0.
            usedWeaponCount = 0;
            if (Player.GetBuff("不留余力") != null)
                SetCost(0);

            // Summons act in left-to-right screen order, taken from a sorted snapshot of
            // OldPosition.x. For example, summons at x = 3, -1 and 2 act in the order -1, 2, 3.
            var summonList = Summons.ToList();
            summonList.Sort((s1,s2)=> s1.UnitView.OldPosition.x.CompareTo(s2.UnitView.OldPosition.x));
            for (int i = 0; i < summonList.Count; i++)
            {
                var summon = summonList[i];
                // A summon with 先手 skips SelfUse here but still gets TurnEnd. A summon killed by
                // its own SelfUse skips TurnEnd. If the battle ends, the whole TurnEnd returns and
                // TurnStart is never reached.
                if (summon.GetBuff("先手") == null)
                {
                    await TaskHelper.Wait(0.01f);
                    await summon.SelfUse();
                    if (PlayerState == BattleState.End)
                    {
                        return;
                    }

                    if (!summon.Alive())
                        continue;
                }

                await summon.TurnEnd();
                if (summon.Alive())
                {

                    // A summon with a negative MaxHp loses 1 CurHp at each of its turn ends, for
                    // example CurHp 3 becomes 2. Its view's UpdatePp is then refreshed.
                    if (summon.MaxHp < 0)
                    {
                        summon.CurHp -= 1;
                        if (summon.UnitView != null)
                            await summon.UnitView.UpdatePp();
                    }

                    // Compares against the live Summons.Count, not the snapshot, so the extra
                    // pause follows whichever summon sits at the current last live index.
                    if (i == Summons.Count - 1)
                        await TaskHelper.Wait(0.02f);
                }
            }
            
            // Cleans up dead summons that still have a view. After Die, i is stepped back so the
            // same slot is read again. A dead summon whose UnitView is null is passed over.
            for (int i = 0; i < Summons.Count; i++)
            {
                var summon = Summons[i];
                if (!summon.Alive())
                {
                    if (summon.UnitView != null)
                    {
                        await summon.Die(false, skipAction: true);
                        i--;
                        continue;
                    }
                }
            }

            // When CurCharm exceeds CharmCap, for example 6 against 5, all summon intents are
            // shown, the summon release is started and awaited, and the intents are hidden again.
            if (CurCharm > CharmCap)
            {
                foreach (var summon in Summons)
                    summon.ShowIntent();
                StartSummonRelease();
                await EndSummonRelease();
                foreach (var summon in Summons)
                    summon.HideIntent(false);
                await TaskHelper.Wait(0.3f);
            }

            await RefreshSummonPos();
            Debug.Log("Player turn end finishes");
            // AnyTime is called only while the player is alive.
            if (Player.Alive())
            {
                await Player.AnyTime();
            }
            Debug.Log("Player turn end finishes");
            await TaskHelper.Wait(0.5f);

            OnEnemyTurn = true;
            // Each enemy has its armor cleared before TurnStart. When TurnStart kills the enemy, i
            // is stepped back so the same index is read again.
            for (int i = 0; i < Enemies.Count; i++)
            {
                var enemy = Enemies[i];
                Debug.Log("enemy Name: " + enemy.Id);
                await enemy.ClearArmor();
                await enemy.TurnStart();
                if (!enemy.Alive())
                {
                    i--;
                    continue;
                }
            }

            // Snapshot of Enemies followed by Ghosts. Removals during actions do not disturb the
            // loop, which is why each step re-checks membership in the live lists.
            var enemyList = Enemies.ToList();
            enemyList.AddRange(Ghosts.ToList());
            for (int i = 0; i < enemyList.Count; i++)
            {
                var enemy = enemyList[i];
                Debug.Log("i is: " + i + ", enemy is: " + enemy.Id);

                // Only members of the live Enemies list act. A ghost acts here only if it is also
                // in Enemies.
                if (enemy.Alive() && Enemies.Contains(enemy))
                {
                    await enemy.SelfUse();
                }
                
                // Living ghosts advance their own TurnCnt only in the battle whose Monster1 is
                // 4_R_两个鬼魂.
                if (enemy.Alive() && Ghosts.Contains(enemy) && Config.Monster1 == "4_R_两个鬼魂")
                {
                    enemy.TurnCnt++;
                }

                Debug.Log("enemy selfuse ends");
                // Once the battle ends, TurnEnd returns at once, without enemy TurnEnd hooks,
                // BigTurnEnd or TurnStart.
                if (PlayerState == BattleState.End)
                {
                    Debug.Log("returns");
                    return;
                }

                Debug.Log("enemy alive check");
                Debug.Log("break not succeeded");
                if (!enemy.Alive())
                {
                    Debug.Log("enemy continue");
                    continue;
                }

                // Only living enemies reach this pause and their TurnEnd, and TurnEnd runs only if
                // the enemy is still in Enemies.
                await TaskHelper.Wait(0.3f);
                Debug.Log("enemy turn end");
                if (Enemies.Contains(enemy))
                {
                    await enemy.TurnEnd();
                }
            }
            Debug.Log("enemy's self use loop ends.");

            // Applies only to the battle whose Monster1 is 3_N_碗妖. If an enemy with Id 碗妖 is
            // present, a freshly born 碗妖蹲下 card marked IsAncestor is used by that enemy.
            if (Config.Monster1 == "3_N_碗妖")
            {
                if (Enemies.Any(e => e.Id == "碗妖"))
                {
                    var bwy = Enemies.First(e => e.Id == "碗妖");
                    var card = CreateCard("碗妖蹲下", false);
                    card.Born();
                    card.IsAncestor = true;
                    await card.Use(bwy);
                }
                
                // With three or more enemies, five random moves follow, each in a random
                // direction. UnityEngine.Random.Range with ints excludes its maximum, so rand is 0
                // to 8. Values 0, 1 and 2 swap one fixed pair among the first three enemies (1 in
                // 9 each). Values 3 to 8 rotate all enemies (6 in 9).
                if (Enemies.Count >= 3)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        var rand = UnityEngine.Random.Range(0, 9);
                        var isLeft = UnityEngine.Random.Range(0, 2) == 0;

                        switch (rand)
                        {
                            case 0:
                                await SwitchEnemy(Enemies[1], Enemies[2], 0.3f, isClockWise: isLeft);
                                break;
                            case 1:
                                await SwitchEnemy(Enemies[0], Enemies[2], 0.3f, isClockWise: isLeft);
                                break;
                            case 2:
                                await SwitchEnemy(Enemies[0], Enemies[1], 0.3f, isClockWise: isLeft);
                                break;
                            default:
                                await CircleEnemy(0.3f, isClockWise: isLeft);
                                break;
                        }
                    }
                    
                    // Re-sorts Enemies by OldPosition.x so that list order, and with it the action
                    // order of the next turn, follows the left-to-right layout.
                    Enemies.Sort((em1,em2)=> em1.UnitView.OldPosition.x.CompareTo(em2.UnitView.OldPosition.x));
                }
            }
            OnEnemyTurn = false;
            
            // Snapshot of the player's, enemies' and summons' buffs, so BigTurnEnd can remove
            // buffs without breaking the enumeration. Buffs of units outside these three lists,
            // such as ghosts not in Enemies, are not included.
            var list = Player.Buffs.ToList();
            list.AddRange(Enemies.SelectMany(enemy => enemy.Buffs));
            list.AddRange(Summons.SelectMany(p => p.Buffs));
            foreach (var buff in list)
            {
                await buff.BigTurnEnd();
            }

            await TaskHelper.Wait(0.5f);
            if (PlayerState == BattleState.End)
            {
                return;
            }

            // TurnCnt is raised before TurnStart, so TurnStart already sees the new turn number.
            TurnCnt += 1;
            TurnStart();
        }
        
        /// <summary>
        /// Runs the player's BeforeTurnEnd first, then each enemy's. The Where is lazy over a
        /// snapshot, so an enemy removed by an earlier hook is skipped, and the live list can
        /// change without breaking the enumeration.
        /// </summary>
        private async Task BeforeTurnEnd()
        {
            await Player.BeforeTurnEnd();
            var enemies = Enemies.ToList().Where(enemy => Enemies.Contains(enemy));
            foreach (var enemy in enemies)
            {
                await enemy.BeforeTurnEnd();
            }
        }

        /// <summary>
        /// Runs after each card resolves. In order, it handles the 静电 discharge, 再来一次 copies,
        /// exhausting 转瞬即逝 cards, the fireAll triggers, attack and play triggers, and the
        /// out-of-bullets and empty-hand triggers.
        /// </summary>
        public async Task AfterUse(Card card, bool fireAll)
        {
            // ShotThisTurn and UsedThisTurn are only ever set true here. TurnEnd resets
            // UsedThisTurn.
            if (card.CanShot())
                ShotThisTurn = true;

            UsedThisTurn = true;

            // 静电 discharges only for 法术-tagged cards while an enemy exists, and only when the
            // player lacks 蓄力 or the card has the 点心 keyword.
            if (Player.GetBuff("静电") != null && Enemies.Count > 0)
            {
                if (StringHelper.IsValidTag("法术", card.Config.Tag))
                {
                    if (Player.GetBuff("蓄力") == null || KeywordHelper.HasKeyword(card.Config.Keyword, "点心"))
                    {
                        var shockBuff = Player.GetBuff("静电");

                        // With 滚雷, every living enemy is hit for the 静电 stack, except enemies
                        // whose Id contains 九头蛇头. Without 滚雷, a single enemy picked by Utils.随机数
                        // is hit.
                        if (Player.GetBuff("滚雷") != null)
                        {
                            var enemies = Enemies.ToList().Where(e => !e.Id.Contains("九头蛇头")).ToList();
                            foreach (var enemy in enemies.Where(y => y.Alive()))
                            {
                                enemy.UnitView.ThunderBoltAnim("闪电链", enemy.UnitView.GetPoint("Hit"),Player.UnitView.GetPoint("Hit"));
                                await enemy.GetHarm(shockBuff.Stack);
                                // After the hit, 厚甲 lifts any remaining armor to at least its
                                // stack. For example, CurArmor 2 with 厚甲 5 becomes 5, while
                                // CurArmor 7 stays 7. An enemy with 0 armor is left at 0.
                                if (enemy.GetBuff("厚甲") != null && enemy.CurArmor > 0)
                                {
                                    enemy.CurArmor = enemy.CurArmor < enemy.GetBuff("厚甲").Stack
                                        ? enemy.GetBuff("厚甲").Stack
                                        : enemy.CurArmor;
                                    await enemy.UnitView.UpdateHp();
                                }
                                // Stops chaining further hits once the battle has ended.
                                if (PlayerState == BattleState.End)
                                {
                                    break;
                                }
                            }
                        }
                        else
                        {
                            var enemy = Enemies[Utils.随机数(0, Enemies.Count)];
                            enemy.UnitView.ThunderBoltAnim("闪电链", enemy.UnitView.GetPoint("Hit"),Player.UnitView.GetPoint("Hit"));
                            await enemy.GetHarm(shockBuff.Stack);
                            if (enemy.GetBuff("厚甲") != null && enemy.CurArmor > 0)
                            {
                                enemy.CurArmor = enemy.CurArmor < enemy.GetBuff("厚甲").Stack
                                    ? enemy.GetBuff("厚甲").Stack
                                    : enemy.CurArmor;
                                await enemy.UnitView.UpdateHp();
                            }
                        }
                        
                        // Each discharge costs one 静电 stack, but only while the player lives and
                        // the battle continues.
                        if (Player.Alive() && PlayerState != BattleState.End)
                        {
                            await shockBuff.AddStack(-1);
                        }
                    }
                }
            }
            
            // Without 蓄力, each hand card carrying a 再来一次 OneMoreTime entry is replaced by a new
            // Card built from the used card. The new card takes over the old card's OneMoreTimeId
            // and CardView and is appended to Hand. Because the loop walks downwards, an appended
            // card is never revisited.
            if (Player.GetBuff("蓄力") == null)
            {
                for (int i = Hand.Count - 1; i >= 0; i--)
                {
                    // Guards against Hand shrinking during earlier awaited steps.
                    if (i < Hand.Count)
                    {
                        var cCard = Hand[i];
                        if (!string.IsNullOrEmpty(cCard.OneMoreTimeId) && cCard.OneMoreTimeConfig.Type == "再来一次")
                        {
                            var newCopyCard = CreateCard(new CardInfo(card, true), true);
                            
                            newCopyCard.OneMoreTimeId = cCard.OneMoreTimeId;
                            newCopyCard.Born();
                            
                            cCard.CardView.Card = newCopyCard;
                            newCopyCard.CardView = cCard.CardView;
                            
                            newCopyCard.CardView.AllRefresh();
                            
                            Hand.Remove(cCard);
                            Hand.Add(newCopyCard);
                        }
                    }
                }
            }

            // After every card use, each 转瞬即逝 card still in hand is exhausted: its sound and burn
            // effect play, the 消散一张牌 triggers fire, and the card moves to ExhaustPile with its
            // view destroyed.
            for (int i = Hand.Count - 1; i >= 0; i--)
            {
                if (i < Hand.Count)
                {
                    var hCard = Instance.Hand[i];
        
                    if (KeywordHelper.HasKeyword(hCard.Config.Keyword, "转瞬即逝"))
                    {
                        Debug.Log("exhaust begins");
                        SfxManager.Instance.PlaySfx("消散");
                        RunManager.Instance.CardBurn(hCard.CardView.transform.position);
                        for (int j = Player.Buffs.Count - 1; j >= 0; j--)
                        {
                            var buff = Player.Buffs[j];
                            if (StringHelper.IsValidTrigger(buff, "消散一张牌"))
                            {
                                await buff.UseMore();
                            }
                        }
                        Hand.Remove(hCard);
                        ExhaustPile.Add(new CardInfo(hCard));
                        Destroy(hCard.CardView.gameObject);
                        Debug.Log("exhaust ends");
                    }
                }
            }

            // fireAll comes from the caller. It is the only way the 子弹用光时 triggers fire in this
            // method.
            if (fireAll)
            {
                for (int i = Player.Buffs.Count - 1; i >= 0; i--)
                {
                    var buff = Player.Buffs[i];
                    if (StringHelper.IsValidTrigger(buff, "子弹用光时"))
                    {
                        await buff.UseMore();
                    }
                }
            }

            // Attack-tagged cards strip 伏击 and 飞爪 from the player before the 用攻击牌 triggers fire on
            // every unit.
            if (StringHelper.IsValidTag("攻击", card.Config.Tag))
            {
                var ambush = Player.GetBuff("伏击");
                if (ambush != null)
                {
                    await Player.RemoveBuff(ambush);
                }
                var hook = Player.GetBuff("飞爪");
                if (hook != null)
                {
                    await Player.RemoveBuff(hook);
                }
                
                foreach (var unit in GetAllUnits())
                {
                    for (int i = unit.Buffs.Count - 1; i >= 0; i--)
                    {
                        var buff = unit.Buffs[i];
                        if (StringHelper.IsValidTrigger(buff, "用攻击牌"))
                        {
                            await buff.UseMore();
                        }
                    }
                }
            }
            
            // Every card use fires 出牌 triggers and, for 法术 cards, 出法术牌 triggers. A 伤害蝎毒 buff harms
            // its own unit by its stack on every card played. One buff can match several of these
            // checks.
            foreach (var unit in GetAllUnits())
            {
                for (int i = unit.Buffs.Count - 1; i >= 0; i--)
                {
                    if (i < unit.Buffs.Count)
                    {
                        var buff = unit.Buffs[i];
                        if (StringHelper.IsValidTrigger(buff, "出牌"))
                        {
                            await buff.UseMore();
                        }

                        if (buff.TypeId == "伤害蝎毒")
                        {
                            buff.InstantEfx(buff.EfxConfig.TriggerSound, buff.EfxConfig.TriggerEffect);
                            await buff.Unit.GetHarm(buff.Stack);
                        }

                        if (StringHelper.IsValidTag("法术", card.Config.Tag) && StringHelper.IsValidTrigger(buff, "出法术牌"))
                        {
                            await buff.UseMore();
                        }
                    }
                }
            }

            // Fires only when no shots remain and at least one cost is left.
            if (CurShot == 0 && CurCost > 0)
            {
                for (int i = Player.Buffs.Count - 1; i >= 0; i--)
                {
                    var buff = Player.Buffs[i];
                    if (StringHelper.IsValidTrigger(buff, "子弹用光并且有1费"))
                    {
                        await buff.UseMore();
                    }
                }
            }
            
            // The same empty-hand check also runs in CompleteUse, so 手牌用光 can fire from either
            // hook whenever each finds Hand empty and DrawPile non-empty.
            if (Hand.Count == 0 && DrawPile.Count > 0)
            {
                for (int i = Player.Buffs.Count - 1; i >= 0; i--)
                {
                    var buff = Player.Buffs[i];
                    if (StringHelper.IsValidTrigger(buff, "手牌用光"))
                    {
                        await buff.UseMore();
                    }
                }
            }
        }
        
        public async Task CompleteUse(Card card, bool isFromHand, bool isForConduct = false)
        {
            if (!isFromHand)
                return;
            if (Hand.Count == 0 && DrawPile.Count > 0)
            {
                for (int i = Player.Buffs.Count - 1; i >= 0; i--)
                {
                    var buff = Player.Buffs[i];
                    if (StringHelper.IsValidTrigger(buff, "手牌用光"))
                    {
                        await buff.UseMore();
                    }
                }
            }

            if (!isForConduct)
            {
                // Discarded cards do not count toward usedWeaponCount, the 用N张 counters or most
                // decrements below.
                if (!card.isDiscarded)
                {
                    usedWeaponCount++;
                }
                
                foreach (var unit in GetAllUnits())
                {
                    for (int i = 0; i < unit.Buffs.Count; i++)
                    {
                        var buff = unit.Buffs[i];
                        // The trigger is split on the full-width comma. From each part containing
                        // 用N张, the tag is taken from tagBegIdx up to the last character. For
                        // example, 用N张攻击牌 gives Substring(3, 2), which is 攻击. An empty tag matches
                        // any card. Otherwise the card matches by tag, by weapon name, or by the
                        // keyword pairs 蓄力, 引导, and 连击 (which is matched by 无损).
                        if (!string.IsNullOrEmpty(buff.Config.Trigger) && !card.isDiscarded && StringHelper.IsValidTrigger(buff, "用N张"))
                        {
                            // 获取用N张触发器的持续范围
                            int tagBegIdx = StringHelper.IsValidTrigger(buff, "本回合") ? 6 : 3;
                            
                            // 计算满足条件的次数
                            // 范围截取，由于触发器是【用N张标签牌】的形式，因此需要截取 tagBegIdx 到 最后一个字符前 的字符串
                            if (buff.Config.Trigger.Split('，').Where(str => str.Contains("用N张")).Select(str => str.Substring(tagBegIdx, str.Length - tagBegIdx - 1)).Any(targetTag => string.IsNullOrEmpty(targetTag) || StringHelper.IsValidTag(targetTag, card.Config.Tag)
                                                                                                                                                                                          || (targetTag == "蓄力" && KeywordHelper.HasKeyword(card.Config.Keyword, "蓄力"))
                                                                                                                                                                                          || (targetTag == "引导"  && KeywordHelper.HasKeyword(card.Config.Keyword, "引导"))
                                                                                                                                                                                          || (targetTag == "连击"  && KeywordHelper.HasKeyword(card.Config.Keyword, "无损"))
                                                                                                                                                                                          || (card.Config.Weapon != null  && card.Config.Weapon == targetTag)))
                            {
                                // 增加触发计数，达次数则发动buff
                                buff.Counter = (buff.Counter + 1) % (int.Parse(buff.Config.Data));
                                // Counter wraps modulo Data, so the buff fires on every Data-th
                                // matching card. With Data 3 the counter goes 1, 2, 0, firing on
                                // the third. Data 0 would throw DivideByZeroException in the line
                                // above.
                                if (buff.Counter == 0)
                                {
                                    // 咒刃 harms the buff's own unit by its stack, and 扬起尘土 gives
                                    // that unit block equal to its stack. Every other type fires
                                    // its UseMore.
                                    switch (buff.TypeId)
                                    {
                                        case "咒刃":
                                            await unit.GetHarm(buff.Stack);
                                            break;
                                        case "扬起尘土":
                                            await unit.GetBlock(buff.Stack);
                                            break;
                                        default:
                                            await buff.UseMore();
                                            break;
                                    }
                                }
                            }
                        }
                        
                        // 确保buff没有被移除（如用攻击牌+蓄势不消耗）
                        if (!unit.Buffs.Contains(buff))
                        {
                            // The buff at index i was removed, so i steps back and the buff that
                            // shifted into this slot is not skipped.
                            i -= 1;
                            continue;
                        }
                    }
                }
                
                // Snapshot of every unit's buffs, so TriggerDec and AddStack can remove buffs
                // during this pass.
                List<Buff> bufflist = new List<Buff>();
                foreach (var unit in GetAllUnits())
                {
                    bufflist.AddRange(unit.Buffs.ToList());
                }
                foreach (var buff in bufflist)
                {
                    
                    List<string> whenToDec;
                    // WhenToDec can list several conditions joined by 或. Each alternative is
                    // matched exactly against the condition names below.
                    if (!buff.Config.WhenToDec.Contains("或"))
                    {
                        whenToDec = new List<string> { buff.Config.WhenToDec };
                    }
                    else
                    {
                        whenToDec = buff.Config.WhenToDec.Split('或').ToList();
                    }
                    if (whenToDec.Contains("用一张牌") && !card.isDiscarded)
                    {
                        await buff.TriggerDec();
                    }

                    // Under 用一张攻击牌, a buff with Id 刺杀 decrements normally only if the card did not
                    // change weapon. After a weapon change, it loses one stack directly, only when
                    // CanChangeWeapon holds and more than one stack remains.
                    if (card.Config.Tag != null && card.Config.Tag.Contains("攻击") &&
                        whenToDec.Contains("用一张攻击牌"))
                    {
                        if (buff.Id == "刺杀")
                        {
                            if (!card.changedWeapon)
                            {
                                await buff.TriggerDec();
                            }
                            else
                            {
                                if (card.CanChangeWeapon && buff.Stack > 1)
                                {
                                    await buff.AddStack(-1);
                                }
                            }
                        }
                        else
                        {
                            await buff.TriggerDec();
                        }
                        
                    }
                    
                    // && binds tighter than ||, so only the 携带数量 keyword needs Stacks == 0. Each
                    // of the other keywords, or IsFleeting, counts on its own.
                    if (KeywordHelper.HasKeyword(card.Config.Keyword, "消散") || 
                        KeywordHelper.HasKeyword(card.Config.Keyword, "移除") || 
                        KeywordHelper.HasKeyword(card.Config.Keyword, "自动消散") ||
                        card.IsFleeting || KeywordHelper.HasKeyword(card.Config.Keyword, "转瞬即逝") ||
                        KeywordHelper.HasKeyword(card.Config.Keyword, "携带数量") && card.Stacks == 0)
                    {
                        if (whenToDec.Contains("用消散牌") && !card.isDiscarded)
                        {
                            await buff.TriggerDec();
                        }
                    }
                    // A 铁镐 card zeroes every 强袭触发器 buff by subtracting its whole stack, unless the
                    // card was discarded without CanChangeWeapon.
                    if (card.Config.Weapon == "铁镐")
                    {
                        if (!card.isDiscarded || card.CanChangeWeapon)
                        {
                            if (buff.TypeId == "强袭触发器")
                            {
                                await buff.AddStack(-buff.Stack);
                            }
                        }
                    }
                    
                    if (!card.isDiscarded && card.Config.Weapon == "铁镐" && whenToDec.Contains("用镐牌"))
                    {
                        await buff.TriggerDec();
                    }

                    // A 幸运 buff loses one stack for each card with a keyword containing 伤害. When
                    // isAddCount is set, only the first 幸运 buff visited skips this, because the
                    // flag is cleared after every 幸运 buff.
                    if (buff.TypeId == "幸运")
                    {
                        if (!isAddCount && card.Config.Keyword != null)
                        {
                            if (card.Config.Keyword.Any(keyword => keyword.Contains("伤害")))
                            {
                                if (!card.isDiscarded || card.CanChangeWeapon)
                                {
                                    await buff.AddStack(-1);
                                }
                            }
                        }

                        isAddCount = false;
                    }
                }
            }

            // Once 行云流水 is at or below zero, 行云流水不掉耐久 is removed. If the stack is still not
            // positive afterwards, it is zeroed by adding back its own negation, for example -2
            // plus 2 gives 0.
            if (Player.GetBuff("行云流水不掉耐久") != null)
            {
                if (Player.GetBuff("行云流水").Stack <= 0)
                {
                    await Player.RemoveBuff(Player.GetBuff("行云流水不掉耐久"));
                    if (Player.GetBuff("行云流水").Stack <= 0)
                    {
                        await Player.GetBuff("行云流水").AddStack(-Player.GetBuff("行云流水").Stack);
                    }
                }
            }
            
            // The 终结 and 点心 trigger loops stop with break if buffs shrank below the current index.
            if (KeywordHelper.HasKeyword(card.Config.Keyword, "终结"))
            {
                foreach (var unit in GetAllUnits())
                {
                    for (int i = unit.Buffs.Count - 1; i >= 0; i--)
                    {
                        if (i >= unit.Buffs.Count) break;
                        var buff = unit.Buffs[i];
                        if (StringHelper.IsValidTrigger(buff, "用终结技牌"))
                        {
                            await buff.UseMore();
                        }
                    }
                }
            }
            
            if (KeywordHelper.HasKeyword(card.Config.Keyword, "点心"))
            {
                foreach (var unit in GetAllUnits())
                {
                    for (int i = unit.Buffs.Count - 1; i >= 0; i--)
                    {
                        if (i >= unit.Buffs.Count) break;
                        var buff = unit.Buffs[i];
                        if (StringHelper.IsValidTrigger(buff, "用点心牌"))
                        {
                            await buff.UseMore();
                        }
                    }
                }
            }

            // ClawSharpenCnt is run-wide. On every 25th 爪击 use (25, 50, ...) the player gains 1 锋利
            // if any item's Lalala or Lalala2 equals 挥爪训练.
            if (card.Id.Contains("爪击"))
            {
                RunManager.Instance.ClawSharpenCnt++;
                if (RunManager.Instance.ClawSharpenCnt % 25 == 0)
                {
                    if (RunManager.Instance != null && RunManager.Instance.Items != null)
                    {
                        if (RunManager.Instance.Items.Any(it => it.Config.Lalala == "挥爪训练" || it.Config.Lalala2 == "挥爪训练"))
                        {
                            await Player.AddBuff("锋利", 1);
                        }
                    }
                }
                
                foreach (var unit in GetAllUnits())
                {
                    for (int i = unit.Buffs.Count - 1; i >= 0; i--)
                    {
                        if (i >= unit.Buffs.Count) break;
                        var buff = unit.Buffs[i];
                        if (StringHelper.IsValidTrigger(buff, "用爪击牌"))
                        {
                            await buff.UseMore();
                        }
                    }
                }
            }

            // Each non-discarded 快速射击 adds 2 to the run-wide ShootCnt.
            if (!card.isDiscarded && card.Id.Contains("快速射击"))
            {
                RunManager.Instance.ShootCnt += 2;
            }

            if (KeywordHelper.HasKeyword(card.Config.Keyword, "消散") || 
                KeywordHelper.HasKeyword(card.Config.Keyword, "移除") || 
                KeywordHelper.HasKeyword(card.Config.Keyword, "自动消散") ||
                card.IsFleeting || KeywordHelper.HasKeyword(card.Config.Keyword, "转瞬即逝") ||
                KeywordHelper.HasKeyword(card.Config.Keyword, "携带数量") && card.Stacks == 0)
            {
                foreach (var unit in GetAllUnits())
                {
                    for (int i = unit.Buffs.Count - 1; i >= 0; i--)
                    {
                        if (i < unit.Buffs.Count)
                        {
                            var buff = unit.Buffs[i];
                            if (StringHelper.IsValidTrigger(buff, "用消散牌") && !card.isDiscarded)
                            {
                                await buff.UseMore();
                            }
                        }
                    }
                }
            }

            // Every hand card's view is refreshed, since the buff changes above can alter
            // displayed values.
            if (Hand != null)
                foreach (var card2 in Hand)
                {
                    card2.CardView.Refresh();
                    card2.CardView.RefreshStatus();
                }
        }
        
        /// <summary>
        /// Builds the cards from ids at positions from CardsPosHelper, one per card. Each card gets
        /// a pooled spawn effect one unit nearer on z, released back to the pool with a delay
        /// argument of 2. A 0.25 TaskHelper.Wait separates cards, so three cards take at least
        /// three waits.
        /// </summary>
        public async Task<List<Card>> SpawnCards(List<string> cards, bool isForHand = true, bool isForShow = false)
        {
            int cnt = 0;
            List<Card> cardsSpawned = new();
            List<Vector3> posList = CardsPosHelper.GetRandomPos(cards.Count);
            foreach (var card in cards)
            {
                cnt += 1;
                var spawnCard = CreateCard(card, isForHand);
                spawnCard.Born();
                // cnt has already been incremented, so cnt - 1 is the zero-based index of this
                // card's position.
                spawnCard.Spawn(posList[cnt - 1]);
                spawnCard.CardView.ForDisplay = isForShow;
                spawnCard.CardView.Refresh();

                var spawnFx = ObjectPoolManager.Instance.GetObject("Effects", "卡牌特效_生成");
                spawnFx.transform.position = posList[cnt - 1] + new Vector3(0, 0, -1);
                ObjectPoolManager.Instance.ReleaseObject(spawnFx, 2);
                
                spawnCard.CardView.SetFullCollider(true);
                cardsSpawned.Add(spawnCard);
                await TaskHelper.Wait(0.25f);
            }
            return cardsSpawned;
        }
        
        /// <summary>
        /// The CardInfo overload always creates cards for the hand and skips the ForDisplay flag,
        /// the refresh and the spawn effect. It keeps the same positions and pacing.
        /// </summary>
        public async Task<List<Card>> SpawnCards(List<CardInfo> cards)
        {
            int cnt = 0;
            List<Card> cardsSpawned = new();
            List<Vector3> posList = CardsPosHelper.GetRandomPos(cards.Count);
            foreach (var card in cards)
            {
                cnt += 1;
                var spawnCard = CreateCard(card, true);
                spawnCard.Born();
                spawnCard.Spawn(posList[cnt - 1]);
                
                spawnCard.CardView.SetFullCollider(true);
                cardsSpawned.Add(spawnCard);
                await TaskHelper.Wait(0.25f);
            }
            return cardsSpawned;
        }
    }
}
