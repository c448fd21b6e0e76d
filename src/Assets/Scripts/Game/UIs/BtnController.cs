/*
 * Gives a world-space button hover and press feedback: while a raycast from the pointer hits this
 * object's BoxCollider its Glow child is shown, and with ClickToScale a mouse press shrinks it to
 * 95% of InitScale until release. Controller mode casts from Event.pos and mouse mode from
 * Input.mousePosition; the two branches are otherwise the same. OnDisable restores full scale and
 * hides the glow so the button comes back idle.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public class BtnController : MonoBehaviour
    {
        public Vector3 InitScale;
        public bool ClickToScale;

        private bool isPushedDown;
        private bool isGlowed;

        private void Awake()
        {
            // Overwrites any inspector value with the scale the object has at load, which ScaleTo
            // treats as 100%.
            InitScale = transform.localScale;
        }

        private void Update()
        {
            if (GameManager.Instance.ControllerInputMode)
            {
                RaycastHit hit;
                // The ray has to hit this object's own BoxCollider; a hit on any other collider
                // counts as not hovered.
                if (Physics.Raycast(Camera.main.ScreenPointToRay(Event.pos), out hit) && hit.collider == GetComponent<BoxCollider>())
                {
                    if (Input.GetKeyDown(KeyCode.Mouse0) && ClickToScale)
                    {
                        isPushedDown = true;
                        ScaleTo(0.95f);
                    }
                    if (transform.Find("Glow") != null)
                    {
                        transform.Find("Glow").gameObject.SetActive(true);
                        isGlowed = true;
                    }
                }
                else
                {
                    // isGlowed limits the Find and SetActive calls to the frame the pointer
                    // leaves.
                    if (isGlowed && transform.Find("Glow") != null)
                    {
                        transform.Find("Glow").gameObject.SetActive(false);
                        isGlowed = false;
                    }
                }

                // Releasing the mouse anywhere, not only over the button, restores full size.
                if (isPushedDown && Input.GetKeyUp(KeyCode.Mouse0) && ClickToScale)
                {
                    ScaleTo(1f);
                }
            }
            else
            {
                RaycastHit hit;
                if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hit) && hit.collider == GetComponent<BoxCollider>())
                {
                    if (Input.GetKeyDown(KeyCode.Mouse0) && ClickToScale)
                    {
                        isPushedDown = true;
                        ScaleTo(0.95f);
                    }
                    if (transform.Find("Glow") != null)
                    {
                        transform.Find("Glow").gameObject.SetActive(true);
                        isGlowed = true;
                    }
                }
                else
                {
                    if (isGlowed && transform.Find("Glow") != null)
                    {
                        transform.Find("Glow").gameObject.SetActive(false);
                        isGlowed = false;
                    }
                }

                if (isPushedDown && Input.GetKeyUp(KeyCode.Mouse0) && ClickToScale)
                {
                    ScaleTo(1f);
                }
            }
        }

        private void OnDisable()
        {
            ScaleTo(1f);
            if (isGlowed && transform.Find("Glow") != null)
            {
                transform.Find("Glow").gameObject.SetActive(false);
                isGlowed = false;
            }
        }

        /// <summary>
        /// Scales x and y relative to InitScale and forces z to 1: InitScale (2, 2, 1) with 0.95
        /// gives (1.9, 1.9, 1).
        /// </summary>
        public void ScaleTo(float scale)
        {
            transform.localScale = new Vector3(scale * InitScale.x, scale * InitScale.y, 1);
        }
    }
}
