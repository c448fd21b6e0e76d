/*
 * Shows a buff's name and description in a popup while the pointer is over this object's
 * BoxCollider during player control. RefreshText must run first: it destroys any previous popup,
 * instantiates the UI/InfoText prefab with the buff's text from DataManager and leaves it hidden.
 * Update then shows or hides it each frame, hiding it while any hand card is being dragged, and
 * when mouse following is on keeps it beside the cursor. The popup is hidden on disable and
 * destroyed with this component.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public class BuffTextController : MonoBehaviour
    {
        // 控制鼠标悬浮时Buff文字的出现和消失
        public GameObject InfoObj;

        private bool mouseFollowed;

        private void Update()
        {
            RaycastHit hit;
            // Only colliders on the Default layer are tested, so hits on other layers do not
            // trigger the popup.
            if (InfoObj != null && Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hit, Mathf.Infinity, LayerMask.GetMask("Default")) && hit.collider == GetComponent<BoxCollider>() && Battle.Instance.PlayerState == BattleState.PlayerControl)
            {
                if (Battle.Instance.PlayerState == BattleState.PlayerControl)
                {
                    foreach (var card in Battle.Instance.Hand)
                    {
                        // A dragged card takes priority, so the popup stays hidden while the drag
                        // is over this object.
                        if (card.CardView.RefreshState == CardView.CardRefreshState.Dragged)
                        {
                            HideText();
                            return;
                        }
                    }
                }
                ShowText();
                if (mouseFollowed)
                {
                    var mousePos = Input.mousePosition;
                    var worldPos = Camera.main.ScreenToWorldPoint(mousePos);
                    var size = InfoObj.transform.Find("Quad").GetComponent<SpriteRenderer>().bounds.size;
                    // Puts the popup's top-left corner 0.4 units right of the cursor; with a 2×1
                    // quad the centre is offset by (1.4, -0.5), and z -80 places it in front.
                    InfoObj.transform.position = new Vector3(worldPos.x, worldPos.y, -80) + new Vector3(0.4f + size.x / 2, - size.y / 2, 0);
                }
            }
            else
            {
                if (InfoObj != null)
                    HideText();
            }
        }

        private void OnDestroy()
        {
            ClearText();
        }

        private void OnDisable()
        {
            if (InfoObj != null)
                HideText();
        }

        public void ClearText()
        {
            if (InfoObj != null)
            {
                Destroy(InfoObj);
                InfoObj = null;
            }
        }

        public void RefreshText(string buffName, bool isMouseFollowed = true)
        {
            mouseFollowed = isMouseFollowed;
            ClearText();
            // '@' in the description marks a line break; a null description stays null and adds
            // nothing after the name.
            var trans = DataManager.Instance.Get<Buff_>(buffName).Description?.Replace('@', '\n');
            var text = DataManager.Instance.Get<Buff_>(buffName).Name + "\n" + trans;
            InfoObj = Instantiate(Resources.Load("UI/InfoText")) as GameObject;
            InfoObj.GetComponent<TextHeightController>().SetText(text);
            InfoObj.transform.Find("Icon").gameObject.SetActive(false);
            if (!mouseFollowed)
            {
                // Without mouse following the popup is placed once, 1.8 units right of this
                // object.
                InfoObj.transform.position = transform.position + new Vector3(1.8f, 0, 0);
            }
            // Left hidden so only Update's hover check reveals it.
            InfoObj.SetActive(false);
        }

        /// <summary>
        /// InfoObj must exist here; Update and OnDisable check it before calling.
        /// </summary>
        public void ShowText()
        {
            InfoObj.SetActive(true);
        }

        public void HideText()
        {
            InfoObj.SetActive(false);
        }
    }
}
