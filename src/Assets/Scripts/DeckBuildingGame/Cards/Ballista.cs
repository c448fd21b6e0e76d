/*
 * Fades a card's child sprites and TextMeshPro texts in or out with DOTween, leaving sprites on
 * children named Mask or Glow untouched. On enable it sets their alpha to zero, then starts the
 * fade-in. Both fades first wait 延迟 seconds, then tween to the target alpha over Delay seconds
 * with the Curve ease.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DeckBuildingGame
{
    public class Ballista:MonoBehaviour
    {
        public float 延迟;
        private void OnEnable() {
            SetAlpha(0);
            FadeIn();
        }
        /// <summary>
        /// Texts get the alpha too; only sprites named Mask or Glow keep theirs.
        /// </summary>
        public void SetAlpha(float alpha){
            var srs=GetComponentsInChildren<SpriteRenderer>();
            foreach (var sr in srs) {
                if(sr.gameObject.name=="Mask"||sr.gameObject.name=="Glow") continue;
                var c=sr.color;
                c.a=alpha;
                sr.color=c;
            }
            var tmps=GetComponentsInChildren<TextMeshPro>();
            foreach (var tmp in tmps) {
                var c=tmp.color;
                c.a=alpha;
                tmp.color=c;
            }
        }
        public float Delay=0.25f;
        public float InitAlpha=1;
        public Ease Curve=Ease.Linear;
        public async void FadeIn(){
            if (延迟>0) await TaskHelper.Wait(延迟);
            // The component may have been destroyed during the wait; Unity's equality makes this
            // compare to null then, so the fade stops early.
            if(this==null||transform==null) return;
            var srs=GetComponentsInChildren<SpriteRenderer>();
            foreach (var sr in srs) {
                if(sr.gameObject.name=="Mask"||sr.gameObject.name=="Glow") continue;
                // Killing running tweens first keeps an earlier fade from fighting this one.
                sr.DOKill();
                sr.DOFade(InitAlpha,Delay).SetEase(Curve);
            }
            var tmps=GetComponentsInChildren<TextMeshPro>();
            foreach (var tmp in tmps) {
                tmp.DOKill();
                tmp.DOFade(InitAlpha,Delay).SetEase(Curve);
            }
        }
        public async void FadeOut(){
            if (延迟>0) await TaskHelper.Wait(延迟);
            if(this==null||transform==null) return;
            Tweener tween=null;
            var srs=GetComponentsInChildren<SpriteRenderer>();
            foreach (var sr in srs) {
                if(sr.gameObject.name=="Mask"||sr.gameObject.name=="Glow") continue;
                sr.DOKill();
                tween=sr.DOFade(0,Delay).SetEase(Curve);
            }
            var tmps=GetComponentsInChildren<TextMeshPro>();
            foreach (var tmp in tmps) {
                tmp.DOKill();
                tmp.DOFade(0,Delay).SetEase(Curve);
            }
            // Deactivates the object once the last sprite fade ends.
            tween.OnComplete(() => gameObject.SetActive(false));
        }
    }
}
