/*
 * Keeps a row of up to PotionMax usable items, and handles how the player picks, uses or discards
 * them with the mouse, a gamepad or hotkeys. AddPotion makes a button GameObject and a matching
 * Card. RemovePotion deletes both, so index i in PotionBtns and in PotionCards always names the
 * same item. Each frame Update works out a screen point (the mouse, or the gamepad's current
 * selection) and raycasts from it. Clicking a slot opens the ConfirmBtn popup for that item
 * (InHover). Confirm either queues the card into Battle.Instance.CardsToUse, uses it at once when
 * the battle has ended, or starts aiming (InDrag, Drag state), where a line is drawn to a target.
 * RefreshPos places the buttons on the "PotionPos1".."PotionPosN" children and dims the empty
 * slots.
 */
using DG.Tweening;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using System.Linq;
using UnityEngine.InputSystem;

using UnityEngine.Serialization;

namespace DeckBuildingGame
{
/// <summary>
/// A singleton MonoBehaviour whose children must include "PotionPos1" up to "PotionPos" plus
/// PotionMax, each with a "Glow" child and an AlphaController.
/// </summary>
public class PotionManager : MonoBehaviour
{
    
    /// <summary>
    /// Set in Awake by the first instance; any later instance destroys its own GameObject.
    /// </summary>
    public static PotionManager Instance { get; private set; }
    /// <summary>
    /// Parallel to PotionCards: button i sits on child "PotionPos(i+1)", and its name is the item
    /// Id used to look up its Talent_ data.
    /// </summary>
    public List<GameObject> PotionBtns;
    public List<Card> PotionCards;
    /// <summary>
    /// The popup with "Confirm", "Discard", "ConfirmText" and "DiscardText" children; its
    /// activeSelf is what Update treats as "popup open".
    /// </summary>
    public GameObject ConfirmBtn;
    /// <summary>
    /// The unit under the aiming ray whose "Frame" child is shown; it is hidden and cleared
    /// whenever aiming ends or the target changes.
    /// </summary>
    public Unit AimingUnit;
    /// <summary>
    /// The card picked for targeting; together with PlayerState Drag it means aiming mode.
    /// </summary>
    public Card InDrag;
    /// <summary>
    /// The card whose popup is open; Update finds its slot with PotionCards.IndexOf.
    /// </summary>
    public Card InHover;
    /// <summary>
    /// The slot count: AddPotion refuses items past it, and Show, Hide, RefreshPos and Update loop
    /// over PotionPos1..PotionMax.
    /// </summary>
    public int PotionMax = 4;
    /// <summary>
    /// Skill IDs that AddPotion suffixes with "+" while the run has the effect "细嚼慢咽".
    /// </summary>
    public string[] FoodNameList = { "酱肘子", "卤煮火烧", "羊肉泡馍", "佛跳墙", "清汤鱼圆" };

    readonly private float yGap = 1/1.25f;

    /// <summary>
    /// The screen point raycast each frame; it starts as the mouse position and is overwritten by
    /// gamepad navigation to point at the chosen slot or popup button.
    /// </summary>
    public Vector3 potionPosition{get;private set;}

    /// <summary>
    /// The gamepad-selected slot; it wraps around PotionCards.Count and resets to 0 after a use or
    /// discard.
    /// </summary>
    public int potionIndex = 0;

    /// <summary>
    /// With the popup open on a gamepad, false points at Confirm and true at Discard.
    /// </summary>
    bool discardIndex = false;

    /// <summary>
    /// The Time.time before which stick input is ignored, giving a 0.3 s repeat delay; target
    /// cycling and slot navigation share it.
    /// </summary>
    float coolDown = 0;

    

    /// <summary>
    /// The targets cycled by the gamepad while aiming: Summons when the card's Alignment is null,
    /// otherwise Enemies.
    /// </summary>
    List<Enemy> enemies = new List<Enemy>();
    /// <summary>
    /// The index into enemies for gamepad aiming.
    /// </summary>
    int pointId = 0;

    /// <summary>
    /// Lets a value saved under the old field name "canUseCard" load into this field.
    /// </summary>
    [FormerlySerializedAs("canUseCard")]
    public bool backToCard = false;
    
