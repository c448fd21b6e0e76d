/*
 * Plays a card that draws Config.Data cards and then runs the inherited AreaHit. Use steps through
 * the preparation wait, the blood path, the name display, the attack animation, son effects, the
 * San cost and AfterUse, with the draws placed just before AreaHit. The hand size is recorded in
 * oldHandCnt before drawing so SetHands can tell which cards are new.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class DrawAndDiscard : Discard
    {
        /// <summary>
        /// Hand size just before the draws; indices at or above it are the new cards. It defaults
        /// to 0, so before any Use every hand card passes that test.
        /// </summary>
        private int oldHandCnt;

        public override async Task Use(Unit source, Unit target = null, bool conduct = false)
        {
            WeaponCheckComplete?.TrySetResult(true);
            await TaskHelper.Wait(Config.PreparationTime);
            // When Config.Blood is positive and no more than CurBlood, UseBlood replaces the whole
            // normal flow.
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
            // Actions containing "随机" or "不重复" skip the up-front AtkAnim.
            if (string.IsNullOrEmpty(Config.Action) ||
                !(Config.Action.Contains("随机") || Config.Action.Contains("不重复")))
            {
                await AtkAnim(source, target);
            }
            CheckCanUseMore(source, target);
            Task sonTask = null;
            // "立即" starts the son effect now, so it runs alongside the draws; "正常" and "五行循环"
            // start it only after AfterAreaHit.
            if (Config.SonTiming == "立即")
            {
                sonTask = UseMore(source, target);
            }
            await TaskHelper.Wait(EfxConfig.HitDelay);
            oldHandCnt = Battle.Instance.Hand.Count;
            // DrawLocked stays true across all Config.Data draws and is cleared before AreaHit.
            Battle.Instance.DrawLocked = true;
            for (var i = 0; i < int.Parse(Config.Data); i++)
            {
                await Battle.Instance.DrawHand();
            }
            Battle.Instance.DrawLocked = false;
            await AreaHit(source, target);
            await TaskHelper.Wait(Config.Delay);
            // If the source died or the battle ended, InUse is resolved false and a melee user
            // returns to its place. AfterAreaHit, the son effect, CostSan and AfterUse are then
            // skipped.
            if (!source.Alive() ||Battle.Instance.PlayerState == BattleState.End)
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
            foreach (var card in Battle.Instance.Hand)
            {
                // Cards with the "底牌" keyword are never selectable.
                if (KeywordHelper.HasKeyword(card.Config.Keyword, "底牌")) 
                {
                    card.CardView.CanSelect = false;
                }
                else if (Config.TargetedTag == "脏牌")
                {
                    // Only cards drawn by this Use qualify: with 5 cards before drawing 2, indices
                    // 5 and 6 pass.
                    if (Battle.Instance.Hand.IndexOf(card) >= oldHandCnt)
                    {
                        if (card.Config.CardColor == "诅咒" || card.Config.CardColor == "状态")
                        {
                            card.CardView.CanSelect = true;
                            continue;
                        }
                    }
                    card.CardView.CanSelect = false;
                }
                else
                {
                    if (Battle.Instance.Hand.IndexOf(card) >= oldHandCnt)
                    {
                        // An empty TargetedTag lets any new card through; otherwise the card's Tag
                        // must pass IsValidTag.
                        if (string.IsNullOrEmpty(Config.TargetedTag) || StringHelper.IsValidTag(Config.TargetedTag, card.Config.Tag))
                        {
                            Debug.Log(Battle.Instance.Hand.IndexOf(card));
                            card.CardView.CanSelect = true;
                            continue;
                        }
                    }
                    card.CardView.CanSelect = false;
                }
            }
        }
    }
}
