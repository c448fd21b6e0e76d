/*
 * Exhausts gathered hand cards like Exhaust and scales the Combo of son cards by how many were
 * gathered. AreaHit runs the same self hit and exhaust loop, but first stores the count of
 * gathered cards in ComboModifier. Educate multiplies a son's Combo by that field after the base
 * Educate. The count is carried from AreaHit to any later Educate call on this object.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    // Token: 0x02000179 RID: 377
    public class ExhaustToDo : Exhaust
    {
        // Token: 0x0400051C RID: 1308
        public int ComboModifier;

        // Token: 0x06000A55 RID: 2645 RVA: 0x0003A8F7 File Offset: 0x00038AF7
        public override async Task Educate(Card son)
        {
            await base.Educate(son);
            // ComboModifier is an int field with no initializer, so before AreaHit sets it the
            // value is 0 and a son's Combo becomes 0. Example: Combo 2 with 3 gathered cards
            // becomes 6.
            son.Combo *= ComboModifier;
        }

        // Token: 0x06000A56 RID: 2646 RVA: 0x0003A950 File Offset: 0x00038B50
        public override async Task AreaHit(Unit source, Unit target)
        {
            await Hit(source, source);
            
            if (Battle.Instance.PlayerState == BattleState.End) return;
            
            SetHands(0);
            List<Card> targets = await GetHands();
            // Counted before the loop, so the modifier equals the number gathered even if the loop
            // returns early when the battle ends.
            ComboModifier = targets.Count;
            
            // The same per-card exhaust steps as Exhaust.AreaHit, including the "消散一张牌" buff
            // triggers after each card.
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
