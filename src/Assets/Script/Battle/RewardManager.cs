/*
 * Shows one card reward after a battle, which the player can take, skip or reroll while reroll
 * dice remain. Create clears the previous reward, adds two dice, draws the first card through
 * Reroll and then hides the panel again. Show makes the panel visible and clickable after a short
 * delay. Update turns mouse releases into take, skip or reroll actions. Every card drawn by a
 * reroll stays in RewardList, so later draws avoid it and closing the panel destroys all of their
 * views.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace DeckBuildingGame
{
    public class RewardManager : MonoBehaviour
    {
        /// <summary>
        /// 战斗后颁发的奖励
        /// </summary>
        public static RewardManager Instance { get; private set; }
        /// <summary>
        /// Chooses the card pool in Reroll, and Create sets it. Empty text means the drop pool is
        /// used unless the run is heading to the next stage.
        /// </summary>
        public string EventMsg;
        /// <summary>
        /// Seconds left before a click counts. Show sets it to 0.3 so the click that opened the
        /// panel is not read as a choice.
        /// </summary>
        public float ClickDelay;
        public int RerollCnt;
        public bool IsShowed;
        public GameObject ConfirmBtn;
        public GameObject SkipBtn;
        public GameObject RerollBtn;
        public Transform CardPos;
        public TextMeshPro DiceText;
        public Card RewardCard;
        public List<Card> RewardList;

        /// <summary>
        /// Keeps a single instance: a second copy destroys its own GameObject.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;   // 不再走后面代码
            }
            Instance = this;
            EventMsg = "";
            ClickDelay = 0f;
            RewardList = new List<Card>();
        }

        private async void Update()
        {
            // The countdown stops once the delay is below zero, so the value does not keep
            // falling.
            if (ClickDelay >= 0f)
            {
                ClickDelay -= Time.deltaTime;
            }
            // A click is handled only when the panel is shown, the delay is over, and the ray
            // under the cursor hits the same collider as GameManager.LastHit.
            if (IsShowed && ClickDelay <= 0f && Camera.main != null && Input.GetKeyUp(KeyCode.Mouse0) 
                && Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out var hit)
                && hit.collider == GameManager.Instance.LastHit)
            {
                if (hit.collider.gameObject == ConfirmBtn || hit.collider.gameObject == SkipBtn)
                {
                    if (hit.collider.gameObject == ConfirmBtn)
                    {
                        // The new deck entry takes the next serial number from RunManager.No, and
                        // the counter then goes up.
                        RunManager.Instance.Deck.Add(new CardInfo(RewardCard.Id, RunManager.Instance.No++, 0, 0, 0, 0, false, false, false, false, false, ""));
                        RunManager.Instance.CardAdded.Add(RewardCard.Id);
                        SfxManager.Instance.PlaySfx("选择卡牌", false);
                        RunManager.Instance.CardFly(hit.collider.transform.position, RunManager.Instance.DeckIcon.transform.position, RewardCard);
                    }
                    IsShowed = false;
                    Hide();
                    foreach (var c in RewardList)
                    {
                        Destroy(c.CardView.gameObject);
                    }
                    // Goes back to camp unless the run sits on an event node, with BackToEvent not
                    // set, or on a shop node.
                    if (RunManager.Instance.UnknownMapNode == null 
                        || ((RunManager.Instance.UnknownMapNode.GetComponent<Event>() == null || CampManager.Instance.BackToEvent)
                        && RunManager.Instance.UnknownMapNode.GetComponent<Shop>() == null))
                    {
                        await CampManager.Instance.Show();
                    }
                }
                else if (hit.collider.gameObject == RerollBtn && RerollCnt > 0)
                {
                    UpdateDiceText(-1);
                    Reroll();
                }
            }
        }

        public void Create(string eventMsg = "")
        {
            RewardList.Clear();
            RewardCard = null;
            // Adds two dice to the current count and does not reset it first.
            UpdateDiceText(2);
            EventMsg = eventMsg;
            Reroll();
            // Reroll has just switched Root on to spawn the card, so it is switched off until Show
            // is called.
            transform.Find("Root").gameObject.SetActive(false);
        }

        public void UpdateDiceText(int deltaCnt)
        {
            RerollCnt += deltaCnt;
            DiceText.text = "×" + RerollCnt.ToString();
        }

        /// <summary>
        /// 掉落总是能掉落
        /// </summary>

        public void Reroll()
        {
            var nextCard = "";
            List<string> baseCardPool = new List<string>();
            if (EventMsg == "随机翡翠卡" || RunManager.Instance.IsNextStage)
            {
                //翡翠卡
                baseCardPool = DataManager.Instance.GetAll<Card_>().Where(c => c.Rarity == 4 && c.CardColor == RunManager.Instance.Player.HeroConfig.CardColor && !c.id.Contains('+')).Select(c => c.id).ToList();
            }
            else if (EventMsg == "升级后银卡")
            {
                // 银卡
                baseCardPool = DataManager.Instance.GetAll<Card_>().Where(c => c.Rarity == 2 && c.CardColor == RunManager.Instance.Player.HeroConfig.CardColor && c.id.Contains('+')).Select(c => c.id).ToList();
            }
            // Each draw is removed from the pool, so the loop ends. For example, a pool of three
            // where two cards are already offered yields the third or empties the pool.
            while (string.IsNullOrEmpty(nextCard))
            {
                if (baseCardPool.Count == 0) break;
                var randCard = baseCardPool[Utils.随机数(0, baseCardPool.Count)];
                baseCardPool.Remove(randCard);
                if (!RewardList.Any(c => c.Id == randCard))
                {
                    nextCard = randCard;
                }
            }

            // An empty special pool, or one where every card is already offered, falls back to
            // RunManager.ObtainCard, excluding ids already shown.
            if (string.IsNullOrEmpty(nextCard))
            {
                nextCard = RunManager.Instance.ObtainCard("掉落", RewardList.Select(c => c.Id).ToList());
            }
            // Attack cards are upgraded when an upgraded id exists. A card with the "古董" tag gets
            // the "+1" suffix and any other card gets "+".
            if (RunManager.Instance.AtkIsUpgraded && !nextCard.Contains('+') && DataManager.Instance.GetAll<Card_>().ToList().Any(c => c.id == nextCard + "+" || c.id == nextCard + "+1"))
            {
                var card = DataManager.Instance.Get<Card_>(nextCard);
                if (StringHelper.IsValidTag("攻击", card.Tag))
                {
                    nextCard = DataManager.Instance.Get<Card_>(nextCard).Tag != null && DataManager.Instance.Get<Card_>(nextCard).Tag.Contains("古董") ? nextCard + "+1" : nextCard + "+";
                }
            }
            if (RewardCard != null)
            {
                // Pushes the previous card's view 0.5 along z before the new one spawns at
                // CardPos.
                RewardCard.CardView.transform.position += new Vector3(0, 0, 0.5f);
            }
            RewardCard = Battle.CreateCard(nextCard, false);
            RewardCard.Born();
            transform.Find("Root").gameObject.SetActive(true);
            RewardCard.Spawn(CardPos.position, CardPos);
            RewardList.Add(RewardCard);
        }

        public void Show()
        {
            RunManager.Instance.CloseTopUI();
            IsShowed = true;
            transform.Find("Root").gameObject.SetActive(true);
            ClickDelay = 0.3f;
        }


        public void Hide()
        {
            transform.Find("Root").gameObject.SetActive(false);
        }
    }
}
