/*
 * Runs the reward and rest screen that appears after a fight or at a rest node. Create decides
 * which reward buttons appear and what each one holds, Show and Refresh lay the buttons out, and
 * Update turns mouse clicks or gamepad presses into rewards. Those rewards include crystals,
 * potions, pills, card draws, healing, card upgrades, transforms and card swaps. BtnList is the
 * shared state: each claimed reward removes its button, Refresh re-stacks the rest, and an empty
 * list on a shown screen moves the run on to the event, the next stage or the map. Create must run
 * before Show, and Hide and Show bracket any card picker opened from here, while IsShowed and
 * CanClick keep input out while a choice is still being resolved.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using TMPro;
using System.Threading.Tasks;
using UnityEngine.InputSystem;

namespace DeckBuildingGame
{
    /// <summary>
    /// Keeps one live instance in Instance. The reward buttons are public fields, while their
    /// children such as Glow, Crystal, Potion and the tooltips are looked up by name each time they
    /// are needed, as is the child "Root" that holds all buttons.
    /// </summary>
    public class CampManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; the leave path in Update also reaches this class through it.
        /// </summary>
        public static CampManager Instance { get; private set; }
        /// <summary>
        /// Each button is matched against the collider the raycast hits. Create moves buttons it
        /// does not offer out of the camera view, so in practice only listed buttons get hit.
        /// SkipBtn is read only on the mouse path.
        /// </summary>
        public GameObject PickBtn, EventPickBtn, DrawBtn, LevelUpBtn, CaveDrawBtn, CaveUpgradeBtn,
            DockDrawBtn, IslandTransformBtn, InnDeleteBtn, InnCureBtn, BonusCureBtn, BonusThriveBtn,
            RoguePickBtn, RoguePotionBtn, RoguePillBtn, SkipBtn, ShopPanel;
        /// <summary>
        /// PotionBtns is filled in Awake in hierarchy order. BtnList is rebuilt by Create and holds
        /// the offered buttons in display order, which is also the order the gamepad cursor walks.
        /// </summary>
        public List<GameObject> PotionBtns, BtnList;
        /// <summary>
        /// Potion ids run parallel to PotionBtns: entry n is the potion offered on PotionBtns[n].
        /// Entry 0 may be null when the first potion roll fails, which keeps the later entries
        /// aligned.
        /// </summary>
        public List<string> PotionsPicked;
        /// <summary>
        /// Potion id for RoguePotionBtn. That button sits outside PotionBtns and is passed to
        /// AddPotion as index -1.
        /// </summary>
        public string RoguePotionPicked;
        public GameObject PillBtn;
        /// <summary>
        /// Talent ids chosen in Create for PillBtn and RoguePillBtn. Refresh reads them for the
        /// label and sprite, and the click handlers pass them to AddItem.
        /// </summary>
        public string pillId, roguePillId;
        /// <summary>
        /// IsShowed gates all input in Update and the automatic leave in Refresh. CanClick blocks a
        /// second press while an awaited handler is still running. BackToEvent makes leaving return
        /// to the unknown map node instead of opening the map.
        /// </summary>
        public bool IsShowed, CanClick, BackToEvent;
        /// <summary>
        /// DrawCnt counts draws taken on this screen and is compared with the "领悟最大次数" system
        /// value. DockDrawCnt is set to 2 or 3 on a dock draw and reset in Create. The three
        /// crystal fields hold the amounts shown on and paid out by their pick buttons.
        /// </summary>
        public int DrawCnt, DockDrawCnt, CrystalPicked, EventCrystalPicked, RogueCrystalPicked;

        /// <summary>
        /// Index into BtnList of the gamepad-selected button. It wraps at both ends and is reset
        /// after each confirm.
        /// </summary>
        public int buttonId;
        /// <summary>
        /// Time.time value before which the left stick may not move the cursor again, which gives
        /// one step per 0.3 seconds while the stick is held.
        /// </summary>
        private float coolDown;

        void Awake()
        {
            // A second copy destroys its own GameObject and returns, so Instance stays on the
            // first one.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // Starts hidden but clickable; no input is handled until Show sets IsShowed.
            IsShowed = false;
            CanClick = true;

            // Potion buttons are collected by name: children of Root whose name contains "Potion"
            // but not "Rogue", in hierarchy order. This leaves RoguePotionBtn out and makes each
            // button's index match its entry in PotionsPicked.
            PotionBtns = new List<GameObject>();
            for (int i = 0; i < transform.Find("Root").childCount; i++)
            {
                var child = transform.Find("Root").GetChild(i).gameObject;
                if (child.name.Contains("Potion") && !child.name.Contains("Rogue"))
                    PotionBtns.Add(child);
            }

            // Starts empty until Create fills the picks for a screen.
            PotionsPicked = new List<string>();
            RoguePotionPicked = "";
        }

        /// <summary>
        /// Runs every frame. Glow is first cleared on every Root child and turned back on at the
        /// end only for the targeted button still in BtnList, so the highlight never lingers.
        /// Because the method is async, an awaited handler yields and later frames keep running;
        /// CanClick is what stops those frames from starting a second handler.
        /// </summary>
        async void Update()
        {
            for (int i = 0; i < transform.Find("Root").childCount; i++)
            {
                Transform child = transform.Find("Root").GetChild(i);
                if (child.Find("Glow") != null) child.Find("Glow").gameObject.SetActive(false);
            }

            // The gamepad path runs only when controller mode is on and controllerState is
            // endState; in any other case the mouse path below runs.
            if (GameManager.Instance.ControllerInputMode && GameManager.Instance.controllerState == GameManager.ControllerState.endState)
            {
                // Cursor movement with wrap-around. With 3 buttons and buttonId 0, up gives -1,
                // which wraps to 2; down from 2 gives 3, which wraps to 0. The D-pad and the stick
                // are checked separately, so both can move the cursor in the same frame.
                if (BtnList.Count > 0)
                {
                    if (Gamepad.current.dpad.up.wasPressedThisFrame)
                    {
                        buttonId--;
                        buttonId = (buttonId < 0 ? buttonId + BtnList.Count : buttonId);
                    }
                    else if (Gamepad.current.dpad.down.wasPressedThisFrame)
                    {
                        buttonId++;
                        buttonId = (buttonId >= BtnList.Count ? buttonId - BtnList.Count : buttonId);
                    }

                    // The stick must be pushed past 0.3 and the cooldown must have passed; each
                    // step pushes the cooldown another 0.3 seconds ahead.
                    if (Gamepad.current.leftStick.ReadValue().y > 0.3f && coolDown <= Time.time)
                    {
                        buttonId--;
                        buttonId = (buttonId < 0 ? buttonId + BtnList.Count : buttonId);
                        coolDown = Time.time + 0.3f;
                    }
                    else if (Gamepad.current.leftStick.ReadValue().y < -0.3f && coolDown <= Time.time)
                    {
                        buttonId++;
                        buttonId = (buttonId >= BtnList.Count ? buttonId - BtnList.Count : buttonId);
                        coolDown = Time.time + 0.3f;
                    }
                }

                // The selected button's world position is turned into a screen point, and a ray is
                // cast back through it. This lets the gamepad reuse the same collider-based
                // dispatch as the mouse. hit is the first collider on that ray, and nothing
                // happens unless the screen is shown.
                if (BtnList.Count > 0 && Camera.main != null && Physics.Raycast(Camera.main.ScreenPointToRay(Camera.main.WorldToScreenPoint(BtnList[buttonId].transform.position)),
                    out RaycastHit hit) && IsShowed)
                {
                    // Confirm press. CanClick is cleared first so that frames running while this
                    // handler awaits cannot start another reward.
                    if (CanClick && Gamepad.current != null && Gamepad.current.buttonSouth.wasPressedThisFrame)
                    {
                        CanClick = false;

                        // A crystal button pays its stored amount, starting the effect at the
                        // button's Crystal child. The button's tween is then killed and the button
                        // snapped back to its MoveController.OldPosition before it leaves BtnList,
                        // so it is not left mid-move.
                        if (hit.collider.gameObject == PickBtn)
                        {
                            RunManager.Instance.SetCrystal(CrystalPicked, PickBtn.transform.Find("Crystal").position);
                            DOTween.Kill(PickBtn.transform);
                            PickBtn.transform.position = PickBtn.GetComponent<MoveController>().OldPosition;
                            BtnList.Remove(PickBtn);
                        }
                        else if (hit.collider.gameObject == EventPickBtn)
                        {
                            RunManager.Instance.SetCrystal(EventCrystalPicked, EventPickBtn.transform.Find("Crystal").position);
                            DOTween.Kill(EventPickBtn.transform);
                            EventPickBtn.transform.position = EventPickBtn.GetComponent<MoveController>().OldPosition;
                            BtnList.Remove(EventPickBtn);
                        }
                        else if (hit.collider.gameObject == RoguePickBtn)
                        {
                            RunManager.Instance.SetCrystal(RogueCrystalPicked, RoguePickBtn.transform.Find("Crystal").position);
                            DOTween.Kill(RoguePickBtn.transform);
                            RoguePickBtn.transform.position = RoguePickBtn.GetComponent<MoveController>().OldPosition;
                            BtnList.Remove(RoguePickBtn);
                        }
                        else if (PotionBtns.Contains(hit.collider.gameObject))
                        {
                            int index = PotionBtns.IndexOf(hit.collider.gameObject);
                            // When the held potion count has reached PotionMax, only a dialogue
                            // line is shown and the button stays in BtnList.
                            if (PotionManager.Instance.PotionCards.Count >= PotionManager.Instance.PotionMax)
                            {
                                if (RunManager.Instance.Player.UnitView != null)
                                    RunManager.Instance.Player.UnitView.ShowDialogue(DataManager.GetTextForCurLangById("道具满了"), null);
                            }
                            else
                            {
                                // AddPotion is not awaited. It reads the button's Potion child
                                // position before its first await, so the flying icon starts from
                                // the button even though the button is snapped back right after.
                                // The item itself is added when the 0.4-second flight ends.
                                AddPotion(hit, index);
                                DOTween.Kill(PotionBtns[index].transform);
                                PotionBtns[index].transform.position = PotionBtns[index].GetComponent<MoveController>().OldPosition;
                                BtnList.Remove(PotionBtns[index]);
                            }
                        }
                        else if (hit.collider.gameObject == RoguePotionBtn)
                        {
                            // RoguePotionBtn is not in PotionBtns, so AddPotion is given -1, which
                            // makes it use RoguePotionPicked.
                            int index = PotionBtns.IndexOf(hit.collider.gameObject); // -1
                            if (PotionManager.Instance.PotionCards.Count >= PotionManager.Instance.PotionMax)
                            {
                                if (RunManager.Instance.Player.UnitView != null)
                                    RunManager.Instance.Player.UnitView.ShowDialogue(DataManager.GetTextForCurLangById("道具满了"), null);
                            }
                            else
                            {
                                AddPotion(hit, -1);
                                DOTween.Kill(RoguePotionBtn.transform);
                                RoguePotionBtn.transform.position = RoguePotionBtn.GetComponent<MoveController>().OldPosition;
                                BtnList.Remove(RoguePotionBtn);
                            }
                        }
                        else if (hit.collider.gameObject == PillBtn)
                        {
                            // The pill handlers await AddItem before removing the button. The
                            // rogue pill passes false as the second argument, as AddPotion does.
                            await RunManager.Instance.AddItem(pillId);
                            DOTween.Kill(PillBtn.transform);
                            PillBtn.transform.position = PillBtn.GetComponent<MoveController>().OldPosition;
                            BtnList.Remove(PillBtn);
                        }
                        else if (hit.collider.gameObject == RoguePillBtn)
                        {
                            await RunManager.Instance.AddItem(roguePillId, false);
                            DOTween.Kill(RoguePillBtn.transform);
                            RoguePillBtn.transform.position = RoguePillBtn.GetComponent<MoveController>().OldPosition;
                            BtnList.Remove(RoguePillBtn);
                        }
                        else if ((hit.collider.gameObject == DrawBtn || hit.collider.gameObject == CaveDrawBtn || hit.collider.gameObject == DockDrawBtn) && DrawCnt < int.Parse(GameManager.GetSystemData("领悟最大次数")))
                        {
                            // With the "学富五车" effect, ExtraDrawCnt becomes 2 and 不能放弃选项 is set
                            // before the rewards are built. The same effect check is passed to
                            // ShowCardRewards.
                            if (RunManager.Instance.HasEffect("学富五车"))
                            {
                                RunManager.Instance.ExtraDrawCnt = 2;
                                RunManager.Instance.不能放弃选项 = true;
                            }
                            // A dock draw sets DockDrawCnt to 2 when NerfBonFire is on and to 3
                            // otherwise. InitCardRewards is told whether the draw came from the
                            // cave button.
                            if (hit.collider.gameObject == DockDrawBtn) DockDrawCnt = RunManager.Instance.NerfBonFire ? 2 : 3;
                            RunManager.Instance.InitCardRewards(hit.collider.gameObject == CaveDrawBtn);
                            // The draw button is not removed here; Refresh drops DrawBtn once
                            // DrawCnt reaches the limit. The screen is hidden before the card
                            // rewards appear, so the Refresh that follows runs with IsShowed false
                            // and cannot trigger the leave path.
                            DrawCnt++;

                            RunManager.Instance.PlayerAnim("领悟");
                            await Hide();
                            RunManager.Instance.IsLevelReward = true;
                            // IsLevelReward is set after the hide, and ShowCardRewards is then
                            // called without awaiting.
                            RunManager.Instance.ShowCardRewards(RunManager.Instance.HasEffect("学富五车"));
                        }
                        else if (hit.collider.gameObject == BonusCureBtn)
                        {
                            // The amount is CurBonusConfig.Data parsed as an integer, so "15"
                            // passes 15; a non-numeric value makes int.Parse throw.
                            await RunManager.Instance.SetCurHp(int.Parse(RunManager.Instance.CurBonusConfig.Data));
                            RunManager.Instance.PlayerAnim("加个血");
                            DOTween.Kill(BonusCureBtn.transform);
                            BonusCureBtn.transform.position = BonusCureBtn.GetComponent<MoveController>().OldPosition;
                            BtnList.Remove(BonusCureBtn);
                        }
                        else if (hit.collider.gameObject == BonusThriveBtn)
                        {
                            // The same parsed Data value is used here, passed to SetMaxHp instead.
                            await RunManager.Instance.SetMaxHp(int.Parse(RunManager.Instance.CurBonusConfig.Data));
                            DOTween.Kill(BonusThriveBtn.transform);
                            BonusThriveBtn.transform.position = BonusThriveBtn.GetComponent<MoveController>().OldPosition;
                            BtnList.Remove(BonusThriveBtn);
                        }
                        else if (hit.collider.gameObject == InnCureBtn)
                        {
                            // The heal animation starts and the button leaves the list before the
                            // 0.3-second wait. SetCurHp then receives a quarter of MaxHp rounded
                            // down: MaxHp 70 gives 17.5, which floors to 17.
                            RunManager.Instance.PlayerAnim("加个血");
                            DOTween.Kill(InnCureBtn.transform);
                            InnCureBtn.transform.position = InnCureBtn.GetComponent<MoveController>().OldPosition;
                            BtnList.Remove(InnCureBtn);

                            await TaskHelper.Wait(0.3f);
                            await RunManager.Instance.SetCurHp(Mathf.FloorToInt(RunManager.Instance.Player.MaxHp * 0.25f));
                        }
                        else if (hit.collider.gameObject == CaveUpgradeBtn)
                        {
                            // The button is removed and the screen hidden before the card picker
                            // opens. Show is awaited after the pick, so the screen returns before
                            // the card animations play.
                            DOTween.Kill(CaveUpgradeBtn.transform);
                            CaveUpgradeBtn.transform.position = CaveUpgradeBtn.GetComponent<MoveController>().OldPosition;
                            BtnList.Remove(CaveUpgradeBtn);
                            await Hide();

                            DisplayManager.Instance.TooltipText.text = DataManager.GetTextForCurLangById("选择1张牌升级");
                            // A deck card is offered for upgrade in three cases. The first is when
                            // card data has an id equal to its id plus "+" and its rarity is not
                            // negative. The second is when its id is "放箭连弩". The third is when it
                            // is tagged "古董" and the next numbered id exists, so "A" needs "A+1"
                            // and "A+2" needs "A+3". Exactly one card is picked.
                            DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck.Where(c => (DataManager.Instance.GetAll<Card_>().Any(ci => ci.id == c.Id + "+")
                                && DataManager.Instance.Get<Card_>(c.Id).Rarity >= 0) || c.Id == "放箭连弩" || (DataManager.Instance.Get<Card_>(c.Id).Tag != null 
                                && DataManager.Instance.Get<Card_>(c.Id).Tag.Contains("古董") 
                                && DataManager.Instance.GetAll<Card_>().Any(ci => ci.id == (c.Id.Contains("+") ? (c.Id.Split('+')[0] + "+" + (int.Parse(c.Id.Split('+')[1]) + 1).ToString())
                                    : (c.Id + "+1"))))).ToList(), 1, true);
                            // The picked Card objects are matched back to deck entries with
                            // IsTheSame, so the id change below edits the deck itself. First
                            // throws if no entry matches.
                            List<Card> cards = await DisplayManager.Instance.PickComplete();
                            await Show();
                            List<CardInfo> cardinfos = new List<CardInfo>();

                            foreach (var card in cards)
                            {
                                var cardInfo = RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card)));
                                cardinfos.Add(cardInfo);
                            }

                            await RunManager.Instance.CardAnim(cardinfos, "upgrade");
                            foreach (var cardInfo in cardinfos)
                            {
                                // After the upgrade animation, ids change in place. A "古董" card's
                                // number goes up by one, so "A" becomes "A+1" and "A+2" becomes
                                // "A+3"; any other card gets "+" appended.
                                if (DataManager.Instance.Get<Card_>(cardInfo.Id).Tag != null 
                                    && DataManager.Instance.Get<Card_>(cardInfo.Id).Tag.Contains("古董"))
                                    cardInfo.Id = !cardInfo.Id.Contains("+") ? cardInfo.Id + "+1" : (cardInfo.Id.Split('+')[0] + "+" + (int.Parse(cardInfo.Id.Split('+')[1]) + 1).ToString());
                                else
                                    cardInfo.Id += "+";
                            }
                        }
                        else if (hit.collider.gameObject == IslandTransformBtn)
                        {
                            DOTween.Kill(IslandTransformBtn.transform);
                            IslandTransformBtn.transform.position = IslandTransformBtn.GetComponent<MoveController>().OldPosition;
                            BtnList.Remove(IslandTransformBtn);
                            await Hide();

                            DisplayManager.Instance.TooltipText.text = DataManager.GetTextForCurLangById("选择2张牌变化");
                            // Only cards with non-negative rarity are offered, and two must be
                            // picked.
                            DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck.Where(c => DataManager.Instance.Get<Card_>(c.Id).Rarity >= 0).ToList(), 2);
                            List<Card> cards = await DisplayManager.Instance.PickComplete();
                            await Show();
                            List<CardInfo> cardinfos = new List<CardInfo>();

                            foreach (var card in cards)
                            {
                                var cardInfo = RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card)));
                                cardinfos.Add(cardInfo);
                            }

                            // TransformAnim returns the new ids in the same order as cardinfos,
                            // and each deck entry takes the id at its own position.
                            List<string> cardIds = await RunManager.Instance.TransformAnim(cardinfos);
                            foreach (var cardInfo in cardinfos)
                            {
                                cardInfo.Id = cardIds[cardinfos.IndexOf(cardInfo)];
                            }
                        }
                        else if (hit.collider.gameObject == InnDeleteBtn)
                        {
                            DOTween.Kill(InnDeleteBtn.transform);
                            InnDeleteBtn.transform.position = InnDeleteBtn.GetComponent<MoveController>().OldPosition;
                            BtnList.Remove(InnDeleteBtn);
                            await Hide();

                            // Any card in the deck can be picked here.
                            DisplayManager.Instance.TooltipText.text = DataManager.GetTextForCurLangById("选择1张牌变化成宿醉");
                            DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck, 1);
                            List<Card> cards = await DisplayManager.Instance.PickComplete();
                            await Show();
                            List<CardInfo> cardinfos = new List<CardInfo>();

                            foreach (var card in cards)
                            {
                                var cardInfo = RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card)));
                                cardinfos.Add(cardInfo);
                            }

                            // Unless "抱残守缺" is active, the picked card is removed from the deck
                            // and logged in CardRemoved. In every case a new "酒醉" card is added
                            // numbered with the current No, No is then incremented, and CardAdded
                            // records it. The removal animation plays even when the card stays.
                            if (!RunManager.Instance.HasEffect("抱残守缺"))
                            {
                                foreach (var card in cards)
                                {
                                    RunManager.Instance.Deck.Remove(RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card))));
                                    RunManager.Instance.CardRemoved.Add(card.Id);
                                }
                            }

                            RunManager.Instance.Deck.Add(new CardInfo("酒醉", RunManager.Instance.No++));
                            RunManager.Instance.CardAdded.Add("酒醉");
                            await RunManager.Instance.CardAnim(cardinfos, "remove");
                            await RunManager.Instance.CardAnim(new List<CardInfo> { new CardInfo("酒醉") }, "add");
                        }

                        // Refresh(false) tweens the remaining buttons into place, and if none
                        // remain while the screen is shown, it leaves the screen.
                        Refresh(false);
                        CanClick = true;
                        // The cursor returns to the first button, or to -1 when nothing is left;
                        // the Count check above keeps -1 from being used as an index.
                        buttonId = BtnList.Count > 0 ? 0 : -1;
                    }

                    // North leaves the screen. It is refused while DrawBtn or LevelUpBtn is still
                    // listed: the player speaks a line and the blocking button flickers. Like
                    // confirm, it only works when the ray through the selected button hits
                    // something.
                    if (CanClick && Gamepad.current != null && Gamepad.current.buttonNorth.wasPressedThisFrame)
                    {
                        if (BtnList.Contains(DrawBtn))
                        {
                            if (RunManager.Instance.Player.UnitView != null)
                            {
                                RunManager.Instance.Player.UnitView.ShowDialogue(DataManager.GetTextForCurLangById("我还有一招没学"), null);
                            }
                            BtnGlowAnim(DrawBtn);
                        }
                        else if (BtnList.Contains(LevelUpBtn))
                        {
                            if (RunManager.Instance.Player.UnitView != null)
                            {
                                RunManager.Instance.Player.UnitView.ShowDialogue(DataManager.GetTextForCurLangById("我还有心法没学"), null);
                            }
                            BtnGlowAnim(LevelUpBtn);
                        }
                        else if (BackToEvent)
                        {
                            // Returning to an event shows the unknown map node again with the
                            // scale-back animation on its "事件图" child turned off, and refreshes
                            // its Event. This screen is then hidden, and Player.Die(true) is
                            // awaited before the flag is cleared.
                            RunManager.Instance.UnknownMapNode.SetActive(true);
                            RunManager.Instance.UnknownMapNode.transform.Find("事件图").GetComponent<Anim_ScaleBack>().enabled = false;
                            RunManager.Instance.UnknownMapNode.GetComponent<Event>().Refresh(false);
                            await CampManager.Instance.Hide();
                            await RunManager.Instance.Player.Die(true);
                            BackToEvent = false;
                        }
                        else if (RunManager.Instance.IsNextStage)
                        {
                            // Under "重病缠身", moving to the next stage also lowers max HP by 30
                            // after NextStage is called, so 100 becomes 70.
                            RunManager.Instance.Map.NextStage();
                            if (RunManager.Instance.HasEffect("重病缠身"))
                            {
                                await RunManager.Instance.SetMaxHpToInt(RunManager.Instance.Player.MaxHp - 30);
                            }
                        }
                        else
                        {
                            // Otherwise the map advances a floor, road picking is turned on and
                            // the map is opened.
                            RunManager.Instance.Map.NextFloor();
                            RunManager.Instance.Map.RoadPicking = true;
                            Debug.Log("this is executed");
                            await RunManager.Instance.OpenMap();
                        }
                    }

                    // Only a button still in BtnList glows, so a claimed button under the cursor
                    // stays dark.
                    if (hit.collider.transform.Find("Glow") != null && BtnList.Contains(hit.collider.gameObject))
                        hit.collider.transform.Find("Glow").gameObject.SetActive(true);
                }
            }
            else if (Camera.main != null && Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out RaycastHit hit) && IsShowed)
            {

                if (CanClick)
                {
                    if (Input.GetKeyDown(KeyCode.Mouse0))
                    {
                        CanClick = false;

                        // SkipBtn runs the same leave rules as the gamepad north button.
                        if (hit.collider.gameObject == SkipBtn)
                        {
                            if (BtnList.Contains(DrawBtn))
                            {
                                if (RunManager.Instance.Player.UnitView != null)
                                {
                                    RunManager.Instance.Player.UnitView.ShowDialogue(DataManager.GetTextForCurLangById("我还有一招没学"), null);
                                }
                                BtnGlowAnim(DrawBtn);
                            }
                            else if (BtnList.Contains(LevelUpBtn))
                            {
                                if (RunManager.Instance.Player.UnitView != null)
                                {
                                    RunManager.Instance.Player.UnitView.ShowDialogue(DataManager.GetTextForCurLangById("我还有心法没学"), null);
                                }
                                BtnGlowAnim(LevelUpBtn);
                            }
                            else if (BackToEvent)
                            {
                                RunManager.Instance.UnknownMapNode.SetActive(true);
                                RunManager.Instance.UnknownMapNode.transform.Find("事件图").GetComponent<Anim_ScaleBack>().enabled = false;
                                RunManager.Instance.UnknownMapNode.GetComponent<Event>().Refresh(false);
                                await CampManager.Instance.Hide();
                                await RunManager.Instance.Player.Die(true);
                                BackToEvent = false;
                            }
                            else if (RunManager.Instance.IsNextStage)
                            {
                                RunManager.Instance.Map.NextStage();
                                if (RunManager.Instance.HasEffect("重病缠身"))
                                {
                                    await RunManager.Instance.SetMaxHpToInt(RunManager.Instance.Player.MaxHp - 30);
                                }
                            }
                            else
                            {
                                RunManager.Instance.Map.NextFloor();
                                RunManager.Instance.Map.RoadPicking = true;
                                Debug.Log("this is executed");
                                await RunManager.Instance.OpenMap();
                            }
                        }
                        else if (hit.collider.gameObject == PickBtn)
                        {
                            RunManager.Instance.SetCrystal(CrystalPicked, PickBtn.transform.Find("Crystal").position);
                            DOTween.Kill(PickBtn.transform);
                            PickBtn.transform.position = PickBtn.GetComponent<MoveController>().OldPosition;
                            BtnList.Remove(PickBtn);
                        }
                        else if (hit.collider.gameObject == EventPickBtn)
                        {
                            RunManager.Instance.SetCrystal(EventCrystalPicked, EventPickBtn.transform.Find("Crystal").position);
                            DOTween.Kill(EventPickBtn.transform);
                            EventPickBtn.transform.position = EventPickBtn.GetComponent<MoveController>().OldPosition;
                            BtnList.Remove(EventPickBtn);
                        }
                        else if (hit.collider.gameObject == RoguePickBtn)
                        {
                            RunManager.Instance.SetCrystal(RogueCrystalPicked, RoguePickBtn.transform.Find("Crystal").position);
                            DOTween.Kill(RoguePickBtn.transform);
                            RoguePickBtn.transform.position = RoguePickBtn.GetComponent<MoveController>().OldPosition;
                            BtnList.Remove(RoguePickBtn);
                        }
                        else if (PotionBtns.Contains(hit.collider.gameObject))
                        {
                            int index = PotionBtns.IndexOf(hit.collider.gameObject);
                            if (PotionManager.Instance.PotionCards.Count >= PotionManager.Instance.PotionMax)
                            {
                                if (RunManager.Instance.Player.UnitView != null)
                                    RunManager.Instance.Player.UnitView.ShowDialogue(DataManager.GetTextForCurLangById("道具满了"), null);
                            }
                            else
                            {
                                AddPotion(hit, index);
                                DOTween.Kill(PotionBtns[index].transform);
                                PotionBtns[index].transform.position = PotionBtns[index].GetComponent<MoveController>().OldPosition;
                                BtnList.Remove(PotionBtns[index]);
                            }

                            // A 200 ms pause follows any potion click, including a refused one,
                            // before the list is refreshed.
                            await Task.Delay(200);
                        }
                        else if (hit.collider.gameObject == RoguePotionBtn)
                        {
                            if (PotionManager.Instance.PotionCards.Count >= PotionManager.Instance.PotionMax)
                            {
                                if (RunManager.Instance.Player.UnitView != null)
                                    RunManager.Instance.Player.UnitView.ShowDialogue(DataManager.GetTextForCurLangById("道具满了"), null);
                            }
                            else
                            {
                                AddPotion(hit, -1);
                                DOTween.Kill(RoguePotionBtn.transform);
                                RoguePotionBtn.transform.position = RoguePotionBtn.GetComponent<MoveController>().OldPosition;
                                BtnList.Remove(RoguePotionBtn);
                            }

                            await Task.Delay(200);
                        }
                        else if (hit.collider.gameObject == PillBtn)
                        {
                            // On this path the button is removed before AddItem is awaited, the
                            // reverse of the gamepad order.
                            DOTween.Kill(PillBtn.transform);
                            PillBtn.transform.position = PillBtn.GetComponent<MoveController>().OldPosition;
                            BtnList.Remove(PillBtn);

                            await RunManager.Instance.AddItem(pillId);
                        }
                        else if (hit.collider.gameObject == RoguePillBtn)
                        {
                            await RunManager.Instance.AddItem(roguePillId, false);
                            DOTween.Kill(RoguePillBtn.transform);
                            RoguePillBtn.transform.position = RoguePillBtn.GetComponent<MoveController>().OldPosition;
                            BtnList.Remove(RoguePillBtn);
                        }
                        else if ((hit.collider.gameObject == DrawBtn || hit.collider.gameObject == CaveDrawBtn || hit.collider.gameObject == DockDrawBtn) && DrawCnt < int.Parse(GameManager.GetSystemData("领悟最大次数")))
                        {
                            if (RunManager.Instance.HasEffect("学富五车"))
                            {
                                RunManager.Instance.ExtraDrawCnt = 2;
                                RunManager.Instance.不能放弃选项 = true;
                            }
                            if (hit.collider.gameObject == DockDrawBtn) DockDrawCnt = RunManager.Instance.NerfBonFire ? 2 : 3;
                            RunManager.Instance.InitCardRewards(hit.collider.gameObject == CaveDrawBtn);
                            DrawCnt++;

                            RunManager.Instance.PlayerAnim("领悟");
                            await Hide();
                            RunManager.Instance.IsLevelReward = true;
                            RunManager.Instance.ShowCardRewards(RunManager.Instance.HasEffect("学富五车"));
                        }
                        else if (hit.collider.gameObject == BonusCureBtn)
                        {
                            await RunManager.Instance.SetCurHp(int.Parse(RunManager.Instance.CurBonusConfig.Data));
                            RunManager.Instance.PlayerAnim("加个血");
                            DOTween.Kill(BonusCureBtn.transform);
                            BonusCureBtn.transform.position = BonusCureBtn.GetComponent<MoveController>().OldPosition;
                            BtnList.Remove(BonusCureBtn);
                        }
                        else if (hit.collider.gameObject == BonusThriveBtn)
                        {
                            await RunManager.Instance.SetMaxHp(int.Parse(RunManager.Instance.CurBonusConfig.Data));
                            DOTween.Kill(BonusThriveBtn.transform);
                            BonusThriveBtn.transform.position = BonusThriveBtn.GetComponent<MoveController>().OldPosition;
                            BtnList.Remove(BonusThriveBtn);
                        }
                        else if (hit.collider.gameObject == InnCureBtn)
                        {
                            RunManager.Instance.PlayerAnim("加个血");
                            DOTween.Kill(InnCureBtn.transform);
                            InnCureBtn.transform.position = InnCureBtn.GetComponent<MoveController>().OldPosition;
                            BtnList.Remove(InnCureBtn);

                            await TaskHelper.Wait(0.3f);
                            await RunManager.Instance.SetCurHp(Mathf.FloorToInt(RunManager.Instance.Player.MaxHp * 0.25f));
                        }
                        else if (hit.collider.gameObject == CaveUpgradeBtn)
                        {
                            DOTween.Kill(CaveUpgradeBtn.transform);
                            CaveUpgradeBtn.transform.position = CaveUpgradeBtn.GetComponent<MoveController>().OldPosition;
                            BtnList.Remove(CaveUpgradeBtn);
                            await Hide();

                            DisplayManager.Instance.TooltipText.text = DataManager.GetTextForCurLangById("选择1张牌升级");
                            DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck.Where(c => (DataManager.Instance.GetAll<Card_>().Any(ci => ci.id == c.Id + "+")
                                && DataManager.Instance.Get<Card_>(c.Id).Rarity >= 0) || c.Id == "放箭连弩" || (DataManager.Instance.Get<Card_>(c.Id).Tag != null
                                && DataManager.Instance.Get<Card_>(c.Id).Tag.Contains("古董")
                                && DataManager.Instance.GetAll<Card_>().Any(ci => ci.id == (c.Id.Contains("+") ? (c.Id.Split('+')[0] + "+" + (int.Parse(c.Id.Split('+')[1]) + 1).ToString())
                                    : (c.Id + "+1"))))).ToList(), 1, true);
                            List<Card> cards = await DisplayManager.Instance.PickComplete();
                            await Show();
                            List<CardInfo> cardinfos = new List<CardInfo>();

                            foreach (var card in cards)
                            {
                                var cardInfo = RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card)));
                                cardinfos.Add(cardInfo);
                            }

                            await RunManager.Instance.CardAnim(cardinfos, "upgrade");
                            foreach (var cardInfo in cardinfos)
                            {
                                if (DataManager.Instance.Get<Card_>(cardInfo.Id).Tag != null
                                    && DataManager.Instance.Get<Card_>(cardInfo.Id).Tag.Contains("古董"))
                                    cardInfo.Id = !cardInfo.Id.Contains("+") ? cardInfo.Id + "+1" : (cardInfo.Id.Split('+')[0] + "+" + (int.Parse(cardInfo.Id.Split('+')[1]) + 1).ToString());
                                else
                                    cardInfo.Id += "+";
                            }
                        }
                        else if (hit.collider.gameObject == IslandTransformBtn)
                        {
                            DOTween.Kill(IslandTransformBtn.transform);
                            IslandTransformBtn.transform.position = IslandTransformBtn.GetComponent<MoveController>().OldPosition;
                            BtnList.Remove(IslandTransformBtn);
                            await Hide();

                            DisplayManager.Instance.TooltipText.text = DataManager.GetTextForCurLangById("选择2张牌变化");
                            DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck.Where(c => DataManager.Instance.Get<Card_>(c.Id).Rarity >= 0).ToList(), 2);
                            List<Card> cards = await DisplayManager.Instance.PickComplete();
                            await Show();
                            List<CardInfo> cardinfos = new List<CardInfo>();

                            foreach (var card in cards)
                            {
                                var cardInfo = RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card)));
                                cardinfos.Add(cardInfo);
                            }

                            List<string> cardIds = await RunManager.Instance.TransformAnim(cardinfos);
                            foreach (var cardInfo in cardinfos)
                            {
                                cardInfo.Id = cardIds[cardinfos.IndexOf(cardInfo)];
                            }
                        }
                        else if (hit.collider.gameObject == InnDeleteBtn)
                        {
                            DOTween.Kill(InnDeleteBtn.transform);
                            InnDeleteBtn.transform.position = InnDeleteBtn.GetComponent<MoveController>().OldPosition;
                            BtnList.Remove(InnDeleteBtn);
                            await Hide();

                            DisplayManager.Instance.TooltipText.text = DataManager.GetTextForCurLangById("选择1张牌变化成宿醉");
                            DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck, 1);
                            List<Card> cards = await DisplayManager.Instance.PickComplete();
                            await Show();
                            List<CardInfo> cardinfos = new List<CardInfo>();

                            foreach (var card in cards)
                            {
                                var cardInfo = RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card)));
                                cardinfos.Add(cardInfo);
                            }

                            if (!RunManager.Instance.HasEffect("抱残守缺"))
                            {
                                foreach (var card in cards)
                                {
                                    RunManager.Instance.Deck.Remove(RunManager.Instance.Deck.First(ci => ci.IsTheSame(new CardInfo(card))));
                                    RunManager.Instance.CardRemoved.Add(card.Id);
                                }
                            }

                            RunManager.Instance.Deck.Add(new CardInfo("酒醉", RunManager.Instance.No++));
                            RunManager.Instance.CardAdded.Add("酒醉");
                            await RunManager.Instance.CardAnim(cardinfos, "remove");
                            await RunManager.Instance.CardAnim(new List<CardInfo> { new CardInfo("酒醉") }, "add");
                        }

                        // After the refresh, input stays blocked for another 150 ms. The gamepad
                        // cursor index is not changed on this path.
                        Refresh(false);
                        await Task.Delay(150);
                        CanClick = true;
                    }

                    if (hit.collider.transform.Find("Glow") != null && BtnList.Contains(hit.collider.gameObject))
                        hit.collider.transform.Find("Glow").gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Builds BtnList and the reward values for a new screen; Show must follow to lay the
        /// buttons out. location is an id, and restPlace is the name the map gives it. Rest nodes
        /// are matched by that name, while "Combat" and "Temple" are matched on the raw id. crystal
        /// and eventCrystal are the base amounts for the two pick buttons, and backToEvent decides
        /// where leaving goes.
        /// </summary>
        public void Create(string location, int crystal = 0, int eventCrystal = 0, bool hasTalent = false, bool backToEvent = false)
        {
            BackToEvent = backToEvent;
            BtnList = new List<GameObject>();
            string restPlace = RunManager.Instance.Map.NameViaId(location);
            Debug.Log("restPlace is :" + restPlace);

            if (location == "Combat")
            {
                // The basic crystal button is left out under "坐吃山空", and the event crystal button
                // appears only when eventCrystal is positive.
                if (!RunManager.Instance.HasEffect("坐吃山空"))
                    BtnList.Add(PickBtn);
                if (eventCrystal > 0)
                    BtnList.Add(EventPickBtn);

                PotionsPicked = new List<string>();
                // Because || stops at the first true test, PotionRandom is drawn from only when
                // the potion is not certain. The outcome is fed back through UpdateFrequency, with
                // 0 for a hit and 1 for a miss.
                if (RunManager.Instance.PotionIsCertain || RunManager.Instance.PotionRandom.GetRandom(RunManager.Instance.随机卡牌奖励种子) == 0)
                {
                    if (RunManager.Instance.PotionIsCertain)
                        ItemManager.Instance.TriggerGlow("捡破烂");
                    // The first potion always uses PotionBtns[0], and its id goes into
                    // PotionsPicked[0].
                    BtnList.Add(PotionBtns[0]);
                    RunManager.Instance.PotionRandom.UpdateFrequency(0, 0.3f, false);
                    // The potion pool holds talents of type "道具" that can drop and have either no
                    // color or the hero's color. One is chosen by weight through
                    // PseudoRandomHelper using the card reward seed.
                    List<Talent_> potionPool = DataManager.Instance.GetAll<Talent_>().Where(it => it.Type == "道具" && !it.CannotDrop
                        && (string.IsNullOrEmpty(it.Color) || it.Color == RunManager.Instance.HeroColor)).ToList();
                    PseudoRandomHelper potionRandom = new PseudoRandomHelper(potionPool.Select(p => p.Weight).ToList());
                    PotionsPicked.Add(potionPool[potionRandom.GetRandom(RunManager.Instance.随机卡牌奖励种子)].id);
                }
                else
                {
                    RunManager.Instance.PotionRandom.UpdateFrequency(1, 0.3f, false);
                    // The null entry holds index 0 so that later potions keep PotionsPicked
                    // aligned with PotionBtns.
                    PotionsPicked.Add(null);
                }

                // && binds tighter than ||, so a "获得丹药" bonus allows a pill without rolling
                // PillRandom; otherwise a roll of 0 does.
                if (RunManager.Instance.CurBonusConfig != null && RunManager.Instance.CurBonusConfig.Type == "获得丹药"
                    || RunManager.Instance.PillRandom.GetRandom(RunManager.Instance.随机卡牌奖励种子) == 0)
                {
                    // Pills are talents whose type contains "丹药", priced above 0 and below 50, and
                    // not already held. An empty pool means no pill button.
                    List<Talent_> pillPool = DataManager.Instance.GetAll<Talent_>().Where(pill => pill.Type.Contains("丹药") && pill.Price > 0 && pill.Price < 50
                        && RunManager.Instance.Items.All(item => item.Id != pill.id)).ToList();
                    if (pillPool.Count > 0)
                    {
                        BtnList.Add(PillBtn);
                        pillId = Utils.PickTalentFromPool(pillPool).id;
                    }
                }

                int extraCnt = 0;
                // A "额外主动道具" bonus adds as many potion buttons as its Data value, starting at
                // PotionBtns[1]. For example, Data "2" uses PotionBtns[1] and PotionBtns[2] and
                // appends two ids.
                if (RunManager.Instance.CurBonusConfig != null && RunManager.Instance.CurBonusConfig.Type == "额外主动道具")
                {
                    for (; extraCnt < int.Parse(RunManager.Instance.CurBonusConfig.Data); extraCnt++)
                    {
                        BtnList.Add(PotionBtns[extraCnt + 1]);
                        List<Talent_> potionPool = DataManager.Instance.GetAll<Talent_>().Where(it => it.Type == "道具" && !it.CannotDrop
                            && (string.IsNullOrEmpty(it.Color) || it.Color == RunManager.Instance.HeroColor)).ToList();
                        PseudoRandomHelper potionRandom = new PseudoRandomHelper(potionPool.Select(p => p.Weight).ToList());
                        PotionsPicked.Add(potionPool[potionRandom.GetRandom(RunManager.Instance.随机卡牌奖励种子)].id);
                    }
                }

                // "情有独钟" adds one more potion button holding "酱肘子", in the slot after the extras
                // but never past the last potion button.
                if (RunManager.Instance.HasEffect("情有独钟"))
                {
                    BtnList.Add(PotionBtns[Mathf.Min(extraCnt + 1, PotionBtns.Count - 1)]);
                    PotionsPicked.Add("酱肘子");
                }

                // DrawBtn is always offered after a fight. The bonus heal and max HP buttons
                // appear only for their matching bonus types.
                BtnList.Add(DrawBtn);
                if (RunManager.Instance.CurBonusConfig != null && RunManager.Instance.CurBonusConfig.Type == "恢复生命值")
                    BtnList.Add(BonusCureBtn);
                if (RunManager.Instance.CurBonusConfig != null && RunManager.Instance.CurBonusConfig.Type == "生命值上限增加")
                    BtnList.Add(BonusThriveBtn);

                // For the rogue hero with the rogue present, one extra reward is rolled. A roll
                // below 0.6 gives the crystal button, below 0.9 a potion, and anything higher a
                // pill; a roll of 0.75 gives the potion.
                if (RunManager.Instance != null && RunManager.Instance.RoguePresent && RunManager.Instance.HeroColor == "盗贼")
                {
                    double roll = RunManager.Instance.盗贼奖励种子.NextDouble();
                    if (roll < 0.6f)
                    {
                        BtnList.Add(RoguePickBtn);
                    }
                    else if (roll < 0.9f)
                    {
                        BtnList.Add(RoguePotionBtn);
                        List<Talent_> potionPool = DataManager.Instance.GetAll<Talent_>().Where(it => it.Type == "道具" && !it.CannotDrop
                            && (string.IsNullOrEmpty(it.Color) || it.Color == RunManager.Instance.HeroColor)).ToList();
                        PseudoRandomHelper potionRandom = new PseudoRandomHelper(potionPool.Select(p => p.Weight).ToList());
                        RoguePotionPicked = potionPool[potionRandom.GetRandom(RunManager.Instance.随机卡牌奖励种子)].id;
                    }
                    else
                    {
                        List<Talent_> pillPool = DataManager.Instance.GetAll<Talent_>().Where(pill => pill.Type.Contains("丹药") && pill.Price > 0 && pill.Price < 50
                            && RunManager.Instance.Items.All(item => item.Id != pill.id)).ToList();
                        // The pill already offered on PillBtn is taken out of the pool so the two
                        // pill buttons differ. No rogue pill button appears if nothing is left.
                        if (pillId != "")
                            pillPool.Remove(DataManager.Instance.Get<Talent_>(pillId));
                        if (pillPool.Count > 0)
                        {
                            BtnList.Add(RoguePillBtn);
                            roguePillId = Utils.PickTalentFromPool(pillPool).id;
                        }
                    }
                }

                // "灵石翻倍" doubles the base crystal, so 20 becomes 40. The rogue amount is an
                // integer from 13 to 17, because Unity's integer Random.Range excludes its upper
                // bound.
                CrystalPicked = crystal * (RunManager.Instance.CurBonusConfig != null && RunManager.Instance.CurBonusConfig.Type == "灵石翻倍" ? 2 : 1);
                EventCrystalPicked = eventCrystal;
                RogueCrystalPicked = Random.Range(13, 18);
            }
            else if (restPlace == "洞窟")
            {
                BtnList.Add(CaveDrawBtn);
            }
            else if (location == "Temple")
            {
                BtnList.Add(InnCureBtn);
            }
            else if (restPlace == "酒窖")
            {
                BtnList.Add(InnDeleteBtn);
            }
            else if (restPlace == "瀑布")
            {
                BtnList.Add(CaveUpgradeBtn);
            }
            else if (restPlace == "渡口")
            {
                BtnList.Add(DockDrawBtn);
            }
            else if (restPlace == "小岛")
            {
                BtnList.Add(PickBtn);
                // The island gives crystals drawn with Next(45, 56), plus one potion picked evenly
                // from every droppable "道具" talent with no color filter.
                CrystalPicked = RunManager.Instance.随机卡牌奖励种子.Next(45, 56);
                PotionsPicked = new List<string>();
                BtnList.Add(PotionBtns[0]);
                List<Talent_> potionPool = DataManager.Instance.GetAll<Talent_>().Where(it => it.Type == "道具" && !it.CannotDrop).ToList();
                PotionsPicked.Add(potionPool[RunManager.Instance.随机卡牌奖励种子.Next(0, potionPool.Count)].id);
            }
            else if (restPlace == "漩涡")
            {
                BtnList.Add(IslandTransformBtn);
            }

            // These four locations also get DrawBtn when PlaceExtraDraw is set.
            if (location == "Cave" || location == "Temple" || location == "Cellar" || location == "Fall")
            {
                if (RunManager.Instance.PlaceExtraDraw)
                    BtnList.Add(DrawBtn);
            }

            // Both draw counters start at zero on each new screen.
            DrawCnt = 0;
            DockDrawCnt = 0;

            // Root children with a MoveController that are not offered are moved to viewport x 2,
            // beyond the right edge of the main camera's view.
            if (Camera.main != null)
            {
                for (int i = 0; i < transform.Find("Root").childCount; i++)
                {
                    Transform child = transform.Find("Root").GetChild(i);
                    if (child.GetComponent<MoveController>() != null && !BtnList.Contains(child.gameObject))
                        child.position = Camera.main.ViewportToWorldPoint(new Vector3(2f, 0f, 0f));
                }
            }
            else
            {
                Debug.LogError("MainCamera is null!");
            }

            // Each offered button gets a randomly chosen background. The same number selects the
            // matching "悬停" sprite for its Glow child and, when present, its Flicker child.
            foreach (GameObject btn in BtnList)
            {
                int bgIndex = Utils.随机数(0, 3);
                btn.GetComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>("UI/选奖励底片" + (bgIndex + 1).ToString());
                btn.transform.Find("Glow").GetComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>("UI/选奖励底片" + (bgIndex + 1).ToString() + "悬停");
                if (btn.transform.Find("Flicker") != null)
                    btn.transform.Find("Flicker").GetComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>("UI/选奖励底片" + (bgIndex + 1).ToString() + "悬停");
            }
        }

        /// <summary>
        /// Marks the screen shown and plays the sound. It then fades out the relic backdrop if it
        /// is active, fades in the map background, activates Root and lays the buttons out with
        /// Refresh(). It returns an already completed task, so awaiting it does not wait for any
        /// fade.
        /// </summary>
        public Task Show()
        {
            IsShowed = true;
            Debug.Log("show");
            SfxManager.Instance.PlaySfx("战斗结算");

            if (RelicManager.Instance.bgd.activeSelf)
            {
                RelicManager.Instance.bgd.GetComponent<Anim_FadeOut>().FadeOut(true);
            }

            RunManager.Instance.Map.transform.Find("Background").gameObject.SetActive(true);
            RunManager.Instance.Map.transform.Find("Background").GetComponent<Anim_FadeIn>().FadeIn();
            transform.Find("Root").gameObject.SetActive(true);

            // A pending key is handed to GameManager once and the flag is cleared, so showing the
            // screen again does not grant it twice.
            if (RunManager.Instance.CurKey)
            {
                GameManager.Instance.GetKey();
                RunManager.Instance.CurKey = !RunManager.Instance.CurKey;
            }
            Refresh();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Clears IsShowed at once, which stops Update input and Refresh's automatic leave, then
        /// starts the fades on Root and the map background. Like Show, it completes immediately.
        /// </summary>
        public Task Hide()
        {
            IsShowed = false;
            Debug.Log("close");
            transform.Find("Root").GetComponent<Anim_FadeOut>().FadeOut(true);
            RunManager.Instance.Map.transform.Find("Background").GetComponent<Anim_FadeOut>().FadeOut(true);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Updates each listed button's contents, removes DrawBtn when draws are used up, stacks
        /// the buttons, and leaves the screen when none remain. When isInitial is true the buttons
        /// snap to place; otherwise they tween over 0.1 seconds. The method is async void, so
        /// callers continue before the leave steps finish.
        /// </summary>
        private async void Refresh(bool isInitial = true)
        {
            // Rearrange
            for (int i = 0; i < BtnList.Count; i++)
            {
                // ForceMeshUpdate makes textBounds match the current text, and the crystal icon is
                // then placed just after the label. A label 1.0 wide puts the icon at x -0.279.
                if (BtnList[i] == PickBtn)
                {
                    TextMeshPro tm = BtnList[i].transform.Find("Tooltip").GetComponent<TextMeshPro>();
                    tm.ForceMeshUpdate();
                    BtnList[i].transform.Find("Crystal").localPosition = new Vector3(-1.279f + tm.textBounds.size.x, 0, -0.2f);
                    BtnList[i].transform.Find("Crystal").GetComponentInChildren<MoneyTextController>().SetMoney(CrystalPicked);
                }
                else if (BtnList[i] == EventPickBtn)
                {
                    TextMeshPro tm = BtnList[i].transform.Find("Tooltip").GetComponent<TextMeshPro>();
                    tm.ForceMeshUpdate();
                    BtnList[i].transform.Find("Crystal").localPosition = new Vector3(-1.279f + tm.textBounds.size.x, 0, -0.2f);
                    BtnList[i].transform.Find("Crystal").GetComponentInChildren<MoneyTextController>().SetMoney(EventCrystalPicked);
                }
                else if (BtnList[i] == RoguePickBtn)
                {
                    TextMeshPro tm = BtnList[i].transform.Find("Tooltip").GetComponent<TextMeshPro>();
                    tm.ForceMeshUpdate();
                    BtnList[i].transform.Find("Crystal").localPosition = new Vector3(-1.279f + tm.textBounds.size.x, 0, -0.2f);
                    BtnList[i].transform.Find("Crystal").GetComponentInChildren<MoneyTextController>().SetMoney(RogueCrystalPicked);
                }
                else if (PotionBtns.Contains(BtnList[i]))
                {
                    // The potion id is found through the button's index in PotionBtns, which
                    // relies on PotionsPicked staying aligned with it.
                    Talent_ potion = DataManager.Instance.Get<Talent_>(PotionsPicked[PotionBtns.IndexOf(BtnList[i])]);
                    TextMeshPro text1 = BtnList[i].transform.Find("Tooltip1").GetComponent<TextMeshPro>();
                    TextMeshPro text2 = BtnList[i].transform.Find("Tooltip2").GetComponent<TextMeshPro>();
                    text1.text = DataManager.GetTextForCurLangById("获得道具");
                    text1.ForceMeshUpdate();
                    // If the label lookup returns "missing", the label is blanked and the icon and
                    // name move to fixed positions; otherwise both follow the label's width.
                    if (text1.text == "missing")
                    {
                        text1.text = "";
                        BtnList[i].transform.Find("Potion").localPosition = new Vector3(-1.429f, 0, -0.2f);
                        text2.transform.localPosition = new Vector3(-0.7f, 0, -0.2f);
                    }
                    else
                    {
                        BtnList[i].transform.Find("Potion").localPosition = new Vector3(-1.279f + text1.textBounds.size.x, 0, -0.2f);
                        text2.transform.localPosition = new Vector3(-0.55f + text1.textBounds.size.x, 0, -0.2f);
                    }
                    text2.text = potion.Name;
                    BtnList[i].transform.Find("Potion").GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite("Items/" + potion.Pic);
                    BtnList[i].GetComponent<ItemTextController>().RefreshText(potion.id, default);
                }
                else if (BtnList[i] == RoguePotionBtn)
                {
                    Talent_ potion = DataManager.Instance.Get<Talent_>(RoguePotionPicked);
                    TextMeshPro text1 = BtnList[i].transform.Find("Tooltip1").GetComponent<TextMeshPro>();
                    TextMeshPro text2 = BtnList[i].transform.Find("Tooltip2").GetComponent<TextMeshPro>();
                    text1.text = DataManager.GetTextForCurLangById("获得道具");
                    text1.ForceMeshUpdate();
                    if (text1.text == "missing")
                    {
                        text1.text = "";
                        BtnList[i].transform.Find("Potion").localPosition = new Vector3(-1.429f, 0, -0.2f);
                        text2.transform.localPosition = new Vector3(-0.7f, 0, -0.2f);
                    }
                    else
                    {
                        BtnList[i].transform.Find("Potion").localPosition = new Vector3(-1.279f + text1.textBounds.size.x, 0, -0.2f);
                        text2.transform.localPosition = new Vector3(-0.55f + text1.textBounds.size.x, 0, -0.2f);
                    }
                    text2.text = potion.Name;
                    BtnList[i].transform.Find("Potion").GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite("Items/" + potion.Pic);
                    BtnList[i].GetComponent<ItemTextController>().RefreshText(potion.id, default);
                }
                else if (BtnList[i] == PillBtn)
                {
                    Talent_ potion = DataManager.Instance.Get<Talent_>(pillId);
                    TextMeshPro text1 = PillBtn.transform.Find("Tooltip1").GetComponent<TextMeshPro>();
                    TextMeshPro text2 = PillBtn.transform.Find("Tooltip2").GetComponent<TextMeshPro>();
                    text1.text = DataManager.GetTextForCurLangById("获得丹药");
                    text1.ForceMeshUpdate();
                    if (text1.text == "missing")
                    {
                        text1.text = "";
                        BtnList[i].transform.Find("Potion").localPosition = new Vector3(-1.429f, 0, -0.2f);
                        text2.transform.localPosition = new Vector3(-0.7f, 0, -0.2f);
                    }
                    else
                    {
                        BtnList[i].transform.Find("Potion").localPosition = new Vector3(-1.279f + text1.textBounds.size.x, 0, -0.2f);
                        text2.transform.localPosition = new Vector3(-0.55f + text1.textBounds.size.x, 0, -0.2f);
                    }
                    text2.text = potion.Name;
                    // Pill icons are loaded from a different sprite folder than potion icons.
                    BtnList[i].transform.Find("Potion").GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite("丹图标/商店版/" + potion.Pic);
                    BtnList[i].GetComponent<ItemTextController>().RefreshText(potion.id, default);
                }
                else if (BtnList[i] == RoguePillBtn)
                {
                    Talent_ potion = DataManager.Instance.Get<Talent_>(roguePillId);
                    TextMeshPro text1 = RoguePillBtn.transform.Find("Tooltip1").GetComponent<TextMeshPro>();
                    TextMeshPro text2 = RoguePillBtn.transform.Find("Tooltip2").GetComponent<TextMeshPro>();
                    text1.text = DataManager.GetTextForCurLangById("获得丹药");
                    text1.ForceMeshUpdate();
                    if (text1.text == "missing")
                    {
                        text1.text = "";
                        BtnList[i].transform.Find("Potion").localPosition = new Vector3(-1.429f, 0, -0.2f);
                        text2.transform.localPosition = new Vector3(-0.7f, 0, -0.2f);
                    }
                    else
                    {
                        BtnList[i].transform.Find("Potion").localPosition = new Vector3(-1.279f + text1.textBounds.size.x, 0, -0.2f);
                        text2.transform.localPosition = new Vector3(-0.55f + text1.textBounds.size.x, 0, -0.2f);
                    }
                    text2.text = potion.Name;
                    BtnList[i].transform.Find("Potion").GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite("丹图标/商店版/" + potion.Pic);
                    BtnList[i].GetComponent<ItemTextController>().RefreshText(potion.id, default);
                }
                else if (BtnList[i] == DrawBtn && DrawCnt >= int.Parse(GameManager.GetSystemData("领悟最大次数")))
                {
                    DOTween.Kill(BtnList[i].transform);
                    BtnList[i].transform.position = BtnList[i].GetComponent<MoveController>().OldPosition;
                    // Removing at i and then stepping i back keeps the next button from being
                    // skipped.
                    BtnList.RemoveAt(i);
                    i--;
                }
                else if (BtnList[i] == BonusCureBtn || BtnList[i] == BonusThriveBtn)
                {
                    // Bonus buttons show the name of the current bonus.
                    BtnList[i].transform.Find("Tooltip").GetComponent<TextMeshPro>().text = RunManager.Instance.CurBonusConfig.Name;
                }
            }

            if (isInitial)
            {
                // Up to four buttons stack downward from y 1.66 in steps of 0.9, giving 1.66,
                // 0.76, -0.14 and -1.04.
                if (BtnList.Count <= 4)
                {
                    for (int i = 0; i < BtnList.Count; i++)
                    {
                        BtnList[i].transform.localPosition = new Vector3(-1.12f, 1.66f - 0.9f * i, -0.1f);
                    }
                }
                else
                {
                    // With more than four, the last button is pinned at -1.04 and the stack grows
                    // upward. With five buttons, index 4 sits at -1.04 and index 0 at 2.56.
                    for (int i = BtnList.Count - 1; i >= 0; i--)
                    {
                        int pos = BtnList.Count - i - 1;
                        BtnList[i].transform.localPosition = new Vector3(-1.12f, -1.04f + 0.9f * pos, -0.1f);
                    }
                }
            }
            else
            {
                if (BtnList.Count <= 4)
                {
                    for (int i = 0; i < BtnList.Count; i++)
                    {
                        BtnList[i].transform.DOLocalMove(new Vector3(-1.12f, 1.66f - 0.9f * i, -0.1f), 0.1f);
                    }
                }
                else
                {
                    for (int i = BtnList.Count - 1; i >= 0; i--)
                    {
                        int pos = BtnList.Count - i - 1;
                        BtnList[i].transform.DOLocalMove(new Vector3(-1.12f, -1.04f + 0.9f * pos, -0.1f), 0.1f);
                    }
                }
            }

            // An empty list on a shown screen runs the same leave rules as the skip controls,
            // without the checks for unclaimed draws.
            if (BtnList.Count == 0 && IsShowed)
            {
                if (BackToEvent)
                {
                    RunManager.Instance.UnknownMapNode.SetActive(true);
                    RunManager.Instance.UnknownMapNode.transform.Find("事件图").GetComponent<Anim_ScaleBack>().enabled = false;
                    RunManager.Instance.UnknownMapNode.GetComponent<Event>().Refresh(false);
                    await Hide();
                    await RunManager.Instance.Player.Die(true);
                    BackToEvent = false;
                }
                else if (RunManager.Instance.IsNextStage)
                {
                    RunManager.Instance.Map.NextStage();
                    if (RunManager.Instance.HasEffect("重病缠身"))
                    {
                        await RunManager.Instance.SetMaxHpToInt(RunManager.Instance.Player.MaxHp - 30);
                    }
                }
                else
                {
                    RunManager.Instance.Map.NextFloor();
                    RunManager.Instance.Map.RoadPicking = true;
                    Debug.Log("this is executed");
                    await RunManager.Instance.OpenMap();
                }
            }
        }

        /// <summary>
        /// Flies a potion icon from the clicked button to the next free slot, then adds the item.
        /// idx indexes PotionsPicked, or is -1 for the rogue potion. The method is async void, so
        /// the caller does not wait for it.
        /// </summary>
        private async void AddPotion(RaycastHit hit, int idx)
        {
            var potion = ResHelper.Instantiate("Prefabs/Potion");
            
            potion.GetComponent<SpriteRenderer>().sprite = idx != -1 ? ResHelper.GetSkillSprite("Items/" + DataManager.Instance.Get<Talent_>(PotionsPicked[idx]).Pic) : 
                ResHelper.GetSkillSprite("Items/" + DataManager.Instance.Get<Talent_>(RoguePotionPicked).Pic);
            // The start position is read before the first await, while the button is still where
            // it was clicked.
            Vector3 startPos = hit.collider.transform.Find("Potion").position;
            potion.transform.position = startPos;

            // Slot names count from 1, so with two potions held the icon flies to "PotionPos3".
            // The -5 z offset keeps the icon in front.
            Vector3 endPos = PotionManager.Instance.transform.Find("PotionPos" + (PotionManager.Instance.PotionCards.Count + 1).ToString()).position
                + new Vector3(0, 0, -5);
            // DOBlendableMoveBy moves the icon by the difference between the two points rather
            // than to a target point.
            await TaskHelper.Wait(potion.transform.DOBlendableMoveBy(endPos - startPos, 0.4f));

            RunManager.Instance.AnimOnPoint("获得道具", endPos);
            // The arrival effect plays at the slot, and the icon is destroyed before the item is
            // added.
            Destroy(potion);
            await RunManager.Instance.AddItem(idx != -1 ? PotionsPicked[idx] : RoguePotionPicked, false);
        }

        /// <summary>
        /// Flashes the Flicker child on for 0.07 s, off for 0.02 s, on for 0.07 s, then off; the
        /// button must have a Flicker child.
        /// </summary>
        private async void BtnGlowAnim(GameObject btn)
        {
            btn.transform.Find("Flicker").gameObject.SetActive(true);
            await TaskHelper.Wait(0.07f);
            btn.transform.Find("Flicker").gameObject.SetActive(false);
            await TaskHelper.Wait(0.02f);
            btn.transform.Find("Flicker").gameObject.SetActive(true);
            await TaskHelper.Wait(0.07f);
            btn.transform.Find("Flicker").gameObject.SetActive(false);
        }
    }
}
