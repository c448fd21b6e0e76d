/*
 * Builds the display card for a talent or hex in a codex view. It instantiates the relic prefab at
 * the given position and fills the icon, frame, name, type, intro and description from Talent_ and
 * Hex_ data. It returns the Relic component it attaches to the hidden object, tagged with the
 * hero's id.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DeckBuildingGame
{
    public class Relic : MonoBehaviour
    {
        /// <summary>
        /// The object is returned inactive, so the caller must activate it. isRightSide is only
        /// forwarded to RelicTextController.
        /// </summary>
        public static Relic CreateForCodex(string id, GameObject relicPrefab, Vector3 endPos, Transform root, int heroIdx, bool isRightSide)
        {
            // Ids in the hero's invalid talent list are replaced by the placeholder id. That id
            // skips the Hex_ lookup, so the intro text stays empty and RefreshText is not called.
            if (StringHelper.GetInvalidTalentList(heroIdx).Contains(id))
            {
                id = "未解锁";
            }
            var config = DataManager.Instance.Get<Talent_>(id);
            var hexConfig = id == "未解锁" ? null : DataManager.Instance.Get<Hex_>(id);
            var hexGo = Instantiate(relicPrefab, endPos, Quaternion.identity, root);
            // Disabling Anim_MoveAround keeps the card at endPos with unit scale.
            hexGo.GetComponent<Anim_MoveAround>().enabled = false;
            hexGo.transform.localScale = Vector3.one;
            // A talent with a SkillID is treated as a power and takes its sprites from the Skills/
            // folder at 1.25 scale; any other talent uses TalentPics/ at 0.6 scale.
            bool isPower = !string.IsNullOrEmpty(config.SkillID);
            hexGo.name = id;
            hexGo.transform.Find("Icon").GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite((!isPower ? "TalentPics/" : "Skills/") + config.Pic);
            hexGo.transform.Find("IconFrame").GetComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>((!isPower ? "TalentPics/" : "Skills/") + "黑框");
            hexGo.transform.Find("IconFrame").gameObject.SetActive(true);
            if (isPower)
            {
                hexGo.transform.Find("Icon").localScale = new Vector3(1.25f, 1.25f, 1f);
                hexGo.transform.Find("IconFrame").localScale = new Vector3(1.25f, 1.25f, 1f);
            }
            else
            {
                hexGo.transform.Find("Icon").localScale = new Vector3(0.6f, 0.6f, 1f);
                hexGo.transform.Find("IconFrame").localScale = new Vector3(0.6f, 0.6f, 1f);
            }
            Managers.LanguageUtils.TextMeshChange(hexGo.transform.Find("Name").GetComponent<TextMeshPro>(),
                (hexConfig is { Tier: 2 } ? "<color=#FFE886>" : "") + config.Name);
            Managers.LanguageUtils.TextMeshChange(hexGo.transform.Find("TypeText").GetComponent<TextMeshPro>(),
                (isPower ? "主动" : "被动"));
            hexGo.transform.Find("TypeText").gameObject.SetActive(false);
            hexGo.transform.Find("TypeBgd").GetComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>("UI/文字底图");
            Managers.LanguageUtils.TextMeshChange(hexGo.transform.Find("Intro").GetComponent<TextMeshPro>(), hexConfig != null ? hexConfig.Intro : "");
            hexGo.transform.Find("Bgd").GetComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>("UI/选天赋底图1");
            hexGo.transform.Find("Glow").GetComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>("UI/选天赋底图1悬停");
            hexGo.transform.Find("Glow").gameObject.SetActive(false);
            if (hexConfig != null)
            {
                hexGo.GetComponent<RelicTextController>().RefreshText(hexConfig.id, true, isRightSide);
            }
            Managers.LanguageUtils.TextMeshChange(hexGo.transform.Find("Description").GetComponent<TextMeshPro>(), config.Description);
            hexGo.SetActive(false);
            // The Relic component is added only after the prefab is set up, and each call attaches
            // a new instance to its own new object.
            var relic = hexGo.AddComponent<Relic>();
            relic.heroColor = GameManager.HeroIdByIdx(heroIdx);
            return relic;
        }

        public string heroColor;
    }
}
