/*
 * Every frame, sets the button to 1.1 times the scale recorded in Awake while it is selected, and
 * back to that scale otherwise; OnDisable also restores it. In controller mode, selected means it
 * is the main menu's current button while the menu has focus; otherwise it means the mouse ray
 * hits this object's collider.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    /// <summary>
    /// 主菜单的文字按钮：鼠标悬浮或手柄选中时放大；禁用时（如没有存档时的继续游戏）不响应
    /// </summary>
    public class MenuBtnController : MonoBehaviour
    {
        private Vector3 initScale;

        private void Awake()
        {
            initScale = transform.localScale;
        }

        private void Update()
        {
            bool selected;
            if (GameManager.Instance.ControllerInputMode)
            {
                var menu = MainMenuManager.Instance;
                // menuIndex must be a valid index into MenuButtons, or the lookup throws.
                selected = menu != null && menu.selectedState == MainMenuManager.SelectedState.MenuSelected
                    && menu.MenuButtons[menu.menuIndex] == gameObject;
            }
            else
            {
                // Physics.Raycast needs a 3D collider on this object, and only the first hit
                // counts, so a collider in front of the button blocks it.
                selected = Camera.main != null && Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out RaycastHit hit)
                    && hit.collider.gameObject == gameObject;
            }
            transform.localScale = selected ? initScale * 1.1f : initScale;
        }

        private void OnDisable()
        {
            transform.localScale = initScale;
        }
    }
}
