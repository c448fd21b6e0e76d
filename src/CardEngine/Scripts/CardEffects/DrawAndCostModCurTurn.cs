/*
 * Draws Config.Data cards, then lets the player pick among the freshly drawn ones and changes
 * their current-turn cost modifier by Config.Data2. Use repeats the base card flow but records the
 * hand size just before drawing; the overridden SetHands reads that count so that, by default,
 * only cards past the old hand size are selectable. AreaHit hits the source, then runs selection
 * and the cost change, so it relies on Use having set oldHandCnt first.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    public class DrawAndCostModCurTurn : Discard
    {
        /// <summary>
        /// Hand size taken just before the draws; SetHands treats cards at this index or later as
        /// newly drawn.
        /// </summary>
        private int oldHandCnt;

        public override async Task Use(Unit source, Unit target = null, bool conduct = false)
        {
            await TaskHelper.Wait(Config.PreparationTime);
            // A positive Blood no greater than CurBlood sends the use through UseBlood instead,
            // skipping draws and hits.
            if (Config.Blood > 0 && Config.Blood <= Battle.Instance.CurBlood)
            {
                await UseBlood(source, target);
                return;
            }
            if (!string.IsNullOrEmpty(Config.Name))
            {
                source.UnitView.ShowCard(Config.Name);
            }
            PlayMetaFireAnim(source, target);
            // Without the 随机 or 不重复 markers the attack animation plays once here; with them it
            // plays in each combo pass.
            if (string.IsNullOrEmpty(Config.Action) ||
                !(Config.Action.Contains("随机") || Config.Action.Contains("不重复")))
            {
                await AtkAnim(source, target);
            }
            if (Config.SonTiming != "连击")
            {
                CheckCanUseMore(source, target);
            }
            Task sonTask = null;
            // With timing 立即, UseMore starts now and is awaited after the loop, so it runs
            // alongside the draws and hits; 连击 runs it each pass, 正常 or 五行循环 after the loop.
            if (Config.SonTiming == "立即")
            {
                sonTask = UseMore(source, target);
            }
            await TaskHelper.Wait(EfxConfig.HitDelay);
            oldHandCnt = Battle.Instance.Hand.Count;
            Battle.Instance.DrawLocked = true;
            // Config.Data is parsed again on every loop check.
            for (var i = 0; i < int.Parse(Config.Data); i++)
            {
                await Battle.Instance.DrawHand();
            }
            Battle.Instance.DrawLocked = false;
            for (var i = 0; i < Combo; i++)
            {
                if (Config.SonTiming == "连击")
                {
                    CheckCanUseMore(source, target);
                }
                if (!string.IsNullOrEmpty(Config.Action) &&
                    (Config.Action.Contains("随机") || Config.Action.Contains("不重复")))
                {
                    await AtkAnim(source, target);
                }

                if (!string.IsNullOrEmpty(EfxConfig.HitPosition) &&
                    !IsHitPositionNeedTarget(EfxConfig.HitPosition, true))
                {
                    if (HitIdx == -1 || !EfxConfig.SingleShot)
                    {
                        await source.UnitView.ProjectileAnim(null, EfxConfig);
                    }
                }
                await AreaHit(source, target);
                if (Config.SonTiming == "连击")
                {
                    await UseMore(source, target);
                }
                PreTargets = null;
                await TaskHelper.Wait(Config.Delay);
                // On a dead source or battle end, InUse gets false and a melee source awaits any
                // pending MeleeAnim then MeleeReturn, skipping AfterAreaHit, CostSan and AfterUse.
                if (!source.Alive() || Battle.Instance.PlayerState == BattleState.End)
                {
                    InUse.TrySetResult(false);
                    if (IsMelee)
                    {
                        if (MeleeAnim != null)
                        {
                            await MeleeAnim;
                        }
                        await source.UnitView.MeleeReturn();
                    }

                    return;
                }
                await AfterAreaHit(source);
            }
            if (Config.SonTiming == "正常" || Config.SonTiming == "五行循环")
            {
                sonTask = UseMore(source, target);
            }
            if (sonTask != null)
            {
                await sonTask;
            }
            await CostSan(source, target);
            await AfterUse(source, target);
        }

        public override void SetHands(int isCostModifier = 0)
        {
            // 0 means no cost filter; any other value blocks cards with BaseCost -1 and CostXToDo
            // cards, and -1 also blocks cards already costing 0.
            foreach (var card in Battle.Instance.Hand)
            {
                if (isCostModifier != 0)
                {
                    if (card.BaseCost() == -1 || TypeHelper.CardName(card.Config.Type) == "CostXToDo")
                    {
                        card.CardView.CanSelect = false;
                        continue;
                    }
                    if (isCostModifier == -1 && card.GetCost() == 0)
                    {
                        card.CardView.CanSelect = false;
                        continue;
                    }
                }
                // 脏牌 allows only 诅咒 or 状态 colours, and 没升级过的 allows cards without '+' in the Id
                // plus 古董-tagged ones; neither looks at oldHandCnt.
                if (Config.TargetedTag == "脏牌")
                {
                    if (card.Config.CardColor == "诅咒" || card.Config.CardColor == "状态")
                    {
                        card.CardView.CanSelect = true;
                    }
                    else
                    {
                        card.CardView.CanSelect = false;
                    }
                }
                else if (Config.TargetedTag == "没升级过的")
                {
                    if (card.Id.Contains('+'))
                    {
                        if (card.Config.Tag == null || !card.Config.Tag.Contains("古董"))
                        {
                            card.CardView.CanSelect = false;
                            continue;
                        }
                    }

                    card.CardView.CanSelect = true;
                }
                else
                {
                    // With oldHandCnt 5, a card at index 5 was drawn by this use and is selectable
                    // if TargetedTag is empty or matches its tags.
                    if (Battle.Instance.Hand.IndexOf(card) >= oldHandCnt)
                    {
                        if (string.IsNullOrEmpty(Config.TargetedTag) || StringHelper.IsValidTag(Config.TargetedTag, card.Config.Tag))
                        {
                            card.CardView.CanSelect = true;
                            continue;
                        }
                    }
                    card.CardView.CanSelect = false;
                }
            }
        }
        public override async Task AreaHit(Unit source, Unit target)
        {
            await Hit(source, source);
            if (Battle.Instance.PlayerState == BattleState.End)
            {
                return;
            }
            isSelected = false;
            var costDelta = string.IsNullOrEmpty(Config.Data2) ? 0 : int.Parse(Config.Data2);
            // Negative Data2 passes -1 to exclude zero-cost cards; otherwise 1 is passed, still
            // excluding BaseCost -1 and CostXToDo cards.
            SetHands(costDelta < 0 ? -1 : 1);
            var targets = await GetHands();
            for (var i = targets.Count - 1; i >= 0; i--)
            {
                if (TypeHelper.CardName(targets[i].Config.Type) != "CostXToDo" && targets[i].BaseCost() != -1 && !string.IsNullOrEmpty(Config.Data2))
                {
                    if (costDelta == 0)
                    {
                        // Data2 "0" sets minus base and permanent modifier: base 3 with
                        // CostModifier 1 gives -4; other values add to the current-turn modifier.
                        targets[i].CostModifierCurTurn = 0 - targets[i].BaseCost() - targets[i].CostModifier;
                    }
                    else
                    {
                        targets[i].CostModifierCurTurn += costDelta;
                    }
                    targets[i].CardView.Refresh();
                }
                // Selected cards return to the hand and leave HandSelectionManager's selected
                // list, last first.
                if (isSelected)
                {
                    Battle.Instance.Hand.Add(targets[i]);
                    HandSelectionManager.Instance.selectedCards.Remove(targets[i]);
                }
                if (Battle.Instance.PlayerState == BattleState.End)
                {
                    return;
                }
            }
            await Battle.Instance.RefreshHand(0.08f);
            AddSpawned(source);
        }
    }
}
