/*
 * Sizes a speech bubble to fit its text. SetText writes the string into the child TextMeshPro,
 * stretches the frame sprite to the padded text bounds, and shifts the frame and text so the
 * bubble grows out from one edge.
 */
using UnityEngine;
using TMPro;
using Managers;

namespace DeckBuildingGame
{
    public class DialogueTextController : MonoBehaviour
    {

        private void Awake()
        {

        }

        public void SetText(string content, bool isAlly)
        {
            var text = transform.Find("Text").GetComponent<TextMeshPro>();
            var frame = transform.Find("Bgd").Find("Frame");

            LanguageUtils.TextMeshChange(text, content);
            // Forcing the mesh rebuild makes textBounds and textInfo.lineCount describe the new
            // string rather than the previous one.
            text.ForceMeshUpdate(true);
            var textSize = text.textBounds.size;
            var originalSize = frame.GetComponent<SpriteRenderer>().size;
            // Sprite size is in the frame's local units, so the padded bounds are divided by its
            // scale: text 2 wide at scale 0.5 gives (2 + 0.66) / 0.5 = 5.32.
            var targetSize = new Vector2((textSize.x + 0.66f) / frame.localScale.x, (textSize.y + 0.27f) / frame.localScale.y);
            frame.GetComponent<SpriteRenderer>().size = targetSize;
            // Moving by half the growth keeps the opposite edge of the frame in place.
            frame.transform.localPosition += new Vector3((targetSize.x - originalSize.x) * frame.localScale.x * 0.5f, (targetSize.y - originalSize.y) * frame.localScale.y * 0.5f);
            if (!isAlly) text.transform.localPosition -= new Vector3((targetSize.x - originalSize.x) * frame.localScale.x, 0);
            Debug.Log(string.Format("preferredHeight: {0}  {1}", text.preferredHeight, text.textInfo.lineCount));
            //固定MARGIN_VERTICAL调整
            text.transform.localPosition += new Vector3(0, (text.textInfo.lineCount - 1) * text.rectTransform.sizeDelta.y);
        }

    }
}
