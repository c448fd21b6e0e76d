/*
 * Drives the "_Tint" colour and "_Dissolve" vector shader properties of the attached
 * MeshRenderer's materials with linear DOTween tweens. It can set alpha at once, fade it over
 * time, or darken each material while sliding a dissolve band across it. Each material gets its
 * own independent tween.
 */
using DG.Tweening;
using UnityEngine;

namespace DeckBuildingGame
{
    public class TintController : MonoBehaviour
    {
        public void SetAlpha(float alpha)
        {
            foreach (var mat in GetComponent<MeshRenderer>().materials)
            {
                var color = mat.GetColor("_Tint");
                color.a = alpha;
                mat.SetColor("_Tint", color);
            }
        }

        /// <summary>
        /// delay is the time a full 0-to-1 alpha change would take, so the tween length scales with
        /// the distance: with delay 2, fading from 0.2 to 1 takes 0.8 / 0.5 = 1.6 seconds.
        /// </summary>
        public void FadeTo(float alpha, float delay)
        {
            float speed = 1f / delay;
            foreach (var mat in GetComponent<MeshRenderer>().materials)
            {
                var startAlpha = mat.GetColor("_Tint").a;
                DOTween.To(() => startAlpha, (curAlpha) =>
                {
                    // Re-reads the colour on each step so that only alpha changes and the RGB
                    // already on the material is kept.
                    var color = mat.GetColor("_Tint");
                    color.a = curAlpha;
                    mat.SetColor("_Tint", color);
                }, alpha, Mathf.Abs(alpha - startAlpha) / speed).SetEase(Ease.Linear);
            }
        }

        public void Dissolve(float delay, bool isHydra = false)
        {
            float speed = 1f / delay;
            if (isHydra)
            {
                // sharedMaterials are the material assets themselves, so changes made here show on
                // every renderer that uses them; the other path works on this renderer's own
                // material instances.
                var tmp = GetComponent<MeshRenderer>().sharedMaterials;
                foreach (var mat in tmp)
                {
                    SingleMatDissolve(mat, speed);
                }
                return;
            }
            foreach (var mat in GetComponent<MeshRenderer>().materials)
            {
                SingleMatDissolve(mat, speed);
            }
        }

        public async void SingleMatDissolve(Material mat, float speed)
        {
            DOTween.To(() => 1f, (curVal) =>
            {
                // A Color built from three arguments has alpha 1, so this tween also overrides any
                // earlier fade while going from white to black.
                mat.SetColor("_Tint", new Color(curVal, curVal, curVal));
            }, 0f, 1f / speed).SetEase(Ease.Linear);
            var dissolveVec = mat.GetVector("_Dissolve");
            dissolveVec.x = 0f;
            dissolveVec.y = 0.2f;
            mat.SetVector("_Dissolve", dissolveVec);
            Debug.Log("Dissolve starts on " + mat.name + ".");
            // x and y stay 0.2 apart, so the band slides from (0, 0.2) to (0.8, 1.0) in the same
            // time as the tint tween.
            await TaskHelper.Wait(DOTween.To(() => 0f, (curX) =>
            {
                dissolveVec.x = curX;
                dissolveVec.y = curX + 0.2f;
                mat.SetVector("_Dissolve", dissolveVec);
            }, 0.8f, 1f / speed).SetEase(Ease.Linear));
        }
    }
}
