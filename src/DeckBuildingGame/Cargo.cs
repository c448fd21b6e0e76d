/*
 * Runs a shop screen. Start rolls six cards, up to four pills and up to two potions from the
 * shared RunManager shop seed. It prices each one with a random spread, halves the price on two of
 * the first four card slots, and registers every offered object in ControllerCargos for gamepad
 * navigation. Once the game reaches its end controller state and a short delay has passed, Update
 * handles either gamepad selection or mouse raycast hovering: it charges crystals, hands goods to
 * RunManager or the potion flight, and retires bought slots. The Solding flag serializes purchases
 * across awaited animations, and RefreshPrice reapplies the current shop discount after each one.
 * Leaving slides the shop away, plays the keeper's farewell, awards score, advances the map floor
 * and opens the map.
 */
using DG.Tweening;
using Managers;
using Newtonsoft.Json;
using Spine.Unity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace DeckBuildingGame
{
    public class Cargo : MonoBehaviour
    {
        /// <summary>
        /// ShopCards and CardPrice are indexed by card slot. CardPrice holds the unrounded base
        /// price before ShopDiscount. A bought card stays in ShopCards with its CardView set to
        /// null.
        /// </summary>
        public List<Card> ShopCards;
        public List<float> CardPrice;
        /// <summary>
        /// ShopPills, PillIcons and PillPrice share one index per placed pill, up to four.
        /// PillIcons holds each slot's Cabinet object, which is the clickable target for that pill.
        /// </summary>
        public List<Item> ShopPills;
        public List<GameObject> PillIcons;
        public List<float> PillPrice;
        /// <summary>
        /// Potion lists are indexed by potion slot. PotionInfos[i] holds the main info panel
        /// followed by one panel per referenced buff, all hidden until that potion is hovered.
        /// </summary>
        public List<Item> ShopPotions;
        public List<GameObject> PotionIcons;
        public List<List<GameObject>> PotionInfos;
        public List<float> PotionPrice;

        public GameObject SkipBtn;
        public GameObject Shop;
        /// <summary>
        /// Per-slot steal markers, shown only while RunManager.Instance.ShopFree is set and nothing
        /// has been stolen. The mouse path indexes them as card slot, pill slot + 6 and potion slot
        /// + 10, which matches ControllerCargos when every slot is filled.
        /// </summary>
        public List<GameObject> Steals;
        /// <summary>
        /// Sold records a paid purchase and Stolen a free one. Both choose the keeper's farewell
        /// line. Stolen also ends the free offer, because every price lookup and marker check uses
        /// ShopFree &amp;&amp; !Stolen.
        /// </summary>
        public bool Sold;
        public bool Stolen;
        /// <summary>
        /// Purchase lock: set before any crystal is taken and cleared only after the item has been
        /// handed over, including across awaited animations. A second click or button press during
        /// that time is ignored. In gamepad mode it also blocks navigation and leaving.
        /// </summary>
        public bool Solding;
        /// <summary>
        /// Guards the mouse leave button so a repeated click during the exit sequence does not
        /// start it twice. The gamepad exit uses Solding instead.
        /// </summary>
        private bool Leaving;


        /// <summary>
        /// These counts match scene children found by name under Root: Card1–Card6, Pill1–Pill4,
        /// Cabinet1–Cabinet4 and Potion1–Potion2.
        /// </summary>
        private readonly int cardCnt = 6;
        private readonly int pilCnt = 4;
        private readonly int potionCnt = 2;
        private readonly float cardScale = 0.57f;
        /// <summary>
        /// Half-width of the random price spread. PriceWithError scales each base price by a factor
        /// between 0.8 and 1.2.
        /// </summary>
        private readonly float priceError = 0.2f;
        /// <summary>
        /// After Start, holds the two card slot indices, taken from 0–3, that are sold at half
        /// price and show a banner.
        /// </summary>
        private List<int> DiscountList;

        /// <summary>
        /// Inclusive base-price bands for pill slots 0–3, read by position. The bands overlap, so a
        /// pill priced 100 qualifies for slots 0, 1 and 2, while one priced 999 qualifies only for
        /// slot 3.
        /// </summary>
        private readonly List<int> minPillCost = new() { 0,   60, 100, 150 };
        private readonly List<int> maxPillCost = new() { 100, 150, 190, 999 };

        /// <summary>
        /// Creates the empty collections that Start fills, including ControllerCargos and
        /// ControllerUse, and resets the purchase flags.
        /// </summary>
        private void Awake()
        {
            this.ShopCards = new List<Card>();
            this.CardPrice = new List<float>();
            this.ShopPills = new List<Item>();
            this.PillIcons = new List<GameObject>();
            this.PillPrice = new List<float>();
            this.ShopPotions = new List<Item>();
            this.PotionIcons = new List<GameObject>();
            this.PotionInfos = new List<List<GameObject>>();
            this.PotionPrice = new List<float>();

            this.Sold = false;
            this.Stolen = false;
            this.Solding = false;

            this.ControllerCargos = new List<GameObject>();
            this.ControllerUse = new List<bool>();
        }

        private void Start()
        {
            // Starts from the four upper card slots and removes two at random, so two stay
            // discounted. For example, draws of 1 then 2 first remove value 1 (leaving 0, 2, 3)
            // and then value 3, leaving slots 0 and 2 at half price. Slots 4 and 5 are never
            // discounted.
            DiscountList = new List<int>() { 0, 1, 2, 3 };
            for (var i = 0; i < 2; i++)
            {
                // Every pick and price in Start draws from the same RunManager shop seed in a
                // fixed order. Inserting, removing or reordering a draw therefore changes all
                // later rolls for a given seed.
                var num = this.DiscountList[RunManager.Instance.商店种子.Next(0, this.DiscountList.Count)];
                this.DiscountList.Remove(num);
            }

            for (var i = 0; i < this.cardCnt; i++)
            {
                var transform = this.transform.Find("Root").Find("Card" + (i + 1)).Find("Position");
                // ObtainCard receives the ids already on offer, rebuilt from ShopCards on each
                // iteration, together with the 商店 string.
                var card = Battle.CreateCard(RunManager.Instance.ObtainCard("商店", this.ShopCards.Select(c => c.Id).ToList()), false);
                card.Born();
                card.Spawn(transform.position, transform);
                card.CardView.ForBattle = false;
                card.CardView.transform.localScale = Vector3.one * this.cardScale;
                card.CardView.BaseScale = Vector3.one * this.cardScale;
                this.ShopCards.Add(card);
                transform.Find("Shadow").gameObject.SetActive(true);
                // The slot's shadow is switched on and re-parented under the card view. It then
                // moves with the card and is destroyed with it when the card is bought.
                transform.Find("Shadow").parent = card.CardView.transform;
                // The base price comes from the rarity's system-data value, spread by ±20% and
                // halved for discounted slots. CardPrice keeps this unrounded value so
                // RefreshPrice can reapply the current discount later.
                this.CardPrice.Add(this.PriceWithError(this.Price(card.Config.Rarity), i, true));
                // The displayed price is round(base × (1 + ShopDiscount)). A base of 80 shows 60
                // when ShopDiscount is −0.25, and 80 when it is 0.
                transform.parent.Find("MoneyIcon").Find("MoneyText").GetComponent<MoneyTextController>().SetMoney(Mathf.RoundToInt(this.CardPrice[i] * (1f + RunManager.Instance.ShopDiscount)));
                // Discounted slots show their banner and flag their price text. The halving itself
                // is already included in CardPrice.
                if (this.DiscountList.Contains(i))
                {
                    this.transform.Find("Root").Find("Banner" + (i + 1)).gameObject.SetActive(true);
                    transform.parent.Find("MoneyIcon").Find("MoneyText").GetComponent<MoneyTextController>().IsDiscount = true;
                }

                transform.parent.Find("MoneyIcon").Find("MoneyText").GetComponent<MoneyTextController>().IsCost = true;
            }

            // Pill candidates are shop-flagged configs whose Type contains 丹药, whose Color is
            // empty or equals the hero's color, and whose id is not already in
            // RunManager.Instance.Items.
            var shopPills = DataManager.Instance.GetAll<Talent_>()
                                       .Where(pil => pil.Shop && pil.Type.Contains("丹药")
                                                                           && (string.IsNullOrEmpty(pil.Color)
                                                                               || pil.Color == RunManager.Instance
                                                                                  .HeroColor))
                                       .Where(pil => RunManager.Instance.Items
                                                               .All(itObj => itObj.Id != pil.id)).ToList();

            // Set once a 丹药治疗 pill is placed; from then on the weight rule gives every candidate
            // of that type zero weight.
            var hasPillForCure = false;
            for (var i = 0; i < this.pilCnt; i++)
            {
                // If candidates run out, fewer than four pills are placed and the pill lists end
                // up shorter than pilCnt.
                if (shopPills.Count == 0)
                    break;
                var tr = this.transform.Find("Root").Find("Pill" + (i + 1)).Find("Position");
                var item = new Item();
                // Each candidate's weight for this slot is zero for a 丹药治疗 pill once one has been
                // placed. Otherwise it is the pill's Weight if its Price lies in this slot's band,
                // else zero. For slot 1 (band 60–150), a pill priced 120 with Weight 5 keeps 5,
                // while one priced 40 gets 0.
                var prandom = new PseudoRandomHelper(shopPills.Select(pil => pil.Type == "丹药治疗" && hasPillForCure ? 0f : pil.Price >= this.minPillCost[i] && pil.Price <= this.maxPillCost[i] ? pil.Weight : 0f).ToList());
                // PseudoRandomHelper turns the weight list into an index into shopPills, drawing
                // from the shop seed.
                var pillToGen = shopPills[prandom.GetRandom(RunManager.Instance.商店种子)];
                if (pillToGen.Type == "丹药治疗")
                    hasPillForCure = true; // add at most one pill for cure
                shopPills.Remove(pillToGen); // prevent from generating a same pill multiple times
                item.Born(pillToGen.id);
                this.ShopPills.Add(item);
                // The rest of the class treats a disabled SpriteRenderer on this cabinet as "still
                // for sale" and enables it when the pill is bought.
                this.PillIcons.Add(this.transform.Find("Root").Find("Cabinet" + (i + 1)).gameObject);
                this.PillIcons[i].GetComponent<ItemTextController>().RefreshText(item.Id, new Vector3(20f, 0f, 0f));
                // Pills and potions get the same ±20% spread but are never halved, since
                // isCardDiscounted is false for them.
                this.PillPrice.Add(this.PriceWithError(item.Config.Price, i, false));
                tr.parent.Find("MoneyIcon").Find("MoneyText").GetComponent<MoneyTextController>().SetMoney(Mathf.RoundToInt(this.PillPrice[i] * (1f + RunManager.Instance.ShopDiscount)));
                tr.parent.Find("MoneyIcon").Find("MoneyText").GetComponent<MoneyTextController>().IsCost = true;
                LanguageUtils.TextMeshChange(tr.parent.Find("Name").GetComponent<TextMeshPro>(), item.Config.LittleName, "");
                LanguageUtils.TextMeshChange(tr.parent.Find("Intro").GetComponent<TextMeshPro>(), item.Config.Description, "");
                tr.parent.Find("Icon").GetComponent<SpriteRenderer>().sprite =
                    ResHelper.GetSkillSprite("丹图标/商店版/" + item.Config.Pic);
            }


            // Potion candidates use the same shop and color filter with 道具, but unlike pills they
            // skip the ownership check.
            var shopPotions = DataManager.Instance.GetAll<Talent_>()
                                         .Where(potion => potion.Shop && potion.Type.Contains("道具")
                                                                                  && (string.IsNullOrEmpty(potion.Color) || potion.Color == RunManager.Instance.HeroColor))
                                         .ToList();
            for (var i = 0; i < this.potionCnt; i++)
            {
                if (shopPotions.Count == 0)
                    break;
                var transform2 = this.transform.Find("Root").Find("Potion" + (i + 1)).Find("Position");
                var item2 = new Item();
                // Weights are the raw Weight values, and the picked config is not removed from
                // shopPotions, so both potion slots can hold the same potion.
                var prandom = new PseudoRandomHelper(shopPotions.Select(p => p.Weight).ToList());
                var potionToGen = shopPotions[prandom.GetRandom(RunManager.Instance.商店种子)];
                item2.Born(potionToGen.id);
                this.ShopPotions.Add(item2);
                this.PotionIcons.Add(this.transform.Find("Root").Find("Potion" + (i + 1)).Find("Icon").gameObject);
                this.PotionPrice.Add(this.PriceWithError(item2.Config.Price, i, false));
                transform2.parent.Find("MoneyIcon").Find("MoneyText").GetComponent<MoneyTextController>().SetMoney(Mathf.RoundToInt(this.PotionPrice[i] * (1f + RunManager.Instance.ShopDiscount)));
                transform2.parent.Find("MoneyIcon").Find("MoneyText").GetComponent<MoneyTextController>().IsCost = true;
                transform2.parent.Find("Icon").GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite("Items/商店版/" + item2.Config.Pic);
                // Called with i in ascending order, which keeps PotionInfos[i] aligned with
                // ShopPotions[i] and PotionIcons[i].
                this.CreatePotionInfo(i, item2, this.transform.Find("Root").Find("Potion" + (i + 1)));
            }
            // ControllerCargos is filled with cards first, then pill cabinets, then potion icons,
            // all marked usable. With every slot filled this gives indices 0–5, 6–9 and 10–11, the
            // numbering the navigation tables rely on.
            foreach (var card in ShopCards)
            {
                ControllerCargos.Add(card.CardView.gameObject);
                ControllerUse.Add(true);
            }
            foreach (var pill in PillIcons)
            {
                ControllerCargos.Add(pill);
                ControllerUse.Add(true);
            }
            foreach (var potion in PotionIcons)
            {
                ControllerCargos.Add(potion);
                ControllerUse.Add(true);
            }
        }




        /// <summary>
        /// Unity calls this every frame, and each call returns at its first await. A purchase or
        /// exit that awaits keeps running across frames while later frames enter this method again,
        /// which is why Solding and Leaving gate every action.
        /// </summary>
        private async void Update()
        {
            // Gamepad mode acts on controllerSelectIndex; the else branch further down handles
            // mouse raycasts instead.
            if (GameManager.Instance.ControllerInputMode)
            {
                if (GameManager.Instance.controllerState == GameManager.ControllerState.endState)
                {
                    // prepTime only counts down while the end controller state holds, so input is
                    // ignored for the first 0.4 seconds of that state.
                    prepTime -= Time.deltaTime;
                    if (prepTime > 0)
                    {
                        return;
                    }
                    // Moving the selection is skipped while a purchase or the exit holds Solding.
                    if (!Solding)
                        ControllerButtonPressed();

                    // Every hover effect is cleared each frame before the selected entry reapplies
                    // its own, so only the current selection stays highlighted.
                    foreach (var card in ShopCards)
                    {
                        if (card.CardView != null)
                        {
                            card.CardView.isControllerModeHoved = false;
                        }
                    }
                    foreach (var pill in PillIcons)
                    {
                        // Glow is cleared only on pills still for sale. A bought pill's cabinet
                        // has its SpriteRenderer enabled and is left alone.
                        if (!pill.GetComponent<SpriteRenderer>().enabled)
                        {
                            pill.transform.Find("Glow").gameObject.SetActive(false);
                        }
                    }
                    foreach (var potion in PotionIcons)
                    {
                        // Killing and restarting the shrink tween each frame makes every potion
                        // ease back toward 0.775. The hovered branch below kills it again and
                        // tweens that potion to 0.93 instead.
                        DOTween.Kill(potion.transform);
                        potion.transform.DOScale(Vector3.one * 0.775f, 0.2f).SetEase(Ease.OutQuad);
                    }
                    foreach (var potionInfoes in PotionInfos)
                    {
                        foreach (var potionInfo in potionInfoes)
                        {
                            potionInfo.gameObject.SetActive(false);
                        }
                    }
                    // The selection counts as a card only while it still has a CardView and its
                    // Card belongs to ShopCards. A bought card's view is destroyed and its
                    // CardView set to null.
                    if (ControllerCargos[controllerSelectIndex].GetComponent<CardView>() != null && ControllerCargos[controllerSelectIndex].GetComponent<CardView>().Card.CardView != null && ShopCards.Contains(ControllerCargos[controllerSelectIndex].GetComponent<CardView>().Card))
                    {
                        var card = ControllerCargos[controllerSelectIndex].GetComponent<CardView>().Card;
                        var tr = transform.Find("Root").Find("Card" + (ShopCards.IndexOf(card) + 1)).Find("Position");
                        // The price is read back from the slot's price text. GetMoney is passed
                        // whether the free offer is still open.
                        var num = tr.parent.Find("MoneyIcon").Find("MoneyText").GetComponent<MoneyTextController>().GetMoney(RunManager.Instance.ShopFree && !Stolen);
                        // While the free offer is open, only the marker whose index equals the
                        // selection is shown.
                        if (RunManager.Instance.ShopFree && !Stolen)
                        {
                            foreach (var steals in Steals)
                            {
                                steals.SetActive(Steals.IndexOf(steals) == controllerSelectIndex);
                            }
                        }
                        card.CardView.isControllerModeHoved = true;
                        // A south-button press buys only if the crystal balance covers the price
                        // and no other purchase is in progress.
                        if (Gamepad.current.buttonSouth.wasPressedThisFrame)
                        {
                            if (num <= RunManager.Instance.Crystal)
                            {
                                if (!Solding)
                                {
                                    Solding = true;
                                    // The first purchase made while ShopFree is set counts as the
                                    // theft; any later purchase is an ordinary sale.
                                    if (RunManager.Instance.ShopFree && !Stolen)
                                    {
                                        Stolen = true;
                                    }
                                    else
                                    {
                                        Sold = true;
                                    }
                                    foreach (var steals in Steals)
                                    {
                                        steals.SetActive(false);
                                    }
                                    // Crystals are charged by passing the negative price.
                                    RunManager.Instance.SetCrystal(-num);
                                    var item = RunManager.Instance.DeckIcon.transform.position - new Vector3(0f, 0f, 0.1f);
                                    var startPos = card.CardView.transform.position;
                                    startPos.z = item.z;
                                    RunManager.Instance.CardFly(startPos, item, card);
                                    // The new deck entry takes the current RunManager.No and then
                                    // increments it. For No = 17, the CardInfo gets 17 and No
                                    // becomes 18.
                                    var card2 = RunManager.Instance.Deck;
                                    var num2 = RunManager.Instance.No;
                                    RunManager.Instance.No = num2 + 1;
                                    card2.Add(new CardInfo(card.Id, num2, 0, 0, 0, 0));
                                    // The new id is also recorded in CardAdded, read from the deck
                                    // entry just appended.
                                    RunManager.Instance.CardAdded.Add(RunManager.Instance.Deck[^1].Id);
                                    SfxManager.Instance.PlaySfx("捡起卡牌");
                                    // Later frames and RefreshPrice test the destroyed view and
                                    // the null CardView to treat this slot as sold.
                                    Destroy(card.CardView.gameObject);
                                    card.CardView = null;
                                    Destroy(tr.parent.Find("MoneyIcon").gameObject);
                                    // The slot is retired for navigation, and the selection jumps
                                    // to the lowest index still usable. If none is left, the
                                    // selection stays where it was.
                                    ControllerUse[controllerSelectIndex] = false;
                                    for (int i = 0; i < ControllerCargos.Count; i++)
                                    {
                                        if (ControllerUse[i])
                                        {
                                            controllerSelectIndex = i;
                                            break;
                                        }
                                    }
                                    Solding = false;
                                    // Card purchases complete within the frame, so Solding is
                                    // already cleared before prices are refreshed.
                                    RefreshPrice();
                                    return;
                                }
                            }
                        }
                    }
                    else if (PillIcons.Contains(ControllerCargos[controllerSelectIndex].gameObject) && !ControllerCargos[controllerSelectIndex].gameObject.GetComponent<SpriteRenderer>().enabled)
                    {
                        // Reached only for a cabinet whose SpriteRenderer is still disabled.
                        // ShopPills and PillIcons share indices, so the cabinet's position in
                        // PillIcons gives both the item and its Pill slot number.
                        var pill = ControllerCargos[controllerSelectIndex].gameObject;
                        var item = this.ShopPills[this.PillIcons.IndexOf(pill)];
                        var tr = transform.Find("Root").Find("Pill" + (this.ShopPills.IndexOf(item) + 1))
                                .Find("Position");
                        var num = tr.parent.Find("MoneyIcon").Find("MoneyText").GetComponent<MoneyTextController>().GetMoney(RunManager.Instance.ShopFree && !Stolen);
                        if (RunManager.Instance.ShopFree && !Stolen)
                        {
                            foreach (var steals in Steals)
                            {
                                steals.SetActive(Steals.IndexOf(steals) == controllerSelectIndex);
                            }
                        }
                        if (Gamepad.current.buttonSouth.wasPressedThisFrame)
                        {
                            // Same gate as for cards: enough crystals and no purchase in progress.
                            // Pills have no capacity check.
                            if (num <= RunManager.Instance.Crystal && !Solding)
                            {
                                Solding = true;
                                if (RunManager.Instance.ShopFree && !Stolen)
                                {
                                    Stolen = true;
                                }
                                else
                                {
                                    Sold = true;
                                }
                                foreach (var steals in Steals)
                                {
                                    steals.SetActive(false);
                                }
                                RunManager.Instance.SetCrystal(-num);
                                tr.parent.Find("MoneyIcon").Find("MoneyText").GetComponent<MoneyTextController>().IsCost = false;
                                // Enabling the cabinet's SpriteRenderer marks the pill as bought
                                // for every later check. Disabling ItemTextController stops its
                                // hover text.
                                pill.GetComponent<SpriteRenderer>().enabled = true;
                                pill.GetComponent<ItemTextController>().enabled = false;
                                // Shifts the slot's display by a fixed offset and one unit toward
                                // negative z before it fades out.
                                tr.parent.position += new Vector3(-0.429f, -0.294f, -1f);
                                this.transform.Find("Root").Find("Drawer" + (this.ShopPills.IndexOf(item) + 1)).gameObject.SetActive(true);
                                RunManager.Instance.AnimOnPoint("领悟", tr.position);
                                tr.parent.GetComponent<Anim_FadeOut>().FadeOut();
                                if (this.transform == null)
                                    return;
                                this.transform.Find("Root").Find("Drawer" + (this.ShopPills.IndexOf(item) + 1))
                                    .gameObject.SetActive(false);
                                // AddItem is awaited while Solding is still set, so no other
                                // purchase or navigation can start until the item is added. Only
                                // after that is the slot retired and the selection moved.
                                await RunManager.Instance.AddItem(item.Id);
                                RefreshPrice();
                                ControllerUse[controllerSelectIndex] = false;
                                Solding = false;
                                for (int i = 0; i < ControllerCargos.Count; i++)
                                {
                                    if (ControllerUse[i])
                                    {
                                        controllerSelectIndex = i;
                                        break;
                                    }
                                }
                                return;
                            }
                        }


                        // A pill that is selected but not yet bought shows its glow.
                        if (!pill.GetComponent<SpriteRenderer>().enabled)
                        {
                            pill.transform.Find("Glow").gameObject.SetActive(true);
                        }
                    }
                    else if (PotionIcons.Contains(ControllerCargos[controllerSelectIndex].gameObject))
                    {
                        // The selected potion icon grows to 0.93, and all of its info panels built
                        // by CreatePotionInfo are shown.
                        var potion = ControllerCargos[controllerSelectIndex].gameObject;
                        DOTween.Kill(potion.transform);
                        potion.transform.DOScale(Vector3.one * 0.93f, 0.2f)
                           .SetEase(Ease.OutBack);
                        foreach (var potionInfo in this.PotionInfos[this.PotionIcons.IndexOf(potion)]
                        )
                        {
                            potionInfo.gameObject.SetActive(true);
                        }

                        var item = this.ShopPotions[this.PotionIcons.IndexOf(potion)];
                        var tr = transform.Find("Root").Find("Potion" + (this.ShopPotions.IndexOf(item) + 1))
                                .Find("Position");
                        var num = tr.parent.Find("MoneyIcon").Find("MoneyText").GetComponent<MoneyTextController>().GetMoney(RunManager.Instance.ShopFree && !Stolen);
                        if (RunManager.Instance.ShopFree && !Stolen)
                        {
                            foreach (var steals in Steals)
                            {
                                // Potion markers come after the six card and four pill markers,
                                // hence slot + 10.
                                steals.SetActive(ShopPotions.IndexOf(item) + 10 == Steals.IndexOf(steals));
                            }
                        }

                        if (Gamepad.current.buttonSouth.wasPressedThisFrame)
                        {
                            // Besides price and lock, a potion also needs room: PotionManager must
                            // hold fewer than PotionMax potions.
                            if (num <= RunManager.Instance.Crystal && !Solding && PotionManager.Instance.PotionCards.Count < PotionManager.Instance.PotionMax)
                            {
                                Solding = true;
                                if (RunManager.Instance.ShopFree && !Stolen)
                                {
                                    Stolen = true;
                                }
                                else
                                {
                                    Sold = true;
                                }
                                foreach (var steals in Steals)
                                {
                                    steals.SetActive(false);
                                }
                                RunManager.Instance.SetCrystal(-num);
                                tr.parent.Find("MoneyIcon").Find("MoneyText").GetComponent<MoneyTextController>().IsCost = false;
                                RunManager.Instance.AnimOnPoint("领悟", tr.position);
                                tr.parent.GetComponent<Anim_FadeOut>().FadeOut();
                                if (this.transform == null)
                                    return;
                                // The icon flies to the next potion place and is added before the
                                // slot is retired and the lock released.
                                await this.PotionFly(item.Id, potion.transform.position);

                                ControllerUse[controllerSelectIndex] = false;
                                Solding = false;
                                RefreshPrice();
                                for (int i = 0; i < ControllerCargos.Count; i++)
                                {
                                    if (ControllerUse[i])
                                    {
                                        controllerSelectIndex = i;
                                        break;
                                    }
                                }
                                return;
                            }
                        }
                    }
                    // The north button leaves the shop. It takes the Solding lock so nothing can
                    // be bought during the exit sequence, and this branch never clears it.
                    if (Gamepad.current.buttonNorth.wasPressedThisFrame && !Solding)
                    {
                        Solding = true;
                        PotionManager.Instance.Show();
                        // Shows the potion bar, then slides Root 20 units to the right over 0.45 s
                        // and waits for that tween to finish.
                        await TaskHelper.Wait(this.transform.Find("Root").DOBlendableLocalMoveBy(new Vector3(20f, 0f, 0f), 0.45f).SetEase(Ease.InBack));
                        this.Shop.GetComponent<Shop>().ShopKeeper.transform.Find("Spine").GetComponent<SkeletonAnimation>().AnimationState.SetAnimation(0, "zhaoshou", false);
                        // Sold picks the first key. Otherwise, a used free offer picks the theft
                        // key, and failing both the remaining key is used. StageCnt 4 replaces the
                        // first and last keys with its own pair, while the theft key is shared.
                        if (RunManager.Instance.StageCnt == 4)
                            await this.Shop.GetComponent<Shop>().ShopKeeper.GetComponent<DialogueViewController>().ShowDialogue(false, this.Sold ? "商人第四章走了" : (RunManager.Instance.ShopFree && Stolen) ? "商人走了没买东西偷窃" : "商人第四章走了没买东西");
                        else
                            await this.Shop.GetComponent<Shop>().ShopKeeper.GetComponent<DialogueViewController>()
                                      .ShowDialogue(false, this.Sold ? "商人走了" : (RunManager.Instance.ShopFree && Stolen) ? "商人走了没买东西偷窃" : "商人走了没买东西");

                        await TaskHelper.Wait(0.2f);
                        RunManager.Instance.AnimOnPoint("商人出现",
                                                     this.Shop.GetComponent<Shop>().ShopKeeper.transform.position +
                                                     new Vector3(0f, 0f, -0.3f));
                        await TaskHelper.Wait(0.1f);
                        this.Shop.GetComponent<Shop>().ShopKeeper.SetActive(false);
                        // Removes the first gamepad reference registered for Cargo. Breaking right
                        // after Remove stops the foreach from continuing over a list it just
                        // changed, which would throw.
                        foreach (var gamepadRef in GamepadManager.Instance.gamepadRefs)
                        {
                            if (gamepadRef.WhereUse == "Cargo")
                            {
                                GamepadManager.Instance.gamepadRefs.Remove(gamepadRef);
                                break;
                            }
                        }
                        await TaskHelper.Wait(0.4f);
                        // The key is built by string concatenation, so the trailing + 1 appends
                        // the digit 1 rather than adding one. Outside 第四章, CurrentFloor 6 gives (6
                        // + 1) / 5 = 1 and a key ending in 11. CurrentFloor 3 gives 0 and a key
                        // ending in 01. The 第四章 branch uses CurrentFloor / 8 instead.
                        if (RunManager.Instance.ChapterName != "第四章")
                            AudioManager.Instance.CutOff(GameManager.GetSystemData("音乐_" +
                                RunManager.Instance.ChapterName + (RunManager.Instance.Map.CurrentFloor + 1) / 5 +
                                1));
                        else
                            AudioManager.Instance.CutOff(GameManager.GetSystemData("音乐_" +
                                RunManager.Instance.ChapterName + RunManager.Instance.Map.CurrentFloor / 8 +
                                1));
                        // Leaving awards the score value parsed from the 其他地点 system data. In
                        // online mode the new total is broadcast with this player's index.
                        RunManager.Instance.score += int.Parse(GameManager.GetSystemData("其他地点"));
                        if (GameManager.Instance.联机模式)
                        {
                            SteamManager.Instance.广播分数(RunManager.Instance.score, GameManager.Instance.联机index);
                        }
                        // Advances to the next floor and reopens the map in road-picking mode.
                        RunManager.Instance.Map.NextFloor();
                        RunManager.Instance.Map.RoadPicking = true;
                        await RunManager.Instance.OpenMap();
                    }
                }
            }
            else
            {
                // Mouse mode mirrors the gamepad flow. Targets come from a raycast under the
                // cursor, and a purchase needs a left-button release on the collider stored in
                // GameManager.Instance.LastHit.
                if(GameManager.Instance.controllerState == GameManager.ControllerState.endState)
                {
                    prepTime -= Time.deltaTime;
                    if (prepTime > 0)
                    {
                        return;
                    }
                    // Unlike gamepad mode, glow is cleared on every pill, bought or not. The
                    // hovered unbought pill turns it back on below.
                    foreach (var pill in PillIcons)
                    {
                        pill.transform.Find("Glow").gameObject.SetActive(false);
                    }
                    foreach (var potion in PotionIcons)
                    {
                        DOTween.Kill(potion.transform);
                        potion.transform.DOScale(Vector3.one * 0.775f, 0.2f).SetEase(Ease.OutQuad);
                    }
                    foreach (var potionInfoes in PotionInfos)
                    {
                        foreach (var potionInfo in potionInfoes)
                        {
                            potionInfo.gameObject.SetActive(false);
                        }
                    }
                    // Only the first collider hit by the cursor ray is considered each frame.
                    if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out var raycastHit))
                    {
                        if (raycastHit.collider.GetComponent<CardView>() != null && raycastHit.collider.GetComponent<CardView>().Card.CardView != null && this.ShopCards.Contains(raycastHit.collider.GetComponent<CardView>().Card))
                        {
                            var card = raycastHit.collider.GetComponent<CardView>().Card;
                            var tr = transform.Find("Root").Find("Card" + (this.ShopCards.IndexOf(card) + 1)).Find("Position");
                            var num = tr.parent.Find("MoneyIcon").Find("MoneyText").GetComponent<MoneyTextController>().GetMoney(RunManager.Instance.ShopFree && !Stolen);
                            if (RunManager.Instance.ShopFree && !Stolen)
                            {
                                foreach (var steals in Steals)
                                {
                                    // A card's marker shares the card's slot index.
                                    steals.SetActive(ShopCards.IndexOf(card) == Steals.IndexOf(steals));
                                }
                            }
                            // The release must land on the same collider held in
                            // GameManager.Instance.LastHit for the purchase to proceed.
                            if (Input.GetKeyUp(KeyCode.Mouse0) && raycastHit.collider == GameManager.Instance.LastHit)
                            {
                                if (num <= RunManager.Instance.Crystal)
                                {
                                    if (!Solding)
                                    {
                                        Solding = true;
                                        if (RunManager.Instance.ShopFree && !Stolen)
                                        {
                                            Stolen = true;
                                        }
                                        else
                                        {
                                            Sold = true;
                                        }
                                        foreach (var steals in Steals)
                                        {
                                            steals.SetActive(false);
                                        }
                                        RunManager.Instance.SetCrystal(-num);
                                        var item = RunManager.Instance.DeckIcon.transform.position - new Vector3(0f, 0f, 0.1f);
                                        var startPos = card.CardView.transform.position;
                                        startPos.z = item.z;
                                        RunManager.Instance.CardFly(startPos, item, card);

                                        // No++ uses the current number and then increments it,
                                        // giving the same numbering the gamepad path builds in
                                        // three steps.
                                        RunManager.Instance.Deck.Add(new CardInfo(card.Id, RunManager.Instance.No++, 0, 0, 0, 0));
                                        RunManager.Instance.CardAdded.Add(RunManager.Instance.Deck[^1].Id);
                                        SfxManager.Instance.PlaySfx("捡起卡牌");
                                        Destroy(card.CardView.gameObject);
                                        ControllerUse[controllerSelectIndex] = false;
                                        card.CardView = null;

                                        Destroy(tr.parent.Find("MoneyIcon").gameObject);
                                        Solding = false;
                                        RefreshPrice();
                                        return;
                                    }
                                }
                            }
                        }
                        else if (PillIcons.Contains(raycastHit.collider.gameObject) && !raycastHit.collider.gameObject.GetComponent<SpriteRenderer>().enabled)
                        {
                            var pill = raycastHit.collider.gameObject;
                            var item = this.ShopPills[this.PillIcons.IndexOf(pill)];
                            var tr = transform.Find("Root").Find("Pill" + (this.ShopPills.IndexOf(item) + 1))
                                .Find("Position");
                            var num = tr.parent.Find("MoneyIcon").Find("MoneyText").GetComponent<MoneyTextController>().GetMoney(RunManager.Instance.ShopFree && !Stolen);
                            if (RunManager.Instance.ShopFree && !Stolen)
                            {
                                foreach (var steals in Steals)
                                {
                                    // Pill markers follow the six card markers, hence slot + 6.
                                    steals.SetActive(ShopPills.IndexOf(item) + 6 == Steals.IndexOf(steals));
                                }
                            }
                            if (Input.GetKeyUp(KeyCode.Mouse0) && raycastHit.collider == GameManager.Instance.LastHit)
                            {
                                if (num <= RunManager.Instance.Crystal && !Solding)
                                {
                                    Solding = true;
                                    if (RunManager.Instance.ShopFree && !Stolen)
                                    {
                                        Stolen = true;
                                    }
                                    else
                                    {
                                        Sold = true;
                                    }
                                    foreach (var steals in Steals)
                                    {
                                        steals.SetActive(false);
                                    }
                                    RunManager.Instance.SetCrystal(-num);
                                    tr.parent.Find("MoneyIcon").Find("MoneyText").GetComponent<MoneyTextController>().IsCost = false;
                                    pill.GetComponent<SpriteRenderer>().enabled = true;
                                    pill.GetComponent<ItemTextController>().enabled = false;
                                    tr.parent.position += new Vector3(-0.429f, -0.294f, -1f);
                                    this.transform.Find("Root").Find("Drawer" + (this.ShopPills.IndexOf(item) + 1)).gameObject.SetActive(true);
                                    RunManager.Instance.AnimOnPoint("领悟", tr.position);
                                    tr.parent.GetComponent<Anim_FadeOut>().FadeOut();
                                    if (this.transform == null)
                                        return;
                                    this.transform.Find("Root").Find("Drawer" + (this.ShopPills.IndexOf(item) + 1))
                                        .gameObject.SetActive(false);
                                    // As in gamepad mode, Solding stays set until AddItem
                                    // completes.
                                    await RunManager.Instance.AddItem(item.Id);
                                    ControllerUse[controllerSelectIndex] = false;
                                    Solding = false;
                                    RefreshPrice();
                                    return;
                                }
                            }
                            // A hovered pill still for sale shows its glow.
                            if (!pill.GetComponent<SpriteRenderer>().enabled)
                            {
                                pill.transform.Find("Glow").gameObject.SetActive(true);
                            }
                        }
                        else if (PotionIcons.Contains(raycastHit.collider.gameObject))
                        {
                            // Mouse hover on a potion grows it and shows its info panels, the same
                            // way as the gamepad selection does.
                            var potion = raycastHit.collider.gameObject;
                            DOTween.Kill(potion.transform);
                            potion.transform.DOScale(Vector3.one * 0.93f, 0.2f)
                               .SetEase(Ease.OutBack);
                            foreach (var potionInfo in this.PotionInfos[this.PotionIcons.IndexOf(potion)]
                            )
                            {
                                potionInfo.gameObject.SetActive(true);
                            }

                            var item = this.ShopPotions[this.PotionIcons.IndexOf(potion)];
                            var tr = transform.Find("Root").Find("Potion" + (this.ShopPotions.IndexOf(item) + 1))
                                .Find("Position");
                            var num = tr.parent.Find("MoneyIcon").Find("MoneyText").GetComponent<MoneyTextController>().GetMoney(RunManager.Instance.ShopFree && !Stolen);
                            if (RunManager.Instance.ShopFree && !Stolen)
                            {
                                foreach (var steals in Steals)
                                {
                                    steals.SetActive(ShopPotions.IndexOf(item) + 10 == Steals.IndexOf(steals));
                                }
                            }

                            if (Input.GetKeyUp(KeyCode.Mouse0) && raycastHit.collider == GameManager.Instance.LastHit)
                            {
                                if (num <= RunManager.Instance.Crystal && !Solding && PotionManager.Instance.PotionCards.Count < PotionManager.Instance.PotionMax)
                                {
                                    Solding = true;
                                    if (RunManager.Instance.ShopFree && !Stolen)
                                    {
                                        Stolen = true;
                                    }
                                    else
                                    {
                                        Sold = true;
                                    }
                                    foreach (var steals in Steals)
                                    {
                                        steals.SetActive(false);
                                    }
                                    RunManager.Instance.SetCrystal(-num);
                                    tr.parent.Find("MoneyIcon").Find("MoneyText").GetComponent<MoneyTextController>().IsCost = false;
                                    RunManager.Instance.AnimOnPoint("领悟", tr.position);
                                    tr.parent.GetComponent<Anim_FadeOut>().FadeOut();
                                    if (this.transform == null)
                                        return;
                                    // Solding stays set until PotionFly, including its AddItem,
                                    // has completed.
                                    await this.PotionFly(item.Id, potion.transform.position);

                                    ControllerUse[controllerSelectIndex] = false;
                                    Solding = false;
                                    RefreshPrice();
                                    return;
                                }
                            }

                        }
                        else if (raycastHit.collider.gameObject == this.SkipBtn && !Leaving && Input.GetKeyUp(KeyCode.Mouse0) && raycastHit.collider == GameManager.Instance.LastHit)
                        {
                            // Runs the same exit sequence as the gamepad north button, guarded by
                            // Leaving instead of Solding, and without removing a gamepad
                            // reference.
                            Leaving = true;
                            PotionManager.Instance.Show();
                            await TaskHelper.Wait(this.transform.Find("Root").DOBlendableLocalMoveBy(new Vector3(20f, 0f, 0f), 0.45f).SetEase(Ease.InBack));
                            this.Shop.GetComponent<Shop>().ShopKeeper.transform.Find("Spine").GetComponent<SkeletonAnimation>().AnimationState.SetAnimation(0, "zhaoshou", false);
                            if (RunManager.Instance.StageCnt == 4)
                                await this.Shop.GetComponent<Shop>().ShopKeeper.GetComponent<DialogueViewController>().ShowDialogue(false, this.Sold ? "商人第四章走了" : (RunManager.Instance.ShopFree && Stolen) ? "商人走了没买东西偷窃" : "商人第四章走了没买东西");
                            else
                                await this.Shop.GetComponent<Shop>().ShopKeeper.GetComponent<DialogueViewController>()
                                          .ShowDialogue(false, this.Sold ? "商人走了" : (RunManager.Instance.ShopFree && Stolen) ? "商人走了没买东西偷窃" : "商人走了没买东西");

                            await TaskHelper.Wait(0.2f);
                            RunManager.Instance.AnimOnPoint("商人出现",
                                                         this.Shop.GetComponent<Shop>().ShopKeeper.transform.position +
                                                         new Vector3(0f, 0f, -0.3f));
                            await TaskHelper.Wait(0.1f);
                            this.Shop.GetComponent<Shop>().ShopKeeper.SetActive(false);
                            await TaskHelper.Wait(0.4f);
                            if (RunManager.Instance.ChapterName != "第四章")
                                AudioManager.Instance.CutOff(GameManager.GetSystemData("音乐_" +
                                    RunManager.Instance.ChapterName + (RunManager.Instance.Map.CurrentFloor + 1) / 5 +
                                    1));
                            else
                                AudioManager.Instance.CutOff(GameManager.GetSystemData("音乐_" +
                                    RunManager.Instance.ChapterName + RunManager.Instance.Map.CurrentFloor / 8 +
                                    1));
                            RunManager.Instance.score += int.Parse(GameManager.GetSystemData("其他地点"));
                            if (GameManager.Instance.联机模式)
                            {
                                SteamManager.Instance.广播分数(RunManager.Instance.score, GameManager.Instance.联机index);
                            }
                            RunManager.Instance.Map.NextFloor();
                            RunManager.Instance.Map.RoadPicking = true;
                            await RunManager.Instance.OpenMap();
                        }
                    }
                    // Markers are hidden once the cursor is off every shop item.
                    // IsMouseOverShopItem also counts the markers themselves, so moving onto one
                    // keeps them visible.
                    if (!IsMouseOverShopItem())
                    {
                        foreach (var steals in Steals)
                        {
                            steals.SetActive(false);
                        }
                    }
                }

            }

        }

        /// <summary>
        /// Animates a bought potion from its shelf to PotionManager's next free place, then adds
        /// it. A Prefabs/Potion copy with the item's sprite moves there over 0.4 s and is destroyed
        /// on arrival. An effect plays at the target, and only then is AddItem awaited.
        /// </summary>
        private async Task PotionFly(string potionName, Vector3 startPos)
        {
            var talentConfig = DataManager.Instance.Get<Talent_>(potionName);
            var potionGo = ResHelper.Instantiate("Prefabs/Potion");
            potionGo.GetComponent<SpriteRenderer>().sprite =
                ResHelper.GetSkillSprite("Items/" + talentConfig.Pic);
            startPos.z = -20;
            potionGo.transform.position = startPos;
            // The target is PotionPos followed by the current potion count + 1, read before
            // AddItem runs. While holding one potion, the copy flies to PotionPos2.
            var endPos = PotionManager.Instance.transform
                                      .Find("PotionPos" + (PotionManager.Instance.PotionCards.Count + 1))
                                      .position + new Vector3(0f, 0f, -5f);
            potionGo.transform.DOBlendableMoveBy(endPos - startPos, 0.4f);
            // Destroy is scheduled for the same 0.4 s as the move, so the copy disappears as it
            // lands.
            Destroy(potionGo, 0.4f);

            await TaskHelper.Wait(0.4f);
            RunManager.Instance.AnimOnPoint("获得道具", endPos);
            await RunManager.Instance.AddItem(potionName);
        }

        /// <summary>
        /// True when the cursor ray hits a shop card view, a pill cabinet, a potion icon or a steal
        /// marker. Update uses it only to decide when to hide the steal markers. A bought pill's
        /// cabinet still counts.
        /// </summary>
        private bool IsMouseOverShopItem()
        {
            if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out var raycastHit))
            {
                if (raycastHit.collider.GetComponent<CardView>() != null && this.ShopCards.Contains(
                        raycastHit.collider.GetComponent<CardView>().Card))
                {
                    return true;
                }

                if (this.PillIcons.Contains(raycastHit.collider.gameObject))
                {
                    return true;
                }

                if (this.PotionIcons.Contains(raycastHit.collider.gameObject))
                {
                    return true;
                }
                if (this.Steals.Contains(raycastHit.collider.gameObject))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the hidden hover panels for one potion. The main panel holds the name and
        /// description. Then one panel is added per buff referenced by name, either directly or
        /// through other buffs' descriptions, stacked downward. The results go into
        /// PotionInfos[index].
        /// </summary>
        private void CreatePotionInfo(int index, Item potion, Transform potionTransform)
        {
            // Appends the list that PotionInfos[index] then addresses, so index must equal the
            // current count. Start guarantees this by calling in slot order.
            this.PotionInfos.Add(new List<GameObject>());
            var talentConfig = DataManager.Instance.Get<Talent_>(potion.Id);
            var description = talentConfig.Description;
            var text = talentConfig.Name + "\n" + description;
            var color = "";
            // Panels are parented to the potion slot while keeping world position, then placed by
            // setting local position.
            var gameObject = UnityEngine.Object.Instantiate(Resources.Load("UI/InfoText"), potionTransform, true) as GameObject;
            gameObject.GetComponent<TextHeightController>().SetText(text, color);
            gameObject.transform.Find("Icon").gameObject.SetActive(false);
            gameObject.transform.localPosition = new Vector3(0.5f, 0f, -1f);
            gameObject.SetActive(false);
            this.PotionInfos[index].Add(gameObject);
            var list = new List<Buff_>();
            var list2 = new List<string>
            {
                description
            };
            // Buffs flagged NoRef are never expanded.
            var list3 = DataManager.Instance.GetAll<Buff_>().Where(b => !b.NoRef).ToList();
            var sta = true;
            // Repeats passes until one adds nothing. A buff joins when its Name appears in the
            // potion description or in the description of a buff already found. If the description
            // names A and A's description names B, A joins first and B joins later in the same
            // pass or the next. Each buff is added at most once, so the loop ends.
            while (sta)
            {
                sta = false;
                foreach (var b in list3)
                {
                    // Walking list2 backward means descriptions appended during this inner loop
                    // are not visited by it. Later buffs in list3, and the next pass, do see them.
                    for (var j = list2.Count - 1; j >= 0; j--)
                    {
                        if (!list.Contains(b) && !string.IsNullOrEmpty(list2[j]) && !string.IsNullOrEmpty(b.Name) && list2[j].Contains(b.Name))
                        {
                            sta = true;
                            list.Add(b);
                            list2.Add(b.Description);
                        }
                    }
                }
            }

            foreach (var b in list)
            {
                var gameObject2 = UnityEngine.Object.Instantiate(Resources.Load("UI/InfoText"), potionTransform, true) as GameObject;
                var text1 = b.Pic;
                // A buff with a Pic gets three leading spaces and its icon. '@' in buff
                // descriptions becomes a line break, while the main panel's description is used as
                // it is.
                gameObject2.GetComponent<TextHeightController>().SetText((string.IsNullOrEmpty(text1) ? "" : "   ") + b.Name + "\n" + b.Description?.Replace('@', '\n'), null);
                if (!string.IsNullOrEmpty(text1))
                {
                    gameObject2.transform.Find("Icon").gameObject.SetActive(true);
                    gameObject2.transform.Find("Icon").GetComponent<SpriteRenderer>().sprite =
                        ResHelper.GetAsset<Sprite>("Buffs/buff_" + text1);
                }
                else
                {
                    gameObject2.transform.Find("Icon").gameObject.SetActive(false);
                }
                // Each buff panel sits 0.8 below the previously added panel, so they stack in
                // discovery order under the main panel at (0.5, 0, −1).
                gameObject2.transform.localPosition = this.PotionInfos[index][this.PotionInfos[index].Count - 1].transform
                    .localPosition + new Vector3(0f, -0.8f, 0f);
                gameObject2.SetActive(false);
                this.PotionInfos[index].Add(gameObject2);
            }
        }

        /// <summary>
        /// Reapplies RunManager.Instance.ShopDiscount to every base price still on sale, so any
        /// change to the discount since Start is shown. Update calls it after each purchase. Bought
        /// cards (null CardView) and bought pills (enabled renderer) are skipped.
        /// </summary>
        public void RefreshPrice()
        {
            if (this.transform == null)
                return;

            for (var i = 0; i < this.cardCnt; i++)
            {
                var tr = this.transform.Find("Root").Find("Card" + (i + 1)).Find("Position");
                if (this.ShopCards[i].CardView != null)
                    tr.parent.Find("MoneyIcon").Find("MoneyText").GetComponent<MoneyTextController>().SetMoney(Mathf.RoundToInt(this.CardPrice[i] * (1f + RunManager.Instance.ShopDiscount)));
            }

            for (var i = 0; i < this.PillIcons.Count; i++)
            {
                // Looping over PillIcons.Count copes with fewer than four placed pills.
                if (PillIcons[i].GetComponent<SpriteRenderer>().enabled == false)
                {
                    var tr = this.transform.Find("Root").Find("Pill" + (i + 1)).Find("Position");
                    var item = this.ShopPills[i];
                    tr.parent.Find("MoneyIcon").Find("MoneyText").GetComponent<MoneyTextController>().SetMoney(Mathf.RoundToInt(this.PillPrice[i] * (1f + RunManager.Instance.ShopDiscount)));
                }
            }

            for (var i = 0; i < this.PotionIcons.Count; i++)
            {
                if (PotionIcons[i].GetComponent<SpriteRenderer>().enabled == false)
                {
                    var tr = this.transform.Find("Root").Find("Potion" + (i + 1)).Find("Position");
                    var item = this.ShopPotions[i];
                    tr.parent.Find("MoneyIcon").Find("MoneyText").GetComponent<MoneyTextController>().SetMoney(Mathf.RoundToInt(this.PotionPrice[i] * (1f + RunManager.Instance.ShopDiscount)));
                }
            }
        }

        /// <summary>
        /// Returns price × (1 + 0.4u − 0.2), where u is the shop seed's NextDouble. A u in [0, 1)
        /// gives a factor in [0.8, 1.2), and the result is halved for a discounted card slot. Base
        /// 100 with u = 0.75 gives 110, or 55 on a discounted slot. Each call uses one draw.
        /// </summary>
        private float PriceWithError(int price, int idx, bool isCardDiscounted) => price * (1 + (float)(RunManager.Instance.商店种子.NextDouble() * 2 * this.priceError - this.priceError)) / ((isCardDiscounted && DiscountList.Contains(idx)) ? 2f : 1f);

        /// <summary>
        /// Maps rarity 2, 3 and 4 to their own price keys and any other value to 铜卡价格. It then
        /// parses the system-data value with int.Parse, which throws if it is not a whole number.
        /// </summary>
        private int Price(int rarity)
        {
            var text = "铜卡价格";
            if (rarity == 2)
                text = "银卡价格";
            if (rarity == 3)
                text = "金卡价格";
            if (rarity == 4)
                text = "翡翠卡价格";
            return int.Parse(GameManager.GetSystemData(text));
        }
        /// <summary>
        /// Selectable objects in navigation order, built at the end of Start.
        /// </summary>
        public List<GameObject> ControllerCargos;
        /// <summary>
        /// Parallel to ControllerCargos: becomes false once that slot has been bought, so
        /// navigation skips it.
        /// </summary>
        private List<bool> ControllerUse;
        /// <summary>
        /// Index into ControllerCargos of the gamepad selection. Starts at 0, the first card.
        /// </summary>
        public int controllerSelectIndex;
        /// <summary>
        /// Reads at most one d-pad direction per frame, then the left stick with a 0.3 dead zone.
        /// The two chains are separate, so a d-pad press and a tilted stick in the same frame both
        /// move the selection.
        /// </summary>
        private void ControllerButtonPressed()
        {
            if (Gamepad.current.dpad.up.wasPressedThisFrame)
            {
                ControllerUpPressed();
            }
            else if (Gamepad.current.dpad.down.wasPressedThisFrame)
            {
                ControllerDownPressed();
            }
            else if (Gamepad.current.dpad.left.wasPressedThisFrame)
            {
                ControllerLeftPressed();
            }
            else if (Gamepad.current.dpad.right.wasPressedThisFrame)
            {
                ControllerRightPressed();
            }
            // Holding the stick repeats a move every 0.3 s via coolDown. The d-pad acts only on
            // the frame a button goes down.
            if (Gamepad.current.leftStick.ReadValue().y > 0.3f && coolDown <= Time.time)
            {
                ControllerUpPressed();
                coolDown = Time.time + 0.3f;
            }
            else if (Gamepad.current.leftStick.ReadValue().y < -0.3f && coolDown <= Time.time)
            {
                ControllerDownPressed();
                coolDown = Time.time + 0.3f;
            }
            else if (Gamepad.current.leftStick.ReadValue().x < -0.3f && coolDown <= Time.time)
            {
                ControllerLeftPressed();
                coolDown = Time.time + 0.3f;
            }
            else if (Gamepad.current.leftStick.ReadValue().x > 0.3f && coolDown <= Time.time)
            {
                ControllerRightPressed();
                coolDown = Time.time + 0.3f;
            }
        }
        /// <summary>
        /// Time.time before which stick input is ignored. Starting at 0 lets the first tilt act at
        /// once.
        /// </summary>
        private float coolDown;
        /// <summary>
        /// Each direction method lists candidate indices in order of preference and selects the
        /// first one still usable. Read together, the tables place 0, 1, 2, 3 in an upper row above
        /// a lower row of 10, 11, 4, 5, with pills 6–9 as a column to the right whose top two face
        /// the upper row. Up from 4 tries 2, 1, 0, 3, 6, 7.
        /// </summary>
        private void ControllerUpPressed()
        {
            var tem = new List<int>();
            if (controllerSelectIndex == 4)
            {
                tem.AddRange(new List<int>() { 2, 1, 0, 3, 6, 7 });
            }
            else if (controllerSelectIndex == 5)
            {
                tem.AddRange(new List<int>() { 3, 2, 1, 0, 6, 7 });
            }
            else if (controllerSelectIndex == 7)
            {
                tem.AddRange(new List<int>() { 6 });
            }
            else if (controllerSelectIndex == 8)
            {
                tem.AddRange(new List<int>() { 7, 6, 3, 2, 1, 0 });
            }
            else if (controllerSelectIndex == 9)
            {
                tem.AddRange(new List<int>() { 8, 7, 6, 3, 2, 1, 0 });
            }
            else if (controllerSelectIndex == 10)
            {
                tem.AddRange(new List<int>() { 0, 1, 2, 3, 6, 7 });
            }
            else if (controllerSelectIndex == 11)
            {
                tem.AddRange(new List<int>() { 1, 0, 2, 3, 6, 7 });
            }
            // The current index is appended last, so the selection stays put when nothing in the
            // list is usable. Indices with no entry, such as 0 here, never move.
            tem.Add(controllerSelectIndex);
            foreach (int i in tem)
            {
                if (ControllerUse[i])
                {
                    controllerSelectIndex = i;
                    return;
                }
            }
        }
        /// <summary>
        /// Down from the upper row prefers the slot beneath, then the rest of the lower row, then
        /// the lower pills. From 0 it tries 10, 11, 4, 5, 8, 9. Lower-row slots and pill 9 have no
        /// entry.
        /// </summary>
        private void ControllerDownPressed()
        {
            var tem = new List<int>();
            if (controllerSelectIndex <= 0)
            {
                tem.AddRange(new List<int>() { 10, 11, 4, 5, 8, 9 });
            }
            else if (controllerSelectIndex <= 1)
            {
                tem.AddRange(new List<int>() { 11, 10, 4, 5, 8, 9 });
            }
            else if (controllerSelectIndex <= 2)
            {
                tem.AddRange(new List<int>() { 4, 11, 10, 5, 8, 9 });
            }
            else if (controllerSelectIndex == 3)
            {
                tem.AddRange(new List<int>() { 5, 4, 11, 10, 8, 9 });
            }
            else if (controllerSelectIndex == 6)
            {
                tem.AddRange(new List<int>() { 7, 8, 9, 5, 4, 11, 10 });
            }
            else if (controllerSelectIndex == 7)
            {
                tem.AddRange(new List<int>() { 8, 9, 5, 4, 11, 10 });
            }
            else if (controllerSelectIndex == 8)
            {
                tem.AddRange(new List<int>() { 9 });
            }
            tem.Add(controllerSelectIndex);
            foreach (int i in tem)
            {
                if (ControllerUse[i])
                {
                    controllerSelectIndex = i;
                    return;
                }
            }
        }
        /// <summary>
        /// Left scans leftward within the row. Pills 6–7 lead into the upper row starting at 3, and
        /// pills 8–9 lead into the lower row starting at 5. Slots 0 and 10 have no entry.
        /// </summary>
        private void ControllerLeftPressed()
        {
            var tem = new List<int>();
            if (controllerSelectIndex == 1)
            {
                tem.AddRange(new List<int>() { 0 });
            }
            else if (controllerSelectIndex == 2)
            {
                tem.AddRange(new List<int>() { 1, 0 });
            }
            else if (controllerSelectIndex == 3)
            {
                tem.AddRange(new List<int>() { 2, 1, 0 });
            }
            else if (controllerSelectIndex == 4)
            {
                tem.AddRange(new List<int>() { 11, 10 });
            }
            else if (controllerSelectIndex == 5)
            {
                tem.AddRange(new List<int>() { 4, 11, 10 });
            }
            else if (controllerSelectIndex == 6 || controllerSelectIndex == 7)
            {
                tem.AddRange(new List<int>() { 3, 2, 1, 0 });
            }
            else if (controllerSelectIndex == 8 || controllerSelectIndex == 9)
            {
                tem.AddRange(new List<int>() { 5, 4, 11, 10 });
            }
            else if (controllerSelectIndex == 11)
            {
                tem.AddRange(new List<int>() { 10 });
            }
            tem.Add(controllerSelectIndex);
            foreach (int i in tem)
            {
                if (ControllerUse[i])
                {
                    controllerSelectIndex = i;
                    return;
                }
            }
        }
        /// <summary>
        /// Right scans rightward within the row and continues into the pill column: 0 tries 1, 2,
        /// 3, 6, 7, and 10 tries 11, 4, 5, 8, 9. Pills have no entry.
        /// </summary>
        private void ControllerRightPressed()
        {
            var tem = new List<int>();
            if (controllerSelectIndex == 0)
            {
                tem.AddRange(new List<int>() { 1, 2, 3, 6, 7 });
            }
            else if (controllerSelectIndex == 1)
            {
                tem.AddRange(new List<int>() { 2, 3, 6, 7 });
            }
            else if (controllerSelectIndex == 2)
            {
                tem.AddRange(new List<int>() { 3, 6, 7 });
            }
            else if (controllerSelectIndex == 3)
            {
                tem.AddRange(new List<int>() { 6, 7 });
            }
            else if (controllerSelectIndex == 4)
            {
                tem.AddRange(new List<int>() { 5, 8, 9 });
            }
            else if (controllerSelectIndex == 5)
            {
                tem.AddRange(new List<int>() { 8, 9 });
            }
            else if (controllerSelectIndex == 10)
            {
                tem.AddRange(new List<int>() { 11, 4, 5, 8, 9 });
            }
            else if (controllerSelectIndex == 11)
            {
                tem.AddRange(new List<int>() { 4, 5, 8, 9 });
            }
            tem.Add(controllerSelectIndex);
            foreach (int i in tem)
            {
                if (ControllerUse[i])
                {
                    controllerSelectIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Delay in seconds before shop input is read. Update counts it down only while the end
        /// controller state holds.
        /// </summary>
        private float prepTime = 0.4f;
    }
}
