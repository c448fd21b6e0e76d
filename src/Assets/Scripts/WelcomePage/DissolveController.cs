/*
 * Tweens a sprite's shared material between solid and dissolved looks with DOTween, driving the
 * _Dissolve vector's x and y and a grey _Tint. Congeal lowers x and y to 0 while raising the tint
 * from 0.5 to 1. Dissolve raises y, then x, while dimming the tint, then writes x 0.8 and y 1. In
 * both, the later vector tween starts 0.15 seconds after the earlier one. Because sharedMaterial
 * is edited, every renderer using that material changes.
 */
using UnityEngine;
using DG.Tweening;

namespace DeckBuildingGame
{
    public class DissolveController : MonoBehaviour
    {
        public async void Congeal(float delay)
        {
            Material mat = GetComponent<SpriteRenderer>().sharedMaterial;
            Vector4 dissolveVec = mat.GetVector("_Dissolve");
            dissolveVec.x = 0.8f;
            dissolveVec.y = 1f;
            mat.SetVector("_Dissolve", dissolveVec);
            DOTween.To(() => 0.5f, (float curVal) => {
                mat.SetColor("_Tint", new Color(curVal, curVal, curVal, curVal));
            }, 1f, delay + 0.15f).SetEase(Ease.Linear);
            // These setters write the same captured dissolveVec, so each write carries the other
            // component's latest value.
            DOTween.To(() => 0.5f, (float curX) => {
                dissolveVec.x = curX;
                mat.SetVector("_Dissolve", dissolveVec);
            }, 0, delay).SetEase(Ease.Linear);
            await TaskHelper.Wait(0.15f);
            DOTween.To(() => 0.65f, (float curX) => {
                dissolveVec.y = curX;
                mat.SetVector("_Dissolve", dissolveVec);
            }, 0, delay).SetEase(Ease.Linear);
        }
        public async void Dissolve(float delay)
        {
            Material mat = GetComponent<SpriteRenderer>().sharedMaterial;
            Vector4 dissolveVec = mat.GetVector("_Dissolve");
            dissolveVec.x = 0f;
            dissolveVec.y = 0f;
            mat.SetVector("_Dissolve", dissolveVec);
            DOTween.To(() => 1f, (float curVal) => {
                mat.SetColor("_Tint", new Color(curVal, curVal, curVal, curVal));
            }, 0.5f, delay + 0.15f).SetEase(Ease.Linear);
            DOTween.To(() => 0f, (float curX) => {
                dissolveVec.y = curX;
                mat.SetVector("_Dissolve", dissolveVec);
            }, 0.65f, delay).SetEase(Ease.Linear);
            await TaskHelper.Wait(0.15f);
            // Awaits this tween's end, so the reset below runs only after x reaches 0.5.
            await TaskHelper.Wait(DOTween.To(() => 0f, (float curX) => {
                dissolveVec.x = curX;
                mat.SetVector("_Dissolve", dissolveVec);
            }, 0.5f, delay).SetEase(Ease.Linear));
            dissolveVec.x = 0.8f;
            dissolveVec.y = 1f;
            mat.SetVector("_Dissolve", dissolveVec);
        }
    }
}
