/*
 * Gives a talent icon its feedback. Each frame a mouse raycast plays the Glow particles once as
 * the cursor enters the icon's collider, OnClick plays the Click particles, and SetEnabled(true)
 * hides the mask. Init must run before SetEnabled, because Init is what finds Mask.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public class TalentIconController : MonoBehaviour
    {
        private GameObject Mask;
        private bool isHovered;

        public bool IsEnabled;
        public void Init()
        {
            Mask = transform.Find("Mask").gameObject;
            IsEnabled = false;
            isHovered = false;
        }

        void Update()
        {
            // The glow plays only on the frame the hover begins, not on every frame the cursor
            // stays over the icon.
            if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out RaycastHit hit) && hit.collider.gameObject == gameObject)
            {
                if (!isHovered)
                {
                    isHovered = true;
                    OnHover();
                }
            }
            else
            {
                // Leaving resets the flag, so the next entry glows again.
                isHovered = false;
            }
        }

        public void OnHover()
        {
            transform.Find("Glow").GetComponent<ParticleSystem>().Play();
        }

        public void SetEnabled (bool isEnabled )
        {
            IsEnabled = isEnabled;
            // Passing false only stores the flag; it never shows the mask again.
            if (IsEnabled)
            {
                Mask.SetActive(false);

            }
        }

        public void OnClick()
        {
            transform.Find("Click").GetComponent<ParticleSystem>().Play();
        }
    }
}
