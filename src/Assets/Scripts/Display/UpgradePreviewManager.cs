/*
 * Previews a card upgrade during card selection. Show spawns the chosen card and, if the Card_
 * table has its upgraded id, the upgraded card beside it; Update then waits for input, starting on
 * the next frame. Confirming finds the chosen card again among DisplayManager's listed cards, adds
 * it to SelectedCards and completes SelectionConfirmed. Cancelling only closes the preview. Both
 * paths call Hide, which destroys the spawned card views, and turn DisplayManager's controller
 * input back on.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DeckBuildingGame
{
    /// <summary>
    /// 选牌升级时的预览：并排显示所选的牌和升级后的牌；
    /// 确认则把这张牌交给DisplayManager完成选牌，取消则回到选牌界面
    /// </summary>
    public class UpgradePreviewManager : MonoBehaviour
    {
        public static UpgradePreviewManager Instance { get; private set; }
        public GameObject Root;
        public GameObject ConfirmBtn;
        public Transform OldCardPos;
        public Transform NewCardPos;
        public bool IsShowed;
        private CardInfo pickedInfo;
        private Card oldCard;
        private Card newCard;
        private int shownFrame;

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            if (!IsShowed || Time.frameCount == shownFrame) return;
            if (GameManager.Instance.ControllerInputMode)
            {
                if (Gamepad.current.buttonSouth.wasPressedThisFrame)
                    Confirm();
                else if (Gamepad.current.buttonEast.wasPressedThisFrame)
                    Cancel();
            }
            else if (Input.GetKeyUp(KeyCode.Mouse0))
            {
                // Mouse input acts on button release. A ray hitting ConfirmBtn confirms; any other
                // hit, or no hit, cancels.
                if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out RaycastHit hit) && hit.collider.gameObject == ConfirmBtn)
                    Confirm();
                else
                    Cancel();
            }
        }

        public void Show(CardInfo cardInfo)
        {
            pickedInfo = cardInfo;
            Root.SetActive(true);
            oldCard = SpawnCard(cardInfo, OldCardPos);
            // The upgraded info is copied from the spawned card, and only its id is replaced. If
            // no Card_ row has that id, only the old card is shown and newCard stays null.
            var upgradedInfo = new CardInfo(oldCard);
            upgradedInfo.Id = UpgradedId(cardInfo.Id);
            if (DataManager.Instance.GetAll<Card_>().Any(c => c.id == upgradedInfo.Id))
                newCard = SpawnCard(upgradedInfo, NewCardPos);
            IsShowed = true;
            // Recording the frame makes Update ignore the click that opened the preview.
            shownFrame = Time.frameCount;
        }

        /// <summary>
        /// 升级后的卡牌id：古董牌"+N"加一，其他牌加"+"
        /// </summary>
        private static string UpgradedId(string id)
        {
            var config = DataManager.Instance.Get<Card_>(id);
            // Cards tagged 古董 carry a level number after '+': "X" becomes "X+1" and "X+1" becomes
            // "X+2". Any other card gets a single '+' appended, so "X" becomes "X+".
            if (config.Tag != null && config.Tag.Contains("古董"))
                return !id.Contains("+") ? id + "+1" : id.Split('+')[0] + "+" + (int.Parse(id.Split('+')[1]) + 1);
            return id + "+";
        }

        private static Card SpawnCard(CardInfo info, Transform pos)
        {
            var card = Battle.CreateCard(info, false);
            card.Born();
            card.Spawn(pos.position, pos);
            // These flags switch the view out of battle mode into display mode, and Refresh
            // redraws it with them.
            card.CardView.ForBattle = false;
            card.CardView.ForDisplay = true;
            card.CardView.Refresh();
            return card;
        }

        private void Confirm()
        {
            var display = DisplayManager.Instance;
            // An exact CardInfo match comes first, so among several listed copies with the same id
            // the one in the same state is chosen. Failing that, the first card with the same id
            // is used.
            var picked = display.ListedCards.FirstOrDefault(c => new CardInfo(c, false).IsTheSame(pickedInfo))
                         ?? display.ListedCards.FirstOrDefault(c => c.Id == pickedInfo.Id);
            Hide();
            display.disableControllerInput = false;
            // If no listed card matches, the preview just closes and the selection screen stays
            // open with nothing added.
            if (picked == null) return;
            display.SelectedCards.Add(picked);
            display.SelectionConfirmed.TrySetResult(true);
        }

        private void Cancel()
        {
            Hide();
            DisplayManager.Instance.disableControllerInput = false;
        }

        private void Hide()
        {
            IsShowed = false;
            Root.SetActive(false);
            if (oldCard != null)
                Destroy(oldCard.CardView.gameObject);
            if (newCard != null)
                Destroy(newCard.CardView.gameObject);
            oldCard = null;
            newCard = null;
        }
    }
}
