/*
 * Hover tooltip for an icon. RefreshText builds a hidden text object from the Resources prefab
 * UI/InfoText, holding the name and description of the Talent_ row. Update casts a ray from the
 * mouse each frame and shows the tooltip while the nearest hit is this object's BoxCollider and
 * IsValid is true; otherwise it hides it. The tooltip is a separate object, so disabling this
 * component hides it and destroying this component destroys it too.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    /// <summary>
    /// 鼠标悬浮在道具、丹药、心法图标上时显示它的名字和描述
    /// </summary>
    public class ItemTextController : MonoBehaviour
    {
        public GameObject InfoObj;
        /// <summary>
        /// 为false时不显示文字（如药水正在选择使用或丢弃时）
        /// </summary>
        public bool IsValid = true;
        private Vector3 offset;

        private void Update()
        {
            if (InfoObj == null) return;
            if (IsValid && Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out RaycastHit hit) && hit.collider == GetComponent<BoxCollider>())
            {
                ShowText();
            }
            else
            {
                HideText();
            }
        }

        private void OnDisable()
        {
            if (InfoObj != null)
                HideText();
        }

        private void OnDestroy()
        {
            ClearText();
        }

        public void ClearText()
        {
            if (InfoObj != null)
            {
                Destroy(InfoObj);
                InfoObj = null;
            }
        }

        /// <summary>
        /// 以物体名作为道具id刷新文字
        /// </summary>
        public void RefreshText()
        {
            RefreshText(gameObject.name);
        }

        /// <param name="itemId">Talent_的id</param>
        /// <param name="offset">文字相对图标的偏移（图标的本地坐标）</param>
        public void RefreshText(string itemId, Vector3 offset = default)
        {
            ClearText();
            this.offset = offset;
            var config = DataManager.Instance.Get<Talent_>(itemId);
            // An unknown id leaves InfoObj null, and Update then returns at once.
            if (config == null) return;
            InfoObj = Instantiate(Resources.Load("UI/InfoText")) as GameObject;
            // Each '@' in the description becomes a line break. The icon child of the prefab is
            // hidden, and the object starts inactive until the first hover.
            InfoObj.GetComponent<TextHeightController>().SetText(config.Name + "\n" + config.Description?.Replace('@', '\n'));
            InfoObj.transform.Find("Icon").gameObject.SetActive(false);
            InfoObj.SetActive(false);
        }

        public void ShowText()
        {
            // The offset is in the icon's local space. The world point is moved 1.8 units to the
            // right and placed at a fixed z of -50.
            var pos = transform.TransformPoint(offset) + new Vector3(1.8f, 0, 0);
            pos.z = -50;
            InfoObj.transform.position = pos;
            InfoObj.SetActive(true);
        }

        public void HideText()
        {
            InfoObj.SetActive(false);
        }
    }
}
