/*
 * Reworks the discard step so that each discarded card is also thrown at a random enemy. For each
 * picked card the method discards it and advances the 弃N张牌 buff counters. It then plays a son card
 * named 乱掷 plus that card's weapon on the enemy. Next it deals this card's damage from the static
 * DamageContext.HarmNumber and lowers 中邪 by one.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

namespace DeckBuildingGame
{
    public class DiscardToDamage : Discard
    {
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
            List<Task> discardAnimList = new List<Task>();
            SfxManager.Instance.PlaySfx("弃牌");
            // Cards are handled from last to first, and each pass awaits every fly-off animation
            // started so far before discarding its own card; 丢弃 cards are discarded like any other
            // here.
            for (var i = targets.Count - 1; i >= 0; i--)
            {
                var hasSelected = isSelected;
                if (!hasSelected)
                {
                    Battle.Instance.Hand.Remove(targets[i]);
                    discardAnimList.Add(targets[i].CardView.MoveTo(
                        targets[i].CardView.transform.position + new Vector3(0f, 2f),
                        targets[i].CardView.transform.rotation, 0.4f, Ease.OutExpo));
                }
                await Task.WhenAll(discardAnimList);
                Battle.Instance.DiscardHand(targets[i]);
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
                    //乱掷
                    Unit hitTargets = Battle.Instance.Enemies[UnityEngine.Random.Range(0, Battle.Instance.Enemies.Count)];
                    string son = "乱掷" + targets[i].Config.Weapon;
                    // 攻击敌人
                    Card card = Battle.CreateCard(son, false);
                    card.Born();
                    await Educate(card);
                    await card.Use(source, hitTargets);
                    // Example: a discarded card with BaseCost 2 and Data "2" gives 3 + 4 = 7,
                    // while a BaseCost of −1 lowers the result instead.
                    DamageContext.HarmNumber = 3 + (targets[i].BaseCost() * int.Parse(this.Config.Data));
                    await hitTargets.GetHarm(GetDamage(source, hitTargets), false, this, source);
                    // 中邪减层
                    if (source.GetBuff("中邪") != null) await source.GetBuff("中邪").AddStack(-1);
                }
            }
            if (Battle.Instance.PlayerState == BattleState.End)
            {
                return;
            }

            Debug.Log("this is executed");
            Battle.Instance.RefreshHand(0.4f);
            Debug.Log("this is executed");
            if (GetShot() > 0)
            {
                await Battle.Instance.FireShot();
            }

            AddSpawned(source);
        }
        
        /// <summary>
        /// Returns whatever HarmNumber was last set. Every instance shares that one static value,
        /// which AreaHit sets just before each GetDamage call.
        /// </summary>
        public override int BaseDamage(Unit source, Unit target)
        {
            return DamageContext.HarmNumber;
        }

        public static class DamageContext
        {
            public static int HarmNumber { get; set; }
        }
    }
}
