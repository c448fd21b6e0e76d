/*
 * Lays out a set of cards in a grid under this object, lets the player scroll through them and,
 * when picking is allowed, choose cards with mouse or gamepad, then tears the display down again.
 * CreateAndShow builds the card views and arms SelectionConfirmed. Update reads input every frame,
 * fills SelectedCards and completes that task. PickComplete awaits the task, sends unpicked cards
 * to the discard pile when predicting, and calls Hide, which destroys the views and resets the
 * shared flags. LateUpdate pulls the grid back whenever scrolling goes beyond scrollLimit, and
 * Show redisplays cards still held in ListedCards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using DG.Tweening;
using Cysharp.Threading.Tasks;

namespace DeckBuildingGame
{
    /// <summary>
    /// A single scene-wide instance drives both the read-only deck view and the card-picking views,
    /// so every session shares the fields below.
    /// </summary>
    public class DisplayManager: MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to run Awake; any later instance destroys its own GameObject.
        /// </summary>
        public static DisplayManager Instance { get; private set; }
        /// <summary>
        /// Cards spawned for the current session, in layout order. cardIndex indexes this list in
        /// controller mode, and Hide destroys the views and then clears the list.
        /// </summary>
        public List<Card> ListedCards;
        /// <summary>
        /// Picks for the current session. CreateAndShow clears it only when a picking session
        /// starts, and PickComplete returns this same list object, so a caller that keeps it will
        /// see it emptied by the next picking session.
        /// </summary>
        public List<Card> SelectedCards;
        /// <summary>
        /// When true, Hide switches off the deck icon's Glow child and resets this flag.
        /// </summary>
        public bool IsShowingDeck;
        /// <summary>
        /// Set by CreateAndShow for a single pick with isUpgrading. A pick then opens the upgrade
        /// preview and disables input instead of completing SelectionConfirmed.
        /// </summary>
        public bool ShowPreview;
        /// <summary>
        /// When true, confirming accepts anywhere from 1 to AllowPicking selections and the
        /// progress text stays hidden. When false, the exact required count must be selected.
        /// </summary>
        public bool IsUpperLimit;
        /// <summary>
        /// Only adds a sound when a card is picked or a selection is confirmed.
        /// </summary>
        public bool IsAstrological;
        /// <summary>
        /// False when fewer cards can be picked than AllowPicking. The required count then falls
        /// back to _cardsCount. For example, AllowPicking 3 with 2 pickable cards requires 2 and
        /// shows "x/2".
        /// </summary>
        private bool _isEnoughCards;
        /// <summary>
        /// Number of cards offered, reduced by one when any card carries the "底牌" keyword.
        /// </summary>
        private int _cardsCount;
        /// <summary>
        /// When set, PickComplete moves every listed card that was not selected into the battle's
        /// discard pile.
        /// </summary>
        public bool IsPredicting;
        /// <summary>
        /// Forces the multi-select flow, with its toggle markers and confirm button, even when
        /// AllowPicking is 1.
        /// </summary>
        public bool IsRemove;
        /// <summary>
        /// 0 means view only. A positive value is how many cards may be selected, and Update
        /// ignores picks entirely at 0.
        /// </summary>
        public int AllowPicking;
        /// <summary>
        /// Created for each picking session. Update completes it with TrySetResult, so repeated
        /// presses in later frames do nothing more, and PickComplete awaits it and then sets it to
        /// null.
        /// </summary>
        public TaskCompletionSource<bool> SelectionConfirmed;
        /// <summary>
        /// Its collider is the raycast target for confirming in mouse mode, and its "ProgressText"
        /// child shows selected/required.
        /// </summary>
        public GameObject ConfirmBtn;
        /// <summary>
        /// The portrait currently in use. CreateAndShow swaps in one of the five variants below
        /// according to the hero; Show instead loads a sprite into whichever object is assigned.
        /// </summary>
        public GameObject HeroStanding;
        public GameObject HeroStanding_0;
        public GameObject HeroStanding_1;
        public GameObject HeroStanding_2;
        public GameObject HeroStanding_3;
        public GameObject HeroStanding_4;
        /// <summary>
        /// Shown for scrolling layouts. Controller card input in Update runs only while this or
        /// TitleText is active.
        /// </summary>
        public TextMeshPro TooltipText;
        /// <summary>
        /// Shown for the non-scrolling card-reward layout.
        /// </summary>
        public TextMeshPro TitleText;

        /// <summary>
        /// True between CreateAndShow/Show and Hide. It gates scrolling and the top-UI unlock in
        /// Hide.
        /// </summary>
        public bool IsShowed;
        public bool IsDragging;
        /// <summary>
        /// World-space size of the card prefab's CardBase sprite, measured in Start. It drives grid
        /// spacing, scrollLimit and tooltip placement.
        /// </summary>
        private Vector3 cardSize;
        /// <summary>
        /// Resting position of the grid. Scroll offset and rebound are measured against its y.
        /// </summary>
        private Vector3 oldPosition;
        /// <summary>
        /// Farthest distance the grid may rest from oldPosition before LateUpdate pulls it back. It
        /// is half the grid height plus the world y of a point BottomBlankRate up from the screen
        /// bottom, floored at 0.
        /// </summary>
        private float scrollLimit;
        private int rowCnt;
        private int colCnt;

        /// <summary>
        /// -0.2 (cards overlap) when scrolling, 0 otherwise, and 0.6 for the non-scrolling reward
        /// layout.
        /// </summary>
        private float horizontalGap;

        /// <summary>
        /// Vertical offset of the resting position for the non-scrolling reward layout. Hide sets
        /// it back to 0.
        /// </summary>
        private readonly float rewardUpGap = 0.5f;

        /// <summary>
        /// A negative gap, so rows overlap slightly.
        /// </summary>
        private readonly float verticalGap = -0.2f;
        /// <summary>
        /// Upper bound of the random extra drop that each card rises from when it appears in the
        /// view-only layout.
        /// </summary>
        private readonly float randomYCap = 0.3f;
        /// <summary>
        /// Fraction of screen height used in scrollLimit, which leaves blank space below the last
        /// row.
        /// </summary>
        private readonly float BottomBlankRate = 0.21f;
        private readonly float scrollSpeed = 1f;
        /// <summary>
        /// Multiplier on overshoot distance per second in LateUpdate's rebound.
        /// </summary>
        private readonly float rewindSpeed = 20f;
        /// <summary>
        /// World y of the mouse on the previous drag frame, so each frame moves the grid only by
        /// the difference.
        /// </summary>
        private float mouseYPos;
        /// <summary>
        /// Chosen per CreateAndShow. Hide clears it, so a Show after Hide takes the non-scrolling
        /// paths.
        /// </summary>
        private bool scrollAllowed;
        private bool isCardReward;
        public GameObject CheckBtn;
        /// <summary>
        /// The "Button" child of CheckBtn, compared against the mouse raycast hit.
        /// </summary>
        private GameObject CheckBtnCollider;
        public GameObject BlankCover;
        public GameObject Glow;
        /// <summary>
        /// Shown only while the checking view is active.
        /// </summary>
        public GameObject 返回查看牌;
        /// <summary>
        /// Toggles the checking view, which hides cards, texts, portrait and confirm button and
        /// shows BlankCover. Hide resets it.
        /// </summary>
        private bool isChecking;
        /// <summary>
        /// Time.time after which the left stick may move the cursor again, giving a repeat every
        /// 0.3 s.
        /// </summary>
        private float coolDown;
        /// <summary>
        /// Controller cursor into ListedCards. CreateAndShow resets it to 0, and
        /// ControllerButtonPressed keeps it within range.
        /// </summary>
        public int cardIndex;

        /// <summary>
        /// While true, Update ignores all input in both branches. It is set when the upgrade
        /// preview opens.
        /// </summary>
        public bool disableControllerInput;

        /// <summary>
        /// Remembered so that leaving the checking view restores the confirm button only if this
        /// session showed it.
        /// </summary>
        private bool showConfirmBtn;
        /// <summary>
        /// Remembered so that leaving the checking view restores the portrait only when requested.
        /// </summary>
        public bool showStandPic;
    
        /// <summary>
        /// Keeps the first instance and resets session state. oldPosition is taken from the scene
        /// placement before any scrolling moves the object.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            ListedCards = new List<Card>();
            SelectedCards = new List<Card>();
            oldPosition = transform.position;
            IsPredicting = false;
            IsShowingDeck = false;
            ShowPreview = false;
            AllowPicking = 0;
            _isEnoughCards = true;
            _cardsCount = 0;
        }

        /// <summary>
        /// Runs before the first Update, so cardSize is ready before any layout. CheckBtn may be
        /// unassigned, in which case there is no check collider.
        /// </summary>
        void Start()
        {
            var cardObj = ResHelper.GetAsset<GameObject>("Prefabs/Card");
            cardSize = cardObj.transform.Find("CardBase").GetComponent<SpriteRenderer>().bounds.size;
            if(CheckBtn!=null) CheckBtnCollider = CheckBtn.transform.Find("Button").gameObject;
        }
        /// <summary>
        /// Picks the controller branch when controller mode is on and cards are listed, and the
        /// mouse branch otherwise. Because this is async void, code after an await resumes on a
        /// later frame, while the return after it still skips the rest of the current call.
        /// </summary>
        async void Update()
        {
            // The list must be non-empty because cardIndex is used to index it directly.
            if (GameManager.Instance.ControllerInputMode && !disableControllerInput && ListedCards != null && ListedCards.Any())
            {
                // Both texts are hidden during the checking view, so the cursor, scrolling and
                // picks pause there while the select button below still works.
                if (TooltipText.gameObject.activeSelf || TitleText.gameObject.activeSelf)
                {
                    ControllerButtonPressed();
                    // Always in range here, because ControllerButtonPressed only moves the index
                    // within 0..Count-1 and CreateAndShow resets it.
                    Card cardSelected = ListedCards[cardIndex];
                    // Keeps the cursor card on screen. If its screen y is above 1000 px or below
                    // 10 px, the whole grid slides by a fixed screen-space offset over 0.15 s,
                    // down when the card is too high and up when it is too low.
                    if (IsShowed && scrollAllowed)
                    {
                        if (Camera.main.WorldToScreenPoint(cardSelected.CardView.transform.position).y > 1000)
                        {
                            StartCoroutine(SlideCoroutine(transform.position, Camera.main.ScreenToWorldPoint(Camera.main.WorldToScreenPoint(transform.position) - new Vector3(0f, 334.414f, 0f))));

                        }
                        else if (Camera.main.WorldToScreenPoint(cardSelected.CardView.transform.position).y < 10)
                        {
                            StartCoroutine(SlideCoroutine(transform.position, Camera.main.ScreenToWorldPoint(Camera.main.WorldToScreenPoint(transform.position) + new Vector3(0f, 334.414f, 0f))));
                        }
                    }
                    // In view-only mode nothing is scaled; each view just gets a hover flag
                    // marking whether it is under the cursor.
                    if (AllowPicking == 0)
                    {
                        foreach (Card card in ListedCards)
                        {
                            if (cardSelected == card)
                                card.CardView.isControllerModeHoved = true;
                            else
                                card.CardView.isControllerModeHoved = false;
                        }
                    }

                    // ClickDelay is set to 0.3 by CreateAndShow and Show, and picks are ignored
                    // until it reaches 0.
                    if (AllowPicking > 0 && RunManager.Instance.ClickDelay <= 0)
                    {

                        if (cardSelected.CardView != null && ListedCards.Contains(cardSelected))
                        {
                            // Enlarges only the cursor card to 1.2 and returns every other card to
                            // 1.
                            foreach (Card card in ListedCards)
                            {
                                if (cardSelected == card)
                                    card.CardView.ScaleTo(1.2f);
                                else
                                    card.CardView.ScaleTo(1f);
                            }

                            // Single pick: one south-button press either completes the selection
                            // with that card or opens the upgrade preview.
                            if (AllowPicking == 1 && !IsRemove)
                            {
                                if (Gamepad.current.buttonSouth.wasPressedThisFrame)
                                {
                                    // After the wait, this resumes on a later frame, and the pick
                                    // is applied then.
                                    await TaskHelper.Wait(0.01f);
                                    if (!ShowPreview)
                                    {
                                        if (IsAstrological)
                                            SfxManager.Instance.PlaySfx($"占星术选牌");
                                        SelectedCards.Add(cardSelected);
                                        SelectionConfirmed.TrySetResult(true);
                                    }
                                    else if (ShowPreview)
                                    {
                                        new CardInfo(cardSelected, false).Print();
                                        disableControllerInput = true;
                                        UpgradePreviewManager.Instance.Show(new CardInfo(cardSelected, false));
                                    }
                                    return;
                                }

                            }
                            else
                            {
                                // Multi-pick or removal: the south button toggles the card. The
                                // "选中" marker's active state decides whether the press removes or
                                // adds, and adding is refused once AllowPicking cards are
                                // selected.
                                if (Gamepad.current.buttonSouth.wasPressedThisFrame)
                                {
                                    GameObject g = cardSelected.CardView.transform.Find("选中").gameObject;
                                    if (g.activeSelf)
                                    {
                                        SelectedCards.Remove(cardSelected);
                                        g.SetActive(false);
                                    }
                                    else if (SelectedCards.Count < AllowPicking)
                                    {
                                        SelectedCards.Add(cardSelected);
                                        g.SetActive(true);
                                    }

                                    // Refreshes the progress text: white when the count equals the
                                    // required count, red otherwise. For example, AllowPicking 2
                                    // with one card selected shows a red "1/2".
                                    if (AllowPicking > 1 || IsRemove)
                                    {
                                        if (!IsUpperLimit)
                                        {
                                            if (SelectedCards.Count == (_isEnoughCards ? AllowPicking : _cardsCount))
                                                ConfirmBtn.transform.Find("ProgressText").GetComponent<TextMeshPro>().color = Color.white;
                                            else
                                                ConfirmBtn.transform.Find("ProgressText").GetComponent<TextMeshPro>().color = Color.red;
                                            ConfirmBtn.transform.Find("ProgressText").GetComponent<TextMeshPro>().text =
                                                SelectedCards.Count + "/" + (_isEnoughCards ? AllowPicking : _cardsCount);
                                        }
                                    }
                                }
                            }
                        }

                        // The north button confirms when the count is valid: from 1 to
                        // AllowPicking in upper-limit mode, otherwise exactly AllowPicking, or
                        // _cardsCount when too few cards were offered.
                        if (AllowPicking > 1 || IsRemove)
                        {
                            if (ConfirmBtn != null)
                            {
                                if (((IsUpperLimit && SelectedCards.Count > 0 && SelectedCards.Count <= AllowPicking) || (!IsUpperLimit && SelectedCards.Count == (_isEnoughCards ? AllowPicking : _cardsCount))) && GameManager.Instance.ControllerInputMode && Gamepad.current.buttonNorth.wasPressedThisFrame)
                                {
                                    if (IsAstrological)
                                        SfxManager.Instance.PlaySfx($"占星术选牌");
                                    SelectionConfirmed.TrySetResult(true);
                                    return;
                                }
                            }
                        }
                    }
                }
                // The select button toggles the checking view. Entering it hides the cards and
                // overlays; leaving restores each piece only under the same conditions that first
                // showed it.
                if(CheckBtn!=null)
                {
                    if(Gamepad.current.selectButton.wasPressedThisFrame)
                    {
                        Debug.Log("SelectButton Pressed");
                        if(!isChecking)
                        {
                            Debug.Log("SelectButton Pressed False");
                            DarkManager.Instance.SetToBlack(false);
                            TooltipText.gameObject.SetActive(false);
                            TitleText.gameObject.SetActive(false);
                            HeroStanding.SetActive(false);
                            ConfirmBtn.SetActive(false);
                            foreach(Card card in ListedCards) card.CardView.gameObject.SetActive(false);
                            返回查看牌.SetActive(true);
                            BlankCover.SetActive(true);
                            isChecking=true;
                        }
                        else
                        {
                            Debug.Log("SelectButton Pressed True");
                            DarkManager.Instance.SetToBlack(true);
                            if(scrollAllowed)TooltipText.gameObject.SetActive(true);
                            if(!scrollAllowed && isCardReward)TitleText.gameObject.SetActive(true);
                            if(showStandPic)HeroStanding.SetActive(true);
                            if(showConfirmBtn)ConfirmBtn.SetActive(true);
                            foreach(Card card in ListedCards) card.CardView.gameObject.SetActive(true);
                            返回查看牌.SetActive(false);
                            BlankCover.SetActive(false);
                            isChecking=false;
                        }
                    }
                    // In controller mode the glow stays on whenever a check button exists, while
                    // the mouse branch lights it only on hover.
                    Glow.SetActive(true);
                }
                else Glow.SetActive(false);
                // The skip button is looked up by name each frame. Pressing east while it is
                // active triggers RunManager's skip after a short wait.
                var skipBtn = GameObject.Find("Game").transform.Find("Skip");
                if (skipBtn != null)
                {
                    if (skipBtn.gameObject.activeSelf && Gamepad.current.buttonEast.wasPressedThisFrame)
                    {
                        await TaskHelper.Wait(0.01f);
                        await RunManager.Instance.SkipBtnHasBeenPressed();
                    }
                }
            }
            else
            {
                // Mouse mode: scrolling and dragging apply only while shown with a scrolling
                // layout, and picks use a raycast from the cursor.
                if (!disableControllerInput)
                {
                    if (IsShowed && scrollAllowed)
                    {
                        // Scrolling the wheel up moves the grid down. LateUpdate pulls it back if
                        // this overshoots.
                        transform.position += new Vector3(0f, -Input.mouseScrollDelta.y * scrollSpeed, 0f);
                        //按下鼠标左键
                        if (Input.GetKeyDown(KeyCode.Mouse0))
                        {
                            IsDragging = true;
                            // Records the world y at press time so the following held frames move
                            // the grid by the mouse's vertical travel.
                            mouseYPos = Camera.main.ScreenToWorldPoint(Input.mousePosition).y;
                        }
                        else if (IsDragging && Input.GetKeyUp(KeyCode.Mouse0))
                        {
                            IsDragging = false;
                        }
                        else if (IsDragging && Input.GetKey(KeyCode.Mouse0))
                        {
                            var newMouseYPos = Camera.main.ScreenToWorldPoint(Input.mousePosition).y;
                            transform.position += new Vector3(0f, newMouseYPos - mouseYPos, 0f);
                            mouseYPos = newMouseYPos;
                        }
                    }
                    if (AllowPicking > 0 && RunManager.Instance.ClickDelay <= 0)
                    {
                        var ray = Camera.main.ScreenPointToRay(Input.mousePosition);
                        RaycastHit hit;
                        // Only colliders on the Default and Rarity layers count, so the first hit
                        // on those layers decides what is under the cursor.
                        if (Physics.Raycast(ray, out hit, Mathf.Infinity, LayerMask.GetMask("Default", "Rarity")))
                        {
                            // Ignores card views that do not belong to this display's current
                            // list.
                            if (hit.collider.GetComponentInParent<CardView>() != null &&
                                ListedCards.Contains(hit.collider.GetComponentInParent<CardView>().Card))
                            {
                                foreach (Card card in ListedCards)
                                {
                                    if (card == hit.collider.GetComponentInParent<CardView>().Card)
                                        card.CardView.ScaleTo(1.2f);
                                    else
                                        card.CardView.ScaleTo(1f);
                                }

                                if (AllowPicking == 1 && !IsRemove)
                                {
                                    // A single pick fires on mouse release, and only when the
                                    // collider under the cursor matches
                                    // GameManager.Instance.LastHit.
                                    if (Input.GetKeyUp(KeyCode.Mouse0) &&
                                        hit.collider == GameManager.Instance.LastHit)
                                    {
                                        if (!ShowPreview)
                                        {
                                            if (IsAstrological)
                                                SfxManager.Instance.PlaySfx($"占星术选牌");
                                            SelectedCards.Add(hit.collider.GetComponentInParent<CardView>().Card);
                                            SelectionConfirmed.TrySetResult(true);
                                        }
                                        else if (ShowPreview)
                                        {
                                            new CardInfo(hit.collider.GetComponentInParent<CardView>().Card, false)
                                                .Print();
                                            disableControllerInput = true;
                                            UpgradePreviewManager.Instance.Show(new CardInfo(
                                                hit.collider.GetComponentInParent<CardView>().Card, false));
                                        }

                                        return;
                                    }
                                }
                                else
                                {
                                    // Multi-pick toggles on mouse press, using the same marker and
                                    // limit rule as the controller path.
                                    if (Input.GetKeyDown(KeyCode.Mouse0))
                                    {
                                        GameObject g = hit.collider.GetComponentInParent<CardView>().transform.Find("选中").gameObject;
                                        if (g.activeSelf)
                                        {
                                            SelectedCards.Remove(hit.collider.GetComponentInParent<CardView>().Card);
                                            g.SetActive(false);
                                        }
                                        else if (SelectedCards.Count < AllowPicking)
                                        {
                                            SelectedCards.Add(hit.collider.GetComponentInParent<CardView>().Card);
                                            g.SetActive(true);
                                        }

                                        if (AllowPicking > 1 || IsRemove)
                                        {
                                            if (!IsUpperLimit)
                                            {
                                                if (SelectedCards.Count == (_isEnoughCards ? AllowPicking : _cardsCount))
                                                    ConfirmBtn.transform.Find("ProgressText").GetComponent<TextMeshPro>()
                                                        .color = Color.white;
                                                else
                                                    ConfirmBtn.transform.Find("ProgressText").GetComponent<TextMeshPro>()
                                                        .color = Color.red;
                                                ConfirmBtn.transform.Find("ProgressText").GetComponent<TextMeshPro>().text =
                                                    SelectedCards.Count + "/" +
                                                    (_isEnoughCards ? AllowPicking : _cardsCount);
                                            }
                                        }
                                    }
                                }
                            }

                            // Clicking the confirm button's collider completes the selection under
                            // the same count rule as the north button.
                            if (AllowPicking > 1 || IsRemove)
                            {
                                if (hit.collider.gameObject == ConfirmBtn)
                                {
                                    if (((IsUpperLimit && SelectedCards.Count > 0 && SelectedCards.Count <= AllowPicking) || (!IsUpperLimit && SelectedCards.Count == (_isEnoughCards ? AllowPicking : _cardsCount))) && Input.GetKeyDown(KeyCode.Mouse0))
                                    {
                                        if (IsAstrological)
                                            SfxManager.Instance.PlaySfx($"占星术选牌");
                                        SelectionConfirmed.TrySetResult(true);

                                        return;
                                    }
                                }
                            }
                        
                            // The check toggle fires on mouse release over the check collider, and
                            // the glow shows only while hovering it. In this branch it is
                            // reachable only when picking is allowed and the ray hits something.
                            if(hit.collider.gameObject == CheckBtnCollider)
                            {
                                if(Input.GetKeyUp(KeyCode.Mouse0))
                                {
                                    if(!isChecking)
                                    {
                                        DarkManager.Instance.SetToBlack(false);
                                        TooltipText.gameObject.SetActive(false);
                                        TitleText.gameObject.SetActive(false);
                                        HeroStanding.SetActive(false);
                                        ConfirmBtn.SetActive(false);
                                        foreach(Card card in ListedCards) card.CardView.gameObject.SetActive(false);
                                        返回查看牌.SetActive(true);
                                        BlankCover.SetActive(true);
                                        isChecking=true;
                                    }
                                    else
                                    {
                                        DarkManager.Instance.SetToBlack(true);
                                        if(scrollAllowed)TooltipText.gameObject.SetActive(true);
                                        if(!scrollAllowed && isCardReward)TitleText.gameObject.SetActive(true);
                                        if(showStandPic)HeroStanding.SetActive(true);
                                        if(showConfirmBtn)ConfirmBtn.SetActive(true);
                                        foreach(Card card in ListedCards) card.CardView.gameObject.SetActive(true);
                                        返回查看牌.SetActive(false);
                                        BlankCover.SetActive(false);
                                        isChecking=false;
                                    }
                                }

                                Glow.SetActive(true);
                            }
                            else Glow.SetActive(false);
                        } 
                    }
                }
            }
        }
        /// <summary>
        /// Moves the grid linearly from start to target over 0.15 s, then snaps exactly to the
        /// target so frame timing cannot leave it short.
        /// </summary>
        IEnumerator SlideCoroutine(Vector3 startPosition, Vector3 targetPosition)
        {
            float elapsedTime = 0f;
            while (elapsedTime < 0.15f)
            {
                float t = elapsedTime / 0.15f;
                transform.position = Vector3.Lerp(startPosition, targetPosition, t);
                elapsedTime += Time.deltaTime;
                yield return null;
            }
            transform.position = targetPosition;
        }

        /// <summary>
        /// Moves cardIndex as if the cards were in rows of five. With five or fewer cards, left and
        /// right wrap around; with more, they stop at the ends, and up and down move by five only
        /// if the result stays in range. For example, with 12 cards, down from index 8 gives 13,
        /// which is out of range, so the index stays 8. The d-pad acts once per press, while the
        /// stick repeats every 0.3 s through coolDown.
        /// </summary>
        public void ControllerButtonPressed()
        {
            if (Gamepad.current.dpad.left.wasPressedThisFrame)
            {
                cardIndex--;
                // Example with 4 cards: from 0, left gives -1 and then wraps to 3. With 12 cards
                // it is clamped back to 0 instead.
                cardIndex = cardIndex < 0 ? (ListedCards.Count <= 5) ? cardIndex + ListedCards.Count : cardIndex + 1 : cardIndex;

            }
            else if (Gamepad.current.dpad.right.wasPressedThisFrame)
            {
                cardIndex++;
                cardIndex = cardIndex >= ListedCards.Count
                    ? (ListedCards.Count <= 5) ? cardIndex - ListedCards.Count : cardIndex - 1
                    : cardIndex;
            }
            else if (Gamepad.current.dpad.up.wasPressedThisFrame)
            {
                if (ListedCards.Count > 5) cardIndex = cardIndex - 5 < 0 ? cardIndex : cardIndex - 5;
            }
            else if (Gamepad.current.dpad.down.wasPressedThisFrame)
            {
                if (ListedCards.Count > 5) cardIndex = cardIndex + 5 >= ListedCards.Count ? cardIndex : cardIndex + 5;
            }
            if (Gamepad.current.leftStick.ReadValue().x < -0.3f && coolDown <= Time.time)
            {
                cardIndex--;
                cardIndex = cardIndex < 0 ? (ListedCards.Count <= 5) ? cardIndex + ListedCards.Count : cardIndex + 1 : cardIndex;

                coolDown = Time.time + 0.3f;
            }
            else if (Gamepad.current.leftStick.ReadValue().x > 0.3f && coolDown <= Time.time)
            {
                cardIndex++;
                cardIndex = cardIndex >= ListedCards.Count
                    ? (ListedCards.Count <= 5) ? cardIndex - ListedCards.Count : cardIndex - 1
                    : cardIndex;

                coolDown = Time.time + 0.3f;
            }
            else if (Gamepad.current.leftStick.ReadValue().y > 0.3f && coolDown <= Time.time)
            {
                if (ListedCards.Count > 5) cardIndex = cardIndex - 5 < 0 ? cardIndex : cardIndex - 5;
                coolDown = Time.time + 0.3f;
            }
            else if (Gamepad.current.leftStick.ReadValue().y < -0.3f && coolDown <= Time.time)
            {
                if (ListedCards.Count > 5) cardIndex = cardIndex + 5 >= ListedCards.Count ? cardIndex : cardIndex + 5;
                coolDown = Time.time + 0.3f;
            }
        }

        /// <summary>
        /// Runs after Update, so this frame's scroll and drag are applied before the rebound check.
        /// Each frame it removes deltaTime × 20 of the overshoot. For example, an overshoot of 1 at
        /// deltaTime 0.016 moves the grid back by 0.32.
        /// </summary>
        private void LateUpdate()
        {
            if (ListedCards == null || ListedCards.Count == 0)
                return;
            //回弹判定
            if (transform.position.y - oldPosition.y < -scrollLimit)
                transform.position += new Vector3(0f, Time.deltaTime * rewindSpeed * (-scrollLimit - transform.position.y + oldPosition.y));
            else if (transform.position.y - oldPosition.y > scrollLimit)
                transform.position -= new Vector3(0f, Time.deltaTime * rewindSpeed * (transform.position.y - oldPosition.y - scrollLimit));
        }

        /// <summary>
        /// Waits for Update (or CreateAndShow's empty case) to complete the task. Prediction
        /// handling must run before Hide, because Hide destroys the views whose positions start the
        /// fly animation and then clears ListedCards.
        /// </summary>
        public async Task<List<Card>> PickComplete()
        {
            await SelectionConfirmed.Task;
            // Dropped so it is not reused; the next picking CreateAndShow creates a fresh one.
            SelectionConfirmed = null;
            if (IsPredicting)
            {
                foreach (Card card in ListedCards)
                {
                    Debug.Log("预知到了牌" + card.Id);
                    if (!SelectedCards.Contains(card))
                    {
                        RunManager.Instance.CardFly(card.CardView.transform.position,
                            Battle.Instance.DiscardCntText.transform.parent.position, card);
                        Battle.Instance.DiscardPile.Add(new CardInfo(card, false));
                    }
                }

                IsPredicting = false;
            }

            Hide();
            return SelectedCards;
        }

        /// <summary>
        /// Sets up a session and spawns one card view per entry, except "底牌" cards when picking. It
        /// arms SelectionConfirmed when allowPicking is positive, and the caller then awaits
        /// PickComplete for the result.
        /// </summary>
        public void CreateAndShow(List<CardInfo> cardNames, int allowPicking = 0, bool isUpgrading = false, int colCntRef = 5, bool scrollAllowedRef = true, bool isUpperLimit = false, bool isCardRewardRef = false, bool isRemove = false, bool needToLock = false, bool showStandPic = true)
        {
            // Picking from an empty list completes at once with no selection, so PickComplete
            // returns an empty list without anything being shown.
            if (allowPicking > 0 && cardNames.Count == 0)
            {
                SelectedCards.Clear();
                SelectionConfirmed = new TaskCompletionSource<bool>();
                SelectionConfirmed.TrySetResult(true);
                return;
            }
            RunManager.Instance.CloseTopUI();
            IsShowed = true;
            DarkManager.Instance.SetToBlack(true);
            SfxManager.Instance.PlaySfx("打开牌堆");
            scrollAllowed = scrollAllowedRef;
            isCardReward = isCardRewardRef;
            horizontalGap = scrollAllowed ? -0.2f : 0f;
            if (scrollAllowed && allowPicking > 0)
            {
                RunManager.Instance.IsTopUILocked = true;
                TooltipText.gameObject.SetActive(true);
            }
            if (scrollAllowed&&isCardRewardRef)
            {
                TooltipText.gameObject.SetActive(true);
            }
            if(!scrollAllowed&&isCardRewardRef)
            {
                TitleText.gameObject.SetActive(true);
            }
            // The non-scrolling reward layout raises the resting position by rewardUpGap and moves
            // the grid there.
            if (!scrollAllowed && isCardRewardRef)
            {
                horizontalGap = 0.6f;
                oldPosition.y = rewardUpGap;
                transform.position = oldPosition;
            }

            AllowPicking = allowPicking;
            // Example: 4 cards, one with "底牌", and AllowPicking 3 gives _cardsCount 3, which is
            // enough. With AllowPicking 4 it is not enough, so 3 cards are required and the text
            // shows "0/3".
            _cardsCount = cardNames.Count;
            if (cardNames.Any(ci => KeywordHelper.HasKeyword(ci, "底牌")))
            {
                _cardsCount--;
            }
            _isEnoughCards = _cardsCount >= AllowPicking;
            IsRemove = isRemove;
            // In view-only mode, the first "底牌" card is swapped to the end of the caller's list so
            // it is laid out last. When picking, the loop below skips such cards instead.
            if (cardNames.Any(ci => KeywordHelper.HasKeyword(ci, "底牌")))
            {
                var leiDeIndex = cardNames.FindIndex(ci => KeywordHelper.HasKeyword(ci, "底牌"));
                if (AllowPicking == 0)
                {
                    var temp = cardNames[leiDeIndex];
                    cardNames[leiDeIndex] = cardNames[cardNames.Count - 1];
                    cardNames[cardNames.Count - 1] = temp;
                }
            }
            IsUpperLimit = isUpperLimit;
            // Update refuses picks until RunManager counts ClickDelay down to 0.
            if (AllowPicking > 0 || !scrollAllowed)
                RunManager.Instance.ClickDelay = 0.3f;
            int cnt;
            int target;
            showConfirmBtn = false;
            // Multi-pick and removal get the confirm button, with red "0/required" progress unless
            // in upper-limit mode. A single pick while upgrading switches to preview mode.
            if (AllowPicking > 0)
            {
                SelectedCards.Clear();
                SelectionConfirmed = new TaskCompletionSource<bool>();
                if (allowPicking > 1 || isRemove)
                {
                    if(!IsUpperLimit)
                    {
                        ConfirmBtn.transform.Find("ProgressText").gameObject.SetActive(true);
                        ConfirmBtn.transform.Find("ProgressText").GetComponent<TextMeshPro>().color = Color.red;
                        ConfirmBtn.transform.Find("ProgressText").GetComponent<TextMeshPro>().text = $"0/{(_isEnoughCards ? AllowPicking : _cardsCount)}";
                    }
                    else
                    {
                        ConfirmBtn.transform.Find("ProgressText").gameObject.SetActive(false);
                    }
                    ConfirmBtn.SetActive(true);
                    showConfirmBtn = true;
                }
                else if (isUpgrading)
                {
                    ShowPreview = true;
                }
            }
            // cnt is the number of cards actually laid out, which excludes one "底牌" card when
            // picking.
            if (AllowPicking <= 0 || !cardNames.Any(ci => KeywordHelper.HasKeyword(ci, "底牌")))
            {
                cnt = cardNames.Count;
            }
            else
            {
                cnt = cardNames.Count - 1;
            }

            target = cnt;
            //According to the card count, calculate the column and row count
            colCnt = Mathf.Max(1, Mathf.Min(colCntRef, target));
            rowCnt = (target - 1) / colCnt + 1;
            scrollLimit = Mathf.Max(Camera.main.ScreenToWorldPoint(new Vector3(0f, BottomBlankRate * Screen.height)).y + (cardSize.y * rowCnt + verticalGap * (rowCnt - 1)) / 2, 0f);
            // Starts the grid at the lower end of its scroll range, exactly on LateUpdate's
            // rebound boundary.
            if (scrollAllowed)
                transform.position = oldPosition - new Vector3(0f, scrollLimit, 0f);
            if (scrollAllowed)
            {
                TooltipText.gameObject.SetActive(true);
                Vector3 temp = TooltipText.transform.position;
                // Places the tooltip 0.58 above the top edge of the first row.
                temp.y = transform.position.y + GetPositionY(0) + cardSize.y / 2 + 0.58f;
                TooltipText.transform.position = temp;
                // Picks the portrait by hero. For any other value, the previously assigned
                // portrait is kept.
                switch (RunManager.Instance.HeroColor)
                {
                    case "侍卫":
                        HeroStanding = HeroStanding_0;
                        break;
                    case "道士":
                        HeroStanding = HeroStanding_1;
                        break;
                    case "巫女":
                        HeroStanding = HeroStanding_2;
                        break;
                    case "龙妹":
                        HeroStanding = HeroStanding_3;
                        break;
                    case "盗贼":
                        HeroStanding = HeroStanding_4;
                        break;
                }
                HeroStanding.SetActive(true);
            }
            // i walks every entry, while cnt_normal counts only laid-out cards, so skipped "底牌"
            // cards leave no gap in the grid.
            int cnt_normal = 0;
            for (int i = 0; i < cardNames.Count; ++i)
            {
                if (AllowPicking > 0 && KeywordHelper.HasKeyword(cardNames[i], "底牌")) continue;
                var newCard = Battle.CreateCard(cardNames[i], false);
                newCard.Born();
                if (scrollAllowed)
                {
                    if (AllowPicking > 0)
                    {
                        // When picking, cards appear directly in their slots with no entrance
                        // tween.
                        newCard.Spawn(
                            new Vector3(
                                transform.position.x + GetPositionX(cnt_normal % colCnt),
                                transform.position.y + GetPositionY(cnt_normal / colCnt), transform.position.z),
                            transform);
                    }
                    else
                    {
                        var targetPosition = new Vector3(GetPositionX(cnt_normal % colCnt),
                            GetPositionY(cnt_normal / colCnt), 0f);
                        // Each view-only card rises into its slot from 0.4 to 0.7 units below it;
                        // From() plays the move in reverse toward the spawn position.
                        var randomV = new Vector3(0f, -UnityEngine.Random.Range(0f, randomYCap) - 0.4f, 0f);
                        newCard.Spawn(targetPosition + transform.position, transform);
                        newCard.CardView.transform.DOBlendableLocalMoveBy(new Vector3(randomV.x, randomV.y, 0f), 0.2f)
                            .From();
                    }
                }
                else
                {
                    // Non-scrolling layouts spawn every card at the screen centre, stagger z by
                    // 0.1 per entry, then move each card to its slot over 0.4 s.
                    var localPosition = Camera.main.ViewportToWorldPoint(new Vector3(0.5f, 0.5f));
                    newCard.Spawn(new Vector3(localPosition.x, transform.position.y + localPosition.y, transform.position.z - 0.1f + 0.1f * i), transform);
                    newCard.CardView.MoveTo(
                        new Vector3(GetPositionX(cnt_normal % colCnt),
                            transform.position.y + GetPositionY(cnt_normal / colCnt), transform.position.z),
                        Quaternion.identity, 0.4f, Ease.OutExpo);
                }

                newCard.CardView.ForBattle = false;
                newCard.CardView.Refresh();
                if (!scrollAllowed && isCardRewardRef)
                {
                    // Reward cards are enlarged by 1.2, both in BaseScale and on screen, so later
                    // scaling starts from the larger size.
                    newCard.CardView.BaseScale *= 1.2f;
                    newCard.CardView.transform.localScale = newCard.CardView.BaseScale;
                }

                ListedCards.Add(newCard);
                ++cnt_normal;
                // Runs per spawned card, so when no card is spawned the check button stays hidden
                // and showStandPic is not stored.
                if(needToLock)
                {
                    CheckBtn.SetActive(true);
                    this.showStandPic = showStandPic;
                }
            }

            cardIndex = 0;
        }

        /// <summary>
        /// Shows again using the layout state left by the last CreateAndShow, without creating
        /// cards. Because Hide clears ListedCards, scrollAllowed and AllowPicking, the full layout
        /// comes back only if Hide has not run in between.
        /// </summary>
        public void Show()
        {
            RunManager.Instance.CloseTopUI();
            IsShowed = true;
            DarkManager.Instance.SetToBlack(true);
            SfxManager.Instance.PlaySfx("打开牌堆");
            if (scrollAllowed && AllowPicking > 0)
            {
                RunManager.Instance.IsTopUILocked = true;
                TooltipText.gameObject.SetActive(true);
            }
            if (scrollAllowed && isCardReward)
            {
                TooltipText.gameObject.SetActive(true);
            }
            if (!scrollAllowed && isCardReward)
            {
                TitleText.gameObject.SetActive(true);
            }
            if (!scrollAllowed && isCardReward)
            {
                oldPosition.y = rewardUpGap;
                transform.position = oldPosition;
            }
            if (AllowPicking > 0 || !scrollAllowed)
                RunManager.Instance.ClickDelay = 0.3f;
            if (AllowPicking > 0)
            {
                // Progress uses the current SelectedCards count, so a resumed session keeps its
                // progress. Only AllowPicking above 1 brings the confirm button back here.
                if (AllowPicking > 1)
                {
                    if(!IsUpperLimit)
                    {
                        ConfirmBtn.transform.Find("ProgressText").gameObject.SetActive(true);
                        ConfirmBtn.transform.Find("ProgressText").GetComponent<TextMeshPro>().color = Color.red;
                        ConfirmBtn.transform.Find("ProgressText").GetComponent<TextMeshPro>().text = $"{SelectedCards.Count}/{(_isEnoughCards ? AllowPicking : _cardsCount)}";
                    }
                    else
                    {
                        ConfirmBtn.transform.Find("ProgressText").gameObject.SetActive(false);
                    }
                    ConfirmBtn.SetActive(true);
                }
            }

            scrollLimit = Mathf.Max(Camera.main.ScreenToWorldPoint(new Vector3(0f, BottomBlankRate * Screen.height)).y + (cardSize.y * rowCnt + verticalGap * (rowCnt - 1)) / 2, 0f);
            if (scrollAllowed)
                transform.position = oldPosition - new Vector3(0f, scrollLimit, 0f);
            if (scrollAllowed)
            {
                TooltipText.gameObject.SetActive(true);
                Vector3 temp = TooltipText.transform.position;
                temp.y = transform.position.y + GetPositionY(0) + cardSize.y / 2 + 0.58f;
                TooltipText.transform.position = temp;
                // The portrait sprite is loaded from Resources under the hero's name.
                HeroStanding.GetComponent<SpriteRenderer>().sprite =
                    Resources.Load<Sprite>($"HeroStanding/{RunManager.Instance.HeroColor}");
                HeroStanding.SetActive(true);
            }
        }

        /// <summary>
        /// Ends the session: closes an open card info panel, unlocks the top UI if it was showing,
        /// resets the position, destroys every card view, hides all overlays and clears the picking
        /// state. A battle in the View state also gets its pile hidden.
        /// </summary>
        public void Hide()
        {
            Debug.Log("Display's Hide ()");
            if (IsShowed && CardInfoManager.Instance.IsShowed)
            {
                CardInfoManager.Instance.Hide();
                CardInfoManager.Instance.ShowOthers();
            }
            if (IsShowed)
                RunManager.Instance.IsTopUILocked = false;
            DarkManager.Instance.SetToBlack(false);
            IsShowed = false;
            IsDragging = false;
            isChecking=false;
            // Restores the reward layout's raised resting height to 0 before the position is
            // reset.
            if (!scrollAllowed && isCardReward)
                oldPosition.y = 0;
            transform.position = oldPosition;
            if (ListedCards.Count > 0)
                SfxManager.Instance.PlaySfx("关上牌堆");
            foreach (Card card in ListedCards)
                Destroy(card.CardView.gameObject);
            ListedCards.Clear();
            if (scrollAllowed)
                scrollAllowed = false;
            TooltipText.gameObject.SetActive(false);
            TitleText.gameObject.SetActive(false);
            HeroStanding.SetActive(false);
            BlankCover.SetActive(false);
            CheckBtn.SetActive(false);
            if (IsShowingDeck)
            {
                if (RunManager.Instance.DeckIcon.transform.Find("Glow") != null)
                    RunManager.Instance.DeckIcon.transform.Find("Glow").gameObject.SetActive(false);
                IsShowingDeck = false;
            }

            ShowPreview = false;
            // The confirm button is hidden only for the session types that showed it, and
            // AllowPicking returns to view-only.
            if (AllowPicking > 0)
            {
                if (AllowPicking > 1 || IsRemove)
                    ConfirmBtn.SetActive(false);
                AllowPicking = 0;
            }

            if (Battle.Instance.PlayerState == BattleState.View)
                Battle.Instance.HidePile();
        }

        /// <summary>
        /// Returns the local x of column y, centring the whole row on 0. Example: card width 2, 5
        /// columns, gap -0.2 gives a row width of 9.2, so column 0 is at -3.6 and column 4 is at
        /// 3.6.
        /// </summary>
        private float GetPositionX(int y)
        {
            return -(cardSize.x * colCnt + horizontalGap * (colCnt - 1)) / 2 + cardSize.x / 2 + y * (horizontalGap + cardSize.x);
        }

        /// <summary>
        /// Returns the local y of row x, centring all rows on 0 with row 0 on top. Example: card
        /// height 3, 3 rows, gap -0.2 gives a height of 8.6, so row 0 is at 2.8 and row 2 is at
        /// -2.8.
        /// </summary>
        private float GetPositionY(int x)
        {
            return (cardSize.y * rowCnt + verticalGap * (rowCnt - 1)) / 2 - cardSize.y / 2 - x * (verticalGap + cardSize.y);
        }
    }

}
