/*
 * Exhausts gathered hand cards like Exhaust and gives son cards a fixed Mul. AreaHit runs the same
 * self hit and exhaust loop. If any gathered card has CardColor "诅咒" or "状态", it parses
 * Config.Data into SonMul. Educate assigns SonMul to each son's Mul after the base Educate. SonMul
 * starts at 1 and is only changed in AreaHit, so once raised it stays on this object for later
 * sons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    // Token: 0x0200018F RID: 399
    public class ExhaustToMul : Exhaust
    {
        // Token: 0x0400052F RID: 1327
        public int SonMul = 1;

        // Token: 0x06000A90 RID: 2704 RVA: 0x0003C414 File Offset: 0x0003A614
        public override async Task Educate(Card son)
        {
            await base.Educate(son);
            // Assigns rather than multiplies, replacing any Mul the base Educate left. With
            // Config.Data "3" and one curse card exhausted, the son's Mul is 3.
            son.Mul = SonMul;
        }

        // Token: 0x06000A91 RID: 2705 RVA: 0x0003C46C File Offset: 0x0003A66C
        public override async Task AreaHit(Unit source, Unit target)
        {
            await Hit(source, source);
            
            if (Battle.Instance.PlayerState == BattleState.End) return;
            
            SetHands(0);
            List<Card> targets = await GetHands();
            
            // Checked on the gathered list before any card is removed. int.Parse throws if
            // Config.Data is not an integer.
            if (targets.Any((Card c) => c.Config.CardColor == "诅咒" || c.Config.CardColor == "状态"))
                SonMul = int.Parse(Config.Data);
            
            // The same per-card exhaust steps as Exhaust.AreaHit.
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
