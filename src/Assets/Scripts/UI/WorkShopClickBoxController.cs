/*
 * A checkbox that raycasts from the mouse each frame, records in IsHovered whether the first hit
 * is the `collider` object, and on left-click there flips IsTicked and its Ticked indicator.
 * Enabling or disabling clears the hover.
 */
using UnityEngine;

namespace DeckBuildingGame
{
	public class WorkShopClickBoxController : MonoBehaviour
	{
		public bool IsTicked;

		public bool IsHovered;

        public GameObject Ticked;

        public GameObject collider;

		private void OnEnable()
		{
			IsHovered = false;
		}

		/// <summary>
		/// Keeps the Ticked object's visibility in step with IsTicked.
		/// </summary>
		public void SetTick(bool ticked)
		{
			IsTicked = ticked;
			Ticked.SetActive(IsTicked);
		}

		private void Update()
		{
			if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out var hitInfo))
			{
				if (hitInfo.collider.gameObject == collider)
				{
					if (!IsHovered)
					{
						IsHovered = true;
					}
					if (Input.GetKeyDown(KeyCode.Mouse0))
					{
						SetTick(!IsTicked);
					}
				}
				else if (IsHovered)
				{
					IsHovered = false;
				}
			}
			else
			{
				if (IsHovered)
					IsHovered = false;
			}
		}

        private void OnDisable()
        {
			IsHovered = false;
        }
    }
}