    void Awake()
    {
        // The duplicate returns before resetting anything, so the existing instance keeps its
        // lists.
        if (Instance != null && Instance != this)
        {
            Destroy(this.gameObject);
            return;
        }
        else
        {
            Instance = this;
        }
        // 其他初始化
        PotionBtns = new List<GameObject>();
        // Whatever the lists held in the inspector is discarded; they fill only through AddPotion.
        PotionCards = new List<Card>();
        InDrag = null;
        AimingUnit = null;
        // ConfirmBtn must be assigned in the inspector, because it is dereferenced here.
        ConfirmBtn.SetActive(false);
    }
    private void Start() {
        // With no items yet, this dims every slot to 0.5 alpha.
        RefreshPos();
    }
    // Update is called once per frame
    async void Update()
    {
        // In controller potion mode with no items, control bounces back to cardState (after a
        // dialogue) in Normal, or to endState in End. Any other state falls through.
        if (GameManager.Instance.ControllerInputMode && GameManager.Instance.controllerState == GameManager.ControllerState.potionState)
        {
            if (PotionBtns.Count == 0 || PotionCards.Count == 0)
            {
                if (Battle.Instance.PlayerState == BattleState.Normal)
                {
                    Battle.Instance.ShowDialogue(DataManager.GetTextForCurLangById("没有道具可以使用"), "", null);
                    GameManager.Instance.controllerState = GameManager.ControllerState.cardState;
                    return;
                }
                else if (Battle.Instance.PlayerState == BattleState.End)
                {
                    GameManager.Instance.controllerState = GameManager.ControllerState.endState;
                    return;
                }
            }
        }
        
        //confirm 按钮逻辑
        if (InHover != null && ConfirmBtn.activeSelf)
        {
            // An index of -1 means the hovered card was removed since the popup opened, so the
            // popup is closed.
            int index = PotionCards.IndexOf(InHover);

            if (index == -1)
            {
                InHover = null;
                ConfirmBtn.SetActive(false);
            }
            else
            {
                // The Talent_ record is found by the button name, which AddPotion set to item.Id.
                var potionData = DataManager.Instance.Get<Talent_>(PotionBtns[index].name);
                var confirmText = ConfirmBtn.transform.Find("ConfirmText").GetComponent<TextMeshPro>();
                // 判断是否可用
                if (Battle.Instance.PlayerState == BattleState.End && !potionData.UseOutOfBattle ) confirmText.color = new Color(0.531f, 0.531f, 0.531f);
                else if (potionData.id == "降魔真经" && Battle.Instance.Enemies.All(e => e.Id != "剑魔")) confirmText.color = new Color(0.531f, 0.531f, 0.531f);
                else if (potionData.id == "护身符" && Battle.Instance.Config != null && Battle.Instance.Config.Type != null && Battle.Instance.Config.Type.Contains("BOSS")) confirmText.color = new Color(0.531f, 0.531f, 0.531f);
                else confirmText.color = Color.white;
                var disText = ConfirmBtn.transform.Find("DiscardText").GetComponent<TextMeshPro>();
                // Greys the Discard text for "红鲤鱼" during the event "放生", matching the block in
                // the Discard branch below.
                if (potionData.id == "红鲤鱼" && RunManager.Instance.IsInEvent("放生")) disText.color = new Color(0.531f, 0.531f, 0.531f);
                else disText.color = Color.white;
            }

            
        }

        //按钮发光提示
        for (int i = 0; i < PotionMax; i++)
        {
            // Every slot glow is cleared and every item text is marked valid. Later steps turn
            // glow back on for the pointed slot, and the last block marks texts invalid while the
            // popup is open.
            transform.Find("PotionPos" + (i + 1)).Find("Glow").gameObject.SetActive(false);
        }
        foreach (var item in PotionBtns)
        {
            item.GetComponent<ItemTextController>().IsValid = true;
            
        }
            ConfirmBtn.transform.Find("Confirm").Find("Glow").gameObject.SetActive(false);
            ConfirmBtn.transform.Find("Discard").Find("Glow").gameObject.SetActive(false);



        if (InDrag != null && Battle.Instance.PlayerState == BattleState.Drag)
        // 如果选中技能状态
        {
            // The aiming card's slot index, used for the line's start point and for queueing the
            // card.
            int index = PotionCards.IndexOf(InDrag);
            if (GameManager.Instance.ControllerInputMode && GameManager.Instance.controllerState == GameManager.ControllerState.potionState)
            {
                if (InDrag.Config.Alignment == null)
                {
                    enemies = Battle.Instance.Summons;

                }
                else
                {
                    enemies = Battle.Instance.Enemies;

                }
                if (Gamepad.current.dpad.left.wasPressedThisFrame)
                {
                    // The index wraps. With 3 targets and pointId 0, left gives -1, then -1 + 3 =
                    // 2.
                    pointId--;
                    pointId = pointId < 0 ? pointId + enemies.Count : pointId;
                }
                else if (Gamepad.current.dpad.right.wasPressedThisFrame)
                {
                    pointId++;
                    pointId = pointId >= enemies.Count ? pointId - enemies.Count : pointId;
                }
                // The stick repeats only after the cooldown, so holding it steps once every 0.3 s
                // rather than every frame.
                if (Gamepad.current.leftStick.ReadValue().x < -0.3f && coolDown <= Time.time)
                {
                    pointId--;
                    pointId = pointId < 0 ? pointId + enemies.Count : pointId;
                    coolDown = Time.time + 0.3f;
                }
                else if (Gamepad.current.leftStick.ReadValue().x > 0.3f && coolDown <= Time.time)
                {
                    pointId++;
                    pointId = pointId >= enemies.Count ? pointId - enemies.Count : pointId;
                    coolDown = Time.time + 0.3f;
                }
                // Resets an index left out of range, for example when the target list shrank.
                if (pointId >= enemies.Count || pointId < 0) pointId = 0;
            }
            
            

            //绘制线
            Vector3 mouse = GameManager.Instance.ControllerInputMode && GameManager.Instance.controllerState == GameManager.ControllerState.potionState && enemies.Count > 0 ? enemies[pointId].UnitView.gameObject.transform.Find("Frame").position : Camera.main.ScreenToWorldPoint(Input.mousePosition);

            // Puts the end point on the manager's z plane, so both ends of the line share a depth.
            mouse.z = transform.position.z;
            // The line starts 0.7 units to the right of the slot button.
            BezierHelper.DrawLine(PotionBtns[index].transform.position + new Vector3(0.7f, 0, 0), mouse, true);

            // 取消瞄准
            if(Input.GetKeyUp(KeyCode.Mouse1) || (Gamepad.current!=null && Gamepad.current.buttonEast.wasPressedThisFrame))
            {
                BezierHelper.EraseLine();
                if (AimingUnit != null)
                {
                    AimingUnit.UnitView.transform.Find("Frame").gameObject.SetActive(false);
                    AimingUnit = null;
                }
                InDrag = null;
                Battle.Instance.PlayerState = BattleState.Normal;

            }
            // 如果没有取消，正常瞄准
            // Ray的情况
            else if (Physics.Raycast(Camera.main.
            ScreenPointToRay(GameManager.Instance.ControllerInputMode && GameManager.Instance.controllerState == GameManager.ControllerState.potionState && enemies.Count > 0?Camera.main.WorldToScreenPoint(enemies[pointId].UnitView.gameObject.transform.Find("Frame").position) : Input.mousePosition), 
                    out RaycastHit hit, Mathf.Infinity, LayerMask.GetMask(InDrag.AimingLayer())))
            {
                // Releasing the mouse or pressing South on a valid target queues the card with the
                // unit owning the hit collider, then returns and skips the rest of this frame.
                if (Input.GetKeyUp(KeyCode.Mouse0)   || (Gamepad.current != null && Gamepad.current.buttonSouth.wasPressedThisFrame))
                {
                    // 松开表示确定
                    BezierHelper.EraseLine();
                    if (AimingUnit != null)
                    {
                        AimingUnit.UnitView.transform.Find("Frame").gameObject.SetActive(false);
                        AimingUnit = null;
                    }
                    InDrag = null;
                    Battle.Instance.PlayerState = BattleState.Normal;
                    Battle.Instance.CardsToUse.Add(new(PotionCards[index], hit.collider.GetComponentInParent<UnitView>().Unit));
                    potionIndex = 0;
                    return;
                }
                // hover效果，选中的目标会闪烁
                var hitu = hit.collider.GetComponentInParent<UnitView>().Unit;
                // The frame is swapped only when the target changes, so it is not toggled every
                // frame.
                if (AimingUnit != hitu)
                {
                    if (AimingUnit != null)
                    {
                        AimingUnit.UnitView.transform.Find("Frame").gameObject.SetActive(false);
                    }

                    hitu.UnitView.transform.Find("Frame").gameObject.SetActive(true);
                }
                AimingUnit = hitu;
            }
            else    
            {
                // The ray missed, so no unit stays highlighted.
                if (AimingUnit != null)
                {
                    AimingUnit.UnitView.transform.Find("Frame").gameObject.SetActive(false);
                }
                AimingUnit = null;
            }
        }
        else if (InDrag != null)
        // 如果没瞄准状态，解除selecting状态
        {
            BezierHelper.EraseLine();
            if (AimingUnit != null)
            {
                AimingUnit.UnitView.transform.Find("Frame").gameObject.SetActive(false);
                AimingUnit = null;
            }
            InDrag = null;
            Battle.Instance.PlayerState = BattleState.Normal;
        }


        // Hotkeys "使用道具 1" to "使用道具 4" map to slots 0 to 3, only in Normal or End. The else-if
        // chain handles at most one per frame.
        if(SettingManager.Instance.使用快捷键("使用道具 1") && (Battle.Instance.PlayerState == BattleState.Normal || Battle.Instance.PlayerState == BattleState.End))
        {
            快捷键使用药水(0);
        }
        else if(SettingManager.Instance.使用快捷键("使用道具 2") && (Battle.Instance.PlayerState == BattleState.Normal || Battle.Instance.PlayerState == BattleState.End))
        {
            快捷键使用药水(1);
        }
        else if (SettingManager.Instance.使用快捷键("使用道具 3") && (Battle.Instance.PlayerState == BattleState.Normal || Battle.Instance.PlayerState == BattleState.End))
        {
            快捷键使用药水(2);
        }
        else if (SettingManager.Instance.使用快捷键("使用道具 4") && (Battle.Instance.PlayerState == BattleState.Normal || Battle.Instance.PlayerState == BattleState.End))
        {
            快捷键使用药水(3);
        }
        
        
        // Defaults to the mouse; the gamepad branches below replace it.
        potionPosition = Input.mousePosition;
        
        // 未激活confirm状态的手柄操作
        if (GameManager.Instance.ControllerInputMode && GameManager.Instance.controllerState == GameManager.ControllerState.potionState)
        {
            // Gamepad navigation while the popup is closed: up and down wrap through the items.
            // With 3 items, up from 0 gives -1 + 3 = 2.
            if (Gamepad.current != null && !ConfirmBtn.activeSelf)
            {
                if (Gamepad.current.dpad.up.wasPressedThisFrame)
                {
                    potionIndex--;
                    potionIndex = potionIndex < 0 ? potionIndex + PotionCards.Count : potionIndex;
                }
                if (Gamepad.current.dpad.down.wasPressedThisFrame)
                {
                    potionIndex++;
                    potionIndex = potionIndex >= PotionCards.Count ? potionIndex - PotionCards.Count : potionIndex;
                }
                if (Gamepad.current.leftStick.ReadValue().y > 0.3f && coolDown <= Time.time)
                {
                    potionIndex--;
                    potionIndex = potionIndex < 0 ? potionIndex + PotionCards.Count : potionIndex;
                    coolDown = Time.time + 0.3f;
                }
                else if (Gamepad.current.leftStick.ReadValue().y < -0.3f && coolDown <= Time.time)
                {
                    potionIndex++;
                    potionIndex = potionIndex >= PotionCards.Count ? potionIndex - PotionCards.Count : potionIndex;
                    coolDown = Time.time + 0.3f;
                }
                // With more than 4 slots, left and right jump 4 slots between columns. With 6
                // items, right from 3 gives 7, which is past the end and at most 7, so it becomes
                // Count - 1 = 5. Right from 5 gives 9, which is over 7, so it goes back to 5. Left
                // from 1 gives -3 + 4 = 1.
                if (PotionMax > 4)
                {
                    if (Gamepad.current.dpad.left.wasPressedThisFrame)
                    {
                        potionIndex -= 4;
                        potionIndex = potionIndex < 0 ? potionIndex + 4 : potionIndex;
                    }
                    if (Gamepad.current.dpad.right.wasPressedThisFrame)
                    {
                        potionIndex += 4;
                        potionIndex = potionIndex >= PotionCards.Count ? (PotionCards.Count <= 4 || potionIndex > 7 ? potionIndex - 4 : PotionCards.Count - 1): potionIndex;
                    }
                    if (Gamepad.current.leftStick.ReadValue().x < -0.3f && coolDown <= Time.time)
                    {
                        potionIndex -= 4;
                        potionIndex = potionIndex < 0 ? potionIndex + 4 : potionIndex;
                        coolDown = Time.time + 0.3f;
                    }
                    else if (Gamepad.current.leftStick.ReadValue().x > 0.3f && coolDown <= Time.time)
                    {
                        potionIndex += 4;
                        potionIndex = potionIndex >= PotionCards.Count ? (PotionCards.Count <= 4 || potionIndex > 7 ? potionIndex - 4 : PotionCards.Count - 1) : potionIndex;
                        coolDown = Time.time + 0.3f;
                    }
                }
                // Aims this frame's raycast at the selected slot button.
                potionPosition = Camera.main.WorldToScreenPoint(PotionBtns[potionIndex].transform.position);
                    
            }
            // confirm激活的手柄操作
            else if (Gamepad.current != null && ConfirmBtn.activeSelf)
            {
                if (Gamepad.current.dpad.up.wasPressedThisFrame || Gamepad.current.dpad.down.wasPressedThisFrame)
                {
                    // Up or down switches the popup pointer between Confirm and Discard.
                    discardIndex = !discardIndex;
                }
                if (Gamepad.current.leftStick.ReadValue().y > 0.3f || Gamepad.current.leftStick.ReadValue().y < -0.3f)
                {
                    if (coolDown <= Time.time)
                    {
                        discardIndex = !discardIndex;
                        coolDown = Time.time + 0.3f;
                    }
                }
                potionPosition = !discardIndex ? Camera.main.WorldToScreenPoint(ConfirmBtn.transform.Find("Confirm").position) : Camera.main.WorldToScreenPoint(ConfirmBtn.transform.Find("Discard").position);
            }
        }
        // A single raycast handles, in turn, the Confirm button, the Discard button, a slot button
        // or any other collider.
        if (Physics.Raycast(Camera.main.ScreenPointToRay(potionPosition), out RaycastHit hit1))
        // 对鼠标指向牌的响应
        {
            if (hit1.collider.gameObject.name == "Confirm")
            {
                // 确认按钮
                bool available = Battle.Instance.PlayerState == BattleState.Normal && Battle.Instance.Player.GetBuff("龙") == null && Battle.Instance.Player.GetBuff("蓄力") == null && !Battle.Instance.CantUsePotion;
                if (Battle.Instance.PlayerState == BattleState.End)
                {
                    int index  =PotionCards.IndexOf(InHover);
                    var potionData = DataManager.Instance.Get<Talent_>(PotionBtns[index].name);
                    if (potionData.UseOutOfBattle) available = true;
                }
                 else if (Battle.Instance.PlayerState != BattleState.Select)
                {
                     int index  =PotionCards.IndexOf(InHover);
                    var potionData = DataManager.Instance.Get<Talent_>(PotionBtns[index].name);
                    // "降魔真经" needs some enemy with Id "剑魔", and "护身符" is refused when the battle
                    // config type contains "BOSS"; these are the same rules that grey ConfirmText
                    // above.
                    if (potionData.id == "降魔真经")
                    {
                        if (Battle.Instance.Enemies.All(e => e.Id != "剑魔")) available = false;
                    }
                    if (potionData.id == "护身符" && Battle.Instance.Config != null && Battle.Instance.Config.Type!=null && Battle.Instance.Config.Type.Contains("BOSS"))
                    {
                        available = false;
                    }
                }
                if(!available && GameManager.Instance.ControllerInputMode)
                {
                    potionPosition = Camera.main.WorldToScreenPoint(ConfirmBtn.transform.Find("Discard").position);
                }
                if (available)
                {
                    hit1.collider.gameObject.transform.Find("Glow").gameObject.SetActive(true);
                    // A mouse click counts only when it is released on the same collider as
                    // GameManager.Instance.LastHit; on a gamepad the South button counts.
                    if ((Input.GetKeyUp(KeyCode.Mouse0) && hit1.collider == GameManager.Instance.LastHit) || (GameManager.Instance.ControllerInputMode && Gamepad.current.buttonSouth.wasPressedThisFrame))
                    {
                        ConfirmBtn.SetActive(false);

                        // 点击Confirm按钮，使用技能
                        if (Battle.Instance.PlayerState == BattleState.Normal)
                        {
                            // 在发牌情况下点击confirm，意味着使用道具
                            // 如果不需要目标，直接使用
                            int index = PotionCards.IndexOf(InHover);

                            InHover = null;

                            // Cards that need a target start aiming next frame through the Drag
                            // branch; the others are queued with a null target.
                            if (PotionCards[index].IsAiming())
                            {
                                InDrag = PotionCards[index];
                                Battle.Instance.PlayerState = BattleState.Drag;
                            }
                            else
                            {
                                Battle.Instance.CardsToUse.Add(new(PotionCards[index], null));
                            }
                        }
                        else if (Battle.Instance.PlayerState == BattleState.End)
                        {
                            // 在结算情况下点击confirm，意味着使用道具
                            int index = PotionCards.IndexOf(InHover);
                            var potionData = DataManager.Instance.Get<Talent_>(PotionBtns[index].name);

                            // After battle, the item is used at once on the run's player and
                            // removed with isDiscard false, so no loss animation plays.
                            if (potionData.UseOutOfBattle)
                            {
                                InHover = null;
                                PotionCards[index].Use(RunManager.Instance.Player, null);
                                RemovePotion(index, false);
                            }
                        }
                        potionIndex = 0;
                    }
                }
                // East closes the popup and resets the gamepad pointer to Confirm.
                if(GameManager.Instance.ControllerInputMode && Gamepad.current.buttonEast.wasPressedThisFrame)
                {
                    ConfirmBtn.SetActive(false);
                    discardIndex = false;
                }
                
            }
            else if (hit1.collider.gameObject.name == "Discard")
            {
                // Discard is blocked for "红鲤鱼" during "放生", and during "井中妖", "山神庙" or "醉鬼讨酒喝" for
                // the potion that event chose.
                bool available = true;
                int index= PotionCards.IndexOf(InHover);
                if (RunManager.Instance.IsInEvent("放生"))
                {
                    if (PotionBtns[index].name == "红鲤鱼") available = false;
                }
                else if (RunManager.Instance.IsInEvent("井中妖") || RunManager.Instance.IsInEvent("山神庙") || RunManager.Instance.IsInEvent("醉鬼讨酒喝"))
                {
                    
                    if (PotionBtns[index].name == RunManager.Instance.UnknownMapNode.GetComponent<Event>().ChosenPotionInfo.id) available = false;
                }
                if (!available && GameManager.Instance.ControllerInputMode)
                {
                    potionPosition = Camera.main.WorldToScreenPoint(ConfirmBtn.transform.Find("Confirm").position);
                    // This return skips the popup glow step at the end of Update for this frame.
                    return;
                }
                if (available)
                {
                     hit1.collider.gameObject.transform.Find("Glow").gameObject.SetActive(true);
                    if ((Input.GetKeyUp(KeyCode.Mouse0) && hit1.collider == GameManager.Instance.LastHit) || (GameManager.Instance.ControllerInputMode && Gamepad.current.buttonSouth.wasPressedThisFrame)) 
                    {
                        ConfirmBtn.SetActive(false);
                        InHover = null;
                        // 丢弃道具
                        potionIndex = 0;
                        // RemovePotion with its default isDiscard true plays the loss animation.
                        RemovePotion(index);
                    }

                }
                if(GameManager.Instance.ControllerInputMode && Gamepad.current.buttonEast.wasPressedThisFrame)
                {
                    ConfirmBtn.SetActive(false);
                    discardIndex = false;
                }
               
            }
            else if (PotionBtns.Contains(hit1.collider.gameObject) && (Battle.Instance.PlayerState == BattleState.Normal || Battle.Instance.PlayerState == BattleState.End))
            {
                // 使用Potion
                // 高亮
                var index = PotionBtns.IndexOf(hit1.collider.gameObject);
                // The slot glow and the "Infotext" child show only in Normal or End; the slot
                // branch is not entered in other states.
                transform.Find("PotionPos" + (index + 1)).Find("Glow").gameObject.SetActive(true);
                var item = hit1.collider.gameObject.transform.Find("Infotext");
                if (item != null)
                    item.gameObject.SetActive(true);

                if ((Input.GetKeyUp(KeyCode.Mouse0) && hit1.collider == GameManager.Instance.LastHit) || (GameManager.Instance.ControllerInputMode && Gamepad.current.buttonSouth.wasPressedThisFrame))
                {

                    // A click toggles the popup and places it 0.7 right of and 0.65 below the
                    // clicked button, keeping its own z.
                    ConfirmBtn.SetActive(!ConfirmBtn.activeSelf);
                    ConfirmBtn.transform.position = new Vector3(PotionBtns[index].transform.position.x + 0.7f, PotionBtns[index].transform.position.y - 0.65f, ConfirmBtn.transform.position.z);
                    if (ConfirmBtn.activeSelf)
                        InHover = PotionCards[index];
                    else
                        InHover = null;
                }
            }
            else
            {
                // Clicking any other collider, or pressing the right mouse button, closes the
                // popup.
                if ((Input.GetKeyUp(KeyCode.Mouse0) && hit1.collider == GameManager.Instance.LastHit) || Input.GetKeyDown(KeyCode.Mouse1))
                {
                    ConfirmBtn.SetActive(false);
                    InHover = null;
                }
            }
        }
        else if (Input.GetKeyDown(KeyCode.Mouse0) || Input.GetKeyDown(KeyCode.Mouse1))
        {
            ConfirmBtn.SetActive(false);
            InHover = null;
        }


        
        

        // While the popup is open, the hovered slot stays lit and every item text is marked
        // invalid, undoing the reset at the top of Update.
        if (ConfirmBtn.activeSelf)
        {
            transform.Find("PotionPos" + (PotionCards.IndexOf(InHover)+1)).Find("Glow").gameObject.SetActive(true);
            foreach (var item in PotionBtns)
            {
                item.GetComponent<ItemTextController>().IsValid = false;
            }
        }
    }

