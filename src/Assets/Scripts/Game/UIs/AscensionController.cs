/*
 * Shows and changes the ascension level of the hero selected on the main menu, with left and right
 * buttons that lower or raise it. When HeroIdx() returns -1 the level and its limit come from
 * dictionaries keyed by HeroId, otherwise from arrays indexed by HeroIdx(). Update reads gamepad
 * shoulder buttons or a mouse click, changes the stored level and calls Refresh with the matching
 * flag. Refresh turns each button's Glow child on or off, and Update only accepts a press while
 * that Glow is active, which keeps the level between 0 and the step count.
 */
using UnityEngine;
using UnityEngine.Assertions;
using TMPro;
using UnityEngine.InputSystem;

namespace DeckBuildingGame
{
    public class AscensionController : MonoBehaviour
    {
        public GameObject LeftBtn;
        public GameObject RightBtn;
        public TextMeshPro Level;
        public TextMeshPro Tooltip;

        /// <summary>
        /// Looks up the Ascension_ row whose id is the level as text, with level 0 mapped to id
        /// "100": level 3 reads row "3", level 0 reads row "100".
        /// </summary>
        public Ascension_ Config
        {
            get
            {
                int level = 0;
                // A missing dictionary entry leaves level at 0 and is added as 0, so later
                // indexing by HeroId in Update and Refresh finds a key.
                if (GameManager.Instance.HeroIdx() == -1)
                {
                    if (!GameManager.Instance.ModAscensionLevel.TryGetValue(GameManager.Instance.HeroId, out level))
                    {
                        Debug.Log("Cannot find AscensionLevel data of mod Hero " + GameManager.Instance.HeroId + " in save file and create new one");
                        GameManager.Instance.ModAscensionLevel[GameManager.Instance.HeroId] = 0;
                    }
                    if (level == 0)
                    {
                        level = 100;
                    }
                }
                else
                {
                    level = GameManager.Instance.AscensionLevels[GameManager.Instance.HeroIdx()] == 0 ? 100 : GameManager.Instance.AscensionLevels[GameManager.Instance.HeroIdx()];
                }
                return DataManager.Instance.Get<Ascension_>(level.ToString());
            }
        }

        void Start()
        {
         
        }

