/*
 * Hides or shows a list of PlayerInfo panels from a pair of buttons, keeping just one of the close
 * and open buttons visible.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DeckBuildingGame
{
    /// <summary>
    /// Add this to default button object.
    /// </summary>
    public class ButtonController : MonoBehaviour
    {
        public GameObject CloseBtn;
        public GameObject OpenBtn;
        public List<PlayerInfo> PlayerInfos;
        /// <summary>
        /// Hides every panel, whatever its contents.
        /// </summary>
        public void OnClickClosePlayerInfos()
        {
            CloseBtn.SetActive(false);
            foreach (var i in PlayerInfos)
            {
                i.gameObject.SetActive(false);
            }
            OpenBtn.SetActive(true);
        }
        public void OnClickOpenPlayerInfos()
        {
            CloseBtn.SetActive(true);
            foreach (var i in PlayerInfos)
            {
                // Only panels whose icon has a sprite are reopened, so empty slots stay hidden.
                if (i.icon.sprite != null)
                {
                    i.gameObject.SetActive(true);
                }
            }
            OpenBtn.SetActive(false);
        }
    }
}
