/*
 * Exhausts a set of hand cards when the card's area effect resolves. It first hits the user
 * itself, gathers cards through SetHands and GetHands, and then takes each card out of play. For
 * each card it records the card in the exhaust pile, plays the sound and burn effect, destroys its
 * view, and fires every player buff whose trigger is "消散一张牌". The loop returns early once the
 * battle reaches BattleState.End; otherwise the hand is refreshed and AddSpawned runs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    // Token: 0x02000169 RID: 361
    public class Exhaust : Discard
    {
        // Token: 0x060009A0 RID: 2464 RVA: 0x00037318 File Offset: 0x00035518
        public override async Task AreaHit(Unit source, Unit target)
        {
            // The hit is aimed at source itself, and if that ends the battle no card is exhausted.
            await Hit(source, source);
            
            if (Battle.Instance.PlayerState == BattleState.End) return;
            
            SetHands(0);
            // The list awaited here drives the loop; an empty list goes straight to the refresh.
            List<Card> targets = await GetHands();
            // Walks the list backwards, so three cards are handled as index 2, then 1, then 0.
            for (int i = targets.Count - 1; i >= 0; i--)
            {
                // isSelected picks the collection the card leaves: Hand when false,
                // HandSelectionManager's selectedCards when true; all other steps match.
                if (!isSelected)
                {
                    // The pile entry and burn effect use the card and its view position, so they
                    // come before Destroy removes the view object.
                    Battle.Instance.ExhaustPile.Add(new CardInfo(targets[i]));
                    SfxManager.Instance.PlaySfx("消散");
                    RunManager.Instance.CardBurn(targets[i].CardView.transform.position);
                    UnityEngine.Object.Destroy(targets[i].CardView.gameObject);
                    Battle.Instance.Hand.Remove(targets[i]);
                    // Buffs are walked backwards, so a buff that removes itself during UseMore
                    // does not shift the indexes still to visit.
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

                // Checked after every card, so a buff that ends the battle stops further
                // exhausting and skips the refresh.
                if (Battle.Instance.PlayerState == BattleState.End) return;
            }

            await Battle.Instance.RefreshHand(0.4f);
            AddSpawned(source);
        }
    }
}
