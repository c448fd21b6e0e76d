/*
 * Runs three volume sliders (Main, Music, Sfx) that can be driven by a gamepad or dragged with the
 * mouse. Every change goes through SetVolumn, which turns a local x position into a 0-1 ratio and
 * updates the cursor, the number text, the bar sprite and SettingManager. The gamepad path reads
 * the current value back from that number text. Awake fills the bars from SettingManager's stored
 * ratios, and the Bars list is used only to toggle each bar's highlight.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using static UnityEngine.InputSystem.Controls.AxisControl;


namespace DeckBuildingGame
{
    public class VolumnController : MonoBehaviour
    {
        public Transform MainBar;
        public Transform MusicBar;
        public Transform SfxBar;
        public List<Transform> Bars = new List<Transform>();
        public AudioMixer MainMixer;
        /// <summary>
        /// Holds the bar being dragged with the mouse. It is set when a press lands on a bar's
        /// "Capsule" child and cleared on release or on disable.
        /// </summary>
        Transform OnHover;

        float lastInputTime;

        void Awake()
        {
            OnHover = null;
            // Maps each stored ratio to a cursor position. SetVolumn then writes the ratio back to
            // SettingManager and fills NumText, which the gamepad handlers later parse.
            SetVolumn(MainBar, RatioToLocalPos(MainBar, SettingManager.Instance.MainVolumnRatio), "Main");
            SetVolumn(MusicBar, RatioToLocalPos(MusicBar, SettingManager.Instance.MusicVolumnRatio), "Music");
            SetVolumn(SfxBar, RatioToLocalPos(SfxBar, SettingManager.Instance.SfxVolumnRatio), "Sfx");
            Bars.Add(MainBar);
            Bars.Add(MusicBar);
            Bars.Add(SfxBar);
        }

        void Update()
        {

            if (GameManager.Instance.ControllerInputMode &&
                ( MainMenuManager.Instance.selectedState == MainMenuManager.SelectedState.SettingSelected
                || GameManager.Instance.controllerState == GameManager.ControllerState.settingState))
            {
                foreach (var bar in Bars)
                { 
                    bar.Find("light").gameObject.SetActive(SettingManager.Instance.option == bar.gameObject);
                }

				if (SettingManager.Instance.option != null &&
                    ( SettingManager.Instance.option == MainBar.gameObject
                    || SettingManager.Instance.option == MusicBar.gameObject
                    || SettingManager.Instance.option == SfxBar.gameObject))
				{
					Transform bar;
                    string curName;
                    if (SettingManager.Instance.option == MainBar.gameObject)
					{
						bar = MainBar;
						curName = "Main";
					}
					else if (SettingManager.Instance.option == MusicBar.gameObject)
					{
						bar = MusicBar;
						curName = "Music";
					}
                    else
                    {
						bar = SfxBar;
						curName = "Sfx";
					}

                    // South starts editing the selected bar and shows its cursor. Adjustments
                    // apply only while VolumeUsed is set, and East ends editing.
                    if (Gamepad.current.buttonSouth.wasPressedThisFrame) //use
					{
						SettingManager.Instance.VolumeUsed = true;
						bar.Find("Cursor").gameObject.SetActive(true);
					}

                    if (SettingManager.Instance.VolumeUsed)
                    {
                        ControllerRightStickPressed(bar, curName);
						ControllerDpadPressed(bar, curName);

                        if (Gamepad.current.buttonEast.wasPressedThisFrame) //back
						{
							SettingManager.Instance.VolumeUsed = false;
							bar.Find("Cursor").gameObject.SetActive(false);
						}
					}
				}
			}
            else if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out var hitInfo))
            {
                if (Input.GetKeyDown(KeyCode.Mouse0))
                {
                    // Transform.Find with a plain name searches direct children only, so the
                    // parent of the hit Capsule is the bar itself.
                    if (hitInfo.collider.transform == MainBar.Find("Capsule") || hitInfo.collider.transform == MusicBar.Find("Capsule") || hitInfo.collider.transform == SfxBar.Find("Capsule"))
                    {
                        OnHover = hitInfo.collider.transform.parent;
                    }
                }
                if (Input.GetKey(KeyCode.Mouse0))
                {
                    if (OnHover != null)
                    {
                        Vector3 worldPos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
                        // Only the pointer's x in the bar's local space is used, and SetVolumn
                        // clamps it to the bar's ends.
                        this.SetVolumn(OnHover, OnHover.InverseTransformPoint(worldPos).x, OnHover == MainBar ? "Main" : OnHover == MusicBar ? "Music" : "Sfx");
                    }

                }
                if (Input.GetKeyUp(KeyCode.Mouse0))
                {
                    if (OnHover != null)
                    {
                        Vector3 worldPos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
                        this.SetVolumn(OnHover, OnHover.InverseTransformPoint(worldPos).x, OnHover == MainBar ? "Main" : OnHover == MusicBar ? "Music" : "Sfx");
                        OnHover = null;

                    }
                }
            }
            // Clears the drag even when the button is released off every collider, where the
            // branch above does not run.
            if (Input.GetKeyUp(KeyCode.Mouse0))
            {
                OnHover = null;
            }
        }

        void ControllerRightStickPressed(Transform bar, string barName)
        {
            float rightStickValueX = Gamepad.current.rightStick.x.ReadValue();
            // Each frame adds the stick's x to the displayed integer, so small deflections are
            // lost to rounding: 40 plus 0.3 gives 40.3, which SetVolumn shows as 40 again, while
            // 0.6 gives 41.
            float ratio = Mathf.Clamp(int.Parse(bar.Find("NumText").GetComponent<TextMeshPro>().text) * 1f + rightStickValueX, 0, 100) / 100;
            SetVolumn(bar, RatioToLocalPos(bar, ratio), barName);
        }

        void ControllerDpadPressed(Transform bar, string barName)
        {
			if (Gamepad.current.dpad.left.wasPressedThisFrame)
            {
				int valuePre = int.Parse(bar.Find("NumText").GetComponent<TextMeshPro>().text) - 5;
				// Only the upper end is capped here. A negative result, such as 3 - 5 = -2, maps
				// to a point left of BarHead, which SetVolumn clamps to 0.
				float ratio = Mathf.Min(1, valuePre / 100f);
                SetVolumn(bar, RatioToLocalPos(bar, ratio), barName);
            }
            else if (Gamepad.current.dpad.right.wasPressedThisFrame)
			{
                int valuePre = int.Parse(bar.Find("NumText").GetComponent<TextMeshPro>().text) + 5;
                float ratio = Mathf.Min(1, valuePre / 100f);
                SetVolumn(bar, RatioToLocalPos(bar, ratio), barName);
            }
		}

		/// <summary>
		/// Drops any drag in progress so that re-enabling the slider does not resume it.
		/// </summary>
		private void OnDisable()
		{
			OnHover = null;
		}

		public void SetVolumn(Transform barTransform, float localX, string groupName)// convert pos to volumn
        {
            // Limits the position to the span between the BarHead and BarTail markers and takes
            // the ratio from it. For example, head -1.4, tail 1.4 and x 0 give 0.5, the text "50"
            // and a bar 1.4 wide.
            localX = Mathf.Clamp(localX, barTransform.Find("BarHead").localPosition.x, barTransform.Find("BarTail").localPosition.x);
            var cursorPos = barTransform.Find("Cursor").localPosition;
            cursorPos.x = localX;
            barTransform.Find("Cursor").localPosition = cursorPos;
            float ratio = (localX - barTransform.Find("BarHead").localPosition.x) / (barTransform.Find("BarTail").localPosition.x - barTransform.Find("BarHead").localPosition.x);
            barTransform.Find("NumText").GetComponent<TextMeshPro>().text = Mathf.RoundToInt(ratio * 100).ToString();
            var barSprite = barTransform.Find("Bar").GetComponent<SpriteRenderer>();
            var originSize = barSprite.size;
            barSprite.size = new Vector2(ratio * 2.8f, originSize.y);
            // Moves the sprite by half the change in width, so a bar that resizes about its centre
            // keeps its left end fixed; growing from 1.4 to 2.8 shifts it 0.7 to the right.
            barSprite.transform.localPosition += new Vector3((barSprite.size.x - originSize.x) / 2, 0, 0);
            SettingManager.Instance.SetVolumn(groupName, ratio, false);
        }

        /// <summary>
        /// Reverses the ratio mapping in SetVolumn: with head -1.4 and tail 1.4, a ratio of 0.25
        /// gives -0.7.
        /// </summary>
        public float RatioToLocalPos(Transform barTransform, float ratio)
        {
            return (barTransform.Find("BarTail").localPosition.x - barTransform.Find("BarHead").localPosition.x) * ratio + barTransform.Find("BarHead").localPosition.x;
        }

    }

}
