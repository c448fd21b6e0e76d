/*
 * Drives one settings checkbox that is toggled either with a gamepad or with the mouse. Hovering
 * scales Frame to 1.2 with DOTween, and leaving scales it back to 1. A toggle flips IsTicked,
 * reports it to SettingManager.GetDropBoxValue as 1 or 0 under ItemName, and shows or hides the
 * "Ticked" child. In controller mode, while settings are active, focus comes from
 * SettingManager.option instead of the mouse.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DeckBuildingGame
{
    public class ClickBoxController : MonoBehaviour
    {
        public string ItemName;
        public bool IsTicked;
        public bool IsHovered;
        public GameObject Frame;
        public GameObject Ticked;

        /// <summary>
        /// Stops any running scale tween and clears the hover flag. The scale itself stays wherever
        /// the tween stopped.
        /// </summary>
        private void OnEnable()
        {
            IsHovered = false;
            Frame.transform.DOKill();
        }

        private void Update()
        {
            // While settings are active in controller mode, the gamepad branch owns the box and
            // returns early, so the mouse raycast below never runs.
            if (GameManager.Instance.ControllerInputMode)
            {
                if (MainMenuManager.Instance.selectedState == MainMenuManager.SelectedState.SettingSelected
                    || GameManager.Instance.controllerState == GameManager.ControllerState.settingState)
                {
                    // SettingManager.option is the object that currently has gamepad focus; only
                    // that box reacts to the south button.
                    if (SettingManager.Instance.option == gameObject)
                    {
                        if (!IsHovered)
                        {
                            IsHovered = true;
                            // Killing the running tween first stops an enter tween and an exit
                            // tween from fighting over the scale.
                            Frame.transform.DOKill();
                            Frame.transform.DOScale(new Vector3(1.2f, 1.2f, 1f), 0.1f);
                        }

                        if (Gamepad.current.buttonSouth.wasPressedThisFrame)
                        {
                            IsTicked = !IsTicked;
                            SettingManager.Instance.GetDropBoxValue(ItemName, IsTicked ? 1 : 0);
                            transform.Find("Ticked").gameObject.SetActive(IsTicked);
                        }
                        return;
                    }

                    // Focus has moved to another option, so this box drops its hover state.
                    if (IsHovered)
                    {
                        IsHovered = false;
                        Frame.transform.DOKill();
                        Frame.transform.DOScale(Vector3.one, 0.1f);
                    }
                    return;
                }
            }

            RaycastHit hit;
            // Physics.Raycast only hits 3D colliders, so the box needs a Collider, and only the
            // first hit counts.
            if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hit))
            {
                if (hit.collider.gameObject == gameObject)
                {
                    if (!IsHovered)
                    {
                        IsHovered = true;
                        Frame.transform.DOKill();
                        Frame.transform.DOScale(new Vector3(1.2f, 1.2f, 1f), 0.1f);
                    }

                    // Mouse clicks use the legacy Input API, while the gamepad branch uses the
                    // Input System's Gamepad.current.
                    if (Input.GetKeyDown(KeyCode.Mouse0))
                    {
                        IsTicked = !IsTicked;
                        SettingManager.Instance.GetDropBoxValue(ItemName, IsTicked ? 1 : 0);
                        transform.Find("Ticked").gameObject.SetActive(IsTicked);
                    }
                }
                else if (IsHovered)
                {
                    IsHovered = false;
                    Frame.transform.DOKill();
                    Frame.transform.DOScale(Vector3.one, 0.1f);
                }
            }
            else if (IsHovered)
            {
                IsHovered = false;
                Frame.transform.DOKill();
                Frame.transform.DOScale(Vector3.one, 0.1f);
            }
        }

        private void OnDisable()
        {
            IsHovered = false;
            Frame.transform.DOKill();
        }
    }
}
