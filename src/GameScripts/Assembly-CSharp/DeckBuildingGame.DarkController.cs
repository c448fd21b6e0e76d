/*
 * Fades a sprite's alpha between 0 and 1 at a constant rate and toggles its BoxCollider with it.
 * SetToBlack cancels any fade in progress. It enables the collider before fading in and disables
 * it only after a fade out has finished, unless notChangeCollider is set.
 */
using UnityEngine;
using DG.Tweening;

namespace DeckBuildingGame
{
    public class DarkController : MonoBehaviour
    {
        private readonly float speed = 4;
        private Tween currentMotion;
        private SpriteRenderer darkSprite;

        private void Awake()
        {
            darkSprite = GetComponent<SpriteRenderer>();
        }

        private void Start()
        {
            SetAlpha(0);
        }

        public void SetAlpha(float alpha)
        {
            var color = darkSprite.color;
            color.a = alpha;
            darkSprite.color = color;
        }

        public async void SetToBlack(bool isBlack, bool notChangeCollider = false)
        {
            // Killing the old tween stops it from writing alpha alongside the new one.
            if (currentMotion != null)
            {
                currentMotion.Kill();
                currentMotion = null;
            }
            if (isBlack && !notChangeCollider)
                GetComponent<BoxCollider>().enabled = isBlack;
            var targetAlpha = isBlack ? 1 : 0;
            var initialAlpha = darkSprite.color.a;
            // The duration is the distance divided by speed, which keeps the rate constant: going
            // from 0.5 to 1 takes 0.5 / 4 = 0.125 s.
            currentMotion = DOTween.To(() => initialAlpha,
                (curAlpha) =>
                {
                    Color color = darkSprite.color;
                    color.a = curAlpha;
                    darkSprite.color = color;
                }, targetAlpha, Mathf.Abs(targetAlpha - initialAlpha) / speed)
                .SetEase(Ease.Linear);
            await TaskHelper.Wait(currentMotion);
            // This runs after the tween is awaited, so the collider stays on until the fade out
            // ends.
            if (!isBlack && !notChangeCollider)
                GetComponent<BoxCollider>().enabled = isBlack;

        }

    }
}
