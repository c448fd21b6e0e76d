/*
 * Runs the shop merchant. On start it switches music, plays an arrival effect and the greeting
 * animation. A click on the merchant, or the south button in controller mode, opens the cargo
 * panel, which is instantiated once and then re-activated. Both input paths link the panel to this
 * shop and to GameManager. A mouse hover, or in controller mode a random idle timer, replays
 * "xuanting" before "zhanli" loops again.
 */
using DG.Tweening;
using Spine.Unity;
using UnityEngine;
using DeckBuildingGame;
using UnityEngine.InputSystem;

namespace DeckBuildingGame
{
    public class Shop : MonoBehaviour
    {
        public GameObject ShopKeeper;
        /// <summary>
        /// Set at runtime on the first opening and reused on later ones.
        /// </summary>
        [HideInInspector]
        public GameObject Cargo;
        public bool IsHovered;
        private SkeletonAnimation skAnim;
        private float timer;
        private async void Start()
        {
            // The music stays unchanged when StageCnt is 4 or there is no RunManager.
            if (RunManager.Instance != null
                && RunManager.Instance.StageCnt != 4)
            {
                AudioManager.Instance.CutOff(GameManager.GetSystemData("音乐_商店"));
            }
            var pos = ShopKeeper.transform.position;
            skAnim = ShopKeeper.transform.Find("Spine").GetComponent<SkeletonAnimation>();
            IsHovered = false;
            // The effect sits 0.3 units nearer on z than the merchant, who appears 0.3 seconds
            // later. "zhaoshou" plays once, then "zhanli" loops.
            RunManager.Instance.AnimOnPoint("商人出现", pos + new Vector3(0, 0, -.3f));
            await TaskHelper.Wait(.3f);
            ShopKeeper.SetActive(true);
            skAnim.AnimationState.SetAnimation(0, "zhaoshou", false);
            ShopKeeper.GetComponent<DialogueViewController>().ShowDialogue(false, "商人来了");
            skAnim.AnimationState.AddAnimation(0, "zhanli", true, 0);
            // The first idle replay comes within 0 to 2 seconds; SetAnimation schedules later ones
            // 3 to 5 seconds apart.
            timer = Random.Range(0f, 2f);
        }

        private void Update()
        {
            if (GameManager.Instance.ControllerInputMode)
            {
                // Each press re-links the panel and adds a GamepadRef for the Y button found under
                // Root/Skip/Y, tagged "Cargo".
                if (Gamepad.current.buttonSouth.wasPressedThisFrame)
                {
                    if (Cargo == null)
                    {
                        Cargo = ResHelper.Instantiate("UnknownLevels/Cargo");
                        Cargo.transform.SetParent(this.transform);
                    }
                    else
                    {
                        Cargo.SetActive(true);
                    }
                    Cargo.GetComponent<Cargo>().Shop = this.gameObject;
                    GameManager.Instance.Cargo = Cargo;
                    GamepadRef gamepad = new GamepadRef();
                    gamepad.Button = Cargo.transform.Find("Root").Find("Skip").Find("Y");
                    gamepad.ButtonName = "Y";
                    gamepad.WhereUse = "Cargo";
                    GamepadManager.Instance.gamepadRefs.Add(gamepad);
                }


                // The idle timer runs only in controller mode; in mouse mode, hovering drives the
                // replay instead.
                timer -= Time.deltaTime;
                if (timer <= 0) SetAnimation();
            }
            else
            {
                if (Physics.Raycast(Camera.main!.ScreenPointToRay(Input.mousePosition), out var hit))
                {
                    // Only a hit on the merchant's Spine child counts. Any other hit, or no hit,
                    // clears IsHovered so the next hover can replay.
                    if (hit.collider.transform == ShopKeeper.transform.Find("Spine"))
                    {
                        if (Input.GetKeyDown(KeyCode.Mouse0))
                        {
                            if (Cargo == null)
                            {
                                Cargo = ResHelper.Instantiate("UnknownLevels/Cargo");
                                Cargo.transform.SetParent(this.transform);
                            }
                            else
                            {
                                Cargo.SetActive(true);
                            }
                            Cargo.GetComponent<Cargo>().Shop = this.gameObject;
                            GameManager.Instance.Cargo = Cargo;
                        }
                        // The hover replay starts once per entry, and not while "zhaoshou" or
                        // "xuanting" is the current animation.
                        if (!IsHovered && skAnim.AnimationName != "zhaoshou" && skAnim.AnimationName != "xuanting")
                        {
                            skAnim.AnimationState.SetAnimation(0, "xuanting", false);
                            skAnim.AnimationState.AddAnimation(0, "zhanli", true, 0);
                            IsHovered = true;
                        }
                    }
                    else
                    {
                        if (IsHovered == true)
                            IsHovered = false;
                    }
                }
                else
                {
                    if (IsHovered == true)
                        IsHovered = false;
                }
            }
        }

        private void SetAnimation()
        {
            skAnim.AnimationState.SetAnimation(0, "xuanting", false);
            skAnim.AnimationState.AddAnimation(0, "zhanli", true, 0);
            timer = Random.Range(3f, 5f);
        }
    }
}
