/*
 * Lights the "Glow" child while the mouse ray's nearest hit is this object's own collider, and
 * turns it off otherwise.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DeckBuildingGame
{
    public class HoverController : MonoBehaviour
    {
        private void Update()
        {
            // Any collider in front of this one takes the hit and turns the glow off.
            if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out var hit)
                && hit.collider.gameObject == gameObject)
            {
                transform.Find("Glow").gameObject.SetActive(true);
            }
            else
            {
                transform.Find("Glow").gameObject.SetActive(false);
            }
        }
    }
}