    /// <summary>
    /// Uses slot index straight away without the popup, under the same buff, CantUsePotion and
    /// UseOutOfBattle rule as Confirm. An index past the item count does nothing.
    /// </summary>
    private void 快捷键使用药水(int index)
    {
        if( PotionCards.Count <= index) return;
        Debug.Log("CantUsePotion" + Battle.Instance.CantUsePotion);
        // ----           结算时 or 发牌时     + (无龙buff or 蓄力)
        bool available = Battle.Instance.PlayerState == BattleState.Normal && Battle.Instance.Player.GetBuff("龙") == null && Battle.Instance.Player.GetBuff("蓄力") == null && !Battle.Instance.CantUsePotion;
        if (Battle.Instance.PlayerState == BattleState.End)
        {
            int potionIdx = index;
            var potionData = DataManager.Instance.Get<Talent_>(PotionBtns[potionIdx].name);
            if (potionData.UseOutOfBattle) available = true;
        }
        if(available)
        {
            ConfirmBtn.SetActive(false);
            // 点击Confirm按钮，使用技能
            if (Battle.Instance.PlayerState == BattleState.Normal)
            {
                // 在发牌情况下点击confirm，意味着使用道具
                // 如果不需要目标，直接使用
                int potionIdx = index;
                InHover = null;

                if (PotionCards[potionIdx].IsAiming())
                {
                    InDrag = PotionCards[potionIdx];
                    Battle.Instance.PlayerState = BattleState.Drag;
                }
                else
                {
                    Battle.Instance.CardsToUse.Add(new(PotionCards[potionIdx], null));
                }
            }
            else if (Battle.Instance.PlayerState == BattleState.End)
            {
                // 在结算情况下点击confirm，意味着使用道具
                int potionIdx =index;
                var potionData = DataManager.Instance.Get<Talent_>(PotionBtns[potionIdx].name);
                if (potionData.UseOutOfBattle)
                {
                    InHover = null;
                    PotionCards[potionIdx].Use(RunManager.Instance.Player, null);
                    RemovePotion(potionIdx, false);
                }
            }
        }
    }

