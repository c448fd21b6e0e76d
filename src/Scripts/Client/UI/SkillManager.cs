/*
 * Shows potion items as clickable buttons during battle and turns their use into entries in
 * Battle.Instance.CardsToUse. SkillBtns and SkillCards are parallel lists filled together by
 * AddSkill, so one index gives a button and its card, and every removal takes that index out of
 * both. Clicking a button shows ConfirmBtn over it and records the card in InHover. Clicking
 * Confirm then either queues the card with no target or, for aiming cards, starts targeting:
 * Update draws a line to the mouse until a target unit is clicked or a right-click cancels.
 * PlayerState is switched to Drag and back to Normal around that targeting.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using Object = UnityEngine.Object;

namespace DeckBuildingGame
{
    public class SkillManager : MonoBehaviour
    {
        public List<GameObject> SkillBtns;
        public List<Card> SkillCards;
        public GameObject ConfirmBtn;
        /// <summary>
        /// Card currently being aimed. It is non-null only while the targeting line is drawn.
        /// </summary>
        public Card InDrag;
        /// <summary>
        /// Card whose button was last clicked; Confirm acts on this card.
        /// </summary>
        public Card InHover;
        public static SkillManager Instance { get; private set; }
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(this.gameObject);
            }
            else
            {
                Instance = this;
                SkillBtns = new List<GameObject>();
                SkillCards = new List<Card>();
                InDrag = null;
                // ConfirmBtn must be assigned in the inspector before Awake runs. Both lists are
                // rebuilt empty here, which replaces any inspector contents.
                ConfirmBtn.SetActive(false);
            }
        }

        private void Update()
        {
            if (InDrag != null)
            {
                int index = SkillCards.IndexOf(InDrag);
                Vector3 mousePos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
                // Puts the line endpoint at this object's depth, so the curve stays in the button
                // plane.
                mousePos.z = transform.position.z;
                BezierHelper.DrawLine(SkillBtns[index].transform.position, mousePos);
                // A right-button release cancels targeting and returns the battle to Normal
                // without using the card.
                if (Input.GetKeyUp(KeyCode.Mouse1))
                {
                    BezierHelper.EraseLine();
                    InDrag = null;
                    Battle.Instance.PlayerState = BattleState.Normal;
                }
                // A left release counts only if the ray hits the layer from the card's
                // AimingLayer. The target is the Unit of the UnitView found in the hit collider's
                // parents. The button and both list entries at index are then removed.
                if (Input.GetKeyUp(KeyCode.Mouse0) && Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out RaycastHit aimingHit, Mathf.Infinity, LayerMask.GetMask(InDrag.AimingLayer())))
                {
                    BezierHelper.EraseLine();
                    InDrag = null;
                    Battle.Instance.PlayerState = BattleState.Normal;
                    Battle.Instance.CardsToUse.Add(new Tuple<Card, Unit>(SkillCards[index], aimingHit.collider.GetComponentInParent<UnitView>().Unit));
                    Destroy(SkillBtns[index]);
                    SkillBtns.RemoveAt(index);
                    SkillCards.RemoveAt(index);
                }
            }
            if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out RaycastHit hit))
            {
                if (Input.GetKeyUp(KeyCode.Mouse0) && hit.collider == GameManager.Instance.LastHit)
                {
                    // Confirm is checked before the button test below. Because Confirm is not a
                    // skill button, the same click then falls into the else branch, which hides
                    // ConfirmBtn and clears InHover after they have been used.
                    if (hit.collider.gameObject.name == "Confirm" && Battle.Instance.PlayerState == BattleState.Normal)
                    {
                        int index = SkillCards.IndexOf(InHover);
                        if (SkillCards[index].IsAiming())
                        {
                            InDrag = SkillCards[index];
                            Battle.Instance.PlayerState = BattleState.Drag;
                        }
                        else
                        {
                            Battle.Instance.CardsToUse.Add(new Tuple<Card, Unit>(SkillCards[index], null));
                            Destroy(SkillBtns[index]);
                            SkillBtns.RemoveAt(index);
                            SkillCards.RemoveAt(index);
                        }
                    }
                    // Buttons respond only in Normal or End state, not during Drag. Clicking
                    // another button moves ConfirmBtn over it, keeping ConfirmBtn's own z.
                    if (SkillBtns.Contains(hit.collider.gameObject) && ((Battle.Instance.PlayerState == BattleState.Normal) || (Battle.Instance.PlayerState == BattleState.End)))
                    {
                        int index = SkillBtns.IndexOf(hit.collider.gameObject);
                        ConfirmBtn.SetActive(true);
                        ConfirmBtn.transform.position = new Vector3(SkillBtns[index].transform.position.x, SkillBtns[index].transform.position.y, ConfirmBtn.transform.position.z);
                        InHover = SkillCards[index];
                    }
                    else
                    {
                        ConfirmBtn.SetActive(false);
                        InHover = null;
                    }
                }
                else
                {
                    // A release that doesn't match LastHit, or a release over nothing (below),
                    // also hides ConfirmBtn and clears InHover.
                    if (Input.GetKeyUp(KeyCode.Mouse0) || Input.GetKeyUp(KeyCode.Mouse1))
                    {
                        ConfirmBtn.SetActive(false);
                        InHover = null;
                    }
                }
            }
            else
            {
                if (Input.GetKeyUp(KeyCode.Mouse0) || Input.GetKeyUp(KeyCode.Mouse1))
                {
                    ConfirmBtn.SetActive(false);
                    InHover = null;
                }
            }
        }

        readonly float xGap = 0.8f;
        public void AddSkill(Item item)
        {
            GameObject itemObj = Instantiate(Resources.Load("Prefabs/Potion"), transform) as GameObject;
            itemObj.name = item.Id;
            itemObj.GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite("Items/" + item.Config.Pic);
            // Buttons are laid out left to right by the current count. The third button (Count 2)
            // sits at local x = 0.8·2 + 0.4 = 2.0.
            itemObj.transform.localPosition = new Vector3(xGap * SkillBtns.Count + xGap * 0.5f, 0, 0);
            itemObj.GetComponent<ItemTextController>().RefreshText();
            SkillBtns.Add(itemObj);
            // Builds the card from the item's SkillID, runs Born on it and marks it IsPotion. It
            // is stored at the same index as its button.
            Card c = Battle.CreateCard(item.Config.SkillID);
            c.Born();
            c.IsPotion = true;
            SkillCards.Add(c);
        }
    }
}
