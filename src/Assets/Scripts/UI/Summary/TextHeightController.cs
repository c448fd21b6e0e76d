/*
 * Lays out a text panel. SetText splits the content into lines, styles the first line as a title
 * (with optional extra info), and prefixes every later line with an alignment that depends on the
 * current language. It then forces a TextMeshPro mesh update to measure the laid-out text and sets
 * the height of the Quad sprite from that measurement. Story text also gets a top margin chosen by
 * its line count, and its quad only grows.
 */
using Managers;
using TMPro;
using UnityEngine;

namespace DeckBuildingGame
{
    public class TextHeightController : MonoBehaviour
    {
        public void SetText(string content, string extraInfo = null,bool needExpand=false,bool isStory = false)
        {
            TextMeshPro tmp = transform.Find("Text").GetComponent<TextMeshPro>();
            Transform quad = transform.Find("Quad");

            // Only the first line is restyled; the other lines pass through unchanged apart from
            // the alignment prefix.
            string[] texts = content.Split('\n');
            if (!isStory)
            {
                if (string.IsNullOrEmpty(extraInfo))
                {
                    texts[0] = "<size=130%><color=#ffe79c>" + texts[0] + "<size=100%></color><line-height=100%>";
                }
                else
                {
                    // The -14% line height pulls the following right-aligned grey extraInfo line
                    // up toward the title.
                    texts[0] = "<align=left><size=130%><color=#ffe79c>" + texts[0] + "<size=100%></color><line-height=-14%>\n<align=right><color=#CCCCCC>" + extraInfo + "</color><line-height=120%>";
                }
            }
            else
            {
                    if (!string.IsNullOrEmpty(extraInfo))
                    {
                        texts[0] = texts[0] +"\n<align=right><color=#CCCCCC>" + extraInfo + "</color>";
                    }
            }

            content = "";
            int index = 0;
            // Left alignment for English, Russian, German, French and Spanish; justified for the
            // other listed languages and for any unlisted value.
            string align = (GameManager.Instance.CurLanguage == GameManager.Language.中文) ? "<align=justified>" :
           (GameManager.Instance.CurLanguage == GameManager.Language.英语) ? "<align=left>" :
            (GameManager.Instance.CurLanguage == GameManager.Language.繁体中文) ? "<align=justified>" :
            (GameManager.Instance.CurLanguage == GameManager.Language.日语) ? "<align=justified>" :
            (GameManager.Instance.CurLanguage == GameManager.Language.韩语) ? "<align=justified>" :
             (GameManager.Instance.CurLanguage == GameManager.Language.俄语) ? "<align=left>" :
              (GameManager.Instance.CurLanguage == GameManager.Language.德语) ? "<align=left>" :
               (GameManager.Instance.CurLanguage == GameManager.Language.法语) ? "<align=left>" :
                (GameManager.Instance.CurLanguage == GameManager.Language.西班牙语) ? "<align=left>" : "<align=justified>";
            foreach (string text in texts)
            {
                // Rejoins the lines and tags each line after the first. For example, "A\nB"
                // becomes "A" + "\n<align=…><line-height=100%>B", so the title keeps its own tags.
                content += ((index == 0) ? "" : "\n" + align + "<line-height=100%>") + text;
                index++;
            }

            // Triples the text box width for every language except 中文 when needExpand is set.
            if (needExpand&&GameManager.Instance.CurLanguage!=GameManager.Language.中文)
            {
                Vector2 sizeDelta = tmp.rectTransform.sizeDelta;
                sizeDelta.x = sizeDelta.x * 3.0f  ;          
                tmp.rectTransform.sizeDelta = sizeDelta;
            }

            LanguageUtils.TextMeshChange(tmp, content);
            // Forces the layout so textBounds and lineCount reflect the new content. The measured
            // height plus 0.3 padding is used for the quad.
            tmp.ForceMeshUpdate(true, false);
            float height = tmp.textBounds.size.y + 0.3f;

            Vector2 quadSize = quad.GetComponent<SpriteRenderer>().size;
            if (isStory)
            {
                int lineCnt = tmp.textInfo.lineCount;
                switch (lineCnt)
                {
                    case 1:
                        {
                            var tempMargin = tmp.margin;
                            tempMargin.y = -0.4f;
                            tmp.margin = tempMargin;
                            break; 
                        }
                    case 2:
                        {
                            var tempMargin = tmp.margin;
                            tempMargin.y = -0.2f;
                            tmp.margin = tempMargin;
                            break;
                          
                        }

                    case 3:
                        {
                            var tempMargin = tmp.margin;
                            tempMargin.y = 0.1f;
                            tmp.margin = tempMargin;
                            break;
                            
                        }
                    default:
                        break;
                }
                // In story mode the quad only grows to fit the text and never shrinks below its
                // current height.
                quadSize.y = height > quadSize.y ? height : quadSize.y;
            }
            else
            {
                // Outside story mode the quad always matches the measured text height exactly.
                quadSize.y = height;
            }
            quad.GetComponent<SpriteRenderer>().size = quadSize;

        }
    }
}
