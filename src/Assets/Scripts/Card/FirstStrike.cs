/*
 * Lets the player pick one "法术"-tagged card from the draw pile. The card is removed from the pile,
 * created in hand and played at once. Afterwards ResolveConduct runs up to Config.Data times while
 * the player still has a "蓄力" buff. Battle.使用乱舞 is true for the rest of AreaHit and is cleared at
 * the end. With no "法术" card in the draw pile, only AddSpawned and the shot run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    // Token: 0x020001B3 RID: 435
    public class FirstStrike : Card
    {
        // Token: 0x06000ADB RID: 2779 RVA: 0x0003DA54 File Offset: 0x0003BC54
        public override async Task AreaHit(Unit source, Unit target)
        {
            Battle.Instance.使用乱舞 = true;
            
            if (Battle.Instance.DrawPile.Count((CardInfo ci) => "法术".IsValidTag(DataManager.Instance.Get<Card_>(ci.Id).Tag)) > 0)
            {
                DisplayManager.Instance.TooltipText.text = DataManager.GetTextForCurLangById("选择1张牌加入手牌");
                
                // The top UI stays locked only while PickComplete is awaited.
                RunManager.Instance.IsTopUILocked = true;
                
                DisplayManager.Instance.CreateAndShow(
                    Battle.Instance.DrawPile.Where((CardInfo ci) => "法术".IsValidTag(DataManager.Instance.Get<Card_>(ci.Id).Tag)).ToList(), 1);
                
                List<Card> cardChosen = await DisplayManager.Instance.PickComplete();
                
                RunManager.Instance.IsTopUILocked = false;

                // For each chosen card, the first draw-pile entry that IsTheSame matches is
                // removed; First throws if none matches.
                foreach (Card cardInfo in cardChosen)
                    await Utils.RemoveAndShuffle(Battle.Instance.DrawPile,
                        Battle.Instance.DrawPile.First((CardInfo ci) => ci.IsTheSame(new CardInfo(cardInfo))));

                // Only the first chosen card is created, since the picker was opened for 1 card.
                Card card = Battle.CreateCard(new CardInfo(cardChosen[0]), true);
                card.Born();
                card.Spawn(Battle.Instance.DrawFromPosition.position);
                Battle.Instance.Hand.Add(card);
                
                card.CardView.Refresh();
                if (Battle.Instance.PlayerState != BattleState.End)
                {
                    Debug.Log("先攻：结算卡牌");
                    // Waits for this card's own Anim, when there is one, before the chosen card is
                    // played.
                    if (Anim != null) await this.Anim;
                    
                    card.CardView.RefreshState = DeckBuildingGame.CardView.CardRefreshState.Used;
                    // The target is a random enemy, or null when there are no enemies or
                    // Config.Data2 is "召唤物".
                    await Battle.Instance.UseFromHand(card, Battle.Instance.Enemies.Count == 0 || Config.Data2 == "召唤物" ? null : Battle.Instance.Enemies[Utils.随机数(0, Battle.Instance.Enemies.Count)]);
                    
                    Debug.Log("先攻：结算充能");
                    for (int i = 0; i < int.Parse(Config.Data); i++)
                    {
                        // Stops as soon as "蓄力" is gone, so fewer than Config.Data resolutions may
                        // run.
                        if (Battle.Instance.Player.GetBuff("蓄力") == null)
                        {
                            break;
                        }
                        await Battle.Instance.ResolveConduct();
                    }
                }
            }

            AddSpawned(source);
            if (GetShot() > 0) await Battle.Instance.FireShot();
            
            Battle.Instance.使用乱舞 = false;
        }
    }
}