    /// <summary>
    /// Shows every slot frame and the buttons that fill them; Hide below is its mirror.
    /// </summary>
    public void Show() {
        for (int i = 0; i < PotionMax; i++)
        {
            transform.Find("PotionPos" + (i + 1)).gameObject.SetActive(true);
            if (i < PotionBtns.Count)
                PotionBtns[i].SetActive(true);
        }
    }

    public void Hide() {
        for (int i = 0; i < PotionMax; i++)
        {
            transform.Find("PotionPos" + (i + 1)).gameObject.SetActive(false);
            if (i < PotionBtns.Count)
                PotionBtns[i].SetActive(false);
        }
    }

    /// <summary>
    /// Does nothing when all PotionMax slots are full. The button is named item.Id, which later
    /// Talent_ lookups depend on.
    /// </summary>
    public void AddPotion(Item item)
    {
        if (PotionCards.Count >= PotionMax) return;
        // 获得道具
        var btn = GameObject.Instantiate(ResHelper.GetAsset<GameObject>("Prefabs/Potion"), transform);
        btn.name = item.Id;
        btn.GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite("Items/" + item.Config.Pic);
        btn.GetComponent<ItemTextController>().RefreshText();
        PotionBtns.Add(btn);
        RefreshPos();
        // When the run has "细嚼慢咽" and the SkillID is in FoodNameList, the card is made from
        // SkillID + "+"; otherwise it is made from the plain SkillID.
        var c = Battle.CreateCard(item.Config.SkillID + ((RunManager.Instance.HasEffect("细嚼慢咽") && FoodNameList.Contains(item.Config.SkillID))? "+":""), false);
        c.Born(null);
        c.IsPotion = true;
        PotionCards.Add(c);
        // The new card's Id is logged in the run's ItemObtained.
        RunManager.Instance.ItemObtained.Add(c.Id);
    }

