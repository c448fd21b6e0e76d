/*
 * Shows a timed speech bubble for a character. ShowDialogue picks one Dialogue_ row whose Timing
 * equals the given key, using PseudoRandomHelper over the rows' Prob values. It then sizes the
 * bubble and pops it in, then starts TypeDialogue and HideDialogue without awaiting them.
 * DialogueCnt works as a generation number: each shown dialogue increments it, and both background
 * methods stop once a newer dialogue has started, so stale typing or fading never touches the new
 * bubble.
 */
using System.Threading.Tasks;
using UnityEngine;
using DG.Tweening;
using TMPro;
using System.Linq;
using System;

namespace DeckBuildingGame
{
    public class DialogueViewController : MonoBehaviour
    {
        public int DialogueCnt;
        public bool FaceRight;

        private void Awake()
        {
            DialogueCnt = 0;
            // The bubble is mirrored once at startup by negating its x position and flipping only
            // the background, so the text is not mirrored.
            if (!FaceRight)
            {
                var pos = transform.Find("Dialogue").localPosition;
                transform.Find("Dialogue").localPosition = new Vector3(-pos.x, pos.y, 0);
                transform.Find("Dialogue").Find("Bgd").localScale = new Vector3(-1, 1, 0);
            }
        }

        public async Task ShowDialogue(bool faceRight, string content = "")
        {
            // An empty key leaves DialogueCnt unchanged, so any bubble already running keeps
            // going.
            if (string.IsNullOrEmpty(content)) return;

            var dialogues = DataManager.Instance.GetAll<Dialogue_>().Where(d => d.Timing == content).ToList();
            var prob = new PseudoRandomHelper(dialogues.Select(d => d.Prob).ToList());
            var finalContent = dialogues[prob.GetRandom()].Text;

            DialogueCnt++;
            transform.Find("Dialogue").gameObject.SetActive(true);
            // Stops any running tween and restores full scale, so the bubble is measured at its
            // real size.
            transform.Find("Dialogue").DOKill();
            transform.Find("Dialogue").localScale = Vector3.one;
            var pos = transform.Find("Dialogue/Text").GetComponent<TextMeshPro>().transform.localPosition;
            // SetText adds a line-count offset to the text's current y, so without this reset the
            // offsets would pile up across calls.
            pos.y = 0.1f;
            transform.Find("Dialogue/Text").GetComponent<TextMeshPro>().transform.localPosition = pos;
            transform.Find("Dialogue").GetComponent<DialogueTextController>().SetText(finalContent, faceRight);

            transform.Find("Dialogue").Find("Text").gameObject.SetActive(false);

            float initialScaleY = 0.1f;//起始缩放比例
            float typingTime = 0.1f;//文本显示用时
            float duration = 1.2f;//对话框消失用时
            // From() grows the bubble from 0.1 up to its current scale of one over initialScaleY
            // seconds.
            transform.Find("Dialogue").DOScale(0.1f, initialScaleY).From();
            // With typingTime 0.1 and a 10-character line, each step waits min(0.03, 0.01) = 0.01
            // s.
            TypeDialogue(DialogueCnt, finalContent, initialScaleY, typingTime);
            HideDialogue(DialogueCnt, duration);

            // Callers resume after 0.4 s, while the fade still starts at 1.2 s.
            await TaskHelper.Wait(0.4f);

        }

        public async void HideDialogue(int no, float delay)
        {
            await TaskHelper.Wait(delay);
            // Unity's overloaded null check also catches a destroyed component.
            if (this == null || DialogueCnt > no || transform == null) return;
            transform.Find("Dialogue").GetComponent<Anim_FadeOut>().FadeOut(true);
        }

        public async void TypeDialogue(int no, string content, float delay, float duration)
        {
            Debug.Log(string.Format("{0}, {1}, {2}, {3}", no, content, delay, duration));
            await TaskHelper.Wait(delay);
            if (DialogueCnt > no || transform == null) return;
            string curText = "";
            transform.Find("Dialogue").Find("Text").gameObject.SetActive(true);
            for (int i = 0; i < content.Length; i++)
            {
                if (DialogueCnt > no || transform == null) return;
                curText += content[i];
                transform.Find("Dialogue").Find("Text").GetComponent<TextMeshPro>().text = curText;
                Debug.Log(content.Length);
                Debug.Log(curText);
                await TaskHelper.Wait(Mathf.Min(0.03f, duration / content.Length));
            }
        }

    }
}
