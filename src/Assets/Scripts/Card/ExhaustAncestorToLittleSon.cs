/*
 * Exhausts gathered hand cards like Exhaust and can then create and play a follow-up card. AreaHit
 * runs the same self hit and exhaust loop, and if any gathered card carries the "先祖牌" tag it
 * stores Config.Data in SonAlt. UseMore first runs the base use. If SonAlt is set, it then creates
 * that card, passes it through Born and Educate, and plays it. SonAlt starts empty and is only
 * assigned in AreaHit, so a value set there stays on this object for later uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    // Token: 0x02000170 RID: 368
    public class ExhaustAncestorToLittleSon : Exhaust
    {
        // Token: 0x0400050B RID: 1291
        public string SonAlt = "";

        // Token: 0x06000A16 RID: 2582 RVA: 0x0003902C File Offset: 0x0003722C
        public override async Task UseMore(Unit source, Unit target, int isCombo = -1, bool isConduct = false)
        {
            // The base call always gets false for isConduct, while the caller's isConduct is
            // forwarded to the son's Use below.
            await base.UseMore(source, target, isCombo, false);
            // Checked only after the base UseMore finishes, so a SonAlt value set during that call
            // is already seen here.
            if (!string.IsNullOrEmpty(SonAlt))
            {
                // Targets come from this card's GetTargets. When IsAncestor is false the son is
                // played on the original target. Otherwise it is played on the first of these
                // targets, or on null when the list is empty.
                List<Unit> targets = GetTargets(source, target);
                // The son is built from the SonAlt id, and Born and then Educate run on it before
                // Use.
                Card son = Battle.CreateCard(SonAlt, false);
                son.Born();
                await Educate(son);
                await son.Use(source, !IsAncestor ? target : (targets.Count > 0 ? targets[0] : null), isConduct);
            }
        }

        // Token: 0x06000A17 RID: 2583 RVA: 0x0003908C File Offset: 0x0003728C
        public override async Task AreaHit(Unit source, Unit target)
        {
            await Hit(source, source);
            
            if (Battle.Instance.PlayerState == BattleState.End) return;
            
            SetHands(0);
            List<Card> targets = await GetHands();
            
            // One tagged card among the gathered ones is enough; with none, SonAlt keeps whatever
            // value it had.
            if (targets.Any((Card c) => "先祖牌".IsValidTag(c.Config.Tag))) SonAlt = Config.Data;
            
            // The same per-card exhaust steps as Exhaust.AreaHit: pile entry, sound, burn, view
            // destroyed, removal from Hand or selectedCards, and the "消散一张牌" buffs.
            for (int i = targets.Count - 1; i >= 0; i--)
            {
                if (!isSelected)
                {
                    Battle.Instance.ExhaustPile.Add(new CardInfo(targets[i]));
                    SfxManager.Instance.PlaySfx("消散");
                    RunManager.Instance.CardBurn(targets[i].CardView.transform.position);
                    UnityEngine.Object.Destroy(targets[i].CardView.gameObject);
                    Battle.Instance.Hand.Remove(targets[i]);
                    for (int X = Battle.Instance.Player.Buffs.Count - 1; X >= 0; X--)
                    {
                        Buff buff = Battle.Instance.Player.Buffs[X];
                        if (buff.IsValidTrigger("消散一张牌", false))
                        {
                            await buff.UseMore(null);
                        }
                    }
                }
                else
                {
                    Battle.Instance.ExhaustPile.Add(new CardInfo(targets[i]));
                    SfxManager.Instance.PlaySfx("消散");
                    RunManager.Instance.CardBurn(targets[i].CardView.transform.position);
                    UnityEngine.Object.Destroy(targets[i].CardView.gameObject);
                    HandSelectionManager.Instance.selectedCards.Remove(targets[i]);
                    for (int X = Battle.Instance.Player.Buffs.Count - 1; X >= 0; X--)
                    {
                        Buff buff = Battle.Instance.Player.Buffs[X];
                        if (buff.IsValidTrigger("消散一张牌", false))
                        {
                            await buff.UseMore(null);
                        }
                    }
                }

                if (Battle.Instance.PlayerState == BattleState.End) return;
            }

            await Battle.Instance.RefreshHand(0.4f);
            AddSpawned(source);
        }
    }
}