    /// <summary>
    /// Logs the item in ItemLost and deletes the button and the card at idx from both lists at
    /// once, so the indexes of later items shift down right away. Layout waits one second, and
    /// since this is async void, callers go on at once.
    /// </summary>
    public async void RemovePotion(int idx, bool isDiscard = true)
    {
        
        RunManager.Instance.ItemLost.Add(PotionCards[idx].Id);
        if (isDiscard)
        {
            // The discard effect: a "失去道具" animation at the slot, plus a loose copy of the icon
            // 0.3 in front that spins and shrinks to 0.2 over 0.45 s, then is destroyed when the
            // scale tween completes.
            RunManager.Instance.AnimOnPoint("失去道具", PotionBtns[idx].transform.position + new Vector3(0, 0, -0.01f));

            var potionCopy = GameObject.Instantiate(ResHelper.GetAsset<GameObject>("Prefabs/Potion"), PotionBtns[idx].transform.position + new Vector3(0, 0, -0.3f), Quaternion.identity);
            potionCopy.GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite("Items/" + DataManager.Instance.Get<Talent_>(this.PotionBtns[idx].name).Pic);

            float moveTime = 0.45f;
            potionCopy.transform.DORotate(Vector3.forward * 360, moveTime, RotateMode.FastBeyond360);
            potionCopy.transform.DOScale(0.2f, moveTime).onComplete += () =>
            {
                Destroy(potionCopy);
            };
        }
        GameObject.Destroy(PotionBtns[idx]);
        PotionBtns.RemoveAt(idx);
        PotionCards.RemoveAt(idx);
        // Until the wait ends, the remaining buttons stay at their old positions.
        await TaskHelper.Wait(1f);
        RefreshPos();
    }

    /// <summary>
    /// Button i goes to PotionPos(i+1), 0.01 closer on z so it draws in front of its slot. Filled
    /// slots get alpha 1 and empty ones 0.5: with 2 items and PotionMax 4, slots 1 and 2 are at 1,
    /// slots 3 and 4 at 0.5.
    /// </summary>
    public void RefreshPos()
    {
        foreach (var i in PotionBtns)
        {
            var idx = PotionBtns.IndexOf(i);
            i.transform.localPosition = transform.Find("PotionPos" + (idx + 1)).localPosition +new Vector3(0,0, -0.01f);
        }
        for (int i = 0; i < PotionMax; i++)
        {
            if(i < PotionBtns.Count)
            {
                transform.Find("PotionPos" + (i + 1)).GetComponent<AlphaController>().SetAlpha(1f);
            }
            else
            {
                transform.Find("PotionPos" + (i + 1)).GetComponent<AlphaController>().SetAlpha(0.5f);
            }
            
        }
    }
}
}
