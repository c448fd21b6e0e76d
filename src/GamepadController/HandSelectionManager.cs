/*
 * Runs the battle's pick-cards-from-hand step. Show switches the battle to Select state, clears
 * the chosen list, creates the confirmation task and writes the tooltip; Hide awaits that task,
 * restores state and returns the chosen cards. While selecting, Update reads gamepad buttons,
 * mouse clicks or number keys and moves cards between Battle.Instance.Hand and selectedCards;
 * RefreshSelected then lays the chosen cards out in a centered row. SelectionConfirmed is shared
 * by all of these, so Show must run before Update can complete it or Hide can await it. A check
 * toggle dims the screen and hides the chosen cards so the hand can be viewed, then undoes this.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;

namespace DeckBuildingGame
{
    /// <summary>
    /// Scene singleton reached through Instance; every move between hand and chosen list also goes
    /// through Battle.Instance.
    /// </summary>
    public class HandSelectionManager : MonoBehaviour
    {
        /// <summary>
        /// Space between chosen cards as a fraction of card width: with a width of 2, card centers
        /// sit 2 * 1.2 = 2.4 apart.
        /// </summary>
        private readonly float selectedXGapRate = 0.2f;
        /// <summary>
        /// Height of the chosen row as a fraction of screen height, counted from the bottom in
        /// screen coordinates.
        /// </summary>
        private readonly float selectedHeightRate = 0.65f;

        public static HandSelectionManager Instance { get; private set; }
        private bool confirmIndex;            // 用于判断是否推杆二一新锁定过一次卡牌
        /// <summary>
        /// Time.time before which the left stick can't move cardIndex again.
        /// </summary>
        private float coolDown;

        public GameObject CheckBtnCollider;
        public GameObject BlankCover;
        public GameObject ConfirmBtn;
        public GameObject Glow;
        public GameObject 返回查看牌;
        public TextMeshPro Tooltip;
        /// <summary>
        /// While true, the chosen cards are hidden and the selection input at the end of Update is
        /// skipped.
        /// </summary>
        [FormerlySerializedAs("isBlack")]
        public bool isChecking;
        public List<Card> selectedCards;
        [HideInInspector]
        public int SelectionCnt;
        /// <summary>
        /// Created in Show and completed with true by a confirm press; Hide awaits it and then sets
        /// it to null.
        /// </summary>
        public TaskCompletionSource<bool> SelectionConfirmed;
        private Vector3 cardSize;
        /// <summary>
        /// Index into selectedCards of the card the gamepad highlights in selectingState; left and
        /// right wrap it around the list.
        /// </summary>
        public int cardIndex;
        
        private void Awake()
        {
            // A second copy destroys itself so Instance keeps pointing at the first one.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            selectedCards = new List<Card>();
            confirmIndex = false;
        }
        
        private void Start()
        {
            cardSize = ResHelper.GetAsset<GameObject>("Prefabs/Card").transform.Find("CardBase").GetComponent<SpriteRenderer>().bounds.size;
        }
        
        private void Update()
        {
            // Drives Glow at the end of Update; only the mouse path sets it, when the pointer is
            // over the check button.
            bool flag1 = false;
            if (GameManager.Instance.ControllerInputMode && Battle.Instance.PlayerState == BattleState.Select)
            {
                // Confirm needs the button visible and either SelectionCnt above 500 or the exact
                // count reached, the same rule as the mouse path.
                if (ConfirmBtn.gameObject.activeSelf && UnityEngine.InputSystem.Gamepad.current.buttonNorth.wasPressedThisFrame && (this.SelectionCnt > 500 || this.IsFull()))
                    this.SelectionConfirmed.TrySetResult(true);
                // The select button toggles the check view with the same steps as clicking
                // CheckBtnCollider.
                if (this.transform.Find("CheckButton").gameObject.activeSelf && UnityEngine.InputSystem.Gamepad.current.selectButton.wasPressedThisFrame)
                {
                    DarkController component = this.transform.Find("Black").GetComponent<DarkController>();
                    if (!this.isChecking)
                    {
                        // Entering check view: undim, hide confirm and tooltip, hide chosen cards,
                        // show 返回查看牌; the else branch reverses each step.
                        component.SetToBlack(false, true);
                        this.BlankCover.SetActive(true);
                        this.ConfirmBtn.SetActive(false);
                        this.Tooltip.gameObject.SetActive(false);
                        this.isChecking = true;
                        foreach (Card selectedCard in this.selectedCards)
                            selectedCard.CardView.gameObject.SetActive(false);
                        this.返回查看牌.SetActive(true);
                    }
                    else
                    {
                        component.SetToBlack(true, true);
                        this.BlankCover.SetActive(false);
                        this.ConfirmBtn.SetActive(true);
                        this.Tooltip.gameObject.SetActive(true);
                        foreach (Card selectedCard in this.selectedCards)
                            selectedCard.CardView.gameObject.SetActive(true);
                        this.返回查看牌.SetActive(false);
                        this.isChecking = false;
                    }
                }
                if (UnityEngine.InputSystem.Gamepad.current.buttonSouth.wasPressedThisFrame)
                    this.ControllerButtonAPressed();
                // In selectingState the highlighted chosen card is drawn at 1.2 scale and every
                // other chosen card at 1.
                if (GameManager.Instance.controllerState == GameManager.ControllerState.selectingState)
                {
                    this.ControllerButtonLeftOrRightPressed();
                    foreach (Card selectedCard in this.selectedCards)
                    {
                        if (!(selectedCard == this.selectedCards[this.cardIndex]))
                            selectedCard.CardView.ScaleTo(1f, 0f);
                        else
                            selectedCard.CardView.ScaleTo(1.2f, 0f);
                    }
                }
            }
            else
            {
                RaycastHit hitInfo;
                // Mouse input only counts when a ray from the cursor hits a collider.
                if (Battle.Instance.PlayerState == BattleState.Select && Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hitInfo))
                {
                    // A click counts only on release over the collider recorded in
                    // GameManager.Instance.LastHit, so pressing on one object and releasing on
                    // another does nothing.
                    if (Input.GetKeyUp(KeyCode.Mouse0) && hitInfo.collider == GameManager.Instance.LastHit)
                    {
                        if (hitInfo.collider.gameObject == this.ConfirmBtn && (this.SelectionCnt > 500 || this.IsFull()))
                            this.SelectionConfirmed.TrySetResult(true);
                        else if (hitInfo.collider.gameObject == this.CheckBtnCollider)
                        {
                            flag1 = true;
                            DarkController component = this.transform.Find("Black").GetComponent<DarkController>();
                            if (!this.isChecking)
                            {
                                component.SetToBlack(false, true);
                                this.BlankCover.SetActive(true);
                                this.ConfirmBtn.SetActive(false);
                                this.Tooltip.gameObject.SetActive(false);
                                this.isChecking = true;
                                foreach (Card selectedCard in this.selectedCards)
                                    selectedCard.CardView.gameObject.SetActive(false);
                                this.返回查看牌.SetActive(true);
                            }
                            else
                            {
                                component.SetToBlack(true, true);
                                this.BlankCover.SetActive(false);
                                this.ConfirmBtn.SetActive(true);
                                this.Tooltip.gameObject.SetActive(true);
                                foreach (Card selectedCard in this.selectedCards)
                                    selectedCard.CardView.gameObject.SetActive(true);
                                this.返回查看牌.SetActive(false);
                                this.isChecking = false;
                            }
                        }
                    }
                    else if (hitInfo.collider.gameObject == this.CheckBtnCollider)
                        flag1 = true;
                }
            }
            // Runs in both input modes: a left click on HoverHand or a number key picks or returns
            // a card, unless the check view is open.
            if (Battle.Instance.PlayerState == BattleState.Select && !this.isChecking)
            {
                if (Battle.Instance.HoverHand != null && Input.GetKeyDown(KeyCode.Mouse0))
                {
                    this.DoSelection(Battle.Instance.HoverHand);
                }
                else
                {
                    foreach (Card card in Battle.Instance.Hand)
                    {
                        // Number keys map to hand positions: the third card answers to Alpha3.
                        // Cards with the "底牌" keyword or with CanSelect false are skipped, and
                        // only the first match in a frame is taken.
                        if (Input.GetKeyDown((KeyCode)((int)KeyCode.Alpha1 + Battle.Instance.Hand.IndexOf(card))) && !KeywordHelper.HasKeyword(card.Config.Keyword, "底牌") && card.CardView.CanSelect)
                        {
                            this.DoSelection(card);
                            break;
                        }
                    }
                }
            }
            // Written every frame, so Glow turns off as soon as the pointer leaves the check
            // button.
            this.Glow.SetActive(flag1);
        }

        //手柄选择
        private void ControllerButtonAPressed()
        {
            // Here A returns the highlighted chosen card to the hand and resets cardIndex to 0;
            // when the last one goes back, controllerState drops to cardState.
            if (GameManager.Instance.controllerState == GameManager.ControllerState.selectingState)    // 若已在卡牌选择中
            {
                Card curCard = selectedCards[cardIndex];   // 选中的卡牌
                if(selectedCards.Count > 0 && curCard != null)  // 如果手上的牌大于0就允许退回
                {
                    selectedCards.Remove(curCard);
                    Battle.Instance.Hand.Add(curCard);
                    if(selectedCards.Count == 0)  // 如果退回牌后状态数量归零，则退出状态
                    {
                        GameManager.Instance.controllerState = GameManager.ControllerState.cardState;
                    }
                    cardIndex = 0;
                    Battle.Instance.RefreshHand(0.4f, false);
                    this.RefreshSelected();
                    return;
                }
            }
            else if(Battle.Instance.HoverHand != null)
            {
                Battle.Instance.Hand.Remove(Battle.Instance.HoverHand);                          // 之前摸到多一张打掉，现在合理一点
                if (this.IsFull())            // 选牌达到上限后，最长的牌被还回去
                {
                    Card addCard = selectedCards[0];
                    Battle.Instance.Hand.Add(addCard);
                    selectedCards.Remove(addCard);
                }
                selectedCards.Add(Battle.Instance.HoverHand);
                if (Battle.Instance.Hand.Count > 0) 
                    Battle.Instance.HoverHand = Battle.Instance.Hand[0];
                Battle.Instance.RefreshHand(0.4f, false);
                this.RefreshSelected();
            }
        }


        /// <summary>
        /// Wraps cardIndex both ways: with 3 chosen, left from 0 gives -1 + 3 = 2, and right from 2
        /// gives 3 - 3 = 0. A d-pad press and a stick push can both move it in one frame.
        /// </summary>
        private void ControllerButtonLeftOrRightPressed()
        {
            List<Card> selectedCards = this.selectedCards;
            if (UnityEngine.InputSystem.Gamepad.current.dpad.left.wasPressedThisFrame)
            {
                this.cardIndex--;
                this.cardIndex = this.cardIndex < 0 ? this.cardIndex + selectedCards.Count : this.cardIndex;
            }
            else if (UnityEngine.InputSystem.Gamepad.current.dpad.right.wasPressedThisFrame)
            {
                this.cardIndex++;
                this.cardIndex = this.cardIndex >= selectedCards.Count ? this.cardIndex - selectedCards.Count : this.cardIndex;
            }

            // The stick must pass 0.3 on x, and then waits 0.3 s before it can step again.
            if (UnityEngine.InputSystem.Gamepad.current.leftStick.ReadValue().x < -0.3f && coolDown <= Time.time)
            {
                this.cardIndex--;
                this.cardIndex = this.cardIndex < 0 ? this.cardIndex + selectedCards.Count : this.cardIndex;
                coolDown = Time.time + 0.3f;                        // 增加间隔时间
            }
            else if (UnityEngine.InputSystem.Gamepad.current.leftStick.ReadValue().x > 0.3f && coolDown <= Time.time)
            {
                this.cardIndex++;
                this.cardIndex = this.cardIndex >= selectedCards.Count ? this.cardIndex - selectedCards.Count : this.cardIndex;
                coolDown = Time.time + 0.3f;
            }
        }

        /// <summary>
        /// Toggles a card: a hand card joins the chosen list, pushing out the oldest if full; a
        /// chosen card goes back to the hand; any other card is ignored.
        /// </summary>
        private void DoSelection(Card card)
        {
            if (Battle.Instance.Hand.Contains(card))
            {
                Battle.Instance.Hand.Remove(card);
                if (this.IsFull())
                {
                    Card card1 = this.selectedCards[0];
                    Battle.Instance.Hand.Add(card1);
                    this.selectedCards.Remove(card1);
                }
                this.selectedCards.Add(card);
                Battle.Instance.RefreshHand(0.4f, false);
                this.RefreshSelected();
            }
            else
            {
                if (!this.selectedCards.Contains(card))
                    return;
                this.selectedCards.Remove(card);
                Battle.Instance.Hand.Add(card);
                Battle.Instance.RefreshHand(0.4f, false);
                this.RefreshSelected();
            }
        }

        /// <summary>
        /// Waits for confirmation, then leaves Select state, unlocks the top UI, hides the
        /// selection controls and returns selectedCards itself.
        /// </summary>
        public async Task<List<Card>> Hide()
        {
            await SelectionConfirmed.Task;
            SelectionConfirmed = null;
            Battle.Instance.PlayerState = BattleState.Normal;
            RunManager.Instance.IsTopUILocked = false;
            isChecking = false;
            ConfirmBtn.SetActive(false);
            Tooltip.gameObject.SetActive(false);
            // Restores the controller state saved in Discard.nowadayState; a saved potionState
            // falls back to cardState when there are no potion buttons.
            if (Discard.nowadayState == GameManager.ControllerState.potionState && PotionManager.Instance.PotionBtns.Count == 0)
                GameManager.Instance.controllerState = GameManager.ControllerState.cardState;
            else
                GameManager.Instance.controllerState = Discard.nowadayState;
            Battle.Instance.HoverHand = null;
            transform.Find("Black").GetComponent<DarkController>().SetToBlack(false, false);
            transform.Find("CheckButton").gameObject.SetActive(false);
            Battle.Instance.RefreshHand(0.4f, false);
            return selectedCards;
        }

        /// <summary>
        /// Starts a selection for selectionCntRef cards; returns after the hand has been laid out
        /// and the screen dimmed, without waiting for confirmation.
        /// </summary>
        public async Task Show(int selectionCntRef)
        {
            Debug.Log("Selection begins...  " + selectionCntRef + " cards needed.");
            RunManager.Instance.IsTopUILocked = true;
            isChecking = false;
            Battle.Instance.PlayerState = BattleState.Select;
            foreach (Card card in Battle.Instance.Hand)
            {
                // Every hand card is reset and marked Affordable or NotAffordable by CanSelect.
                card.CardView.RefreshState = CardView.CardRefreshState.Normal;
                if (card.CardView.CanSelect)
                    card.CardView.SetState(CardView.CardCostState.Affordable, false);
                else
                    card.CardView.SetState(CardView.CardCostState.NotAffordable, false);
            }
            SelectionConfirmed = new TaskCompletionSource<bool>();
            SelectionCnt = selectionCntRef;
            selectedCards.Clear();
            ConfirmBtn.SetActive(true);
            Tooltip.gameObject.SetActive(true);
            GameManager.Instance.controllerState = GameManager.ControllerState.cardState;

            string countText;
            // Tooltip count text: 3 shows "3", 666 shows the text looked up for "任意", and 6663
            // shows the text looked up for "最多" followed by 3.
            if (SelectionCnt < 500)
                countText = SelectionCnt.ToString();
            else if (SelectionCnt == 666)
                countText = DataManager.GetTextForCurLangById("任意");
            else
                countText = DataManager.GetTextForCurLangById("最多") + (SelectionCnt - 6660);
            Tooltip.text = DataManager.GetTextForCurLangById("请选择") + countText + DataManager.GetTextForCurLangById("张手牌");

            // The dim overlay and check button appear only after the hand refresh has finished.
            await Battle.Instance.RefreshHand(0f, false);
            transform.Find("Black").GetComponent<DarkController>().SetToBlack(true, false);
            transform.Find("CheckButton").gameObject.SetActive(true);
        }

        /// <summary>
        /// Moves each chosen card to its slot in the row, passing delay to MoveTo, and zooms the
        /// one equal to HoverHand. The calls in this file don't await it.
        /// </summary>
        public async Task RefreshSelected(float delay = 0.2f)
        {
            List<Task> moveTasks = new List<Task>();
            for (int i = 0; i < selectedCards.Count; i++)
            {
                Card card = selectedCards[i];
                card.CardView.ZoomIn(card == Battle.Instance.HoverHand);
                moveTasks.Add(card.CardView.MoveTo(GetHandPosition(i, selectedCards.Count), Quaternion.identity, delay, Ease.OutExpo, 0));
            }
            await Task.WhenAll(moveTasks);
        }

        /// <summary>
        /// True only at the exact count: SelectionCnt 3 is full at 3 cards, 6662 at 2 cards; 666
        /// and other values from 500 to 6660 are never full.
        /// </summary>
        public bool IsFull()
        {
            return (SelectionCnt < 500 && selectedCards.Count == SelectionCnt)
                || (SelectionCnt > 6660 && selectedCards.Count == SelectionCnt - 6660);
        }

        /// <summary>
        /// Centers curSelected cards on screen: with 3 cards, index 0 shifts left by 1.2 widths,
        /// index 1 stays centered, index 2 shifts right. Each later card gets a z one unit lower.
        /// </summary>
        private Vector3 GetHandPosition(int index, int curSelected)
        {
            Vector3 boundSize = selectedCards[index].CardView.BoundSize;
            Vector3 position = Camera.main.ScreenToWorldPoint(new Vector2(Screen.width / 2, Screen.height * selectedHeightRate));
            position.z = -15.1f - index;
            position.x -= (1f + selectedXGapRate) * boundSize.x * ((curSelected - 1) / 2f - index);
            return position;
        }
    }
}
