/*
 * Discards picked hand cards in the same way as Discard.AreaHit and records how many were picked,
 * so that Educate can multiply a son card's Combo by that count. After the discards, every 弃一张牌
 * buff fires once per picked card and the hand is refreshed; no shots are fired here.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using Random = UnityEngine.Random;

namespace DeckBuildingGame
{
    public class DiscardToDo : Discard
    {
        /// <summary>
        /// Set from the picked count at the start of each AreaHit, before any card leaves the hand;
        /// before the first AreaHit it is 0, so a son educated then gets Combo 0.
        /// </summary>
        public int ComboModifier;

        public override async Task Educate(Card son)
        {
            await base.Educate(son);
            son.Combo *= ComboModifier;
        }

        public override async Task AreaHit(Unit source, Unit target)
        {
            await Hit(source, source);
            if (Battle.Instance.PlayerState == BattleState.End)
            {
                return;
            }
            
            isSelected = false;
            SetHands();
            List<Card> targets = await GetHands(); 
            // The count is taken from the returned list, so it includes cards picked through the
            // selection screen.
            ComboModifier = targets.Count;
            
            var discardAnimList = new List<Task>();
            SfxManager.Instance.PlaySfx("弃牌");
            for (var i = targets.Count - 1; i >= 0; i--)
            {
                var hasSelected = isSelected;
                if (!hasSelected)
                {
                    Battle.Instance.Hand.Remove(targets[i]);
                    // The fly-off target also shifts by −10 on z.
                    discardAnimList.Add(targets[i].CardView.MoveTo(targets[i].CardView.transform.position + new Vector3(0f, 2f, -10f),
                        targets[i].CardView.transform.rotation, 0.4f, Ease.OutExpo));
                }
            }
            await Task.WhenAll(discardAnimList);
            for (var i = 0; i < targets.Count; i++)
            {
                if (targets[i].Config.ApproachToUse.Contains("丢弃") && (Battle.Instance.PlayerState != BattleState.End))
                {
                    Battle.Instance.Hand.Add(targets[i]);
                    targets[i].CardView.RefreshState = CardView.CardRefreshState.Used;
                    if (Anim != null)
                    {
                        await Anim;
                    }
                    await Battle.Instance.UseFromHand(targets[i], null, false);
                }
                else
                {
                    Battle.Instance.DiscardHand(targets[i]);
                }
                if (Battle.Instance.PlayerState != BattleState.End)
                {
                    for (var j = 0; j < Battle.Instance.Player.Buffs.Count; j++)
                    {
                        var buff = Battle.Instance.Player.Buffs[j];
                        if (StringHelper.IsValidTrigger(buff, "弃N张牌"))
                        {
                            buff.Counter = (buff.Counter + 1) % int.Parse(buff.Config.Data);
                            if (buff.Counter == 0)
                            {
                                await buff.UseMore();
                            }
                        }
                        if (!Battle.Instance.Player.Buffs.Contains(buff))
                        {
                            j--;
                        }
                    }
                }
            }
            if (Battle.Instance.PlayerState == BattleState.End)
            {
                return;
            }
            // Example: two discarded cards with one 弃一张牌 buff make that buff fire twice. Buffs are
            // walked from the end so that removals during firing skip none.
            for (var i = 0; i < targets.Count; i++)
            {
                for (var j = Battle.Instance.Player.Buffs.Count - 1; j >= 0; j--)
                {
                    var buff = Battle.Instance.Player.Buffs[j];
                    if (StringHelper.IsValidTrigger(buff, "弃一张牌"))
                    {
                        await buff.UseMore();
                    }
                }
            }
            Battle.Instance.RefreshHand(0.4f);
            AddSpawned(source); 
        }

    }
}
