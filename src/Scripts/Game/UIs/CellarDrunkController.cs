/*
 * Shows preview cards when the pointer hovers this object's BoxCollider, after an optional delay.
 * RefreshCard builds each card once per id, parents it here at half scale and hides it. Update
 * counts down the delay while hovering and shows all cards when it reaches zero. It hides them and
 * resets the countdown when the pointer leaves, when a hand card is dragged, or when a battle is
 * in a state other than player control or end. Cards are hidden on disable and destroyed with this
 * component.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DeckBuildingGame
{
    public class CellarDrunkController : MonoBehaviour
    {
        public List<GameObject> CardObjs = new List<GameObject>();
        /// <summary>
        /// Target world scale of the preview cards; RefreshCard divides by this object's scale to
        /// reach it.
        /// </summary>
        private readonly float cardScale = 0.5f;
        private float showDelay;
        private float curTime;
        
        private void Update()
        {
            RaycastHit hit;
            if (CardObjs.Count > 0 && Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hit) && hit.collider == GetComponent<BoxCollider>())
            {
                // Outside a battle (no Battle instance) hovering always counts.
                if (Battle.Instance == null || Battle.Instance.PlayerState == BattleState.PlayerControl || Battle.Instance.PlayerState == BattleState.End)
                {
                    if (Battle.Instance != null && Battle.Instance.PlayerState == BattleState.PlayerControl)
                    {
                        foreach (var card in Battle.Instance.Hand)
                        {
                            if (card.CardView.RefreshState == CardView.CardRefreshState.Dragged)
                            {
                                HideCard();
                                // Restarting the countdown means the delay applies again after the
                                // drag ends.
                                curTime = showDelay;
                                return;
                            }
                        }
                    }
                    // curTime falls by frame time; with delay 0 cards show on the first hover
                    // frame, with 0.5 after about half a second of hovering.
                    if(curTime > 0)
                    {
                        curTime -= Time.deltaTime;
                    }
                    if(curTime <= 0)
                    {
                        ShowCard();
                    }
                }
                else
                {
                    HideCard();
                    curTime = showDelay;
                }
            }
            else
            {
                if (CardObjs.Count > 0)
                {
                    HideCard();
                    curTime = showDelay;
                }
            }
        }

        private void OnDestroy()
        {
            ClearCard();
        }

        private void OnDisable()
        {
            HideCard();
        }

        public void ClearCard()
        {
            // The null check lets OnDestroy run safely even if the list was never set.
            if (CardObjs == null) return;
            foreach (var obj in CardObjs)
            {
                Destroy(obj);
            }
            CardObjs.Clear();
        }

        public void RefreshCard(string id, Vector3 cardPos, float delay = 0f)
        {
            // This only sets the delay; Update copies it into the countdown when the pointer
            // leaves or hovering is blocked.
            this.showDelay = delay;
            // A card with an id already shown is not created twice, so repeated calls for the same
            // id do nothing.
            if (CardObjs.Any(co => co.GetComponent<CardView>().Card.Id == id))
            {
                return;
            }
            var card = Battle.CreateCard(id);
            card.Born();
            card.Spawn(cardPos);
            card.CardView.transform.parent = transform;
            // ForBattle is set to false so the card is marked as not part of a battle.
            card.CardView.ForBattle = false;
            // Divides by the parent's x scale so the card's world scale is 0.5: under a parent
            // scaled 2 the local scale is 0.25.
            card.CardView.transform.localScale = Vector3.one * cardScale / transform.localScale.x;
            // BaseScale is set to this local scale so the CardView uses it as the card's base
            // size.
            card.CardView.BaseScale = card.CardView.transform.localScale;
            CardObjs.Add(card.CardView.gameObject);
            // Created hidden; only Update's hover countdown reveals it.
            card.CardView.gameObject.SetActive(false);
        }

        public void ShowCard()
        {
            foreach(var obj in CardObjs)
            {
                obj.SetActive(true);
            }
        }

        public void HideCard()
        {
            foreach (var obj in CardObjs)
            {
                obj.SetActive(false);
            }
        }
    }
}