        void Update()
        {
            if (GameManager.Instance.ControllerInputMode)
            {
                if (MainMenuManager.Instance.selectedState == MainMenuManager.SelectedState.HeroSelected)
                {
                    // The Glow child doubles as the enabled flag, so a press on a button whose
                    // Glow Refresh turned off is ignored.
                    if (Gamepad.current.leftShoulder.wasPressedThisFrame && LeftBtn.transform.Find("Glow").gameObject.activeInHierarchy)
                    {                      
                        if (GameManager.Instance.HeroIdx() == -1)
                        {
                            GameManager.Instance.ModAscensionLevel[GameManager.Instance.HeroId] -= 1;
                            Refresh(true);
                        }
                        else
                        {
                            GameManager.Instance.AscensionLevels[GameManager.Instance.HeroIdx()] -= 1;
                            Refresh();
                        }
                    }

                    // Raising mirrors lowering, gated by the right button's Glow, which Refresh
                    // turns off once the level reaches the step count.
                    if (Gamepad.current.rightShoulder.wasPressedThisFrame && RightBtn.transform.Find("Glow").gameObject.activeInHierarchy)
                    {
                        if (GameManager.Instance.HeroIdx() == -1)
                        {
                            GameManager.Instance.ModAscensionLevel[GameManager.Instance.HeroId] += 1;
                            Refresh(true);
                        }
                        else
                        {
                            GameManager.Instance.AscensionLevels[GameManager.Instance.HeroIdx()] += 1;
                            Refresh();
                        }
                    }
                }
            }
            else
            {
                if (Input.GetKeyDown(KeyCode.Mouse0))
                {
                    RaycastHit hit;
                    // A click counts only when the raycast hits the collider GameManager has
                    // stored in LastHit.
                    if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hit) && GameManager.Instance.LastHit == hit.collider)
                    {
                        if (hit.collider.gameObject == LeftBtn && LeftBtn.transform.Find("Glow").gameObject.activeInHierarchy)
                        {
                            if (GameManager.Instance.HeroIdx() == -1)
                            {
                                GameManager.Instance.ModAscensionLevel[GameManager.Instance.HeroId] -= 1;
                                Refresh(true);
                                // Returning here keeps the index-based path below from running for
                                // a hero whose HeroIdx() is -1.
                                return;
                            }
                            GameManager.Instance.AscensionLevels[GameManager.Instance.HeroIdx()] -= 1;
                            Refresh();
                        }
                        if (hit.collider.gameObject == RightBtn && RightBtn.transform.Find("Glow").gameObject.activeInHierarchy)
                        {
                            if (GameManager.Instance.HeroIdx() == -1)
                            {
                                GameManager.Instance.ModAscensionLevel[GameManager.Instance.HeroId] += 1;
                                Refresh(true);
                                return;
                            }
                            GameManager.Instance.AscensionLevels[GameManager.Instance.HeroIdx()] += 1;
                            Refresh();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the panel from the stored level; useMod selects the HeroId-keyed dictionaries
        /// instead of the HeroIdx() arrays. With 5 steps and level 5 the left Glow is on and the
        /// right Glow off, so Update will accept only a decrease.
        /// </summary>
        public void Refresh(bool useMod = false)
        {
            Debug.Log(1);
            if(useMod)
            {
                Debug.Log(2+GameManager.Instance.HeroId);
                // A hero with zero steps has no levels to choose, so the whole Root panel is
                // hidden.
                if (GameManager.Instance.ModAscensionSteps[GameManager.Instance.HeroId] == 0)
                {
                    transform.Find("Root").gameObject.SetActive(false);
                }
                else
                {
                    transform.Find("Root").gameObject.SetActive(true);
                }
                LeftBtn.transform.Find("Glow").gameObject.SetActive(GameManager.Instance.ModAscensionLevel[GameManager.Instance.HeroId] > 0);
                RightBtn.transform.Find("Glow").gameObject.SetActive(GameManager.Instance.ModAscensionLevel[GameManager.Instance.HeroId] < GameManager.Instance.ModAscensionSteps[GameManager.Instance.HeroId]);
                // The label is the localized text for this key followed by the level number.
                Level.text = DataManager.GetTextForCurLangById("妖气值：") + GameManager.Instance.ModAscensionLevel[GameManager.Instance.HeroId].ToString(); ;
                // The tooltip shows the Config row's description only above level 0, so the row
                // that level 0 maps to is not shown here.
                if (GameManager.Instance.ModAscensionLevel[GameManager.Instance.HeroId] > 0)
                {
                    Tooltip.gameObject.SetActive(true);
                    Tooltip.text = Config.Description;
                }
                else
                {
                    Tooltip.gameObject.SetActive(false);
                }
                // Stops here so the index-based path does not run for a hero whose HeroIdx() is
                // -1.
                return;
            }
            Debug.Log(3);
            Debug.Log(GameManager.Instance.HeroIdx());
            if (GameManager.Instance.AscensionSteps[GameManager.Instance.HeroIdx()] == 0)
            {
                transform.Find("Root").gameObject.SetActive(false);
            }
            else
            {
                transform.Find("Root").gameObject.SetActive(true);
            }
            LeftBtn.transform.Find("Glow").gameObject.SetActive(GameManager.Instance.AscensionLevels[GameManager.Instance.HeroIdx()] > 0);
            RightBtn.transform.Find("Glow").gameObject.SetActive(GameManager.Instance.AscensionLevels[GameManager.Instance.HeroIdx()] < GameManager.Instance.AscensionSteps[GameManager.Instance.HeroIdx()]);
            Level.text = DataManager.GetTextForCurLangById("妖气值：") + GameManager.Instance.AscensionLevels[GameManager.Instance.HeroIdx()].ToString();
            if (GameManager.Instance.AscensionLevels[GameManager.Instance.HeroIdx()] > 0)
            {
                Tooltip.gameObject.SetActive(true);
                Tooltip.text = Config.Description;
            }
            else
            {
                Tooltip.gameObject.SetActive(false);
            }
        }
    }
}
