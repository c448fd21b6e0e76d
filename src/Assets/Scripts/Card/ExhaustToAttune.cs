/*
 * Exhausts gathered hand cards and turns their costs into current energy. Unlike Exhaust, it does
 * not hit the user first. While exhausting it sums each card's GetCost(false). After the hand
 * refresh it passes the current cost plus that sum to SetCost. Cards whose type name contains
 * "CostX" add nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    // Token: 0x02000177 RID: 375
    public class ExhaustToAttune : Exhaust
    {
        // Token: 0x06000A48 RID: 2632 RVA: 0x0003A380 File Offset: 0x00038580
        public override async Task AreaHit(Unit source, Unit target)
        {
            SetHands(0);
            List<Card> targets = await GetHands();
            // Example: exhausting cards that cost 1 and 2 plus a CostX card gives CostSum 3, so
            // CurCost 2 is set to 5.
            int CostSum = 0;
            
            for (int i = targets.Count - 1; i >= 0; i--)
            {
                // The cost is read before the card is destroyed and removed; a CostX type adds 0
                // whatever GetCost would return.
                CostSum += TypeHelper.CardName(targets[i].Config.Type).Contains("CostX") ? 0 : targets[i].GetCost(false);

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

                // Returning here also skips the energy gain, so cards already exhausted give
                // nothing back once the battle ends.
                if (Battle.Instance.PlayerState == BattleState.End) return;
            }

            await Battle.Instance.RefreshHand(0.4f);
            
            // SetCost receives the new total, CurCost plus the sum, rather than the sum alone.
            Battle.Instance.SetCost(Battle.Instance.CurCost + CostSum);
            AddSpawned(source);
        }
    }
}
