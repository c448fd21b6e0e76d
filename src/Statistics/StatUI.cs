/*
 * Drives one achievement cell on the statistics screen. Init fills the tooltip text, loads the
 * achieved and locked sprites from Resources, shows only the one matching unlocked, and hides the
 * tooltip. Unity's mouse callbacks then show the tooltip on hover and hide it on exit.
 */
using DeckBuildingGame;
using UnityEngine;

namespace DeckBuildingGame {

public class StatUIAchievementManager : MonoBehaviour
{
    [SerializeField] private TMPro.TextMeshPro textTooltip;
    [SerializeField] private SpriteRenderer spriteAchievement;
    [SerializeField] private SpriteRenderer spriteAchievementLocked;
    [SerializeField] private GameObject objTooltip;

    public void Init(Achievement_ achievement, bool unlocked, bool rightEnd)
    {
        textTooltip.text = achievement.Name + '\n' + achievement.Description;
        spriteAchievement.sprite = Resources.Load<Sprite>("UI/Achivement/" + achievement.TextureAchieved);
        spriteAchievementLocked.sprite = Resources.Load<Sprite>("UI/Achivement/" + achievement.TextureLocked);
        spriteAchievement.gameObject.SetActive(unlocked);
        spriteAchievementLocked.gameObject.SetActive(!unlocked);
        objTooltip.SetActive(false);
        // Only right-end cells are repositioned: the tooltip's local y becomes -2.62 while x and z
        // stay unchanged.
        if (!rightEnd)
            return;
        var position = this.objTooltip.transform.localPosition;
        position.y = -2.62f;
        this.objTooltip.transform.localPosition = position;
    }

    private void OnMouseEnter()
    {
        this.objTooltip.SetActive(true);
    }

    private void OnMouseExit()
    {
        this.objTooltip.SetActive(false);
    }
}
}
