/*
 * Swaps class-specific art onto this object's hierarchy for the class named by className. SetClass
 * first re-skins child sprites whose sprite name contains the "侍卫" token, loading replacements
 * from dir. It then replaces the end-turn and skill-button effect children under "Right" with
 * prefabs loaded from Resources for that class. The prefab pass runs only for the other four
 * listed class names.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public class ClassSpriteController : MonoBehaviour
{
    public void  SetClass(string dir, string className)
    {


        // Passing true includes inactive children, so parts hidden at the time are re-skinned too.
        SpriteRenderer[] renders = GetComponentsInChildren<SpriteRenderer>(true);

        foreach (SpriteRenderer render in renders)
        {
            if (render.sprite != null && render.sprite.name.Contains("侍卫"))
            {
                // Only the token is replaced, e.g. a sprite named "技能侍卫" with className "巫女" loads
                // dir + "/技能巫女".
                string spriteId = render.sprite.name.Replace("侍卫", className);

                render.sprite = ResHelper.GetSkillSprite(dir + "/" + spriteId);
            }
        }


        // This fallback runs after the sprite pass, so an unlisted name was already used for the
        // sprite ids above; here it only turns the prefab swap off.
        if (className != "侍卫" && className != "龙妹" && className != "巫女" && className != "道士" && className != "盗贼")
        {
            className = "侍卫";
        }
            
        if(transform.Find("Right") != null)
        {
            for (int i = 0; i < transform.Find("Right").childCount; i++)
            {
                Transform child = transform.Find("Right").GetChild(i);
                
                if (child.name == "EndTurn" && className != "侍卫")
                {
                    Destroy(child.Find("EndTurnGlow").gameObject);
                    GameObject glow = Instantiate(Resources.Load("UI(Class)/" + className + "回合结束光"), child) as GameObject;
                    // New instances take the old child names so later Find calls by name still
                    // locate them.
                    glow.name = "EndTurnGlow";
                    glow.SetActive(false);


                    Destroy(child.Find("EndTurnClick").gameObject);
                    GameObject click = Instantiate(Resources.Load("UI(Class)/" + className + "回合结束点击"), child) as GameObject;
                    click.name = "EndTurnClick";
                    click.SetActive(false);

                }



                if (child.name.Contains("SkillBtn") && className != "侍卫")
                {
                    Destroy(child.Find("Black").gameObject);
                    GameObject black = Instantiate(Resources.Load("UI(Class)/" + className + "技能点击"), child) as GameObject;
                    black.name = "Black";
                    black.SetActive(false);

                    Destroy(child.Find("Click").gameObject);
                    // This prefab comes from the TalentUI folder, and unlike the others it is left
                    // active.
                    GameObject click = Instantiate(Resources.Load("TalentUI/" + "主动技能" + className + "菱形点击"), child) as GameObject;
                    click.name = "Click";

                }
            }
        }

    }
}
}
