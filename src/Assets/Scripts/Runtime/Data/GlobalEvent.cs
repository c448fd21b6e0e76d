/*
 * Applies the effects configured on a Challange_ row to the current run: an Effect is bound to a
 * row id, and then its two key/data slots are read in turn. Each key selects one branch that
 * changes RunManager state (HP, currency, counters, flags), edits the deck, adjusts Battle values,
 * or opens a card or relic picker and waits for the player. All the work goes through the shared
 * singletons RunManager, Battle, DataManager, DisplayManager and RelicManager. Born must run
 * before Obtained, because Obtained reads Config.
 */
namespace DeckBuildingGame
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;
    using static Challange_;

    /// <summary>
    /// Holds one effect's row id and the config row loaded for it; the Serializable attribute lets
    /// Unity serialize both public fields.
    /// </summary>
    [Serializable]
    public class Effect
    {
        /// <summary>
        /// Row id passed to Born; the same id is used to look up Config.
        /// </summary>
        public string Id;
        /// <summary>
        /// Config row loaded in Born; Obtained reads Lalala/LalalaData and Lalala2/LalalaData2 from
        /// it.
        /// </summary>
        public Challange_ Config;

        /// <summary>
        /// Sets Id and resolves Config through DataManager, so Obtained has data to work from.
        /// </summary>
        public void Born(string id)
        {
            this.Id = id;
            this.Config = DataManager.Instance.Get<Challange_>(this.Id);
        }

        /// <summary>
        /// Runs both effect slots of Config against the current run. Each branch is awaited before
        /// the next step, so a picker opened by the first slot must finish before the second slot
        /// runs.
        /// </summary>
        public async Task Obtained() // 获得
        {
            // Slot 0 uses Lalala/LalalaData and slot 1 uses Lalala2/LalalaData2. Every key below
            // is a distinct string compared by exact equality, so each slot triggers at most one
            // branch, and an unknown or empty key does nothing.
            for (int i = 0; i < 2; i++)
            {
                string curLala = i == 0 ? this.Config.Lalala : this.Config.Lalala2;
                // The data string is parsed into num with float.TryParse. If parsing fails (for
                // example for "true" or a card id), num is 0, so branches that use num would see 0
                // for such data.
                string curLalaData = i == 0 ? this.Config.LalalaData : this.Config.LalalaData2;
                { float.TryParse(curLalaData, out float num);

                    // Data with a '.' is read as a fraction of the current MaxHp and otherwise as
                    // a flat amount. For example, MaxHp 80 with data "0.5" passes 40, and data "5"
                    // passes 5.
                    if (curLala == "生命值上限")
                    {
                        var max = Mathf.RoundToInt(num);
                        if (curLalaData.Contains('.'))
                        {
                            var maxHp = RunManager.Instance.Player.MaxHp;
                            max = Mathf.RoundToInt(maxHp * num);
                        }
                        await RunManager.Instance.SetMaxHp(max);
                    }

                    if (curLala == "风前残烛")
                    {
                        await RunManager.Instance.SetMaxHpToInt(10);
                    }

                    if (curLala == "负伤前行")
                    {
                        // The argument is 1 minus the current HP, so CurHp 30 passes -29.
                        await RunManager.Instance.SetCurHp(1 - RunManager.Instance.Player.CurHp);
                    }

                    // Adds the rounded amount to RewardCnt. The "领悟的数量" branch further down
                    // changes the same counter.
                    if (curLala == "获胜可选择卡数")
                    {
                        var add = Mathf.RoundToInt(num);
                        RunManager.Instance.RewardCnt += add;
                    }

                    // Crystal bonuses are additive: ExtraCrystalRate takes the raw float, while
                    // ExtraCrystalAmount below takes it rounded to an int.
                    if (curLala == "碎银奖励")
                    {
                        RunManager.Instance.ExtraCrystalRate += num;
                    }

                    if (curLala == "战斗胜利碎银")
                    {
                        RunManager.Instance.ExtraCrystalAmount += Mathf.RoundToInt(num);
                    }

                    // Acts only when the data is exactly "true", and then adds 2 to InitialShot;
                    // any other data leaves it unchanged.
                    if (curLala == "满载" && curLalaData == "true")
                    {
                        RunManager.Instance.InitialShot += 2;
                    }

                    // Raises the run's Shot value. When the player has a UnitView, the cap is
                    // widened on screen, the current shot count is reset to 0, and then the player
                    // is reloaded InitialShot times. For example, with InitialShot 3 this runs
                    // three SetShot increments, each followed by loading "石弹".
                    if (curLala == "弹药容量")
                    {
                        var add = Mathf.RoundToInt(num);
                        RunManager.Instance.Shot += add;
                        if (RunManager.Instance.Player.UnitView != null)
                        {
                            RunManager.Instance.Player.UnitView.AddShotCap(add, true);
                            await Battle.Instance.SetShot(0, true, true);
                            for (int j = 0; j < RunManager.Instance.InitialShot; j++)
                            {
                                await Battle.Instance.SetShot(Battle.Instance.CurShot + 1, true, false);
                                await Battle.Instance.LoadShot("石弹");
                            }
                        }
                    }

                    // Run-level Charm always grows; the on-screen cap is updated only when a
                    // UnitView exists.
                    if (curLala == "召唤物容量")
                    {
                        var add = Mathf.RoundToInt(num);
                        RunManager.Instance.Charm += add;
                        if (RunManager.Instance.Player.UnitView != null)
                        {
                            RunManager.Instance.Player.UnitView.AddCharmCap(add);
                        }
                    }

                    // Raises San; with a UnitView, the cap is widened and Battle's San is set to
                    // the new run value.
                    if (curLala == "理智容量")
                    {
                        var add = Mathf.RoundToInt(num);
                        RunManager.Instance.San += add;
                        if (RunManager.Instance.Player.UnitView != null)
                        {
                            RunManager.Instance.Player.UnitView.AddSanCap(add);
                            await Battle.Instance.SetSan(RunManager.Instance.San);
                        }
                    }

                    // Passes the rounded flat amount to SetCurHp, while "百分比生命值" below passes a
                    // floored share of MaxHp. For example, MaxHp 75 with data "0.2" passes 15.
                    if (curLala == "生命值")
                    {
                        var add = Mathf.RoundToInt(num);
                        await RunManager.Instance.SetCurHp(add);
                    }

                    if (curLala == "百分比生命值")
                    {
                        var add = Mathf.FloorToInt(RunManager.Instance.Player.MaxHp * num);
                        await RunManager.Instance.SetCurHp(add);
                    }

                    // Multiplicative, unlike the additive shop and crystal modifiers. For example,
                    // a rate of 0.5 with data "0.2" becomes 0.6.
                    if (curLala == "升级过的牌的额外几率")
                    {
                        RunManager.Instance.ExtraUpdateRate *= 1 + num;
                    }

                    if (curLala == "商店价格")
                    {
                        RunManager.Instance.ShopDiscount += num;
                    }

                    if (curLala == "偷商店")
                    {
                        RunManager.Instance.ShopFree = true;
                    }

                    if (curLala == "好运气")
                    {
                        RunManager.Instance.RoguePresent = true;
                    }


                    if (curLala == "熟手")
                    {
                        RunManager.Instance.MustGao = true;
                    }

                    if (curLala == "钱")
                    {
                        var cystal = Mathf.RoundToInt(num);
                        RunManager.Instance.SetCrystal(cystal);
                    }

                    // Skipped entirely while the "抱残守缺" effect is held. Matching cards are
                    // collected first and removed afterwards, because removing from Deck inside
                    // the foreach over Deck would invalidate the enumerator.
                    if (curLala == "三清丹" && !RunManager.Instance.HasEffect("抱残守缺"))
                    {
                        List<CardInfo> list = new List<CardInfo>();
                        foreach (CardInfo card in RunManager.Instance.Deck)
                        {
                            Card_ card_ = DataManager.Instance.Get<Card_>(card.Id);
                            // Only cards whose config exists and whose CardColor is "状态" or "诅咒"
                            // are taken; cards with no Card_ row are kept.
                            if (card_ != null && (card_.CardColor == "状态" || card_.CardColor == "诅咒"))
                            {
                                list.Add(card);
                            }
                        }
                        foreach (var card in list)
                        {
                            // Removes the first deck entry that IsTheSame reports as equal, and
                            // records the id in CardRemoved.
                            RunManager.Instance.Deck.Remove(RunManager.Instance.Deck.First(ci => ci.IsTheSame(card)));
                            RunManager.Instance.CardRemoved.Add(card.Id);
                        }
                    }
                    // Swaps each "放箭" for "放箭连弩" and each "放箭+" for "放箭连弩+". The matches are
                    // materialised with ToList before the loop, so Deck can be modified while
                    // iterating.
                    if (curLala == "诸葛连弩")
                    {
                        var cards = RunManager.Instance.Deck.Select(card => new { card, config = DataManager.Instance.Get<Card_>(card.Id) }).Where(a => a.config?.id != null && (a.config.id == "放箭" || a.config.id == "放箭+")).Select(a => a.card).ToList();
                        foreach (var card in cards)
                        {
                            RunManager.Instance.Deck.Remove(RunManager.Instance.Deck.First(ci => ci.IsTheSame(card)));
                            RunManager.Instance.Deck.Add(new CardInfo(card.Id == "放箭" ? "放箭连弩" : "放箭连弩+"));
                        }
                    }


                    // The three action-point keys change different targets: the player's current
                    // Cost, the first-turn bonus, and the cap.
                    if (curLala == "行动力")
                    {
                        var add = Mathf.RoundToInt(num);
                        RunManager.Instance.Player.Cost += add;
                    }

                    if (curLala == "第一回合行动力")
                    {
                        var add = Mathf.RoundToInt(num);
                        RunManager.Instance.CostFirstTurn += add;
                    }

                    if (curLala == "行动力上限")
                    {
                        var add = Mathf.RoundToInt(num);
                        RunManager.Instance.CostCap += add;
                    }

                    // Sets how many wins are needed and resets the progress counter CTUCnt to 0,
                    // so getting this effect again restarts the count. The next branch does the
                    // same with CombatsToDraw and CTDCnt.
                    if (curLala == "N场胜利后升级1张随机牌")
                    {
                        RunManager.Instance.CombatsToUpgrade = Mathf.RoundToInt(num);
                        RunManager.Instance.CTUCnt = 0;
                    }

                    if (curLala == "N场胜利后下次领悟可以多领悟一次")
                    {
                        RunManager.Instance.CombatsToDraw = Mathf.RoundToInt(num);
                        RunManager.Instance.CTDCnt = 0;
                    }

                    // These flag branches assign true only when the data is exactly "true", and
                    // assign false for any other data.
                    if (curLala == "不许休息")
                    {
                        RunManager.Instance.TempleBanned = curLalaData == "true";
                    }

                    if (curLala == "休息点额外领悟")
                    {
                        RunManager.Instance.PlaceExtraDraw = curLalaData == "true";
                    }

                    // Lets the player pick up to 2 cards. The removal animation plays before the
                    // cards leave the deck, and while "抱残守缺" is held the cards stay. Crystals are
                    // granted either way: cards.Count times the rounded data, so 2 cards with data
                    // "50" pass 100 to SetCrystal.
                    if (curLala == "典当")
                    {
                        DisplayManager.Instance.TooltipText.text = DataManager.GetTextForCurLangById("选择最多2张牌删除");
                        DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck, 2, false, 5, true, true, false, false, false, true);
                        var cards = await DisplayManager.Instance.PickComplete();
                        var infoList = new List<CardInfo>();
                        foreach (var card in cards)
                        {
                            // Each picked card is mapped back to its deck entry through IsTheSame,
                            // so the animation and removal act on the deck's own objects.
                            var info = RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card, false)));
                            infoList.Add(info);
                        }
                        await RunManager.Instance.CardAnim(infoList, "remove");
                        if (!RunManager.Instance.HasEffect("抱残守缺"))
                        {
                            foreach (var card in cards)
                            {
                                RunManager.Instance.Deck.Remove(RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card, false))));
                                RunManager.Instance.CardRemoved.Add(card.Id);
                            }
                        }

                        var mult = Mathf.RoundToInt(num);
                        RunManager.Instance.SetCrystal(cards.Count * mult);
                    }

                    if (curLala == "捡破烂")
                    {
                        RunManager.Instance.PotionIsCertain = curLalaData == "true";
                    }

                    if (curLala == "全攻击牌升级")
                    {
                        RunManager.Instance.AtkIsUpgraded = curLalaData == "true";
                    }

                    if (curLala == "收集灵魂")
                    {
                        RunManager.Instance.SoulReaping = curLalaData == "true";
                    }

                    if (curLala == "内炼金丹")
                    {
                        // Candidates are talents whose Type contains "丹药", excluding "丹药治疗", with
                        // no colour or the hero's colour, not already in Items, and priced from 90
                        // to 120 inclusive.
                        var talents = DataManager.Instance.GetAll<Talent_>().Where(pil => pil.Type.Contains("丹药") && pil.Type != "丹药治疗" && (string.IsNullOrEmpty(pil.Color) || pil.Color == RunManager.Instance.HeroColor) && RunManager.Instance.Items.All(itObj => itObj.Id != pil.id) && pil.Price >= 90 && pil.Price <= 120).ToList();
                        // Draws the rounded data count without repeats: each pick is removed from
                        // the candidate list, and the loop stops early once the list is empty.
                        for (int j = 0; j < Mathf.RoundToInt(num); j++)
                        {
                            if (talents.Count == 0)
                            {
                                break;
                            }
                            var pill = talents[Utils.随机数(0, talents.Count)];
                            await RunManager.Instance.AddItem(pill.id);
                            talents.Remove(pill);
                        }
                    }

                    // Grants random tier-1 hexes that fit the current stage index and are not
                    // already owned. Each grant is removed from RelicManager.hexConfigs, so later
                    // iterations and later calls cannot pick it again.
                    if (curLala == "随心")
                    {
                        for (int j = 0; j < Mathf.RoundToInt(num); j++)
                        {
                            // The stage index is StageCnt * 2, minus 1 while CurrentFloor is below
                            // 7. For example, StageCnt 2 on floor 3 gives 3, and on floor 8 gives
                            // 4.
                            var idx = RunManager.Instance.StageCnt * 2 + (RunManager.Instance.Map.CurrentFloor < 7 ? -1 : 0);
                            Debug.Log("index of talent is: " + idx);
                            var hexs = RelicManager.Instance.hexConfigs.Where(h => h.Tier == 1 && h.Min <= idx && idx <= h.Max && RunManager.Instance.Items.All(it => it.Id != h.Talent) && string.IsNullOrEmpty(DataManager.Instance.Get<Talent_>(h.Talent).SkillID)).ToList();
                            // Only on the first iteration: if fewer than 2 candidates remain,
                            // RelicManager is re-initialised for the hero colour and the filter is
                            // applied again.
                            if (j == 0 && hexs.Count < 2)
                            {
                                RelicManager.Instance.Init(RunManager.Instance.HeroColor);
                                hexs = RelicManager.Instance.hexConfigs.Where(h => h.Tier == 1 && h.Min <= idx && idx <= h.Max && RunManager.Instance.Items.All(it => it.Id != h.Talent) && string.IsNullOrEmpty(DataManager.Instance.Get<Talent_>(h.Talent).SkillID)).ToList();
                            }
                            if (hexs.Count == 0)
                            {
                                break;
                            }
                            // Weighted pick over the candidates' Weight values using the run's
                            // card-reward seed. A result of -1 falls back to the first candidate.
                            var id = new PseudoRandomHelper(hexs.Select(h => h.Weight).ToList()).GetRandom(RunManager.Instance.随机卡牌奖励种子);
                            if (id == -1)
                            {
                                id = 0;
                                Debug.Log("没有符合条件的海克斯");
                            }
                            var hex = hexs[id];
                            var skill = DataManager.Instance.Get<Talent_>(hex.Talent);
                            if (string.IsNullOrEmpty(skill.SkillID))
                            {
                                await RunManager.Instance.AddItem(hex.Talent);
                            }
                            else
                            {
                                RunManager.Instance.AddSkill(skill.SkillID);
                            }
                            RelicManager.Instance.hexConfigs.Remove(hex);
                        }
                    }

                    // A fresh IsCompleted source is assigned before Create and Show, so this pick
                    // waits on its own completion. The background fades out afterwards if it is
                    // still active.
                    if (curLala == "3选1发现一个心法")
                    {
                        RelicManager.Instance.IsCompleted = new TaskCompletionSource<bool>();
                        RelicManager.Instance.Create(1);
                        RelicManager.Instance.Show();
                        await RelicManager.Instance.PickComplete();
                        if (RelicManager.Instance.bgd.activeSelf)
                        {
                            RelicManager.Instance.bgd.GetComponent<Anim_FadeOut>().FadeOut();
                        }
                    }

                    // Same picker flow as the branch above, but with Create(2), and with IsStart
                    // set to true only while the pick is open.
                    if (curLala == "才华横溢")
                    {
                        RunManager.Instance.IsStart = true;
                        RelicManager.Instance.IsCompleted = new TaskCompletionSource<bool>();
                        RelicManager.Instance.Create(2);
                        RelicManager.Instance.Show();
                        await RelicManager.Instance.PickComplete();
                        RunManager.Instance.IsStart = false;
                        if (RelicManager.Instance.bgd.activeSelf)
                        {
                            RelicManager.Instance.bgd.GetComponent<Anim_FadeOut>().FadeOut();
                        }
                    }

                    // The data is a Talent_ id: a talent without SkillID is added as an item, and
                    // otherwise its SkillID is granted as a skill.
                    if (curLala == "获得心法")
                    {
                        var skill = DataManager.Instance.Get<Talent_>(curLalaData);
                        if (string.IsNullOrEmpty(skill.SkillID))
                        {
                            await RunManager.Instance.AddItem(curLalaData);
                        }
                        else
                        {
                            RunManager.Instance.AddSkill(skill.SkillID);
                        }
                    }

                    // Replaces the deck with at most one card: the first one whose Id contains
                    // "重整" (the loop breaks after it), or no card at all if none matches. It then
                    // opens a 10-pick reward draw that cannot be skipped and waits for DrawTcs.
                    // The 多才多艺特效处理中 flag is true only for the duration of this branch.
                    if (curLala == "逍遥自在")
                    {
                        RunManager.Instance.多才多艺特效处理中 = true;
                        List<CardInfo> newDeck = new List<CardInfo>();
                        foreach (CardInfo card in RunManager.Instance.Deck)
                        {
                            if (card.Id.Contains("重整"))
                            {
                                newDeck.Add(card);
                                break;
                            }
                        }
                        RunManager.Instance.Deck = newDeck;
                        RunManager.Instance.ExtraDrawCnt = 10;
                        RunManager.Instance.不能放弃选项 = true;
                        RunManager.Instance.InitCardRewards();
                        RunManager.Instance.PlayerAnim("领悟");
                        // DrawTcs is assigned before ShowCardRewards, so the task awaited next is
                        // in place before the reward screen opens. It is set back to null once the
                        // task completes.
                        RunManager.Instance.DrawTcs = new TaskCompletionSource<bool>();
                        RunManager.Instance.ShowCardRewards(true);
                        await RunManager.Instance.DrawTcs.Task;
                        RunManager.Instance.DrawTcs = null;
                        RunManager.Instance.多才多艺特效处理中 = false;
                    }
                    // The picked card becomes IsInitial, and the rounded data is added to its
                    // CostModifier. For example, data "-1" lowers the cost modifier by 1.
                    if (curLala == "绝密武器")
                    {
                        DisplayManager.Instance.TooltipText.text = DataManager.GetTextForCurLangById("选择1张牌获得固有");
                        DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck, 1, false, 5, true, false, false, false, false, true);
                        var cards = await DisplayManager.Instance.PickComplete();
                        foreach (var card in cards)
                        {
                            var newCardInfo = RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card, false)));
                            newCardInfo.IsInitial = true;
                            newCardInfo.CostModifier += Mathf.RoundToInt(num);
                        }
                    }

                    // Adds the rounded data count of copies of the one picked card. Each copy gets
                    // its own No from RunManager.No++, which assigns the current value and then
                    // increments it.
                    if (curLala == "复制卡牌")
                    {
                        DisplayManager.Instance.TooltipText.text = string.Format(DataManager.GetTextForCurLangById("选择1张牌复制{0}次"), Mathf.RoundToInt(num));
                        DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck, 1, false, 5, true, false, false, false, false, true);
                        var cards = await DisplayManager.Instance.PickComplete();
                        List<CardInfo> result = new List<CardInfo>();
                        foreach (var card in cards)
                        {
                            var newCardInfo = new CardInfo(card, false);
                            for (int j = 0; j < Mathf.RoundToInt(num); j++)
                            {
                                newCardInfo = new CardInfo(card, false);
                                newCardInfo.No = RunManager.Instance.No++;
                                RunManager.Instance.Deck.Add(newCardInfo);
                                RunManager.Instance.CardAdded.Add(newCardInfo.Id);
                            }
                            // Only the deck entry matching the last copy made is collected, so the
                            // animation shows one card per picked card.
                            result.Add(RunManager.Instance.Deck.First(ci => ci.IsTheSame(newCardInfo)));
                        }
                        await RunManager.Instance.CardAnim(result, "duplicate");
                    }

                    // Same flow as "典当", but with the rounded data as the pick count and no
                    // crystal payout.
                    if (curLala == "移除卡牌")
                    {
                        DisplayManager.Instance.TooltipText.text = string.Format(DataManager.GetTextForCurLangById("选择{0}张牌删除"), Mathf.RoundToInt(num));
                        DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck, Mathf.RoundToInt(num), false, 5, true, false, false, true, false, true);
                        var cards = await DisplayManager.Instance.PickComplete();
                        var infoList = new List<CardInfo>();
                        foreach (var card in cards)
                        {
                            var info = RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card, false)));
                            infoList.Add(info);
                        }
                        await RunManager.Instance.CardAnim(infoList, "remove");
                        if (!RunManager.Instance.HasEffect("抱残守缺"))
                        {
                            foreach (var card in cards)
                            {
                                RunManager.Instance.Deck.Remove(RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card, false))));
                                RunManager.Instance.CardRemoved.Add(card.Id);
                            }
                        }
                    }

                    if (curLala == "偷梁换柱")
                    {
                        RunManager.Instance.RelicRefreshCnt += 10;
                    }

                    // A card can be upgraded if any of these holds: its Id plus "+" exists and its
                    // Rarity is at least 0; it is "放箭连弩"; or it is tagged "古董" and its next level
                    // exists. For example, "X" checks "X+1" and "X+2" checks "X+3".
                    if (curLala == "升级卡牌")
                    {
                        var temp = RunManager.Instance.Deck.Where(c => (DataManager.Instance.GetAll<Card_>().Any(ci => ci.id == c.Id + "+") && DataManager.Instance.Get<Card_>(c.Id).Rarity >= 0) || c.Id == "放箭连弩" || (DataManager.Instance.Get<Card_>(c.Id).Tag != null && DataManager.Instance.Get<Card_>(c.Id).Tag.Contains("古董") && DataManager.Instance.GetAll<Card_>().Any(ci => ci.id == (c.Id.Contains("+") ? c.Id.Split('+')[0] + "+" + (int.Parse(c.Id.Split('+')[1]) + 1).ToString() : c.Id + "+1")))).ToList();
                        if (temp.Count >= 1)
                        {
                            // The pick count is capped at the number of upgradable cards: 1
                            // upgradable card with data "2" shows a 1-card picker. If no card is
                            // upgradable, nothing is shown.
                            var cnt = Mathf.Min(temp.Count, Mathf.RoundToInt(num));
                            DisplayManager.Instance.TooltipText.text = string.Format(DataManager.GetTextForCurLangById("选择{0}张牌升级"), cnt);
                            DisplayManager.Instance.CreateAndShow(temp, cnt, true, 5, true, false, false, false, false, true);
                            var cards = await DisplayManager.Instance.PickComplete();
                            var infoList = cards.Select(card => RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card, false)))).ToList();
                            await RunManager.Instance.CardAnim(infoList, "upgrade");

                            // "古董" cards move up a numbered level ("X" to "X+1", "X+1" to "X+2").
                            // All other cards get a single "+" appended.
                            foreach (var info in infoList)
                            {
                                if (DataManager.Instance.Get<Card_>(info.Id).Tag != null && DataManager.Instance.Get<Card_>(info.Id).Tag.Contains("古董"))
                                {
                                    info.Id = !info.Id.Contains("+") ? info.Id + "+1" : info.Id.Split('+')[0] + "+" + (int.Parse(info.Id.Split('+')[1]) + 1).ToString();
                                }
                                else
                                {
                                    info.Id += "+";
                                }
                            }
                        }
                    }

                    // Picks random upgradable cards without repeats until the rounded data count
                    // is reached or no candidates remain. For example, data "3" with 2 eligible
                    // cards upgrades both.
                    if (curLala == "随机升级卡牌")
                    {
                        var infoList = new List<CardInfo>();
                        var temp = RunManager.Instance.Deck.Where(c => (DataManager.Instance.GetAll<Card_>().Any(ci => ci.id == c.Id + "+") && DataManager.Instance.Get<Card_>(c.Id).Rarity >= 0) || c.Id == "放箭连弩" || (DataManager.Instance.Get<Card_>(c.Id).Tag != null && DataManager.Instance.Get<Card_>(c.Id).Tag.Contains("古董") && DataManager.Instance.GetAll<Card_>().Any(ci => ci.id == (c.Id.Contains("+") ? c.Id.Split('+')[0] + "+" + (int.Parse(c.Id.Split('+')[1]) + 1).ToString() : c.Id + "+1")))).ToList();
                        while (infoList.Count < Mathf.RoundToInt(num) && temp.Where(ci => !infoList.Contains(ci)).ToList().Count > 0)
                        {
                            var available = temp.Where(ci => !infoList.Contains(ci)).ToList();
                            var ci = available[Utils.随机数(0, available.Count)];
                            if (!infoList.Contains(ci))
                            {
                                infoList.Add(ci);
                            }
                        }
                        await RunManager.Instance.CardAnim(infoList, "upgrade");
                        foreach (var info in infoList)
                        {
                            if (DataManager.Instance.Get<Card_>(info.Id).Tag != null && DataManager.Instance.Get<Card_>(info.Id).Tag.Contains("古董"))
                            {
                                info.Id = !info.Id.Contains("+") ? info.Id + "+1" : info.Id.Split('+')[0] + "+" + (int.Parse(info.Id.Split('+')[1]) + 1).ToString();
                            }
                            else
                            {
                                info.Id += "+";
                            }
                        }
                    }

                    // Upgrades every eligible deck card in place, with no picker or animation. The
                    // selection is materialised with ToList before the Ids are changed.
                    if (curLala == "升级所有牌")
                    {
                        foreach (var info in RunManager.Instance.Deck.Where(c => (DataManager.Instance.GetAll<Card_>().Any(ci => ci.id == c.Id + "+") && DataManager.Instance.Get<Card_>(c.Id).Rarity >= 0) || c.Id == "放箭连弩" || (DataManager.Instance.Get<Card_>(c.Id).Tag != null && DataManager.Instance.Get<Card_>(c.Id).Tag.Contains("古董") && DataManager.Instance.GetAll<Card_>().Any(ci => ci.id == (c.Id.Contains("+") ? c.Id.Split('+')[0] + "+" + (int.Parse(c.Id.Split('+')[1]) + 1).ToString() : c.Id + "+1")))).ToList())
                        {
                            if (DataManager.Instance.Get<Card_>(info.Id).Tag != null && DataManager.Instance.Get<Card_>(info.Id).Tag.Contains("古董"))
                            {
                                info.Id = !info.Id.Contains("+") ? info.Id + "+1" : info.Id.Split('+')[0] + "+" + (int.Parse(info.Id.Split('+')[1]) + 1).ToString();
                            }
                            else
                            {
                                info.Id += "+";
                            }
                        }
                    }

                    if (curLala == "变化卡牌")
                    {
                        DisplayManager.Instance.TooltipText.text = string.Format(DataManager.GetTextForCurLangById("选择{0}张牌变化"), Mathf.RoundToInt(num));
                        // Only cards with Rarity of at least 0, an Id containing "放箭连弩", or a
                        // valid "古董" tag can be picked.
                        DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck.Where(ci => DataManager.Instance.Get<Card_>(ci.Id).Rarity >= 0 || ci.Id.Contains("放箭连弩") || StringHelper.IsValidTag("古董", DataManager.Instance.Get<Card_>(ci.Id).Tag)).ToList(), Mathf.RoundToInt(num), false, 5, true, false, false, false, false, true);
                        var cards = await DisplayManager.Instance.PickComplete();
                        var infoList = new List<CardInfo>();
                        foreach (var card in cards)
                        {
                            var info = RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card, false)));
                            infoList.Add(info);
                        }
                        // TransformAnim returns the new ids in the same order as infoList, so each
                        // card takes the id at its own index.
                        var newCardIds = await RunManager.Instance.TransformAnim(infoList);
                        foreach (var info in infoList)
                        {
                            info.Id = newCardIds[infoList.IndexOf(info)];
                            // The transformed card's IsInitial and IsFleeting come from the new
                            // config's Keyword (false when Keyword is null), and both size flags
                            // are cleared.
                            info.IsInitial = DataManager.Instance.Get<Card_>(info.Id).Keyword?.Contains("固有") ?? false;
                            info.IsFleeting = DataManager.Instance.Get<Card_>(info.Id).Keyword?.Contains("自动消散") ?? false;
                            info.IsBig = false;
                            info.IsSmall = false;
                        }
                    }


                    // These three branches set a different draw count, build the rewards (with a
                    // category argument in the last two), then open the reward screen and wait on
                    // DrawTcs.
                    if (curLala == "领悟卡牌")
                    {
                        RunManager.Instance.ExtraDrawCnt = Mathf.RoundToInt(num);
                        RunManager.Instance.InitCardRewards();
                        RunManager.Instance.DrawTcs = new TaskCompletionSource<bool>();
                        RunManager.Instance.ShowCardRewards();
                        await RunManager.Instance.DrawTcs.Task;
                        RunManager.Instance.DrawTcs = null;
                    }

                    if (curLala == "有备无患")
                    {
                        RunManager.Instance.ThrowerDrawCnt = Mathf.RoundToInt(num);
                        RunManager.Instance.InitCardRewards(false, "投掷物");
                        RunManager.Instance.DrawTcs = new TaskCompletionSource<bool>();
                        RunManager.Instance.ShowCardRewards();
                        await RunManager.Instance.DrawTcs.Task;
                        RunManager.Instance.DrawTcs = null;
                    }

                    if (curLala == "陈年旧物")
                    {
                        RunManager.Instance.OldThingsDrawCnt = Mathf.RoundToInt(num);
                        RunManager.Instance.InitCardRewards(false, "古董+2");
                        RunManager.Instance.DrawTcs = new TaskCompletionSource<bool>();
                        RunManager.Instance.ShowCardRewards();
                        await RunManager.Instance.DrawTcs.Task;
                        RunManager.Instance.DrawTcs = null;
                    }

                    // Bypasses InitCardRewards: the reward list is cleared and filled with three
                    // fixed card ids.
                    if (curLala == "捉虫")
                    {
                        RunManager.Instance.CardRewards.Clear();
                        RunManager.Instance.CardRewards.Add("壁虎");
                        RunManager.Instance.CardRewards.Add("百足");
                        RunManager.Instance.CardRewards.Add("赤蝎");
                        RunManager.Instance.DrawTcs = new TaskCompletionSource<bool>();
                        RunManager.Instance.ShowCardRewards();
                        await RunManager.Instance.DrawTcs.Task;
                        RunManager.Instance.DrawTcs = null;
                    }

                    if (curLala == "Mod卡片选择" && curLalaData != null)
                    {
                        // Splits on the full-width comma '，'. For example, "A，B" gives two
                        // rewards, while empty data gives a single empty entry.
                        var cards = curLalaData.Split('，');
                        RunManager.Instance.CardRewards.Clear();
                        for (int j = 0; j < cards.Length; j++)
                        {
                            var card = cards[j];
                            RunManager.Instance.CardRewards.Add(card);
                        }
                        RunManager.Instance.DrawTcs = new TaskCompletionSource<bool>();
                        RunManager.Instance.ShowCardRewards();
                        await RunManager.Instance.DrawTcs.Task;
                        RunManager.Instance.DrawTcs = null;
                    }

                    // The picked cards are removed (unless "抱残守缺" is held) before any animation
                    // plays. The rounded data count of "酒醉" cards is then added, regardless of how
                    // many cards were picked.
                    if (curLala == "变化卡牌为酒醉")
                    {
                        DisplayManager.Instance.TooltipText.text = string.Format(DataManager.GetTextForCurLangById("选择{0}张牌变化成酒醉"), Mathf.RoundToInt(num));
                        DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck, Mathf.RoundToInt(num), false, 5, true, false, false, true, false, true);
                        var cards = await DisplayManager.Instance.PickComplete();
                        var infoList = new List<CardInfo>();
                        var infoList2 = new List<CardInfo>();
                        foreach (var card in cards)
                        {
                            var info = RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card, false)));
                            infoList.Add(info);
                        }
                        if (!RunManager.Instance.HasEffect("抱残守缺"))
                        {
                            foreach (var card in cards)
                            {
                                RunManager.Instance.Deck.Remove(RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card, false))));
                                RunManager.Instance.CardRemoved.Add(card.Id);
                            }
                        }
                        for (int j = 0; j < Mathf.RoundToInt(num); j++)
                        {
                            RunManager.Instance.Deck.Add(new CardInfo("酒醉", RunManager.Instance.No++));
                            // These CardInfo objects are separate from the ones added to Deck and
                            // are used only for the "add" animation.
                            infoList2.Add(new CardInfo("酒醉"));
                            RunManager.Instance.CardAdded.Add("酒醉");
                        }
                        await RunManager.Instance.CardAnim(infoList, "remove");
                        await RunManager.Instance.CardAnim(infoList2, "add");
                    }



                    // Changes Battle.Instance.DrawCnt, not a RunManager value, unlike the other
                    // counters here.
                    if (curLala == "抽牌数")
                    {
                        var num2 = Mathf.RoundToInt(num);
                        Battle.Instance.DrawCnt += num2;
                    }

                    if (curLala == "领悟的数量")
                    {
                        var num2 = Mathf.RoundToInt(num);
                        RunManager.Instance.RewardCnt += num2;
                    }

                    // Swaps the current hero's starting cards for another hero's. RemoveAll
                    // deletes every copy of each starting id, including copies gained later, and
                    // an id listed twice is logged twice in CardRemoved. The replacement hero id
                    // is taken from the data of the slot being processed.
                    if (curLala == "换牌组")
                    {
                        // 删除现有
                        foreach (var card in RunManager.Instance.Player.HeroConfig.InitialDeck)
                        {
                            RunManager.Instance.Deck.RemoveAll(ci => ci.Id == card);
                            RunManager.Instance.CardRemoved.Add(card);
                        }
                        // 增加
                        var hero = DataManager.Instance.Get<Hero_>(i == 0 ? this.Config.LalalaData : this.Config.LalalaData2);
                        foreach (var card in hero.InitialDeck)
                        {
                            // Each added card gets its own No from the post-incremented
                            // RunManager.No.
                            RunManager.Instance.Deck.Add(new CardInfo(card, RunManager.Instance.No++));
                            RunManager.Instance.CardAdded.Add(card);
                        }
                    }

                }
            }
        }
    }
}
