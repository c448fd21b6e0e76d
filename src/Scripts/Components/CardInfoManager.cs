/*
 * Shows an enlarged inspection view of one card, and beside it, at a smaller size, an alternate
 * form of that card when the card data has an entry for the alternate id. Show builds both cards,
 * darkens the backdrop and hides the return controls. While IsShowed is set, Update handles
 * closing by Escape, right-click or a click on the dark backdrop, and swaps the two cards when the
 * smaller one is clicked. Hide destroys both card objects and restores the backdrop and return
 * controls. HideOthers and ShowOthers put away and bring back the codex or display screens behind
 * the view, recording what they hid in IsCodexHidden and IsDisplayHidden; Update closes by calling
 * Hide and then ShowOthers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DG.Tweening;
using UnityEngine;



namespace DeckBuildingGame
{
    public class CardInfoManager : MonoBehaviour
    {
        public static CardInfoManager Instance { get; private set; }

        /// <summary>
        /// True from a completed Show until Hide; Update does nothing while it is false, and a
        /// second Show returns early while it is true.
        /// </summary>
        public bool IsShowed;
        /// <summary>
        /// Smaller alternate card placed at the HiddenCardPos child; it stays null when no
        /// alternate id exists, so Update never starts a swap in that case.
        /// </summary>
        public Card HiddenCard;
        /// <summary>
        /// Enlarged card at this object's own position; after a swap it holds the card that was
        /// HiddenCard.
        /// </summary>
        public Card ShowedCard;
        /// <summary>
        /// Set by HideOthers when the display screen was deactivated, read by Show to shift the
        /// view sideways, and cleared by ShowOthers.
        /// </summary>
        public bool IsDisplayHidden;
        public bool IsCodexHidden;

        /// <summary>
        /// Factors applied to a card's original BaseScale: 2x for the main card, 1.2x for the
        /// alternate.
        /// </summary>
        private readonly float showedCardScale = 2;
        private readonly float hiddenCardScale = 1.2f;

        /// <summary>
        /// Duration in seconds of each swap move; the scale tweens use 0.09, so they end before the
        /// awaited moves do.
        /// </summary>
        private readonly float delay = 0.1f;

        /// <summary>
        /// Unscaled BaseScale.x captured in Show; each swap rebuilds absolute scales from it, so
        /// repeated swaps never compound the factors.
        /// </summary>
        private float baseScale;

        /// <summary>
        /// True while a swap is being awaited; it blocks a second swap and keeps the main card's
        /// status hidden.
        /// </summary>
        private bool isSwitching;


        void Awake()
        {
            // The first instance to wake becomes Instance, and any later duplicate destroys its
            // own GameObject.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;

            IsShowed = false;
            isSwitching = false;

            IsDisplayHidden = false;
            IsCodexHidden = false;

        }

        /// <summary>
        /// Because Update is async void, it returns at the await, so a swap finishes over later
        /// frames while Update keeps running; isSwitching is what stops a swap from starting again
        /// during that time.
        /// </summary>
        private async void Update()
        {
            if (!IsShowed) return;

            // 按ESC或右键退出
            if (Input.GetKeyDown(KeyCode.Mouse1) || Input.GetKeyDown(KeyCode.Escape))
            {
                Hide();
                ShowOthers();
            }

            // Status is refreshed every frame for the main card, but only while no swap is
            // running; the alternate card's status is always kept hidden.
            if (ShowedCard != null)
            {
                if (!isSwitching)
                {
                    ShowedCard.CardView.RefreshStatus(true);
                    ShowedCard.CardView.ShowStatus(true);
                }
                else ShowedCard.CardView.HideStatus();
            }
            if (HiddenCard != null) HiddenCard.CardView.HideStatus();

            // The ray from the cursor on the Default layer decides both kinds of click: closing on
            // the backdrop and swapping on the alternate card.
            if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out RaycastHit hit,
                            Mathf.Infinity, LayerMask.GetMask("Default")))
            {
                // 点击非图鉴区域退出
                if (hit.collider.gameObject == CodexManager.Instance._black.gameObject
                 || hit.collider.gameObject == DarkManager.Instance.gameObject)
                {
                    // 拖拽结束不算点击
                    if (Input.GetKeyUp(KeyCode.Mouse0)
                     && GameManager.Instance.LastHit == hit.collider)
                    {
                        // This close fires on mouse release, and only when the collider under the
                        // cursor equals GameManager.Instance.LastHit.
                        Hide();
                        ShowOthers();
                    }
                }

                if (HiddenCard != null
                 && hit.collider.gameObject == HiddenCard.CardView.gameObject
                 && Input.GetKeyDown(KeyCode.Mouse0)
                 && !isSwitching)
                {
                    // The swap uses only the alternate card's collider and only on mouse press, so
                    // it needs a non-null HiddenCard.
                    isSwitching = true;

                    List<Task> moving = new()
                    {
                        ShowedCard.CardView.MoveTo(transform.Find("HiddenCardPos").position, Quaternion.identity, delay, Ease.Linear, -1)
                    };
                    // Relative factors: 1.2/2 = 0.6 takes the main card from 2x to 1.2x, and 2/1.2
                    // ≈ 1.67 takes the alternate from 1.2x to 2x.
                    ShowedCard.CardView.ScaleTo(hiddenCardScale/showedCardScale, delay - 0.01f);
                    ShowedCard.CardView.SetState(CardView.CardCostState.NotAffordable);
                    moving.Add(HiddenCard.CardView.MoveTo(transform.position, Quaternion.identity, delay, Ease.Linear, 1));
                    HiddenCard.CardView.ScaleTo(showedCardScale/hiddenCardScale, delay - 0.01f);
                    HiddenCard.CardView.SetState(CardView.CardCostState.Normal);
                    await Task.WhenAll(moving);

                    // After the moves, the tweened scale is cleared and replaced by absolute
                    // values; for example, baseScale 0.5 gives (1, 1, 1) for the new main card and
                    // (0.6, 0.6, 1) for the new alternate.
                    ShowedCard.CardView.ScaleClear();
                    HiddenCard.CardView.ScaleClear();
                    
                    // The references swap only after both moves finish, so the code after this
                    // point treats the moved cards under their new roles.
                    var temp = HiddenCard;
                    HiddenCard = ShowedCard;
                    ShowedCard = temp;

                    ShowedCard.CardView.BaseScale = new(baseScale*showedCardScale, baseScale*showedCardScale, 1);
                    ShowedCard.CardView.transform.localScale = ShowedCard.CardView.BaseScale;
                    HiddenCard.CardView.BaseScale = new(baseScale*hiddenCardScale, baseScale*hiddenCardScale, 1);
                    HiddenCard.CardView.transform.localScale = HiddenCard.CardView.BaseScale;
                    // Rarity visuals are redone after the reference swap, so the new main card
                    // gets its frame back and the new alternate is dimmed.
                    RarityColorSwitch();

                    isSwitching = false;
                }
            }
        }

        /// <summary>
        /// Maps Config.Rarity to the name of a child object; values not listed, such as 5, fall
        /// back to White. The main card's child gets its collider enabled and a full white tint,
        /// and the alternate's child gets its collider disabled and a 0.5 grey tint, the same way
        /// Show dims a fresh alternate.
        /// </summary>
        private void RarityColorSwitch()
        {
            string hiddenRarity = ShowedCard.Config.Rarity switch
            {
                0 => "White",
                1 => "Green",
                2 => "Blue",
                3 => "Purple",
                4 => "Gold",
                8 => "Dragon",
                _ => "White"
            };
            if (ShowedCard.CardView.transform.Find(hiddenRarity).GetComponent<BoxCollider>() != null)
                ShowedCard.CardView.transform.Find(hiddenRarity).GetComponent<BoxCollider>().enabled = true;
            if (ShowedCard.CardView.transform.Find(hiddenRarity).GetComponent<SpriteRenderer>() != null)
                ShowedCard.CardView.transform.Find(hiddenRarity).GetComponent<SpriteRenderer>().color = new()
                {
                    r = 1,
                    g = 1,
                    b = 1,
                    a = 1
                };


            string realRarity = HiddenCard.Config.Rarity switch
            {
                0 => "White",
                1 => "Green",
                2 => "Blue",
                3 => "Purple",
                4 => "Gold",
                8 => "Dragon",
                _ => "White"
            };
            if (HiddenCard.CardView.transform.Find(realRarity).GetComponent<BoxCollider>() != null)
                HiddenCard.CardView.transform.Find(realRarity).GetComponent<BoxCollider>().enabled = false;
            if (HiddenCard.CardView.transform.Find(realRarity).GetComponent<SpriteRenderer>() != null)
                HiddenCard.CardView.transform.Find(realRarity).GetComponent<SpriteRenderer>().color = new()
                {
                    r = 0.5f,
                    g = 0.5f,
                    b = 0.5f,
                    a = 1
                };
        }

        /// <summary>
        /// Builds the inspection view for cardInfo and derives the alternate id from the main card;
        /// it returns early if the view is already showing.
        /// </summary>
        public async Task Show(CardInfo cardInfo)
        {
            Debug.Log("Card info's Show ()");
        
            if (IsShowed)
            {
                Debug.Log("Card info's Show ()");
                return;
            }
            
            if (CodexManager.Instance != null
             && CodexManager.Instance.scrollBar != null
             && CodexManager.Instance.scroll != null)
            {
                CodexManager.Instance.scrollBar.SetActive(false);
                CodexManager.Instance.scroll.SetActive(false);
            }
            
            Vector3 position = transform.position;
            // x becomes 2.27 when the codex or display screen was hidden, but goes back to 0
            // during a battle whose PlayerState is not View; for example, IsCodexHidden with no
            // Battle instance gives x = 2.27.
            position.x = IsDisplayHidden || IsCodexHidden ? 2.27f : 0;
            if (position.x != 0 && Battle.Instance != null && Battle.Instance.PlayerState != BattleState.View) position.x = 0;
            transform.position = position;
            IsShowed = true;
            // The backdrop is darkened only when the codex's own black layer is not already
            // active.
            if (!CodexManager.Instance._black.activeSelf)
                DarkManager.Instance.SetToBlack(true);
            
            // All card data entries are loaded here so the derived alternate id can be checked
            // against them below.
            Card_[] cards = DataManager.Instance.GetAll<Card_>();
        
            ShowedCard = Battle.CreateCard(cardInfo);
            ShowedCard.Born();
            Debug.Log("Show card begins");
            ShowedCard.Spawn(transform.position, transform);
            Debug.Log("Show card ends");
            ShowedCard.CardView.ForBattle = false;
            ShowedCard.CardView.ForDisplay = true;
            foreach (Card attached in ShowedCard.CardView.AttachedCards)
                attached.CardView.ForDisplay = true;
            
            // baseScale is read before multiplying; for example, BaseScale.x 0.5 stores 0.5 and
            // shows the card at 1.0.
            baseScale = ShowedCard.CardView.BaseScale.x;
            ShowedCard.CardView.BaseScale *= showedCardScale;
            ShowedCard.CardView.transform.localScale = ShowedCard.CardView.BaseScale;
            
            ShowedCard.CardView.Refresh();
            
            // Put the card to hidden
            CardInfo hiddenCardInfo = new(ShowedCard);
            // For cards with this keyword, an id without '+' gets "+1", and a numeric suffix goes
            // up by one, so "X+2" becomes "X+3". For other cards, "X" becomes "X+" and any '+' is
            // stripped.
            if (KeywordHelper.HasKeyword(cardInfo, "古董"))
            {
                if (ShowedCard.Id.Contains("+18")) hiddenCardInfo.Id = hiddenCardInfo.Id.Replace("+12", "");
                else hiddenCardInfo.Id = !hiddenCardInfo.Id.Contains('+')
                    ? hiddenCardInfo.Id + "+1"
                    : hiddenCardInfo.Id.Split('+')[0] + "+" + (int.Parse(hiddenCardInfo.Id.Split('+')[1]) + 1);
            }
            else if (!ShowedCard.Id.Contains('+'))
            {
                hiddenCardInfo.Id += "+";
            } 
            else if (ShowedCard.Id.Contains('+')) 
            {
                hiddenCardInfo.Id = hiddenCardInfo.Id.Replace("+", "");
            }
            
            // 检查是否有隐藏状态
            if (cards.Any(c => c.id == hiddenCardInfo.Id))
            {
                HiddenCard = Battle.CreateCard(hiddenCardInfo);
                HiddenCard.Born();
                HiddenCard.Spawn(transform.Find("HiddenCardPos").position, transform.Find("HiddenCardPos"));
                HiddenCard.CardView.ForBattle = false;
                HiddenCard.CardView.ForDisplay = true;

                foreach (Card attached in HiddenCard.CardView.AttachedCards)
                    attached.CardView.ForDisplay = true;


                // The alternate is scaled from its own BaseScale, while swaps later rebuild both
                // cards from the main card's baseScale.
                HiddenCard.CardView.BaseScale *= hiddenCardScale;
                HiddenCard.CardView.transform.localScale = HiddenCard.CardView.BaseScale;
                
                // The alternate is greyed out through the NotAffordable cost state and by dimming
                // its rarity child and disabling that child's collider.
                HiddenCard.CardView.SetState(CardView.CardCostState.NotAffordable, true);
                // Rarity change
                string hiddenRarity = HiddenCard.Config.Rarity switch
                {
                    0 => "White",
                    1 => "Green",
                    2 => "Blue",
                    3 => "Purple",
                    4 => "Gold",
                    8 => "Dragon",
                    _ => "White"
                };
                if (HiddenCard.CardView.transform.Find(hiddenRarity).GetComponent<BoxCollider>() != null)
                    HiddenCard.CardView.transform.Find(hiddenRarity).GetComponent<BoxCollider>().enabled = false;
                if (HiddenCard.CardView.transform.Find(hiddenRarity).GetComponent<SpriteRenderer>() != null)
                    HiddenCard.CardView.transform.Find(hiddenRarity).GetComponent<SpriteRenderer>().color = new()
                    {
                        r = 0.5f,
                        g = 0.5f,
                        b = 0.5f,
                        a = 1
                    };
                
                HiddenCard.CardView.Refresh();
            }
            
            // The in-game ReturnIcon under "Game" is hidden when it exists; otherwise the codex
            // page's ReturnBtn is hidden.
            if (GameObject.Find("Game") != null 
                   && GameObject.Find("Game").transform.Find("ReturnIcon").gameObject != null)
            {
                GameObject.Find("Game").transform.Find("ReturnIcon").gameObject.SetActive(false);
                
            }
            else if (GameObject.Find("CodexPage").transform.Find("ReturnBtn").gameObject != null)
            {
                GameObject.Find("CodexPage").transform.Find("ReturnBtn").gameObject.SetActive(false);
                
            }


        }

        /// <summary>
        /// Safe to call repeatedly, because it returns at once when the view is not showing.
        /// </summary>
        public void Hide()
        {
            if (!IsShowed) return;

            IsShowed = false;
            
            // 销毁卡牌
            if (HiddenCard != null) Destroy(HiddenCard.CardView.gameObject);
            // Both card objects are destroyed and the references cleared, so Update's null checks
            // skip them until the next Show.
            if (ShowedCard != null) Destroy(ShowedCard.CardView.gameObject);
            ShowedCard = null;
            HiddenCard = null;
            // 隐藏
            IsShowed = false;

            // The backdrop is cleared only when DarkManager's collider is enabled and the battle
            // state is not View.
            if (DarkManager.Instance.GetComponent<BoxCollider>().enabled && Battle.Instance.PlayerState != BattleState.View)
                DarkManager.Instance.SetToBlack(false);
            
                
            if (GameObject.Find("Game") != null 
                && GameObject.Find("Game").transform.Find("ReturnIcon").gameObject != null)
            {
                // The in-game ReturnIcon is brought back only when DisplayManager's tooltip text
                // contains this string.
                if(DisplayManager.Instance.TooltipText.text.Contains("牌组")) GameObject.Find("Game").transform.Find("ReturnIcon").gameObject.SetActive(true);
                
            }
            else if (CodexManager.Instance.returnBtn!=null)
            {
                // 显示回退按钮和滑动条滚动条
                CodexManager.Instance.returnBtn.SetActive(true);
                // On the codex path, the return button, scroll bar and scroll view that Show hid
                // are re-enabled together.
                CodexManager.Instance.scrollBar.SetActive(true);
                CodexManager.Instance.scroll.SetActive(true);
            }
        }
        
        /// <summary>
        /// When the codex is showing, only its parts are hidden, and the early return leaves card
        /// rewards and the display screen untouched. Otherwise, pending card rewards are hidden and
        /// the display screen is deactivated.
        /// </summary>
        public void HideOthers()
        {
            // Codex opening
            if (CodexManager.Instance != null && CodexManager.Instance.isShowing)
            {
                CodexManager.Instance.rootCardView.gameObject.SetActive(false);
                CodexManager.Instance.HeroBtn.gameObject.SetActive(false);
                CodexManager.Instance.blackMaskShort.gameObject.SetActive(false);
                CodexManager.Instance.transform.Find("TooltipCard").gameObject.SetActive(false);
                CodexManager.Instance.returnBtn.gameObject.SetActive(false);
                DarkManager.Instance.SetToBlack(false);
                IsCodexHidden = true;
                return;
            }
            
            // Card reward
            if (RunManager.Instance.CardPicking)
            {
                RunManager.Instance.HideCardRewards();
            }
            
            // Display opening
            if (DisplayManager.Instance.IsShowed)
            {
                // Dragging is cleared before the display is deactivated, so no drag is left
                // running while the display is away.
                DisplayManager.Instance.IsDragging = false;
                DisplayManager.Instance.gameObject.SetActive(false);
                IsDisplayHidden = true;
            }
            
            
        }
        
        
        /// <summary>
        /// Undoes HideOthers in the same priority order: the codex is restored first and returns
        /// early, otherwise card rewards and the display screen are restored.
        /// </summary>
        public void ShowOthers()
        {
            Debug.Log("Show others begins");
            // Codex opening
            if (IsCodexHidden && CodexManager.Instance != null)
            {
                CodexManager.Instance.rootCardView.gameObject.SetActive(true);
                CodexManager.Instance.HeroBtn.gameObject.SetActive(true);
                CodexManager.Instance.blackMaskShort.gameObject.SetActive(true);
                CodexManager.Instance.transform.Find("TooltipCard").gameObject.SetActive(true);
                // The backdrop is darkened again only when the codex's black layer is not already
                // active, as in Show.
                if (!CodexManager.Instance._black.activeSelf)
                    DarkManager.Instance.SetToBlack(true);
                IsCodexHidden = false;
                return;
            }
            
            // Card reward
            if (RunManager.Instance.CardPicking)
            {
                // Card rewards come back whenever picking is still in progress, whether or not
                // HideOthers hid them.
                RunManager.Instance.ShowCardRewards(false);
            }
            
            // Display opening
            if (IsDisplayHidden)
            {
                DisplayManager.Instance.gameObject.SetActive(true);
                if (!CodexManager.Instance._black.activeSelf)
                    DarkManager.Instance.SetToBlack(true);
                IsDisplayHidden = false;
            }
            
            
        }
    }
}
