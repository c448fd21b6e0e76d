/*
 * Runs one event screen in a run. Start either loads the fight named by the InEvent_ row keyed by
 * Id, or calls Refresh. Refresh types the event text in three stages and applies the row's effects
 * in a fixed order: hp, max hp, money, remove, upgrade, transform, random upgrade, duplicate,
 * bigger, smaller, draw, card reward, talents, then special. It then builds option objects whose
 * index matches ChildEvents, AttachedCards and IsValidResults. Update reads the mouse or gamepad,
 * checks the option with CheckMoney, CheckPotion and IsValidResults, and then either closes the
 * event and opens the map, or points Id at a child row and calls Refresh again. Option building
 * fills ChosenCardInfo, ChosenPotionInfo, ChosenWineInfo and GivenPillInfo, and the next row's
 * Special or TalentReward reads them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DeckBuildingGame
{
    /// <summary>
    /// Child objects are found by name through transform.Find: Title, Content, ResultPos, Tips, 装饰
    /// and 事件图/Graph. If any of them is missing, the call that looks it up throws.
    /// </summary>
    public class Event : MonoBehaviour
    {
        /// <summary>
        /// Key of the current InEvent_ row. Picking an option replaces it with a child id, so the
        /// same component steps through a chain of rows.
        /// </summary>
        public string Id;
        /// <summary>
        /// Looked up again on every access, with no caching. Once Id changes, every later read in
        /// Refresh, Update and TypeContent sees the new row.
        /// </summary>
        public InEvent_ Config { get { return DataManager.Instance.Get<InEvent_>(Id); } }

        /// <summary>
        /// 开始响应输入前的准备时间
        /// </summary>
        private float prepTime = 0.3f;

        /// <summary>
        /// 事件选项们
        /// </summary>
        public List<GameObject> Results;

        /// <summary>
        /// 子事件们的Id
        /// </summary>
        public List<string> ChildEvents;

        public List<string> SplitedContents;

        /// <summary>
        /// 附带展示的卡牌
        /// </summary>
        public List<GameObject> AttachedCards;

        /// <summary>
        /// 选项是否有效
        /// </summary>
        public List<bool> IsValidResults;

        /// <summary>
        /// 是否已经开始了新的事件
        /// </summary>
        public bool IsFinished;

        /// <summary>
        /// 选项中卡牌的缩放
        /// </summary>
        private readonly float cardScale = 0.8f;

        /// <summary>
        /// 选项上下间距
        /// </summary>
        private readonly float resultVerticalGap = 0.8f;

        /// <summary>
        /// 选项横向间距
        /// </summary>
        private readonly float resultHorizontalGap = 0.22f;

        /// <summary>
        /// 选中的卡牌
        /// </summary>
        public CardInfo ChosenCardInfo;

        /// <summary>
        /// 给予的丹药
        /// </summary>
        public Talent_ GivenPillInfo;

        /// <summary>
        /// 选中的道具
        /// </summary>
        public Talent_ ChosenPotionInfo;

        /// <summary>
        /// 选中的酒
        /// </summary>
        public List<Talent_> ChosenWineInfo;

        /// <summary>
        /// 记录已经选了的选项，用来成就判定
        /// </summary>
        private List<string> 已选选项 = new List<string>();

        /// <summary>
        /// Temporary copy of the old picture that fades out while the new one fades in. ChangeGraph
        /// creates it and destroys it.
        /// </summary>
        public GameObject GraphCopy;
        /// <summary>
        /// Counts replaced fades. A ChangeGraph call saves the value when it starts and destroys
        /// GraphCopy at its end only if the value has not moved since.
        /// </summary>
        public int GraphCnt;

        /// <summary>
        /// Selection state is cleared once per object. Refresh does not reset these fields, so
        /// values set while building one stage's options are still there when the chosen child
        /// row's effects run.
        /// </summary>
        private void Awake()
        {
            ChosenCardInfo = null;
            GivenPillInfo = null;
            ChosenPotionInfo = null;
            // Wines are appended in the order the ■■■（酒） options were built. The 移除一个随机的酒 special
            // reads this list back by index.
            ChosenWineInfo = new List<Talent_>();
            GraphCopy = null;
            GraphCnt = 0;
        }
        /// <summary>
        /// An event whose first row already names a fight skips its own screen and hands over to
        /// RunManager.LoadLevel.
        /// </summary>
        void Start()
        {
            if (!string.IsNullOrEmpty(Config.Fight))
            {
                Debug.Log(Config.Fight);
                RunManager.Instance.LoadLevel(Config.Fight);
            }
            else
            {
                // Clears the flag that Update checks before accepting a click, so the first
                // options can be picked.
                RunManager.Instance.多才多艺特效处理中 = false;
                Refresh(true);
            }
        }

        /// <summary>
        /// 刷新事件：显示文本，执行当前事件的效果，生成选项文本及相关卡牌，以及可选的子事件
        /// </summary>
        public async void Refresh(bool needDissolve = false)
        {
            // These lists run in parallel, one entry per option. They are rebuilt on every
            // Refresh, because Update indexes them all with the same option index.
            Results = new List<GameObject>(); ;
            ChildEvents = new List<string>();
            AttachedCards = new List<GameObject>();
            SplitedContents = new List<string>();
            IsValidResults = new List<bool>();
            IsFinished = false;

            SfxManager.Instance.PlaySfx("事件刷出来", false);
            Managers.LanguageUtils.TextMeshChange(transform.Find("Title").GetComponent<TextMeshPro>(), Config.EventTitle);

            // A picture name ending in "_★" takes the hero colour in place of the star. For
            // example, "X_★" becomes "X_" + HeroColor; Substring drops only the last character.
            string imgPath = Config.Pic;
            if (imgPath.EndsWith("_★"))
            {
                imgPath = imgPath.Substring(0, imgPath.Length - 1) + RunManager.Instance.HeroColor;
            }
            // ChangeGraph is async void and is not awaited here, so the picture change runs
            // alongside the typing below.
            ChangeGraph(imgPath, needDissolve);


            // Stage 1 types the event text up to its first ★ before any effect is applied. Stages
            // 2 and 3 follow after the effects and after the options are built.
            await TypeContent(transform.Find("Content").GetComponent<TextMeshPro>(), Config.EventContent, 1f, 1);
            // needRefresh records that an earlier effect block has already run. The hpDelay wait
            // in front of each block therefore happens at most once, before the first effect that
            // fires.
            float hpDelay = 0f;
            bool needRefresh = false;
            string hp = Config.Hp;
            // Every effect column has a plus variant. UseEventPlus chooses the plus column for
            // each effect except Duplicate, Bigger, Smaller and Special, which read only their
            // base column.
            if (RunManager.Instance.UseEventPlus)
            {
                hp = Config.Hpplus;
            }
            // 直接设置当前血量
            if (!string.IsNullOrEmpty(hp))
            {
                if(!needRefresh)
                    await TaskHelper.Wait(hpDelay);
                string hpDebug = Config.Hp;
                if (RunManager.Instance.UseEventPlus)
                {
                    hpDebug = Config.Hpplus;
                }
                Debug.Log(hpDebug);
                string hpCalculateDebug = Config.Hp;

                if (RunManager.Instance.UseEventPlus)
                {
                    hpCalculateDebug = Config.Hpplus;
                }

                // A value containing "." is a fraction of MaxHp, floored. For example, "0.5" with
                // MaxHp 75 gives 37. Anything else goes through int.Parse as an absolute hp value,
                // and text that is not a number throws.
                if (hpCalculateDebug.Contains("."))
                {
                    string hpDataDebug = Config.Hp;
                    if (RunManager.Instance.UseEventPlus)
                    {
                        hpDataDebug = Config.Hpplus;
                    }
                    float percentData = Utils.ParseFloat(hpDataDebug);
                    Debug.Log("percent data is: " + percentData);
                    await RunManager.Instance.SetCurHp(Mathf.FloorToInt(RunManager.Instance.Player.MaxHp * percentData));
                }
                else
                {
                    await RunManager.Instance.SetCurHp(int.Parse(hpCalculateDebug));
                }
                needRefresh = true;
            }
            string maxHp = Config.MaxHp;
            if (RunManager.Instance.UseEventPlus)
            {
                maxHp = Config.MaxHpplus;
            }
            // 直接设置血量上限
            if (!string.IsNullOrEmpty(maxHp))
            {
                if (!needRefresh)
                    await TaskHelper.Wait(hpDelay);
                string maxHpDebug = Config.MaxHp;
                if (RunManager.Instance.UseEventPlus)
                {
                    maxHpDebug = Config.MaxHpplus;
                }
                // The same rule as hp, but rounded: "1.2" with MaxHp 70 sets the cap to 84. A
                // value without "." sets the cap to that integer.
                if (maxHpDebug.Contains("."))
                {
                    string percentDataDebug = Config.MaxHp;
                    if (RunManager.Instance.UseEventPlus)
                    {
                        percentDataDebug = Config.MaxHpplus;
                    }
                    float percentData = Utils.ParseFloat(percentDataDebug);
                    await RunManager.Instance.SetMaxHp(Mathf.RoundToInt(RunManager.Instance.Player.MaxHp * percentData));
                }
                else
                {
                    await RunManager.Instance.SetMaxHp(int.Parse(maxHpDebug));
                }
                needRefresh = true;
            }
            int money = Config.Money;
            if (RunManager.Instance.UseEventPlus)
            {
                money = Config.Moneyplus;
            }
            if (money != 0)
            {
                if (!needRefresh)
                    await TaskHelper.Wait(hpDelay);
                // The crystal popup starts at the screen centre, with z moved 10 units in front of
                // the event so it draws over it. A negative money value charges the player.
                Vector3 worldPoint = Camera.main.ScreenToWorldPoint(new Vector3(Screen.width / 2f, Screen.height / 2f));
                worldPoint.z = transform.position.z - 10f;

                RunManager.Instance.SetCrystal(money, worldPoint, false);
                needRefresh = true;
            }
            string remove = Config.Remove;
            if (RunManager.Instance.UseEventPlus)
            {
                remove = Config.Removeplus;
            }
            // The remove column holds a card name and a count, both read through StringHelper. The
            // name "攻击牌" limits the picker to deck cards whose Tag contains 攻击; any other name
            // offers the whole deck.
            if (!string.IsNullOrEmpty(remove))
            {
                if (!needRefresh)
                    await TaskHelper.Wait(hpDelay);
                string removeDebug = Config.Remove;
                if (RunManager.Instance.UseEventPlus)
                {
                    removeDebug = Config.Removeplus;
                }
                string removeNameDebug = removeDebug;
                if (RunManager.Instance.UseEventPlus)
                {
                    removeNameDebug = Config.Removeplus;
                }
                string 目标牌的名字 = StringHelper.GetCardName(removeNameDebug);
                string removeCntDebug = Config.Remove;
                if (RunManager.Instance.UseEventPlus)
                {
                    removeCntDebug = Config.Removeplus;
                }
                int 此次额外移除牌的次数 = StringHelper.GetCardCnt(removeCntDebug);

                DisplayManager.Instance.TooltipText.text = string.Format(DataManager.GetTextForCurLangById("选择{0}张牌删除"), 此次额外移除牌的次数);
                // 只能选攻击牌
                if (目标牌的名字 == "攻击牌")
                    DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck.Where(ci => StringHelper.IsValidTag("攻击", DataManager.Instance.Get<Card_>(ci.Id).Tag)).ToList(), 此次额外移除牌的次数, false, 5, true, false, false, true, false, true);
                else
                    DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck, 此次额外移除牌的次数, false, 5, true, false, false, true, false, true);

                // PickComplete hands back Card objects. Each one is matched to its CardInfo in the
                // deck through IsTheSame, so the animation and the removal act on the real deck
                // entries. First throws if nothing matches.
                var cards = await DisplayManager.Instance.PickComplete();
                List<Card> 移除牌列表 = cards;
                List<CardInfo> removeInfos = new List<CardInfo>();

                foreach (var card in 移除牌列表)
                {
                    var removeInfo = RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card, false)));
                    removeInfos.Add(removeInfo);
                }
                await RunManager.Instance.CardAnim(removeInfos, "remove");

                // With the 抱残守缺 effect active, the removal animation still plays but the deck and
                // CardRemoved stay as they are.
                if (!RunManager.Instance.HasEffect("抱残守缺"))
                {
                    foreach (var card in 移除牌列表)
                    {
                        var removeInfo = RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card, false)));
                        RunManager.Instance.Deck.Remove(removeInfo);
                        RunManager.Instance.CardRemoved.Add(removeInfo.Id);
                    }
                }

                needRefresh = true;
            }
            int upgrade = Config.Upgrade;
            if (RunManager.Instance.UseEventPlus)
            {
                upgrade = Config.Upgradeplus;
            }
            if (upgrade != 0)
            {
                if (!needRefresh)
                    await TaskHelper.Wait(hpDelay);
                // 升级
                var 可升级牌列表 = RunManager.Instance.Deck.Where(ci => (DataManager.Instance.GetAll<Card_>().Any(c => c.id == ci.Id + "+") && DataManager.Instance.Get<Card_>(ci.Id).Rarity >= 0) || ci.Id == "放箭连弩" || (StringHelper.IsValidTag("古董", DataManager.Instance.Get<Card_>(ci.Id).Tag) && (!ci.Id.Contains("+") || int.Parse(ci.Id.Split('+')[1]) < 18))).ToList();
                if (可升级牌列表.Count >= 1)
                {
                    // 如果卡牌不够升的话有几张升几张
                    int upCount = Mathf.Min(可升级牌列表.Count, upgrade);
                    DisplayManager.Instance.TooltipText.text = string.Format(DataManager.GetTextForCurLangById("选择{0}张牌升级"), upCount);
                    DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck.Where(ci => (DataManager.Instance.GetAll<Card_>().Any(c => c.id == ci.Id + "+") && DataManager.Instance.Get<Card_>(ci.Id).Rarity >= 0) || ci.Id == "放箭连弩" || (StringHelper.IsValidTag("古董", DataManager.Instance.Get<Card_>(ci.Id).Tag) && (!ci.Id.Contains("+") || int.Parse(ci.Id.Split('+')[1]) < 18))).ToList(), upCount, true, 5, true, false, false, false, false, true);


                    List<Card> 升级牌列表 = await DisplayManager.Instance.PickComplete();
                    List<CardInfo> upgradedCard = new List<CardInfo>();
                    foreach (var card in 升级牌列表)
                    {
                        var upgradeInfo = RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card, false)));
                        upgradedCard.Add(upgradeInfo);
                    }
                    await RunManager.Instance.CardAnim(upgradedCard, "upgrade");
                    foreach (var info in upgradedCard)
                    {
                        if (StringHelper.IsValidTag("古董", DataManager.Instance.Get<Card_>(info.Id).Tag))
                        {
                            // 古董 cards carry a numeric level: "X" becomes "X+1" and "X+3" becomes
                            // "X+4". Other cards get a single "+". The deck entries are edited in
                            // place.
                            info.Id = info.Id.Contains("+") ? info.Id.Split('+')[0] + "+" + (int.Parse(info.Id.Split('+')[1]) + 1).ToString() : info.Id + "+1";
                        }
                        else
                        {
                            info.Id += "+";
                        }
                    }
                }
                needRefresh = true;
            }
            int transformCnt = Config.Transform;
            if (RunManager.Instance.UseEventPlus)
            {
                transformCnt = Config.Transformplus;
            }
            if (transformCnt != 0)
            {
                if (!needRefresh)
                    await TaskHelper.Wait(hpDelay);
                // 变化
                DisplayManager.Instance.TooltipText.text = string.Format(DataManager.GetTextForCurLangById("选择{0}张牌变化"), transformCnt);
                // Cards with rarity of at least 0, ids containing 放箭连弩, and 古董-tagged cards can be
                // transformed. TransformAnim returns the new ids in the same order as the list
                // passed in.
                DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck.Where(ci => DataManager.Instance.Get<Card_>(ci.Id).Rarity >= 0 || ci.Id.Contains("放箭连弩") || StringHelper.IsValidTag("古董", DataManager.Instance.Get<Card_>(ci.Id).Tag)).ToList(), transformCnt, false, 5, true, false, false, false, false, true);
                var cards = await DisplayManager.Instance.PickComplete();
                var UpgradedCard = new List<CardInfo>();
                foreach (var card in cards)
                {
                    var upgradeInfo = RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card, false)));
                    UpgradedCard.Add(upgradeInfo);
                }
                var idList = await RunManager.Instance.TransformAnim(UpgradedCard);
                foreach (var info in UpgradedCard)
                {
                    // The new id is taken from the position of each entry in the list. The 固有 and
                    // 自动消散 flags are then recomputed from the new card's Keyword, and a null
                    // Keyword counts as false. The size flags are cleared.
                    info.Id = idList[UpgradedCard.IndexOf(info)];
                    info.IsInitial = DataManager.Instance.Get<Card_>(info.Id).Keyword?.Contains("固有") ?? false;
                    info.IsFleeting = DataManager.Instance.Get<Card_>(info.Id).Keyword?.Contains("自动消散") ?? false;
                    info.IsBig = false;
                    info.IsSmall = false;
                }
                needRefresh = true;
            }
            int randomUpgrade = Config.RandomUpgrade;
            if (RunManager.Instance.UseEventPlus)
            {
                randomUpgrade = Config.RandomUpgradeplus;
            }
            if (randomUpgrade != 0)
            {
                // 随机升级数张牌
                if (!needRefresh)
                    await TaskHelper.Wait(hpDelay);
                List<CardInfo> infoList = new List<CardInfo>();
                var randomUpgradeInfoList = RunManager.Instance.Deck.Where(ci => (DataManager.Instance.GetAll<Card_>().Any(c => c.id == ci.Id + "+") && DataManager.Instance.Get<Card_>(ci.Id).Rarity >= 0) || ci.Id == "放箭连弩" || (StringHelper.IsValidTag("古董", DataManager.Instance.Get<Card_>(ci.Id).Tag) && (!ci.Id.Contains("+") || int.Parse(ci.Id.Split('+')[1]) < 18))).ToList();
                // Picks random cards one at a time from those not yet chosen, so none is picked
                // twice. The loop stops when the count is reached or the pool runs out; for
                // example, a value of 3 with 2 eligible cards ends after 2.
                while (infoList.Count < randomUpgrade && randomUpgradeInfoList.Where(ci => !infoList.Contains(ci)).ToList().Count>0)
                {
                    var candidates = randomUpgradeInfoList.Where(ci => !infoList.Contains(ci)).ToList();
                    var upgradeInfo = candidates[Utils.随机数(0, candidates.Count)];
                    if (!infoList.Contains(upgradeInfo))
                    {
                        infoList.Add(upgradeInfo);
                    }
                }
                await RunManager.Instance.CardAnim(infoList, "upgrade");
                foreach (var info in infoList)
                {
                    if (StringHelper.IsValidTag("古董", DataManager.Instance.Get<Card_>(info.Id).Tag))
                    {
                        info.Id = info.Id.Contains("+") ? info.Id.Split('+')[0] + "+" + (int.Parse(info.Id.Split('+')[1]) + 1).ToString() : info.Id + "+1";
                    }
                    else
                    {
                        info.Id += "+";
                    }
                }
                needRefresh = true;
            } 
            // Duplicate has no plus variant. Each copy is built from the picked card and takes the
            // current run-wide No, which then advances by one, before it is added to the deck.
            if(Config.Duplicate!=0)
            {
                if (!needRefresh)
                    await TaskHelper.Wait(hpDelay);
                // 复制
                DisplayManager.Instance.TooltipText.text = string.Format(DataManager.GetTextForCurLangById("选择{0}张牌复制"), Config.Duplicate);
                DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck.Where(ci => DataManager.Instance.Get<Card_>(ci.Id).Rarity >= 0 || ci.Id.Contains("放箭连弩") || StringHelper.IsValidTag("古董", DataManager.Instance.Get<Card_>(ci.Id).Tag)).ToList(), Config.Duplicate, false, 5, true, false, false, false, false, true);
                var cards = await DisplayManager.Instance.PickComplete();
                var duplicatedCard = new List<CardInfo>();
                foreach (var card in cards)
                {
                    var newCardInfo = new CardInfo(card, false) { No = RunManager.Instance.No++ };
                    RunManager.Instance.Deck.Add(newCardInfo);
                    duplicatedCard.Add(RunManager.Instance.Deck.First(ci => ci.IsTheSame(newCardInfo)));
                    RunManager.Instance.CardAdded.Add(newCardInfo.Id);
                }
                await RunManager.Instance.CardAnim(duplicatedCard, "duplicate");
                needRefresh = true;
            } 
            if(Config.Bigger>0)
            {
                if (!needRefresh)
                    await TaskHelper.Wait(hpDelay);
                // 变大
                DisplayManager.Instance.TooltipText.text = string.Format(DataManager.GetTextForCurLangById("选择{0}张牌变大"), Config.Bigger);
                // Cards of type CostXToDo, cards with a negative cost, and cards already marked
                // IsBig are left out of the enlarge picker. The picked entries get IsBig set
                // before the animation.
                DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck.Where(ci => (DataManager.Instance.Get<Card_>(ci.Id).Rarity >= 0 || StringHelper.IsValidTag("古董", DataManager.Instance.Get<Card_>(ci.Id).Tag)) && TypeHelper.CardName(DataManager.Instance.Get<Card_>(ci.Id).Type) != "CostXToDo" && DataManager.Instance.Get<Card_>(ci.Id).Cost >= 0 && !ci.IsBig).ToList(), Config.Bigger, false, 5, true, false, false, false, false, true);
                var cards = await DisplayManager.Instance.PickComplete();
                var biggeredCard = new List<CardInfo>();
                foreach (var card in cards)
                {
                    var upgradeInfo = RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card, false)));
                    biggeredCard.Add(upgradeInfo);
                    upgradeInfo.IsBig = true;
                }
                await RunManager.Instance.CardAnim(biggeredCard, "keyword", null, "变大");
                needRefresh = true;
            } 
            if(Config.Smaller>0)
            {
                if (!needRefresh)
                    await TaskHelper.Wait(hpDelay);
                // 变小
                DisplayManager.Instance.TooltipText.text = string.Format(DataManager.GetTextForCurLangById("选择{0}张牌变小"), Config.Smaller);
                // Only cards whose effective cost, Cost plus CostModifier, is above 0 and that are
                // not already small can be shrunk. For example, a cost-1 card with modifier -1 is
                // left out.
                DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck.Where(ci => (DataManager.Instance.Get<Card_>(ci.Id).Rarity >= 0 || StringHelper.IsValidTag("古董", DataManager.Instance.Get<Card_>(ci.Id).Tag)) && DataManager.Instance.Get<Card_>(ci.Id).Cost + ci.CostModifier > 0 && !ci.IsSmall).ToList(), Config.Smaller, false, 5, true, false, false, false, false, true);
                var cards = await DisplayManager.Instance.PickComplete();
                var smallerCard = new List<CardInfo>();
                foreach (var card in cards)
                {
                    var upgradeInfo = RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card, false)));
                    smallerCard.Add(upgradeInfo);
                    upgradeInfo.IsSmall = true;
                }
                await RunManager.Instance.CardAnim(smallerCard, "keyword", null, "变小");
                needRefresh = true;
            } 
            // The draw column is either "name*count" or a plain count. "X*2" passes "X" as the
            // extra reward argument and sets ExtraDrawCnt to 2; "3" sets it to 3 and passes an
            // empty string.
            string draw = Config.Draw;
            if (RunManager.Instance.UseEventPlus)
            {
                draw = Config.Drawplus;
            }
            if(!string.IsNullOrEmpty(draw))
            {
                if (!needRefresh)
                    await TaskHelper.Wait(hpDelay);
                // 下个循环中据此额外抽牌
                string additional = "";

                string removeCntDebug = Config.Draw;
                if (RunManager.Instance.UseEventPlus)
                {
                    removeCntDebug = Config.Drawplus;
                }
                if (removeCntDebug.Contains('*'))
                {
                    string drawText = Config.Draw;
                    if (RunManager.Instance.UseEventPlus)
                    {
                        drawText = Config.Drawplus;
                    }
                    additional = drawText.Split('*')[0];
                    string drawCntText = Config.Draw;
                    if (RunManager.Instance.UseEventPlus)
                    {
                        drawCntText = Config.Drawplus;
                    }
                    RunManager.Instance.ExtraDrawCnt = int.Parse(drawCntText.Split('*')[1]);
                }
                else
                {
                    string drawCntText = Config.Draw;
                    if (RunManager.Instance.UseEventPlus)
                    {
                        drawCntText = Config.Drawplus;
                    }
                    RunManager.Instance.ExtraDrawCnt = int.Parse(drawCntText);
                }

                RunManager.Instance.InitCardRewards(false, additional);
                // The completion source is created before the rewards are shown, so the reward UI
                // can complete it. The await below then holds Refresh until that happens, and the
                // field is cleared afterwards.
                RunManager.Instance.DrawTcs = new TaskCompletionSource<bool>();
                RunManager.Instance.ShowCardRewards(false);
                // 等待UI交互完成
                await RunManager.Instance.DrawTcs.Task;
                RunManager.Instance.DrawTcs = null;
                needRefresh = true;
            }
            // 添加卡牌
            string cardReward = Config.CardReward;
            if (RunManager.Instance.UseEventPlus)
            {
                cardReward = Config.CardRewardplus;
            }
            if (!string.IsNullOrEmpty(cardReward))
            {
                if (!needRefresh)
                    await TaskHelper.Wait(hpDelay);
                List<CardInfo> addedCards = new List<CardInfo>();

                string cardRewardDebug = Config.CardReward;
                if (RunManager.Instance.UseEventPlus)
                {
                    cardRewardDebug = Config.CardRewardplus;
                }

                // Each line of the reward column is one entry with a name and a count. The entries
                // in addedCards use No 0 and exist only to drive the animation; the copies added
                // to the deck each take a fresh No.
                var cardRewardList = cardRewardDebug.Split('\n');
                int k = 0;
                for (; k < cardRewardList.Length; ++k) 
                {
                    var cardAdd = cardRewardList[k];
                    int m = 0;
                    for (; m < StringHelper.GetCardCnt(cardAdd); m++) 
                    {
                        if (StringHelper.GetCardName(cardAdd) == "随机法宝")
                        {
                            // 随机法宝 draws from 法宝-coloured rarity-1 cards without "+". 随机翡翠卡 below
                            // draws from rarity-4 cards in the hero's colour. Each copy in the
                            // count draws again.
                            var cards = DataManager.Instance.GetAll<Card_>().Where(c => c.CardColor == "法宝" && c.Rarity == 1 && !c.id.Contains('+')).ToList();
                            var card = cards[Utils.随机数(0, cards.Count)];
                            addedCards.Add(new CardInfo(card.id, 0, 0, 0, 0, 0, false, false, false, false, false));
                            var Info = new CardInfo(card.id, RunManager.Instance.No++, 0, 0, 0, 0, false, false, false, false, false);
                            RunManager.Instance.Deck.Add(Info);
                            RunManager.Instance.CardAdded.Add(Info.Id);
                        }
                        else if (StringHelper.GetCardName(cardAdd) == "随机翡翠卡")
                        {
                            var cards = DataManager.Instance.GetAll<Card_>().Where(c => c.Rarity == 4 && !c.id.Contains('+') && c.CardColor == RunManager.Instance.HeroColor).ToList();
                            var card = cards[Utils.随机数(0, cards.Count)];
                            addedCards.Add(new CardInfo(card.id, 0, 0, 0, 0, 0, false, false, false, false, false));
                            var Info = new CardInfo(card.id, RunManager.Instance.No++, 0, 0, 0, 0, false, false, false, false, false);
                            RunManager.Instance.Deck.Add(Info);
                            RunManager.Instance.CardAdded.Add(Info.Id);
                        }
                        else
                        {
                            addedCards.Add(new CardInfo(StringHelper.GetCardName(cardAdd), 0, 0, 0, 0, 0, false, false, false, false, false));
                            var Info = new CardInfo(StringHelper.GetCardName(cardAdd), RunManager.Instance.No++, 0, 0, 0, 0, false, false, false, false, false);
                            RunManager.Instance.Deck.Add(Info);
                            RunManager.Instance.CardAdded.Add(Info.Id);
                        }
                    }
                }
                await RunManager.Instance.CardAnim(addedCards, "add");
                SfxManager.Instance.PlaySfx("选择卡牌");
                needRefresh = true;
            } 
            // 添加道具，使用AddItem
            string talentReward = Config.TalentReward;
            if (RunManager.Instance.UseEventPlus)
            {
                talentReward = Config.TalentRewardplus;
            }
            if (!string.IsNullOrEmpty(talentReward))
            {
                if (!needRefresh)
                    await TaskHelper.Wait(hpDelay);
                string talentRewardDebug = Config.TalentReward;
                if (RunManager.Instance.UseEventPlus)
                {
                    talentRewardDebug = Config.TalentRewardplus;
                }
                var talentRewardList = talentRewardDebug.Split('\n');
                for (int k = 0; k < talentRewardList.Length; ++k)
                {
                    var talentData = talentRewardList[k];
                    // A count of 999 means filling the bar to its limit. For example, with
                    // PotionMax 5 and 3 held, 2 items are added.
                    int cnt = StringHelper.GetCardCnt(talentData);
                    if (cnt == 999) // 表示添加药水数量上限-现有数量
                        cnt = PotionManager.Instance.PotionMax - PotionManager.Instance.PotionCards.Count;
                     
                    for (int m = 0; m < cnt; ++m) 
                    {
                        Talent_ potionInfo;
                        var itemName = StringHelper.GetCardName(talentData);
                        if (itemName == "随机道具")
                        {
                            // Random 道具 are chosen by Weight through PseudoRandomHelper, using the
                            // run's 通用项种子. Items marked CannotDrop and items of another colour are
                            // left out.
                            var items = DataManager.Instance.GetAll<Talent_>().Where(t => !t.CannotDrop && t.Type == "道具" && (string.IsNullOrEmpty(t.Color) || t.Color == RunManager.Instance.HeroColor)).ToList();
                            var random = new PseudoRandomHelper(items.Select(p => p.Weight).ToList());
                            potionInfo = items[random.GetRandom(RunManager.Instance.通用项种子)];
                        }
                        else if (itemName == "随机丹药")
                        {
                            int priceMin = -1, priceMax = 999;
                            // A full-width bracket gives a price range. For "10，50）", the part
                            // after '（', the minimum is the text before '，', which is 10. The
                            // maximum starts after '，' with length 6-2-2, which gives "50".
                            if (talentData.Contains('（'))
                            {
                                string[] array = talentData.Split('（');
                                string price = array[1];
                                priceMin = int.Parse(price.Substring(0, price.IndexOf('，')));
                                priceMax = int.Parse(price.Substring(price.IndexOf('，') + 1, price.Length - 2 - price.IndexOf('，')));
                            }
                            // Candidate pills are any 丹药 type except 丹药治疗, in no colour or the
                            // hero's colour, not already owned, and within the price range.
                            var items = DataManager.Instance.GetAll<Talent_>().Where(pil => pil.Type.Contains("丹药") && pil.Type != "丹药治疗" && (string.IsNullOrEmpty(pil.Color) || pil.Color == RunManager.Instance.HeroColor) && !RunManager.Instance.Items.Any(itObj => itObj.Id == pil.id) && pil.Price >= priceMin && pil.Price <= priceMax).ToList();
                            potionInfo = items[Utils.随机数(0, items.Count)];
                        }
                        else if (itemName == "随好的丹药")
                        {
                            // Uses the pill chosen when the previous stage built a ●●●●● option.
                            potionInfo = GivenPillInfo;
                        }
                        else
                        {
                            potionInfo = DataManager.Instance.Get<Talent_>(itemName);
                        }

                        // A 道具 enters the potion bar only while there is a free slot. When the bar
                        // is full, that copy is skipped with no message. Talents of any other type
                        // go straight to AddItem.
                        if (potionInfo.Type == "道具")
                        {
                            if (PotionManager.Instance.PotionCards.Count < PotionManager.Instance.PotionMax)
                            {
                                var 道具 = ResHelper.Instantiate("Prefabs/Potion");
                                道具.GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite("Items/" + potionInfo.Pic);
                                Vector3 worldPoint = Camera.main.ScreenToWorldPoint(new Vector3(Screen.width / 2f, Screen.height / 2f));
                                worldPoint.z = transform.position.z;

                                道具.transform.position = worldPoint;
                                // The target slot is the next free one, so with 2 potions held the
                                // item flies to PotionPos3. The flying sprite is destroyed after
                                // the 0.4 s move, and then the real item is added.
                                var chosen = PotionManager.Instance.transform.Find("PotionPos" + (PotionManager.Instance.PotionCards.Count + 1)).position + new Vector3(0, 0, -5);
                                道具.transform.DOBlendableMoveBy(chosen - worldPoint, 0.4f);
                                Destroy(道具, 0.4f);
                                await TaskHelper.Wait(0.4f);
                                RunManager.Instance.AnimOnPoint("获得道具", chosen);
                                await RunManager.Instance.AddItem(potionInfo.id);
                                potionInfo = null;
                            }
                        }
                        else
                        {
                            await RunManager.Instance.AddItem(potionInfo.id);
                            potionInfo = null;
                        }
                    }
                }
                needRefresh = true;
            } 

            // Each special is matched as an exact string, except the 后续 check, which is a
            // substring test.
            if (!string.IsNullOrEmpty(Config.Special))
            {
                if (!needRefresh)
                    await TaskHelper.Wait(hpDelay);
                // 特殊效果
                if (Config.Special == "就像战斗结束抽牌那样，从三张升级过的稀有牌选一张加入手牌，当然也可以跳过")
                {
                    var cardChosen = new List<Card>();
                    // Builds three distinct offers by taking each pick out of the pool of upgraded
                    // cards of rarity 1 to 4 in the hero's card colour. Only the first picked card
                    // is added to the deck; the others go into CardPassed.
                    var cards = DataManager.Instance.GetAll<Card_>().Where(c => c.Rarity >= 1 && c.Rarity <= 4 && c.CardColor == RunManager.Instance.Player.HeroConfig.CardColor && c.id.Contains("+")).ToList();
                    var cardList = new List<Card_>();
                    while (cardList.Count < 3)
                    {
                        cardList.Add(cards[Utils.随机数(0, cards.Count)]);
                        cards.Remove(cardList[cardList.Count - 1]);
                    }
                    DisplayManager.Instance.CreateAndShow(cardList.Select(c => new CardInfo(c.id)).ToList(), 1, false, 3, false, false, false, false, false, true);
                    cardChosen = await DisplayManager.Instance.PickComplete();
                    RunManager.Instance.Deck.Add(new CardInfo(cardChosen[0].Id, RunManager.Instance.No++));
                    RunManager.Instance.CardAdded.Add(cardChosen[0].Id);
                    RunManager.Instance.CardPick.Add(cardChosen[0].Id);
                    
                    foreach (var card in cardList.Where(c => c.id != cardChosen[0].Id))
                        RunManager.Instance.CardPassed.Add(card.id);

                    SfxManager.Instance.PlaySfx("选择卡牌");
                }

                // 移除一张选项中展示的牌组里的牌
                if (Config.Special == "反正就是移除一张事件随机出来的牌组里的牌玩家可以看到要移哪张的那种")
                {
                    // Removes the deck card shown on a ★ option when the previous stage was built.
                    // ChosenCardInfo is still set from that Refresh.
                    RunManager.Instance.Deck.Remove(RunManager.Instance.Deck.First(info => info.IsTheSame(ChosenCardInfo)));
                    RunManager.Instance.CardRemoved.Add(ChosenCardInfo.Id);
                }

                if (Config.Special == "升级所有的打击和防御")
                {
                    // 按着牌名升级牌组中相应的卡
                    var normalCards = new List<string> { "砍", "挡", "踢", "防护", "戳刺", "标记戳刺", "躲避" };
                    var cardsToUpgrade = new List<CardInfo>();
                    var upgradeTimes = new List<int>();
                    foreach (var cardInfo in RunManager.Instance.Deck)
                    {
                        if (normalCards.Contains(cardInfo.Id))
                        {
                            if (cardsToUpgrade.All(ci => ci.Id != cardInfo.Id))
                            {
                                cardsToUpgrade.Add(cardInfo);
                                upgradeTimes.Add(1);
                            }
                            else
                            {
                                upgradeTimes[cardsToUpgrade.FindIndex(ci => ci.Id == cardInfo.Id)] += 1;
                            }
                        }
                    }
                    await RunManager.Instance.CardAnim(cardsToUpgrade, "upgrade", upgradeTimes);
                    // Only exact base ids match, so a card already at "砍+" is not upgraded a
                    // second time.
                    foreach (var cardInfo in RunManager.Instance.Deck)
                    {
                        if (normalCards.Contains(cardInfo.Id))
                            cardInfo.Id += "+";
                    }
                }


                // 移除一个随机的酒
                if (Config.Special == "移除一个随机的酒")
                {
                    int idx = -1;
                    foreach (var btn in PotionManager.Instance.PotionBtns)
                    {
                        // The wine index is the char code of the last character of the event id
                        // minus 50. An id ending in '2' gives index 0, and one ending in '3' gives
                        // index 1.
                        if (btn.name == ChosenWineInfo[Config.id.Last() - 50].id)
                        {
                            idx = PotionManager.Instance.PotionBtns.IndexOf(btn);
                            break;
                        }
                    }
                    if (idx != -1)
                        PotionManager.Instance.RemovePotion(idx);
                }
                // 移除一个随机的红鲤鱼
                if (Config.Special == "移除一个随机的红鲤鱼")
                {
                    List<int> idxList = new List<int>();
                    foreach (var btn in PotionManager.Instance.PotionBtns)
                    {
                        if (btn.name == "红鲤鱼")
                            idxList.Add(PotionManager.Instance.PotionBtns.IndexOf(btn));
                    }
                    if (idxList.Count > 0)
                    {
                        var idx = idxList[Utils.随机数(0, idxList.Count)];
                        PotionManager.Instance.RemovePotion(idx);
                    }
                }
                // 移除一个道具
                if (Config.Special == "移除一个随机的道具")
                {
                    int idx = -1;
                    foreach (var btn in PotionManager.Instance.PotionBtns)
                    {
                        // Removes the first potion button whose name matches the item picked for
                        // the ■■■ option of the previous stage.
                        if (btn.name == ChosenPotionInfo.id)
                        {
                            idx = PotionManager.Instance.PotionBtns.IndexOf(btn);
                            break;
                        }
                    }
                    if (idx != -1)
                        PotionManager.Instance.RemovePotion(idx);
                }
                // 移除所有食物
                if (Config.Special == "移除所有的食物")
                {
                    // Walks from the end of the list. If RemovePotion shortens PotionBtns, the
                    // lower indices not yet visited keep their positions.
                    for (int idx = PotionManager.Instance.PotionBtns.Count - 1; idx >= 0; --idx) 
                    {
                        var btn = PotionManager.Instance.PotionBtns[idx];
                        if (PotionManager.Instance.FoodNameList.Contains(btn.name))
                        {
                            PotionManager.Instance.RemovePotion(idx);
                        }
                    }
                }


                // 失去所有道具
                if (Config.Special == "失去所有道具")
                {
                    for (int idx = PotionManager.Instance.PotionBtns.Count - 1; idx >= 0; --idx)
                        PotionManager.Instance.RemovePotion(idx);
                }

                if( Config.Special == "挑夫加道具栏")
                {
                    // Adds three slots and redraws the bar so the new positions appear.
                    PotionManager.Instance.PotionMax += 3;
                    PotionManager.Instance.Show();
                    PotionManager.Instance.RefreshPos();
                }

                if(Config.Special.Contains("后续"))
                {
                    // Drops the first two characters of the special text and queues the rest with
                    // the value 10. For example, "后续X" queues "X".
                    EventHelper.FollowedEvents.Add(new Tuple<string, int>(Config.Special.Substring(2), 10));
                }
            }

            // Stage 2 types the part between the first ★ and the first ■, after all effects have
            // run.
            await TypeContent(transform.Find("Content").GetComponent<TextMeshPro>(), Config.EventContent, 1f, 2);
            // 生成选项
            string resultTitle = Config.ResultTitle;
            char[] rtSplitChars = new char[] { '\n' };

            // One option per line of ResultTitle. Trailing '\r' is trimmed so that CRLF data gives
            // clean titles. AttachedCards gets one null per option so it can be indexed by option.
            List<string> resultTitleList = new List<string>(resultTitle.Split(rtSplitChars));
            resultTitleList = resultTitleList.Select(s => s.TrimEnd('\r')).ToList();
            List<string> content = new List<string>();

            foreach (var title in resultTitleList)
            {
                AttachedCards.Add(null);
            }

            string resultContent = Config.ResultContent;
            if (RunManager.Instance.UseEventPlus)
            {
                resultContent = Config.ResultContentPlus;
            }
            // ResultContent is split the same way and is read as content[i] for each title, so it
            // is expected to have at least as many lines as there are titles.
            if (!string.IsNullOrEmpty(resultContent))
            {
                string resultContentDebug = Config.ResultContent;
                if (RunManager.Instance.UseEventPlus)
                {
                    resultContentDebug = Config.ResultContentPlus;
                }

                char[] rcSplitChars = new char[] { '\n' };
                content = new List<string>(resultContentDebug.Split(rcSplitChars));
                content = content.Select(s => s.TrimEnd('\r')).ToList();
            }
            else
            {
                content.Add("");
            }


            for (int i = 0; i < resultTitleList.Count; i++)
            {
                IsValidResults.Add(true);
                var result = Instantiate(Resources.Load("UI/Result"), transform) as GameObject;
                // Options stack from ResultPos: the last one sits there and each earlier one moves
                // up and right. With 3 options, i=0 is offset by (0.44, 1.6), i=1 by (0.22, 0.8),
                // and i=2 by 0.
                result.transform.localPosition = transform.Find("ResultPos").localPosition + new Vector3(resultHorizontalGap * (resultTitleList.Count - i - 1), resultVerticalGap * (resultTitleList.Count - i - 1));
                // ★★★ is tested before the single ★, because text containing ★★★ also contains ★.
                if (content[i].Contains("★★★"))
                {
                    // 随机展示牌组中的一张牌
                    if (RunManager.Instance.Deck.Count >1)
                    {
                        // Shows a random deck card. If the card it lands on has the 底牌 keyword,
                        // the last card of the deck is shown instead.
                        var randomCardInfoIndex = Utils.随机数(0, RunManager.Instance.Deck.Count - 1);
                        if (KeywordHelper.HasKeyword(RunManager.Instance.Deck[randomCardInfoIndex], "底牌"))
                            randomCardInfoIndex = RunManager.Instance.Deck.Count - 1;
                        ChosenCardInfo = RunManager.Instance.Deck[randomCardInfoIndex];
                        var cardPos = result.transform.Find("CardPos");
                        var card = Battle.CreateCard(ChosenCardInfo);
                        card.Born();
                        card.Spawn(cardPos.position);
                        card.CardView.ForBattle = false;

                        card.CardView.transform.localScale = Vector3.one * cardScale;
                        card.CardView.BaseScale = Vector3.one * cardScale;
                        // The preview card stays hidden until Update shows it for the highlighted
                        // or hovered option.
                        AttachedCards[i] = card.CardView.gameObject;

                        AttachedCards[i].SetActive(false);
                        content[i] = content[i].Replace("★★★", card.Config.CardName);
                    }
                    else
                    {
                        // With one card or fewer in the deck, the option is greyed out with grey
                        // colour tags and marked invalid, so Update ignores clicks on it.
                        IsValidResults[i] = false;

                        content[i] = "<color=#cccccc>" + content[i].Replace("★★★", "卡牌") + "</color>";

                    }
                }
                else if (content[i].Contains('★') )
                {
                    if (RunManager.Instance.Deck.Count > 1)
                    {
                        // 找到牌组中最低的稀有度
                        int minRarity = 0;
                        // Finds the lowest rarity from 0 to 4 present in the deck. Reaching 5
                        // means no card in the deck has any of those rarities.
                        for (; minRarity <= 4; minRarity++)
                        {
                            if (RunManager.Instance.Deck.Any(c => DataManager.Instance.Get<Card_>(c.Id).Rarity == minRarity))
                                break;
                        }
                        if (minRarity == 5)
                        {
                            IsValidResults[i] = false;
                            content[i] = "<color=#cccccc>" + content[i].Replace("★", "卡牌") + "</color>";
                        }
                        else
                        {
                            var cardsInMinRarity = RunManager.Instance.Deck.Where(c => DataManager.Instance.Get<Card_>(c.Id).Rarity == minRarity).ToList();


                            // 有基础牌时优先从基础牌中选
                            var normalCards = new List<string> { "砍", "挡", "踢", "防护", "戳刺", "标记戳刺", "躲避" };
                            // If the deck holds any base card or its "+" form, the pool becomes
                            // those base cards, whatever rarity was found above.
                            if (RunManager.Instance.Deck.Any(c => normalCards.Contains(c.Id) || (c.Id.EndsWith("+") && normalCards.Contains(c.Id.Substring(0, c.Id.Length - 1)))))
                            {
                                cardsInMinRarity = RunManager.Instance.Deck.Where(c => normalCards.Contains(c.Id) || (c.Id.EndsWith("+") && normalCards.Contains(c.Id.Substring(0, c.Id.Length - 1)))).ToList();
                            }

                            ChosenCardInfo = cardsInMinRarity[Utils.随机数(0, cardsInMinRarity.Count)];
                            var cardPos = result.transform.Find("CardPos");
                            var card = Battle.CreateCard(ChosenCardInfo);
                            card.Born();
                            card.Spawn(cardPos.position);
                            card.CardView.ForBattle = false;

                            card.CardView.transform.localScale = Vector3.one * cardScale;
                            card.CardView.BaseScale = Vector3.one * cardScale;
                            AttachedCards[i] = card.CardView.gameObject;

                            AttachedCards[i].SetActive(false);
                            content[i] = content[i].Replace("★", card.Config.CardName);
                        }
                    } 
                    else
                    {
                        IsValidResults[i] = false;

                        content[i] = "<color=#cccccc>" + content[i].Replace("★", "卡牌") + "</color>";
                    }
                } 
                else if (content[i].Contains('♦'))
                {
                    // 展示♦之间指定名字的卡牌
                    string[] chosenCardModifier = content[i].Split('♦');
                    var cardConfig = DataManager.Instance.GetAll<Card_>().FirstOrDefault(c => c.CardName == chosenCardModifier[1]);
                    if (cardConfig == null)
                        cardConfig = DataManager.Instance.Get<Card_>(chosenCardModifier[1]);
                    ChosenCardInfo = new CardInfo(cardConfig.id);
                    var cardPos = result.transform.Find("CardPos");
                    var card = Battle.CreateCard(ChosenCardInfo);
                    card.Born();
                    card.Spawn(cardPos.position);
                    card.CardView.ForBattle = false;

                    card.CardView.transform.localScale = Vector3.one * cardScale;
                    card.CardView.BaseScale = Vector3.one * cardScale;
                    AttachedCards[i] = card.CardView.gameObject;

                    AttachedCards[i].SetActive(false);
                    content[i] = "";
                    foreach (string item in chosenCardModifier)
                    {
                        content[i] += item;
                    }
                }
                // 随机选一个已有的道具
                if (content[i].Contains("■■■"))
                {
                    string itemType = "";
                    // The item kind sits in full-width brackets, so "■■■（酒）" gives "酒". A kind
                    // other than empty or 酒 leaves the text unchanged.
                    if (content[i].Contains('（'))
                        itemType = content[i].Split('（')[1].Split('）')[0];

                    if (string.IsNullOrEmpty(itemType))
                    {
                        if (PotionManager.Instance.PotionBtns.Count > 0)
                        {
                            // Picks a random held potion and names it in the option. The matching
                            // special later finds it by ChosenPotionInfo.id.
                            var idx = Utils.随机数(0, PotionManager.Instance.PotionBtns.Count);

                            ChosenPotionInfo = DataManager.Instance.Get<Talent_>(PotionManager.Instance.PotionBtns[idx].name);
                            content[i] = content[i].Replace("■■■", ChosenPotionInfo.Name);
                        }
                        else
                        {
                            IsValidResults[i] = false;

                            content[i] = "<color=#cccccc>" + content[i].Replace("■■■", "道具") + "</color>";

                        }
                    }
                    else if (itemType == "酒")
                    {
                        List<int> idxList = new List<int>();
                        foreach (var btn in PotionManager.Instance.PotionBtns)
                        {
                            // Only these four buttons count as wine. The marker and its bracket
                            // are replaced together, leaving just the wine's name.
                            if (btn.name == "女儿红" || btn.name == "老白干" || btn.name == "杜康酒" || btn.name == "药酒")
                                idxList.Add(PotionManager.Instance.PotionBtns.IndexOf(btn));
                        }
                        if (idxList.Count > 0)
                        {
                            var idx = idxList[Utils.随机数(0, idxList.Count)];
                            ChosenWineInfo.Add(DataManager.Instance.Get<Talent_>(PotionManager.Instance.PotionBtns[idx].name));
                            content[i] = content[i].Replace("■■■（" + itemType + "）", ChosenWineInfo[ChosenWineInfo.Count - 1].Name);
                        }
                        else
                        {
                            IsValidResults[i] = false;

                            content[i] = "<color=#cccccc>" + content[i].Replace("■■■（" + itemType + "）", "酒") + "</color>";
                        }
                    }
                }
                // 随机生成丹药，可指定价格范围
                if (content[i].Contains("●●●●●"))
                {
                    int priceMin = -1, priceMax = 999;
                    string price = "";
                    if (content[i].Contains('（'))
                    {
                        // The brackets are put back so the Replace below removes the marker and
                        // the range together. For "（10，50）", '，' is at 3: the minimum is
                        // Substring(1, 2) = "10" and the maximum is Substring(4, 7-2-3) = "50".
                        price = "（" + content[i].Split('（')[1].Split('）')[0] + "）";
                        priceMin = int.Parse(price.Substring(1, price.IndexOf('，') - 1));
                        priceMax = int.Parse(price.Substring(price.IndexOf('，') + 1, price.Length - 2 - price.IndexOf('，')));
                    }

                    var items = DataManager.Instance.GetAll<Talent_>().Where(pil => pil.Type.Contains("丹药") && pil.Type != "丹药治疗" && (string.IsNullOrEmpty(pil.Color) || pil.Color == RunManager.Instance.HeroColor) && !RunManager.Instance.Items.Any(itObj => itObj.Id == pil.id) && pil.Price >= priceMin && pil.Price <= priceMax).ToList();
                    GivenPillInfo = items[Utils.随机数(0, items.Count)];

                    content[i] = content[i].Replace("●●●●●" + price, GivenPillInfo.Name);
                }

                // The title is drawn in a pale colour and the content in white, separated by two
                // spaces.
                Managers.LanguageUtils.TextMeshChange(result.transform.Find("Text").GetComponent<TextMeshPro>(), "<color=#fffee1>" + resultTitleList[i] + "  <color=#FFFFFF>" + content[i]);

                // 选项文本中提到道具时显示道具说明
                foreach (var info in DataManager.Instance.GetAll<Talent_>())
                {
                    if (!string.IsNullOrEmpty(info.Name) && content[i].Contains(info.Name))
                    {
                        result.AddComponent<ItemTextController>();
                        result.GetComponent<ItemTextController>().RefreshText(info.id);
                        break;
                    }
                }
                Results.Add(result);
            }
            // 最后处理可选子事件的内容
            ChildEvents = Config.ChildEvent.Split('\n').Select(s => s.TrimEnd('\r')).ToList();
            // Stage 3 types the part after the first ■, which completes the text once the options
            // exist.
            await TypeContent(transform.Find("Content").GetComponent<TextMeshPro>(), Config.EventContent, 1f, 3);

            // The hero's default first event resets the run timer.
            if (Id == RunManager.Instance.Player.HeroConfig.DefaultEvent[0])
                RunManager.Instance.RunTime = 0f;
            // Online mode in Update toggles this cover on the first option.
            grayCover = Results[0].transform.Find("GrayCover").gameObject;

        }

        /// <summary>
        /// Time before which the stick may move the highlight again, giving a 0.3 s repeat.
        /// </summary>
        private float coolDown = 0;
        /// <summary>
        /// Screen point of the highlighted option. In controller mode the raycast starts from here
        /// in place of the mouse position.
        /// </summary>
        public static Vector3 pos = new Vector3(0, 0, 0);
        /// <summary>
        /// Highlighted option index for the gamepad. It is reset to 0 after a pick.
        /// </summary>
        private int index = 0;


        public GameObject grayCover;
/// <summary>
/// Runs once per frame. The mouse path and the gamepad path run the same checks in the same order:
/// money, potion bar, validity, start-of-run effects, then end or child step.
/// </summary>
private async void Update()
{
    // prepTime is counted down here and never reset, so input is ignored for the first 0.3 s after
    // the object is created.
    prepTime -= Time.deltaTime;
    if (prepTime > 0f)
    {
        return;
    }

    // 只有当可玩的时候才会取消遮罩
    if (GameManager.Instance.联机模式 && grayCover != null)
    {
        if (!SteamManager.Instance.已经开始竞速 && !grayCover.activeInHierarchy)
        {
            grayCover?.SetActive(true);
        }
        else if (SteamManager.Instance.已经开始竞速 && grayCover.activeInHierarchy)
        {
            grayCover?.SetActive(false);
        }
    }

    if (GameManager.Instance.ControllerInputMode)
    {
        // 手柄切换选项
        if (Results != null && Results.Count > 0)
        {
            // Up and down wrap around: with 3 options, up from 0 goes to 2 and down from 2 goes to
            // 0.
            if (Gamepad.current.dpad.up.wasPressedThisFrame)
            {
                index--;
                index = index < 0 ? index + Results.Count : index;
            }
            else if (Gamepad.current.dpad.down.wasPressedThisFrame)
            {
                index++;
                index = index >= Results.Count ? index - Results.Count : index;
            }
            // The stick needs to pass ±0.3 and waits out the cooldown, so holding it moves one
            // step every 0.3 s.
            if (Gamepad.current.leftStick.ReadValue().y > 0.3f && coolDown <= Time.time)
            {
                index--;
                index = index < 0 ? index + Results.Count : index;
                coolDown = Time.time + 0.3f;
            }
            else if (Gamepad.current.leftStick.ReadValue().y < -0.3f && coolDown <= Time.time)
            {
                index++;
                index = index >= Results.Count ? index - Results.Count : index;
                coolDown = Time.time + 0.3f;
            }

            if (Results[index] != null)
            {
                // Converts the highlighted option to a screen point so the raycast below hits it,
                // the way a mouse hover would.
                pos = Camera.main.WorldToScreenPoint(Results[index].transform.position);
            }
        }

        // A pick needs the ray to hit one of the option colliders and no 多才多艺 effect to be in
        // progress.
        if (Physics.Raycast(Camera.main.ScreenPointToRay(pos), out RaycastHit hit) && Results.Contains(hit.collider.gameObject) && !RunManager.Instance.多才多艺特效处理中)
        {
            if (Gamepad.current.buttonSouth.wasPressedThisFrame)
            {
                Debug.Log("Event result hits");
                // 检查金钱
                if (-CheckMoney(index) > RunManager.Instance.Crystal)
                {
                    return;
                }

                // 检查药水
                if (!CheckPotion(index))
                {
                    PotionFullTip();
                    return;
                }


                Debug.Log("check money passed");
                // 检查置灰是否屏蔽点击
                if (!IsValidResults[index])
                {
                    return;
                }

                // 如果是初始事件那么先发动开局效果
                if (Id == RunManager.Instance.Player.HeroConfig.DefaultEvent[0])
                {
                    await RunManager.Instance.激活特效获得时效果();
                    foreach (var eff in RunManager.Instance.Effects)
                    {
                        // 特效发动
                        if (!string.IsNullOrEmpty(eff.Config.GameStart))
                        {
                            var card = Battle.CreateCard(eff.Config.GameStart);
                            card.Born();
                            card.IsAncestor = true;
                            await card.Use(RunManager.Instance.Player);
                        }
                    }
                }
                Debug.Log("check is valid passed");
                // 销毁卡牌
                if (index < AttachedCards.Count && AttachedCards[index] != null)
                {
                    Destroy(AttachedCards[index]);
                    AttachedCards[index] = null;
                }

                SfxManager.Instance.PlaySfx("点事件选项");

                // 刷新自身
                var childEvent = ChildEvents[index];
                // The first three recorded choices are checked against fixed sequences for
                // achievements. Only directly chosen child ids are recorded; weighted picks are
                // not.
                if (childEvent == "结束")
                {
                    // 成就判定
                    if (已选选项.Count >= 3
                        && 已选选项[0] == "泥沼3" && 已选选项[1] == "泥沼5"
                        && 已选选项[2] == "泥沼7")
                    {
                        AchievementManager.Instance.ChangeAchievementStatus("泥沼都掉血");
                    }
                    if (已选选项.Count >= 3
                        && 已选选项[0] == "搬家用的独轮车2" && 已选选项[1] == "搬家用的独轮车3"
                        && 已选选项[2] == "搬家用的独轮车4")
                    {
                        AchievementManager.Instance.ChangeAchievementStatus("独轮车全要");
                    }
                    if (已选选项.Count >= 3
                        && 已选选项[0] == "敲钟的和尚2" && 已选选项[1] == "敲钟的和尚3"
                        && 已选选项[2] == "敲钟的和尚4")
                    {
                        AchievementManager.Instance.ChangeAchievementStatus("钟全敲了");
                    }
                    Debug.Log("check is over passed");
                    if (!IsFinished)
                    {
                        Debug.Log("check is not finished passed");
                        // 进地图增加分数
                        RunManager.Instance.score += int.Parse(GameManager.GetSystemData("其他地点"));
                        if (GameManager.Instance.联机模式)
                            SteamManager.Instance.广播分数(RunManager.Instance.score, GameManager.Instance.联机index);
                        RunManager.Instance.Map.NextFloor();
                        IsFinished = true;
                    }
                    RunManager.Instance.Map.RoadPicking = true;
                    transform.Find("Title").gameObject.SetActive(false);
                    transform.Find("Content").gameObject.SetActive(false);
                    foreach (var result in Results)
                        result.SetActive(false);
                    transform.Find("装饰").gameObject.SetActive(false);
                    // The event UI is hidden and the picture dissolves to the end picture for the
                    // hero colour and chapter before the map opens.
                    ChangeGraph("事件结束" + RunManager.Instance.HeroColor + RunManager.Instance.ChapterName, true);
                    await RunManager.Instance.OpenMap();
                }
                else
                {
                    if (childEvent.Contains('，'))
                    {
                        string[] childEvents = childEvent.Split('，');
                        float randomNumber = Utils.随机数(0f, 1f);
                        // 随机选中一个子事件
                        foreach (string childEventData in childEvents)
                        {
                            string[] childEventInfos = childEventData.Split('（');
                            // Each entry looks like "A（30%）": the text after '（' loses its last
                            // two characters and is divided by 100, so 30 becomes 0.3.
                            float weight = (Utils.ParseFloat(childEventInfos[1].Substring(0, childEventInfos[1].Length - 2)))/100;
                            Debug.Log("weight = " + weight);
                            // Roulette pick: the random number is reduced by each weight until it
                            // fits. For "A（30%），B（70%）" with 0.5, A fails, the number drops to
                            // 0.2, and B is chosen.
                            if (randomNumber <= weight)
                            {
                                if (Config.id == "等兔子1" && childEventInfos[0] == "等兔子4")
                                {
                                    AchievementManager.Instance.ChangeAchievementStatus("兔子很快");
                                }
                                if (Config.id == "赌珍珠4" && childEventInfos[0] == "赌珍珠5")
                                {
                                    AchievementManager.Instance.ChangeAchievementStatus("珍珠很便宜");
                                }
                                Id = childEventInfos[0];
                                Debug.Log("chosen event is: " + childEventInfos[0]);
                                break;
                            }
                            randomNumber -= weight;
                        }
                    }
                    else
                    {
                        Id = childEvent;
                        已选选项.Add(childEvent);
                    }
                    foreach (var result in Results)
                        Destroy(result);

                    // If the new row names a fight, the level loads and the method returns, so the
                    // option objects just destroyed are not rebuilt.
                    if (!string.IsNullOrEmpty(Config.Fight))
                    {
                        Debug.Log(Config.Fight);
                        RunManager.Instance.LoadLevel(Config.Fight);
                        return;
                    }
                    else
                    {
                        Refresh();
                    }
                }
                // The highlight goes back to the top, because the next Refresh builds a new option
                // list.
                index = 0;
            }

            // 默认只显示选中的
            foreach (var attached in AttachedCards)
                if (attached != null)
                    attached.SetActive(false);
            // Only the highlighted option's preview card is shown; all others are hidden.
            if (index < AttachedCards.Count && AttachedCards[index] != null)
                AttachedCards[index].SetActive(true);
        }
        else
        {
            foreach (var attached in AttachedCards)
                if (attached != null)
                    attached.SetActive(false);
        }
    }
    else
    {
        // 关联图片和选项
        if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out RaycastHit hit) && Results.Contains(hit.collider.gameObject) && !RunManager.Instance.多才多艺特效处理中)
        {
            // Here the index comes from the hovered collider, not from the field used by the
            // gamepad.
            var index = Results.IndexOf(hit.collider.gameObject);
            // A pick needs the mouse button released while over the same collider stored in
            // GameManager.Instance.LastHit.
            if (Input.GetKeyUp(KeyCode.Mouse0) && hit.collider == GameManager.Instance.LastHit)
            {
                Debug.Log("Event result hits");
                // 检查金钱
                if (-CheckMoney(index) > RunManager.Instance.Crystal)
                {
                    return;
                }

                // 检查药水
                if (!CheckPotion(index))
                {
                    PotionFullTip();
                    return;
                }

                Debug.Log("check money passed");
                // 检查置灰是否屏蔽点击
                if (!IsValidResults[index])
                {
                    return;
                }
                // 如果是初始事件那么先发动开局效果
                if (Id == RunManager.Instance.Player.HeroConfig.DefaultEvent[0])
                {
                    await RunManager.Instance.激活特效获得时效果();
                    foreach (var eff in RunManager.Instance.Effects)
                    {
                        // 特效发动
                        if (!string.IsNullOrEmpty(eff.Config.GameStart))
                        {
                            var card = Battle.CreateCard(eff.Config.GameStart);
                            card.Born();
                            card.IsAncestor = true;
                            await card.Use(RunManager.Instance.Player);
                        }
                    }
                }
                Debug.Log("check is valid passed");
                // 销毁卡牌
                if (index < AttachedCards.Count && AttachedCards[index] != null)
                {
                    Destroy(AttachedCards[index]);
                    AttachedCards[index] = null;
                }

                SfxManager.Instance.PlaySfx("点事件选项");

                // 刷新自身
                var childEvent = ChildEvents[index];
                if (childEvent == "结束")
                {
                    // 成就判定
                    if (已选选项.Count >= 3
                        && 已选选项[0] == "泥沼3" && 已选选项[1] == "泥沼5"
                        && 已选选项[2] == "泥沼7")
                    {
                        AchievementManager.Instance.ChangeAchievementStatus("泥沼都掉血");
                    }

                    if (已选选项.Count >= 3
                        && 已选选项[0] == "搬家用的独轮车2" && 已选选项[1] == "搬家用的独轮车3"
                        && 已选选项[2] == "搬家用的独轮车4")
                    {
                        AchievementManager.Instance.ChangeAchievementStatus("独轮车全要");
                    }
                    if (已选选项.Count >= 3
                        && 已选选项[0] == "敲钟的和尚2" && 已选选项[1] == "敲钟的和尚3"
                        && 已选选项[2] == "敲钟的和尚4")
                    {
                        AchievementManager.Instance.ChangeAchievementStatus("钟全敲了");
                    }
                    Debug.Log("check is over passed");
                    if (!IsFinished)
                    {
                        Debug.Log("check is not finished passed");
                        // 进地图增加分数
                        RunManager.Instance.score += int.Parse(GameManager.GetSystemData("其他地点"));
                        if (GameManager.Instance.联机模式)
                            SteamManager.Instance.广播分数(RunManager.Instance.score, GameManager.Instance.联机index);
                        RunManager.Instance.Map.NextFloor();
                        IsFinished = true;
                    }
                    RunManager.Instance.Map.RoadPicking = true;
                    transform.Find("Title").gameObject.SetActive(false);
                    transform.Find("Content").gameObject.SetActive(false);
                    foreach (var result in Results)
                        result.SetActive(false);
                    transform.Find("装饰").gameObject.SetActive(false);
                    ChangeGraph("事件结束" + RunManager.Instance.HeroColor + RunManager.Instance.ChapterName, true);
                    await RunManager.Instance.OpenMap();
                }
                else
                {
                    if (childEvent.Contains('，'))
                    {
                        string[] childEvents = childEvent.Split('，');
                        float randomNumber = Utils.随机数(0f, 1f);
                        // 随机选中一个子事件
                        foreach (string childEventData in childEvents)
                        {
                            string[] childEventInfos = childEventData.Split('（');
                            // Same weight parsing as above: the last two characters are dropped
                            // and the number is divided by 100.
                            float weight = (Utils.ParseFloat(childEventInfos[1].Substring(0, childEventInfos[1].Length - 2)))/100;
                            Debug.Log("weight = " + weight);
                            if (randomNumber <= weight)
                            {
                                if (Config.id == "等兔子1" && childEventInfos[0] == "等兔子4")
                                {
                                    AchievementManager.Instance.ChangeAchievementStatus("兔子很快");
                                }
                                if (Config.id == "赌珍珠4" && childEventInfos[0] == "赌珍珠5")
                                {
                                    AchievementManager.Instance.ChangeAchievementStatus("珍珠很便宜");
                                }
                                Id = childEventInfos[0];
                                Debug.Log("chosen event is: " + childEventInfos[0]);
                                break;
                            }
                            randomNumber -= weight;
                        }
                    }
                    else
                    {
                        Id = childEvent;
                        已选选项.Add(childEvent);
                    }
                    foreach (var result in Results)
                        Destroy(result);

                    if (!string.IsNullOrEmpty(Config.Fight))
                    {
                        Debug.Log(Config.Fight);
                        RunManager.Instance.LoadLevel(Config.Fight);
                        return;
                    }
                    else
                    {
                        Refresh();
                    }
                }
            }

            // 默认只显示选中的
            foreach (var attached in AttachedCards)
                if (attached != null)
                    attached.SetActive(false);
            // While the mouse hovers an option, that option's preview card is the only one
            // visible.
            if (index < AttachedCards.Count && AttachedCards[index] != null)
                AttachedCards[index].SetActive(true);
        }
        else
        {
            foreach (var attached in AttachedCards)
                if (attached != null)
                    attached.SetActive(false);
        }
    }
}



        /// <summary>
        /// Shown when CheckPotion refuses an option. The Tips child appears through ShowTip.
        /// </summary>
        private void PotionFullTip()
        {
            List<GameObject> gameObjects = new List<GameObject>();
            gameObjects.Add(PotionManager.Instance.transform.Find("PotionPos1").Find("Glow").gameObject);
            gameObjects.Add(PotionManager.Instance.transform.Find("PotionPos2").Find("Glow").gameObject);
            gameObjects.Add(PotionManager.Instance.transform.Find("PotionPos3").Find("Glow").gameObject);
            gameObjects.Add(PotionManager.Instance.transform.Find("PotionPos4").Find("Glow").gameObject);

            var tips = transform.Find("Tips").gameObject;
            ShowTip(tips);
        }

        /// <summary>
        /// The hide coroutine is kept so that a second refusal can restart its timer.
        /// </summary>
        private Coroutine flashCoroutine, hideTipCoroutine; // 引用协程
        /// <summary>
        /// Lets ShowTip tell whether it should turn the tip on or only extend the time it stays up.
        /// </summary>
        private bool isTipVisible = false; // Tip对象当前是否处于显示状态

        /// <summary>
        /// A tip that is already visible keeps showing and gets a fresh 3 s. A hidden tip is turned
        /// on and starts its 3 s countdown.
        /// </summary>
        void ShowTip(GameObject tip)
        {
            if (isTipVisible)
            {
                // 如果Tip已显示，重置隐藏计时器
                if (hideTipCoroutine != null) StopCoroutine(hideTipCoroutine);
                hideTipCoroutine = StartCoroutine(HideTip(tip, 3f));
            }
            else
            {
                tip.SetActive(true); // 显示Tip对象
                isTipVisible = true;

                // 开始隐藏协程，计时3秒后隐藏Tip
                hideTipCoroutine = StartCoroutine(HideTip(tip, 3f));
            }
        }

        /// <summary>
        /// After the delay the tip fades and is turned off. The flag is cleared so that the next
        /// ShowTip turns it on again.
        /// </summary>
        IEnumerator HideTip(GameObject tip, float delay)
        {
            yield return new WaitForSeconds(delay);
            tip.GetComponent<Anim_FadeOut>().FadeOut(true);
            tip.SetActive(false); // 隐藏Tip对象

            isTipVisible = false; // 更新Tip的显示状态
        }

        /// <summary>
        /// 检查所需金钱，为负数
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>

public int CheckMoney(int index)
{
    // An index outside the child list, "结束", and weighted entries with '，' have no single row to
    // read, so they cost nothing.
    if (index < 0 || index >= ChildEvents.Count)
    {
        return 0;
    }
    if (ChildEvents[index] == "结束")
        return 0;
    if (ChildEvents[index].Contains('，'))
    {
        return 0;
    }
    var childEvent = DataManager.Instance.Get<InEvent_>(ChildEvents[index]);
    if (childEvent == null)
    {
        return 0;
    }

    int money = RunManager.Instance.UseEventPlus ? childEvent.Moneyplus : childEvent.Money;
    // Only negative money counts as a cost, and -999 is excluded. A child with Money -30 returns
    // -30, and Update compares 30 with Crystal.
    if (money < 0 && money != -999)
    {
        return RunManager.Instance.UseEventPlus ? childEvent.Moneyplus : childEvent.Money;
    }
    return 0;
}


        public bool CheckPotion(int index)
        {

            if (index < 0 || index >= ChildEvents.Count)
            {
                return true;
            }
            // Only these two child ids refuse an option, and only when the potion bar holds
            // exactly PotionMax buttons.
            if (ChildEvents[index] == "守卫的遗物2" || ChildEvents[index] == "放生2")
            {
                if (PotionManager.Instance.PotionBtns.Count == PotionManager.Instance.PotionMax)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 打字机效果显示文本
        /// </summary>
        public async Task TypeContent(TextMeshPro textMesh, string text, float delay, int idx)
        {
            // While the flag is set, the characters between 【 and 】 are collected into a name and
            // played as an animation at the event's position instead of being typed.
            bool loading = false;
            string loadingName = "";
            // 计算字符串开始的序号
            int startFrom = -1;
            if (text.Any(ch => ch == '★'))
            {
                startFrom = text.IndexOf('★');
            }
            int endIndex = text.Length;
            if (text.Any(ch => ch == '■'))
            {
                endIndex = text.IndexOf('■');
            }

            // 默认输出完整的对话框
            if (endIndex == -1)
            {
                // Types the whole text from the start, one visible character per step.
                string type = "";
                for (int i = 0; i < text.Length; i++)
                {
                    if (transform == null || !transform.Find("Title").gameObject.activeSelf || Config == null || text != Config.EventContent)
                    {
                        return;
                    }


                    if (text[i] == '★' || text[i] == '■')
                    {
                        continue;
                    }


                    if (loading)
                    {
                        if (text[i] == '】')
                        {
                            RunManager.Instance.AnimOnPoint(loadingName, transform.position + new Vector3(0, 0, -0.5f));
                            loadingName = "";
                            loading = false;
                            continue;
                        }
                        else
                        {
                            loadingName += text[i];
                            continue;
                        }
                    }

                    if (text[i] == '【')
                    {
                        loading = true;
                        continue;
                    }

                    type += text[i];

                    Managers.LanguageUtils.TextMeshChange(textMesh, type);

                    switch (GameManager.Instance.CurLanguage)
                    {
                        // 中日韩文字逐字显示较慢
                        case GameManager.Language.日语:
                        case GameManager.Language.繁体中文:
                        case GameManager.Language.简体中文:
                        case GameManager.Language.韩语:
                            await TaskHelper.Wait(Mathf.Min(0.03f, delay / text.Length));
                            break;
                        default:
                            await TaskHelper.Wait(Mathf.Min(0.001f, delay / (3 * text.Length)));
                            break;
                    }
                }
            }
            else
            {
                // 按分段序号确定显示的范围
                int startIdx = 0, endIdx = text.Length;
                // Stage 1 types [0, startFrom), stage 2 types (startFrom, endIndex), and stage 3
                // types from endIndex + 1 to the end. With no ★, stage 1 types nothing and stage 2
                // starts from 0.
                if (idx == 1) endIdx = startFrom;
                else if (idx == 2)
                {
                    startIdx = startFrom + 1;
                    endIdx = endIndex; 
                }
                else startIdx = endIndex + 1;
                // The prefix restores the text already shown, so each stage continues it. For
                // "abc★de■fg", stage 2 starts from "abc" and types "de", and stage 3 starts from
                // "abc★de" stripped to "abcde" and types "fg".
                string new_text = startIdx >= 1 ? text.Substring(0, startIdx - 1) : "";

                // 去掉【】中的内容
                if (new_text.Contains('【'))
                {
                    // Drops each 【…】 section from the prefix: "x【anim】y" splits into ["x",
                    // "anim】y"] and becomes "xy".
                    string[] splitResult = new_text.Split('【');
                    new_text = "";
                    for (int i = 0; i < splitResult.Length; i++)
                    {
                        if (splitResult[i].Contains('】')) new_text += splitResult[i].Split('】')[1];
                        else new_text += splitResult[i];
                    }
                }

                if (new_text.Any(ch => ch == '★'))
                {
                    new_text = new_text.Replace("★", "");
                }
                if (new_text.Any(ch => ch == '■'))
                {
                    new_text = new_text.Replace("■", "");
                }



                for (int i = startIdx; i < endIdx; i++)
                {
                    // Typing stops as soon as the title is hidden, the config is gone, or Id has
                    // moved on so that EventContent no longer matches the text being typed.
                    if (transform == null || !transform.Find("Title").gameObject.activeSelf || Config == null || text != Config.EventContent)
                    {
                        return;
                    }

                    if (text[i] == '★' || text[i] == '■')
                    {
                        continue;
                    }

                    if (loading)
                    {
                        if (text[i] == '】')
                        {
                            RunManager.Instance.AnimOnPoint(loadingName, transform.position + new Vector3(0, 0, -0.5f));
                            loadingName = "";
                            loading = false;
                            continue;
                        }
                        else
                        {
                            loadingName += text[i];
                            continue;
                        }
                    }

                    if (text[i] == '【')
                    {
                        loading = true;
                        continue;
                    }

                    new_text += text[i];
                    Managers.LanguageUtils.TextMeshChange(textMesh, new_text);
                    // Chinese, Japanese and Korean text waits min(0.03, delay/length) per
                    // character; with delay 1 and 100 characters that is 0.01 s. Other languages
                    // wait min(0.001, delay/(3·length)).
                    switch (GameManager.Instance.CurLanguage)
                    {
                        // 中日韩文字逐字显示较慢
                        case GameManager.Language.日语:
                        case GameManager.Language.繁体中文:
                        case GameManager.Language.简体中文:
                        case GameManager.Language.韩语:
                            await TaskHelper.Wait(Mathf.Min(0.03f, delay / text.Length));
                            break;
                        default:
                            await TaskHelper.Wait(Mathf.Min(0.001f, delay / (3 * text.Length)));
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// 改变图片
        /// </summary>
        /// <param name="picName"></param>
        /// <param name="needDissolve"></param>
        public async void ChangeGraph(string picName, bool needDissolve)
        {
            // Waits once before any change, so the first step of the picture change runs after the
            // method has returned to its caller.
            await TaskHelper.Wait(0);
            if (needDissolve)
            {
                if (GraphCopy != null)
                {
                    Destroy(GraphCopy);
                    GraphCopy = null;
                    // If a fade is still running, its copy is removed and the counter moves on, so
                    // the older call's end-of-fade cleanup skips the new copy.
                    GraphCnt++;
                }
                int curCnt = GraphCnt;
                // The old picture is copied slightly in front (z -0.01) and faded out. After 0.1 s
                // the real picture swaps sprite and fades in, and the copy is destroyed 0.9 s
                // later.
                GraphCopy = Instantiate(transform.Find("事件图").Find("Graph").gameObject, transform.Find("事件图").Find("Graph").transform.position + new Vector3(0, 0, -0.01f), Quaternion.identity, transform.Find("事件图"));
                GraphCopy.GetComponent<Anim_FadeOut>().FadeOut(true);
                await TaskHelper.Wait(0.1f);
                transform.Find("事件图").Find("Graph").GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite("EventPictures/"+picName);
                transform.Find("事件图").Find("Graph").GetComponent<Anim_FadeIn>().FadeIn();
                await TaskHelper.Wait(0.9f);
                if (GraphCopy != null && curCnt == GraphCnt)
                {
                    Destroy(GraphCopy);
                    GraphCopy = null;
                }
            }
            else
            {
                // Without a dissolve the sprite is swapped at once, loaded through Resources.Load
                // and not through ResHelper.GetSkillSprite.
                transform.Find("事件图").Find("Graph").GetComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>("EventPictures/"+picName);
            }
        }
    }
}
