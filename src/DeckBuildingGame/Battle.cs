/*
 * Runs the battle's per-frame loop. Update first handles the developer-only keys and the cheat
 * console, and moves gamepad focus between the UI areas through GameManager.controllerState and a
 * shared coolDown timer. It then polls the Check* helpers and drains the CardsToUse queue one card
 * at a time. The queue is guarded by UseLocked, and the card being played is held in CardInUse.
 * When NullMinded is set after a card resolves, Update performs the whole end of turn itself: it
 * discards the hand, ends the skill cards, caps the cost and starts the next turn.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Threading.Tasks;
using System.Linq;
using Debug = UnityEngine.Debug;
using Sirenix.Utilities;
using DG.Tweening;
using Steamworks;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace DeckBuildingGame
{
    public partial class Battle : MonoBehaviour
    {
        /// <summary>
        /// Update is async void, so Unity calls it every frame and each call returns to Unity at
        /// its first unfinished await. The rest of that call resumes in a later frame while newer
        /// calls keep running, which is why the card queue at the end is guarded by UseLocked.
        /// </summary>
        private async void Update()
        {
            // Only for the hero "盗贼": the Ballista object is shown while the player has the buff
            // "弩箭机关". Otherwise FadeOut is called on it every frame.
            if (Player?.Id == "盗贼")
            {
                if (Ballista != null)
                {
                    if (Player.GetBuff("弩箭机关") != null)
                        Ballista.SetActive(true);
                    else
                        Ballista.GetComponent<Ballista>().FadeOut();
                }
            }

            // Counts CurCardUseTime down by frame time while it is positive. Once it reaches zero
            // or below it is pinned to -1. For example, 0.05 with 0.016-second frames goes 0.034,
            // 0.018, 0.002, -0.014, and is then set to -1.
            if (CurCardUseTime > 0)
            {
                CurCardUseTime -= Time.deltaTime;
            }

            if (CurCardUseTime <= 0.0f)
            {
                CurCardUseTime = -1f;
            }

            // 增加无状态药水
            if (PlayerState == BattleState.Normal && CanEndTurn && Input.GetKeyDown(KeyCode.K) && GameManager.Instance.开启开发者选项)
            {
                // Developer key K queues a single "全体秒杀" potion with no target, and only if one is
                // not already queued. The return skips the rest of this frame, queue processing
                // included, so the card is used on a later frame.
                if (!CardsToUse.Any(tpl => tpl.Item1.Id == "全体秒杀"))
                {
                    var card = CreateCard("全体秒杀", false);
                    card.Born();
                    card.IsPotion = true;
                    CardsToUse.Add(new System.Tuple<Card, Unit>(card, null));
                    return;
                }
            }
            // 通过战斗
            if (PlayerState == BattleState.Normal && CanEndTurn && Input.GetKeyDown(KeyCode.L) && GameManager.Instance.开启开发者选项)
            {
                // Developer key L wins the battle at once. Setting End and endState stops the
                // Normal-only branches and switches gamepad focus to the end screens.
                PlayerState = BattleState.End;
                GameManager.Instance.controllerState = GameManager.ControllerState.endState;
                // Ascension is only raised outside 自定义模式. A HeroIdx of -1 means the hero has no
                // slot in the built-in arrays, so the Mod dictionaries keyed by HeroId are used
                // instead. Both are raised only when level equals steps and steps is below 20. For
                // example, 5/5 becomes 6/6, 20/20 stays, and 3/5 stays.
                bool ifUnlockAscension = false;
                if (!RunManager.Instance.自定义模式)
                {
                    if (GameManager.Instance.HeroIdx() != -1)   
                    {
                        if (GameManager.Instance.AscensionLevels[GameManager.Instance.HeroIdx()] == GameManager.Instance.AscensionSteps[GameManager.Instance.HeroIdx()]
                            && GameManager.Instance.AscensionSteps[GameManager.Instance.HeroIdx()] < 20)
                        {
                            ifUnlockAscension = true;
                            GameManager.Instance.AscensionLevels[GameManager.Instance.HeroIdx()]++;
                            GameManager.Instance.AscensionSteps[GameManager.Instance.HeroIdx()]++;
                            SaveHelper.SaveProfile();
                        }
                    } else
                    {
                        if (GameManager.Instance.ModAscensionLevel[GameManager.Instance.HeroId] == GameManager.Instance.ModAscensionSteps[GameManager.Instance.HeroId]
                            && GameManager.Instance.ModAscensionSteps[GameManager.Instance.HeroId] < 20)
                        {
                            ifUnlockAscension = true;
                            GameManager.Instance.ModAscensionLevel[GameManager.Instance.HeroId]++;
                            GameManager.Instance.ModAscensionSteps[GameManager.Instance.HeroId]++;
                            SaveHelper.SaveProfile();
                        }
                    }
                    // The 700-point bonus is also given only outside 自定义模式.
                    RunManager.Instance.score += 700;
                }
                // In 联机模式 the current score is broadcast together with this player's 联机index.
                if (GameManager.Instance.联机模式)
                {
                    SteamManager.Instance.广播分数(RunManager.Instance.score, GameManager.Instance.联机index);
                }
                // UnlockStep is raised and the profile saved in every mode, even when the
                // ascension branch has already saved it.
                GameManager.Instance.UnlockStep += 1;
                SaveHelper.SaveProfile();
                // The summary panel is looked up by object name each time. It receives the
                // ascension-unlock flag, the battle config name and the stage count.
                GameObject.Find("SummaryPanel").GetComponent<SummaryController>().Show(true, true, ifUnlockAscension, Config.Name, RunManager.Instance.StageCnt);
                Debug.Log("is executed");
                // The saved run is abandoned after the summary is shown, so the win cannot be
                // resumed from a save.
                SaveHelper.AbandonRun();
            }
            // 通过关卡
            if (PlayerState == BattleState.Normal && CanEndTurn && Input.GetKeyDown(KeyCode.Semicolon) && GameManager.Instance.开启开发者选项)
            {
                // Developer key ";" clears the shop floor list and sets IsNextStage even when a
                // "全体秒杀" is already queued. In that case no second card is added.
                RoadMap.Instance.ShopFloorIdxList.Clear();
                RunManager.Instance.IsNextStage = true;
                if (CardsToUse.All(tpl => tpl.Item1.Id != "全体秒杀"))
                {
                    var card = CreateCard("全体秒杀", false);
                    // Each shop icon on the road map is hidden, its alpha is reset to fully
                    // opaque, and it is moved back to DefaultShopPos.
                    foreach (var shopIcon in RoadMap.Instance.ShopIcons)
                    {
                        if (shopIcon != null)
                        {
                            shopIcon.SetActive(false);
                            var spriteRenderer = shopIcon.GetComponent<SpriteRenderer>();
                            if (spriteRenderer != null)
                            {
                                var visibleColor = spriteRenderer.color;
                                visibleColor.a = 1f;
                                spriteRenderer.color = visibleColor;
                            }
                            shopIcon.transform.localPosition = RoadMap.Instance.DefaultShopPos.transform.localPosition;
                        }
                    }
                    card.Born();
                    card.IsPotion = true;
                    CardsToUse.Add(new System.Tuple<Card, Unit>(card, null));
                    return;
                }
            }
            //  时停
            if (Input.GetKeyDown(KeyCode.T) && GameManager.Instance.开启开发者选项)
            {
                // Toggles time between normal speed and 0.2 slow motion. The 0.001 tolerance
                // absorbs float error, and any value not close to 1 (0.2 or 0, for example) goes
                // back to 1.
                Time.timeScale = Math.Abs(Time.timeScale - 1f) < 0.001f ? 0.2f : 1f;
            }
            // 开启作弊台
            if (PlayerState == BattleState.Normal && CardInUse == null && Input.GetKeyDown(KeyCode.Return) && GameManager.Instance.开启开发者选项)
            {
                Debug.Log("Insert on");
                PlayerState = BattleState.Insert;
                CheatBar.gameObject.SetActive(true);
                CheatBar.ActivateInputField();
                return;
            }
            // 关闭作弊台
            if (PlayerState == BattleState.Insert && Input.GetKeyDown(KeyCode.Return) && CheatBar.gameObject.activeSelf)
            {
                Debug.Log("Insert off");
                string insertContent = CheatBar.text;
                CheatBar.DeactivateInputField();
                CheatBar.gameObject.SetActive(false);
                Debug.Log("ID is: " + insertContent);
                //加卡
                if (DataManager.Instance.Get<Card_>(StringHelper.GetInsertionName(insertContent), false) != null)
                {
                    List<string> idList = new ();
                    for (int i = 0; i < StringHelper.GetInsertionCnt(insertContent); ++i)
                    {
                        idList.Add(StringHelper.GetInsertionName(insertContent));
                    }
                    var cards = await SpawnCards(idList, true);
                    foreach (var card in cards)
                    {
                        AddHand(card);
                    }
                    RefreshHand();
                }
                // A leading "!" or "！" adds the cards to the run's deck as well. Substring(1)
                // drops that first character. Each new CardInfo takes the next number from
                // RunManager.No, and card.No is set to No-1, which is the number just assigned.
                if (insertContent != null && 
                    (insertContent.Contains("！") || insertContent.Contains("!")))
                {
                    if (DataManager.Instance.Get<Card_>(StringHelper.GetInsertionName(insertContent.Substring(1)), false) != null)
                    {
                        // insertContent is overwritten here, so every later branch sees the text
                        // without its first character.
                        insertContent = insertContent.Substring(1);
                        List<string> idList = new();
                        for (int i = 0; i < StringHelper.GetInsertionCnt(insertContent); ++i)
                        {
                            idList.Add(StringHelper.GetInsertionName(insertContent));
                        }
                        var cards = await SpawnCards(idList, true);
                        foreach (var card in cards)
                        {
                            RunManager.Instance.Deck.Add(new CardInfo(card.Id, RunManager.Instance.No++, 0, 0, 0));
                            RunManager.Instance.CardAdded.Add(card.Id);
                            card.No = RunManager.Instance.No - 1;
                            AddHand(card);
                        }
                        RefreshHand();
                    }
                }
                //加药水
                if (insertContent.Contains("丹药") || insertContent.Contains("1,") || insertContent.Contains("1，"))
                {
                    if (DataManager.Instance.Get<Talent_>(insertContent.Substring(insertContent.Contains("丹药") ? 3 : 2), false) != null)
                    {
                        var config = DataManager.Instance.Get<Talent_>(insertContent.Substring(insertContent.Contains("丹药") ? 3 : 2), false);
                        if (config != null)
                        {
                            // Configs of type "道具", or with an empty SkillID, are added as items.
                            // All others add their SkillID as a skill.
                            if (config.Type == "道具" || string.IsNullOrEmpty(config.SkillID))
                            {
                                await RunManager.Instance.AddItem(config.id);
                            } else
                            {
                                RunManager.Instance.AddSkill(config.SkillID);
                            }
                        }
                    }
                }
                //加buff
                if (insertContent.Contains("Buff") || insertContent.Contains("BUFF") || insertContent.Contains("buff") || insertContent.Contains("2,") || insertContent.Contains("2，"))
                {
                    // The buff prefix is taken as five characters ("buff," for instance) whenever
                    // the text contains any "b" or "B", and two ("2,") otherwise. The buff name
                    // and count are then parsed from the remainder.
                    if (DataManager.Instance.Get<Buff_>(StringHelper.GetBuffName(insertContent.Substring(insertContent.Contains("b") || insertContent.Contains("B") ? 5 : 2)), false) != null)
                    {
                        Buff_ buff = DataManager.Instance.Get<Buff_>(StringHelper.GetBuffName(insertContent.Substring(insertContent.Contains("B") || insertContent.Contains("b") ? 5 : 2)));

                        // The buff is applied only to a living player.
                        if (Player != null && Player.Alive())
                        {
                            Player.AddBuff(buff.id, StringHelper.GetBuffCnt(insertContent.Substring(insertContent.Contains("B") || insertContent.Contains("b") ? 5 : 2)));
                        }
                    }
                }
                //跳关
                if (insertContent.Contains("跳关,") || insertContent.Contains("跳关，") || insertContent.Contains("4,") || insertContent.Contains("4，"))
                {
                    // "跳关," is three characters and "4," is two. The remainder may be one of six
                    // Chinese place names, which are mapped to fixed English ids.
                    string newId = insertContent.Substring(insertContent.Contains("跳关") ? 3 : 2);
                    switch (newId)
                    {
                        case "商店":
                            newId = "Shop"; break;
                        case "洞窟":
                            newId = "Cave"; break;
                        case "瀑布":
                            newId = "Fall"; break;
                        case "酒窖":
                            newId = "Cellar"; break;
                        case "破庙":
                            newId = "Temple"; break;
                        case "佛堂":
                            newId = "Buddhist"; break;
                    }
                    // The id is accepted if it names a troop or event config, or one of the six
                    // mapped places. Failing that, an event named id + "1" is tried. A match only
                    // sets Map.选关id.
                    if ((DataManager.Instance.Get<Troop_>(newId) != null || DataManager.Instance.Get<InEvent_>(newId) != null) ||
                        newId == "Shop" || newId == "Cave" || newId == "Fall" || newId == "Cellar" || newId == "Temple" || newId == "Buddhist")
                    {
                        RunManager.Instance.Map.选关id = newId;
                    }
                    else if (DataManager.Instance.Get<InEvent_>(newId + "1") != null)
                    {
                        RunManager.Instance.Map.选关id = newId + "1";
                    }
                }
                // Normal state is restored only after all the awaits above finish, which may be
                // several frames after the bar closed.
                PlayerState = BattleState.Normal;
            }

            if (PlayerState == BattleState.Normal)
            {
                // The end-turn glow shows when no card in hand is affordable and ending the turn
                // is allowed. An empty hand also counts as unaffordable, since All is true on an
                // empty list.
                bool allUnAffordable = Hand.All(hand => !hand.CanAfford());
                EndTurnCollider.transform.Find("EndTurnGlow").gameObject.SetActive(allUnAffordable && CanEndTurn);
            }

            // 手柄输入
            if (Gamepad.current != null)
            {
                // The west button cycles focus: card, character, item or talent, then skill, then
                // potion, then card again. Focus leaves potion only while its ConfirmBtn is
                // hidden. Indices reset to 0 only when their list is non-empty.
                if (Gamepad.current.buttonWest.wasPressedThisFrame)
                {
                    // This branch acts only when DisplayManager has no "Title" child, or that
                    // child is inactive.
                    if (PlayerState == BattleState.Normal
                        && (DisplayManager.Instance.transform.Find("Title") == null || !DisplayManager.Instance.transform.Find("Title").gameObject.activeSelf))
                    {
                        if (GameManager.Instance.controllerState == GameManager.ControllerState.cardState
                            || GameManager.Instance.controllerState == GameManager.ControllerState.characterState
                            || GameManager.Instance.controllerState == GameManager.ControllerState.itemState
                            || GameManager.Instance.controllerState == GameManager.ControllerState.talentState)
                        {
                            GameManager.Instance.controllerState = GameManager.ControllerState.skillState;
                            skillIndex = SkillBtns.Count > 0 ? 0 : skillIndex;
                        }
                        else if (GameManager.Instance.controllerState == GameManager.ControllerState.skillState)
                        {
                            GameManager.Instance.controllerState = GameManager.ControllerState.potionState;
                            foreach (GameObject skillBtn in SkillBtns)
                            {
                                skillBtn.transform.localScale = Vector3.one;
                            }
                            PotionManager.Instance.potionIndex = PotionManager.Instance.PotionBtns.Count > 0 ? 0 : PotionManager.Instance.potionIndex;
                        }
                        else if (GameManager.Instance.controllerState == GameManager.ControllerState.potionState && !PotionManager.Instance.ConfirmBtn.activeSelf)
                        {
                            GameManager.Instance.controllerState = GameManager.ControllerState.cardState;
                        }
                    }
                    else if (PlayerState == BattleState.End && !GameObject.Find("Game").transform.Find("Relic").Find("Tooltip").gameObject.activeSelf)
                    {
                        if (DisplayManager.Instance.ListedCards == null || !DisplayManager.Instance.ListedCards.Any())
                        {
                            if (GameManager.Instance.controllerState == GameManager.ControllerState.endState)
                            {
                                bool campFirst = CampManager.Instance.transform.Find("Root").gameObject.activeSelf;
                                bool eventFisrt = UnityEngine.Object.FindObjectOfType<Event>() != null && UnityEngine.Object.FindObjectOfType<Event>().transform.Find("Title").gameObject.activeSelf;
                                bool bonfireFirst = BonfireManager.Instance.transform.Find("Root").gameObject.activeSelf;
                                if (campFirst || eventFisrt || bonfireFirst)
                                {
                                    GameManager.Instance.controllerState = GameManager.ControllerState.potionState;
                                }
                            } else if (GameManager.Instance.controllerState == GameManager.ControllerState.potionState && !PotionManager.Instance.ConfirmBtn.activeSelf)
                            {
                                GameManager.Instance.controllerState = GameManager.ControllerState.endState;
                            }
                        }
                    }
                }
            }
            // The left stick repeats a move at most once every 0.3 seconds through coolDown. The
            // d-pad acts on each press but also restarts the cooldown.
            if (Gamepad.current != null)
            {
                // 手柄状态切换 label
                if (PlayerState == BattleState.Normal)
                {
                    if (Gamepad.current.dpad.up.wasPressedThisFrame || (Gamepad.current.leftStick.ReadValue().y > 0.3f && coolDown <= Time.time))
                    {
                        // Moving up from the cards rebuilds AllUnits in the order player, summons,
                        // enemies, ghosts, and starts selection at the player.
                        if (GameManager.Instance.controllerState == GameManager.ControllerState.cardState)
                        {
                            GameManager.Instance.controllerState = GameManager.ControllerState.characterState;
                            AllUnits = new List<Unit> { Player };
                            foreach (var summon in Summons)
                            {
                                AllUnits.Add(summon);
                            }
                            foreach (var enemy in Enemies)
                            {
                                AllUnits.Add(enemy);
                            }
                            foreach (var ghost in Ghosts)
                            {
                                AllUnits.Add(ghost);
                            }

                            unitIndex = 0;
                            summonsIndex = 0;
                        }
                        else if (GameManager.Instance.controllerState == GameManager.ControllerState.characterState)
                        {
                            // From the character row, up goes to the items if there are any,
                            // otherwise to the talents. With neither, the return ends this Update
                            // early: coolDown is not reset, and the Check* calls and the card
                            // queue wait for a later frame.
                            if (ItemManager.Instance.ItemCnt == 0 && ItemManager.Instance.TalentCnt > 0)
                            {
                                GameManager.Instance.controllerState = GameManager.ControllerState.talentState;
                                ItemManager.Instance.TalentIndex = 0;
                            } else if (ItemManager.Instance.ItemCnt == 0 && ItemManager.Instance.TalentCnt == 0)
                            {
                                return;
                            } else if (ItemManager.Instance.ItemCnt > 0)
                            {
                                GameManager.Instance.controllerState = GameManager.ControllerState.itemState;
                                ItemManager.Instance.ItemIndex = 0;
                            }
                        }
                        else if (GameManager.Instance.controllerState == GameManager.ControllerState.itemState)
                        {
                            if (ItemManager.Instance.TalentCnt > 0)
                            {
                                GameManager.Instance.controllerState = GameManager.ControllerState.talentState;
                                ItemManager.Instance.TalentIndex = 0;
                            }
                        }
                        coolDown = Time.time + 0.3f;
                    }
                    else if (Gamepad.current.dpad.down.wasPressedThisFrame || (Gamepad.current.leftStick.ReadValue().y < -0.3f && coolDown <= Time.time))
                    {
                        // Down walks the rows in reverse: talents go to items, or to characters
                        // when there are no items; items go to characters; characters go to cards.
                        if (GameManager.Instance.controllerState == GameManager.ControllerState.characterState)
                        {
                            GameManager.Instance.controllerState = GameManager.ControllerState.cardState;
                        } else if (GameManager.Instance.controllerState == GameManager.ControllerState.talentState)
                        {
                            if (ItemManager.Instance.ItemCnt == 0)
                            {
                                GameManager.Instance.controllerState = GameManager.ControllerState.characterState;
                                unitIndex = 0;
                            }
                            else
                            {
                                GameManager.Instance.controllerState = GameManager.ControllerState.itemState;
                                ItemManager.Instance.ItemIndex = 0;
                            }
                        }
                        else if (GameManager.Instance.controllerState == GameManager.ControllerState.itemState)
                        {
                            GameManager.Instance.controllerState = GameManager.ControllerState.characterState;
                            unitIndex = 0;
                        }
                        coolDown = Time.time + 0.3f;
                    }
                }
                // 手牌选择状态
                else if (PlayerState == BattleState.Select)
                {
                    if (Gamepad.current.dpad.up.wasPressedThisFrame)
                    {
                        // While cards are being chosen, up moves focus from the hand to the chosen
                        // cards, but only if at least one is chosen.
                        if (GameManager.Instance.controllerState == GameManager.ControllerState.cardState &&
                            HandSelectionManager.Instance.selectedCards.Count > 0)
                        {
                            GameManager.Instance.controllerState = GameManager.ControllerState.selectingState;
                            HandSelectionManager.Instance.cardIndex = 0;
                        }
                    } else if (Gamepad.current.dpad.down.wasPressedThisFrame)
                    {
                        // Going back down shrinks the chosen cards to normal scale and hovers the
                        // first card in hand.
                        if (GameManager.Instance.controllerState == GameManager.ControllerState.selectingState)
                        {
                            GameManager.Instance.controllerState = GameManager.ControllerState.cardState;
                            foreach (var select in HandSelectionManager.Instance.selectedCards)
                            {
                                select.CardView.ScaleTo(1f, 0f);
                            }
                            HoverHand = Hand[0];
                            RefreshHand();
                        }
                    }

                    if (Gamepad.current.leftStick.ReadValue().y > 0.3f && coolDown <= Time.time)
                    {
                        if (GameManager.Instance.controllerState == GameManager.ControllerState.cardState &&
                            HandSelectionManager.Instance.selectedCards.Count > 0)
                        {
                            GameManager.Instance.controllerState = GameManager.ControllerState.selectingState;
                            HandSelectionManager.Instance.cardIndex = 0;
                        }
                        coolDown = Time.time + 0.3f;
                    }
                    else if (Gamepad.current.leftStick.ReadValue().y < -0.3f && coolDown <= Time.time)
                    {
                        if (GameManager.Instance.controllerState == GameManager.ControllerState.selectingState)
                        {
                            GameManager.Instance.controllerState = GameManager.ControllerState.cardState;
                        }
                        coolDown = Time.time + 0.3f;
                    }
                }
            }

            if (GameManager.Instance.ControllerInputMode)
            {
                // In controller mode, leaving the hand clears any hover. Focus on chosen cards
                // falls back to the hand when the selection becomes empty.
                if (GameManager.Instance.controllerState != GameManager.ControllerState.cardState && HoverHand != null)
                {
                    HoverHand = null;
                    RefreshHand();
                }
                if (GameManager.Instance.controllerState == GameManager.ControllerState.selectingState &&
                    HandSelectionManager.Instance.selectedCards.Count == 0)
                {
                    GameManager.Instance.controllerState = GameManager.ControllerState.cardState;
                }
            }
            // These polls run every frame unless an earlier branch has returned.
            CheckSummonRelease();
            CheckSummonBanner();
            CheckUseSkill();
            CheckSelectedCharacter();
            CheckSelectedItem();
            CheckSelectedTalent();
            CheckHoverHand();
            CheckEndTurn();
            CheckEraseLine();
            CheckCostInc();
            RefreshPileCnt();
            // Pile viewing is handled only in View and Normal states.
            if (PlayerState == BattleState.View)
            {
                CheckQuitView();
            }
            else if (PlayerState == BattleState.Normal)
            {
                CheckViewPile();
            }
            //状态决策信号
            if (!UseLocked)
            {
                UseLocked = true;
                while (PlayerState != BattleState.End && CardInUse == null && CardsToUse.Count > 0)
                {
                    await Task.WhenAll(SpawnList);
                    Debug.Log("using " + CardsToUse[0].Item1.Id + " on " + (CardsToUse[0].Item2 != null ? CardsToUse[0].Item2.Id : "somebody"));
                    // isNotUsed is cleared before each use and checked after it. If it is set by
                    // the time the card finishes, the hand is refreshed again.
                    isNotUsed = false;
                    CardInUse = UseFromHand(CardsToUse[0].Item1, CardsToUse[0].Item2);
                    // If the battle ends while UseFromHand starts, this returns with the entry
                    // still queued and UseLocked still set, so no later frame drains the queue.
                    if (PlayerState == BattleState.End)
                    {
                        return;
                    }
                    // The entry is removed before the await, so cards queued during the use line
                    // up behind the remaining ones.
                    CardsToUse.RemoveAt(0);
                    await CardInUse;
                    CardInUse = null;
                    // At zero CurSan, or in 直接变龙状态, every queued card whose color is "道具" is
                    // dropped.
                    if (CurSan == 0 || 直接变龙状态)
                    {
                        CardsToUse.RemoveAll(pair => pair.Item1.Config.CardColor == "道具");
                    }
                    if (isNotUsed)
                    {
                        Debug.Log("Additional refresh");
                        RefreshHand();
                    }

                    // NullMinded forces the end of the turn. Ending is disabled, then the code
                    // polls every 0.1 seconds until the queue is empty, no card is in use and 使用乱舞
                    // is off.
                    if (NullMinded)
                    {
                        NullMinded = false;
                        SfxManager.Instance.PlaySfx("点回合结束");
                        EndTurnCollider.transform.Find("EndTurnClick").gameObject.SetActive(true);
                        CanEndTurn = false;
                        while (CardsToUse.Count > 0 || CardInUse != null || 使用乱舞)
                        {
                            await TaskHelper.Wait(0.1f);
                        }
                        await Player.TurnEnd();
                        // The hand is walked backwards because cards are removed along the way.
                        // Each card's TurnEnd is awaited first, and Hand.Contains is checked again
                        // afterwards.
                        for (var i = Hand.Count - 1; i >= 0; --i)
                        {
                            var card = Hand[i];
                            await card.TurnEnd();
                            // Cards with the keyword "保留", "心魔" or "底牌", or with either reserve
                            // flag, stay in hand. The rest are discarded.
                            if (Hand.Contains(card) &&
                                !card.Config.Keyword.HasKeyword("保留") && !card.Config.Keyword.HasKeyword("心魔") && !card.IsReservedCurDraw && !card.IsReservedCurTurn && !card.Config.Keyword.HasKeyword("底牌"))
                            {
                                Hand.Remove(card);
                                SfxManager.Instance.PlaySfx("弃牌");
                                RemoveHand(card);
                            
                                // A discarded card goes to ReturnPile if it has "返回". Otherwise,
                                // with the buff "逆天改命", it goes to a random spot in DrawPile.
                                // Otherwise it goes to the discard pile and is recorded in
                                // UsedCardThisTurn.
                                if (card.Config.Keyword.HasKeyword("返回"))
                                {
                                    ReturnPile.Add(new CardInfo(card, false));
                                } else if (Player.GetBuff("逆天改命") != null)
                                {
                                    RandomAdd(DrawPile, new CardInfo(card, false));
                                } else
                                {
                                    UsedCardThisTurn.Add(new CardInfo(card, false));
                                    DiscardPile.Add(new CardInfo(card, false));
                                }
                            }
                            if (Hand.Contains(card))
                            {
                                // Cards still in hand lose IsReservedCurTurn, so that reservation
                                // lasts one turn. IsReservedCurDraw is left as it is.
                                card.IsReservedCurTurn = false;
                                card.CardView.Refresh();
                            }
                        }
                        foreach (var skillCard in SkillCards)
                        {
                            await skillCard.TurnEnd();
                        }
                        // Unspent cost carries over up to 5. For example, 7 becomes 5 and 3 stays
                        // 3.
                        SetCost(Mathf.Min(CurCost, 5));
                        // The End check comes after all the turn-end awaits. Then a 0.5-second
                        // pause runs before TurnStart, and the lock is released.
                        if (PlayerState == BattleState.End)
                        {
                            return;
                        }
                        await TaskHelper.Wait(0.5f);
                        TurnStart();
                        UseLocked = false;

                        // Returning here leaves any remaining queued cards for the next frame's
                        // Update.
                        return;
                    }
                }
                // The lock is released once the queue is empty, a card is in use, or the battle
                // has ended.
                UseLocked = false;
            }
        }
    }
}
