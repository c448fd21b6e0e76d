/*
 * Runs the rest-site screen of a run. Show fills in and reveals either one button or, for the
 * "Buddhist" id, three option buttons. Update then polls the mouse or gamepad every frame for a
 * choice. A confirmed choice calls Hide, waits briefly, applies the effect through UsePlace or
 * UseBuddhistOption, and then AdvanceAfterRest moves the map on. The IsShowed flag ties these
 * steps together: Show raises it, Hide drops it before any await, and Update ignores input while
 * it is false, so each Show leads to one choice. Deck edits go through small static helpers that
 * keep RunManager's deck, serial counter and added/removed logs in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DeckBuildingGame;

/// <summary>
/// Scene singleton that looks up its children named Root, Root1, Root2 and Root3 by name on every
/// frame; any child of these roots may carry a Glow object that is toggled for highlighting.
/// </summary>
public class BonfireManager : MonoBehaviour
{
    /// <summary>
    /// Button used for every non-Buddhist place; its Bgd child holds the BoxCollider that the mouse
    /// raycast must hit, and its Text and Glow children are found by name.
    /// </summary>
    public GameObject RockBtn;

    public TextMeshPro Title;

    /// <summary>
    /// The three Buddhist option buttons; code indexes 0 to 2 directly, so the array needs three
    /// entries, matched by position to BuddhistTitle and to the option numbers of
    /// UseBuddhistOption.
    /// </summary>
    public GameObject[] BuddhistRockBtn;

    public TextMeshPro[] BuddhistTitle;

    /// <summary>
    /// Level id passed to Show; the literal "Buddhist" selects the three-option layout, and any
    /// other value is turned into a place name through Map.NameViaId.
    /// </summary>
    public string Id;

    /// <summary>
    /// Raised by Show and cleared by Hide; Update acts on input only while it is true.
    /// </summary>
    public bool IsShowed;

    /// <summary>
    /// Buddhist option currently highlighted under gamepad control, kept within 0 to 2 by
    /// BonfireSelected.
    /// </summary>
    private int bonfireIndex = 0;

    /// <summary>
    /// Time.time value before which further left-stick moves are ignored.
    /// </summary>
    private float coolDown = 0f;

    public static BonfireManager Instance { get; private set; }

    private void Awake()
    {
        // A second instance destroys its own GameObject and leaves the existing Instance in place.
        if (Instance != null && Instance != this)
        {
            UnityEngine.Object.Destroy(base.gameObject);
            return;
        }
        Instance = this;
        IsShowed = false;
    }

    /// <summary>
    /// Because this is async void, a confirmed choice keeps running across later frames while
    /// Update is still called each frame; only the cleared IsShowed flag stops those calls from
    /// starting a second choice.
    /// </summary>
    private async void Update()
    {
        if (Id != "Buddhist")
        {
            // Every Glow is switched off first, so the only button lit at the end of the frame is
            // the one hovered or selected this frame.
            Transform root = base.transform.Find("Root");
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (child.Find("Glow") != null)
                {
                    child.Find("Glow").gameObject.SetActive(value: false);
                }
            }
            // Gamepad mode has a single button, so a south-button press confirms it directly and
            // its Glow is kept on.
            if (GameManager.Instance.ControllerInputMode)
            {
                if (!base.transform.Find("Root").gameObject.activeSelf || !IsShowed)
                {
                    return;
                }
                if (Gamepad.current.buttonSouth.wasPressedThisFrame)
                {
                    Hide();
                    // Hide has already cleared IsShowed and started the fade-outs; the 0.256 s
                    // pause runs before the place effect.
                    await TaskHelper.Wait(0.256f);
                    // weightedItem is true here, so a 小岛 item is drawn by weight; the mouse path
                    // passes false.
                    await UsePlace(RockBtn.transform.Find("Bgd"), weightedItem: true);
                    await AdvanceAfterRest();
                }
                if (RockBtn.transform.Find("Glow") != null)
                {
                    RockBtn.transform.Find("Glow").gameObject.SetActive(value: true);
                }
                return;
            }
            // Mouse mode reacts only when the cursor ray hits RockBtn's Bgd collider while the
            // screen is shown; a miss, no main camera or a hidden screen returns before any glow
            // is set.
            if (Camera.main == null || !Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out var hitInfo) || !IsShowed || hitInfo.collider != RockBtn.transform.Find("Bgd").GetComponent<BoxCollider>())
            {
                return;
            }
            if (Input.GetKeyDown(KeyCode.Mouse0))
            {
                Hide();
                await TaskHelper.Wait(0.256f);
                await UsePlace(hitInfo.collider.transform, weightedItem: false);
                await AdvanceAfterRest();
            }
            // The Bgd collider's parent is RockBtn, whose Glow lights up while it is hovered.
            Transform parent = hitInfo.collider.transform.parent;
            if (parent != null && parent.Find("Glow") != null)
            {
                parent.Find("Glow").gameObject.SetActive(value: true);
            }
            return;
        }
        // Buddhist layout: the same Glow reset is repeated for each of the three roots.
        Transform transform12 = base.transform.Find("Root1");
        for (int num17 = 0; num17 < transform12.childCount; num17++)
        {
            Transform transform14 = transform12.GetChild(num17);
            if (transform14.Find("Glow") != null)
            {
                transform14.Find("Glow").gameObject.SetActive(value: false);
            }
        }
        transform12 = base.transform.Find("Root2");
        for (int num17 = 0; num17 < transform12.childCount; num17++)
        {
            Transform transform14 = transform12.GetChild(num17);
            if (transform14.Find("Glow") != null)
            {
                transform14.Find("Glow").gameObject.SetActive(value: false);
            }
        }
        transform12 = base.transform.Find("Root3");
        for (int num17 = 0; num17 < transform12.childCount; num17++)
        {
            Transform transform14 = transform12.GetChild(num17);
            if (transform14.Find("Glow") != null)
            {
                transform14.Find("Glow").gameObject.SetActive(value: false);
            }
        }
        if (GameManager.Instance.ControllerInputMode)
        {
            // All three roots must be active and the screen shown before the gamepad may move or
            // confirm the selection.
            if (!base.transform.Find("Root1").gameObject.activeSelf || !base.transform.Find("Root2").gameObject.activeSelf || !base.transform.Find("Root3").gameObject.activeSelf || !IsShowed)
            {
                return;
            }
            // BonfireSelected may change bonfireIndex first; then exactly the selected button's
            // Glow is on and the other two are off.
            BonfireSelected();
            GameObject bonfireButton = BuddhistRockBtn[bonfireIndex];
            GameObject[] buddhistRockBtn = BuddhistRockBtn;
            foreach (GameObject gameObject5 in buddhistRockBtn)
            {
                gameObject5.transform.Find("Glow").gameObject.SetActive(gameObject5 == bonfireButton);
            }
            if (!Gamepad.current.buttonSouth.wasPressedThisFrame)
            {
                return;
            }
            Hide();
            await TaskHelper.Wait(0.256f);
            // Maps the selected button back to its position in BuddhistRockBtn; -1, if none
            // matches, makes UseBuddhistOption do nothing.
            int option = -1;
            for (int i = 0; i < 3; i++)
            {
                if (bonfireButton == BuddhistRockBtn[i])
                {
                    option = i;
                    break;
                }
            }
            await UseBuddhistOption(option);
            await AdvanceAfterRest();
            return;
        }
        // Mouse mode accepts a hit only on one of the three Bgd colliders.
        if (Camera.main == null || !Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out var hitInfo11) || !IsShowed || (hitInfo11.collider != BuddhistRockBtn[0].transform.Find("Bgd").GetComponent<BoxCollider>() && hitInfo11.collider != BuddhistRockBtn[1].transform.Find("Bgd").GetComponent<BoxCollider>() && hitInfo11.collider != BuddhistRockBtn[2].transform.Find("Bgd").GetComponent<BoxCollider>()))
        {
            return;
        }
        if (Input.GetKeyDown(KeyCode.Mouse0))
        {
            Hide();
            await TaskHelper.Wait(0.256f);
            // The hit collider is compared with each Bgd collider, so option becomes the index of
            // the clicked button.
            int option = -1;
            for (int i = 0; i < 3; i++)
            {
                if (hitInfo11.collider == BuddhistRockBtn[i].transform.Find("Bgd").GetComponent<BoxCollider>())
                {
                    option = i;
                    break;
                }
            }
            await UseBuddhistOption(option);
            await AdvanceAfterRest();
        }
        Transform hitParent = hitInfo11.collider.transform.parent;
        if (hitParent != null && hitParent.Find("Glow") != null)
        {
            hitParent.Find("Glow").gameObject.SetActive(value: true);
        }
    }

    /// <summary>
    /// Applies the effect of the place name that Map.NameViaId returns for Id; a name with no case
    /// does nothing. NerfBonFire lowers each amount or adds an extra status card. itemOrigin is
    /// used only by 小岛 as the start of the item's flight, and weightedItem only chooses how that
    /// item is drawn.
    /// </summary>
    private async Task UsePlace(Transform itemOrigin, bool weightedItem)
    {
        switch (RunManager.Instance.Map.NameViaId(Id))
        {
        case "客栈":
            RunManager.Instance.AnimOnPoint("休息点客栈加血", base.transform.position + new Vector3(0f, 0f, -1f));
            await TaskHelper.Wait(0.3f);
            // Passes floor(MaxHp × 0.35), or × 0.3 when nerfed, to SetCurHp; with MaxHp 80 that is
            // 28, or 24.
            await RunManager.Instance.SetCurHp(Mathf.FloorToInt((float)RunManager.Instance.Player.MaxHp * (RunManager.Instance.NerfBonFire ? 0.3f : 0.35f)));
            break;
        case "破庙":
            RunManager.Instance.AnimOnPoint("休息点破庙加血", base.transform.position + new Vector3(0f, 0f, -1f));
            await TaskHelper.Wait(0.3f);
            // Same rule at 0.25, or 0.2 when nerfed; MaxHp 80 gives 20, or 16.
            await RunManager.Instance.SetCurHp(Mathf.FloorToInt((float)RunManager.Instance.Player.MaxHp * (RunManager.Instance.NerfBonFire ? 0.2f : 0.25f)));
            break;
        case "茅屋":
            RunManager.Instance.AnimOnPoint("休息点茅屋加血", base.transform.position + new Vector3(0f, 0f, -1f));
            await TaskHelper.Wait(0.3f);
            await RunManager.Instance.SetCurHp(Mathf.FloorToInt((float)RunManager.Instance.Player.MaxHp * (RunManager.Instance.NerfBonFire ? 0.2f : 0.25f)));
            break;
        case "瀑布":
        {
            List<CardInfo> list = RunManager.Instance.Deck.Where(CanUpgrade).ToList();
            // With no upgradable card the place does nothing, and no 风寒 is added either.
            if (list.Count < 1)
            {
                break;
            }
            DisplayManager.Instance.TooltipText.text = DataManager.GetTextForCurLangById("选择1张牌升级");
            DisplayManager.Instance.CreateAndShow(list, 1, true, 5, true, false, false, false, false, true);
            // PickComplete resolves with the picked Card views; FindInDeck turns them back into
            // the deck's own CardInfo entries, so UpgradeCard changes the deck itself.
            List<Card> cards = await DisplayManager.Instance.PickComplete();
            List<CardInfo> infoList = FindInDeck(cards);
            await RunManager.Instance.CardAnim(infoList, "upgrade");
            foreach (CardInfo item in infoList)
            {
                UpgradeCard(item);
            }
            if (RunManager.Instance.NerfBonFire)
            {
                AddCardToDeck("风寒");
                await RunManager.Instance.CardAnim(new List<CardInfo> { new CardInfo("风寒") }, "add");
            }
            break;
        }
        case "洞窟":
            RunManager.Instance.InitCardRewards(isInCave: true);
            RunManager.Instance.PlayerAnim("领悟");
            // A fresh TaskCompletionSource is stored on RunManager before the rewards are shown.
            // This method waits until it is completed and then clears it, so later code finds no
            // pending draw.
            RunManager.Instance.DrawTcs = new TaskCompletionSource<bool>();
            RunManager.Instance.ShowCardRewards(不能放弃: false);
            await RunManager.Instance.DrawTcs.Task;
            RunManager.Instance.DrawTcs = null;
            break;
        case "酒窖":
        {
            DisplayManager.Instance.TooltipText.text = DataManager.GetTextForCurLangById("选择1张牌变化成酒醉");
            DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck, 1, false, 5, true, false, false, true, false, true);
            List<Card> cards = await DisplayManager.Instance.PickComplete();
            List<CardInfo> infoList = FindInDeck(cards);
            // When 抱残守缺 is active RemoveFromDeck keeps the card, but 酒醉 is still added and the
            // remove animation still plays.
            RemoveFromDeck(cards);
            AddCardToDeck("酒醉");
            if (RunManager.Instance.NerfBonFire)
            {
                AddCardToDeck("酒醉");
            }
            await RunManager.Instance.CardAnim(infoList, "remove");
            if (RunManager.Instance.NerfBonFire)
            {
                await RunManager.Instance.CardAnim(new List<CardInfo>
                {
                    new CardInfo("酒醉"),
                    new CardInfo("酒醉")
                }, "add");
            }
            else
            {
                await RunManager.Instance.CardAnim(new List<CardInfo> { new CardInfo("酒醉") }, "add");
            }
            break;
        }
        case "渡口":
            // ExtraDrawCnt is set to 3, or 2 when nerfed, before the rewards are built and shown.
            RunManager.Instance.ExtraDrawCnt = (RunManager.Instance.NerfBonFire ? 2 : 3);
            RunManager.Instance.InitCardRewards(isInCave: false);
            RunManager.Instance.PlayerAnim("领悟");
            RunManager.Instance.DrawTcs = new TaskCompletionSource<bool>();
            RunManager.Instance.ShowCardRewards(不能放弃: false);
            await RunManager.Instance.DrawTcs.Task;
            RunManager.Instance.DrawTcs = null;
            break;
        case "小岛":
        {
            RunManager.Instance.AnimOnPoint("休息点小岛", base.transform.position + new Vector3(0f, 0f, -1f));
            // The crystal amount comes from Utils.随机数(45, 56), or (30, 40) when nerfed, and is
            // granted from RockBtn's position.
            int crystal = Utils.随机数(45, 56);
            if (RunManager.Instance.NerfBonFire)
            {
                crystal = Utils.随机数(30, 40);
            }
            RunManager.Instance.SetCrystal(crystal, RockBtn.transform.position);
            // The item step is skipped when every potion slot is taken, but the crystals have
            // already been granted.
            if (PotionManager.Instance.PotionBtns.Count >= PotionManager.Instance.PotionMax)
            {
                break;
            }
            // Item candidates must have type 道具, must be droppable, and must be colourless or of
            // the hero's colour.
            List<Talent_> items = DataManager.Instance.GetAll<Talent_>().Where((Talent_ it) => it.Type == "道具" && !it.CannotDrop && (string.IsNullOrEmpty(it.Color) || it.Color == RunManager.Instance.HeroColor)).ToList();
            Talent_ talent_;
            if (weightedItem)
            {
                // The weighted draw uses PseudoRandomHelper seeded with 通用项种子; the mouse path
                // picks an index uniformly instead.
                PseudoRandomHelper pseudoRandomHelper = new PseudoRandomHelper(items.Select((Talent_ p) => p.Weight).ToList());
                talent_ = items[pseudoRandomHelper.GetRandom(RunManager.Instance.通用项种子)];
            }
            else
            {
                talent_ = items[Utils.随机数(0, items.Count)];
            }
            GameObject gameObject = UnityEngine.Object.Instantiate(ResHelper.GetAsset<GameObject>("Prefabs/Potion"));
            gameObject.GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite("Items/" + talent_.Pic);
            Vector3 position = itemOrigin.position + new Vector3(0f, 0f, -1f);
            gameObject.transform.position = position;
            // The target is the next free slot: with two PotionCards the sprite flies to
            // PotionPos3, offset by -5 on z.
            Vector3 vector = PotionManager.Instance.transform.Find("PotionPos" + (PotionManager.Instance.PotionCards.Count + 1)).position + new Vector3(0f, 0f, -5f);
            // The temporary sprite is tweened over 0.4 s and then destroyed; only after that is
            // the item actually added through AddItem.
            await TaskHelper.Wait(gameObject.transform.DOBlendableMoveBy(vector - position, 0.4f));
            RunManager.Instance.AnimOnPoint("获得道具", vector);
            UnityEngine.Object.Destroy(gameObject);
            await RunManager.Instance.AddItem(talent_.id);
            break;
        }
        case "漩涡":
        {
            DisplayManager.Instance.TooltipText.text = DataManager.GetTextForCurLangById((!RunManager.Instance.NerfBonFire) ? "选择2张牌变化" : "选择1张牌变化");
            // Only cards with rarity 0 or higher, an id containing 放箭连弩, or the 古董 tag can be
            // chosen; the player picks 2 cards, or 1 when nerfed.
            DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck.Where((CardInfo c) => DataManager.Instance.Get<Card_>(c.Id).Rarity >= 0 || c.Id.Contains("放箭连弩") || StringHelper.IsValidTag("古董", DataManager.Instance.Get<Card_>(c.Id).Tag)).ToList(), (!RunManager.Instance.NerfBonFire) ? 2 : 1, false, 5, true, false, false, false, false, true);
            List<Card> cards = await DisplayManager.Instance.PickComplete();
            List<CardInfo> infoList = FindInDeck(cards);
            // TransformAnim returns the new ids in the same order as infoList, so each entry takes
            // the id at its own index.
            List<string> newIds = await RunManager.Instance.TransformAnim(infoList);
            foreach (CardInfo info in infoList)
            {
                info.Id = newIds[infoList.IndexOf(info)];
                // Flags are rebuilt from the new card's keywords: 固有 sets IsInitial, 自动消散 sets
                // IsFleeting, and both size flags are cleared.
                string[] initialKeywords = DataManager.Instance.Get<Card_>(info.Id).Keyword;
                info.IsInitial = initialKeywords != null && initialKeywords.Contains("固有");
                string[] fleetingKeywords = DataManager.Instance.Get<Card_>(info.Id).Keyword;
                info.IsFleeting = fleetingKeywords != null && fleetingKeywords.Contains("自动消散");
                info.IsBig = false;
                info.IsSmall = false;
            }
            break;
        }
        case "演武场":
        {
            // Up to two distinct upgradable cards are chosen at random without asking the player.
            // With one candidate only that card is upgraded; with none the animation gets an empty
            // list.
            List<CardInfo> infoList = new List<CardInfo>();
            List<CardInfo> candidates = RunManager.Instance.Deck.Where(CanUpgrade).ToList();
            while (infoList.Count < 2 && candidates.Where((CardInfo c) => !infoList.Contains(c)).ToList().Count > 0)
            {
                List<CardInfo> rest = candidates.Where((CardInfo c) => !infoList.Contains(c)).ToList();
                CardInfo pick = rest[Utils.随机数(0, rest.Count)];
                if (!infoList.Contains(pick))
                {
                    infoList.Add(pick);
                }
            }
            await RunManager.Instance.CardAnim(infoList, "upgrade");
            foreach (CardInfo item in infoList)
            {
                UpgradeCard(item);
            }
            if (RunManager.Instance.NerfBonFire)
            {
                AddCardToDeck("疲惫");
                await TaskHelper.Wait(0.2f);
                await RunManager.Instance.CardAnim(new List<CardInfo> { new CardInfo("疲惫") }, "add");
            }
            break;
        }
        case "集市":
        {
            int priceMin = 60;
            int priceMax = 100;
            // Candidates have a type containing 丹药 other than exactly 丹药治疗, are colourless or of
            // the hero's colour, are not already owned, and cost from 60 to 100 inclusive.
            List<Talent_> list16 = (from pil in DataManager.Instance.GetAll<Talent_>()
                                    where pil.Type.Contains("丹药") && pil.Type != "丹药治疗" && (string.IsNullOrEmpty(pil.Color) || pil.Color == RunManager.Instance.HeroColor) && RunManager.Instance.Items.All((Item itObj) => itObj.Id != pil.id) && pil.Price >= priceMin && pil.Price <= priceMax
                                    select pil).ToList();
            // Mathf.RoundToInt(1f) is 1, so at most one item is granted, and none when the list is
            // empty.
            for (int num11 = 0; num11 < Mathf.RoundToInt(1f); num11++)
            {
                if (list16.Count == 0)
                {
                    break;
                }
                Talent_ pil2 = list16[Utils.随机数(0, list16.Count)];
                await RunManager.Instance.AddItem(pil2.id);
                list16.Remove(pil2);
            }
            break;
        }
        case "花街":
        {
            DisplayManager.Instance.TooltipText.text = DataManager.GetTextForCurLangById("选择2张牌变化成酒醉");
            // The player picks 2 cards to remove; two 酒醉 are added, or three when nerfed.
            DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck, 2, false, 5, true, false, false, false, false, true);
            List<Card> cards = await DisplayManager.Instance.PickComplete();
            List<CardInfo> infoList = FindInDeck(cards);
            RemoveFromDeck(cards);
            AddCardToDeck("酒醉");
            AddCardToDeck("酒醉");
            if (RunManager.Instance.NerfBonFire)
            {
                AddCardToDeck("酒醉");
            }
            await RunManager.Instance.CardAnim(infoList, "remove");
            if (RunManager.Instance.NerfBonFire)
            {
                await RunManager.Instance.CardAnim(new List<CardInfo>
                {
                    new CardInfo("酒醉"),
                    new CardInfo("酒醉"),
                    new CardInfo("酒醉")
                }, "add");
            }
            else
            {
                await RunManager.Instance.CardAnim(new List<CardInfo>
                {
                    new CardInfo("酒醉"),
                    new CardInfo("酒醉")
                }, "add");
            }
            break;
        }
        }
    }

    /// <summary>
    /// Option 0 passes floor(MaxHp × 0.25), or × 0.2 when nerfed, to SetCurHp. Option 1 upgrades
    /// one picked card if any card is upgradable. Option 2 removes one picked card. Any other
    /// value, such as -1, does nothing.
    /// </summary>
    private async Task UseBuddhistOption(int option)
    {
        if (option == 0)
        {
            RunManager.Instance.PlayerAnim("休息点佛堂加血");
            await TaskHelper.Wait(0.3f);
            await RunManager.Instance.SetCurHp(Mathf.FloorToInt((float)RunManager.Instance.Player.MaxHp * (RunManager.Instance.NerfBonFire ? 0.2f : 0.25f)));
        }
        else if (option == 1)
        {
            List<CardInfo> list = RunManager.Instance.Deck.Where(CanUpgrade).ToList();
            if (list.Count >= 1)
            {
                DisplayManager.Instance.TooltipText.text = DataManager.GetTextForCurLangById("选择1张牌升级");
                DisplayManager.Instance.CreateAndShow(list, 1, true, 5, true, false, false, false, false, true);
                List<Card> cards = await DisplayManager.Instance.PickComplete();
                List<CardInfo> infoList = FindInDeck(cards);
                await RunManager.Instance.CardAnim(infoList, "upgrade");
                foreach (CardInfo item in infoList)
                {
                    UpgradeCard(item);
                }
            }
        }
        else if (option == 2)
        {
            DisplayManager.Instance.TooltipText.text = DataManager.GetTextForCurLangById("选择1张牌遗忘");
            DisplayManager.Instance.CreateAndShow(RunManager.Instance.Deck, 1, false, 5, true, false, false, true, false, true);
            List<Card> cards = await DisplayManager.Instance.PickComplete();
            List<CardInfo> infoList = FindInDeck(cards);
            RemoveFromDeck(cards);
            await RunManager.Instance.CardAnim(infoList, "remove");
        }
    }

    /// <summary>
    /// Runs after every choice. With IsNextStage the map goes to the next stage, and 重病缠身 costs 30
    /// max HP. Otherwise the score gains the integer system value 其他地点, which is broadcast in 联机模式
    /// without updating everyone, and the map moves to the next floor and reopens for path picking.
    /// </summary>
    private async Task AdvanceAfterRest()
    {
        if (RunManager.Instance.IsNextStage)
        {
            RunManager.Instance.Map.NextStage();
            if (RunManager.Instance.HasEffect("重病缠身"))
            {
                await RunManager.Instance.SetMaxHpToInt(RunManager.Instance.Player.MaxHp - 30);
            }
        }
        else
        {
            // int.Parse throws if the 其他地点 system value is not an integer.
            RunManager.Instance.score += int.Parse(GameManager.GetSystemData("其他地点"));
            if (GameManager.Instance.联机模式)
            {
                SteamManager.Instance.广播分数(RunManager.Instance.score, GameManager.Instance.联机index, 更新所有人: false);
            }
            RunManager.Instance.Map.NextFloor();
            RunManager.Instance.Map.RoadPicking = true;
            await RunManager.Instance.OpenMap();
        }
    }

    /// <summary>
    /// Each Card is matched to the first deck entry that IsTheSame reports as equal. First throws
    /// when nothing matches, so every picked card must come from the current deck.
    /// </summary>
    private static List<CardInfo> FindInDeck(List<Card> cards)
    {
        List<CardInfo> infoList = new List<CardInfo>();
        foreach (Card card in cards)
        {
            CardInfo item = RunManager.Instance.Deck.First((CardInfo ci) => ci.IsTheSame(new CardInfo(card)));
            infoList.Add(item);
        }
        return infoList;
    }

    /// <summary>
    /// With 抱残守缺 active this does nothing: no card leaves the deck and nothing is logged in
    /// CardRemoved. Otherwise each card removes one matching entry and its id is logged.
    /// </summary>
    private static void RemoveFromDeck(List<Card> cards)
    {
        if (RunManager.Instance.HasEffect("抱残守缺"))
        {
            return;
        }
        foreach (Card card in cards)
        {
            RunManager.Instance.Deck.Remove(RunManager.Instance.Deck.First((CardInfo ci) => ci.IsTheSame(new CardInfo(card))));
            RunManager.Instance.CardRemoved.Add(card.Id);
        }
    }

    private static void AddCardToDeck(string id)
    {
        // The new card takes the current RunManager.No as its serial before No is incremented, so
        // cards added one after another get distinct numbers.
        RunManager.Instance.Deck.Add(new CardInfo(id, RunManager.Instance.No++));
        RunManager.Instance.CardAdded.Add(id);
    }

    /// <summary>
    /// Antique ids carry a numeric level after '+': "X" becomes "X+1" and "X+2" becomes "X+3".
    /// </summary>
    private static string NextAntiqueId(string id)
    {
        return id.Contains("+") ? (id.Split('+')[0] + "+" + (int.Parse(id.Split('+')[1]) + 1)) : (id + "+1");
    }

    /// <summary>
    /// A card is upgradable when a "+" version exists in the card data and its rarity is 0 or
    /// higher, when its id is exactly 放箭连弩, or when it is tagged 古董 and its next antique level
    /// exists.
    /// </summary>
    private static bool CanUpgrade(CardInfo c)
    {
        if (DataManager.Instance.GetAll<Card_>().Any((Card_ ci) => ci.id == c.Id + "+") && DataManager.Instance.Get<Card_>(c.Id).Rarity >= 0)
        {
            return true;
        }
        if (c.Id == "放箭连弩")
        {
            return true;
        }
        return DataManager.Instance.Get<Card_>(c.Id).Tag != null && DataManager.Instance.Get<Card_>(c.Id).Tag.Contains("古董") && DataManager.Instance.GetAll<Card_>().Any((Card_ ci) => ci.id == NextAntiqueId(c.Id));
    }

    /// <summary>
    /// 古董 cards step their level through NextAntiqueId; every other card gets "+" appended to its
    /// id.
    /// </summary>
    private static void UpgradeCard(CardInfo item)
    {
        if (DataManager.Instance.Get<Card_>(item.Id).Tag != null && DataManager.Instance.Get<Card_>(item.Id).Tag.Contains("古董"))
        {
            item.Id = NextAntiqueId(item.Id);
        }
        else
        {
            item.Id += "+";
        }
    }

    /// <summary>
    /// The d-pad moves one step per press with no cooldown. The left stick past ±0.3 moves one step
    /// and then waits 0.3 s. Up lowers the index and down raises it; a step past 0 or 2 is undone,
    /// so index 0 with up stays 0. The d-pad and the stick can both move in the same frame.
    /// </summary>
    private void BonfireSelected()
    {
        if (Gamepad.current.dpad.up.wasPressedThisFrame)
        {
            bonfireIndex--;
            bonfireIndex = ((bonfireIndex < 0) ? (bonfireIndex + 1) : bonfireIndex);
        }
        else if (Gamepad.current.dpad.down.wasPressedThisFrame)
        {
            bonfireIndex++;
            bonfireIndex = ((bonfireIndex > 2) ? (bonfireIndex - 1) : bonfireIndex);
        }
        if (Gamepad.current.leftStick.ReadValue().y > 0.3f && coolDown <= Time.time)
        {
            bonfireIndex--;
            bonfireIndex = ((bonfireIndex < 0) ? (bonfireIndex + 1) : bonfireIndex);
            coolDown = Time.time + 0.3f;
        }
        else if (Gamepad.current.leftStick.ReadValue().y < -0.3f && coolDown <= Time.time)
        {
            bonfireIndex++;
            bonfireIndex = ((bonfireIndex > 2) ? (bonfireIndex - 1) : bonfireIndex);
            coolDown = Time.time + 0.3f;
        }
    }

    /// <summary>
    /// Sets IsShowed and fades in the map background first. With PlaceExtraDraw a card-reward draw
    /// is awaited before the buttons appear. Texts come from system data keyed by the place name
    /// plus 按钮名字 or 按钮上说明, with suffixes 1 to 3 for the Buddhist buttons. The returned Task is
    /// already completed.
    /// </summary>
    public async Task<Task> Show(string levelId)
    {
        IsShowed = true;
        RunManager.Instance.Map.transform.Find("Background").gameObject.SetActive(value: true);
        RunManager.Instance.Map.transform.Find("Background").GetComponent<Anim_FadeIn>().FadeIn();
        Id = levelId;
        if (RunManager.Instance.PlaceExtraDraw)
        {
            RunManager.Instance.InitCardRewards();
            RunManager.Instance.DrawTcs = new TaskCompletionSource<bool>();
            RunManager.Instance.ShowCardRewards(不能放弃: false);
            await RunManager.Instance.DrawTcs.Task;
            RunManager.Instance.DrawTcs = null;
        }
        if (Id != "Buddhist")
        {
            base.transform.Find("Root").gameObject.SetActive(value: true);
            RockBtn.transform.Find("Text").GetComponent<TextMeshPro>().text = GameManager.GetSystemData(RunManager.Instance.Map.NameViaId(Id) + "按钮名字");
            Title.text = GameManager.GetSystemData(RunManager.Instance.Map.NameViaId(Id) + "按钮上说明");
        }
        else
        {
            base.transform.Find("Root1").gameObject.SetActive(value: true);
            BuddhistRockBtn[0].transform.Find("Text").GetComponent<TextMeshPro>().text = GameManager.GetSystemData(RunManager.Instance.Map.NameViaId(Id) + "按钮名字1");
            BuddhistTitle[0].text = GameManager.GetSystemData(RunManager.Instance.Map.NameViaId(Id) + "按钮上说明1");
            base.transform.Find("Root2").gameObject.SetActive(value: true);
            BuddhistRockBtn[1].transform.Find("Text").GetComponent<TextMeshPro>().text = GameManager.GetSystemData(RunManager.Instance.Map.NameViaId(Id) + "按钮名字2");
            BuddhistTitle[1].text = GameManager.GetSystemData(RunManager.Instance.Map.NameViaId(Id) + "按钮上说明2");
            base.transform.Find("Root3").gameObject.SetActive(value: true);
            BuddhistRockBtn[2].transform.Find("Text").GetComponent<TextMeshPro>().text = GameManager.GetSystemData(RunManager.Instance.Map.NameViaId(Id) + "按钮名字3");
            BuddhistTitle[2].text = GameManager.GetSystemData(RunManager.Instance.Map.NameViaId(Id) + "按钮上说明3");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Clears IsShowed at once, then starts fade-outs that deactivate the visible roots and the map
    /// background when they finish; it does not wait for them.
    /// </summary>
    private Task Hide()
    {
        IsShowed = false;
        if (Id != "Buddhist")
        {
            base.transform.Find("Root").GetComponent<Anim_FadeOut>().FadeOut(falseAfterComplete: true);
        }
        else
        {
            base.transform.Find("Root1").GetComponent<Anim_FadeOut>().FadeOut(falseAfterComplete: true);
            base.transform.Find("Root2").GetComponent<Anim_FadeOut>().FadeOut(falseAfterComplete: true);
            base.transform.Find("Root3").GetComponent<Anim_FadeOut>().FadeOut(falseAfterComplete: true);
        }
        RunManager.Instance.Map.transform.Find("Background").GetComponent<Anim_FadeOut>().FadeOut(falseAfterComplete: true);
        return Task.CompletedTask;
    }
}
