/*
 * Empties the consume pile into permanent removal or the exhaust pile.
 */
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    /*
     * 移除弃牌堆卡牌,从战斗中移除
     */
    public class StoveBurn : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            if (Battle.Instance.ConsumePile.Count > 0)
            {
                // Iterates a snapshot, and the pile is cleared only after every card has been
                // handled.
                var consumeList = Battle.Instance.ConsumePile.ToList();
                for (var i = 0; i < consumeList.Count; ++i)
                {
                    var ci = consumeList[i];
                    if (DataManager.Instance.Get<Card_>(ci.Id).Keyword.HasKeyword("移除"))
                    {
                        // First throws InvalidOperationException if no deck card shares this
                        // card's No.
                        var tmpCi = RunManager.Instance.Deck.First(c => c.No == ci.No);
                        RunManager.Instance.Deck.Remove(tmpCi);
                        // Cards with the "移除" keyword leave the run deck for good, and their Id is
                        // logged in CardRemoved.
                        RunManager.Instance.CardRemoved.Add(tmpCi.Id);
                    }
                    else
                    {
                        Battle.Instance.ExhaustPile.Add(ci);
                    }
                    // This runs for every processed card, so three cards give a living "国王" enemy
                    // three separate +1 "飞升" buffs.
                    var enemy = Battle.Instance.Enemies.FirstOrDefault(e => e.Id == "国王");
                    if (enemy != null && enemy.Alive() && enemy.UnitView != null)
                    {
                        await enemy.AddBuff("飞升", 1);
                    }
                }
                    
                Battle.Instance.ConsumePile.Clear();
            }
            if (Battle.Instance.PlayerState == BattleState.End)
            {
                return;
            }    
            AddSpawned(source);
        }
    }
}
