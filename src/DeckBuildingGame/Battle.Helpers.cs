/*
 * Lays out the hand cards on screen, creates card objects from config, keeps the pile counters and
 * pile display in step, and runs the battle's dialogue, turn banner, cost pulse and summon-release
 * flows. GetHandPosition and GetHandRotation give each hand slot its place and tilt from the card
 * count, a gap and the hovered card. CreateCard builds cards by reflection through InitCardType
 * and can hand back a "爪击" card in place of the requested one. ShowDialogue filters dialogue
 * config through IsValidDialog, then uses a probability roll to choose one line and its
 * follow-ups. StartSummonRelease, CheckSummonRelease and EndSummonRelease share a completion
 * source and a list of die tasks, so they must run in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DeckBuildingGame;
using DG.Tweening;
using TMPro;
using Managers;
using UnityEngine;
using UnityEngine.InputSystem;
using Spine.Unity;

namespace DeckBuildingGame
{
    public partial class Battle : MonoBehaviour
    {
        /// <summary>
        /// 计算手牌位置
        /// </summary>
        /// <param name="index">位置下标，范围在[0，总数-1]</param>
        /// <param name="curHands">当前总数</param>
        /// <param name="gapNum">出现间隙的卡牌下标</param>
        /// <param name="change">变化类型的手牌展开</param>
        /// <param name="gapMax">间隙数量之和</param>
        /// <returns></returns>
        public UnityEngine.Vector3 GetHandPosition(int index, int curHands, int gapNum = 0, bool change = false, int gapMax = 0)
        {
            // More than ten cards is not laid out: every slot falls back to the world origin.
            if (curHands > 10)
            {
                return UnityEngine.Vector3.zero;
            }

            UnityEngine.Vector3 cardSize = CardSize;
            // 选牌界面的手牌位置较靠前
            float z = PlayerState == BattleState.Select ? -15.1f - index : 10 - index;
            // The depth from the camera to the card plane is measured so that viewport point (0.5,
            // 0.5) maps to the screen's horizontal centre at that depth; only x is kept from it.
            float planeZ = UnityEngine.Camera.main.transform.position.z;
            float distance = UnityEngine.Mathf.Abs(z - planeZ);
            UnityEngine.Vector3 position = UnityEngine.Camera.main.ViewportToWorldPoint(new(0.5f, 0.5f, distance));
            position.y = -4.646f;
            position.z = z;
            float animDiversity = 1; // 增减卡牌展示动画弧度（值越大展开弧度越大）
            if (change)
            {
                // In change mode the spread factor shrinks as the hand grows: 2 cards give
                // (26+30)/56 = 1, 5 cards give 95/140 ≈ 0.68, so changing hands pack tighter.
                animDiversity = (13 * curHands + 30) * 1.0f / (28 * curHands);
            }
            // Offset is half the total span minus this slot's distance from the left, so the hand
            // is centred. With 5 cards, factor 1 and no gaps, slot 0 gets x -= 2 card widths
            // (times handXRate), slot 2 gets 0 and slot 4 gets x += 2 widths. A gap adds half a
            // width to the span and to each slot past it.
            position.x -= this.handXRate * cardSize.x * (((curHands - 1) * animDiversity + 0.5f * gapMax * (1 / animDiversity)) / 2 - (index * animDiversity + 0.5f * gapNum * (1 / animDiversity)));

            if (change == false && curHands > 6)
            {
                // Hands of 7 to 10 cards drop their outer cards into an arc, by |k|^1.5 steps from
                // the middle. With 8 cards k runs 3,2,1,0,0,-1,-2,-3, so the two middle cards stay
                // level and the ends drop by about 5.2 steps; with 7 cards only slot 3 stays
                // level.
                position.y -= this.handYRate * cardSize.y * UnityEngine.Mathf.Pow(
                    UnityEngine.Mathf.Abs(curHands % 2 == 0 && index < curHands / 2 ? curHands / 2 - index - 1
                    : curHands / 2 - index), 1.5f);
            }

            if (this.HoverHand != null)
            {
                // The hovered card is looked up in this.Hand, so the hover effects only match when
                // index counts the same list.
                int hoverIndex = this.Hand.IndexOf(this.HoverHand);
                if (hoverIndex == index)
                {
                    // The hovered card jumps in front of its neighbours (z -25 while selecting, -5
                    // otherwise) and rises to a fixed height that depends on the card height.
                    position.z = PlayerState == BattleState.Select ? -25 : -5;
                    position.y = -5.4f + cardSize.y * 1.3f / 2 - 0.07f; 
                }
                // 悬浮手牌右侧手牌
                else if (hoverIndex != -1)
                {
                    // The other cards move away from the hovered one, and nearer cards move more.
                    // With the hover at slot 3, slot 2 moves 0.2 widths left, slot 1 moves 0.1
                    // left and slot 4 moves 0.2 right.
                    position.x -= 0.2f * cardSize.x / UnityEngine.Mathf.Pow(hoverIndex - index, 1);
                }
            }

            return position;
        }

        /// <summary>
        /// 计算手牌旋转
        /// </summary>
        /// <param name="index">位置下标，范围在[0，总数-1]</param>
        /// <param name="curHands">当前总数</param>
        /// <param name="gapNum">出现间隙的卡牌下标</param>
        /// <param name="change">变化类型的手牌展开</param>
        /// <param name="gapMax">间隙数量之和</param>
        /// <returns></returns>
        public UnityEngine.Quaternion GetHandRotation(int index, int curHands, int gapNum = 0, bool change = false, int gapMax = 0)
        {
            // No tilt for hands over ten cards, for the hovered card, and for normal hands of six
            // or fewer; change mode never tilts at all.
            if (curHands > 10 || (this.HoverHand != null && this.Hand.IndexOf(this.HoverHand) == index) || (change == false && curHands < 7))
            {
                return UnityEngine.Quaternion.identity;
            }

            if (change == false)
            {
                // The tilt step k counts from the middle: 7 cards give 3..−3 with slot 3 flat, and
                // 8 cards give 4,3,2,1,−1,−2,−3,−4, so an even hand has no flat card.
                return UnityEngine.Quaternion.Euler(0, 0, this.handZAngle * (curHands % 2 == 0 && index >= curHands / 2 ? curHands / 2 - index - 1 : curHands / 2 - index));
            }
            return UnityEngine.Quaternion.identity;
        }


        /// <summary>
        /// Returns null when cardId has no Card_ config. Otherwise it returns either the new card
        /// or a "爪击" card wrapping it.
        /// </summary>
        public static Card CreateCard(string cardId, bool isForHand = false)
        {
            var cardConfig = DataManager.Instance.Get<Card_>(cardId);
            if (cardConfig == null)
            {
                return null;
            }
            // The concrete Card subclass comes from the config's Type string; see InitCardType.
            var card = InitCardType(cardConfig.Type);
            card.Id = cardId;
            card.OldCard = null;
            if (isForHand)
            {
                // Only cards meant for the hand remember their own id in OneMoreTimeId.
                card.OneMoreTimeId = cardId;
            }

            //若打出到手牌的非真身非底牌卡牌，且玩家有龙，以爪击代替
            if (isForHand && RunManager.Instance != null && !KeywordHelper.HasKeyword(cardConfig.Keyword, "真身")
                && !KeywordHelper.HasKeyword(cardConfig.Keyword, "底牌") && RunManager.Instance.Player != null
                && RunManager.Instance.Player.GetBuff("龙") != null)
            {
                var newCardConfig = DataManager.Instance.Get<Card_>("爪击");
                var newCard = InitCardType(newCardConfig.Type);
                newCard.Id = newCardConfig.id;
                // The substitute keeps the card it replaces in OldCard, and the substitute's own
                // OneMoreTimeId is left unset.
                newCard.OldCard = card;
                return newCard;
            }

            return card;
        }

        /// <summary>
        /// Same flow as the string overload, but the card's state comes from info via InitFromInfo
        /// before the "爪击" check runs.
        /// </summary>
        public static Card CreateCard(CardInfo info, bool isForHand = false)
        {
            var cardConfig = DataManager.Instance.Get<Card_>(info.Id);
            if (cardConfig == null)
            {
                return null;
            }
            var card = InitCardType(cardConfig.Type);
            card.InitFromInfo(info);
            card.OldCard = null;
            if (isForHand)
            {
                card.OneMoreTimeId = info.Id;
            }

            //若打出到手牌的非真身非底牌卡牌，且玩家有龙，以爪击代替
            if (isForHand && RunManager.Instance != null && !KeywordHelper.HasKeyword(cardConfig.Keyword, "真身") && !KeywordHelper.HasKeyword(cardConfig.Keyword, "底牌")
                    && RunManager.Instance.Player != null && RunManager.Instance.Player.GetBuff("龙") != null)
            {
                var newCardConfig = DataManager.Instance.Get<Card_>("爪击");
                var newCard = InitCardType(newCardConfig.Type);
                newCard.Id = newCardConfig.id;
                newCard.OldCard = card;
                return newCard;
            }

            return card;
        }

        public static Card InitCardType(string type)
        {
            // Reflection builds "DeckBuildingGame." plus the name that TypeHelper.CardName maps
            // from type; the 'as' cast gives null when the instance is not a Card.
            var card = (typeof(Battle).Assembly).CreateInstance("DeckBuildingGame." + TypeHelper.CardName(type));
            return card as Card;
        }


        /// <summary>
        /// 刷新卡堆计数
        /// </summary>
        public void RefreshPileCnt()
        {
            // Writes the draw, discard and exhaust pile sizes and the run's deck size into their
            // counter texts. Call it after any pile changes.
            DrawCntText.text = DrawPile.Count.ToString();
            DiscardCntText.text = DiscardPile.Count.ToString();
            ExhaustCntText.text = ExhaustPile.Count.ToString();
            RunManager.Instance.DeckCntText.text = RunManager.Instance.Deck.Count.ToString();
        }

        /// <summary>
        /// Adds item at a random position in pile. A pile holding a "底牌" card keeps its last card
        /// in last place.
        /// </summary>
        public void RandomAdd(List<CardInfo> pile, CardInfo item)
        {
            int cnt = 0;
            if (pile.Any(ci => KeywordHelper.HasKeyword(ci, "底牌")))
            {
                // The item is placed just before whatever card is last; the code does not look up
                // where the "底牌" card actually sits.
                pile.Insert(pile.Count - 1, item);
                if (pile.Count <= 2) return;//次卡牌堆有两张卡及以下，且含有底牌的时候，是插入到倒数第二张卡里面
                // From here on cnt -1 makes the swap and the random range leave the last card out.
                // Example: [A, B, D] becomes [A, B, X, D], then X at index 2 trades places with
                // index Utils.随机数(0, 3).
                cnt = -1;//当次卡牌堆拥有两张卡及以上，且含有底牌的时候，插入到倒数第二张卡与倒数第三张卡之间，然后随机交换底牌 
            }
            else
            {
                pile.Add(item);
            }
            // Without "底牌" the item sits at the end and trades places with a random index over the
            // whole pile; a one-card pile swaps the item with itself.
            int id = Utils.随机数(0, pile.Count + cnt);
            (pile[pile.Count - 1 + cnt], pile[id]) = (pile[id], pile[pile.Count - 1 + cnt]);//新加入的牌随机和一张牌交换位置
        }

        /// <summary>
        /// 九头蛇血量同步到所有其他九头蛇身上
        /// </summary>
        public async Task HydraProperty(Enemy hydra)
        {
            // Copies the given hydra's current HP, max HP and armor onto every other enemy whose
            // Id contains "九头蛇". The HP view is refreshed, one awaited call at a time, only for
            // enemies whose Id is exactly "九头蛇", the source included.
            foreach (var enemy in Enemies)
            {
                if (enemy != hydra && enemy.Id.Contains("九头蛇"))
                {
                    enemy.CurHp = hydra.CurHp;
                    enemy.MaxHp = hydra.MaxHp;
                    enemy.CurArmor = hydra.CurArmor;
                }
                if (enemy.Id == "九头蛇")
                    await enemy.UnitView.UpdateHp();
            }
        }

        public async Task SwitchEnemy(Unit lhs, Unit rhs, float delay, bool isClockWise)
        {
            // Both start positions are read before either animation starts, so each unit heads for
            // the other's original spot; the two moves run at the same time.
            var lhsPos = lhs.UnitView.transform.position;
            var rhsPos = rhs.UnitView.transform.position;
            await Task.WhenAll(new List<Task> { lhs.UnitView.CircleTo(rhsPos, delay, isClockWise, oldPos: true), rhs.UnitView.CircleTo(lhsPos, delay, isClockWise, oldPos: true) });
        }

        public async Task CircleEnemy(float delay, bool isClockWise)
        {
            // Positions are snapshotted first, and each enemy moves to the next enemy's slot.
            // Adding Count before the modulo keeps the index non-negative. With 3 enemies: 0→slot
            // 1, 1→slot 2, 2→slot 0.
            var posList = Enemies.Select(enemy => enemy.UnitView.transform.position).ToList();
            await Task.WhenAll(Enemies.Select(enemy =>
                enemy.UnitView.CircleTo(posList[(Enemies.IndexOf(enemy) + 1 + Enemies.Count) % Enemies.Count], delay, isClockWise, oldPos: true)).ToList());
            foreach (var enemy in Enemies)
            {
                // After the moves finish, OldPosition is updated to the slot each enemy moved
                // into, so later return-to-position moves use the new layout.
                enemy.UnitView.OldPosition = posList[(Enemies.IndexOf(enemy) + 1 + Enemies.Count) % Enemies.Count];
            }
        }

        /// <summary>
        /// Draw count is base DrawCnt, minus the stack of the player's "麻痹" buff, plus DrawCntInc,
        /// plus one per 9 battle wins when SoulReaping is on, never below 0. Example: 5 − 2 + 1 +
        /// 20/9 (= 2) gives 6. There is no await inside, so the task is already complete when
        /// returned.
        /// </summary>
        public async Task<int> GetDrawCnt()
        {
            // 特殊抽牌
            return Mathf.Max(DrawCnt + (Player.GetBuff("麻痹") != null ? -Player.GetBuff("麻痹").Stack : 0) + DrawCntInc
                + (RunManager.Instance.SoulReaping ? RunManager.Instance.BattleWinCnt / 9 : 0), 0);
        }

        public async Task ShowDialogue(string content = "", string timing = "", Unit source = null)
        {
            // An empty content means "pick a configured dialogue for this timing"; non-empty
            // content is shown straight away as the player's line.
            if (string.IsNullOrEmpty(content))
            {
                // The CloseDialogue setting turns off only the configured dialogues, not the
                // custom content branch.
                if (GameManager.Instance.CloseDialogue) return;
                // 当前场上存在的单位
                var unitList = new List<Unit> { Player };
                unitList.AddRange(Summons);
                unitList.AddRange(Enemies);
                // 挑选出所有符合触发条件的对话（且单位存在）
                var allDialogueList = DataManager.Instance.GetAll<Dialogue_>().ToList();
                // With a source, only that unit's dialogues can pass; otherwise the player,
                // summons and enemies on the field all count.
                var validDialogueList = allDialogueList.Where(d => IsValidDialog(d, timing, source != null ? new() { source }: unitList)).ToList();//没有来源，就在当前场上存在的所有单位中挑选对话
                                                                                                                                                                    //优先对BOSS1对话进行判断
                var timingIdList = new List<string>();
                // Timing ids to try, in priority order. A battle-start timing tries "战斗开始BOSS"
                // before the timing itself; a card-use timing is reduced to "使用牌".
                if (timing.Contains("使用牌"))
                {
                    timingIdList.Add("使用牌");
                }
                else if (timing.Contains("战斗开始"))
                {
                    timingIdList.Add("战斗开始BOSS");
                    timingIdList.Add(timing);
                }
                else
                {
                    timingIdList.Add(timing);
                }
                // One roll is shared by every candidate timing. Example: a roll of 0.4 skips a
                // timing whose Prob is 0.3 and takes the next one whose Prob is 0.5. A timing is
                // only tried if some valid dialogue mentions it.
                float prob = UnityEngine.Random.Range(0f, 1f);
                DialogueTiming_ validConfig = null;
                foreach (var timingID in timingIdList)
                {
                    if (validDialogueList.Any(d => d.Timing.Contains(timingID)))
                    {

                        var config = DataManager.Instance.Get<DialogueTiming_>(timingID);
                        Debug.Log("prob is: " + prob.ToString() + "config is: " + config.Prob.ToString() + "timing is: " + timingID);
                        if (prob < config.Prob)
                        {
                            validConfig = config;
                            break;
                        }
                    }

                }
                // When no timing passes its roll, nothing is shown.
                if (validConfig != null)//如果之前通过优先列表中得到了一个可用值，就换对话池，否则继续用原对话池
                {
                    validDialogueList = validDialogueList.Where(d => d.Timing.Contains(validConfig.id)).ToList();//根据可用的timing过滤对话（包含型 "使绿水职" 包含 "绿水职"）
                    // Each remaining dialogue then passes its own Prob roll, and one survivor is
                    // picked at random; if none survive, nothing is shown.
                    var sucVList = validDialogueList.Where(dialogConfig => Utils.随机数(0f, 1f) < dialogConfig.Prob).ToList();
                    if (sucVList.Count > 0)
                    {
                        var rand = sucVList[Utils.随机数(0, sucVList.Count)];

                        string str = DataManager.GetTextForCurLangById(rand.Text);
                        if (source != null)
                        {
                            await source.UnitView.ShowDialogue(str, rand);
                        }
                        else
                        {
                            if (rand.Unit.Contains("通用"))
                            {
                                // "主角通用" lines are spoken by the player and "敌人通用" lines by the
                                // first enemy; other values containing "通用" show nothing.
                                switch (rand.Unit)
                                {
                                    case "主角通用":
                                        await Player.UnitView.ShowDialogue(str, rand);
                                        break;
                                    case "敌人通用":
                                        await Enemies[0].UnitView.ShowDialogue(str, rand);
                                        break;
                                    default:
                                        break;
                                }
                            }
                            else if (unitList.Any(u => u.Id == rand.Unit))
                            {
                                await unitList.First(u => u.Id == rand.Unit).UnitView.ShowDialogue(str, rand);
                            }
                        }

                        // 检查随机出的对话是否具有连锁
                        var idx = allDialogueList.IndexOf(rand);
                        // Follow-up lines are the entries directly after the chosen one in the
                        // GetAll order whose Timing is "接上边的". They play 0.3 s apart and stop at
                        // the first one whose unit is not on the field.
                        while (idx < allDialogueList.Count - 1 && allDialogueList[idx + 1].Timing == "接上边的")
                        {
                            if (!unitList.Any(u => u.Id == allDialogueList[idx + 1].Unit))
                            {
                                break;
                            }
                            await TaskHelper.Wait(0.3f);
                            var unitView = unitList.FirstOrDefault(u => u.Id == allDialogueList[idx + 1].Unit);
                            if (unitView != null && unitView.UnitView != null)
                            {
                                await unitView.UnitView.ShowDialogue(DataManager.GetTextForCurLangById(allDialogueList[idx + 1].Text), allDialogueList[idx + 1]);
                            }
                            idx++;
                        }
                    }
                }
            }
            else
            {
                // 播放自定义对话，比如选牌之类的
                await Player.UnitView.ShowDialogue(DataManager.GetTextForCurLangById(content));
            }
        }


        /// <summary>
        /// A config with an empty Timing always passes. Otherwise its unit must be among
        /// validUnitList and its timing conditions must match; the card-use branch also rolls a
        /// random chance, so repeated calls can give different answers.
        /// </summary>
        public bool IsValidDialog(Dialogue_ config, string timing, List<Unit> validUnitList)
        {

            // 1. 检查触发时间是否匹配
            if (!string.IsNullOrEmpty(config.Timing))
            {

                // 2. 检查单位是否存在
                if (config.Unit.Contains("通用"))
                {
                    switch (config.Unit)
                    {
                        case "主角通用":
                            // "主角通用" needs the player in the list, and "敌人通用" needs at least one
                            // current enemy in it.
                            if (validUnitList.All(u => u!= Player))
                            {
                                return false;
                            }
                            break;
                        case "敌人通用":
                            if (!validUnitList.Any(u => Enemies != null && Enemies.Contains(u)))
                            {
                                return false;
                            }
                            break;
                    }
                }
                else if (validUnitList.All(u => u.Id != config.Unit))
                {
                    // A named unit must match some unit's Id exactly.
                    return false;
                }

                // 3. 检查触发时间的具体条件（如战斗开始时针对哪个英雄/敌人）
                if (config.Timing.Contains("战斗开始小怪，") || config.Timing.Contains("战斗开始BOSS，"))
                {
                    // 假设 timing 参数传入的是 "战斗开始"
                    if (!config.Timing.Contains(timing)) return false;

                    // 解析特殊条件的时机
                    var parts = config.Timing.Split('，');
                    // Battle-start timings are split on the full-width comma and need at least
                    // three parts: a prefix, a hero part and an enemy part.
                    if (parts.Length < 3) return false; // 格式错

                    // 3.1 验证英雄条件
                    if (parts[1] != RunManager.Instance.HeroColor && parts[1] != "通用") return false;

                    // 3.2 验证敌人条件
                    if (parts[2].Contains("单位"))
                    {
                        // 提取具体敌人名，如 "单位赫德拉"→ "赫德拉"
                        string specificEnemy = parts[2].Substring(2);
                        // The enemy part minus its first two characters must equal the Id of an
                        // enemy on the field.
                        if (Enemies.All(e => specificEnemy != e.Id)) return false;
                    }
                    else// 通用怪物
                    {
                        // A battle-start timing without "单位" must name Config.Monster1 exactly.
                        if (parts[2] != Config.Monster1) return false;
                    }
                }
                else if (config.Timing.Contains("使用牌"))
                {
                    if (!config.Timing.Contains(timing)) return false;
                    // 解析特殊条件的时机
                    var parts = config.Timing.Split('，');
                    Debug.Log("Dialogue timing string is: " + parts[parts.Length - 1]);
                    var colorAndPercent = parts[parts.Length - 1];
                    // The last comma part ends in a percent sign: that sign is dropped and the
                    // rest is parsed as an integer and divided by 100, so a trailing "35%" gives
                    // 0.35. A non-numeric remainder makes int.Parse throw.
                    float Prob = int.Parse(colorAndPercent.Substring(0, colorAndPercent.Length - 1)) / 100.00f;
                    Debug.Log("timing " + timing + " 's prob is: " + Prob.ToString());
                    // This roll is separate from the shared roll in ShowDialogue, so a card-use
                    // dialogue must pass both.
                    if (Utils.随机数(0f, 1f) >= Prob) return false;
                }// 4. 其他特殊触发条件（如"死亡时""攻击时"等）可继续扩展
                else if (string.IsNullOrEmpty(config.Timing) || !config.Timing.Contains(timing))
                {
                    // All other timings only need to contain the timing passed in, as a substring.
                    return false;
                }

            }
            return true;
        }

        public async void ShowTurnBanner()
        {
            // Any banner still on screen goes back to the pool first, so only one turn banner is
            // shown at a time.
            ClearTurnBanner();
            TurnBannerObj = ObjectPoolManager.Instance.GetObject("UI", "TurnBanner");
            var alphaCtrl = TurnBannerObj.GetComponent<AlphaController>();
            // Chinese, Traditional Chinese and Japanese show the label before a Chinese numeral;
            // Korean puts the number before the label; the listed European languages show the
            // label and then the number. Other languages leave the text as the pooled object had
            // it.
            switch (GameManager.Instance.CurLanguage)
            {
                case GameManager.Language.中文:
                case GameManager.Language.繁体中文:
                case GameManager.Language.日语:
                    TurnBannerObj.transform.Find("Text").gameObject.SetActive(true);
                    LanguageUtils.TextMeshChange(TurnBannerObj.transform.Find("Text").GetComponent<TextMeshPro>(), DataManager.GetTextForCurLangById("回合 ") + StringHelper.ChineseNumber(TurnCnt + 1));
                    break;
                case GameManager.Language.韩语:
                    TurnBannerObj.transform.Find("Text").gameObject.SetActive(true);
                    LanguageUtils.TextMeshChange(TurnBannerObj.transform.Find("Text").GetComponent<TextMeshPro>(), StringHelper.EnglishNumber(TurnCnt + 1) + " "
                     + DataManager.GetTextForCurLangById("回合 "));
                    break;
                case GameManager.Language.英语:
                case GameManager.Language.俄语:
                case GameManager.Language.德语:
                case GameManager.Language.法语:
                case GameManager.Language.西班牙语:
                    TurnBannerObj.transform.Find("Text").gameObject.SetActive(true);
                    LanguageUtils.TextMeshChange(TurnBannerObj.transform.Find("Text").GetComponent<TextMeshPro>(), DataManager.GetTextForCurLangById("回合 ")
                        + StringHelper.EnglishNumber(TurnCnt + 1));
                    break;
                default:
                    break;
            }
            // Fade in, hold 0.55 s, fade out, then return the object to the pool. As an async void
            // method, callers cannot await or catch it.
            await alphaCtrl.FadeTo(1f, 5f);
            await TaskHelper.Wait(0.55f); // 让对面那个弹窗先走
            if (alphaCtrl != null)
            {
                await alphaCtrl.FadeTo(0f, 3f);
            }
            ClearTurnBanner();
        }

        public void ClearTurnBanner()
        {
            if (TurnBannerObj != null)
            {
                ObjectPoolManager.Instance.ReleaseObject(TurnBannerObj);
                TurnBannerObj = null;
            }
        }

        /// <summary>
        /// 任意UI buff能量变化缩放动画
        /// </summary>
        public async void ChangeCostScale(GameObject obj, float scale, float delay = 0.0f)
        {
            // 打断不完整动画
            if (CurrentCostScaler != null)
            {
                // A new call kills the running scale tween, so the pulses never stack.
                CurrentCostScaler.Kill();
                CurrentCostScaler = null;
            }

            Vector3 startSca = obj.transform.localScale;
            // First half: over delay/2 the scale moves from its current value to a uniform scale.
            // Example: delay 0.4 and scale 1.2 grow to 1.2 in 0.2 s.
            CurrentCostScaler = DOTween.To(() => 0f, (float r) =>
            {
                obj.transform.localScale = startSca + r * (new Vector3(scale, scale, scale) - startSca);
            }, 1f, delay / 2.0f).SetEase(Ease.OutExpo); ;
            await TaskHelper.Wait(CurrentCostScaler);
            CurrentCostScaler = null;

            await TaskHelper.Wait(0.1f);
            // If another call started a tween during the 0.1 s hold, this call stops here and
            // leaves the object to it.
            if (CurrentCostScaler != null)
            {
                return;
            }

            // Second half: over the full delay the scale goes from scale back to exactly one,
            // whatever it started at. This tween is not awaited but stays in CurrentCostScaler, so
            // a later call can kill it.
            CurrentCostScaler = DOTween.To(() => 0f, (float r) =>
            {
                obj.transform.localScale = new Vector3(scale, scale, scale) + r * (Vector3.one - new Vector3(scale, scale, scale));
            }, 1f, delay).SetEase(Ease.OutExpo);
        }

        public async void ShowPile()
        {
            // 避免查看卡堆之后玩家还能移动手牌
            PlayerState = BattleState.View;
            // 确保动画播放完
            await TaskHelper.Wait(0.5f);
            // 把3个卡堆推向最前
            if (DrawCntText.transform.parent.position.z >= -15f)
            {
                // The -15 check keeps a pile that is already forward from moving another 60 units;
                // each pile moves from its stored old position, not from where it is now.
                DrawCntText.transform.parent.position = DrawOldPosition + new Vector3(0, 0, -60);
            }

            if (DiscardCntText.transform.parent.position.z >= -15f)
            {
                DiscardCntText.transform.parent.position = DiscardOldPosition + new Vector3(0, 0, -60);
            }

            if (ExhaustCntText.transform.parent.position.z >= -15f)
            {
                ExhaustCntText.transform.parent.position = ExhaustOldPosition + new Vector3(0, 0, -60);
            }
        }

        public void HidePile()
        {
            // 结束查看
            PlayerState = BattleState.Normal;
            // 把卡堆退回
            if (DrawCntText.transform.parent.position.z < -15f)
            {
                // Coming back, each forward pile turns off its "Glow" child if it has one and
                // snaps back to its stored old position.
                if (DrawCntText.transform.parent.Find("Glow") != null)
                {
                    DrawCntText.transform.parent.Find("Glow").gameObject.SetActive(false);
                }
                DrawCntText.transform.parent.position = DrawOldPosition;
            }

            if (DiscardCntText.transform.parent.position.z < -15f)
            {
                if (DiscardCntText.transform.parent.Find("Glow") != null)
                {
                    DiscardCntText.transform.parent.Find("Glow").gameObject.SetActive(false);
                }
                DiscardCntText.transform.parent.position = DiscardOldPosition;
            }

            if (ExhaustCntText.transform.parent.position.z < -15f)
            {
                if (ExhaustCntText.transform.parent.Find("Glow") != null)
                {
                    ExhaustCntText.transform.parent.Find("Glow").gameObject.SetActive(false);
                }
                ExhaustCntText.transform.parent.position = ExhaustOldPosition;
            }
        }

        /// <summary>
        /// 是否正在显示东西（是内存上的，不是计算出来的）
        /// </summary>
        public bool IsInDisplay()
        {
            // True while any talent, relic, deck or settings panel, or the bottom UI, is open, as
            // read from each flag.
            return TalentManager.Instance.IsShowed || RelicManager.Instance.isShowed ||
                   DisplayManager.Instance.IsShowingDeck ||
                   SettingManager.Instance.IsShowed ||
                   IsShowingBottomUI;
        }
        public void ShowBottomSmoke()
        {

            BottomSmoke.SetActive(true);
        }
        public void HideBottomSmoke()
        {

            // Hiding fades the smoke out through its Anim_FadeOut instead of turning it off at
            // once.
            BottomSmoke.GetComponent<Anim_FadeOut>().FadeOut(true);
        }

        public void StartSummonRelease()
        {
            // Must be called before EndSummonRelease, which awaits the completion source created
            // here.
            summonsIndex = 0;
            GameManager.Instance.controllerState = GameManager.ControllerState.summonReleaseState;
            IsSummonReleaseComplete = new System.Threading.Tasks.TaskCompletionSource<bool>();
            SummonReleaseBanner.gameObject.SetActive(true);
            SummonDieTask = new();
            RefreshBannerText();
            IsSummonRelease = true;
            // The number of summons the player must release is the charm over the cap; for example
            // 5 charm against a cap of 3 needs 2 releases.
            SummonExtraCnt = CurCharm - CharmCap;
        }

        public async Task EndSummonRelease()
        {
            // Completes when CheckSummonRelease has taken enough summons or the battle has ended.
            // Then every death started in the meantime is awaited before control goes back to card
            // mode.
            await IsSummonReleaseComplete.Task;
            IsSummonReleaseComplete = null;
            await Task.WhenAll(SummonDieTask);           
            GameManager.Instance.controllerState = GameManager.ControllerState.cardState;
        }

        public void CheckSummonBanner()
        {
            // During a release the banner is handled by the release flow, so it is left as it is.
            if (IsSummonRelease)
            {
                return;
            }

            if (PlayerState != BattleState.Drag || Hand == null)
            {
                SummonReleaseBanner.gameObject.SetActive(false);
                return;
            }

            bool summonBannerFlag = false;
            bool drawCapBannerFlag = false;
            // The first dragged card carrying either tag decides the banner. On that card the
            // summon tag is checked before the hand-cap tag.
            foreach (var card in Hand)
            {
                if (card.CardView.RefreshState == CardView.CardRefreshState.Dragged && StringHelper.IsValidTag("显示召唤物格子", card.Config.Tag))
                {
                    summonBannerFlag = true;
                    break;
                }
                else if (card.CardView.RefreshState == CardView.CardRefreshState.Dragged && StringHelper.IsValidTag("显示手牌上限", card.Config.Tag))
                {
                    drawCapBannerFlag = true;
                    break;
                }
            }
            if (summonBannerFlag || drawCapBannerFlag)
            {
                if (summonBannerFlag)
                {
                    // The count turns red at or above the cap, for example 3/3.
                    SummonReleaseBanner.text = DataManager.GetTextForCurLangById("当前召唤物数量") + (CurCharm >= CharmCap ? " <color=\"red\">" : " <color=\"white\">") + CurCharm.ToString()
                        + "/" + CharmCap.ToString() + "</color>";
                }
                else
                {
                    SummonReleaseBanner.text = DataManager.GetTextForCurLangById("当前手牌数") + (Hand.Count >= DrawCap ? " <color=\"red\">" : " <color=\"white\">") + Hand.Count.ToString()
                        + "/" + DrawCap.ToString() + "</color>";
                }
                SummonReleaseBanner.gameObject.SetActive(true);
            }
            else
            {
                SummonReleaseBanner.gameObject.SetActive(false);
            }
        }

        public async void CheckSummonRelease()
        {
            if (!IsSummonRelease)//不处于召唤物释放状态，就不需要检验
            {
                return;
            }

            // Every summon's selection frame is hidden first; only the one under the cursor or
            // controller selection is shown again below.
            for (int i = Summons.Count - 1; i >= 0; i--)
            {
                Summons[i].UnitView.transform.Find("Frame").gameObject.SetActive(false);
            }

            // If the battle ends, the release finishes at once, so EndSummonRelease can stop
            // waiting.
            if (PlayerState == BattleState.End)
            {
                IsSummonRelease = false;
                IsSummonReleaseComplete.TrySetResult(true);
                return;
            }

            if (GameManager.Instance.ControllerInputMode && GameManager.Instance.controllerState == GameManager.ControllerState.summonReleaseState)
            {
                // With a controller, ControllerSelecting moves the index through Summons, and the
                // south button releases the selected summon.
                summonsIndex = this.ControllerSelecting(summonsIndex, Summons);
                var unitView = Summons[summonsIndex].UnitView.Unit;
                if (Summons.Contains(unitView))
                {
                    unitView.UnitView.transform.Find("Frame").gameObject.SetActive(true);
                    var color = unitView.UnitView.transform.Find("Frame").GetComponent<SpriteRenderer>().color;
                    color.a = 1;
                    unitView.UnitView.transform.Find("Frame").GetComponent<SpriteRenderer>().color = color;

                    if (Gamepad.current.buttonSouth.wasPressedThisFrame)
                    {
                        // At zero the release flag and banner are turned off before the death
                        // starts. The completion source is set only after the die task has been
                        // added, so EndSummonRelease's WhenAll includes it.
                        SummonExtraCnt--;
                        if (SummonExtraCnt == 0)
                        {
                            IsSummonRelease = false;
                            SummonReleaseBanner.gameObject.SetActive(false);
                        }
                        var dieTask = unitView.Die();
                        SummonDieTask.Add(dieTask);
                        if (SummonExtraCnt == 0)
                        {
                            IsSummonReleaseComplete.TrySetResult(true);
                        }
                        await dieTask;
                        RefreshBannerText();
                    }
                }
            }
            else
            {
                // With a mouse, a raycast on the "Summon" layer finds the summon under the cursor,
                // and a left click releases it in the same way.
                if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out var hit, Mathf.Infinity, LayerMask.GetMask("Summon")))
                {
                    var unitView = hit.collider.GetComponentInParent<UnitView>().Unit;
                    if (Summons.Contains(unitView))
                    {
                        unitView.UnitView.transform.Find("Frame").gameObject.SetActive(true);
                        var color = unitView.UnitView.transform.Find("Frame").GetComponent<SpriteRenderer>().color;
                        color.a = 1;
                        unitView.UnitView.transform.Find("Frame").GetComponent<SpriteRenderer>().color = color;

                        if (Input.GetKeyDown(KeyCode.Mouse0))
                        {
                            SummonExtraCnt--;
                            //销毁该召唤物
                            if (SummonExtraCnt == 0)
                            {
                                IsSummonRelease = false;
                                SummonReleaseBanner.gameObject.SetActive(false);
                            }
                            var dieTask = unitView.Die();
                            SummonDieTask.Add(dieTask);
                            if (SummonExtraCnt == 0)
                            {
                                IsSummonReleaseComplete.TrySetResult(true);
                            }
                            await dieTask;
                            RefreshBannerText();
                        }
                    }
                }
            }
        }

        public async Task RefreshSummonPos()
        {
            // Runs only when there are more summons than CharmCap or some summon has a slot at or
            // past the cap.
            if (!(Summons.Count > CharmCap || Summons.Any(t => t.summonPos >= CharmCap)))
            {
                return;
            }
            int index = 0;
            List<Task> SummonBackToPosList = new();
            foreach (var SummonPosition in SummonPositions)
            {
                // All placeholder colliders are turned on first; each slot that ends up occupied
                // then has its collider turned off again.
                SummonPosition.Find("Placeholder").GetComponent<BoxCollider>().enabled = true;
            }
            foreach (var summon in Summons)
            {
                // Summons are packed into slots 0, 1, 2… in list order. Example with cap 3 and
                // slots 0, 2, 3: the first stays, the second moves to 1 and the third to 2.
                if (summon.summonPos == index)
                {
                    SummonPositions[index].Find("Placeholder").GetComponent<BoxCollider>().enabled = false;
                    index++;
                    continue;
                }
                SummonPositions[index].Find("Placeholder").GetComponent<BoxCollider>().enabled = false;
                // A summon whose slot changes gets the new slot's position as OldPosition, and its
                // move back runs alongside the others; the method awaits all of them.
                summon.summonPos = index++;
                summon.UnitView.OldPosition = SummonPositions[summon.summonPos].position;
                var SummonBackToPosTask = SummonBackToPos(summon);
                SummonBackToPosList.Add(SummonBackToPosTask);
            }
            await Task.WhenAll(SummonBackToPosList);
        }
    }


}
