/*
 * Builds an item from a Talent_ data row and, once the item is obtained, applies that row's
 * configured effects to the current run. Born stores the id and loads Config, so it must run
 * before Obtained, which reads Config throughout. Obtained checks two effect slots in turn
 * (Lalala/LalalaData, then Lalala2/LalalaData2) against a long chain of string keys. Each matching
 * block changes RunManager or Battle stats, edits RunManager.Instance.Deck, or awaits a card
 * picker or reward screen before it continues. After both slots, any cards named in Config.Card
 * are added to the deck.
 */
using DG.Tweening;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    /// <summary>
    /// Marked serializable so Unity can serialize the public Id and Config fields along with
    /// whatever holds this item.
    /// </summary>
    [System.Serializable]
    public class Item
    {
        /// <summary>
        /// Key used to load Config. Other effects compare it against RunManager.Instance.Items to
        /// skip talents the player already owns.
        /// </summary>
        public string Id;
        /// <summary>
        /// Stays unset until Born runs. Obtained dereferences it directly, so it needs a loaded
        /// row.
        /// </summary>
        public Talent_ Config;
        /// <summary>
        /// Sets Id and then loads the matching Talent_ row. A talent whose Type contains "丹药" is
        /// recorded as a seen pill here, when it is created, not when it is obtained.
        /// </summary>
        public void Born(string id)
        {
            Id = id;
            Config = DataManager.Instance.Get<Talent_>(Id);
            // Contains is a substring test, so a Type such as "丹药治疗" also counts as a pill.
            if (Config.Type.Contains("丹药"))
            {
                GameManager.Instance.PlayHistory.AddSeenPill(Config.id);
            }
        }
        /// <summary>
        /// Applies both effect slots in order, awaiting every animation, picker and reward screen
        /// before the next step. Callers that await it resume only after all UI interactions have
        /// finished.
        /// </summary>
        public async Task Obtained()
        {
            // idx 0 reads the first slot's key and data, idx 1 the second. Both slots go through
            // the same chain of keys, so an item can apply two different effects, or the same
            // effect twice.
            for (int idx = 0; idx < 2; idx++)
            {
                string lalala = idx == 0 ? Config.Lalala : Config.Lalala2;
                string lalalaStr = idx == 0 ? Config.LalalaData : Config.LalalaData2;
                // If the parse fails, lalalaData is 0. This covers null and flag strings like
                // "true"; those keys read lalalaStr directly instead.
                float.TryParse(lalalaStr, out var lalalaData);
                // Each branch is a separate if, but the keys are distinct string equalities, so at
                // most one branch matches a slot.
                if (lalala == "生命值上限")
                {
                    // Whole numbers are used as written. A value containing '.' is taken as a
                    // fraction of the current MaxHp: "0.1" with MaxHp 80 gives RoundToInt(8.0) =
                    // 8, while "10" gives 10.
                    int tmpL = Mathf.RoundToInt(lalalaData);
                    if(lalalaStr.Contains('.'))
                    {
                        tmpL = Mathf.RoundToInt(RunManager.Instance.Player.MaxHp * lalalaData);
                    }
                    await RunManager.Instance.SetMaxHp(tmpL);
                }
                if (lalala == "获胜可选择卡数")
                {
                    int tmpL = Mathf.RoundToInt(lalalaData);
                    // Adds to the same RewardCnt counter as the "领悟的数量" key further down.
                    RunManager.Instance.RewardCnt += tmpL;
                }
                if (lalala == "碎银奖励")
                {
                    // Accumulates the raw float. Unlike the flat "战斗胜利碎银" amount below, it is not
                    // rounded.
                    RunManager.Instance.ExtraCrystalRate += lalalaData;
                }
                if (lalala == "战斗胜利碎银")
                {
                    RunManager.Instance.ExtraCrystalAmount += Mathf.RoundToInt(lalalaData);
                }
                if (lalala == "满载")
                {
                    // Only the exact string "true" raises InitialShot by 2 permanently. With any
                    // other value, the refill below still runs.
                    if (lalalaStr == "true")
                    {
                        RunManager.Instance.InitialShot += 2;
                    }
                    // Each pass raises CurShot by one through SetShot and loads a "石弹". With
                    // CurShot 3 and InitialShot 5, two shots are added. When CurShot already
                    // reaches InitialShot, nothing happens.
                    for (int i = Battle.Instance.CurShot; i < RunManager.Instance.InitialShot; i++)
                    {
                        await Battle.Instance.SetShot(Battle.Instance.CurShot + 1);
                        await Battle.Instance.LoadShot("石弹");
                    }
                }
                if (lalala == "弹药容量")
                {
                    // Shot grows whether or not a battle view exists. The view update, shot reset
                    // and reload only run when the player has a UnitView.
                    int tmpL = Mathf.RoundToInt(lalalaData);
                    RunManager.Instance.Shot += tmpL;
                    if (RunManager.Instance.Player.UnitView != null)
                    {
                        RunManager.Instance.Player.UnitView.AddShotCap(tmpL, true);
                        // Clears the current shots first, so the loop below reloads exactly
                        // InitialShot "石弹" from zero rather than adding to what was loaded.
                        await Battle.Instance.SetShot(0, true, true);
                        for (int i = 0; i < RunManager.Instance.InitialShot; i++)
                        {
                            await Battle.Instance.SetShot(Battle.Instance.CurShot + 1);
                            await Battle.Instance.LoadShot("石弹");
                        }
                    }
                }
                if (lalala == "召唤物容量")
                {
                    int tmpL = Mathf.RoundToInt(lalalaData);
                    RunManager.Instance.Charm += tmpL;
                    // The battle cap is copied from the run value after the increase, so the two
                    // stay equal: Charm 3 plus 1 sets both to 4.
                    Battle.Instance.CharmCap = RunManager.Instance.Charm;
                    if (RunManager.Instance.Player.UnitView != null)
                    {
                        RunManager.Instance.Player.UnitView.AddCharmCap(tmpL);
                    }
                }
                if (lalala == "理智容量")
                {
                    int tmpL = Mathf.RoundToInt(lalalaData);
                    RunManager.Instance.San += tmpL;
                    // Mirrors the Charm block. When a view exists, current San is also set to the
                    // new cap.
                    Battle.Instance.SanCap = RunManager.Instance.San;
                    if (RunManager.Instance.Player.UnitView != null)
                    {
                        RunManager.Instance.Player.UnitView.AddSanCap(tmpL);
                        await Battle.Instance.SetSan(RunManager.Instance.San);
                    }
                }
                if (lalala == "生命值")
                {
                    int tmpL = Mathf.RoundToInt(lalalaData);
                    // Passes the rounded configured amount. This key does not scale with MaxHp.
                    await RunManager.Instance.SetCurHp(tmpL);
                }
                if (lalala == "百分比生命值")
                {
                    // Percentage heal rounds down: MaxHp 75 with 0.5 gives FloorToInt(37.5) = 37.
                    int tmp = Mathf.FloorToInt(RunManager.Instance.Player.MaxHp * lalalaData);
                    await RunManager.Instance.SetCurHp(tmp);
                }
                if (lalala == "升级过的牌的额外几率")
                {
                    // Multiplicative, so repeated effects compound. 1.0 with 0.5 becomes 1.5, and
                    // a second 0.5 makes it 2.25.
                    RunManager.Instance.ExtraUpdateRate *= 1 + lalalaData;
                }
                if (lalala == "商店价格")
                {
                    // Additive, unlike ExtraUpdateRate above.
                    RunManager.Instance.ShopDiscount += lalalaData;
                }
                if (lalala == "偷商店")
                {
                    // This flag and the next two are set to true whatever the data string holds.
                    RunManager.Instance.ShopFree = true;
                }
                if (lalala == "好运气")
                {
                    RunManager.Instance.RoguePresent = true;
                }
                if (lalala == "熟手")
                {
                    RunManager.Instance.MustGao = true;
                }
                if (lalala == "钱")
                {
                    int tmpL = Mathf.RoundToInt(lalalaData);
                    // Passes the rounded amount straight to SetCrystal.
                    RunManager.Instance.SetCrystal(tmpL);
                }
                // Skipped entirely while the effect "抱残守缺" is active. Otherwise every deck card
                // whose Card_ color is "状态" or "诅咒" is removed.
                if (lalala == "三清丹" && !RunManager.Instance.HasEffect("抱残守缺"))
                {
                    // Cards are collected first and removed in a second loop, because removing
                    // from Deck while a foreach is enumerating it would throw.
                    List<CardInfo> cardRemove = new List<CardInfo>();
                    foreach (var card in RunManager.Instance.Deck)
                    {
                        Card_ t = DataManager.Instance.Get<Card_>(card.Id);
                        // Cards with no matching Card_ row are left in the deck.
                        if (t != null)
                        {
                            if (t.CardColor == "状态" || t.CardColor == "诅咒")
                            {
                                cardRemove.Add(card);
                            }
                        }
                    }
                    foreach (var card in cardRemove)
                    {
                        // Removes the first deck entry that IsTheSame matches. First throws if no
                        // entry matches.
                        RunManager.Instance.Deck.Remove(RunManager.Instance.Deck.First(ci => ci.IsTheSame(card)));
                        RunManager.Instance.CardRemoved.Add(card.Id);
                    }
                }
                if (lalala == "诸葛连弩")
                {
                    // Pairs each deck card with its Card_ row and keeps those whose row id is "放箭"
                    // or "放箭+". ToList fixes the set before the loop changes Deck.
                    List<CardInfo> cardRemove = (from card in RunManager.Instance.Deck select new { card, config = DataManager.Instance.Get<Card_>(card.Id) } into a where a.config?.id != null && (a.config.id == "放箭" || a.config.id == "放箭+") select a.card).ToList();
                    foreach (var card in cardRemove)
                    {
                        RunManager.Instance.Deck.Remove(RunManager.Instance.Deck.First(ci => ci.IsTheSame(card)));
                        // The replacement keeps the upgrade state: "放箭" becomes "放箭连弩" and "放箭+"
                        // becomes "放箭连弩+". It is appended at the end of the deck and built from
                        // the id alone.
                        RunManager.Instance.Deck.Add(new CardInfo(card.Id == "放箭" ? "放箭连弩" : "放箭连弩+"));
                    }
                }
                if (lalala == "行动力")
                {
                    int tmpL = Mathf.RoundToInt(lalalaData);
                    // Changes the player's Cost stat directly, not a RunManager field.
                    RunManager.Instance.Player.Cost += tmpL;
                }
                if (lalala == "第一回合行动力")
                {
                    int tmpL = Mathf.RoundToInt(lalalaData);
                    RunManager.Instance.CostFirstTurn += tmpL;
                }
                if (lalala == "行动力上限")
                {
                    int tmpL = Mathf.RoundToInt(lalalaData);
                    RunManager.Instance.CostCap += tmpL;
                }
                if (lalala == "N场胜利后升级1张随机牌")
                {
                    // Sets the victory threshold and restarts its progress counter, so any
                    // progress toward the old threshold is lost.
                    RunManager.Instance.CombatsToUpgrade = Mathf.RoundToInt(lalalaData);
                    RunManager.Instance.CTUCnt = 0;
                }
                if (lalala == "N场胜利后下次领悟可以多领悟一次")
                {
                    // Same pattern as above: new threshold, and CTDCnt restarts at 0.
                    RunManager.Instance.CombatsToDraw = Mathf.RoundToInt(lalalaData);
                    RunManager.Instance.CTDCnt = 0;
                }
                if (lalala == "不许休息")
                {
                    // Flag keys compare the exact string "true". "True" or an empty value sets the
                    // flag to false.
                    RunManager.Instance.TempleBanned = lalalaStr == "true";
                }
                if (lalala == "休息点额外领悟")
                {
                    RunManager.Instance.PlaceExtraDraw = lalalaStr == "true";
                }
                // Lets the player pick up to 2 deck cards and plays the removal animation. The
                // cards are then removed unless "抱残守缺" is active, and crystals are paid per picked
                // card even when removal is skipped. For example, 2 picks with data 30 give
                // SetCrystal(60); 0 picks give SetCrystal(0).
                if (lalala == "典当")
                {
                    DisplayManager.Instance.TooltipText.text = DataManager.GetTextForCurLangById("选择最多2张牌删除");
                    DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck, 2, false, 5, true, true, false, false, false, true);
                    // Waits until the picker completes and returns the chosen UI Card objects.
                    List<Card> cardRemove = await DisplayManager.Instance.PickComplete();
                    List<CardInfo> list_cardInfoTmp = new List<CardInfo>();
                    foreach (var card in cardRemove)
                    {
                        // Picked UI cards are mapped back to their deck CardInfo by building a
                        // CardInfo from each card and matching with IsTheSame.
                        CardInfo ci = RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card, false)));
                        list_cardInfoTmp.Add(ci);
                    }
                    // The animation runs on the deck entries before they are removed from Deck.
                    await RunManager.Instance.CardAnim(list_cardInfoTmp, "remove");
                    if (!RunManager.Instance.HasEffect("抱残守缺"))
                    {
                        foreach (var card in cardRemove)
                        {
                            RunManager.Instance.Deck.Remove(RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card, false))));
                            RunManager.Instance.CardRemoved.Add(card.Id);
                        }
                    }
                    int tmpL = Mathf.RoundToInt(lalalaData);
                    RunManager.Instance.SetCrystal(cardRemove.Count * tmpL);
                    cardRemove = null;
                }
                if (lalala == "捡破烂")
                {
                    RunManager.Instance.PotionIsCertain = lalalaStr == "true";
                }
                if (lalala == "全攻击牌升级")
                {
                    RunManager.Instance.AtkIsUpgraded = lalalaStr == "true";
                }
                if (lalala == "收集灵魂")
                {
                    RunManager.Instance.SoulReaping = lalalaStr == "true";
                }
                if (lalala == "内炼金丹")
                {
                    // The pool holds pill talents other than "丹药治疗" that are neutral or match the
                    // hero's color, that the player does not already own, and whose Price is from
                    // 90 to 120 inclusive.
                    List<Talent_> list = DataManager.Instance.GetAll<Talent_>().Where(pil => pil.Type.Contains("丹药") && pil.Type != "丹药治疗" &&
                    (string.IsNullOrEmpty(pil.Color) || pil.Color == RunManager.Instance.HeroColor) &&
                    RunManager.Instance.Items.All(itObj => itObj.Id != pil.id) &&
                    pil.Price >= 90 && pil.Price <= 120).ToList();
                    // Grants up to round(data) distinct pills. Each pick is removed from the pool,
                    // and once the pool is empty the remaining passes add nothing.
                    for (int i = 0; i < Mathf.RoundToInt(lalalaData); i++)
                    {
                        if(list.Count != 0)
                        {
                            var item = list[Utils.随机数(0, list.Count)];
                            await RunManager.Instance.AddItem(item.id, false);
                            list.Remove(item);
                        }
                    }
                }
                if (lalala == "龙宫宝藏")
                {
                    // The pool holds every shop-flagged "道具" talent that is neutral or matches the
                    // hero's color.
                    List<Talent_> list = DataManager.Instance.GetAll<Talent_>().Where(t => t.Type == "道具" && t.Shop && (string.IsNullOrEmpty(t.Color) || t.Color == RunManager.Instance.HeroColor)).ToList();
                    // The weights are built in the same order as list, so GetRandom's result can
                    // be used directly as an index into list.
                    PseudoRandomHelper prh = new PseudoRandomHelper(list.Select(p => p.Weight).ToList());

                    // The first item is a weighted pick from the 通用项种子 seed. It is removed from
                    // the pool before the second, unweighted pick, so the two items differ.
                    var treasure = list[prh.GetRandom(RunManager.Instance.通用项种子)];
                    await RunManager.Instance.AddItem(treasure.id, false);
                    list.Remove(treasure);

                    var treasure2 = list[Utils.随机数(0, list.Count)];
                    await RunManager.Instance.AddItem(treasure2.id, false);

                    // The card pool holds rarity-4 cards of the hero's color, excluding ids that
                    // contain '+'.
                    var cardList = DataManager.Instance.GetAll<Card_>().Where(c => c.Rarity == 4 && !c.id.Contains('+') && c.CardColor == RunManager.Instance.HeroColor).ToList();
                    var cardTreasure = cardList[Utils.随机数(0, cardList.Count)];
                    // The CardInfo in cards is used only for the animation. The deck gets its own
                    // entry, numbered from RunManager.Instance.No.
                    var cards = new List<CardInfo>() { new CardInfo(cardTreasure.id) };
                    var deck = RunManager.Instance.Deck;
                    deck.Add(new CardInfo(cardTreasure.id, RunManager.Instance.No++));
                    RunManager.Instance.CardAdded.Add(cardTreasure.id);
                    await RunManager.Instance.CardAnim(cards, "add");
                    SfxManager.Instance.PlaySfx("选择卡牌");

                    // A fixed crystal amount, independent of lalalaData.
                    RunManager.Instance.SetCrystal(58);
                    list = null; treasure = null;
                }
                if (lalala == "随心")
                {
                    // Runs round(data) times, granting one talent each pass, and stops early once
                    // no candidate remains.
                    for (int i = 0; i < Mathf.RoundToInt(lalalaData); i++)
                    {
                        // The tier index comes from the stage count, one lower before floor 7.
                        // StageCnt 2 on floor 3 gives 3; on floor 8 it gives 4.
                        int idx2 = RunManager.Instance.StageCnt * 2 + (RunManager.Instance.Map.CurrentFloor < 7 ? -1 : 0);
                        Debug.Log("index of talent is: " + idx2);
                        // Keeps tier-1 entries whose Min..Max range contains idx2, whose talent
                        // the player does not own, and whose Talent_ has an empty SkillID.
                        var hexTmp = RelicManager.Instance.hexConfigs.Where(h => h.Tier == 1 && h.Min <= idx2 && idx2 <= h.Max && RunManager.Instance.Items.All(it => it.Id != h.Talent) && string.IsNullOrEmpty(DataManager.Instance.Get<Talent_>(h.Talent).SkillID)).ToList();
                        // Only on the first pass, when fewer than 2 candidates remain,
                        // RelicManager is re-initialized for the hero's color and the filter is
                        // run again.
                        if (i == 0 && hexTmp.Count < 2)
                        {
                            RelicManager.Instance.Init(RunManager.Instance.HeroColor);
                            hexTmp = RelicManager.Instance.hexConfigs.Where(h => h.Tier == 1 && h.Min <= idx2 && idx2 <= h.Max && RunManager.Instance.Items.All(it => it.Id != h.Talent) && string.IsNullOrEmpty(DataManager.Instance.Get<Talent_>(h.Talent).SkillID)).ToList();
                        }
                        if (hexTmp.Count == 0) break;
                        // Weighted pick from the 随机卡牌奖励种子 seed. A result of -1 falls back to the
                        // first candidate.
                        int tmp = new PseudoRandomHelper(hexTmp.Select(h => h.Weight).ToList()).GetRandom(RunManager.Instance.随机卡牌奖励种子);
                        if (tmp == -1)
                        {
                            tmp = 0;
                            Debug.Log("没有符合条件的海克斯");
                        }
                        var hex = hexTmp[tmp];
                        Talent_ talent = DataManager.Instance.Get<Talent_>(hex.Talent);
                        if (string.IsNullOrEmpty(talent.SkillID))
                        {
                            await RunManager.Instance.AddItem(hex.Talent, false);
                        }
                        else
                        {
                            RunManager.Instance.AddSkill(talent.SkillID);
                        }
                        // The granted entry is removed from hexConfigs, so it cannot be drawn
                        // again in later passes or by later calls.
                        RelicManager.Instance.hexConfigs.Remove(hex);
                        hex = null;
                    }
                }
                if (lalala == "绝密武器")
                {
                    // The player picks one deck card. It is marked IsInitial and its CostModifier
                    // grows by round(data), so data -1 lowers the modifier by 1.
                    DisplayManager.Instance.TooltipText.text = DataManager.GetTextForCurLangById("选择1张牌获得固有");
                    DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck, 1, false, 5, true, false, false, false, false, true);
                    var cards = await DisplayManager.Instance.PickComplete();
                    foreach (var card in cards)
                    {
                        CardInfo info = RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card, false)));
                        info.IsInitial = true;
                        info.CostModifier += Mathf.RoundToInt(lalalaData);
                    }
                }
                if (lalala == "复制卡牌")
                {
                    // For each picked card, round(data) copies are appended, each with a fresh No
                    // and an entry in CardAdded.
                    DisplayManager.Instance.TooltipText.text = string.Format(DataManager.GetTextForCurLangById("选择1张牌复制{0}次"), Mathf.RoundToInt(lalalaData));
                    DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck, 1, false, 5, true, false, false, false, false, true);

                    var cards = await DisplayManager.Instance.PickComplete();
                    List<CardInfo> duplicatedCards = new List<CardInfo>();
                    foreach (var card in cards)
                    {
                        CardInfo newCardInfo = new CardInfo(card, false);
                        for (int i = 0; i < Mathf.RoundToInt(lalalaData); i++)
                        {
                            newCardInfo = new CardInfo(card, false);
                            newCardInfo.No = RunManager.Instance.No++;
                            RunManager.Instance.Deck.Add(newCardInfo);
                            RunManager.Instance.CardAdded.Add(newCardInfo.Id);
                        }
                        // Only the last copy of each picked card goes into the animation list, so
                        // 2 copies of one pick add two cards but animate one.
                        duplicatedCards.Add(RunManager.Instance.Deck.First(ci => ci.IsTheSame(newCardInfo)));
                    }
                    await RunManager.Instance.CardAnim(duplicatedCards, "duplicate");
                }
                if (lalala == "移除卡牌")
                {
                    // Same flow as the "典当" branch, but with a pick count of round(data) and no
                    // crystal payout.
                    DisplayManager.Instance.TooltipText.text = string.Format(DataManager.GetTextForCurLangById("选择{0}张牌删除"), Mathf.RoundToInt(lalalaData));
                    DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck, Mathf.RoundToInt(lalalaData), false, 5, true, false, false, true, false, true);
                    List<Card> cardRemove = await DisplayManager.Instance.PickComplete();
                    List<CardInfo> list_cardInfoTmp = new List<CardInfo>();
                    foreach (var card in cardRemove)
                    {
                        CardInfo ci = RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card, false)));
                        list_cardInfoTmp.Add(ci);
                    }
                    await RunManager.Instance.CardAnim(list_cardInfoTmp, "remove");
                    if (!RunManager.Instance.HasEffect("抱残守缺"))
                    {
                        foreach (var card in cardRemove)
                        {
                            RunManager.Instance.Deck.Remove(RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card, false))));
                            RunManager.Instance.CardRemoved.Add(card.Id);
                        }
                    }
                    cardRemove = null;
                }
                if (lalala == "升级卡牌")
                {
                    // A card can be upgraded if a "+" variant exists and its rarity is at least 0,
                    // if it is "放箭连弩", or if it is tagged "古董" and its next numbered level exists:
                    // "X" needs "X+1" and "X+1" needs "X+2".
                    var infoList = RunManager.Instance.Deck.Where(ci =>
                        (DataManager.Instance.GetAll<Card_>().Any(c => c.id == ci.Id + "+") && DataManager.Instance.Get<Card_>(ci.Id).Rarity >= 0) ||
                        ci.Id == "放箭连弩" ||
                        (DataManager.Instance.Get<Card_>(ci.Id).Tag != null && DataManager.Instance.Get<Card_>(ci.Id).Tag.Contains("古董") &&
                         DataManager.Instance.GetAll<Card_>().Any(c => c.id == (ci.Id.Contains("+") ? ci.Id.Split('+')[0] + "+" + (int.Parse(ci.Id.Split('+')[1]) + 1) : ci.Id + "+1")))).ToList();
                    if (infoList.Count >= 1)
                    {
                        // The pick count is capped by the number of eligible cards: with 1
                        // eligible card and data 3, the player picks 1. When no card is eligible,
                        // the picker is never shown.
                        int cnt = Mathf.Min(infoList.Count, Mathf.RoundToInt(lalalaData));
                        DisplayManager.Instance.TooltipText.text = string.Format(DataManager.GetTextForCurLangById("选择{0}张牌升级"), cnt);
                        DisplayManager.Instance.CreateAndShow(infoList, cnt, true);
                        var cards = await DisplayManager.Instance.PickComplete();
                        var upgradedCards = cards.Select(card => RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card, false)))).ToList();
                        await RunManager.Instance.CardAnim(upgradedCards, "upgrade");
                        foreach (var user in upgradedCards)
                        {
                            if (DataManager.Instance.Get<Card_>(user.Id).Tag != null && DataManager.Instance.Get<Card_>(user.Id).Tag.Contains("古董"))
                            {
                                // Numbered tagged cards step their level, so "X" becomes "X+1" and
                                // "X+2" becomes "X+3". Other cards get a '+' appended after the
                                // animation, for example "放箭连弩" becomes "放箭连弩+".
                                user.Id = !user.Id.Contains("+") ? user.Id + "+1" : user.Id.Split('+')[0] + "+" + (int.Parse(user.Id.Split('+')[1]) + 1);
                            }
                            else
                            {
                                user.Id += "+";
                            }
                        }
                        upgradedCards = null;
                    }
                }
                if (lalala == "随机升级卡牌")
                {
                    //随机升级N张牌
                    var infoList = new List<CardInfo>();
                    // Despite its name, cnt holds the list of eligible cards, filtered by the same
                    // rule as the "升级卡牌" branch.
                    var cnt = RunManager.Instance.Deck.Where(ci =>
                        (DataManager.Instance.GetAll<Card_>().Any(c => c.id == ci.Id + "+") && DataManager.Instance.Get<Card_>(ci.Id).Rarity >= 0) ||
                        ci.Id == "放箭连弩" ||
                        (DataManager.Instance.Get<Card_>(ci.Id).Tag != null && DataManager.Instance.Get<Card_>(ci.Id).Tag.Contains("古董") &&
                         DataManager.Instance.GetAll<Card_>().Any(c => c.id == (ci.Id.Contains("+") ? ci.Id.Split('+')[0] + "+" + (int.Parse(ci.Id.Split('+')[1]) + 1) : ci.Id + "+1")))).ToList();
                    // Draws distinct cards at random until round(data) are chosen or none are
                    // left. With 2 eligible cards and data 3, both are upgraded.
                    while (infoList.Count < Mathf.RoundToInt(lalalaData) &&
                                cnt.Where(ci => !infoList.Contains(ci)).ToList().Count > 0)
                    {
                        var tmp = cnt.Where(ci => !infoList.Contains(ci)).ToList();
                        var ci = tmp[Utils.随机数(0, tmp.Count)];
                        if (!infoList.Contains(ci))
                            infoList.Add(ci);
                    }
                    await RunManager.Instance.CardAnim(infoList, "upgrade");
                    foreach (var user in infoList)
                    {
                        if (DataManager.Instance.Get<Card_>(user.Id).Tag != null && DataManager.Instance.Get<Card_>(user.Id).Tag.Contains("古董"))
                        {
                            user.Id = !user.Id.Contains("+") ? user.Id + "+1" : user.Id.Split('+')[0] + "+" + (int.Parse(user.Id.Split('+')[1]) + 1);
                        }
                        else
                        {
                            user.Id += "+";
                        }
                    }
                }
                if(lalala == "升级所有牌")
                {
                    // Every eligible card is upgraded at once, with no picker or animation. ToList
                    // fixes eligibility before any Id is changed.
                    foreach (var card in RunManager.Instance.Deck.Where(ci =>
                        (DataManager.Instance.GetAll<Card_>().Any(c => c.id == ci.Id + "+") && DataManager.Instance.Get<Card_>(ci.Id).Rarity >= 0) ||
                        ci.Id == "放箭连弩" ||
                        (DataManager.Instance.Get<Card_>(ci.Id).Tag != null && DataManager.Instance.Get<Card_>(ci.Id).Tag.Contains("古董") &&
                         DataManager.Instance.GetAll<Card_>().Any(c => c.id == (ci.Id.Contains("+") ? ci.Id.Split('+')[0] + "+" + (int.Parse(ci.Id.Split('+')[1]) + 1) : ci.Id + "+1")))).ToList())
                    {
                        if (DataManager.Instance.Get<Card_>(card.Id).Tag != null && DataManager.Instance.Get<Card_>(card.Id).Tag.Contains("古董"))
                        {
                            card.Id = !card.Id.Contains("+") ? card.Id + "+1" : card.Id.Split('+')[0] + "+" + (int.Parse(card.Id.Split('+')[1]) + 1);
                        }
                        else
                        {
                            card.Id += "+";
                        }
                    }
                }
                if (lalala == "变化卡牌")
                {
                    DisplayManager.Instance.TooltipText.text = string.Format(DataManager.GetTextForCurLangById("选择{0}张牌变化"), Mathf.RoundToInt(lalalaData));
                    // Pickable cards are those with rarity at least 0, ids containing "放箭连弩", or a
                    // valid "古董" tag.
                    DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck.Where(ci => DataManager.Instance.Get<Card_>(ci.Id).Rarity >= 0 || ci.Id.Contains("放箭连弩") || StringHelper.IsValidTag("古董", DataManager.Instance.Get<Card_>(ci.Id).Tag)).ToList(), Mathf.RoundToInt(lalalaData));
                    var cards = await DisplayManager.Instance.PickComplete();
                    var transformedCards = cards.Select(card => RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card, false)))).ToList();
                    // TransformAnim returns the new ids in the same order as transformedCards, so
                    // each card takes the id at its own index.
                    var lal = await RunManager.Instance.TransformAnim(transformedCards);
                    foreach (var transformedCard in transformedCards)
                    {
                        transformedCard.Id = lal[transformedCards.IndexOf(transformedCard)];
                        // The flags are rebuilt from the new card's Keyword: "固有" sets IsInitial
                        // and "自动消散" sets IsFleeting. A missing Keyword gives false, and the size
                        // flags are cleared.
                        transformedCard.IsInitial = DataManager.Instance.Get<Card_>(transformedCard.Id).Keyword?.Contains("固有") ?? false;
                        transformedCard.IsFleeting = DataManager.Instance.Get<Card_>(transformedCard.Id).Keyword?.Contains("自动消散") ?? false;
                        transformedCard.IsBig = false;
                        transformedCard.IsSmall = false;
                    }
                    transformedCards = null;
                }
                if (lalala == "领悟卡牌")
                {
                    // Sets the draw count and builds the rewards. DrawTcs is created before the
                    // reward screen opens, and Obtained waits on its task, so it continues only
                    // once that task completes. The task is then reset to null.
                    RunManager.Instance.ExtraDrawCnt = Mathf.RoundToInt(lalalaData);
                    RunManager.Instance.InitCardRewards(false);
                    RunManager.Instance.DrawTcs = new TaskCompletionSource<bool>();
                    RunManager.Instance.ShowCardRewards(false);
                    await RunManager.Instance.DrawTcs.Task;
                    RunManager.Instance.DrawTcs = null;
                }
                if (lalala == "有备无患")
                {
                    RunManager.Instance.ThrowerDrawCnt = Mathf.RoundToInt(lalalaData);
                    // Same reward flow as above, with rewards built using the "投掷物" argument.
                    RunManager.Instance.InitCardRewards(false, "投掷物");
                    RunManager.Instance.DrawTcs = new TaskCompletionSource<bool>();
                    RunManager.Instance.ShowCardRewards(false);
                    await RunManager.Instance.DrawTcs.Task;
                    RunManager.Instance.DrawTcs = null;
                }
                if (lalala == "陈年旧物")
                {
                    RunManager.Instance.OldThingsDrawCnt = Mathf.RoundToInt(lalalaData);
                    // Same reward flow, with rewards built using the "古董+2" argument.
                    RunManager.Instance.InitCardRewards(false, "古董+2");
                    RunManager.Instance.DrawTcs = new TaskCompletionSource<bool>();
                    RunManager.Instance.ShowCardRewards(false);
                    await RunManager.Instance.DrawTcs.Task;
                    RunManager.Instance.DrawTcs = null;
                }
                if (lalala == "捉虫")
                {
                    // Replaces the reward list with three fixed card ids and skips
                    // InitCardRewards.
                    RunManager.Instance.CardRewards.Clear();

                    RunManager.Instance.CardRewards.Add("壁虎");
                    RunManager.Instance.CardRewards.Add("百足");
                    RunManager.Instance.CardRewards.Add("赤蝎");

                    RunManager.Instance.DrawTcs = new TaskCompletionSource<bool>();
                    RunManager.Instance.ShowCardRewards(false);
                    await RunManager.Instance.DrawTcs.Task;
                    RunManager.Instance.DrawTcs = null;
                }
                if (lalala == "Mod卡片选择" && lalalaStr != null)
                {
                    // The split uses the full-width comma '，' only. "A，B" gives two rewards, while
                    // "A,B" stays a single id.
                    string[] list = lalalaStr.Split('，');
                    RunManager.Instance.CardRewards.Clear();

                    foreach (var item in list)
                    {
                        RunManager.Instance.CardRewards.Add(item);
                    }

                    RunManager.Instance.DrawTcs = new TaskCompletionSource<bool>();
                    RunManager.Instance.ShowCardRewards(false);
                    await RunManager.Instance.DrawTcs.Task;
                    RunManager.Instance.DrawTcs = null;
                }
                if (lalala == "变化卡牌为酒醉")
                {
                    DisplayManager.Instance.TooltipText.text = string.Format(DataManager.GetTextForCurLangById("选择{0}张牌变化成酒醉"), Mathf.RoundToInt(lalalaData));
                    // The player picks round(data) cards, which are removed unless "抱残守缺" is
                    // active. Then round(data) "酒醉" cards are added however many were picked.
                    DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck, Mathf.RoundToInt(lalalaData), false, 5, true, false, false, true, false, true);

                    var cards = await DisplayManager.Instance.PickComplete();
                    List<CardInfo> cardRemove = new List<CardInfo>();
                    List<CardInfo> cardAdd = new List<CardInfo>();

                    foreach (var card in cards)
                    {
                        var ci = RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card, false)));
                        cardRemove.Add(ci);
                    }
                    if (!RunManager.Instance.HasEffect("抱残守缺"))
                    {
                        foreach (var card in cards)
                        {
                            RunManager.Instance.Deck.Remove(RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card, false))));
                            RunManager.Instance.CardRemoved.Add(card.Id);
                        }
                    }

                    // Deck changes are made before both animations. The cardAdd entries are
                    // unnumbered copies used only for display.
                    for (int cardIdx = 0; cardIdx < Mathf.RoundToInt(lalalaData); cardIdx++)
                    {
                        RunManager.Instance.Deck.Add(new CardInfo("酒醉", RunManager.Instance.No++));
                        cardAdd.Add(new CardInfo("酒醉"));
                        RunManager.Instance.CardAdded.Add("酒醉");
                    }
                    await RunManager.Instance.CardAnim(cardRemove, "remove");
                    await RunManager.Instance.CardAnim(cardAdd, "add");
                    cardAdd = null;
                }
                if (lalala == "抽牌数")
                {
                    int tmpL = Mathf.RoundToInt(lalalaData);
                    // Changes the battle's DrawCnt rather than a run-level field.
                    Battle.Instance.DrawCnt += tmpL;
                }
                if (lalala == "领悟的数量")
                {
                    int tmpL = Mathf.RoundToInt(lalalaData);
                    RunManager.Instance.RewardCnt += tmpL;
                }
                if (lalala == "换牌组")
                {
                    // RemoveAll deletes every deck card whose id exactly matches a starting-deck
                    // id, player-added copies included. Upgraded ids with '+' do not match.
                    foreach (var initialCard in RunManager.Instance.Player.HeroConfig.InitialDeck)
                    {
                        RunManager.Instance.Deck.RemoveAll(ci => ci.Id == initialCard);
                        RunManager.Instance.CardRemoved.Add(initialCard);
                    }
                    // The slot's raw data string is used as a Hero_ id, and that hero's
                    // InitialDeck is added with fresh numbers.
                    foreach (var initialCard in DataManager.Instance.Get<Hero_>(idx == 0 ? Config.LalalaData : Config.LalalaData2).InitialDeck)
                    {
                        RunManager.Instance.Deck.Add(new CardInfo(initialCard, RunManager.Instance.No++));
                        RunManager.Instance.CardAdded.Add(initialCard);
                    }
                }
                lalala = null;
                lalalaStr = null;
            }
            // Runs after both slots. The card name and copy count are both read from Config.Card
            // through StringHelper, and the sound plays once however many cards are added.
            if (!string.IsNullOrEmpty(Config.Card))
            {
                for (int i = 0; i < StringHelper.GetCardCnt(Config.Card); i++)
                {
                    RunManager.Instance.Deck.Add(new CardInfo(StringHelper.GetCardName(Config.Card), RunManager.Instance.No++));
                }
                SfxManager.Instance.PlaySfx("选择卡牌");
            }
        }
    }
}
