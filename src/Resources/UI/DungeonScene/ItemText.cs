/*
 * Builds and shows hover tooltips for an item: RefreshText looks up the item's talent description,
 * gathers the buffs it names (and buffs named inside those buffs' descriptions), and spawns one
 * InfoText panel per buff as a child of this object, stacked downward beside its BoxCollider. The
 * panels start hidden and are kept in InfoObjs, which Update, ShowText, HideText and ClearText
 * share; each frame the mouse ray decides whether they are visible. RefreshText must run before
 * hovering shows anything, and it destroys the previous panels first, so repeated calls replace
 * them rather than add more.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DeckBuildingGame
{
    public class RelicTextController : MonoBehaviour
    {
        /// <summary>
        /// Panels created by RefreshText in top-to-bottom order; index 0 anchors both the stack and
        /// the special-item cards.
        /// </summary>
        public List<GameObject> InfoObjs;
        public string ItemName;
        public bool IsCodex;
        /// <summary>
        /// When set, GetPos places the first panel on the left side of the collider.
        /// </summary>
        public bool IsRight;
        // Update is called once per frame
        void Update()
        {
            var mouseRay = Camera.main.ScreenPointToRay(Input.mousePosition);
            // Only a hit on this object's own BoxCollider counts; a hit on anything in front of it
            // hides the panels.
            if (InfoObjs != null && InfoObjs.Count > 0 && Physics.Raycast(mouseRay, out RaycastHit hit) && hit.collider == GetComponent<BoxCollider>())
            {
                ShowText();
            }
            else
            {
                if (InfoObjs != null)
                {
                    HideText();
                }
            }
        }

        private void OnDestroy()
        {
            ClearText();
        }

        private void OnDisable()
        {
            HideText();
        }

        /// <summary>
        /// 清除文本
        /// </summary>
        public void ClearText()
        {
            // A null list is replaced with an empty one so the Add and index calls in RefreshText
            // work.
            if (InfoObjs == null)
            {
                InfoObjs = new List<GameObject>();
                return;
            }
            foreach (var obj in InfoObjs)
            {
                Destroy(obj);
            }
            InfoObjs.Clear();
        }

        /// <summary>
        /// 刷新文本显示，同时更改相关属性
        /// </summary>
        /// <param name="itemName">物品名，默认为gameObject上的名字</param>
        /// <param name="isCodex">是否为图鉴Obj，影响z轴位置</param>
        /// <param name="isRight">是否强制显示在右侧</param>
        /// <returns>高亮关键词后的描述文本</returns>
        public string RefreshText(string itemName, bool isCodex = false, bool isRight = false)
        {
            IsCodex = isCodex;
            IsRight = isRight;
            // A null itemName falls back to the object's name; the Hex_ entry only supplies the
            // talent key, and the talent's Description is the text both laid out and returned.
            var hex = DataManager.Instance.Get<Hex_>(itemName ?? gameObject.name);
            var talent = DataManager.Instance.Get<Talent_>(hex.Talent);
            var description = talent.Description;
            ClearText();
            //遍历干员全文，递归搜索所有buff，然后去重，以此收集统一的关键词buff
            var relatedBuffs = new List<Buff_>();
            var textLib = new List<string>() { description };
            // Buffs flagged NoRef are never matched as keywords.
            var buffs = DataManager.Instance.GetAll<Buff_>().Where(b => !b.NoRef).ToList();
            bool findNewBuff = true;
            // cnt counts matches; the fifth match breaks out of all three loops before it is
            // added, so at most four buffs are collected.
            int cnt = 0;
            //单项遍历,保证复杂嵌套时不会出现死循环
            while (findNewBuff)
            {
                findNewBuff = false;
                foreach (var buff in buffs)
                {
                    // Each buff scans textLib from its current end, so descriptions added earlier
                    // in the same pass are included; the while loop repeats to catch buffs listed
                    // before the one that names them. E.g. order [B, A], description names A, A
                    // names B: pass one adds A, pass two adds B, pass three adds nothing and
                    // stops.
                    for (int i = textLib.Count - 1; i >= 0; i--)
                    {
                        // The Contains check keeps each buff once, even if its name appears in
                        // several texts.
                        if (!relatedBuffs.Contains(buff) && !string.IsNullOrEmpty(textLib[i]) && !string.IsNullOrEmpty(buff.Name) && textLib[i].Contains(buff.Name))
                        {
                            cnt++;
                            if (cnt >= 5) break;
                            findNewBuff = true;
                            relatedBuffs.Add(buff);
                            textLib.Add(buff.Description);
                        }   
                    }
                    if (cnt >= 5) break;
                }
                if (cnt >= 5) break;
            }
            
            foreach (var buff in relatedBuffs)
            {
                // The parent flag keeps world position; the panel's final position is set below.
                var GObj = Instantiate(Resources.Load("UI/InfoText"), transform, true) as GameObject;
                var state = buff.Pic;
                if (!string.IsNullOrEmpty(state))
                {
                    // The leading spaces leave room for the icon placed over the panel's top-left
                    // corner; '@' in a description becomes a line break.
                    GObj.GetComponent<TextHeightController>().SetText(
                    (!string.IsNullOrEmpty(state) ? "   " : "")
                    + buff.Name + "\n"
                    + buff.Description?.Replace('@', '\n')
                    );
                    GObj.transform.Find("Icon").gameObject.SetActive(true);
                    GObj.transform.Find("Icon").GetComponent<SpriteRenderer>().sprite = ResHelper.GetAsset<Sprite>("Buffs/buff_" + state);
                    // The icon goes to the background quad's top-left corner, moved iconGap inward
                    // both ways (0.02 more downward) and 0.1 toward the camera so it draws over
                    // the quad.
                    GObj.transform.Find("Icon").position = GObj.transform.Find("Quad").GetComponent<SpriteRenderer>().bounds.center
                       + new Vector3(-GetQuadSize(GObj).x / 2f, GetQuadSize(GObj).y / 2f, 0)
                       + new Vector3(iconGap, -iconGap - 0.02f, -0.1f);
                }
                else
                {
                    GObj.GetComponent<TextHeightController>().SetText(
                    buff.Name + "\n"
                    + buff.Description?.Replace('@', '\n')
                    );
                    GObj.transform.Find("Icon").gameObject.SetActive(false);
                }
                // Since relatedBuffs holds no duplicates, IndexOf picks out the first panel, which
                // GetPos anchors to the collider.
                if (relatedBuffs.IndexOf(buff) == 0)
                {
                    GObj.transform.position = GetPos(GObj);
                }
                else
                {
                    // Each later panel sits under the previous one with centres half of both
                    // heights plus yGap apart; e.g. heights 1.0 and 0.6 give a drop of 0.8 + 0.07
                    // = 0.87.
                    GObj.transform.position = InfoObjs[InfoObjs.Count - 1].transform.position
                        + new Vector3(0, -(GetQuadSize(InfoObjs[InfoObjs.Count - 1]).y + GetQuadSize(GObj).y) / 2f - yGap, 0);
                }
                // Panels stay hidden until Update sees the mouse over the collider.
                GObj.SetActive(false);
                InfoObjs.Add(GObj);
            }

            // With no matching buffs there are no panels, so the description returns unhighlighted
            // and the special-item handling below, including removal of an existing
            // CellarDrunkController, is skipped.
            if (InfoObjs.Count == 0)
            {
                return description;
            }
            //如果文字到下边缘了就向上翻
            if (InfoObjs[^1].transform.position.y - GetQuadSize(InfoObjs[^1]).y / 2f < Camera.main.ViewportToWorldPoint(new Vector3(0, 0.05f, 0)).y)
            {
                // Mirrors each panel's y around the first panel's y (y' = 2*y0 - y) so the stack
                // grows upward from the same top panel; e.g. y0 = 1 and a panel at -2 moves to 4.
                // The first panel maps onto itself, so reading InfoObjs[0] inside the loop stays
                // consistent.
                foreach (var obj in InfoObjs)
                {
                    var newPos = obj.transform.position;
                    newPos.y = InfoObjs[0].transform.position.y * 2f - newPos.y;
                    obj.transform.position = newPos;
                }
            }

            // Only buffs named in the item's own description go to KeywordColor, longest name
            // first; buffs reached only through other buff descriptions get panels but no
            // highlight.
            foreach (var buff in relatedBuffs.Where(c => !string.IsNullOrEmpty(c.Name) && description.Contains(c.Name)).OrderByDescending(c => c.Name.Length))
            {
                description = DeckBuildingGame.StringHelper.KeywordColor(description, buff);
            }
            //是否有特殊棋子
            if((itemName ?? gameObject.name) == "听天由命")
            {
                // For three specific item names a CellarDrunkController is attached and given card
                // names with positions right of the first panel (2.7 or 4.7 units over, 0.8 down);
                // InfoObjs[0] exists here because the empty case returned earlier.
                gameObject.AddComponent<CellarDrunkController>();
                gameObject.GetComponent<CellarDrunkController>().RefreshCard("捡石头", InfoObjs[0].transform.position + new Vector3(2.7f, -0.8f, 0));
            }else if((itemName ?? gameObject.name) == "死亡标记"){
                gameObject.AddComponent<CellarDrunkController>();
                gameObject.GetComponent<CellarDrunkController>().RefreshCard("戳刺", InfoObjs[0].transform.position + new Vector3(2.7f, -0.8f, 0));
                gameObject.GetComponent<CellarDrunkController>().RefreshCard("标记戳刺", InfoObjs[0].transform.position + new Vector3(4.7f, -0.8f, 0));
            }else if((itemName ?? gameObject.name) == "五蛇酒"){
                gameObject.AddComponent<CellarDrunkController>();
                gameObject.GetComponent<CellarDrunkController>().RefreshCard("幻觉", InfoObjs[0].transform.position + new Vector3(2.7f, -0.8f, 0));
            }
            else if(gameObject.GetComponent<CellarDrunkController>() != null){
                // Any other item removes a controller left from an earlier refresh.
                Destroy(gameObject.GetComponent<CellarDrunkController>());
            }
            return description;
        }

        /// <summary>
        /// 展示文本
        /// </summary>
        public void ShowText()
        {
            if (InfoObjs == null) return;
            foreach (var obj in InfoObjs)
            {
                // Destroyed panels compare equal to null in Unity and are skipped.
                if (obj != null)
                    obj.SetActive(true);
            }
        }

        /// <summary>
        /// 隐藏文本
        /// </summary>
        public void HideText()
        {
            if (InfoObjs == null) return;
            foreach (var obj in InfoObjs)
            {
                if (obj != null)
                    obj.SetActive(false);
            }
        }

        /// <summary>
        /// World-space gaps: xGap between collider and first panel, yGap between stacked panels,
        /// iconGap inset of the icon from the panel corner.
        /// </summary>
        private readonly float xGap = 0.07f;
        private readonly float yGap = 0.07f;
        private readonly float iconGap = 0.32f;

        /// <summary>
        /// 取得当前文本背景大小
        /// </summary>
        /// <param name="obj">文本实例</param>
        public Vector3 GetQuadSize(GameObject obj)
        {
            // World-space bounds of the panel's Quad child, used for all layout math here.
            return obj.transform.Find("Quad").GetComponent<SpriteRenderer>().bounds.size;
        }

        public Vector3 GetPos(GameObject obj)
        {
            // Places the panel's centre so its left edge is xGap right of the collider's scaled
            // right edge and its top lines up with the collider's top; e.g. collider width 2 at
            // scale 1 and panel width 3 give an x offset of (2+3)/2 + 0.07 = 2.57.
            var pos = transform.position + GetComponent<BoxCollider>().center +
                new Vector3((GetComponent<BoxCollider>().size.x * transform.lossyScale.x + GetQuadSize(obj).x) / 2f + xGap,
                (GetComponent<BoxCollider>().size.y * transform.lossyScale.y - GetQuadSize(obj).y) / 2f, 0);
            // If IsRight is set or the panel's right edge would pass 95% of the viewport width,
            // the mirrored offset puts it on the collider's left instead.
            if (IsRight || (pos.x + GetQuadSize(obj).x / 2f) >= Camera.main.ViewportToWorldPoint(new Vector3(0.95f, 0, 0)).x)
            {
                pos = transform.position + GetComponent<BoxCollider>().center +
                    new Vector3(-(GetComponent<BoxCollider>().size.x * transform.lossyScale.x + GetQuadSize(obj).x) / 2f - xGap,
                    (GetComponent<BoxCollider>().size.y * transform.lossyScale.y - GetQuadSize(obj).y) / 2f, 0);
            }
            // Depth is fixed at -10 for codex items and -50 otherwise, overriding the computed z.
            pos.z = IsCodex ? -10 : -50;
            return pos;
        }
    }
}
