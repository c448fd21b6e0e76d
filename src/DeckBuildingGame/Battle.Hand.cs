/*
 * Runs the player's hand during a battle: playing cards, moving them to the draw, discard, return,
 * exhaust or consume piles, and laying the rest of the hand out on screen. UseFromHand is the main
 * entry point: it checks the play with CheckUsability, charges cost, blood and shot, sends potions
 * and skill cards to UseSkillCard, and otherwise either runs the card's effect or starts a charge.
 * A charge stores the card in the "蓄力" buff and in PendingConductCard, and ResolveConduct finishes
 * it on later plays. RemoveHand picks the destination pile and plays the fly or burn effect but
 * only returns that pile, so callers add the CardInfo after the use task and stack bookkeeping
 * finish. The shared state is Hand, the piles, CurCost/CurShot/CurBlood and the player's buffs, so
 * the order of cost changes, buff triggers and pile insertion matters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace DeckBuildingGame
{
    public partial class Battle : MonoBehaviour
    {
        /// <summary>
        /// Sends a card to the discard pile, or to the end of the draw pile when returnToDrawPile
        /// is true. The fly effect aims at the matching pile counter's parent. This method does not
        /// touch the Hand list.
        /// </summary>
        public void DiscardCard(Card card, bool returnToDrawPile = false)
		{
			ShowDialogue("手牌满了");
            // The fly effect reads the view's position here, before the view is destroyed on the
            // next line.
            RunManager.Instance.CardFly(card.CardView.transform.position, returnToDrawPile ? DrawCntText.transform.parent.position : DiscardCntText.transform.parent.position, card);
            Destroy(card.CardView.gameObject);
            if (returnToDrawPile)
                DrawPile.Add(new CardInfo(card));
            else DiscardPile.Add(new CardInfo(card));
        }

        /// <summary>
        /// Lifts the card 2 units over 0.4 seconds and then flies it to the draw pile counter. With
        /// isOnTop it is inserted at index 0; otherwise it is appended.
        /// </summary>
        public async Task DragHand(Card card, bool isOnTop = false)
        {
            await card.CardView.MoveTo(card.CardView.transform.position + new Vector3(0, 2, 0),
                card.CardView.transform.rotation, 0.4f, Ease.OutExpo);
            RunManager.Instance.CardFly(card.CardView.transform.position, DrawCntText.transform.parent.position, card);
            Destroy(card.CardView.gameObject);
            if (isOnTop)
                DrawPile.Insert(0, new CardInfo(card));
            else DrawPile.Add(new CardInfo(card));
        }

        /// <summary>
        /// Returns the pile the card should end up in, or null when it goes to no pile. It never
        /// adds the card itself. UseFromHand and ResolveConduct add a new CardInfo after the card's
        /// use task and Stacks decrement, so the pile entry reflects the card after use.
        /// </summary>
        public async Task<List<CardInfo>> RemoveHand(Card card, bool isDiscarded = false, bool isConduct = false)
        {
            // Skill cards keep their view and slot. The slot's cooldown is reset from
            // Config.SkillCD and its "Black" overlay is shown, and the method returns before
            // Destroy and RefreshHand run.
            if (SkillCards.Contains(card))
            {
                var index = SkillCards.IndexOf(card);
                SkillCDs[index] = SkillCards[index].Config.SkillCD;
                RefreshSkillCD();
                SkillBtns[index].transform.Find("Black").gameObject.SetActive(true);
                return null;
            }

            // Potions are removed from PotionManager by their index in PotionCards, except the
            // "全体秒杀" id. No view is destroyed on this path.
            if (card.IsPotion)
            {
                if (card.Id != "全体秒杀")
                {
                    int index = PotionManager.Instance.PotionCards.IndexOf(card);
                    PotionManager.Instance.RemovePotion(index, false);
                }
    
                return null;
            }
            Debug.Log(card.Id + "is removing from hand, IsFleeting = " + card.IsFleeting + ", IsDiscarded = " + isDiscarded);
            List<CardInfo> targetPile = null;

            // The branches are checked in order and the first match wins. "底牌" cards, and Shuffle
            // cards resolved as a conduct, fly to the draw pile counter but leave targetPile null.
            // Pursuit cards vanish with no effect and no pile.
            if (KeywordHelper.HasKeyword(card.Config.Keyword, "底牌") || (TypeHelper.CardName(card.Config.Type) == "Shuffle" && isConduct))

            {
                RunManager.Instance.CardFly(card.CardView.transform.position,
                    DrawCntText.transform.parent.position, card);
            }
            else if (TypeHelper.CardName(card.Config.Type) == "Pursuit") { } //追击消失

            else
            {
                // "返回" takes priority over every removal and exhaust rule below.
                if (KeywordHelper.HasKeyword(card.Config.Keyword, "返回"))
                {
                    targetPile = ReturnPile;
                    RunManager.Instance.CardReturn(card.CardView.transform.position);
                }
                else
                {
                    // Removal applies only when the card is played, not discarded: it needs the
                    // "移除" keyword or Offers equal to 5. Only the first deck entry with the same
                    // No is removed, and its Id is recorded in CardRemoved. The Any check stops
                    // First from throwing for cards that are not in the run deck. targetPile stays
                    // null, so the card leaves the battle.
                    if (!isDiscarded && (KeywordHelper.HasKeyword(card.Config.Keyword, "移除") || card.Offers == 5))
                    {
                        if (RunManager.Instance.Deck.Any(ci => ci.No == card.No))
                        {
                            var ci = RunManager.Instance.Deck.First(ci => ci.No == card.No);
                            RunManager.Instance.Deck.Remove(ci);
                            RunManager.Instance.CardRemoved.Add(ci.Id);
                        }
                        RunManager.Instance.CardRemove(card.CardView.transform.position);
                        Debug.Log(card.Id + " 移除");
                        // Buffs are walked from the end so the indices stay valid if UseMore
                        // removes the current buff.
                        for (var j = Instance.Player.Buffs.Count - 1; j >= 0; j--)
                        {
                            var buff = Instance.Player.Buffs[j];
                            if (StringHelper.IsValidTrigger(buff, "消散一张牌")) await buff.UseMore();
                        }  
                    }
                    else
                    if (!isDiscarded && (KeywordHelper.HasKeyword(card.Config.Keyword, "自动消散") || card.IsFleeting || KeywordHelper.HasKeyword(card.Config.Keyword, "转瞬即逝")) 
                        && (Player.GetBuff("回收改造")==null || Utils.随机数(0f, 1f) < 0.5f) )
                    {
                        // If the player has the "回收改造" buff, this exhaust check passes only when a
                        // random 0–1 roll is below 0.5. A failed roll falls through to the "消散"
                        // check, then to "逆天改命", then to the discard branch.
                        Debug.Log("exhaust begins");
                        targetPile = ExhaustPile;
                        SfxManager.Instance.PlaySfx("消散");
                        RunManager.Instance.CardBurn(card.CardView.transform.position);
                        
                        for (var j = Player.Buffs.Count - 1; j >= 0; j--)
                        {
                            var buff = Player.Buffs[j];
                            if (StringHelper.IsValidTrigger(buff, "消散一张牌")) await buff.UseMore();
                        }
                        
                        Debug.Log("exhaust ends");
                    }
                    else
                    if (!isDiscarded && (KeywordHelper.HasKeyword(card.Config.Keyword, "消散") ||
                                    (KeywordHelper.HasKeyword(card.Config.Keyword, "携带数量") && card.Stacks == 1))
                        && (Player.GetBuff("回收改造") == null || Utils.随机数(0f, 1f) < 0.5f) )
                    {
                        // The second exhaust rule covers the "消散" keyword, or a "携带数量" card whose
                        // Stacks is exactly 1. For example, Stacks 3 goes to discard and
                        // UseFromHand later lowers it to 2, while Stacks 1 is exhausted here.
                        Debug.Log("exhaust begins");
                        targetPile = ExhaustPile;
                        SfxManager.Instance.PlaySfx("消散");
                        RunManager.Instance.CardBurn(card.CardView.transform.position);
                        
                        for (var j = Player.Buffs.Count - 1; j >= 0; j--)
                        {
                            var buff = Player.Buffs[j];
                            if (StringHelper.IsValidTrigger(buff, "消散一张牌")) await buff.UseMore();
                        }
                        
                        Debug.Log("exhaust ends");
                    }
                    else if (Player.GetBuff("逆天改命") != null)
                    {
                        // With "逆天改命", every card not removed or exhausted goes back to the draw
                        // pile. It is then not recorded in UsedCardThisTurn.
                        targetPile = DrawPile;
                        RunManager.Instance.CardFly(card.CardView.transform.position, DrawCntText.transform.parent.position, card);
                    }
                    else
                    {
                        if (isDiscarded &&
                        (KeywordHelper.HasKeyword(card.Config.Keyword, "自动消散") || card.IsFleeting || KeywordHelper.HasKeyword(card.Config.Keyword, "转瞬即逝")) &&
                        Player.GetBuff("回收改造") != null)
                        {
                            if (KeywordHelper.HasKeyword(card.Config.Keyword, "携带数量"))
                            {
                                card.Stacks += 1;
                            }
                            ItemManager.Instance.TriggerGlow("回收改造");
                        }
                        // This is the same compensation for a played "消散" or single-stack card
                        // that reached this branch because its 50% roll failed.
                        if (!isDiscarded &&
                            (KeywordHelper.HasKeyword(card.Config.Keyword, "消散") ||
                             (KeywordHelper.HasKeyword(card.Config.Keyword, "携带数量") && card.Stacks == 1))
                            && Player.GetBuff("回收改造") != null)
                        {
                            if (KeywordHelper.HasKeyword(card.Config.Keyword, "携带数量"))
                            {
                                card.Stacks += 1;
                            }
                            ItemManager.Instance.TriggerGlow("回收改造");
                            Debug.Log("没消散");
                        }
                        // Only the discard branch records the card in UsedCardThisTurn.
                        targetPile = DiscardPile;
                        UsedCardThisTurn.Add(new CardInfo(card));
                        RunManager.Instance.CardFly(card.CardView.transform.position,
                            DiscardCntText.transform.parent.position, card);

                    }
                }
            }
            // Every path that is not a skill or potion destroys the view, including removed and
            // Pursuit cards. RefreshHand is not awaited, so the layout tween runs while the caller
            // continues.
            Destroy(card.CardView.gameObject);
            RefreshHand();
            return targetPile;
        }

        /// <summary>
        /// hasCost false skips the achievement counters, the cost and shot changes, and the
        /// cost-triggered buffs. isFromHand is passed on to CompleteUse, and isConduct is passed on
        /// to Use.
        /// </summary>
        public async Task UseFromHand(Card card, Unit target, bool hasCost = true, bool isFromHand = false, bool isConduct = false)
        {
            // A rejected play returns before any state changes. CheckUsability has already reset
            // the view state for hand cards.
            if (!CheckUsability(card, target, hasCost))
            {
                return;
            }
            //这句一定要在前面，否则会出现诡异情况
            
            card.IsAncestor = true;
            // CurCost is snapshotted before SetCost so delta is the amount spent. For example,
            // CurCost 5 and a card costing 3 gives SetCost 2 and delta 3. The snapshot is also
            // reused for the "刀光剑影" replay.
            var curCost = CurCost;
            var delta = 0;
            // Potions and skill cards skip everything below, including counters, 蛮力, charging,
            // pile handling and CompleteUse.
            if ((card.IsPotion || SkillCards.Contains(card)))
            {
                await UseSkillCard(card, target, isConduct);
                return;
            }
            Debug.Log($"Current cost is: {CurCost}" + $"the cost of this card is: {card.GetCost(false)}");
            bool isLoaded = false;
            // 费用

            if (hasCost)
            {
                ApplyAchieveCounters(card);
                // For the "和尚" hero, CurCost is not set here. CheckHarmony is called instead, and
                // delta is taken from the card's GetCost(false).
                if (RunManager.Instance.HeroColor != "和尚")
                {
                    SetCost(card.CostAfterUse(CurCost), false);
                    
                    delta = curCost - CurCost;
                }
                else
                {
                    //和尚退化成以前费用计算
                    CheckHarmony(card);

                    delta = card.GetCost(false);
                }

                // delta decides which cost-triggered buffs fire. For example, delta 3 can trigger
                // all three trigger kinds, while delta 2 only triggers "用二费及以上出牌".
                await TriggerCostBuffs(delta);

                // "终结" spends 5 blood only when at least 5 is available, and it marks the card as
                // IsBlood.
                if (KeywordHelper.HasKeyword(card.Config.Keyword, "终结") && CurBlood >= 5)
                {
                    await SetBlood(CurBlood - 5);
                    card.IsBlood = true;
                }

                // isLoaded ends true only when the player had shot and this card brought it to
                // exactly 0. For example, 2 to 0 gives true, while 0 to 0 or 2 to 1 gives false.
                isLoaded = CurShot > 0;
                await SetShot(card.ShotAfterUse(CurShot), false);
                isLoaded = isLoaded && CurShot == 0;
            }

            //蛮力：打出的牌费用大于等于2时，分析牌的伤害增加到1.5倍。
            if (Player.GetBuff("蛮力") != null && delta >= 2)
            {
                // Mul is multiplied, so it stacks with other multipliers already on the card.
                card.Mul *= 1.5f;
            }
            
            if (TypeHelper.CardName(card.Config.Type) == "BladeDrag")
            {
                if (Hand.Count == 1)
                {
                    card.Mul *= 2f;
                }
            }
            

            // The card leaves the Hand list now, but its view stays until RemoveHand or the stove
            // branch destroys it.
            if (Hand.Contains(card)) Hand.Remove(card);
            await AfterUse(card, isLoaded);

            Task useTask = null;
            var conductBegins = false;
            var castStack = 0;
            var 用了几层风速 = 0;
            if (KeywordHelper.HasKeyword(card.Config.Keyword, "蓄力"))
            {
                // The charge amount is parsed from the first keyword containing "蓄力", skipping its
                // first two characters, so "蓄力3" gives 3. int.Parse throws if the rest is not a
                // number.
                castStack = int.Parse(card.Config.Keyword.First(k => k.Contains("蓄力")).Substring(2));
                //战巧改费，动态修改castStack
                if (TypeHelper.CardName(card.Config.Type) == "CountHandXToMinusCastStack")
                {
                    // The card is cast to CountHandXToMinusCastStack here, after its type name has
                    // been checked.
                    castStack = (card as CountHandXToMinusCastStack).GetCastStack(castStack);
                }

                if (Player.GetBuff("会心一击") != null)
                {
                    // Each stack of "会心一击" adds one to the charge.
                    castStack += Player.GetBuff("会心一击").Stack;
                }
                
                //风速判定
                if (Player.GetBuff("风速") != null)
                {
                    if (!string.IsNullOrEmpty(card.Config.Condition) && card.Config.Condition == "神风无影")
                    {
                        card.IsDownTheWind = true;
                    }
                    if (castStack >= Player.GetBuff("风速").Stack)
                    {
                        用了几层风速 = Player.GetBuff("风速").Stack;
                        castStack -= Player.GetBuff("风速").Stack;
                    }
                    else
                    {
                        用了几层风速 = castStack;
                        castStack = 0;
                    }
                    
                }
            }

            Debug.Log($"蓄力层数还剩{castStack}");
            //攻击、技能、功能，处理完效果，移走牌


            if (!KeywordHelper.HasKeyword(card.Config.Keyword, "心魔") && !KeywordHelper.HasKeyword(card.Config.Keyword, "打了反而不会生效"))
                //如果这张牌不是心魔或者打了反而不生效的话
            {
                // The card's effect runs only without "水牢" and either with no active "蓄力" or with
                // the "点心" keyword. "底牌" cards always pass. Any other card only gets AfterUse plus
                // shots fired until Ammos.Count matches CurShot.
                if ((Player.GetBuff("水牢") == null && (Player.GetBuff("蓄力") == null || KeywordHelper.HasKeyword(card.Config.Keyword,"点心"))) || KeywordHelper.HasKeyword(card.Config.Keyword, "底牌"))
                {
                    //加入逻辑判断，如果是底牌效果就显示洗牌飘浮文字
                    if (!KeywordHelper.HasKeyword(card.Config.Keyword, "底牌"))
                    {
                        ShowDialogue("", "使用牌，" + card.Id.Replace("+", ""));
                    }
                    
                    else
                    {
                        ShowDialogue("", "洗牌");
                    }

                    // A charge starts when some charge remains or the card has "引导". The buff
                    // stack is castStack, or otherwise the number after "引导", parsed the same way
                    // as "蓄力".
                    if (castStack > 0 || KeywordHelper.HasKeyword(card.Config.Keyword, "引导"))
                    {
                        conductBegins = true;
                        await Player.AddBuff("蓄力", castStack>0? castStack: int.Parse(card.Config.Keyword.First(k => k.Contains("引导")).Substring(2)));
                        var buff = Player.GetBuff("蓄力");
                        // ResolveConduct later reads this card and target back from the buff.
                        if (buff != null)
                            buff.CardForConduct = new Tuple<Card, Unit>(card, target);
                        //玩家每调用完一张卡，检测其是否有引导蓄力，如果有，把牌存在buff里

                        await card.AfterUse(Player, target);
                        
                    }
                    else

                    {
                        if (!KeywordHelper.HasKeyword(card.Config.Keyword, "底牌"))
                        {
                            // Each lit-up flag spawns a separate effect card and uses it before
                            // the main card, then clears the flag and redraws the view.
                            if (card.IsLitUp)
                            {
                                var litUpCard = CreateCard("狐狸鬼火生效");
                                litUpCard.Born();
                                litUpCard.IsAncestor = true;
                                await litUpCard.Use(Player, null);
                                card.IsLitUp = false;
                                card.CardView.Refresh(null, false, false);
                            }
                        }
                        
                        if (!KeywordHelper.HasKeyword(card.Config.Keyword, "底牌"))
                        {
                            if (card.IsLitUp2)
                            {
                                var fireCard =
                                    CreateCard("九尾狐鬼火生效");
                                fireCard.Born();
                                fireCard.IsAncestor = true;
                                await fireCard.Use(Player, null);
                                card.IsLitUp2 = false;

                                card.CardView.Refresh(null, false, false);
                            }
                        }

                        card.WeaponCheckComplete = new TaskCompletionSource<bool>();
                        useTask = card.Use(Player, target, isConduct);
                    }

                    //扣除风速
                    if (用了几层风速 > 0 && KeywordHelper.HasKeyword(card.Config.Keyword, "蓄力") && Player.GetBuff("风速") != null && Player.GetBuff("风眼") == null)
                    {
                        Debug.Log($"用了风速{用了几层风速}");
                        // 风速 is spent only when the card actually resolved or charged, and not
                        // while "风眼" is present.
                        await Player.GetBuff("风速").AddStack(-用了几层风速);
                    }
                }
                else
                {
                    // A blocked card still settles its side effects and fires any ammo beyond
                    // CurShot.
                    await card.AfterUse(Player, target);
                    while (Ammos.Count > CurShot) await FireShot(); //紫电扣箭震慑
                }
            }
            else
            {
                await card.AfterUse(Player, target); //不生效时只处理费用、充能器换箭等简单逻辑
                while (Ammos.Count > CurShot) await FireShot(); //紫电扣箭震慑
            }
            Task struggleAnim = null;
            if (Player.GetBuff("水牢") != null && !KeywordHelper.HasKeyword(card.Config.Keyword, "底牌"))
                // 牌打完了，播放手牌变化动效时再播放挣扎演出
            {
                // The struggle animation starts now so it overlaps with StretchHand. It is awaited
                // before 水牢 loses a stack.
                struggleAnim = Player.UnitView.StruggleAnim();
            }
            await StretchHand(card, hasCost);

            List<CardInfo> pile = null;

            if (conductBegins)
            {
                // A charging card is not removed. It is parked as PendingConductCard, shrunk to
                // 0.7, and moved 1.2 units above the player's "Top" point, and its counter shows
                // the charge count.
                PendingConductCard = card;
                card.CardView.ScaleTo(0.7f);
                card.CardView.MoveTo(Player.UnitView.GetPoint("Top") + new Vector3(0, 1.2f, 0), Quaternion.identity, 0.4f, Ease.OutExpo);
                
                var entry = Player.UnitView.SetAnim(card.Config.Action + "1");
                card.PlayChargeAnim(Player);
                
                // The continuous cast starts 0.02 seconds before the first action animation ends.
                ContinuousCastAnim(entry.Animation.Duration - 0.02f);
                await TaskHelper.Wait(0.1f);

                var num = castStack > 0? castStack : int.Parse(
                    card.Config.Keyword.First(k => k.Contains("引导")).Substring(2));
                card.CardView.ConductNum = 0;
                card.CardView.SetConductNum(num, castStack > 0);
                card.PreTargets = null;
                RefreshHand();
            }
            else
            {
                var swallowed = false;
                //如果玩家有炉子的出牌就被吞
                if (Player.GetBuff("炉子的出牌就被吞")!=null && !KeywordHelper.HasKeyword(card.Config.Keyword,"底牌"))
                {
                    if (Enemies.Any(e => e.Id == "国王的炉子"))
                    {
                        var stove = Enemies.FirstOrDefault(e => e.Id == "国王的炉子");
                        RunManager.Instance.AnimOnPoint("炉子吸收", stove.UnitView.transform.position + new Vector3(0,0,-2));
                        RunManager.Instance.CardFlyHigh(card.CardView.transform.position,
                            stove.UnitView.transform.position, card);
                        Destroy(card.CardView.gameObject);
                        RefreshHand();
                        ConsumePile.Add(new CardInfo(card));
                        var burnCard = CreateCard("炉子烧牌");
                        burnCard.Born();
                        burnCard.IsAncestor = true;
                        await TaskHelper.Wait(0.4f);
                        if (stove.Alive() && stove.UnitView != null)
                        {
                            await burnCard.Use(stove, null, isConduct);

                        }
                        
                        swallowed = true;
                    }
                    
                }
                if (!swallowed)
                {
                    //如果玩家是盗贼，等待武器检测信号量
                    if (RunManager.Instance.HeroColor == "盗贼" && card.WeaponCheckComplete != null)
                    {
                        // For the "盗贼" hero, removal waits until the card's weapon check has
                        // completed.
                        await card.WeaponCheckComplete.Task;
                    }

                    // Having used any 风速 counts as a conduct for RemoveHand, so a Shuffle card
                    // that consumed 风速 flies to the draw pile.
                    pile = await RemoveHand(card, card.isDiscarded, 用了几层风速 > 0); //已使用的牌
                }
            }

            //处理完移走牌
            if (useTask != null)
            {
                await useTask;
            }
            // Stacks drops after RemoveHand chose the pile, so the pile entry added below records
            // the reduced count.
            if (KeywordHelper.HasKeyword(card.Config.Keyword, "携带数量") && card.Stacks > 0)
            {
                card.Stacks--;
                Debug.Log("消散");
            }

            // UseCnt rises before the snapshot, so the pile copy carries the new count.
            card.UseCnt++;
            pile?.Add(new CardInfo(card));

            if (!conductBegins)
            {
                // The third argument is true when a charge is still pending and this card is
                // neither "点心" nor "底牌".
                await CompleteUse(card, isFromHand, Player.GetBuff("蓄力") != null && !KeywordHelper.HasKeyword(card.Config.Keyword, "点心") && !KeywordHelper.HasKeyword(card.Config.Keyword, "底牌")); //处理卡牌的引线走向
            }
            

            if (Player.GetBuff("水牢") != null && !KeywordHelper.HasKeyword(card.Config.Keyword, "底牌")) //水牢判定
            {
                
                if (struggleAnim != null)  await struggleAnim;
                struggleAnim = null;
                // Each played non-"底牌" card removes one 水牢 stack, after the struggle animation
                // ends.
                await Player.GetBuff("水牢").AddStack(-1);
            }

            // Each later non-"底牌" play that did not itself start a charge advances the pending
            // charge one step.
            if (Player.GetBuff("蓄力") != null && !conductBegins && !KeywordHelper.HasKeyword(card.Config.Keyword, "底牌")) //引导蓄力结算
            {
                await ResolveConduct();
            }


            var 重影 = false;

            //刀光剑影处理逻辑
            if (Player.GetBuff("刀光剑影")!=null && (StringHelper.IsValidTag("攻击", card.Config.Tag)))

            {
                
                // "刀光剑影" replays an attack-tagged card when it has a target, or when its id
                // contains "冲破桎梏". A dead target is replaced with null. The result of CostAfterUse
                // is discarded, so cost is not charged again. After the replay, 刀光剑影 loses one
                // stack while the player is alive.
                card.Born();
                card.IsAncestor = true;
                if (card.GetTargets(Player, target != null && target.Alive() ? target : null).Count > 0 || card.Id.Contains("冲破桎梏"))
                {
                    
                    
                    card.CostAfterUse(curCost);
                    if (TypeHelper.CardName(card.Config.Type) == "BladeDrag")
                    {
                        if (Hand.Count == 1)
                        {
                            card.Mul *= 2f;
                        }
                    }
                    await AfterUse(card, false);
                    if (!KeywordHelper.HasKeyword(card.Config.Keyword, "心魔") &&
                        !KeywordHelper.HasKeyword(card.Config.Keyword, "打了反而不会生效") &&
                        Player.GetBuff("水牢") == null)
                    {
                        await card.Use(Player, target != null && target.Alive() ? target : null, isConduct);
                    }

                    if (Player.GetBuff("水牢") != null)
                    {
                        struggleAnim = Player.UnitView.StruggleAnim();
                    }

                    await CompleteUse(card, isFromHand);
                    if (Player.GetBuff("水牢") != null)
                    {
                        if (struggleAnim != null) await struggleAnim;

                        await Player.GetBuff("水牢").AddStack(-1);
                    }

                    if (Player.Alive() && Player.GetBuff("刀光剑影")!=null)
                    {
                        await Player.GetBuff("刀光剑影").AddStack(-1);
                    }
                }
            }
            
            if (重影 && !KeywordHelper.HasKeyword(new CardInfo(card), "底牌")) //重影
            {
                card.Born();
                card.IsAncestor = true;
                card.CostAfterUse(curCost);
                if (TypeHelper.CardName(card.Config.Type) == "BladeDrag")
                {
                    if (Hand.Count == 1)
                    {
                        card.Mul *= 2f;
                    }
                }
                await AfterUse(card, false);
                if (!KeywordHelper.HasKeyword(card.Config.Keyword, "心魔") &&
                    !KeywordHelper.HasKeyword(card.Config.Keyword, "打了反而不会生效") &&
                    Player.GetBuff("水牢") == null)
                {
                    await card.Use(Player, target != null && target.Alive() ? target : null, isConduct);
                }

                if (Player.GetBuff("水牢") != null)
                {
                    struggleAnim = Player.UnitView.StruggleAnim();
                }

                await CompleteUse(card, isFromHand);
                if (Player.GetBuff("水牢") != null)
                {
                    if (struggleAnim != null) await struggleAnim;

                    await Player.GetBuff("水牢").AddStack(-1);
                }
            }
            // This fires once per play, after every replay and conduct step.
            AchievementManager.Instance.OnUseCardDone(card);
        }

        /// <summary>
        /// The play is rejected in four cases: the turn cannot end and "使用乱舞" is off; the cost
        /// cannot be paid; a hand card is missing from Hand or its view is not already in the Used
        /// state; or the target has no view, or has an "Avatar" child and is not alive.
        /// </summary>
        private bool CheckUsability(Card card, Unit target, bool hasCost)
        {
            if (
                ((!CanEndTurn && !使用乱舞)) ||
                (hasCost && !card.CanAfford()) ||
                (
                    !card.IsPotion && !SkillCards.Contains(card) && (!Hand.Contains(card) || card.CardView.RefreshState != CardView.CardRefreshState.Used)
                ) ||
                (target != null && (target.UnitView == null ||
                 target.UnitView.transform.Find("Avatar") != null && !target.Alive()) /* 实际上象征已经消失与死亡无异 */
                )
            )
                // 不能敲一个已经跑了的牌，也不能跑第二次
            {
                // Potions and skill cards fail without touching any view or flag.
                if (card.IsPotion || SkillCards.Contains(card)) return false;

                if (card.CardView != null)
                    card.CardView.RefreshState = CardView.CardRefreshState.Normal;
                // Hand cards get their view reset to Normal and isNotUsed set to true.
                isNotUsed = true;
                return false;
            }

            return true;

        }
        
        /// <summary>
        /// Cost, blood and shot are charged before RemoveHand puts the skill on cooldown or drops
        /// the potion. The card's effect and Born run only without 水牢. Under 水牢, extra ammo is
        /// fired, the struggle animation plays and one stack is spent.
        /// </summary>
        private async Task UseSkillCard(Card card, Unit target, bool isConduct)
        {
            SetCost(card.CostAfterUse(CurCost), false);
            if (KeywordHelper.HasKeyword(card.Config.Keyword, "终结") && CurBlood >= 5)
            {
                await SetBlood(CurBlood - 5);
                card.IsBlood = true;
            }
            await SetShot(card.ShotAfterUse(CurShot), false);
            await RemoveHand(card);
            if (Player.GetBuff("水牢") == null)
            {
                await card.Use(Player, target, isConduct);
                card.Born();
            }
            else
            {
                while (Ammos.Count > CurShot)
                {
                    await FireShot();
                }
                await Player.UnitView.StruggleAnim();
                await Player.GetBuff("水牢").AddStack(-1);
            }
        }
        /// <summary>
        /// Increments the per-battle counters before AchievementManager sees the card. 连击计数 counts
        /// consecutive "无损" plays and is reset to 0 by any card without it.
        /// </summary>
        private void ApplyAchieveCounters(Card card)
        {
            if (KeywordHelper.HasKeyword(card.Config.Keyword, "终结"))
                终结技计数 += 1;
            if (StringHelper.IsValidTag("正中彩头", card.Config.Tag))
                箭计数 += 1;
            if (KeywordHelper.HasKeyword(card.Config.Keyword, "无损"))
                连击计数 += 1;
            else
                连击计数 = 0;

            // Each switch case counts the base id and its "+" id together.
            switch (card.Config.id)
            {
                case "夜观天象":
                case "夜观天象+":
                    夜观天象计数 += 1;
                    break;
                case "做个好梦":
                case "做个好梦+":
                    做梦计数 += 1;
                    break;
                case "落井下石":
                case "落井下石+":
                    落井下石计数 += 1;
                    break;
                case "爪击":
                case "爪击+":
                    爪击计数 += 1;
                    break;
            }
            
            AchievementManager.Instance.OnUseCard(card);
        }
        /// <summary>
        /// Buffs are walked from the end so one can remove itself during UseMore. The three trigger
        /// kinds are checked independently.
        /// </summary>
        private async Task TriggerCostBuffs(int delta)
        {
            for (int i = Player.Buffs.Count - 1; i >= 0; i--)
            {
                var buff = Player.Buffs[i];
                if (StringHelper.IsValidTrigger(buff, "用三费出牌") && delta == 3)
                    await buff.UseMore();
                if (StringHelper.IsValidTrigger(buff, "用三费及以上出牌") && delta >= 3)
                    await buff.UseMore();
                if (StringHelper.IsValidTrigger(buff, "用二费及以上出牌") && delta >= 2)
                    await buff.UseMore();
            }
        }

        /// <summary>
        /// Reorders Hand into weapon groups in the fixed order 铁镐, 匕首, 弩箭, then all others, keeping
        /// the original order within each group. The counts are returned in that same order. For
        /// example, [弩箭, 铁镐, X] becomes [铁镐, 弩箭, X] with counts [1, 0, 1, 1].
        /// </summary>
        public List<int> RefreshHandList()
        {
            void AddAction(List<Card> cardList, Card value)
            {
                cardList.Add(value);
            }
            List<Card> ironList = new List<Card>();
            List<Card> swordList = new List<Card>();
            List<Card> bowList = new List<Card>();
            List<Card> otherList = new List<Card>();
            foreach (var card in Hand)
            {
                switch (card.Config.Weapon)
                {
                    case "铁镐":
                        AddAction(ironList, card);
                        break;
                    case "弩箭":
                        AddAction(bowList, card);
                        break;
                    case "匕首":
                        AddAction(swordList, card);
                        break;
                    default:
                        AddAction(otherList, card);
                        break;
                }
            }
            // 生成新的 Hand 列表
            Hand = ironList.Concat(swordList).Concat(bowList).Concat(otherList).ToList();
            return new List<int> { ironList.Count, swordList.Count, bowList.Count, otherList.Count };
        }
        
        
        public async Task ResolveConduct()
        {
            // This expects a "蓄力" buff holding a card. The callers in this code check GetBuff
            // first.
            var cardInfoTuple = Player.GetBuff("蓄力").CardForConduct;
            var isConduct = KeywordHelper.HasKeyword(cardInfoTuple.Item1.Config.Keyword, "引导");
            // IsCasting is true only while the stack is being reduced.
            IsCasting = true;
            await Player.GetBuff("蓄力").AddStack(-1);
            IsCasting = false;
            cardInfoTuple.Item1.CardView.SetConductNum(-1, !isConduct);
            cardInfoTuple.Item1.CardView.CanPlayConductGlow.Play();
            // A null buff means the last stack was spent. The charge effect is then stopped and
            // returned to the pool, and the card is used as a conduct and removed with isConduct
            // true. Its pile entry is added only after the use finishes.
            if (Player.GetBuff("蓄力") == null)
            {
                Debug.Log("开始蓄力充能");
                if (Player.UnitView != null && Player.UnitView.ChargeEfx != null)
                {
                    if (Player.UnitView.ChargeEfx.GetComponent<ParticleSystem>() != null)
                    {
                        Player.UnitView.ChargeEfx.GetComponent<ParticleSystem>().Stop();

                    }
                
                    ObjectPoolManager.Instance.ReleaseObject(Player.UnitView.ChargeEfx);
                    Player.UnitView.ChargeEfx = null;
                }
                
                var conductCard = cardInfoTuple.Item1;
                await StretchHand(conductCard, false);
                await TaskHelper.Wait(0.12f);
                var conductUseTask =
                    cardInfoTuple.Item1.Use(Player, cardInfoTuple.Item2, true);
                var conductPile = await RemoveHand(conductCard, false, true); //已使用的牌

                await conductUseTask;
                conductPile?.Add(new CardInfo(conductCard));
                Debug.Log("蓄力或引导完成后调用CompleteUse");
                await CompleteUse(conductCard, true);
            }
            else if (isConduct)
            {
                var conductCard = cardInfoTuple.Item1;
                var oldSan = conductCard.Config.San;
                conductCard.Config.San = 0;
                await conductCard.Use( Player, cardInfoTuple.Item2, true);
                conductCard.Config.San = oldSan;
            }
        }
        
        public async Task RefreshHand(float delay = 0.4f, bool isDrawing = false)
        {
            // A layout call made outside drawing is skipped while a card is queued outside the
            // Select state or while IsInDisplay is true.
            if (!isDrawing)
            {
                if (PlayerState != BattleState.Select
                    && CardsToUse != null && CardsToUse.Count >= 1 ){
                    return;
                }
                if (IsInDisplay())
                {

                    return;
                }
            }
            // The Drag state falls back to Normal once no card in hand is dragged.
            if (PlayerState == BattleState.Drag)
            {
                if (!Hand.Any(card => card.CardView.RefreshState == CardView.CardRefreshState.Dragged))
                {
                    PlayerState = BattleState.Normal;
                }
            }

            List<Task> tasks = new List<Task>();
            List<int> handList = null;
            if (RunManager.Instance.HeroColor == "盗贼")
            {
                handList = RefreshHandList();

            }

            for (int i = 0; i < Hand.Count; i++)
            {
                // Cards in the Used state are being played and keep their own position.
                if (Hand[i].CardView.RefreshState != CardView.CardRefreshState.Used)
                {
                    var cardDelay = delay;
                    // The hovered card is scaled to 1.3 and moved with no delay.
                    Hand[i].CardView.ScaleTo(Hand[i] == HoverHand ? 1.3f : 1, 0);
                    if (Hand[i] == HoverHand) cardDelay = 0;
                    // For "盗贼", count is how many group boundaries lie at or before index i. The
                    // boundaries are the running sums of the nonzero group counts with the last
                    // one dropped. For example, counts [2, 0, 1, 3] give boundaries [2, 3], so
                    // cards 0–1 get 0, card 2 gets 1 and cards 3–5 get 2.
                    if (handList != null && RunManager.Instance.HeroColor == "盗贼")
                    {
                        int count = 0;
                        int total = 0;
                        List<int> newList = new List<int>();

                        // 遍历列表时检查是否大于0
                        foreach (int number in handList.Where(n => n != 0))
                        {
                            total += number;
                            newList.Add(total);
                        }

                        // 去除列表末尾的非零数
                        if (newList.Count > 0)
                        {
                            newList.RemoveAt(newList.Count - 1);
                        }
                        if (newList.Count > 0)
                        {
                            count += newList.Count(p => i >= p);
                        }
                        // The slot position is offset from BottomUI's "Mid" child by a fixed
                        // vector, the same as in the branch below.
                        tasks.Add(Hand[i].CardView.MoveTo(GetHandPosition(i, Hand.Count, count, change:true, newList.Count) + RunManager.Instance.BottomUI.transform.Find("Mid").transform.position - new Vector3(-7.5f, -4.5f, 0.35f),
                        GetHandRotation(i, Hand.Count, count,change:true, newList.Count), cardDelay, Ease.OutExpo));
                    }
                    else
                    {
                        tasks.Add(Hand[i].CardView.MoveTo(GetHandPosition(i, Hand.Count) + RunManager.Instance.BottomUI.transform.Find("Mid").transform.position - new Vector3(-7.5f, -4.5f, 0.35f),
                        GetHandRotation(i, Hand.Count), cardDelay, Ease.OutExpo));

                    }
                }
            }
            // The method completes only after every card tween has finished.
            await Task.WhenAll(tasks);
        }
        
    }
}
