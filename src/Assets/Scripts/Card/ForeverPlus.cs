/*
 * Upgrades random deck cards when this card's base AreaHit changes Kills. Use stores Kills in
 * oldKill before the base Use, and AreaHit compares after the base AreaHit. Any change runs
 * ForeverUpgrade, which picks up to Config.Data distinct upgradable deck entries and rewrites
 * their ids. It mirrors each change on the matching hand card by No, then refreshes the hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    // Token: 0x020001B5 RID: 437
    public class ForeverPlus : Card
    {
        /// <summary>
        /// Written in Use and read in AreaHit, so the comparison is only meaningful when Use ran
        /// first on this object.
        /// </summary>
        private int oldKill;

        public override async Task Use(Unit source, Unit target = null, bool conduct = false)
        {
            oldKill = Kills;
            await base.Use(source, target, conduct);
        }

        public override async Task AreaHit(Unit source, Unit target)
        {
            await base.AreaHit(source, target);

            // Any change in Kills, one kill or several, gives a single upgrade batch.
            if (oldKill != Kills)
            {
                ForeverUpgrade();
                AddSpawned(source);
            }
        }

        private void ForeverUpgrade()
        {
            List<CardInfo> infoList = new List<CardInfo>();
            // An entry qualifies if its id plus "+" exists and its rarity is 0 or more. Failing
            // that, any id other than "放箭连弩" qualifies if it is tagged "古董" and its next numbered
            // id exists. The id "放箭连弩" qualifies in every case.
            List<CardInfo> upgradable = RunManager.Instance.Deck.Where(delegate(CardInfo c)
            {
                if (DataManager.Instance.GetAll<Card_>().Any((Card_ ci) => ci.id == c.Id + "+") &&
                    DataManager.Instance.Get<Card_>(c.Id).Rarity >= 0)
                {
                    return true;
                }

                if (c.Id != "放箭连弩")
                {
                    // Next numbered id: "X+2" becomes "X+3", and an id without "+" becomes "X+1".
                    return DataManager.Instance.Get<Card_>(c.Id).Tag != null &&
                           DataManager.Instance.Get<Card_>(c.Id).Tag.Contains("古董") &&
                           DataManager.Instance.GetAll<Card_>().Any((Card_ ci) => ci.id ==
                               (c.Id.Contains("+")
                                   ? c.Id.Split('+')[0] + "+" + (int.Parse(c.Id.Split('+')[1]) + 1)
                                   : c.Id + "+1"));
                }

                return true;
            }).ToList();

            // Picks at random without repeats until Config.Data entries are chosen or none remain;
            // with 5 upgradable entries and Data 2, two distinct ones are picked.
            while (infoList.Count < int.Parse(Config.Data) &&
                   upgradable.Where((CardInfo ci) => !infoList.Contains(ci)).ToList().Count > 0)
            {
                List<CardInfo> remaining = upgradable.Where((CardInfo ci) => !infoList.Contains(ci)).ToList();
                CardInfo item = remaining[Utils.随机数(0, remaining.Count)];
                if (!infoList.Contains(item))
                {
                    infoList.Add(item);
                }
            }

            // The animation receives the chosen list before their ids are rewritten.
            RunManager.Instance.CardAnim(infoList, "upgrade");
            foreach (var cardInfo in infoList)
            {
                if (DataManager.Instance.Get<Card_>(cardInfo.Id).Tag != null &&
                    DataManager.Instance.Get<Card_>(cardInfo.Id).Tag.Contains("古董"))
                {
                    // Entries tagged "古董" get their number raised; others get one "+" appended, so
                    // "A" becomes "A+".
                    cardInfo.Id = cardInfo.Id.Contains("+")
                        ? cardInfo.Id.Split('+')[0] + "+" + (int.Parse(cardInfo.Id.Split('+')[1]) + 1)
                        : cardInfo.Id + "+1";
                }
                else
                {
                    cardInfo.Id += "+";
                }

                // The hand copy is found by No and updated separately from the deck entry.
                Card card = Battle.Instance.Hand.Find((Card h) => h.No == cardInfo.No);
                if (card != null)
                {
                    if (card.Config.Tag != null && card.Config.Tag.Contains("古董"))
                    {
                        string newId = card.Id.Contains("+")
                            ? card.Id.Split('+')[0] + "+" + (int.Parse(card.Id.Split('+')[1]) + 1)
                            : card.Id + "+1";

                        // The hand card changes only when the new numbered id exists in the data;
                        // its OneMoreTimeId is moved along when set.
                        if (DataManager.Instance.GetAll<Card_>().Any((Card_ ci) => ci.id == newId))
                        {
                            card.Id = newId;
                            if (!string.IsNullOrEmpty(card.OneMoreTimeId))
                            {
                                card.OneMoreTimeId = newId;
                            }

                            // OldCard moves to newId only when its own id plus "+" exists.
                            if (card.OldCard != null && DataManager.Instance.GetAll<Card_>()
                                    .Any((Card_ ci) => ci.id == card.OldCard.Id + "+"))
                            {
                                card.OldCard.Id = newId;
                            }

                            card.CardView.AllRefresh();
                        }
                    }
                    else if (DataManager.Instance.GetAll<Card_>().Any((Card_ ci) => ci.id == card.Id + "+"))
                    {
                        card.Id += "+";
                        if (!string.IsNullOrEmpty(card.OneMoreTimeId))
                        {
                            card.OneMoreTimeId += "+";
                        }

                        if (card.OldCard != null && DataManager.Instance.GetAll<Card_>()
                                .Any((Card_ ci) => ci.id == card.OldCard.Id + "+"))
                        {
                            card.OldCard.Id += "+";
                        }

                        card.CardView.AllRefresh();
                    }
                }
            }

            Battle.Instance.RefreshHand(0.4f);
        }
    }
}
