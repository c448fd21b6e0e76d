/*
 * Per-frame input handling for the battle screen, reading mouse, keyboard and gamepad.
 * CheckUseSkill greys or enables skill buttons and picks a skill by hover, click, hotkey, F-key or
 * gamepad. A chosen skill is either queued in CardsToUse or, if it aims, held in InDrag with
 * PlayerState set to Drag until a target is confirmed or the aim is cancelled. CheckViewPile opens
 * a draw, discard or exhaust pile and sets PlayerState to View, and CheckQuitView closes it again.
 * CheckEndTurn calls TurnEnd under shared guards, and CheckHoverHand keeps HoverHand current. The
 * gamepad paths share one coolDown timestamp and GameManager.Instance.controllerState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Debug = UnityEngine.Debug;

namespace DeckBuildingGame
{
    public partial class Battle : MonoBehaviour
    {
        /// <summary>
        /// Runs in two phases: first the aiming of a skill already held in InDrag, then, only in
        /// Normal state, the hover, click and hotkey selection of a skill.
        /// </summary>
        private void  CheckUseSkill()
        {
            // canUseCard is set false only when this call commits a skill through a click or
            // controller press, so it reports whether that happened on this call.
            canUseCard = true;
            // Shared by the click and numbered-hotkey paths. It plays the button's click
            // particles, then does nothing more while any card or skill is already queued.
            // Otherwise it either starts aiming, with pointId reset to the first target, or queues
            // the skill with a null target.
            void useSkill(int index)
            {
                SkillBtns[index].transform.Find("Click").GetComponent<ParticleSystem>().Play();
                if (CardsToUse.Count > 0)
                    return;
                if (SkillCards[index].IsAiming())
                {
                    InDrag = SkillCards[index];
                    PlayerState = BattleState.Drag;
                    pointId = 0;
                }
                else
                {
                    CardsToUse.Add(new Tuple<Card, Unit>(SkillCards[index], null));
                }
            }
            // hs keeps the previous hover so that CheckSan runs only when the hovered skill
            // changes. HoverSkill stays null unless the raycast below lands on a button.
            var hs = HoverSkill;
            HoverSkill = null;
            // Button visuals are left as they are in End and Prep states.
            if (PlayerState is not (BattleState.End or BattleState.Prep))
            {
                for (var i = 0; i < SkillCnt; i++)
                {
                    // A skill is usable when it is affordable, its cooldown is 0, and the player
                    // has neither buff "龙" nor "蓄力". A null Player passes both buff tests, because
                    // ?. yields null. The same four-part test is repeated for clicks, hotkeys and
                    // F-keys.
                    if (SkillCards[i].CanAfford() && SkillCDs[i] == 0 && Player?.GetBuff("龙") == null && Player?.GetBuff("蓄力") == null)
                    { 
                        SkillBtns[i].transform.Find("Black").gameObject.SetActive(false);
                        SkillBtns[i].transform.Find("主动技能能用").gameObject.SetActive(true);
                    }
                    else
                    {
                        SkillBtns[i].transform.Find("Black").gameObject.SetActive(true);
                        SkillBtns[i].transform.Find("主动技能能用").gameObject.SetActive(false);
                    }
                }
            }
            // Aiming phase, reached only when the skill being dragged is one of SkillCards.
            if (InDrag != null && SkillCards.Contains(InDrag))
            {
                var index = SkillCards.IndexOf(InDrag);
                // In controller skill mode the target is picked from a list instead of by pointer.
                if (GameManager.Instance.ControllerInputMode && GameManager.Instance.controllerState == GameManager.ControllerState.skillState)
                {
                    // A skill whose Alignment is null targets Summons. Any other value targets
                    // Enemies.
                    enemies = InDrag.Config.Alignment == null ? Summons : Enemies;
                    if (Gamepad.current.dpad.left.wasPressedThisFrame)
                    {
                        pointId--;
                        // Wraps around: with 3 targets, pointId 0 steps to -1 and becomes 2.
                        pointId = pointId < 0 ? pointId + enemies.Count : pointId;
                    }
                    else if (Gamepad.current.dpad.right.wasPressedThisFrame)
                    {
                        pointId++;
                        pointId = pointId >= enemies.Count ? pointId - enemies.Count : pointId;
                    }
                    // A stick tilt past 0.3 steps at most once per 0.3 s, because coolDown is
                    // pushed forward after each step. The d-pad has no such limit.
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
                    // Falls back to the first target if the list changed size and left pointId out
                    // of range.
                    if (pointId >= enemies.Count || pointId < 0) pointId = 0;
                }
                // The arrow ends at the target's "Frame" child when aiming by controller, and at
                // the mouse position in world space otherwise.
                var mousePos = (GameManager.Instance.ControllerInputMode && GameManager.Instance.controllerState == GameManager.ControllerState.skillState)
                    ? enemies[pointId].UnitView.gameObject.transform.Find("Frame").position
                    : Camera.main.ScreenToWorldPoint(Input.mousePosition);
                // The end point takes this object's z, so the curve is drawn in the battle's plane
                // rather than at the camera's depth.
                mousePos.z = transform.position.z;
                BezierHelper.DrawLine(SkillBtns[index].transform.position, mousePos, false);
                // Cancelling, by releasing the right mouse button or pressing gamepad east,
                // removes the arrow and the target highlight, clears InDrag and returns to Normal
                // without queuing anything.
                if (Input.GetKeyUp(KeyCode.Mouse1) || (Gamepad.current != null && Gamepad.current.buttonEast.wasPressedThisFrame))
                {
                    BezierHelper.EraseLine();
                    if (AimingUnit != null)
                    {
                        AimingUnit.UnitView.transform.Find("Frame").gameObject.SetActive(false);
                        AimingUnit = null;
                    }
                    InDrag = null;
                    PlayerState = BattleState.Normal;
                }
                else
                {
                    // The ray is cast from the mouse, or in controller mode from the chosen
                    // target's screen position, and hits only the layer named by
                    // InDrag.AimingLayer().
                    if (Physics.Raycast(Camera.main.ScreenPointToRay((GameManager.Instance.ControllerInputMode && GameManager.Instance.controllerState == GameManager.ControllerState.skillState) ? Camera.main.WorldToScreenPoint(enemies[pointId].UnitView.gameObject.transform.Find("Frame").position) : Input.mousePosition),
                        out var hit,
                        float.PositiveInfinity,
                        LayerMask.GetMask(InDrag.AimingLayer())))
                    {
                        // Confirming is a left mouse release or gamepad south while the ray is
                        // over a valid target.
                        if (Input.GetKeyUp(KeyCode.Mouse0) || (Gamepad.current != null && Gamepad.current.buttonSouth.wasPressedThisFrame))
                        {
                            BezierHelper.EraseLine();
                            if (AimingUnit != null)
                            {
                                AimingUnit.UnitView.transform.Find("Frame").gameObject.SetActive(false);
                                AimingUnit = null;
                            }
                            InDrag = null;
                            PlayerState = BattleState.Normal;
                            // The target is the Unit of the UnitView found above the hit collider.
                            // The skill and its target wait in CardsToUse to be resolved.
                            CardsToUse.Add(new Tuple<Card, Unit>(SkillCards[index], hit.collider.GetComponentInParent<UnitView>().Unit));
                            // Control passes back to the hand of cards, and every skill button
                            // returns to normal size.
                            GameManager.Instance.controllerState = GameManager.ControllerState.cardState;
                            foreach (var i in SkillBtns)
                                i.transform.localScale = Vector3.one;
                            canUseCard = false;
                            // Returning here stops the selection code below from seeing the same
                            // south press, now that the state is Normal again, and queuing a skill
                            // a second time.
                            return;
                        }

                        // While only hovering, the "Frame" highlight moves to the unit under the
                        // ray, and the previous unit's highlight is turned off first.
                        var aim = hit.collider.GetComponentInParent<UnitView>().Unit;
                        if (AimingUnit != aim)
                        {
                            if (AimingUnit != null)
                            {
                                AimingUnit.UnitView.transform.Find("Frame").gameObject.SetActive(false);
                            }
                            aim.UnitView.transform.Find("Frame").gameObject.SetActive(true);
                        }
                        AimingUnit = aim;
                    }
                    else
                    {
                        // Moving off every valid target clears the highlight.
                        if (AimingUnit != null)
                        {
                            AimingUnit.UnitView.transform.Find("Frame").gameObject.SetActive(false);
                        }
                        AimingUnit = null;
                    }
                }
            }
            // Selection runs only in Normal state, so a skill that started aiming this frame, or
            // is still aiming, stops here.
            if (PlayerState is not BattleState.Normal)
                return;
            var flag = false;
            // skillPosition defaults to the mouse. In controller mode it is replaced by the
            // selected button's screen position, so the raycast below serves both inputs.
            skillPosition = Input.mousePosition;
            // Up and down cycle skillIndex over SkillCards with wrap-around. The stick uses its
            // own skillCoolDown, separate from the targeting coolDown.
            if (GameManager.Instance.controllerState == GameManager.ControllerState.skillState && GameManager.Instance.ControllerInputMode && Gamepad.current != null && SkillCards.Count > 0)
            {
                if (Gamepad.current.dpad.up.wasPressedThisFrame)
                {
                    skillIndex--;
                    skillIndex = skillIndex < 0 ? skillIndex + SkillCards.Count : skillIndex;
                }
                if (Gamepad.current.dpad.down.wasPressedThisFrame)
                {
                    skillIndex++;
                    skillIndex = skillIndex >= SkillCards.Count ? skillIndex - SkillCards.Count : skillIndex;
                }
                if (Gamepad.current.leftStick.ReadValue().y > 0.3f && skillCoolDown <= Time.time)
                {
                    Debug.Log(Gamepad.current.leftStick.ReadValue().y);
                    skillIndex--;
                    skillIndex = skillIndex < 0 ? skillIndex + SkillCards.Count : skillIndex;
                    skillCoolDown = Time.time + 0.3f;
                }
                if (Gamepad.current.leftStick.ReadValue().y < -0.3f && skillCoolDown <= Time.time)
                {
                    Debug.Log(Gamepad.current.leftStick.ReadValue().y);
                    skillIndex++;
                    skillIndex = skillIndex >= SkillCards.Count ? skillIndex - SkillCards.Count : skillIndex;
                    skillCoolDown = Time.time + 0.3f;
                }
                // The selected button is drawn at 1.2 scale and the others at normal size.
                foreach (var i in SkillBtns)
                    i.transform.localScale = SkillBtns[skillIndex] == i ? new Vector3(1.2f, 1.2f, 1) : Vector3.one;
                skillPosition = Camera.main.WorldToScreenPoint(SkillBtns[skillIndex].transform.position);
            }
            // This raycast has no layer mask. Whatever it hits first is compared with each skill
            // button.
            if (Physics.Raycast(Camera.main.ScreenPointToRay(skillPosition),
                    out var hit2))
                for (var i = 0; i < SkillCnt; i++)
                    if (hit2.collider.gameObject == SkillBtns[i])
                    {
                        HoverSkill = SkillCards[i];
                        flag = true;
                        ShowSkillStatus(i);
                        if (SkillCards[i].CanAfford() && SkillCDs[i] == 0 && Player?.GetBuff("龙") == null && Player?.GetBuff("蓄力") == null)
                        {
                            // A mouse use needs the button released over the same collider
                            // recorded in GameManager.Instance.LastHit. A controller use needs
                            // only a south press.
                            if (((Input.GetKeyUp(KeyCode.Mouse0) && hit2.collider == GameManager.Instance.LastHit) || (Gamepad.current != null && Gamepad.current.buttonSouth.wasPressedThisFrame)))
                            {
                                useSkill(i);
                                // If useSkill queued the skill straight away, control returns to
                                // the cards. If it started aiming, the skill state is kept so the
                                // gamepad can pick a target.
                                if (InDrag == null)
                                {
                                    GameManager.Instance.controllerState = GameManager.ControllerState.cardState;
                                    foreach (var j in SkillBtns)
                                        j.transform.localScale = Vector3.one;
                                    canUseCard = false;
                                }
                            }
                        }
                        else if (GameManager.Instance.ControllerInputMode && Gamepad.current.buttonSouth.wasPressedThisFrame)
                        {
                            // In controller mode, pressing south on an unusable skill shows a
                            // message instead.
                            ShowDialogue(DataManager.GetTextForCurLangById("无法使用这个技能"),"");
                        }
                    }
            if (hs != HoverSkill)
                CheckSan();
            // Hotkeys are tested in an else-if chain, so at most one skill hotkey acts per frame.
            // The count checks keep a missing skill slot from being indexed.
            if (SettingManager.Instance.使用快捷键("主动技能1"))
            {
                if (SkillCards.Count > 0 && SkillCDs.Count > 0 && SkillCards[0].CanAfford() && SkillCDs[0] == 0 && Player?.GetBuff("龙") == null && Player?.GetBuff("蓄力") == null)
                {
                    useSkill(0);
                }
            }
            else if (SettingManager.Instance.使用快捷键("主动技能2"))
            {
                if (SkillCards.Count > 1 && SkillCDs.Count > 1 && SkillCards[1].CanAfford() && SkillCDs[1] == 0 && Player?.GetBuff("龙") == null && Player?.GetBuff("蓄力") == null)
                {
                    useSkill(1);
                }
            }
            else if (SettingManager.Instance.使用快捷键("主动技能3"))
            {
                if (SkillCards.Count > 2 && SkillCDs.Count > 2 && SkillCards[2].CanAfford() && SkillCDs[2] == 0 && Player?.GetBuff("龙") == null && Player?.GetBuff("蓄力") == null)
                {
                    useSkill(2);
                }
            }
            // F1, F2 and so on map to skill slots by adding the index to KeyCode.F1, which relies
            // on the function keys being consecutive enum values. This path starts aiming even
            // while CardsToUse holds entries and leaves pointId unchanged, unlike useSkill.
            for (var index = 0; index < SkillCnt; index++)
            {
                if (!Input.GetKeyDown(KeyCode.F1 + index) || !SkillCards[index].CanAfford() || SkillCDs[index] != 0 || Player?.GetBuff("龙") != null || Player?.GetBuff("蓄力") != null)
                    continue;
                SkillBtns[index].transform.Find("Click").GetComponent<ParticleSystem>().Play();
                if (SkillCards[index].IsAiming())
                {
                    InDrag = SkillCards[index];
                    PlayerState = BattleState.Drag;
                }
                else if (CardsToUse.Count <= 0)
                {
                    CardsToUse.Add(new Tuple<Card, Unit>(SkillCards[index], null));
                }
            }
            // With no button hovered, skill status is hidden, and -1 is passed.
            if (!flag)
                HideSkillStatus(-1);
        }

        /// <summary>
        /// Closes an open pile view. It acts only in View state and not while DisplayManager is
        /// showing the deck. async void means callers do not wait for it.
        /// </summary>
        private async void CheckQuitView()
        {
            if (PlayerState != BattleState.View || DisplayManager.Instance.IsShowingDeck) return;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // After the await, the rest of the method runs when the 0.1 s wait ends, not in
                // the current frame.
                await TaskHelper.Wait(0.1f);
                DisplayManager.Instance.Hide();
                HidePile();
            }
            if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition),
                    out var hit))
            {
                // && binds before ||, so in controller mode a left trigger or east press closes
                // the view whatever the ray hit. Only the mouse clause needs the pile's collider.
                if (DrawCntText.transform.parent.GetComponentsInChildren<BoxCollider>().Contains(hit.collider) && Input.GetKeyDown(KeyCode.Mouse0) || (GameManager.Instance.ControllerInputMode && Gamepad.current != null && (Gamepad.current.leftTrigger.wasPressedThisFrame || Gamepad.current.buttonEast.wasPressedThisFrame)))
                    if (DrawCntText.transform.parent.position.z < -15)
                    {
                        DisplayManager.Instance.Hide();
                        HidePile();
                    }

                if (DiscardCntText.transform.parent.GetComponentsInChildren<BoxCollider>().Contains(hit.collider) && Input.GetKeyDown(KeyCode.Mouse0) || (GameManager.Instance.ControllerInputMode && Gamepad.current != null && (Gamepad.current.rightTrigger.wasPressedThisFrame || Gamepad.current.buttonEast.wasPressedThisFrame)))
                    if (DiscardCntText.transform.parent.position.z < -15)
                    {
                        DisplayManager.Instance.Hide();
                        HidePile();
                    }
                if (ExhaustCntText.transform.parent.GetComponentsInChildren<BoxCollider>().Contains(hit.collider) && Input.GetKeyDown(KeyCode.Mouse0) || (GameManager.Instance.ControllerInputMode && Gamepad.current != null && (Gamepad.current.rightShoulder.wasPressedThisFrame || Gamepad.current.buttonEast.wasPressedThisFrame)))
                    if (ExhaustCntText.transform.parent.position.z < -15)
                    {
                        DisplayManager.Instance.Hide();
                        HidePile();
                    }

            }
            // Pressing any pile hotkey while a display is shown closes it, which makes the hotkeys
            // work as toggles together with CheckViewPile.
            if (DisplayManager.Instance.IsShowed)
            {
                if (SettingManager.Instance.使用快捷键("抽牌堆") || SettingManager.Instance.使用快捷键("弃牌堆") || SettingManager.Instance.使用快捷键("消散牌堆"))
                {
                    DisplayManager.Instance.Hide();
                    HidePile();
                }
            }
        }

        /// <summary>
        /// Opens one pile for viewing. It works only in Normal state and only while the turn can be
        /// ended.
        /// </summary>
        private void CheckViewPile()
        {
            if (PlayerState is not BattleState.Normal || !CanEndTurn) return;

            var ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            // a records a hotkey: 1 for draw, 2 for discard, 3 for exhaust. Hotkeys are read only
            // when nothing is displayed, and if several are pressed the last one tested wins.
            var a = 0;
            if (!DisplayManager.Instance.IsShowed)
            {
                if (SettingManager.Instance.使用快捷键("抽牌堆"))
                    a = 1;
                if (SettingManager.Instance.使用快捷键("弃牌堆"))
                    a = 2;
                if (SettingManager.Instance.使用快捷键("消散牌堆"))
                    a = 3;
            }
            // The block is also entered on a hotkey or in controller mode when the ray misses.
            // hit.collider is then null, so the mouse clauses fail and only a, or a gamepad input,
            // can open a pile.
            if (Physics.Raycast(ray, out var hit) || a != 0 || GameManager.Instance.ControllerInputMode)
            {
                // Gamepad triggers are ignored while already viewing or in settingState.
                if ((hit.collider == DrawCntText.transform.parent.GetComponent<BoxCollider>() && Input.GetKeyDown(KeyCode.Mouse0)) || (a == 1) || (GameManager.Instance.ControllerInputMode && Gamepad.current != null && (Gamepad.current.leftTrigger.wasPressedThisFrame && PlayerState != BattleState.View && GameManager.Instance.controllerState != GameManager.ControllerState.settingState)))
                {
                    if (DrawPile.Count > 0)
                    {
                        DisplayManager.Instance.TooltipText.text = RunManager.Instance.Player.Config.Name + DataManager.GetTextForCurLangById(" 抽牌堆");
                        // The draw pile is shown through ShuffleByNo rather than in its stored
                        // order.
                        DisplayManager.Instance.CreateAndShow(ShuffleByNo(DrawPile));
                        PlayerState = BattleState.View;
                        // Moving the pile 60 units from its stored position is the marker that
                        // CheckQuitView checks before closing.
                        DrawCntText.transform.parent.position = DrawOldPosition - new Vector3(0, 0, 60);
                        if (DrawCntText.transform.parent.Find("Glow") != null)
                            DrawCntText.transform.parent.Find("Glow").gameObject.SetActive(true);
                    }
                    else
                    {
                        // An empty pile shows a message and leaves the state at Normal.
                        ShowDialogue(DataManager.GetTextForCurLangById("抽牌堆没牌了"), "");
                    }
                }

                if ((hit.collider == DiscardCntText.transform.parent.GetComponent<BoxCollider>() && Input.GetKeyDown(KeyCode.Mouse0)) || (a == 2) || (GameManager.Instance.ControllerInputMode && Gamepad.current != null && (Gamepad.current.rightTrigger.wasPressedThisFrame && PlayerState != BattleState.View && GameManager.Instance.controllerState != GameManager.ControllerState.settingState)))
                {
                    if (DiscardPile.Count > 0)
                    {
                        DisplayManager.Instance.TooltipText.text = RunManager.Instance.Player.Config.Name + DataManager.GetTextForCurLangById(" 弃牌堆");
                            // Each card maps to the card at the mirrored index, which shows the
                            // pile newest-first: [A, B, C] is shown as [C, B, A].
                            DisplayManager.Instance.CreateAndShow(
                            DiscardPile.Select(c =>
                                DiscardPile[DiscardPile.Count - 1 - DiscardPile.IndexOf(c)]).ToList()
                            );
                        PlayerState = BattleState.View;
                        DiscardCntText.transform.parent.position = DiscardOldPosition - new Vector3(0, 0, 60);
                        if (DiscardCntText.transform.parent.Find("Glow") != null)
                            DiscardCntText.transform.parent.Find("Glow").gameObject.SetActive(true);
                    }
                    else
                    {
                        ShowDialogue(DataManager.GetTextForCurLangById("弃牌堆没牌了"),"");
                    }
                }
                if ((hit.collider == ExhaustCntText.transform.parent.GetComponent<BoxCollider>() && Input.GetKeyDown(KeyCode.Mouse0)) || (a == 3) || (GameManager.Instance.ControllerInputMode && Gamepad.current != null && (Gamepad.current.rightShoulder.wasPressedThisFrame && PlayerState != BattleState.View && GameManager.Instance.controllerState != GameManager.ControllerState.settingState)))
                {
                    if (ExhaustPile.Count > 0)
                    {
                        DisplayManager.Instance.TooltipText.text = RunManager.Instance.Player.Config.Name + DataManager.GetTextForCurLangById(" 消散牌堆");
                        // The exhaust pile uses the same mirrored order as the discard pile.
                        DisplayManager.Instance.CreateAndShow(
                            ExhaustPile.Select(c =>
                                ExhaustPile[ExhaustPile.Count - 1 - ExhaustPile.IndexOf(c)]).ToList()
                            );
                        PlayerState = BattleState.View;
                        ExhaustCntText.transform.parent.position = ExhaustOldPosition - new Vector3(0, 0, 60);
                        if (ExhaustCntText.transform.parent.Find("Glow") != null)
                            ExhaustCntText.transform.parent.Find("Glow").gameObject.SetActive(true);
                    }
                    else
                    {
                        ShowDialogue(DataManager.GetTextForCurLangById("消散牌堆没牌"),"");
                    }
                }
            }
        }

        /// <summary>
        /// Ends the turn by click, hotkey or gamepad. Each route needs the same guards: CanEndTurn,
        /// an empty CardsToUse, no CardInUse, 使用乱舞 false and canClickEndTurn. No route works
        /// outside Normal state or while the player has the buff "龙".
        /// </summary>
        private void CheckEndTurn()
        {
            if (PlayerState is not BattleState.Normal || Player.GetBuff("龙") != null) return;
            if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition),
                    out var hit))
            {
                // A click counts only as a left release over EndTurnCollider that matches
                // GameManager.Instance.LastHit.
                if (hit.collider == EndTurnCollider && Input.GetKeyUp(KeyCode.Mouse0)
                                                    && hit.collider == GameManager.Instance.LastHit &&
                                                    CanEndTurn && CardsToUse.Count == 0 && CardInUse == null && !使用乱舞 && canClickEndTurn)
                {
                    TurnEnd();
                    // After ending the turn, control returns to the cards and the skill buttons
                    // are reset to normal size.
                    GameManager.Instance.controllerState = GameManager.ControllerState.cardState;
                    foreach (var i in SkillBtns)
                        i.transform.localScale = Vector3.one;
                }
            }
            if (SettingManager.Instance.使用快捷键("结束回合") && CanEndTurn && CardsToUse.Count == 0 && CardInUse == null && !使用乱舞 && canClickEndTurn)
            {
                TurnEnd();
                GameManager.Instance.controllerState = GameManager.ControllerState.cardState;
                foreach (var i in SkillBtns)
                    i.transform.localScale = Vector3.one;
            }
            if (GameManager.Instance.ControllerInputMode)
            {
                // The north button is ignored in summary, train, end, setting and selecting
                // states.
                if (GameManager.Instance.controllerState != GameManager.ControllerState.summaryState
                && GameManager.Instance.controllerState != GameManager.ControllerState.trainState
                && GameManager.Instance.controllerState != GameManager.ControllerState.endState
                && GameManager.Instance.controllerState != GameManager.ControllerState.settingState
                && GameManager.Instance.controllerState != GameManager.ControllerState.selectingState)
                {

                    if (Gamepad.current != null && Gamepad.current.buttonNorth.wasPressedThisFrame && CanEndTurn && CardsToUse.Count == 0 && CardInUse == null && !使用乱舞 && canClickEndTurn)
                    {
                        TurnEnd();
                        GameManager.Instance.controllerState = GameManager.ControllerState.cardState;
                        foreach (var i in SkillBtns)
                            i.transform.localScale = Vector3.one;
                    }
                }
            }
        }

        /// <summary>
        /// In characterState, the gamepad moves unitIndex across AllUnits.
        /// </summary>
        void CheckSelectedCharacter()
        {
            if (GameManager.Instance.ControllerInputMode && GameManager.Instance.controllerState == GameManager.ControllerState.characterState)
            {
               unitIndex = this.ControllerSelecting<Unit>(unitIndex, AllUnits);
            }
        }

        /// <summary>
        /// In itemState, the gamepad moves ItemManager's ItemIndex across the potion icons.
        /// </summary>
        void CheckSelectedItem()
        {
            if (GameManager.Instance.ControllerInputMode && GameManager.Instance.controllerState == GameManager.ControllerState.itemState)
            {
                ItemManager.Instance.ItemIndex = this.ControllerSelecting<GameObject>(ItemManager.Instance.ItemIndex, ItemManager.Instance.PotionIcons);
            }
        }

        /// <summary>
        /// In talentState, the gamepad moves TalentIndex across the talent icons.
        /// </summary>
        void CheckSelectedTalent()
        {
            if (GameManager.Instance.ControllerInputMode && GameManager.Instance.controllerState == GameManager.ControllerState.talentState)
            {
                ItemManager.Instance.TalentIndex = this.ControllerSelecting<GameObject>(ItemManager.Instance.TalentIndex, ItemManager.Instance.TalentIcons);
            }
        }

        /// <summary>
        /// Returns index moved left or right with wrap-around. The d-pad and the stick are separate
        /// if-chains, so both can step in one frame. The stick step is limited by the shared
        /// coolDown, so a held stick steps every 0.3 s.
        /// </summary>
        int ControllerSelecting<T>(int index, List<T> objects)
        {
            if (Gamepad.current.dpad.left.wasPressedThisFrame)
            {
                index--;
                // Wraps by adding one list length: index 0 in a 4-item list steps left to 3.
                index = index < 0 ? index + objects.Count : index;
            }
            else if (Gamepad.current.dpad.right.wasPressedThisFrame)
            {
                index++;
                index = index >= objects.Count ? index - objects.Count : index;
            }
            if (Gamepad.current.leftStick.ReadValue().x < -0.3F && coolDown <= Time.time)
            {
                index--;
                index = index < 0 ? index + objects.Count : index;
                coolDown = Time.time + 0.3F;
            }
            else if (Gamepad.current.leftStick.ReadValue().x > 0.3F && coolDown <= Time.time)
            {
                index++;
                index = index >= objects.Count ? index - objects.Count : index;
                coolDown = Time.time + 0.3F;
            }
            return index;
        }

        /// <summary>
        /// Keeps HoverHand set to the hand card under the pointer, or to the card moved to by
        /// gamepad. The hand is refreshed only when the hovered card changes.
        /// </summary>
        private void CheckHoverHand()
        {
            if (!GameManager.Instance.ControllerInputMode)
            {
                var card = HoverHand;
                // In mouse mode HoverHand is cleared every frame and set again only by a fresh
                // hit.
                HoverHand = null;
                if (PlayerState != BattleState.Normal && PlayerState != BattleState.Select)
                    return;
                // No hover changes happen while a card is still being used.
                if (CurCardUseTime > 0)
                    return;
                var pos = Input.mousePosition;
                // The mouse position is clamped to the screen, so a pointer outside the window
                // still casts a ray from the edge.
                pos = new Vector2(Mathf.Clamp(pos.x, 0, Screen.width),
                    Mathf.Clamp(pos.y, 0, Screen.height));
                var ray = Camera.main.ScreenPointToRay(pos);
                if (Physics.Raycast(ray, out var hit, float.PositiveInfinity, LayerMask.GetMask("Default")))
                {
                    var cardView = hit.collider.gameObject.GetComponent<CardView>();
                    if (cardView != null)
                    {
                        // In Select state any card marked CanSelect can be hovered. Otherwise the
                        // card must be in Hand.
                        if ((PlayerState == BattleState.Select && cardView.CanSelect) ||
                            (PlayerState != BattleState.Select && Hand.Contains(cardView.Card)))
                        {
                            // Cards that are released or used cannot be hovered.
                            if (cardView.RefreshState != CardView.CardRefreshState.Released &&
                                cardView.RefreshState != CardView.CardRefreshState.Used)
                                HoverHand = hit.collider.gameObject.GetComponent<CardView>().Card;
                        }
                    }
                }
                if (HoverHand != card)
                {
                    // On a change, the ammo glow and the hand layout are refreshed, and in Select
                    // state the selection display too.
                    CheckAmmoGlow();
                    RefreshHand();
                    if (PlayerState == BattleState.Select)
                        HandSelectionManager.Instance.RefreshSelected();
                }
            }
            else if (GameManager.Instance.controllerState == GameManager.ControllerState.none)
            {
                var card = HoverHand;
                if (PlayerState != BattleState.Normal && PlayerState != BattleState.Select)
                    return;
                if (CurCardUseTime > 0)
                    return;
                if (Gamepad.current != null && DisplayManager.Instance.IsPredicting == false && Hand.Count > 0)
                {
                    // Hand navigation is blocked while DisplayManager lists cards or shows a
                    // prediction.
                    if (DisplayManager.Instance.ListedCards == null ||
                        !DisplayManager.Instance.ListedCards.Any())
                    {
                        // If HoverHand is null or not in Hand, IndexOf gives -1, so a step right
                        // lands on the first card.
                        var index = Hand.IndexOf(card);
                        if (Gamepad.current.dpad.left.wasPressedThisFrame)
                        {
                            index--;
                            index = index < 0 ? index + Hand.Count : index;
                            HoverHand = Hand[index];
                        }
                        else if (Gamepad.current.dpad.right.wasPressedThisFrame)
                        {
                            index++;
                            index = index >= Hand.Count ? index - Hand.Count : index;
                            HoverHand = Hand[index];
                        }
                        if (Gamepad.current.leftStick.ReadValue().x < -0.3F && coolDown <= Time.time)
                        {
                            index--;
                            index = index < 0 ? index + Hand.Count : index;
                            HoverHand = Hand[index];
                            coolDown = Time.time + 0.3F;
                        }
                        else if (Gamepad.current.leftStick.ReadValue().x > 0.3F && coolDown <= Time.time)
                        {
                            index++;
                            index = index >= Hand.Count ? index - Hand.Count : index;
                            HoverHand = Hand[index];
                            coolDown = Time.time + 0.3F;
                        }
                    }
                }
                if (HoverHand != card)
                {
                    CheckAmmoGlow();
                    RefreshHand();
                    if (PlayerState == BattleState.Select)
                        HandSelectionManager.Instance.RefreshSelected();
                }
            }
        }


        /// <summary>
        /// Removes the aiming curve unless something is still aiming: a dragged hand card that
        /// aims, an aiming skill in InDrag, or an aiming potion held by PotionManager.
        /// </summary>
        private void CheckEraseLine()
        {
            if (Hand != null)
                if (Hand.Any(card => card.CardView.RefreshState == CardView.CardRefreshState.Dragged && card.IsAiming()))
                    return;
            if (InDrag != null && InDrag.IsAiming())
                return;
            if (PotionManager.Instance.InDrag != null && PotionManager.Instance.InDrag.IsAiming())
                return;
            BezierHelper.EraseLine();
        }
    }
}
